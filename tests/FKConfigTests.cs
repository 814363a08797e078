/*
 * Drives the configuration wizard form inside this process through its new-location, copy,
 * fast-copy, config and usage paths, and checks its panels, dialog results and copy lists
 * directly. Each test gets its own temporary folder and a random extension, used for file types,
 * location names and registry values, and Dispose removes them again. A timer records and closes
 * any form other than the wizard and its wait-for-test form, so the message boxes a step shows
 * become an ordered caption list that the tests compare. The wizard's location test is answered by
 * a pipe server thread, and its file-list and sync calls by a remoting process started per test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvviRix;
using FKConfig;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// The configuration wizard's jobs, each started as its command line starts it, in the tests' run
  /// folder. The message boxes it opens are closed as a user clicking OK would, their captions kept;
  /// the service's test pipe and its IPC remoting are served in this process as the service serves them.
  /// </summary>
  public class FKConfigTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test's files, locations and exclusions
    /// sit under a path of their own.
    /// </summary>
    readonly string sDir = Programs.NewDir();
    /// <summary>
    /// "fk" plus four hex characters of a new GUID, e.g. "fk3a9c"; it serves as the protected
    /// extension and as the suffix of location names, so a test finds only what it made.
    /// </summary>
    readonly string sExt = "fk" + Guid.NewGuid().ToString("N").Substring(0, 4);
    /// <summary>
    /// Locked because the timer callback adds to it on a thread-pool thread while the test thread
    /// reads it.
    /// </summary>
    readonly List<string> asCaptions = new List<string>();
    readonly System.Threading.Timer xCloser;

    public FKConfigTests()
    {
      // The first tick comes after 500 ms, then one every 300 ms.
      xCloser = new System.Threading.Timer(_ => {
        try
        {
          foreach (Form xOpen in Application.OpenForms)
            if (!(xOpen is frmFKConfig) && !(xOpen is frmWaitForTest))
            {
              lock (asCaptions)
                asCaptions.Add(xOpen.Text);
              // BeginInvoke runs Close on the form's own thread, so a box goes only once that
              // thread pumps messages, as Until's DoEvents or the box's own modal loop does.
              xOpen.BeginInvoke(new MethodInvoker(xOpen.Close));
            }
        }
        catch (InvalidOperationException)
        {
          // a form opened or closed meanwhile: the next tick looks again
        }
      }, null, 500, 300);
    }

    public void Dispose()
    {
      // Stopped first so that no tick touches forms while the rest is torn down.
      xCloser.Dispose();
      Unregister();
      // The test's locations go out of use with its folder.
      Programs.Sql(FKSQLite.FKDB.All, "UPDATE Targets SET Options=Options | 1 WHERE Uri LIKE @Value", sDir + "%");
      // With false, DeleteSubKeyTree does nothing for an absent key, so tests that wrote no custom
      // policy, file type or exclusion clean up the same way.
      foreach (string sKey in new string[] { FKSync.REGISTRY_POLICY_KEY, FKSync.REGISTRY_FILETYPES_KEY, FKSync.REGISTRY_EXCLUSIONS_KEY })
        Registry.LocalMachine.DeleteSubKeyTree(sKey + @"\Custom", false);
      Directory.Delete(sDir, true);
    }

    // The wizard's client channel and types can be registered once a process: an earlier
    // registration goes before a wizard starts, and the wizard's after the test.
    static void Unregister()
    {
      // Only IPC client channels are removed.
      foreach (IChannel xChannel in ChannelServices.RegisteredChannels)
        if (xChannel is IpcClientChannel)
          ChannelServices.UnregisterChannel(xChannel);
      ((Hashtable)Programs.Field(typeof(RemotingConfiguration), null, "wellKnownClientEntries")).Clear();
    }

    // The wizard as its command line starts it.
    static frmFKConfig Wizard(params string[] asArgs)
    {
      // Clears what an earlier wizard in this process registered before the constructor registers
      // again.
      Unregister();
      frmFKConfig xForm = new frmFKConfig(asArgs);
      // Shown without a message loop of its own: tests click by calling handlers directly and pump
      // events through Until.
      xForm.Show();
      return xForm;
    }

    // Serves FKBuildFileList and FKSyncIpc on the service's IPC channel, in a process of its own as the
    // service does; the caller kills it.
    Process Service()
    {
      // The script opens an IPC server channel named "FKServerChannel", publishes both types as
      // single-call objects under their type names, prints "ready" and then blocks on its
      // redirected standard input until it is killed.
      File.WriteAllText(Path.Combine(sDir, "service.csx"), "using System.Runtime.Remoting; using System.Runtime.Remoting.Channels;\n" +
        "var xProperties = new System.Collections.Hashtable(); xProperties[\"portName\"] = \"FKServerChannel\";\n" +
        "ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Ipc.IpcServerChannel(xProperties, null), false);\n" +
        "foreach (var xType in new[] { typeof(EvviRix.FKBuildFileList), typeof(EvviRix.FKSyncIpc) })\n" +
        "  RemotingConfiguration.RegisterWellKnownServiceType(xType, xType.Name, WellKnownObjectMode.SingleCall);\n" +
        "System.Console.WriteLine(\"ready\"); System.Console.ReadLine();\n");
      ProcessStartInfo xInfo = new ProcessStartInfo("csharp", "-r:EvviRix.dll -r:System.Runtime.Remoting " + Path.Combine(sDir, "service.csx"));
      xInfo.WorkingDirectory = Programs.sBin;   // where -r finds EvviRix.dll (the library moves this process's folder)
      xInfo.UseShellExecute = false;
      xInfo.RedirectStandardInput = true;
      xInfo.RedirectStandardOutput = true;
      // MONO_PATH lets the script process resolve the published types' assemblies from the build
      // folder.
      xInfo.EnvironmentVariables["MONO_PATH"] = Programs.sBin;
      Process xService = Process.Start(xInfo);
      // Blocks until the channel is up, so the wizard's first remote call finds a server; any
      // other first line fails the test.
      Assert.Equal("ready", xService.StandardOutput.ReadLine());
      return xService;
    }

    /// <summary>
    /// Static and shared by all tests: set each time a pipe instance is about to wait, and waited
    /// on by a test before it starts the client.
    /// </summary>
    static readonly AutoResetEvent gxPipeReady = new AutoResetEvent(false);

    // Answers the test pipe's requests with asReplies, one each; the requests are kept in asRequests.
    static Thread TestPipe(List<string> asRequests, params string[] asReplies)
    {
      Thread xService = new Thread(() =>
      {
        // One server instance per reply, served in order; the thread ends after the last one, so
        // Join waits until every reply has been taken.
        foreach (string sReply in asReplies)
          using (NamedPipeServerStream xPipe = new NamedPipeServerStream(FKIoControl.FILEKEEPER_TESTPIPENAME))
          {
            gxPipeReady.Set();
            xPipe.WaitForConnection();
            // Frames in both directions are a 4-byte length in BitConverter's byte order followed
            // by that many UTF-8 bytes; e.g. "Information|Connected" goes out as 21 and then 21
            // bytes.
            byte[] abLength = new byte[4];
            xPipe.Read(abLength, 0, 4);
            byte[] abRequest = new byte[BitConverter.ToInt32(abLength, 0)];
            xPipe.Read(abRequest, 0, abRequest.Length);
            asRequests.Add(Encoding.UTF8.GetString(abRequest));
            byte[] abReply = Encoding.UTF8.GetBytes(sReply);
            xPipe.Write(BitConverter.GetBytes(abReply.Length), 0, 4);
            xPipe.Write(abReply, 0, abReply.Length);
            // Waits for the client to close, so the next instance is not created while this
            // connection is still open.
            xPipe.Read(abLength, 0, 4);   // until the wizard closes its end
          }
      });
      xService.Start();
      return xService;
    }

    static T Control<T>(object xPanel, string sName)
    {
      // Reads a panel's field by name through reflection, such as the private text box
      // "txtDVName"; the cast fails if the field holds another type.
      return (T)Programs.Field(xPanel.GetType(), xPanel, sName);
    }

    // Lets the wizard work until bDone, at most a minute.
    static void Until(Func<bool> bDone)
    {
      Stopwatch xWatch = Stopwatch.StartNew();
      // DoEvents runs this thread's queued messages, so the wizard's background results and the
      // closer's Close calls take effect; the loop gives up after 60 000 ms.
      while (!bDone() && xWatch.ElapsedMilliseconds < 60000)
      {
        Application.DoEvents();
        Thread.Sleep(50);
      }
      // Checked once more, so a timeout fails the test here.
      Assert.True(bDone());
    }

    // Protects two files of a file type of the test's own; only its folder is walked.
    string[] ProtectedFiles()
    {
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_POLICY_KEY + @"\Custom"))
        xKey.SetValue("Config Test", "Keep,5,Days,30");
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_FILETYPES_KEY + @"\Custom"))
        xKey.SetValue(sExt, "Config Test");
      // Keeps a walk of the drive from finding files outside the test folder.
      Programs.ExcludeAllBut(sDir);
      Directory.CreateDirectory(Path.Combine(sDir, "data/sub"));
      // One file directly under data and one a level deeper, so the list has to descend into sub.
      string[] asFiles = { Path.Combine(sDir, "data/a." + sExt), Path.Combine(sDir, "data/sub/b." + sExt) };
      foreach (string sFile in asFiles)
        File.WriteAllText(sFile, sFile);
      return asFiles;
    }

    FKTarget Location(string sName)
    {
      FKTarget xTarget = new FKTarget();
      xTarget.Name = sName + sExt;
      xTarget.UriString = Path.Combine(sDir, sName);
      xTarget.Uri = new Uri(xTarget.UriString);
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);
      FKTarget[] axTargets;
      // Read back because only the stored target carries the TargetID the database gave it.
      Assert.True(FKTargets.GetTargets(out axTargets));
      return Array.Find(axTargets, xSaved => xSaved.Name == xTarget.Name);
    }

    // The files that reached the location, by name, as a full copy keeps them.
    static string[] Copied(FKTarget xTarget)
    {
      // Each version file whose name starts with a timestamp pattern, at any depth below the
      // location.
      string[] asVersions = Directory.GetFiles(xTarget.UriString, "????-??-??_??.??.??.???*", SearchOption.AllDirectories);
      // The version's parent folder name counts as the file's name, e.g. a.fk3a9c/<version> gives
      // "a.fk3a9c"; the names are sorted ordinally for comparison.
      string[] asNames = Array.ConvertAll(asVersions, sPath => Path.GetFileName(Path.GetDirectoryName(sPath)));
      Array.Sort(asNames, StringComparer.Ordinal);
      return asNames;
    }

    [Fact]
    public void NewLocationRefusesAnEmptyNameAndIsSavedAfterItsConnectionTest()
    {
      List<string> asRequests = new List<string>();
      Thread xService = TestPipe(asRequests, "Information|Connected");
      // Ensures the pipe instance exists before the wizard reaches its test page.
      gxPipeReady.WaitOne(10000);
      using (frmFKConfig xForm = Wizard("-new"))
      {
        // Next with an empty name stays on the name page and shows the first recorded box.
        xForm.btnNext_Click(null, null);
        Assert.Same(xForm.PanelDVName, xForm.CurrentPanel);
        Control<TextBox>(xForm.PanelDVName, "txtDVName").Text = "New" + sExt;
        xForm.btnNext_Click(null, null);
        Control<TextBox>(xForm.PanelDVSelect, "txtPath").Text = Path.Combine(sDir, "vault");
        xForm.btnNext_Click(null, null);
        Assert.Same(xForm.PanelDVTest, xForm.CurrentPanel);
        Assert.True(xForm.btnNext.Enabled);
        xForm.btnNext_Click(null, null);
        xForm.btnNext_Click(null, null);
        Assert.Same(xForm.PanelDVConfirm, xForm.CurrentPanel);
        // Confirming saves the location and moves on to the copy question.
        xForm.btnNext_Click(null, null);
        Assert.Same(xForm.PanelAskCopy, xForm.CurrentPanel);

        FKTarget[] axTargets;
        Assert.True(FKTargets.GetTargets(out axTargets));
        FKTarget xSaved = Array.Find(axTargets, xTarget => xTarget.Name == "New" + sExt);
        Assert.Equal(Path.Combine(sDir, "vault"), xSaved.UriString);
        Assert.Equal(xSaved.TargetID, xForm.PanelAskCopy.giSelectedTargetID);
      }
      // The request is compared only after the pipe thread has served its single reply.
      xService.Join();
      Assert.Equal(new string[] { "TEST|" + Path.Combine(sDir, "vault") + "||" }, asRequests.ToArray());
      // The captions in the order the boxes were shown.
      Assert.Equal(new string[] { "PanelDVName_107_77", "WaitForTest_161_173", "PanelDVConfirm_85_71" }, asCaptions.ToArray());
    }

    [Fact]
    public void CopyBuildsTheListInTheServiceAndCopiesTheConfirmedFilesToTheLocation()
    {
      string[] asFiles = ProtectedFiles();
      FKTarget xTarget = Location("copy");
      Process xService = Service();
      try
      {
        // Clears any saved list, so the list checked below is the one the service builds now.
        Programs.Sql(FKSQLite.FKDB.All, "DELETE FROM SyncFiles");
        using (frmFKConfig xForm = Wizard("-copy", xTarget.TargetID.ToString()))
        {
          Assert.Same(xForm.PanelAskCopy, xForm.CurrentPanel);
          Assert.True(xForm.PanelAskCopy.radCopyInteractively.Checked);
          xForm.btnNext_Click(null, null);
          xForm.btnNext_Click(null, null);
          // The list is built in the service process, so events are pumped until the confirm page
          // shows with Next enabled.
          Until(() => xForm.CurrentPanel == xForm.PanelCopyConfirm && xForm.btnNext.Enabled);
          // Both protected files marked "C|", and nothing from outside the test folder.
          Assert.Equal(new string[] { "C|" + asFiles[0], "C|" + asFiles[1] }, PanelCopyProgress2.CopyList(xForm.PanelCopyConfirm.gaCopyFiles).ToArray());
          xForm.btnNext_Click(null, null);
          // The copy also runs in the background; Next is enabled again when it ends.
          Until(() => xForm.btnNext.Enabled);
          Assert.Equal(new string[] { Path.GetFileName(asFiles[0]), Path.GetFileName(asFiles[1]) }, Copied(xTarget));
          xForm.btnNext_Click(null, null);
          Assert.Same(xForm.FullDone, xForm.CurrentPanel);
          xForm.btnNext_Click(null, null);
          Assert.True(xForm.IsDisposed);
        }
      }
      finally
      {
        // In finally, so a failing assertion does not leave the server process running.
        xService.Kill();
      }
      Assert.Empty(asCaptions);
    }

    [Fact]
    public void FastCopyCopiesTheSavedListWithoutQuestions()
    {
      string[] asFiles = ProtectedFiles();
      FKTarget xTarget = Location("fast");
      Process xService = Service();
      try
      {
        // Takes every other location out of use, the way Dispose does, so this one is the only
        // target.
        Programs.Sql(FKSQLite.FKDB.All, "UPDATE Targets SET Options=Options | 1 WHERE TargetID<>@Value", xTarget.TargetID);
        using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.All))
        {
          int iError = 0;
          string sError = "";
          // Saves a list that holds only the second file.
          FKSync.WriteSyncListToDB(new List<string> { "C|" + asFiles[1] }, dbLite, ref iError, ref sError);
        }
        using (frmFKConfig xForm = Wizard("-fastcopy"))
        {
          Assert.Same(xForm.PanelCopyProgress2, xForm.CurrentPanel);
          Until(() => xForm.btnNext.Enabled);
          // Only b arrives although a is protected too, so the saved list decided and not a fresh
          // walk.
          Assert.Equal(new string[] { Path.GetFileName(asFiles[1]) }, Copied(xTarget));
        }
      }
      finally
      {
        xService.Kill();
      }
      Assert.Empty(asCaptions);
    }

    [Fact]
    public void ConfigRunsTheTutorialThenTheWizardWhoseLicencePageNeedsTheMachineKey()
    {
      // The tutorial is closed, as a user closes it, once it runs.
      string sParent = Process.GetCurrentProcess().Id.ToString();
      bool bTutorial = false;
      Thread xUser = new Thread(() =>
      {
        // Up to 300 rounds 100 ms apart, about 30 s, each scanning /proc.
        for (int i = 0; i < 300 && !bTutorial; i++, Thread.Sleep(100))
          foreach (string sProc in Directory.GetDirectories("/proc"))
            try
            {
              // The fourth field of stat is the parent process ID, so only a tutorial started by
              // this process is killed; processes that vanish mid-scan throw and are skipped.
              if (File.ReadAllText(sProc + "/cmdline").Contains("FKTutorial.exe") && File.ReadAllText(sProc + "/stat").Split(' ')[3] == sParent)
              {
                Process.GetProcessById(int.Parse(Path.GetFileName(sProc))).Kill();
                bTutorial = true;
              }
            }
            catch (Exception)
            {
            }
      });
      xUser.Start();
      using (frmFKConfig xForm = Wizard("-config"))
      {
        xUser.Join();
        Assert.True(bTutorial);
        // Once the tutorial ends, the wizard shows its intro page with Back disabled.
        Assert.Same(xForm.FullIntro, xForm.CurrentPanel);
        Assert.False(xForm.btnBack.Enabled);
        xForm.btnNext_Click(null, null);
        Assert.True(xForm.IsDisposed);
      }
      Assert.Equal(new string[] { "" }, asCaptions.ToArray());   // LicenseBadMacKey: no machine key here
    }

    [Fact]
    public void AnUnknownOptionShowsTheUsage()
    {
      using (frmFKConfig xForm = Wizard("-bogus"))
        Assert.Null(xForm.CurrentPanel);
      Assert.Equal(new string[] { "Configuration Wizard Usage" }, asCaptions.ToArray());
    }

    [Fact]
    public void ThePathPageRefusesShortNonFileAndDeeperShareNamesAndKeepsTheSharesHost()
    {
      using (frmFKConfig xForm = Wizard("-new"))
      {
        Control<TextBox>(xForm.PanelDVName, "txtDVName").Text = "Path" + sExt;
        xForm.btnNext_Click(null, null);
        TextBox txtPath = Control<TextBox>(xForm.PanelDVSelect, "txtPath");
        // A one-character name, a URL, a share path one level too deep and a relative path; each
        // gets null and a box.
        foreach (string sPath in new string[] { "x", "http://host/share", @"\\host\share\deeper", "relative/path" })
        {
          txtPath.Text = sPath;
          Assert.Null(xForm.PanelDVSelect.PanelNext());
        }
        txtPath.Text = @"\\host\share";
        Assert.Same(xForm.PanelDVUsername, xForm.PanelDVSelect.PanelNext());
        Assert.Equal(@"\\host\share", xForm.gxTarget.UriString);
      }
      // Gives the closer's 300 ms ticks time to record and close the last box.
      Thread.Sleep(1000);
      Assert.Equal(new string[] { "PanelDVSelect_138_83", "PanelDVSelect_164_85", "MustBeRoot2", "PanelDVSelect_164_85" }, asCaptions.ToArray());
    }

    [Fact]
    public void TheTestRepliesGiveTheirDialogResultsAndOnlySuccessOrNoAclsPass()
    {
      // Served one per dialog in this order; the lowercase "information" gets Abort as an error
      // does, so the match on the type is case-sensitive.
      string[] asReplies = { "Information|ok", "Error|no such folder", "Warning|critical", "Notice|no ACLs", "information|ok", "Error|share#53" };
      DialogResult[] aiResults = { DialogResult.OK, DialogResult.Abort, DialogResult.Cancel, DialogResult.Ignore, DialogResult.Abort, DialogResult.Abort };
      List<string> asRequests = new List<string>();
      Thread xService = TestPipe(asRequests, asReplies);
      FKTarget xTarget = new FKTarget();
      xTarget.Uri = new Uri(sDir);
      xTarget.UriString = sDir;
      for (int i = 0; i < asReplies.Length; i++)
        using (frmWaitForTest xTest = new frmWaitForTest(xTarget))
        {
          gxPipeReady.WaitOne(10000);
          // The Set comes just before WaitForConnection, so this pause lets the server reach it.
          Thread.Sleep(100);
          Assert.Equal(aiResults[i], xTest.ShowDialog());
        }
      xService.Join();
      // Abort and Cancel fail and leave the no-ACLs option unset; Ignore passes and sets it.
      Assert.False(PanelDVTest.TestPassed(xTarget, DialogResult.Abort));
      Assert.False(PanelDVTest.TestPassed(xTarget, DialogResult.Cancel));
      Assert.False(xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.NO_ACLS));
      Assert.True(PanelDVTest.TestPassed(xTarget, DialogResult.Ignore));
      Assert.True(xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.NO_ACLS));
      Assert.True(PanelDVTest.TestPassed(xTarget, DialogResult.OK));
    }

    [Fact]
    public void UntickingALocationOfTheSortedListClearsThatLocation()
    {
      using (frmFKConfig xForm = Wizard("-new"))
      {
        // Given in reverse name order, both selected.
        FKTarget[] axTargets = { new FKTarget(), new FKTarget() };
        axTargets[0].Name = "b";
        axTargets[1].Name = "a";
        foreach (FKTarget xTarget in axTargets)
          xTarget.OptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
        xForm.axTargets = axTargets;
        xForm.PanelCopySelectDVs.PanelEnter();
        ListView xList = Control<ListView>(xForm.PanelCopySelectDVs, "ListView1");
        Assert.Equal("a", xList.Items[0].Text);
        // Item 0 is "a", which is axTargets[1]; unticking it must clear that target and not the
        // one at the same index.
        xList.Items[0].Checked = false;
        Assert.True(axTargets[0].IsOptionSet(FKTargets.TARGET_OPTIONS.SELECTED));
        Assert.False(axTargets[1].IsOptionSet(FKTargets.TARGET_OPTIONS.SELECTED));
      }
    }

    [Fact]
    public void TheCopyListKeepsCheckedFilesWithTheirMarkAndRefusesUnmarkedEntries()
    {
      CopyToTargetsFile[] aFiles = new CopyToTargetsFile[3];
      string[] asNames = { "/d/open.db", "/d/closed.doc", "/d/unchecked.doc" };
      for (int i = 0; i < 3; i++)
      {
        aFiles[i].sFilename = asNames[i];
        aFiles[i].IsOFP = i == 0;
        aFiles[i].nodeNode = new FKNode();
        aFiles[i].nodeNode.Checked = i < 2;
      }
      // Checked entries become "O|" for open files and "C|" for the rest; the unchecked one is
      // dropped.
      Assert.Equal(new string[] { "O|/d/open.db", "C|/d/closed.doc" }, PanelCopyProgress2.CopyList(aFiles).ToArray());

      using (frmFKConfig xForm = Wizard("-new"))
      {
        FKTarget xTarget = new FKTarget();
        xTarget.OptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
        xForm.axTargets = new FKTarget[] { xTarget };
        // The second entry carries no mark, so entering the confirm page throws.
        xForm.PanelCopyProgress.gaFiles = new List<string> { "C|/d/a.doc", "/d/b.doc" };
        xForm.PanelCopyProgress.gaDrives = new List<string> { "/" };
        Assert.Throws<ApplicationException>(() => xForm.PanelCopyConfirm.PanelEnter());
      }
    }
  }
}
