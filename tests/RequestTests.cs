using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EvviRix;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// Continuous protection: the driver stand-in watches a folder of the test's own for a file type of
  /// its own; the service's request loop (run here, on the service port) records the driver's requests
  /// and the worker's passes copy the versions to a folder target that keeps every version.
  /// </summary>
  public class RequestTests : IDisposable
  {
    readonly string sDir = Programs.NewDir();
    readonly string sExt = "fk" + Guid.NewGuid().ToString("N").Substring(0, 4);
    readonly string sData;
    readonly FKTarget xTarget = new FKTarget();
    readonly Process xDriver;
    readonly Thread xRequests = new Thread(FKService.FKRequests.RecordRequestLoop);
    readonly string sDriverDir = Environment.GetEnvironmentVariable("FK_DRIVER_DIR");

    public RequestTests()
    {
      // written out before the driver starts and reads them
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_POLICY_KEY + @"\Custom"))
      {
        xKey.SetValue("Service Test " + sExt, "Keep,5,Days,30");
        xKey.Flush();
      }
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_FILETYPES_KEY + @"\Custom"))
      {
        xKey.SetValue(sExt, "Service Test " + sExt);
        xKey.Flush();
      }
      sData = Path.Combine(sDir, "data");
      Directory.CreateDirectory(sData);
      Directory.CreateDirectory(Path.Combine(sDir, "driver"));
      xTarget.Name = "vault" + sExt;
      xTarget.UriString = Path.Combine(sDir, "vault");
      xTarget.Uri = new Uri(xTarget.UriString);
      xTarget.Options = FKTargets.TARGET_OPTIONS.VERSION;
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);

      ProcessStartInfo xInfo = new ProcessStartInfo(Path.Combine(Programs.sBin, "fkdriver"));
      xInfo.UseShellExecute = false;
      xInfo.RedirectStandardOutput = true;
      xInfo.EnvironmentVariables["FK_DRIVER_DIR"] = Path.Combine(sDir, "driver");
      xInfo.EnvironmentVariables["FK_WATCH"] = sData;
      xDriver = Process.Start(xInfo);
      xDriver.StandardOutput.ReadLine();

      // as FKService.OnStart connects
      Environment.SetEnvironmentVariable("FK_DRIVER_DIR", Path.Combine(sDir, "driver"));
      Assert.Equal(0, FKDriver.FilterConnectCommunicationPort("\\FKDriverServicePort", 0, IntPtr.Zero, 0, 0, out FKService.FKService.ghHandle));
      FKService.FKService.gbRunning = true;
      xRequests.Start();
    }

    public void Dispose()
    {
      FKService.FKService.gbRunning = false;
      FKService.FKService.giDelayNewFileCopy = 300;
      FKDriver.CloseHandle(FKService.FKService.ghHandle);
      FKService.FKService.ghHandle = IntPtr.Zero;
      Environment.SetEnvironmentVariable("FK_DRIVER_DIR", sDriverDir);
      xDriver.Kill();
      xDriver.WaitForExit();
      xRequests.Join(5000);
      FKTargets.DeleteTarget(xTarget);
      Scalar("DELETE FROM Transactions WHERE RequestID IN (SELECT RequestID FROM Requests WHERE SourceFile LIKE @Ext);" +
        "DELETE FROM Requests WHERE SourceFile LIKE @Ext");
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_POLICY_KEY + @"\Custom"))
        xKey.DeleteValue("Service Test " + sExt, false);
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_FILETYPES_KEY + @"\Custom"))
        xKey.DeleteValue(sExt, false);
      Directory.Delete(sDir, true);
    }

    // The first value of sSql; @Ext matches the test's files, @A and @B are the values given
    object Scalar(string sSql, object xA = null, object xB = null)
    {
      SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.All);
      try
      {
        using (SQLiteCommand xCmd = new SQLiteCommand(sSql, dbLite))
        {
          xCmd.Parameters.AddWithValue("@Ext", "%." + sExt);
          xCmd.Parameters.AddWithValue("@A", xA);
          xCmd.Parameters.AddWithValue("@B", xB);
          return xCmd.ExecuteScalar();
        }
      }
      finally
      {
        dbLite.Close();
      }
    }

    // Waits until the request loop has recorded iCount requests of the test's files.
    void WaitForRequests(int iCount)
    {
      for (int i = 0; i < 100 && Convert.ToInt32(Scalar("SELECT COUNT(*) FROM Requests WHERE SourceFile LIKE @Ext")) < iCount; i++)
        Thread.Sleep(100);
      Assert.Equal(iCount, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM Requests WHERE SourceFile LIKE @Ext")));
    }

    // One pass of the worker over the requests and the transactions of the test's target.
    void WorkerPass()
    {
      SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.All);
      try
      {
        FKTarget[] axTargets;
        Assert.True(FKTargets.GetTargets(out axTargets, dbLite, true));
        Programs.CallStatic(typeof(FKService.FKWorker), "FKProcessPendingRecords", dbLite, "",
          Array.FindAll(axTargets, x => x.TargetID == xTarget.TargetID));
      }
      finally
      {
        dbLite.Close();
      }
    }

    string[] TargetVersions()
    {
      return Directory.Exists(xTarget.UriString) ? Directory.GetFiles(xTarget.UriString, "????-??-??_??.??.??.???*", SearchOption.AllDirectories) : new string[0];
    }

    [Fact]
    public void EachVersionOfAFileCreatedChangedRenamedAndDeletedReachesTheTarget()
    {
      FKService.FKService.giDelayNewFileCopy = 0;
      string sFile = Path.Combine(sData, "a." + sExt), sRenamed = Path.Combine(sData, "b." + sExt);
      int iRequests = 0;
      foreach (string sContent in new string[] { "one", "two", "three" })
      {
        File.WriteAllText(sFile, sContent);
        WaitForRequests(++iRequests);
        WorkerPass();
        Thread.Sleep(20);
      }
      File.Move(sFile, sRenamed);
      WaitForRequests(++iRequests);
      WorkerPass();
      File.Delete(sRenamed);
      WaitForRequests(iRequests += 2);
      WorkerPass();

      Assert.Equal(6L, Scalar("SELECT COUNT(*) FROM Transactions WHERE IsComplete=1 AND IsSuccessful=1 AND RequestID IN " +
        "(SELECT RequestID FROM Requests WHERE SourceFile LIKE @Ext OR HashedDir LIKE @Ext) AND TargetID=@A", xTarget.TargetID));
      Assert.NotEqual("", Scalar("SELECT LastGoodTime FROM Targets WHERE TargetID=@A", xTarget.TargetID));

      // NEW, the versions before each change, the one before the delete (compressed), its deleted
      // version (copied as it is): all moved with the rename
      List<string> asContents = new List<string>();
      foreach (string sVersion in TargetVersions())
      {
        Assert.Equal("b." + sExt, Path.GetFileName(Path.GetDirectoryName(sVersion)));
        string sOut = Path.Combine(sDir, "out");
        if (sVersion.Contains(FKFilename.DeletedSuffix))
          sOut = sVersion;
        else
          Assert.Equal(0, FKTargets.rs_decrypt_uncompress_file(sVersion, sOut, xTarget.SecretName));
        asContents.Add((sOut == sVersion ? "deleted " : "") + File.ReadAllText(sOut));
      }
      asContents.Sort();
      Assert.Equal(new string[] { "deleted ", "one", "three", "two" }, asContents);
    }

    [Fact]
    public void AFileDeletedWhileItsNewCopyWaitsLeavesNothing()
    {
      string sFile = Path.Combine(sData, "temp." + sExt);
      File.WriteAllText(sFile, "short-lived");
      WaitForRequests(1);
      File.Delete(sFile);
      WaitForRequests(3);
      WorkerPass();

      // the NEW waits, so the version before the delete waits with it; the delete drops both, and
      // their local versions
      Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Transactions WHERE TargetID=@A", xTarget.TargetID));
      Assert.False(Directory.Exists(FKPurge.DiskPathToFKPath(sFile)));
      Assert.Empty(TargetVersions());

      // Put back from outside the watched folder, as a restore does (Mono's move: a link and an unlink): a new file.
      File.WriteAllText(Path.Combine(sDir, "restored"), "short-lived");
      File.Move(Path.Combine(sDir, "restored"), sFile);
      WaitForRequests(4);
      Assert.Equal("NEW", Scalar("SELECT RequestType FROM Requests WHERE SourceFile=@A ORDER BY RequestID DESC LIMIT 1", sFile));
    }

    [Fact]
    public void ADriverRequestForAnOpenFileMakesItsPatchForTheTargets()
    {
      string sFile = Path.Combine(sDir, "open." + sExt), sOut;
      File.WriteAllBytes(sFile, new byte[200000]);
      Assert.Equal(0, Programs.Run("FKOFP.exe", "-baseline " + sFile, Path.Combine(sDir, "driver"), out sOut));
      using (FileStream xFile = new FileStream(sFile, FileMode.Open, FileAccess.Write))
        xFile.Write(new byte[] { 1, 2, 3 }, 0, 3);
      // the row the request loop records for the driver's OFP request
      Scalar("INSERT INTO Requests (RequestType, SID, SourceFile) VALUES ('*OFP', 'S-1-22-1-0', @A)", sFile);
      WorkerPass();

      string[] asPatch = Directory.GetFiles(FKPurge.DiskPathToFKPath(sFile), "*_C*");
      Assert.Single(asPatch);
      Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM OFPChunks WHERE SourceChunk=@A AND TargetID=@B", asPatch[0], xTarget.TargetID));
      Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Requests WHERE SourceFile LIKE @Ext"));
      Scalar("DELETE FROM OFPChunks WHERE SourceFile LIKE @Ext");
    }
  }
}
