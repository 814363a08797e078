/*
 * Runs FKCleanup.exe in its client, location and server modes, drives its window, and calls the
 * purge routines CleanRepository.FKPurgeAge and FKPurgeKeep directly. Every case works on version
 * folders it builds itself: a base version 60 days old plus newer full versions or deltas made
 * with rs_fkdelta, or compressed versions made with rs_compress. Each instance has its own folder
 * and extension, so its files and targets can't be confused with another test's. Targets it saves
 * are gathered in axTargets, and Dispose deletes them along with the registry values, the central
 * process and the folder. The second class cleans chunk series made by FKOFP.exe.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EvviRix;
using FKCleanup;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// FKCleanup on the tests' version store and on folder backup locations of the test, each holding versions
  /// older and newer than the policies keep: a file type of the test's own has the built-in policy (30 days).
  /// </summary>
  public class CleanupTests : IDisposable
  {
    /// <summary>
    /// A new folder for each test instance. Every file the tests make lies under it, and Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string sDir = Programs.NewDir();
    /// <summary>
    /// "fk" followed by the first four hex digits of a new GUID. It is the extension of every
    /// version file and the suffix of every target name, so Versions and the name checks pick out
    /// only this instance's files and locations.
    /// </summary>
    readonly string sExt = "fk" + Guid.NewGuid().ToString("N").Substring(0, 4);
    /// <summary>
    /// Every target that Location saves, or that a server run creates from a policy, is added here
    /// so that Dispose deletes it even when an assertion fails.
    /// </summary>
    readonly List<FKTarget> axTargets = new List<FKTarget>();
    /// <summary>
    /// Set only by StartCentral. It stays null in tests that have no policy server.
    /// </summary>
    Process xCentral;

    /// <summary>
    /// Runs whatever the tests did. DeleteValue and DeleteSubKeyTree take false, so absent values
    /// or keys raise no error. The central process is killed and waited for before the folder goes.
    /// </summary>
    public void Dispose()
    {
      foreach (FKTarget xTarget in axTargets)
        FKTargets.DeleteTarget(xTarget);
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
      {
        xKey.DeleteValue("FKEA", false);
        xKey.DeleteValue("Updates", false);
      }
      Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_PROFILES_KEY + @"\CleanupTest", false);
      FKEnterprise.InitFKEA(true);
      if (xCentral != null)
      {
        xCentral.Kill();
        xCentral.WaitForExit();
      }
      Directory.Delete(sDir, true);
    }

    /// <summary>
    /// The timestamp that starts each version name. Versions lists files matching
    /// "????-??-??_??.??.??.???*", so comparing the first 10 characters compares only the date.
    /// </summary>
    static string Version(DateTime dUtc)
    {
      return dUtc.ToString(FKFilename.TIMESTAMP_FORMAT);
    }

    // The version folder of sName in the local store: a base 60 days old, then deltas against it 45 and
    // 5 days old (the last one is "newest").
    string StoreVersions(string sName)
    {
      // The source file goes under sDir\data, and its repository folder comes from
      // DiskPathToFKPath. The folder must be created with SyncFileCreateRepositoryDirectories
      // before versions are written into it.
      string sSource = Path.Combine(sDir, "data");
      Directory.CreateDirectory(sSource);
      File.WriteAllText(Path.Combine(sSource, sName), "newest");
      string sFolder = FKPurge.DiskPathToFKPath(Path.Combine(sSource, sName));
      int iError;
      string sError;
      Assert.True(FKSync.SyncFileCreateRepositoryDirectories(sFolder, sSource, true, null, out iError, out sError), sError);
      string sBase = Path.Combine(sFolder, Version(DateTime.UtcNow.AddDays(-60)) + "." + sExt);
      // All versions share the same 3000-character tail, so they differ only in their first word.
      File.WriteAllText(sBase, "oldest " + new string('x', 3000));
      // Each newer version is written in full, turned into a delta against the base, and then
      // removed. This leaves the base plus two deltas.
      foreach (int iDays in new int[] { 45, 5 })
      {
        string sNew = Path.Combine(sFolder, Version(DateTime.UtcNow.AddDays(-iDays)) + "." + sExt);
        File.WriteAllText(sNew, (iDays == 5 ? "newest " : "older ") + new string('x', 3000));
        // rs_fkdelta returns 0 on success. The StringBuilder gets 1024 characters, matching the
        // size passed with it.
        Assert.Equal(0, FKTargets.rs_fkdelta(sBase, sNew, new StringBuilder(1024), 1024));
        File.Delete(sNew);
      }
      return sFolder;
    }

    // A folder backup location (compressed) whose machine folder holds compressed versions 60, 45 and 5
    // days old of one file.
    FKTarget Location(string sName, FKTargets.TARGET_OPTIONS iOptions, out string sFolder, string sMachine = null)
    {
      // The target name carries sExt, so the window test can tell its own locations from those of
      // other tests.
      FKTarget xTarget = new FKTarget();
      xTarget.Name = sName + sExt;
      xTarget.UriString = Path.Combine(sDir, sName);
      xTarget.Uri = new Uri(xTarget.UriString);
      // CURRENT is added to every option set. IsUNC or 0 come from the caller.
      xTarget.Options = iOptions | FKTargets.TARGET_OPTIONS.CURRENT;
      // A null sMachine makes this machine the one that cleans the location. The window test
      // passes another name to get a foreign location.
      xTarget.CleanupMachine = sMachine ?? Environment.MachineName;
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);
      // Added before VaultVersions runs, so Dispose removes the target even if writing the
      // versions fails.
      axTargets.Add(xTarget);
      // The version folder of one file, a.<ext>, under the location's computer folder and the
      // Branding folder.
      sFolder = Path.Combine(xTarget.UriString, FKEnterprise.GetDomainAndComputer(), Branding.DirectoryName, "@", "AB", "CDEF01", "a." + sExt);
      VaultVersions(sFolder);
      return xTarget;
    }

    void VaultVersions(string sFolder)
    {
      // desktop.ini goes into the version folder's parent, written in UTF-16 (Encoding.Unicode),
      // with a HashedDir line.
      Directory.CreateDirectory(sFolder);
      File.WriteAllText(Path.Combine(Path.GetDirectoryName(sFolder), "desktop.ini"), "HashedDir=srv\\data\r\n", Encoding.Unicode);
      string sPlain = Path.Combine(sDir, "plain");
      // Each version name gets ".S" plus the plain file's length. For example, "vault version 60"
      // is 16 characters, giving ".S16.", and "vault version 5" gives ".S15.". Calling this again
      // adds three more versions to the folder.
      foreach (int iDays in new int[] { 60, 45, 5 })
      {
        File.WriteAllText(sPlain, "vault version " + iDays);
        Assert.Equal(0, FKTargets.rs_compress(sPlain, Path.Combine(sFolder,
          Version(DateTime.UtcNow.AddDays(-iDays)) + ".S" + new FileInfo(sPlain).Length + "." + sExt)));
      }
    }

    /// <summary>
    /// Only names in the timestamp pattern are listed, so desktop.ini and other files are left out.
    /// Sorting the names puts the oldest version first.
    /// </summary>
    static string[] Versions(string sFolder)
    {
      return Directory.GetFiles(sFolder, "????-??-??_??.??.??.???*").Select(Path.GetFileName).OrderBy(s => s).ToArray();
    }

    void StartCentral(string sPolicies)
    {
      // sPolicies is inserted after the configuration element. The file is written to sDir before
      // the central process is started on that folder.
      File.WriteAllText(Path.Combine(sDir, "policies.xml"), "<policies><configuration policyversion='7' lastpolicychange='2024-05-01T10:00:00Z' "
        + "agentversion='2.7.0.1' />" + sPolicies + "</policies>");
      xCentral = Programs.StartCentral(sDir);
      // FKEA points at localhost on the port of Branding.LicenseURL. Dispose deletes the value.
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
        xKey.SetValue("FKEA", "localhost:" + new Uri(Branding.LicenseURL).Port);
    }

    string[] Received()
    {
      // An empty array when the received folder doesn't exist, meaning nothing reached the central
      // server.
      string sReceived = Path.Combine(sDir, "received");
      return Directory.Exists(sReceived) ? Directory.GetFiles(sReceived).Select(Path.GetFileName).ToArray() : new string[0];
    }

    /// <summary>
    /// Returns FKCleanup.exe's exit code and discards its output. The tests expect 0 for a run that
    /// works and 1 for wrong switches.
    /// </summary>
    static int Cleanup(string sArgs, string sCurrentDir = "")
    {
      string sOutput;
      return Programs.Run("FKCleanup.exe", sArgs, Path.GetTempPath(), out sOutput, sCurrentDir);
    }

    [Fact]
    public void ClientRunPurgesTheStoreRebuildsItsListsSweepsTempAndKeepsTheDatabases()
    {
      string sFolder = StoreVersions("report." + sExt);
      // One temp file dated two days back and one new one. After the run only fknew.tmp may
      // remain.
      string sTemp = Path.Combine(sDir, "temp");
      Directory.CreateDirectory(sTemp);
      File.WriteAllText(Path.Combine(sTemp, "fkold.tmp"), "");
      File.SetLastWriteTime(Path.Combine(sTemp, "fkold.tmp"), DateTime.Now.AddDays(-2));
      File.WriteAllText(Path.Combine(sTemp, "fknew.tmp"), "");
      // Gives the CleanupTest profile a TEMP of sTemp, so that folder is the one swept. Dispose
      // deletes the profile key.
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PROFILES_KEY + @"\CleanupTest\Environment"))
        xKey.SetValue("TEMP", sTemp);
      // A log row 60 days old. After the run, no row with that LogTime may be left.
      string sOldLog = FKSQLite.DateTimeString(DateTime.Now.AddDays(-60));
      Programs.Sql(FKSQLite.FKDB.Log, "INSERT INTO Log (Application, Severity, Category, Message, LogTime) VALUES ('Test', 'Information', "
        + "'Cleanup', 'old', @Value)", sOldLog);
      // Blanks the local cleanup record, so the run is seen to write LocalDoneUtc and set
      // LocalStatus from 9 back to 0.
      Programs.Sql(FKSQLite.FKDB.Policies, "UPDATE Cleanup SET LocalDoneUtc='', LocalStatus=9");
      // No policies beyond the configuration, so the test's extension falls under the built-in
      // 30-day policy.
      StartCentral("");
      // With Updates set, the run reaches the agent update step. UpdateCleanupChecked must still
      // be absent afterwards.
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
        xKey.SetValue("Updates", "A");

      // Started from a folder that holds a Temp folder: with no Windows folder, that one is left alone.
      string sCurrent = Path.Combine(sDir, "current", "Temp");
      Directory.CreateDirectory(sCurrent);
      File.WriteAllText(Path.Combine(sCurrent, "fkold.tmp"), "");
      File.SetLastWriteTime(Path.Combine(sCurrent, "fkold.tmp"), DateTime.Now.AddDays(-2));
      // The working folder is sDir\current. Its Temp subfolder keeps fkold.tmp even though that
      // file is two days old.
      Assert.Equal(0, Cleanup("-c -n", Path.GetDirectoryName(sCurrent)));
      Assert.True(File.Exists(Path.Combine(sCurrent, "fkold.tmp")));

      // The built-in policy keeps 30 days: the newest delta becomes a full version, the older ones go.
      string[] asLeft = Versions(sFolder);
      // From the base (60 days) and deltas (45 and 5 days) only one version is left, dated 5 days
      // back.
      Assert.Equal(new string[] { Version(DateTime.UtcNow.AddDays(-5)).Substring(0, 10) }, asLeft.Select(s => s.Substring(0, 10)));
      // That version is no longer a delta, and it still holds the newest text.
      Assert.False(new FKFilename(Path.Combine(sFolder, asLeft[0])).IsDelta);
      Assert.StartsWith("newest ", File.ReadAllText(Path.Combine(sFolder, asLeft[0])));
      string sStore = FKPurge.GetFKRepository();
      // The run rebuilds FileList.txt and @\DirIndex.txt, both in UTF-16. The index holds the data
      // folder's path without its first character.
      Assert.Contains("report." + sExt, File.ReadAllText(Path.Combine(sStore, "FileList.txt"), Encoding.Unicode));
      Assert.Contains(Path.Combine(sDir, "data").Substring(1), File.ReadAllText(Path.Combine(sStore, "@", "DirIndex.txt"), Encoding.Unicode));
      Assert.True(File.Exists(Path.Combine(sStore, FKPurge.REPOSITORY_STATS)));
      Assert.Equal(new string[] { "fknew.tmp" }, Directory.GetFiles(sTemp).Select(Path.GetFileName));
      Assert.Equal(0L, Convert.ToInt64(Programs.Sql(FKSQLite.FKDB.Log, "SELECT COUNT(*) FROM Log WHERE LogTime=@Value", sOldLog)));
      Assert.NotEqual("", Programs.Sql(FKSQLite.FKDB.Policies, "SELECT LocalDoneUtc FROM Cleanup"));
      Assert.Equal(0L, Convert.ToInt64(Programs.Sql(FKSQLite.FKDB.Policies, "SELECT LocalStatus FROM Cleanup")));
      // The health report reaches the policy server; the agent update stops at the licence (none here).
      Assert.Contains(Received(), s => s.EndsWith("clienthealth.xml"));
      // Registry.GetValue gives the default, here null, when the value is absent.
      Assert.Null(Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, "UpdateCleanupChecked", null));
    }

    [Fact]
    public void LocationRunsCleanThePolicyServersLocationsThenTheUserDefinedOnes()
    {
      string sPolicyFolder, sUserFolder;
      // The IsUNC location counts as one from the policy server, and the other as user-defined.
      // Both start with versions 60, 45 and 5 days old.
      Location("policy", FKTargets.TARGET_OPTIONS.IsUNC, out sPolicyFolder);
      Location("user", 0, out sUserFolder);
      // Blanking RemoteDoneUtc lets the location run record its time afresh.
      Programs.Sql(FKSQLite.FKDB.Policies, "UPDATE Cleanup SET RemoteDoneUtc=''");

      // "-e" cleans only the policy server's location. The user folder still holds all 3 versions.
      Assert.Equal(0, Cleanup("-e -n"));
      Assert.Single(Versions(sPolicyFolder));
      Assert.Equal(3, Versions(sUserFolder).Length);
      // Four levels up from the version folder (a.<ext>, CDEF01, AB, @) lies the Branding folder.
      // The run writes FileList.txt.bz2 into it.
      Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(sPolicyFolder)))),
        "FileList.txt.bz2")));
      Assert.NotEqual("", Programs.Sql(FKSQLite.FKDB.Policies, "SELECT RemoteDoneUtc FROM Cleanup"));

      // Adding "-u" cleans the user-defined location too.
      Assert.Equal(0, Cleanup("-e -u -n"));
      Assert.Single(Versions(sUserFolder));
    }

    [Fact]
    public void ServerRunCleansWhenTheScheduleIsDueAndOnlyOnceADay()
    {
      string sVault = Path.Combine(sDir, "server");
      // The vault below is the destination of the backup location policy. Its cleanup schedule
      // covers every weekday from 0000, so a server run is always due.
      string sFolder = Path.Combine(sVault, FKEnterprise.GetDomainAndComputer(), Branding.DirectoryName, "@", "AB", "CDEF01", "a." + sExt);
      VaultVersions(sFolder);
      StartCentral("<backuplocationpolicy name='Server " + sExt + "' destination='" + sVault + "' username='' users='all' password='' "
        + "disabled='false' cleanupmachine='" + Environment.MachineName + "' copycurrentfile='true' copyversions='true' sequence='1' />"
        + "<cleanuppolicy localinterval='2' remotedays='sun|mon|tue|wed|thu|fri|sat' remotestart='0000' />");
      // Blank start and done times, so the first run counts as not yet done today.
      Programs.Sql(FKSQLite.FKDB.Policies, "UPDATE Cleanup SET RemoteStartUtc='', RemoteDoneUtc=''");
      try
      {
        Assert.Equal(0, Cleanup("-s -n"));
        Assert.Single(Versions(sFolder));
        Assert.Contains(Received(), s => s.EndsWith("backuplocationstatus.xml"));
        // The done time of the first run, compared after the second.
        string sDone = (string)Programs.Sql(FKSQLite.FKDB.Policies, "SELECT RemoteDoneUtc FROM Cleanup");
        Assert.NotEqual("", sDone);

        // Three new versions after a run that is already done today. The second run leaves the
        // done time as it was, so the folder holds 1 + 3 = 4 versions.
        VaultVersions(sFolder);
        Assert.Equal(0, Cleanup("-s -n"));
        Assert.Equal(sDone, Programs.Sql(FKSQLite.FKDB.Policies, "SELECT RemoteDoneUtc FROM Cleanup"));
        Assert.Equal(4, Versions(sFolder).Length);
      }
      finally
      {
        // The central policy created a target named "Server " plus the extension. It is looked up
        // and handed to Dispose in finally, so it goes even if an assertion fails.
        FKTarget[] axAll;
        FKTargets.GetTargets(out axAll);
        axTargets.AddRange(axAll.Where(x => x.Name == "Server " + sExt));
      }
    }

    [Fact]
    public void AWrongSwitchShowsTheUsageAndAWrongMixOfModesIsLogged()
    {
      List<string> asCaptions = new List<string>();
      // Runs frmFKCleanup's entry in this process, collecting message box captions. An unknown
      // switch gives exit code 1 and a box whose caption ends in " Usage".
      Assert.Equal(1, Programs.Main(typeof(frmFKCleanup), new string[] { "-x" }, asCaptions));
      Assert.Contains(asCaptions, s => s.EndsWith(" Usage"));
      // "-c" and "-e" together give exit code 1, and the error is the newest Error row by rowid.
      Assert.Equal(1, Cleanup("-c -e"));
      Assert.Contains("Invalid combination of arguments", (string)Programs.Sql(FKSQLite.FKDB.Log,
        "SELECT Message FROM Log WHERE Severity='Error' ORDER BY rowid DESC LIMIT 1"));
    }

    // The versions of one file: a base 60 days old, then full versions or deltas against that base.
    string Versions(string sName, params int[] aiDaysOld)
    {
      // Built under sDir\store, not in the repository, so only the purge routines called on it
      // touch it.
      string sFolder = Path.Combine(sDir, "store", Branding.DirectoryName, "@", "AB", "CDEF01", sName);
      Directory.CreateDirectory(sFolder);
      string sBase = Path.Combine(sFolder, Version(DateTime.UtcNow.AddDays(-60)) + "." + sExt);
      File.WriteAllText(sBase, "base " + new string('x', 3000));
      foreach (int iDays in aiDaysOld)
      {
        // A negative number is a delta, a positive one a full version, and both are dated by the
        // absolute value. For example, -5 writes "version -5" dated 5 days back, makes a delta of
        // it against the base and deletes the full file.
        string sNew = Path.Combine(sFolder, Version(DateTime.UtcNow.AddDays(-Math.Abs(iDays))) + "." + sExt);
        File.WriteAllText(sNew, "version " + iDays + new string('x', 3000));
        if (iDays < 0)
        {
          Assert.Equal(0, FKTargets.rs_fkdelta(sBase, sNew, new StringBuilder(1024), 1024));
          File.Delete(sNew);
        }
      }
      return sFolder;
    }

    /// <summary>
    /// iKeep is the count of versions to keep, and dAgeUtc is the cut-off now minus iDays.
    /// Settings(f, 0, 30) purges by age with a cut-off 30 days back.
    /// </summary>
    static CleanupSettings Settings(string sFolder, int iKeep, int iDays)
    {
      CleanupSettings xSettings = new CleanupSettings();
      xSettings.sVerDirectory = sFolder;
      xSettings.bDelete = true;
      xSettings.bExists = true;
      xSettings.iKeep = iKeep;
      xSettings.dAgeUtc = DateTime.UtcNow.AddDays(-iDays);
      return xSettings;
    }

    [Fact]
    public void AnAgePurgeKeepsTheNewerVersionsOrTheNewestOneAndAKeepPurgeTheNewestN()
    {
      // Base 60 days plus full versions 45, 20 and 5 days old. A 30-day cut-off leaves 20 and 5.
      string sFolder = Versions("age", 45, 20, 5);
      Assert.True(CleanRepository.FKPurgeAge(Settings(sFolder, 0, 30)));
      Assert.Equal(2, Versions(sFolder).Length);
      // With a 1-day cut-off every version is older, yet the newest one, "version 5", stays.
      Assert.True(CleanRepository.FKPurgeAge(Settings(sFolder, 0, 1)));
      Assert.Single(Versions(sFolder));
      Assert.StartsWith("version 5", File.ReadAllText(Directory.GetFiles(sFolder)[0]));

      sFolder = Versions("keep", 45, 20, 5);
      // Keeping 2 of base, 45, 20 and 5 leaves 20 and 5. iDeleted counts the base and 45.
      // Split('x')[0] takes the text before the padding.
      CleanupSettings xSettings = Settings(sFolder, 2, 0);
      Assert.True(CleanRepository.FKPurgeKeep(xSettings));
      Assert.Equal(new string[] { "version 20", "version 5" }, Directory.GetFiles(sFolder).OrderBy(s => s)
        .Select(s => File.ReadAllText(s).Split('x')[0]));
      Assert.Equal(2u, xSettings.iDeleted);
    }

    [Fact]
    public void ADeltaWhoseBaseIsPurgedIsRebuiltAgainstTheNewBase()
    {
      // Base 60 days old, a full version 20 days old, and a delta 5 days old against the base.
      string sFolder = Versions("rebase", 20, -5);
      string sDelta = Directory.GetFiles(sFolder, "*_d.*").Single();
      // Keeping 2 purges the base. The delta must survive under its own date.
      Assert.True(CleanRepository.FKPurgeKeep(Settings(sFolder, 2, 0)));
      string[] asLeft = Directory.GetFiles(sFolder).OrderBy(s => s).ToArray();
      Assert.Equal(new string[] { Version(DateTime.UtcNow.AddDays(-20)).Substring(0, 10), Path.GetFileName(sDelta).Substring(0, 10) },
        asLeft.Select(s => Path.GetFileName(s).Substring(0, 10)));
      long lSize = 0;
      StringBuilder sBase = new StringBuilder(1024);
      // rs_fkdeltainfo gives the delta's base path, which must now be the full 20-day version's
      // path.
      Assert.Equal(0, FKTargets.rs_fkdeltainfo(sDelta, ref lSize, sBase, 1024));
      Assert.Equal(asLeft[0], sBase.ToString());
      string sExpanded = Path.Combine(sDir, "expanded");
      // Expanding the rebuilt delta must still give the 5-day text.
      Assert.Equal(0, FKTargets.rs_fkexpand(sDelta, sExpanded, null, 0));
      Assert.StartsWith("version -5", File.ReadAllText(sExpanded));
    }

    [Fact]
    public void TheWindowAsksBeforeAnotherMachinesLocationCleansTheCheckedOnesPausesAndKillsAll()
    {
      // The store, a location of this machine, and one whose cleaning machine is "elsewhere".
      string sFolder = StoreVersions("a." + sExt);
      string sUserFolder, sOtherFolder;
      Location("user", 0, out sUserFolder);
      Location("other", FKTargets.TARGET_OPTIONS.IsUNC, out sOtherFolder, "elsewhere");
      // The mode is a static field, set through reflection before the form is built.
      typeof(frmFKCleanup).GetField("gxMode").SetValue(null, FKPurge.enumCleanupMode.INTERACTIVE);
      bool bDisplay;
      frmFKCleanup xForm = new frmFKCleanup(out bDisplay);
      try
      {
        xForm.Show();
        // Lets the shown form handle its pending messages, such as filling listView1.
        Application.DoEvents();
        // The store and the enabled user-defined location are checked; other tests' locations are left out.
        Assert.Equal(FKPurge.GetFKRepository(), xForm.listView1.Items[0].SubItems[1].Text);
        // Unchecks every location row except the user one, so locations of other tests stay
        // untouched.
        foreach (ListViewItem xItem in xForm.listView1.Items)
          if (xItem.Index > 0 && xItem.Text != "user" + sExt)
            xItem.Checked = false;
        Application.DoEvents();
        Assert.Equal(2, xForm.listView1.CheckedItems.Count);

        // Checking another machine's location asks first; anything but Yes leaves it unchecked.
        ListViewItem xOther = xForm.listView1.Items.Cast<ListViewItem>().Single(x => x.Text == "other" + sExt);
        List<string> asAsked = new List<string>();
        // A Windows Forms timer. Its ticks run inside the question box's message loop, which
        // blocks while Checked is being set. Each tick records and closes every other open form,
        // and closing counts as not answering Yes.
        Timer xAnswer = new Timer();
        xAnswer.Interval = 300;
        xAnswer.Tick += delegate {
          foreach (Form xOpen in Application.OpenForms.Cast<Form>().Where(x => x != xForm).ToArray())
          {
            asAsked.Add(xOpen.Text);
            xOpen.Close();
          }
        };
        xAnswer.Start();
        xOther.Checked = true;
        xAnswer.Stop();
        Application.DoEvents();
        Assert.NotEmpty(asAsked);
        Assert.False(xOther.Checked);

        // Pause is clicked once the walk is in the store; a second later the store is as it was, then Resume.
        Button xPause = (Button)Programs.Field(typeof(frmFKCleanup), xForm, "btnPause");
        // Waits until the walk's current folder lies in the repository, then clicks Pause. Nine
        // ticks later (about 0.9 s) it counts the versions, which must still be 3, clicks Pause
        // again to resume, and stops.
        int iTicks = 0;
        int iHeld = -1;
        Timer xTimer = new Timer();
        xTimer.Interval = 100;
        xTimer.Tick += delegate {
          if (iTicks == 0 && !(frmFKCleanup.gsCurrentDir ?? "").StartsWith(FKPurge.GetFKRepository()))
            return;
          if (++iTicks == 1)
            xPause.PerformClick();
          else if (iTicks == 10)
          {
            iHeld = Versions(sFolder).Length;
            xPause.PerformClick();
            xTimer.Stop();
          }
        };
        frmFKCleanup.gsCurrentDir = null; // an earlier test's walk may have left a store folder here
        // Clicking Start returns only when the run ends. The timer ticks in the meantime.
        xTimer.Start();
        ((Button)Programs.Field(typeof(frmFKCleanup), xForm, "btnStart")).PerformClick();
        // iHeld stays -1 if the walk never reached the store.
        Assert.Equal(3, iHeld);
        Assert.Single(Versions(sFolder));
        Assert.Single(Versions(sUserFolder));
        Assert.True(frmFKCleanup.giFilesFreed > 0);
        // The folder count is no longer "0" once the run has checked folders.
        Assert.NotEqual("0", ((Label)Programs.Field(typeof(frmFKCleanup), xForm, "labDirsChecked")).Text);

        ((CheckBox)Programs.Field(typeof(frmFKCleanup), xForm, "chkKillAll")).Checked = true;
        ((Button)Programs.Field(typeof(frmFKCleanup), xForm, "btnStart")).PerformClick();
        Assert.False(Directory.Exists(FKPurge.GetFKRepository()));
        Assert.Empty(Directory.GetFiles(Path.Combine(sDir, "user"), "*", SearchOption.AllDirectories));

        ((Button)Programs.Field(typeof(frmFKCleanup), xForm, "btnCancel")).PerformClick();
        // Cancel closes the form, which disposes it.
        Assert.True(xForm.IsDisposed);
      }
      finally
      {
        // The kill-all run deleted the repository, so it is made again for the tests that follow.
        xForm.Dispose();
        Directory.CreateDirectory(FKPurge.GetFKRepository());
      }
    }
  }
}

namespace FK.Tests
{
  /// <summary>The cleanup of an open file's chunk series on a backup location, the series made by FKOFP.exe.</summary>
  public class CleanupOfpTests : WithDriver
  {
    [Fact]
    public void AChunkSeriesGoesOrStaysWhole()
    {
      // Three baselines of a two-chunk file, copied to a location; the middle one loses a chunk.
      string sFile = Path.Combine(sDir, "db.dat");
      string sFolder = Path.Combine(sDir, "vault", Branding.DirectoryName, "@", "AB", "CDEF01", "db.dat");
      Directory.CreateDirectory(sFolder);
      // Three baselines of 1,100,000 random bytes, each from its own seed, so each differs. Each
      // is made with FKOFP.exe -baseline.
      byte[] abData = new byte[1100000];
      for (int i = 0; i < 3; i++)
      {
        new Random(i).NextBytes(abData);
        File.WriteAllBytes(sFile, abData);
        string sOut;
        Assert.Equal(0, Programs.Run("FKOFP.exe", "-baseline " + sFile, sDir, out sOut));
      }
      // Two chunks per baseline, six in all, in name order. asChunks[3] is a chunk of the middle
      // baseline, and its removal breaks that series.
      string[] asChunks = Directory.GetFiles(FKPurge.DiskPathToFKPath(sFile), "*_B*").OrderBy(s => s).ToArray();
      Assert.Equal(6, asChunks.Length);
      foreach (string sChunk in asChunks)
        File.Copy(sChunk, Path.Combine(sFolder, Path.GetFileName(sChunk)));
      File.Delete(Path.Combine(sFolder, Path.GetFileName(asChunks[3])));

      typeof(frmFKCleanup).GetField("gxMode").SetValue(null, FKPurge.enumCleanupMode.INTERACTIVE);
      typeof(frmFKCleanup).GetField("gbKillAll").SetValue(null, false); // the window test's kill-all stays set in this process
      bool bDisplay;
      using (frmFKCleanup xForm = new frmFKCleanup(out bDisplay))
      {
        CleanupSettings xSettings = new CleanupSettings();
        xSettings.sVerDirectory = sFolder;
        xSettings.bDelete = true;
        xSettings.bIsOFP = true;
        xSettings.xTarget = new FKTarget();
        xSettings.xTarget.OptionSet(FKTargets.TARGET_OPTIONS.IGNORE_SECURITY_FAILURES);
        // CleanupOFP is private and is called through reflection. It must return true, and on
        // failure sErrorMessage carries the reason.
        Assert.True((bool)Programs.Call(xForm, "CleanupOFP", sFile, xSettings, Directory.GetFiles(sFolder).OrderBy(s => s).ToArray(),
          new CleanupPolicy("Keep one", FKSOURCE.Custom, "Keep,1,Keep,1", false)), xSettings.sErrorMessage);
      }
      // Only the last series, asChunks[4] and [5], remains. The broken middle series and the first
      // one are gone whole.
      Assert.Equal(asChunks.Skip(4).Select(Path.GetFileName), Directory.GetFiles(sFolder).Select(Path.GetFileName).OrderBy(s => s));
    }

    [Fact]
    public void TheChunksOfAFileAnOpenFilePolicyProtectsStayThoughALaterPolicyExcludesIt()
    {
      // A 200,000-byte file of zeros, given one baseline.
      string sFile = Path.Combine(sDir, "kept.dat"), sOut;
      File.WriteAllBytes(sFile, new byte[200000]);
      Assert.Equal(0, Programs.Run("FKOFP.exe", "-baseline " + sFile, sDir, out sOut));
      // Two open file policies: one named after sDir's folder that lists kept.dat, and the same
      // name plus "z" that lists it in both Filespecs and Exclusions.
      string sFolder = FKPurge.DiskPathToFKPath(sFile), sPolicy = FKSync.REGISTRY_OFP_KEY + @"\" + Path.GetFileName(sDir);
      string[] asChunks = Directory.GetFiles(sFolder, "*_B*");
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(sPolicy + @"\Filespecs"))
        xKey.SetValue("kept.dat", "33 = EndsWith");
      foreach (string sList in new string[] { @"\Filespecs", @"\Exclusions" })
        using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(sPolicy + "z" + sList))
          xKey.SetValue("kept.dat", "33 = EndsWith");
      typeof(frmFKCleanup).GetField("gxMode").SetValue(null, FKPurge.enumCleanupMode.INTERACTIVE);
      typeof(frmFKCleanup).GetField("gbKillAll").SetValue(null, false);
      bool bDisplay;
      try
      {
        using (frmFKCleanup xForm = new frmFKCleanup(out bDisplay))
        {
          // The open file policies in the order of their names, as Windows lists the registry's keys.
          xForm.gxPolicySettings.gaOFPPolicies.Sort((a, b) => string.CompareOrdinal(a.PolicyName, b.PolicyName));
          // RemoveStaleVersions is private and is called through reflection on the file's version
          // names.
          Programs.Call(xForm, "RemoveStaleVersions", sDir, Directory.GetFiles(sFolder, "????-??-??_??.??.??.???*"), sFolder, null);
        }
      }
      finally
      {
        // Both policy keys are deleted in finally, so later tests don't see them.
        Registry.LocalMachine.DeleteSubKeyTree(sPolicy);
        Registry.LocalMachine.DeleteSubKeyTree(sPolicy + "z");
      }
      // Every chunk is still there, since the earlier policy protects the file.
      Assert.Equal(asChunks, Directory.GetFiles(sFolder, "*_B*"));
    }
  }
}
