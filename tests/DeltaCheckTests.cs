/*
 * Builds a backup target whose vault holds one file's versions, stored compressed as a full base,
 * as a delta against that base, or as plain bytes under a compressed name. Each test then runs
 * frmDeltaCheck on the vault or on one folder. Check shows the form and lets the caller set
 * options; it then clicks Start while Answer presses a named button on every other window and
 * records that window's caption. Logged reads the log database back to see what the check wrote.
 * DeltaCheckOfpTests checks the chunks an OFP baseline wrote, with extra policies set in the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Windows.Forms;
using EvviRix;
using FKDeltaCheck;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// The delta check of a backup location's machine folder: a target whose vault holds PC1's
  /// {FK}/@/AB/CDEF01/report.txt versions, compressed as a vault keeps them.
  /// </summary>
  public class DeltaCheckTests : IDisposable
  {
    /// <summary>
    /// A fresh directory per test, deleted with its contents in Dispose.
    /// </summary>
    readonly string sDir = Programs.NewDir();
    readonly FKTarget xTarget = new FKTarget();
    readonly string sHashed, sVersions;
    /// <summary>
    /// abBase holds 100000 random bytes from seed 3; abNew equals it except for byte 5000, which is
    /// inverted.
    /// </summary>
    readonly byte[] abBase = new byte[100000], abNew;

    public DeltaCheckTests()
    {
      // Named after the directory, so each test instance has its own target.
      xTarget.Name = "dc" + Path.GetFileName(sDir);
      xTarget.UriString = Path.Combine(sDir, "vault");
      xTarget.Uri = new Uri(xTarget.UriString);
      // SaveTarget's error text becomes the assert message if saving fails.
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);
      sHashed = Path.Combine(xTarget.UriString, "PC1", Branding.DirectoryName, "@", "AB", "CDEF01");
      sVersions = Path.Combine(sHashed, "report.txt");
      // report.txt is a directory that holds the versions of that file.
      Directory.CreateDirectory(sVersions);
      File.WriteAllText(Path.Combine(sHashed, "desktop.ini"), "HashedDir=/srv/data\r\n", Encoding.Unicode);
      new Random(3).NextBytes(abBase);
      abNew = (byte[])abBase.Clone();
      abNew[5000] ^= 0xFF;
      // gbNoLog is static, so each test resets it to logging on; one test turns it off.
      frmDeltaCheck.gbNoLog = false;
    }

    public void Dispose()
    {
      FKTargets.DeleteTarget(xTarget);
      Directory.Delete(sDir, true);
    }

    /// <summary>Stores abData as the compressed version sVersion (a delta when sBase is given).</summary>
    string Store(string sVersion, byte[] abData, string sBase = null)
    {
      string sPlain = Path.Combine(sDir, sVersion);
      File.WriteAllBytes(sPlain, abData);
      if (sBase != null)
      {
        StringBuilder sDelta = new StringBuilder(300);
        // rs_fkdelta writes a delta of sPlain against the base and puts its path in the builder,
        // whose 300-character capacity bounds that path; 0 means success.
        Assert.Equal(0, FKTargets.rs_fkdelta(Path.Combine(sDir, sBase), sPlain, sDelta, sDelta.Capacity));
        sPlain = sDelta.ToString();
      }
      // The stored name comes from the delta's or the plain file's path, but carries the full
      // data's length.
      string sStored = Path.Combine(sVersions, new FKFilename(sPlain).BuildCompressedName(abData.Length));
      Assert.Equal(0, FKTargets.rs_compress(sPlain, sStored));
      return sStored;
    }

    static T Control<T>(Form xForm, string sName)
    {
      // Reads a field of frmDeltaCheck on this form by name.
      return (T)Programs.Field(typeof(frmDeltaCheck), xForm, sName);
    }

    /// <summary>
    /// Runs xAction while each box it opens is answered by its button sButton, as a user would;
    /// returns the boxes' captions.
    /// </summary>
    static List<string> Answer(string sButton, Action xAction)
    {
      List<string> asCaptions = new List<string>();
      // Windows already handled, so each gets one caption and one answer even while it stays open
      // across ticks.
      HashSet<Form> axAnswered = new HashSet<Form>();
      // First tick after 500 ms, then every 300 ms; a pool thread is used because the check runs
      // on the UI thread.
      using (new System.Threading.Timer(_ => {
        try
        {
          // OpenForms is walked without a copy; a change during the walk throws
          // InvalidOperationException, which is caught so the next tick tries again.
          foreach (Form xOpen in Application.OpenForms)
            if (!(xOpen is frmDeltaCheck) && axAnswered.Add(xOpen))
            {
              asCaptions.Add(xOpen.Text);
              xOpen.BeginInvoke(new MethodInvoker(() => {
                // Accelerator markers are removed, so "&Yes" matches "Yes".
                foreach (System.Windows.Forms.Control xButton in xOpen.Controls)
                  if (xButton is Button && xButton.Text.Replace("&", "") == sButton)
                    ((Button)xButton).PerformClick();
                // An empty button name closes the window instead of pressing a button.
                if (sButton == "")
                  xOpen.Close();
              }));
            }
        }
        catch (InvalidOperationException)
        {
        }
      }, null, 500, 300))
        xAction();
      return asCaptions;
    }

    /// <summary>The log's messages about sFile (a vault's path is written with some \ for /).</summary>
    static List<string> Logged(string sFile)
    {
      List<string> asMessages = new List<string>();
      using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Log))
      using (SQLiteCommand dbCommand = new SQLiteCommand("SELECT Message FROM Log WHERE Message LIKE @m", dbLite))
      {
        // The leading % matches messages that end with the file's name; turning backslashes into /
        // lets whole-path asserts compare.
        dbCommand.Parameters.AddWithValue("@m", "%" + Path.GetFileName(sFile));
        using (SQLiteDataReader rd = dbCommand.ExecuteReader())
          while (rd.Read())
            asMessages.Add(((string)rd["Message"]).Replace('\\', '/'));
      }
      return asMessages;
    }

    /// <summary>Starts a check with the options xSetup sets, each box answered by sButton.</summary>
    static List<string> Check(string sButton, Action<frmDeltaCheck> xSetup)
    {
      frmDeltaCheck xForm = new frmDeltaCheck();
      try
      {
        xForm.Show();
        xSetup(xForm);
        // PerformClick is the action, so the whole check runs inside Answer.
        return Answer(sButton, Control<Button>(xForm, "btnStart").PerformClick);
      }
      finally
      {
        xForm.Dispose();
      }
    }

    /// <summary>Checks the vault's machine folder as the list shows it.</summary>
    List<string> CheckVault(string sButton)
    {
      return Check(sButton, xForm => {
        CheckedListBox xList = Control<CheckedListBox>(xForm, "listDrives");
        // The first item is the repository; it is unchecked and the target's "name - PC1" entry is
        // checked instead.
        Assert.Equal(FKPurge.GetFKRepository(), xList.Items[0]);
        xList.SetItemChecked(0, false);
        xList.SetItemChecked(xList.Items.IndexOf(xTarget.Name + " - PC1"), true);
      });
    }

    /// <summary>Checks the one folder sFolder, OFP chunks by their MD5 too.</summary>
    internal static List<string> CheckFolder(string sButton, string sFolder)
    {
      return Check(sButton, xForm => {
        Control<RadioButton>(xForm, "radDirectory").Checked = true;
        Control<TextBox>(xForm, "txtDirectory").Text = sFolder;
        // Adds the MD5 check of OFP chunks.
        Control<CheckBox>(xForm, "chkValidateMD5").Checked = true;
        // The open file policies in the order of their names, as Windows lists the registry's keys.
        xForm.gaOFPPolicies.Sort((a, b) => string.CompareOrdinal(a.PolicyName, b.PolicyName));
      });
    }

    [Fact]
    public void StartChecksTheListedMachineFolderAndYesDeletesABadVersionAndLogsIt()
    {
      string sBase = Store("2024-01-01_10.00.00.000.txt", abBase);
      string sDelta = Store("2024-01-02_10.00.00.000.txt", abNew, "2024-01-01_10.00.00.000.txt");
      // Five plain bytes under a compressed version's name, so the file lacks the magic value.
      string sBad = Path.Combine(sVersions, new FKFilename(Path.Combine(sDir, "2024-01-03_10.00.00.000.txt")).BuildCompressedName(5));
      File.WriteAllText(sBad, "plain");

      // Yes deletes the bad version while the base and its delta stay.
      Assert.Equal(new string[] { "Compressed file doesn't start with magic value." }, CheckVault("Yes"));
      Assert.False(File.Exists(sBad));
      Assert.True(File.Exists(sBase) && File.Exists(sDelta));
      Assert.Equal(new string[] { "DELTACHECK Compressed file doesn't start with magic value. " + sBad }, Logged(sBad));
    }

    [Fact]
    public void AFolderCheckFindsADeltaWhoseBaseIsGoneAndNoLogKeepsItOutOfTheLog()
    {
      // Stored, then deleted, so the delta that follows has no base.
      File.Delete(Store("2024-01-01_10.00.00.000.txt", abBase));
      string sDelta = Store("2024-01-02_10.00.00.000.txt", abNew, "2024-01-01_10.00.00.000.txt");
      // The finding stays out of the log, yet Yes still deletes the delta.
      frmDeltaCheck.gbNoLog = true;

      Assert.Equal(new string[] { "Base file 2024-01-01_10.00.00.000_?.S*.txt does not exist for:" }, CheckFolder("Yes", sHashed));
      Assert.False(File.Exists(sDelta));
      Assert.Empty(Logged(sDelta));
    }

    [Fact]
    public void TheRepositoryCheckLeavesTheLocationsListsThatTheProductKeepsThere()
    {
      string sStore = FKPurge.GetFKRepository();
      // Two names FilenameForDataVault gives for the target, placed at the repository's top level;
      // the check must not report them as stray files.
      string[] asOwn = { Path.Combine(sStore, FKTargets.FilenameForDataVault("FileList.txt.bz2", xTarget.Name)),
        Path.Combine(sStore, FKTargets.FilenameForDataVault("RepositoryStats.txt", xTarget.Name, "PC2")) };
      Directory.CreateDirectory(sStore);
      foreach (string sOwn in asOwn)
        File.WriteAllText(sOwn, "");
      try
      {
        // Only the repository is checked, and No answers every box.
        List<string> asCaptions = Check("No", xForm => {
          CheckedListBox xList = Control<CheckedListBox>(xForm, "listDrives");
          for (int i = 0; i < xList.Items.Count; i++)
            xList.SetItemChecked(i, i == 0);
        });
        Assert.DoesNotContain(asCaptions, s => s.StartsWith("File in top-level directory"));
      }
      finally
      {
        foreach (string sOwn in asOwn)
          File.Delete(sOwn);
      }
    }

    [Fact]
    public void CancelInABoxStopsTheCheck()
    {
      // Two plain files, each a bad version.
      for (int i = 1; i <= 2; i++)
        File.WriteAllText(Path.Combine(sVersions, new FKFilename(Path.Combine(sDir, "2024-01-0" + i + "_10.00.00.000.txt")).BuildCompressedName(5)), "plain");

      // Cancel on the first box ends the check: there is one caption and both files stay.
      Assert.Single(CheckVault("Cancel"));
      Assert.Equal(2, Directory.GetFiles(sVersions).Length);
    }

    [Fact]
    public void AnUnknownOptionShowsTheUsage()
    {
      // -bogus is an unknown option, so Main shows one usage box, which is answered with OK.
      List<string> asCaptions = Answer("OK", () => Programs.CallStatic(typeof(frmDeltaCheck), "Main", (object)new string[] { "-nowarn", "-bogus" }));
      Assert.Equal(new string[] { FKLogging.FKApplication() + " Usage" }, asCaptions);
    }
  }

  /// <summary>The delta check of an OFP baseline that the driver stand-in took, in the repository.</summary>
  public class DeltaCheckOfpTests : WithDriver
  {
    [Fact]
    public void TheChunksOfAFileAnOFPPolicyProtectsAreCheckedByTheirMD5()
    {
      string sName = "dc" + Path.GetFileName(sDir) + ".dat", sOut;
      // sLater sorts after sPolicy by name.
      string sFile = Path.Combine(sDir, sName), sPolicy = FKSync.REGISTRY_OFP_KEY + @"\" + sName, sLater = sPolicy + "z";
      byte[] abFile = new byte[1100000];
      new Random(5).NextBytes(abFile);
      File.WriteAllBytes(sFile, abFile);
      // FKOFP.exe writes a baseline of the 1100000-byte file, which must give at least two chunks.
      Assert.Equal(0, Programs.Run("FKOFP.exe", "-baseline " + sFile, sDir, out sOut));
      string sVersions = FKPurge.DiskPathToFKPath(sFile);
      // Chunks are sorted by name; the second is corrupted by inverting its middle byte.
      string[] asChunks = Directory.GetFiles(sVersions, "*_B*");
      Array.Sort(asChunks);
      byte[] abChunk = File.ReadAllBytes(asChunks[1]);
      abChunk[abChunk.Length / 2] ^= 0xFF;
      File.WriteAllBytes(asChunks[1], abChunk);
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(sPolicy + @"\Filespecs"))
        xKey.SetValue(sName, "33 = EndsWith");
      // A later policy that names the file and excludes it leaves it protected by the first.
      foreach (string sList in new string[] { @"\Filespecs", @"\Exclusions" })
        using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(sLater + sList))
          xKey.SetValue(sName, "33 = EndsWith");
      try
      {
        // CheckFolder sorts policies by name, so sPolicy comes first and decides; only the
        // corrupted chunk is reported.
        Assert.Equal(new string[] { "OFP chunk " + asChunks[1] + " fails the MD5 checksum:" },
          DeltaCheckTests.CheckFolder("No", Path.GetDirectoryName(sVersions)));
      }
      finally
      {
        Registry.LocalMachine.DeleteSubKeyTree(sPolicy);
        Registry.LocalMachine.DeleteSubKeyTree(sLater);
      }
    }
  }
}
