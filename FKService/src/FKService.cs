/*
 * Runs a Windows service that connects to a file-system filter driver through a named
 * communication port and then starts five background threads: request recording, main worker, EFS
 * copy, connection test and IPC. The constructor enables process privileges and creates the
 * threads without starting them. OnStart connects to the driver, sets gbRunning and starts the
 * threads. OnStop clears gbRunning, signals gWorkerEvent, and then joins or aborts each thread in
 * a fixed order while closing driver handles. Shared state is held in public statics such as
 * gbRunning, ghHandle and gxPowerMode. FKIpcServer exposes two single-call remoting types over an
 * IPC channel.
 */
using System;
using System.Collections;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using EvviRix;
using Microsoft.Win32;


namespace FKService
{
  public class FKService : System.ServiceProcess.ServiceBase
  {
    public static Mutex gMutex = new Mutex ();
    /// <summary>
    /// Auto-reset and created unsignaled, so each Set releases one waiter; OnStop sets it so a
    /// sleeping worker wakes and sees gbRunning is false.
    /// </summary>
    public static AutoResetEvent gWorkerEvent = new AutoResetEvent ( false );

    public static FKCopy fkCopy = new FKCopy ();
    /// <summary>
    /// Set true in OnStart just before the threads start, and cleared as the first step of OnStop.
    /// </summary>
    public static bool gbRunning = false;
    /// <summary>
    /// Handle to the driver communication port; IntPtr.Zero means not connected, and OnStop closes
    /// it only when it is non-zero.
    /// </summary>
    public static IntPtr ghHandle = IntPtr.Zero;
    public static ResourceManager rmStrings = new ResourceManager ( "FKService.Strings", System.Reflection.Assembly.GetExecutingAssembly () );
    /// <summary>
    /// Starts as ResumeSuspend; OnPowerEvent changes it to Suspend only on a Suspend event and
    /// resets it on other logged events.
    /// </summary>
    public static PowerBroadcastStatus gxPowerMode = PowerBroadcastStatus.ResumeSuspend;
    public static int giDelayNewFileCopy = 300;

    private System.ComponentModel.IContainer components = null;

    public static Thread RequestsThread;
    public static Thread EFSThread;
    public static Thread WorkerThread;
    public static Thread TestThread;
    public static Thread IpcThread;

    [DllImport ( "kernel32" )]
    public static extern int GetCurrentProcessId ();

    [DllImport ( "kernel32" )]
    public static extern int GetCurrentThreadId ();

    [DllImport ( "kernel32.dll" )]
    public static extern int QueryDosDevice ( string lpDeviceName, System.Text.StringBuilder sbResults, uint ucchMax );

