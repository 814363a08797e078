/*
 * Runs full syncs of a protected folder into folder targets, and covers the file-list,
 * copy-request and error-code services around them. Each test gets a fresh folder and a random
 * extension. The constructor registers a policy and that extension under the Custom policy and
 * file-type keys, and writes two files of that type and one .txt. Tests build targets with
 * NewTarget, run FKSync.SyncAll or RescanVault, and read the vault back through Versions. Dispose
 * removes the Custom subtrees and the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using EvviRix;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// Full syncs of a protected folder to folder targets, and the file list they copy, in the tests' run
  /// folder: a file type of the test's own is protected, and only its folder is walked.
  /// </summary>
  public class SyncTests : IDisposable
  {
    readonly string sDir = Programs.NewDir();
    /// <summary>
    /// Four hex digits after "fk" give each test instance its own file type, so only the files
    /// written here match the policy.
    /// </summary>
    readonly string sExt = "fk" + Guid.NewGuid().ToString("N").Substring(0, 4);
    readonly string sFileA, sFileB;

    public SyncTests()
    {
      // Closed keys reach the registry folder, where the other process reads them.
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_POLICY_KEY + @"\Custom"))
        xKey.SetValue("Sync Test", "Keep,5,Days,30");
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_FILETYPES_KEY + @"\Custom"))
        xKey.SetValue(sExt, "Sync Test");
      Programs.ExcludeAllBut(sDir);
      Directory.CreateDirectory(Path.Combine(sDir, "protected/sub"));
      sFileA = Path.Combine(sDir, "protected/a." + sExt);
      sFileB = Path.Combine(sDir, "protected/sub/b." + sExt);
      File.WriteAllText(sFileA, "first file");
      File.WriteAllText(sFileB, "second file");
      // c.txt has no protected type, so every count of versions below relies on it being skipped.
      File.WriteAllText(Path.Combine(sDir, "protected/c.txt"), "not protected");
    }

    public void Dispose()
    {
      // Deleting whole Custom subtrees also clears whatever ExcludeAllBut wrote under the
      // exclusions key; false means a missing key is not an error.
      foreach (string sKey in new string[] { FKSync.REGISTRY_POLICY_KEY, FKSync.REGISTRY_FILETYPES_KEY, FKSync.REGISTRY_EXCLUSIONS_KEY })
        Registry.LocalMachine.DeleteSubKeyTree(sKey + @"\Custom", false);
      Directory.Delete(sDir, true);
    }

    /// <summary>
    /// Saves a target whose vault is the subfolder sName of sDir, named with the test's extension
    /// appended; when SaveTarget fails, its gsErrorMessage becomes the assert's text.
    /// </summary>
    FKTarget NewTarget(string sName, FKTargets.TARGET_OPTIONS iOptions)
    {
      FKTarget xTarget = new FKTarget();
      xTarget.Name = sName + sExt;
      xTarget.UriString = Path.Combine(sDir, sName);
      xTarget.Uri = new Uri(xTarget.UriString);
      xTarget.Options = iOptions;
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);
      return xTarget;
    }

    // The versions in a target's vault, by file name, then by time.
    string[] Versions(FKTarget xTarget)
    {
      // The search goes through subfolders because each version lies in a folder named after its
      // file, as the first test checks.
      string[] asVersions = Directory.GetFiles(xTarget.UriString, "????-??-??_??.??.??.???*", SearchOption.AllDirectories);
      // Sorts the paths by the key "parent folder/file name", compared ordinally, so all versions
      // of a come before those of b and, within one file, the timestamp prefix orders them by
      // time.
      Array.Sort(Array.ConvertAll(asVersions, sPath => Path.GetFileName(Path.GetDirectoryName(sPath)) + "/" + Path.GetFileName(sPath)),
        asVersions, StringComparer.Ordinal);
      return asVersions;
    }

    [Fact]
    public void SyncAllCopiesTheProtectedFilesAsEachTargetSaysThenOnlyWhatChanged()
    {
      // CURRENT versions are read back through rs_decrypt_uncompress_file; options 0 leaves copies
      // whose text reads back directly.
      FKTarget xCompressed = NewTarget("compressed", FKTargets.TARGET_OPTIONS.CURRENT);
      FKTarget xPlain = NewTarget("plain", 0);
      FKTarget[] axTargets = { xCompressed, xPlain };
      string sResult;
      // The null second argument leaves out the progress callback that the next test passes.
      Assert.True(FKSync.SyncAll(null, null, null, axTargets, TypeOfUpdate.Initial, true, out sResult), sResult);

      string[] asCompressed = Versions(xCompressed);
      Assert.Equal(2, asCompressed.Length);
      Assert.EndsWith("a." + sExt, Path.GetDirectoryName(asCompressed[0]));
      // 10 is the length of "first file" in bytes.
      Assert.EndsWith(".S10." + sExt, asCompressed[0]);
      string sExpanded = Path.Combine(sDir, "expanded");
      Assert.Equal(0, FKTargets.rs_decrypt_uncompress_file(asCompressed[0], sExpanded, xCompressed.SecretName));
      Assert.Equal("first file", File.ReadAllText(sExpanded));
      string[] asPlain = Versions(xPlain);
      // Versions sorts a before b, so the plain texts come back in that order.
      Assert.Equal(new string[] { "first file", "second file" }, Array.ConvertAll(asPlain, File.ReadAllText));

      File.WriteAllText(sFileA, "first file, changed");
      // Moving the write time a minute ahead makes it differ from the time seen at the first sync,
      // even if both writes fall in the same clock tick.
      File.SetLastWriteTimeUtc(sFileA, DateTime.UtcNow.AddMinutes(1));
      // Only a changed, so each target goes from 2 to 3 versions and b gets no new one.
      Assert.True(FKSync.SyncAll(null, null, null, axTargets, TypeOfUpdate.Recurring, false, out sResult), sResult);
      Assert.Equal(3, Versions(xCompressed).Length);
      Assert.Equal(3, Versions(xPlain).Length);
      Assert.Contains("first file, changed", Array.ConvertAll(Versions(xPlain), File.ReadAllText));
    }

    [Fact]
    public void AStoppedSyncGoesOnNextTimeWhereItStopped()
    {
      FKTarget[] axTargets = { NewTarget("vault", 0) };
      string sResult;
      // A callback that returns true stops the sync; here that happens once one file is done, so
      // SyncAll returns false with a single version written.
      Assert.False(FKSync.SyncAll(null, xProgress => xProgress.iFilesDone == 1, null, axTargets, TypeOfUpdate.Initial, true,
        out sResult));
      Assert.Single(Versions(axTargets[0]));

      List<string> asSeen = new List<string>();
      // Run again with the last argument false, the sync goes on from where it stopped: the
      // callback only records each file it reports, and only sFileB passes through it.
      Assert.True(FKSync.SyncAll(null, xProgress => { asSeen.Add(xProgress.gsCurrentFile); return false; }, null, axTargets,
        TypeOfUpdate.Initial, false, out sResult), sResult);
      Assert.Equal(new string[] { sFileB }, asSeen.ToArray());
      Assert.Equal(2, Versions(axTargets[0]).Length);
    }

    [Fact]
    public void ARescanListsTheFoldersFilesAndVersionsOfAVaultForRecovery()
    {
      FKTarget xTarget = NewTarget("vault", FKTargets.TARGET_OPTIONS.CURRENT);
      string sResult;
      Assert.True(FKSync.SyncAll(null, null, null, new FKTarget[] { xTarget }, TypeOfUpdate.Initial, true, out sResult), sResult);
      bool bAbort = false;
      string sVault = Path.Combine(xTarget.PathToComputer, Branding.DirectoryName);
      string sList = FKTargets.FilenameForDataVault("FileList.txt", xTarget.Name);
      Assert.True(FKSync.RescanVault(sVault, xTarget, null, sList, true, ref bAbort));

      // The list is UTF-16 text with tab-separated columns; a folder line starts with the folder,
      // a backslash and a tab, and the lines for its files follow it.
      string[] asLines = File.ReadAllLines(Path.Combine(FKPurge.GetFKRepository(), sList), Encoding.Unicode);
      int iDir = Array.FindIndex(asLines, sLine => sLine.StartsWith(Path.Combine(sDir, "protected") + "\\\t"));
      // The first line after the folder has a.<ext> in its first column and 10, the length of
      // "first file", in its third; the next line has 10 in its second.
      Assert.Equal(new string[] { "a." + sExt, "10" }, new string[] { asLines[iDir + 1].Split('\t')[0], asLines[iDir + 1].Split('\t')[2] });
      Assert.Equal("10", asLines[iDir + 2].Split('\t')[1]);
      Assert.True(File.Exists(Path.Combine(sVault, "FileList.txt.bz2")));
    }

    /// <summary>
    /// A process can register an IPC client channel only once, as a second registration throws, so
    /// this static flag guards it for later runs in the same process.
    /// </summary>
    static bool gbClientChannel;

    [Fact]
    public void TheFileListBuiltInAnotherProcessIsPolledOverIpcRemoting()
    {
      // The host registers the builder as the service does (FKService.FKIpcThread).
      string sPort = "FKTest" + Process.GetCurrentProcess().Id;
      // A backup location on the walked drive: its versions keep their file's type, and stay out of the list.
      FKTarget xTarget = NewTarget("vault", 0);
      // The vault lies inside the walked folder, and its version carries the protected extension,
      // yet the expected list holds only the two source files.
      Directory.CreateDirectory(xTarget.UriString);
      File.WriteAllText(Path.Combine(xTarget.UriString, "2024-01-01_10.00.00.000." + sExt), "a version");
      // The script, run by Mono's csharp, opens an IPC server channel named after this process's
      // id and registers FKBuildFileList as a single-call service. It prints ready, then blocks on
      // standard input until the test closes it.
      File.WriteAllText(Path.Combine(sDir, "host.csx"), "using System.Runtime.Remoting; using System.Runtime.Remoting.Channels;\n" +
        "var xProperties = new System.Collections.Hashtable(); xProperties[\"portName\"] = \"" + sPort + "\";\n" +
        "var xProvider = new BinaryServerFormatterSinkProvider();\n" +
        "xProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;\n" +
        "ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Ipc.IpcServerChannel(xProperties, xProvider), false);\n" +
        "RemotingConfiguration.RegisterWellKnownServiceType(typeof(EvviRix.FKBuildFileList), \"FKBuildFileList\", WellKnownObjectMode.SingleCall);\n" +
        "System.Console.WriteLine(\"ready\"); System.Console.ReadLine();\n");
      ProcessStartInfo xInfo = new ProcessStartInfo("csharp", "-r:EvviRix.dll -r:System.Runtime.Remoting " + Path.Combine(sDir, "host.csx"));
      xInfo.WorkingDirectory = Programs.sBin;   // where -r finds EvviRix.dll (the library moves this process's folder)
      xInfo.UseShellExecute = false;
      xInfo.RedirectStandardInput = true;
      xInfo.RedirectStandardOutput = true;
      // MONO_PATH adds the bin folder to the host runtime's assembly search path.
      xInfo.EnvironmentVariables["MONO_PATH"] = Programs.sBin;
      using (Process xHost = Process.Start(xInfo))
      {
        // Reading ready first ensures that the channel and the service exist before the client
        // connects.
        Assert.Equal("ready", xHost.StandardOutput.ReadLine());
        if (!gbClientChannel)
          ChannelServices.RegisterChannel(new IpcClientChannel(), false);
        gbClientChannel = true;
        FKBuildFileList xBuilder = (FKBuildFileList)Activator.GetObject(typeof(FKBuildFileList), "ipc://" + sPort + "/FKBuildFileList");

        // Start returns a parameters object whose fields are polled over the channel while the
        // host builds the list; the loop waits up to 60 seconds for gbListComplete.
        FKBuildFileListParameters xList = xBuilder.Start(false, true);
        Stopwatch xWatch = Stopwatch.StartNew();
        while (!xList.gbListComplete && xWatch.ElapsedMilliseconds < 60000)
          Thread.Sleep(100);
        Assert.True(xList.gbListComplete);
        // Each entry carries a C| prefix; c.txt and the vault's version are absent.
        Assert.Equal(new string[] { "C|" + sFileA, "C|" + sFileB }, xList.gaFiles.ToArray());
        Assert.Contains("/", xList.gaDrives);
        Assert.StartsWith("/tmp/", xList.gsCurrentFile);
        // Setting gbAbort and reading it back shows that writes through the returned object reach
        // the host and stay there.
        xList.gbAbort = true;
        Assert.True(xList.gbAbort);
        // Closing the host's input ends its ReadLine so the script finishes; the wait is capped at
        // ten seconds.
        xHost.StandardInput.Close();
        xHost.WaitForExit(10000);
      }
    }

    [Fact]
    public void ACopyOperationIsAskedOfTheServiceOnItsTestPipe()
    {
      string sMessage;
      // With no pipe server listening, CopyOperation returns false.
      Assert.False(FKSync.CopyOperation("Check", out sMessage));

      // The test's thread plays the service's side: it reads a 4-byte length, then that many UTF-8
      // request bytes, and answers with the same framing.
      using (NamedPipeServerStream xPipe = new NamedPipeServerStream(FKIoControl.FILEKEEPER_TESTPIPENAME))
      {
        string sRequest = null;
        Thread xService = new Thread(() =>
        {
          xPipe.WaitForConnection();
          byte[] abLength = new byte[4];
          xPipe.Read(abLength, 0, 4);
          byte[] abRequest = new byte[BitConverter.ToInt32(abLength, 0)];
          xPipe.Read(abRequest, 0, abRequest.Length);
          sRequest = Encoding.UTF8.GetString(abRequest);
          // The reply is type|text; with this reply, CopyOperation returns true and hands back
          // only the text after the bar.
          byte[] abReply = Encoding.UTF8.GetBytes("Information|Copy started");
          xPipe.Write(BitConverter.GetBytes(abReply.Length), 0, 4);
          xPipe.Write(abReply, 0, abReply.Length);
        });
        xService.Start();
        Assert.True(FKSync.CopyOperation("StartOFP", out sMessage), sMessage);
        xService.Join();
        // Requests are framed as COPY|<operation>.
        Assert.Equal("COPY|StartOFP", sRequest);
        Assert.Equal("Copy started", sMessage);
      }
    }

    [Fact]
    public void TheRetryableErrorCodesAreSortedForTheServicesBinarySearch()
    {
      // Cloning before sorting leaves the shared array as it is, so the check compares its stored
      // order with the sorted one.
      uint[] aiSorted = (uint[])FKSync.gaRetryableErrorCodes.Clone();
      Array.Sort(aiSorted);
      Assert.Equal(aiSorted, FKSync.gaRetryableErrorCodes);
      Assert.True(Array.BinarySearch(FKSync.gaRetryableErrorCodes, 32u) >= 0);   // ERROR_SHARING_VIOLATION
    }
  }
}
