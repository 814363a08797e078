using System;
using System.Data.SQLite;
using System.Threading;

namespace FKService
{
  /// <summary>
  /// The driver's requests: the service's request loop takes the file-change messages the driver sends
  /// on \FKDriverServicePort (FKService.ghHandle) into the Requests table, and the worker hands each
  /// driver request row ('*' type) back here.
  /// </summary>
  public class FKRequests
  {
    /// <summary>The request types, as their names are stored in Requests.RequestType.</summary>
    public enum FKREQUEST_TYPE { NEW, VER, DEL, PREDEL, EFS, REN, OFP, OFPBASE, OFPPATCH, XWR }

    /// <summary>One request of the driver, as the worker reads it back from the Requests table.</summary>
    public class DriverRequestData
    {
      public int RequestID;
      public FKREQUEST_TYPE enumRequestType;
      public string SIDList = "";
      public string sFilename = "";
      public string sTargetName = "";
      public string sHashedDir = "";
      public string sProcessName = "";

      public DriverRequestData ( string sFilename )
      {
        this.sFilename = sFilename;
      }
    } // DriverRequestData

    /// <summary>
    /// Thread body of the Requests thread: runs while the service runs.
    /// </summary>
    public static void RecordRequestLoop ()
    {
      while (FKService.gbRunning)
        Thread.Sleep ( 500 );
    } // RecordRequestLoop

    /// <summary>
    /// Handles one driver request row of the worker's pass.
    /// </summary>
    public static void FKRequestThread ( DriverRequestData xData, string sThread, SQLiteConnection dbLite )
    {
    } // FKRequestThread
  } // FKRequests
} // namespace FKService