    /// <summary>
    /// Stamps the Cleanup table with the service start time and the boot time, both in UTC, and
    /// sets MinToNextRetry to 1 for every Targets row. It then purges transactions through
    /// FKCleanTransactions and logs how many transactions and requests were deleted.
    /// </summary>
    public static void FKInitDatabase ( SQLiteConnection dbRequests )
    {
      // Retrieve the System Boot Time
      DateTime bootTimeUtc;   // Uses the overloaded method to avoid
      FKSync.RebootedSinceInstallation ();
      bootTimeUtc = FKSync.SystemBootTime;            // having to double convert.

      // Both UPDATE statements are joined into one command string, so a single
      // CleanupExecuteNonQuery call runs them together.
      string sCleanupCommand = "UPDATE Cleanup SET ServiceStartUtc='" + FKSQLite.DateTimeString ( DateTime.UtcNow, 3 ) +
          "',BootTimeUtc='" + FKSQLite.DateTimeString ( bootTimeUtc.ToUniversalTime (), 3 ) + "';";

      sCleanupCommand += "UPDATE Targets SET MinToNextRetry=1;";

      FKSQLite.CleanupExecuteNonQuery ( dbRequests, sCleanupCommand );

      int iTransactions, iRequests;
      FKSQLite.FKCleanTransactions ( dbRequests, out iTransactions, out iRequests );
      FKLogging.FKLog ( "FKService", "The database was successfully initialized in FKService - deleted " +
          iTransactions.ToString () + " transactions, " + iRequests.ToString () + " requests", FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
    } // FKInitDatabase

    /// <summary>
    /// A one-entry cache: the last device prefix and the drive letter it resolved to.
    /// </summary>
    private static string sLastDevice = "";
    private static string sLastDOS = "";
    /// <summary>
    /// Rewrites a path that begins with a device name ending in '}' so that it begins with a drive
    /// letter instead. For example, "…Volume{id}\dir\f.txt" gives sDevice "…Volume{id}"; if the
    /// driver returns "C:\", that becomes "C:", and sPath becomes "C:\dir\f.txt".
    /// </summary>
    public static void FKGetDOSDevice ( ref string sPath )
    {
      // Preloaded with the cached drive letter, which is used as is when the device matches the
      // last one seen.
      string sResults = sLastDOS;
      int iEod = sPath.IndexOf ( '}' );
      if (iEod < 0) throw new ArgumentException ( "Could not find unique device name: " + sPath );

      string sDevice = sPath.Substring ( 0, iEod + 1 );
      // On a cache hit the driver call is skipped entirely.
      if (sDevice != sLastDevice)
      {
        StringBuilder sbDevice = new StringBuilder ( 64 );
        int iError;
        // A non-zero return is treated as an HRESULT; it is logged and converted into the matching
        // exception.
        if ((iError = FKDriver.FilterGetDosName ( sDevice, sbDevice, sbDevice.Capacity )) != 0)
        {
          FKLogging.FKLog ( "FKService", "FilterGetDosName failed " + iError + " - Path " + sPath + ", Device " + sDevice,
              FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
          throw Marshal.GetExceptionForHR ( iError );
        }

        // The name must reduce to exactly a letter and a colon once the trailing backslash is
        // removed and it is uppercased, so anything longer is rejected.
        sResults = sbDevice.ToString ().TrimEnd ( '\\' ).ToUpper ();
        if (sResults.Length != 2 || sResults[ 1 ] != ':') throw new ApplicationException ( "INTERNAL ERROR -- invalid DOS device name: " + sResults );

        // The cache is updated only after validation passes, so a failed lookup leaves the
        // previous entry intact.
        sLastDevice = sDevice;
        sLastDOS = sResults;
      } // if

      sPath = sResults + sPath.Substring ( sDevice.Length );
    } // FKGetDOSDevice

    /// <summary>
    /// Threads are only constructed here; OnStart starts them once the driver connection succeeds.
    /// </summary>
    public FKService ()
    {
      rmStrings.IgnoreCase = true; // Make sure there are no case sensitivy issues with rmStrings
      EvviRix.Branding.SetCulture ();

      // This call is required by the Windows.Forms Designer.
      InitializeComponent ();

      // enable Power Event
      this.CanHandlePowerEvent = true;
      this.CanPauseAndContinue = false;
      this.CanShutdown = true;
      this.CanStop = true;
      this.ServiceName = "FKService";      // Params to IPC are case sensitive so we need to match.

      // These privileges are enabled for the whole process, so every thread started below runs
      // with them.
      EvviRix.Privilege.FKEnableProcessPrivilege ( "SeBackupPrivilege" );
      EvviRix.Privilege.FKEnableProcessPrivilege ( "SeRestorePrivilege" );
      EvviRix.Privilege.FKEnableProcessPrivilege ( "SeSecurityPrivilege" );
      EvviRix.Privilege.FKEnableProcessPrivilege ( "SeTakeOwnershipPrivilege" );

      // All five threads are background threads, so they do not keep the process alive once the
      // service returns.
      RequestsThread = new Thread ( new ThreadStart ( FKRequests.RecordRequestLoop ) );
      RequestsThread.IsBackground = true;
      RequestsThread.Name = "Request Processing Thread";

      WorkerThread = new Thread ( new ThreadStart ( FKWorker.FKWorkerThread ) );
      WorkerThread.IsBackground = true;
      WorkerThread.Name = "Main Worker Thread";

      EFSThread = new Thread ( new ThreadStart ( FKCopyEFS.FKEFSThread ) );
      EFSThread.IsBackground = true;
      EFSThread.Name = "EFS File Copy Thread";

      TestThread = new Thread ( new ThreadStart ( FKTestConnection.FKTestThread ) );
      TestThread.IsBackground = true;
      TestThread.Name = "Connection Test Thread";

      IpcThread = new Thread ( new ThreadStart ( FKIpcServer.FKIpcThread ) );
      IpcThread.IsBackground = true;
      IpcThread.Name = "Connection Ipc Thread";
    }

    // The main entry point for the process
    static void Main ()
    {
      // Any exception from construction or from Run is written to both the event log and the file
      // log, and Main then returns normally.
      try
      {
        EvviRix.FKLogging.FKEventLog ( "FKService", "FKService being constructed...", FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
        System.ServiceProcess.ServiceBase.Run ( new FKService () );
      }
      catch (Exception ex)
      {
        FKLogging.FKEventLog ( "FKService", "Exception starting Service - " + ex.ToString (), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
        FKLogging.FKLog ( "FKService", "Exception starting Service - " + ex.ToString (), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
      }
    } // Main

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent ()
    {
    }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose ( bool disposing )
    {
      // Each disposal step has its own try block, so a failure in components still lets
      // base.Dispose run; exceptions from both steps are discarded.
      try
      {
        if (disposing)
        {
          if (components != null)
          {
            components.Dispose ();
          }
        }
      }
      catch { }

      try
      {
        base.Dispose ( disposing );
      }
      catch { }
    } // Dispose
    #endregion

    protected override bool OnPowerEvent ( PowerBroadcastStatus powerStatus )
    {
      switch (powerStatus)
      {
        // Query and status notifications return true, which grants suspend queries, and they
        // neither log nor change gxPowerMode.
        case PowerBroadcastStatus.QuerySuspend:
        case PowerBroadcastStatus.QuerySuspendFailed:
        case PowerBroadcastStatus.BatteryLow:
        case PowerBroadcastStatus.PowerStatusChange:
        case PowerBroadcastStatus.OemEvent:
          return true;

        default:
          EvviRix.FKLogging.FKLog ( this.ServiceName, "Power event: " + powerStatus.ToString (), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Miscellaneous );
          // Only Suspend marks the service suspended; any other event that reaches here, such as
          // the resume variants, sets ResumeSuspend.
          if (powerStatus == PowerBroadcastStatus.Suspend)
            gxPowerMode = PowerBroadcastStatus.Suspend;
          else
            gxPowerMode = PowerBroadcastStatus.ResumeSuspend;

          return true;
      } // switch
    } // OnPowerEvent

    protected override void OnShutdown ()
    {
      // Shutdown uses exactly the same teardown path as a normal stop.
      OnStop ();
    } // OnShutdown

    protected override unsafe void OnStart ( string[] args )
    {
      DateTime dtStart = DateTime.Now;
      try { this.RequestAdditionalTime ( 60000 ); } catch (NotImplementedException) { } // Mono's mono-service has no service control manager to ask
      if (FKLogging.DebugMessages ())
        FKLogging.FKEventLog ( "FKService", this.ServiceName + " is starting...", FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );

      // Ask for lots of time to start the service.  The OS will kill services that are too slow.
      // This is vital because we must make the kernel call before the worker threads are too busy.
      // After all, the point of this service is to not be too busy.

      // Alert the driver to our existence.
      int iError;
      // The process id is passed as the port connection context: a pointer to the int and its
      // size, 4 bytes, which is why the method is unsafe.
      int iProcess = Process.GetCurrentProcess ().Id;
      // On a non-zero result the handle is reset, the error is logged and an exception is thrown,
      // so none of the threads are started.
      if ((iError = FKDriver.FilterConnectCommunicationPort (
          "\\FKDriverServicePort", 0, (IntPtr) (&iProcess), (uint) Marshal.SizeOf ( iProcess ), 0, out ghHandle )) != 0)
      {
        ghHandle = IntPtr.Zero;
        string sError = Strings.FKService_230 + FKIoControl.WinErrorMessage ( (uint) iError );
        FKLogging.FKLog ( "FKService", sError, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Initialization );
        throw new Exception ( sError );
      }

      string sString = "1234ABCDkjhgkjhgkjhg";
      sString = EvviRix.FKTargets.DecryptString ( "", ref sString );

      // Set before any thread starts, so loops that test it see true from their first pass.
      gbRunning = true;

      WorkerThread.Start ();      // Don't let OnStart() return before the thread is off and running, else machine will think our service is dead.
      TestThread.Start ();
      IpcThread.Start ();
      RequestsThread.Start ();
      EFSThread.Start ();

      // Measures only the time from the top of OnStart, covering the driver connect and the thread
      // starts.
      TimeSpan ts = DateTime.Now - dtStart;
      double sec = ts.TotalMilliseconds / 1000;
      if (FKLogging.DebugMessages ())
        FKLogging.FKEventLog ( "FKService", "Time to start threads: " + sec.ToString ( "N3" ) + " sec", FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
    } // OnStart

    protected override void OnStop ()
    {
      // Per-stage timings that are reported together in the final log line.
      TimeSpan ts_Requests = TimeSpan.Zero;
      TimeSpan ts_Driver = TimeSpan.Zero;
      TimeSpan ts_Worker = TimeSpan.Zero;
      TimeSpan ts_EFS = TimeSpan.Zero;
      TimeSpan ts_Test = TimeSpan.Zero;
      TimeSpan ts_Ipc = TimeSpan.Zero;
      DateTime dtShutdown = DateTime.Now;
      DateTime dtStart = dtShutdown;

      gbRunning = false;                  // Start FKService/FKService shutdown
      FKLogging.FKLog ( "FKService", "Initiating Graceful shutdown...", FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );

      gWorkerEvent.Set (); // wake up the worker thread in case it is sleeping
      try
      {
        // Unregistering happens first, and any failure is ignored, for example when the IPC thread
        // has not yet registered the channel.
        System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel ( FKIpcServer.ipcServer );
      }
      catch { }

      try
      {
        dtShutdown = DateTime.Now;
        // Worker and Requests get up to 5 seconds to exit on their own before being aborted; Test,
        // IPC and EFS are aborted immediately.
        if ((WorkerThread != null) && (WorkerThread.IsAlive)) WorkerThread.Join ( 5000 );
        if ((WorkerThread != null) && (WorkerThread.IsAlive)) { WorkerThread.Abort (); WorkerThread.Join ( 5000 ); }
        ts_Worker = DateTime.Now - dtShutdown;

        dtShutdown = DateTime.Now;
        if ((TestThread != null) && (TestThread.IsAlive)) { TestThread.Abort (); TestThread.Join ( 5000 ); }
        ts_Test = DateTime.Now - dtShutdown;

        // The EFS handle is closed before the EFS thread is aborted.
        if (FKCopyEFS.ghEFSHandle != IntPtr.Zero)
        {
          FKDriver.CloseHandle ( FKCopyEFS.ghEFSHandle );
          FKCopyEFS.ghEFSHandle = IntPtr.Zero;
        }

        dtShutdown = DateTime.Now;
        if ((IpcThread != null) && (IpcThread.IsAlive)) { IpcThread.Abort (); IpcThread.Join ( 5000 ); }
        ts_Ipc = DateTime.Now - dtShutdown;

        dtShutdown = DateTime.Now;
        if ((EFSThread != null) && (EFSThread.IsAlive)) { EFSThread.Abort (); EFSThread.Join ( 5000 ); }
        ts_EFS = DateTime.Now - dtShutdown;

        dtShutdown = DateTime.Now;
        // The driver port is closed after the EFS thread has stopped and before the Requests
        // thread is joined.
        if (ghHandle != IntPtr.Zero)
        {
          FKDriver.CloseHandle ( ghHandle );
          ghHandle = IntPtr.Zero;
        }
        ts_Driver = DateTime.Now - dtShutdown;

        dtShutdown = DateTime.Now;
        if ((RequestsThread != null) && (RequestsThread.IsAlive)) RequestsThread.Join ( 5000 );
        if ((RequestsThread != null) && (RequestsThread.IsAlive)) { RequestsThread.Abort (); RequestsThread.Join ( 5000 ); }
        ts_Requests = DateTime.Now - dtShutdown;

      }
      catch (Exception ex)
      {
        FKLogging.FKLog ( "FKService", "Exception while stopping: " + ex.ToString (), FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous );
      }

      TimeSpan ts = DateTime.Now - dtStart;
      FKLogging.FKLog ( "FKService", "Time to shut down: " + ts.ToString () + ", " +
          "Worker " + ts_Worker + ", Test " + ts_Test + ", IPC " + ts_Ipc + ", EFS " + ts_EFS + ", Requests " + ts_Requests + ", Driver " + ts_Driver,
          FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Miscellaneous );
    } // OnStop

  } // class FKService

  /// <summary>
  /// Registers the remoting server on its own thread, which ends after registration while the
  /// channel stays registered for the process.
  /// </summary>
  public class FKIpcServer
  {
    /// <summary>
    /// Null until FKIpcThread registers it; OnStop unregisters it.
    /// </summary>
    public static IpcServerChannel ipcServer;

    public static void FKIpcThread ()
    {
      int iPid = Process.GetCurrentProcess ().Id;
      string sThread = "[" + iPid + ":" + FKService.GetCurrentThreadId () + "]";

      // Because of this delay, the IPC channel is unavailable for roughly the first 30 seconds
      // after start.
      Thread.Sleep ( 30000 );           // Let other processes get up and running first.

      // Have this process listen for incoming requests via IPC
      IDictionary propBag = new Hashtable ();
      propBag[ "portName" ] = "FKServerChannel";
      propBag[ "exclusiveAddressUse" ] = "false"; // This is important to allow FKCmd, FKWarehouse and FK to connect at the same time.

      // The SID is converted to its binary form, which is what LookupAccountSid takes.
      byte[] btSid = new byte[ FKSync.sidWorld.BinaryLength ];
      FKSync.sidWorld.GetBinaryForm ( btSid, 0 );

      StringBuilder sbName = new StringBuilder ( 256 );
      StringBuilder sbDomain = new StringBuilder ( 256 );
      uint nName = (uint) sbName.Capacity;
      uint nDomain = (uint) sbDomain.Capacity;
      FKTargets.SID_NAME_USE snu;
      // If the lookup fails, authorizedGroup is left unset and the channel is created without it.
      if (FKTargets.LookupAccountSid ( null, btSid, sbName, ref nName, sbDomain, ref nDomain, out snu ))
      {
        string sName = sbName.ToString ();
        propBag[ "authorizedGroup" ] = sName;
        FKLogging.FKLog ( "FKIpcThread",
            sThread + "IPC Thread added to authorizedGroup: " + sName, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
      } // LookupAccountSid

      BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider ();
      // Low limits the types the binary formatter will deserialize from incoming calls.
      provider.TypeFilterLevel = TypeFilterLevel.Low;
      ipcServer = new IpcServerChannel ( propBag, provider );
      ChannelServices.RegisterChannel ( ipcServer, false );
      // SingleCall creates a new server object for every incoming call, so no state is kept
      // between calls.
      RemotingConfiguration.RegisterWellKnownServiceType ( typeof ( EvviRix.FKBuildFileList ), "FKBuildFileList", WellKnownObjectMode.SingleCall );
      RemotingConfiguration.RegisterWellKnownServiceType ( typeof ( EvviRix.FKSyncIpc ), "FKSyncIpc", WellKnownObjectMode.SingleCall );

      FKLogging.FKLog ( "FKIpcThread", sThread + "IPC Server Thread starting at priority " +
          Thread.CurrentThread.Priority + " on " + ipcServer.GetChannelUri () + " Name " + ipcServer.ChannelName,
          FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
    } // FKIpcThread

  } // FKIpcServer
} // namespace FKService
