using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FK.Tests
{
  /// <summary>
  /// Runs the built programs in bin/ as a user does, and starts the driver stand-in for them.
  /// </summary>
  public static class Programs
  {
    public static readonly string sBin = AppDomain.CurrentDomain.BaseDirectory;

    public static int Run(string sExe, string sArgs, string sDriverDir, out string sOutput, string sCurrentDir = "")
    {
      ProcessStartInfo xInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(sBin, sExe) + "\" " + sArgs);
      xInfo.UseShellExecute = false;
      xInfo.WorkingDirectory = sCurrentDir;
      xInfo.RedirectStandardOutput = true;
      xInfo.RedirectStandardError = true;
      xInfo.EnvironmentVariables["FK_DRIVER_DIR"] = sDriverDir;
      using (Process xProcess = Process.Start(xInfo))
      {
        sOutput = xProcess.StandardOutput.ReadToEnd();
        xProcess.WaitForExit();
        return xProcess.ExitCode;
      }
    }

    public static string NewDir()
    {
      string sDir = Path.Combine(Path.GetTempPath(), "fktest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      Directory.CreateDirectory(sDir);
      return sDir;
    }

    /// <summary>Starts bin/fkdriver serving its ports in sDir; the caller kills it.</summary>
    public static Process StartDriver(string sDir)
    {
      ProcessStartInfo xInfo = new ProcessStartInfo(Path.Combine(sBin, "fkdriver"));
      xInfo.UseShellExecute = false;
      xInfo.RedirectStandardOutput = true;
      xInfo.EnvironmentVariables["FK_DRIVER_DIR"] = sDir;
      Process xDriver = Process.Start(xInfo);
      xDriver.StandardOutput.ReadLine();
      return xDriver;
    }

    /// <summary>
    /// Starts bin/fkcentral.exe serving sDir on the port of the policy server URL the install step
    /// wrote; the caller kills it.
    /// </summary>
    public static Process StartCentral(string sDir)
    {
      ProcessStartInfo xInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(sBin, "fkcentral.exe") + "\" "
        + new Uri(EvviRix.Branding.LicenseURL).Port + " \"" + sDir + "\"");
      xInfo.UseShellExecute = false;
      xInfo.RedirectStandardOutput = true;
      Process xCentral = Process.Start(xInfo);
      xCentral.StandardOutput.ReadLine();
      return xCentral;
    }

    public static object CallStatic(Type xType, string sMethod, params object[] aArgs)
    {
      try
      {
        return xType.GetMethod(sMethod, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, aArgs);
      }
      catch (TargetInvocationException x)
      {
        throw x.InnerException;
      }
    }

    /// <summary>
    /// Calls a program's Main in this process; each message box it opens is closed as a user clicking
    /// OK would, and its caption added to asCaptions.
    /// </summary>
    public static int Main(Type xProgram, string[] asArgs, List<string> asCaptions)
    {
      using (System.Threading.Timer xTimer = new System.Threading.Timer(_ => {
        foreach (Form xOpen in Application.OpenForms)
        {
          lock (asCaptions)
            asCaptions.Add(xOpen.Text);
          xOpen.BeginInvoke(new MethodInvoker(xOpen.Close));
        }
      }, null, 1000, 500))
      {
        return (int)CallStatic(xProgram, "Main", (object)asArgs);
      }
    }

    public static object Call(object xObject, string sMethod, params object[] aArgs)
    {
      return xObject.GetType().GetMethod(sMethod, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(xObject, aArgs);
    }

    /// <summary>Runs sSQL on a database, @Value taking oValue; its first value.</summary>
    public static object Sql(EvviRix.FKSQLite.FKDB eDB, string sSQL, object oValue = null)
    {
      using (System.Data.SQLite.SQLiteConnection dbLite = EvviRix.FKSQLite.FKOpen(eDB))
      using (System.Data.SQLite.SQLiteCommand dbCommand = new System.Data.SQLite.SQLiteCommand(sSQL, dbLite))
      {
        dbCommand.Parameters.AddWithValue("@Value", oValue);
        return dbCommand.ExecuteScalar();
      }
    }

    /// <summary>
    /// Excludes from the file list every folder beside sDir and beside each folder above it (custom
    /// exclusions), so that a walk of the drive finds only what lies in sDir.
    /// </summary>
    public static void ExcludeAllBut(string sDir)
    {
      using (Microsoft.Win32.RegistryKey xKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(EvviRix.FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom"))
        for (string sKept = sDir; sKept != "/"; sKept = Path.GetDirectoryName(sKept))
          foreach (string sOther in Directory.GetDirectories(Path.GetDirectoryName(sKept)))
            if (sOther != sKept)
              xKey.SetValue(sOther.ToUpper().Replace('/', '\\') + @"\", "32 = StartsWith");
    }

    public static object Field(Type xType, object xObject, string sName)
    {
      return xType.GetField(sName, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(xObject);
    }
  }

  /// <summary>
  /// A test class with a driver stand-in of its own, serving its ports in sDir.
  /// </summary>
  public abstract class WithDriver : IDisposable
  {
    protected readonly string sDir = Programs.NewDir();
    readonly Process xDriver;

    protected WithDriver()
    {
      xDriver = Programs.StartDriver(sDir);
    }

    public void Dispose()
    {
      xDriver.Kill();
      xDriver.WaitForExit();
    }
  }
}
