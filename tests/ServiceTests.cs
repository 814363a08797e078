using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using EvviRix;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// The service as ./fk FKService starts it under mono-service in the tests' run folder, with the driver
  /// and policy server stand-ins; a protected file type of its own in a folder of /tmp, a folder target,
  /// and an install folder whose FKCleanup.exe writes down how it was started. ./fk FKService stop ends it.
  /// </summary>
  public class ServiceFixture : IDisposable
  {
    /// <summary>
    /// A fresh temp folder used as the install folder, the protected folder, the vault and the
    /// place of cleanup.log.
    /// </summary>
    public readonly string sDir = Programs.NewDir();
    /// <summary>
    /// Four random hex characters behind "fk", so only this fixture's files match the protected
    /// file type.
    /// </summary>
    public readonly string sExt = "fk" + Guid.NewGuid().ToString("N").Substring(0, 4);
    public readonly FKTarget xTarget = new FKTarget();
    /// <summary>
    /// Read before the constructor overwrites InstallDir, so Dispose can put the old value back.
    /// </summary>
    readonly string sInstallDir = FKEnterprise.GetInstallDir();

    public ServiceFixture()
    {
      Directory.CreateDirectory(Path.Combine(Run, "central"));
      // The ServiceTests policy test expects this policy, with 2 existing versions and 7 days for
      // deleted ones, to arrive in the registry as "Keep,2,Days,7,True" for file type svc.
      File.WriteAllText(Path.Combine(Run, "central/policies.xml"), "<policies><configuration policyversion='3' " +
        "lastpolicychange='2024-05-01T10:00:00Z' agentversion='2.7.0.1' /><fileprotectionpolicy name='Service Test' " +
        "existingtype='number' existingvalue='2' deletedtype='days' deletedvalue='7' filetypes='svc' />" +
        "<cleanuppolicy localinterval='0' remotedays='' remotestart='0300' /><usercontrolpolicy fileprotectionpolicy='full' /></policies>");
      // A shell script under the program's name; each start appends its arguments as one line to
      // cleanup.log, which CleanupStartsFKCleanupOnRequestAndWhenItIsDue reads.
      File.WriteAllText(Path.Combine(sDir, "FKCleanup.exe"), "#!/bin/sh\necho \"$@\" >>" + sDir + "/cleanup.log\n");
      // Waits for chmod so the script is executable before the service can start it.
      Process.Start("chmod", "+x " + Path.Combine(sDir, "FKCleanup.exe")).WaitForExit();
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
      {
        // The same port as the license URL, which StartCentral also serves on.
        xKey.SetValue("FKEA", "localhost:" + new Uri(Branding.LicenseURL).Port);
        xKey.SetValue("InstallDir", sDir);
      }
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_POLICY_KEY + @"\Custom"))
        xKey.SetValue("Service Test", "Keep,5,Days,30");
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_FILETYPES_KEY + @"\Custom"))
        xKey.SetValue(sExt, "Service Test");
      // The same walk as Programs.ExcludeAllBut. For /tmp/fktest-1a2b3c4d it excludes every other
      // folder in /tmp, then every folder in / except /tmp, and stops when sKept reaches "/". Each
      // entry is stored upper case, with backslashes and a trailing backslash.
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom"))
        for (string sKept = sDir; sKept != "/"; sKept = Path.GetDirectoryName(sKept))
          foreach (string sOther in Directory.GetDirectories(Path.GetDirectoryName(sKept)))
            if (sOther != sKept)
              xKey.SetValue(sOther.ToUpper().Replace('/', '\\') + @"\", "32 = StartsWith");
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PROFILES_KEY + @"\Default"))
      {
        xKey.SetValue("Username", "bob");
        xKey.CreateSubKey("Shell Folders").SetValue("Personal", @"C:\Users\Bob\Documents");
      }
      Directory.CreateDirectory(Path.Combine(sDir, "protected"));
      // The one protected file; both the full copy test and the file list test look for it.
      File.WriteAllText(Path.Combine(sDir, "protected/a." + sExt), "protected file");
      xTarget.Name = "vault" + sExt;
      xTarget.UriString = Path.Combine(sDir, "vault");
      xTarget.Uri = new Uri(xTarget.UriString);
      // A change of the policies forgets the stored file list, as the control panel's does.
      FKSync.InvalidateFileList("Service Test");
      // The other tests' locations, whose folders are gone, are out of use; the service copies to this one.
      using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies))
        FKSQLite.CleanupExecuteNonQuery(dbLite, "UPDATE Targets SET Options=Options | 1");
      // Saved after the UPDATE above, so the Options bit set there does not touch this target.
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);
      // The scheduled local cleanup is due at the worker's first pass.
      using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies))
        FKSQLite.CleanupExecuteNonQuery(dbLite, "UPDATE Cleanup SET LocalIntervalMinutes=0, LocalSwitches='-c -f'");
      // A constructor that throws leaves no fixture for xUnit to dispose, so Dispose is called
      // here before the service log is thrown as the message.
      if (Fk("FKService") != 0)
      {
        Dispose();
        throw new Exception("./fk FKService: " + File.ReadAllText(Path.Combine(Run, "service/log")));
      }
      // Ask retries the connect, so this also waits until the service's pipe exists.
      Ask("HEALTH");
      // The policies first (their user control keeps the test's own settings), then time for the service
      // to write them out: Mono writes a registry key a few seconds after it changed, and a thread of the
      // service that reads the key meanwhile can miss its values (the exclusions of the copy).
      Ask("UPDATEPOLICIES|true");
      Thread.Sleep(5000);
    }

    public void Dispose()
    {
      Fk("FKService stop");
      Fk("driver stop");
      Fk("central stop");
      FKTargets.DeleteTarget(xTarget);
      using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies))
        FKSQLite.CleanupExecuteNonQuery(dbLite, "UPDATE Cleanup SET LocalIntervalMinutes=60, LocalSwitches='-c'");
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
      {
        xKey.DeleteValue("FKEA", false);
        xKey.SetValue("InstallDir", sInstallDir);
      }
      foreach (string sKey in new string[] { FKSync.REGISTRY_POLICY_KEY, FKSync.REGISTRY_FILETYPES_KEY, FKSync.REGISTRY_EXCLUSIONS_KEY })
      {
        // Drops both the test's own Custom values and the Policy values the service wrote from the
        // policy server.
        Registry.LocalMachine.DeleteSubKeyTree(sKey + @"\Custom", false);
        Registry.LocalMachine.DeleteSubKeyTree(sKey + @"\Policy", false);
      }
      Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_PROFILES_KEY, false);
      Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_LICENSES_KEY, false);
      Directory.Delete(sDir, true);
    }

    /// <summary>The run folder of the tests (./fk test), which the service shares.</summary>
    public static string Run
    {
      // The run folder is the parent folder of MONO_REGISTRY_PATH, so the tests and the service
      // share one registry.
      get { return Path.GetDirectoryName(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")); }
    }

    public static int Fk(string sArgs)
    {
      // The fk script sits one folder above bin; FK_RUN tells it which run folder to use.
      ProcessStartInfo xInfo = new ProcessStartInfo(Path.Combine(Programs.sBin, "../fk"), sArgs);
      xInfo.UseShellExecute = false;
      xInfo.EnvironmentVariables["FK_RUN"] = Run;
      using (Process xFk = Process.Start(xInfo))
      {
        xFk.WaitForExit();
        return xFk.ExitCode;
      }
    }

    /// <summary>One request on the service's test pipe, as its clients send it; the reply split at its severity.</summary>
    public static string[] Ask(string sRequest)
    {
      PipeHandle hPipe = null;
      // Tries up to 21 times with no pause between tries, and rethrows the 21st
      // InterProcessIOException.
      for (int i = 0; hPipe == null; i++)
      {
        try
        {
          hPipe = NamedPipeWrapper.ConnectToPipe(FKIoControl.FILEKEEPER_TESTPIPENAME, false);
        }
        catch (InterProcessIOException)
        {
          if (i == 20)
            throw;
        }
      }
      NamedPipeWrapper.Write(hPipe, sRequest);
      string sReply = NamedPipeWrapper.Read(hPipe, 65536);
      NamedPipeWrapper.Close(hPipe);
      // Splits at the first '|' only: "Information|idle|x" gives "Information" and "idle|x". A
      // reply without '|' gives one element.
      string[] asReply = sReply.Split(new char[] { '|' }, 2);
      Assert.True(Enum.IsDefined(typeof(FKLogging.SEVERITY), asReply[0]), sReply);
      return asReply;
    }
  }

  /// <summary>
  /// All tests share one service, so a test can see state left by another.
  /// </summary>
  public class ServiceTests : IClassFixture<ServiceFixture>
  {
    readonly ServiceFixture x;

    public ServiceTests(ServiceFixture xFixture)
    {
      x = xFixture;
    }

    static string[] Ask(string sRequest)
    {
      return ServiceFixture.Ask(sRequest);
    }

    static void WaitFor(Func<bool> xDone, string sWhat)
    {
      Stopwatch xWatch = Stopwatch.StartNew();
      // Polls every 500 ms for up to 90 seconds; the assert checks the condition once more after
      // the wait.
      while (!xDone() && xWatch.ElapsedMilliseconds < 90000)
        Thread.Sleep(500);
      Assert.True(xDone(), sWhat);
    }

    [Fact]
    public void TheHealthCheckFindsTheWorkerRunning()
    {
      Assert.Equal("Information", Ask("HEALTH")[0]);
    }

    [Fact]
    public void ARequestOverTheReadLimitIsRefusedAndThePipeServesTheNextClient()
    {
      Assert.Throws<InterProcessIOException>(() =>
      {
        PipeHandle hPipe = NamedPipeWrapper.ConnectToPipe(FKIoControl.FILEKEEPER_TESTPIPENAME, false);
        // 70000 characters is more than the 65536 the read allows, so the exchange must fail; the
        // HEALTH call afterwards shows the pipe still accepts clients.
        NamedPipeWrapper.Write(hPipe, "TEST|" + new string('x', 70000));
        NamedPipeWrapper.Read(hPipe, 65536);
      });
      Assert.Equal("Information", Ask("HEALTH")[0]);
    }

    [Fact]
    public void AFolderTargetPassesTheConnectionTestAndAPathThatCannotBeMadeFails()
    {
      string sFolder = Path.Combine(x.sDir, "tested");
      Assert.NotEqual("Error", Ask("TEST|" + sFolder + "|user|")[0]);
      Assert.True(Directory.Exists(sFolder));
      File.WriteAllText(Path.Combine(x.sDir, "file"), "");
      // Nothing can be created below a regular file, so the service has to report an Error.
      Assert.Equal("Error", Ask("TEST|" + Path.Combine(x.sDir, "file/sub") + "|user|")[0]);
      // A share is connected to (no network here: ERROR_NO_NETWORK), never taken for a local folder.
      Assert.EndsWith("#1222", string.Join("|", Ask(@"TEST|\\fileserver\share|user|")));
    }

    [Fact]
    public void TheLicenceServerRefusesAndNoKeyIsStored()
    {
      string sMessage;
      Assert.False(FKEnterprise.GetLicenseFromService("localhost:" + new Uri(Branding.LicenseURL).Port, out sMessage));
      // A missing value reads as null, and ?? "" turns it into the empty string.
      Assert.Equal("", Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_LICENSES_KEYS_KEY, "FKLicKey", "") ?? "");
    }

    [Fact]
    public void ThePoliciesOfThePolicyServerReachTheRegistryAndTheTokensAreWritten()
    {
      string sMessage = "";
      Assert.True(FKEnterprise.GetPoliciesFromService(out sMessage), sMessage);
      string sKeys = "HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_FILEKEEPER_KEY;
      // The service's registry (Mono's) writes its changes out a few seconds later.
      WaitFor(() => "Keep,2,Days,7,True".Equals(Registry.GetValue(sKeys + @"\Policies\Policy", "Service Test", null)), "the policy");
      WaitFor(() => "Service Test".Equals(Registry.GetValue(sKeys + @"\FileTypes\Policy", "svc", null)), "its file type");
      Assert.True(FKTokens.UpdateRegistryWithTokens(ref sMessage), sMessage);
      Assert.True(FKEnterprise.InstallAgentFromService(out sMessage), sMessage);
    }

    [Fact]
    public void AFullCopyStartedOnThePipeReachesTheFolderTarget()
    {
      Assert.Equal("Information", Ask("COPY|start")[0]);
      // The service copies into the target's folder for this computer, below the branded directory
      // name.
      string sVault = Path.Combine(x.xTarget.PathToComputer, Branding.DirectoryName);
      WaitFor(() => Directory.Exists(sVault) && Directory.GetFiles(sVault, "*." + x.sExt, SearchOption.AllDirectories).Length > 0,
        "the version in the vault");
      Assert.Equal("protected file", File.ReadAllText(Directory.GetFiles(sVault, "*." + x.sExt, SearchOption.AllDirectories)[0]));
      Assert.Equal("Information", Ask("COPY|status")[0]);
      // An aborted copy still sends its report and goes back to idle.
      string sIdle = (string)Programs.CallStatic(typeof(FKService.FKService).Assembly.GetType("FKService.Strings"), "get_FKCopy_1");
      Ask("COPY|start");
      Ask("COPY|abort");
      WaitFor(() => Ask("COPY|status")[1] == sIdle, "the idle state after the abort");
    }

    [Fact]
    public void TheOpenFileChunksQueuedByABaselineAreSentToTheFolderTarget()
    {
      string sFile = Path.Combine(x.sDir, "protected/open.dat"), sOut;
      File.WriteAllBytes(sFile, new byte[200000]);
      Assert.Equal(0, Programs.Run("FKOFP.exe", "-NoError -baseline " + sFile, Path.Combine(ServiceFixture.Run, "driver"), out sOut));
      Ask("COPY|startofp");
      string sVault = Path.Combine(x.xTarget.PathToComputer, Branding.DirectoryName);
      // Exactly one baseline chunk, named with "_B", has to reach the vault.
      WaitFor(() => Directory.Exists(sVault) && Directory.GetFiles(sVault, "*_B*", SearchOption.AllDirectories).Length == 1,
        "the baseline chunk in the vault");
    }

    [Fact]
    public void CleanupStartsFKCleanupOnRequestAndWhenItIsDue()
    {
      // The worker's first pass starts the local cleanup with the table's switches, less -f.
      string sLog = Path.Combine(x.sDir, "cleanup.log");
      WaitFor(() => File.Exists(sLog), "the scheduled cleanup");
      Assert.Equal("-c\n", File.ReadAllText(sLog));
      Assert.Equal("Information", Ask("CLEANUP|LOCAL")[0]);
      // The request adds a second line with the switches "-c -f -n".
      WaitFor(() => File.ReadAllText(sLog) == "-c\n-c -f -n\n", "the requested cleanup");
      // Only LOCAL is an accepted cleanup place.
      Assert.Equal("Error", Ask("CLEANUP|ELSEWHERE")[0]);
    }

    [Fact]
    public void TheFileListIsBuiltByTheServiceForAClientOverIpcRemoting()
    {
      IpcClientChannel xChannel = new IpcClientChannel();
      // Registers the client channel only if none of that name exists, and unregisters only a
      // channel registered here.
      bool bRegister = ChannelServices.GetChannel(xChannel.ChannelName) == null;
      if (bRegister)
        ChannelServices.RegisterChannel(xChannel, false);
      try
      {
        FKBuildFileList xBuilder = (FKBuildFileList)Activator.GetObject(typeof(FKBuildFileList), "ipc://FKServerChannel/FKBuildFileList");
        FKBuildFileListParameters xList = null;
        // Keeps calling Start until the service's IPC server answers.
        WaitFor(() => { try { xList = xBuilder.Start(false, true); return true; } catch (Exception) { return false; } }, "the IPC channel");
        WaitFor(() => xList.gbListComplete, "the file list");
        // Each listed file carries a "C|" prefix before its full path.
        Assert.Contains("C|" + Path.Combine(x.sDir, "protected/a." + x.sExt), xList.gaFiles);
      }
      finally
      {
        if (bRegister)
          ChannelServices.UnregisterChannel(xChannel);
      }
    }
  }
}
