using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using EvviRix;

namespace FKService
{
  /// <summary>
  /// The driver's requests: the service's request loop takes the file-change messages the driver sends
  /// on \FKDriverServicePort (FKService.ghHandle) into the Requests table, with one Transactions row per
  /// enabled target, which the worker copies; the worker hands each driver request row ('*' type) back
  /// here.
  /// </summary>
  public class FKRequests
  {
    /// <summary>The request types, as their names are stored in Requests.RequestType.</summary>
    public enum FKREQUEST_TYPE { NEW, VER, DEL, PREDEL, EFS, REN, OFP, OFPBASE, OFPPATCH, XWR }

    // The driver's message: FILTER_MESSAGE_HEADER (ReplyLength, MessageId), then the request text
    // (UTF-16, NUL-terminated) from 0x10 to 0xffe.
    const int MESSAGE_SIZE = 0x1000;
    const int REQUEST_OFFSET = 0x10;

    /// <summary>
    /// One request of the driver: its text is TYPE|SIDs|process|file|live file|hashed folder. The
    /// file is the version the driver saved in the repository (the live file for NEW and OFP, the old
    /// path for REN); the live file is the one the request is about (the new path for REN).
    /// </summary>
    public class DriverRequestData
    {
      public int RequestID;
      public FKREQUEST_TYPE enumRequestType;
      public string SIDList = "";
      public string sFilename = "";
      public string sTargetName = "";
      public string sHashedDir = "";
      public string sProcessName = "";

      public DriverRequestData ( string sRequest )
      {
        string[] asFields = sRequest.Split ( new char[] { '|' }, 6 );
        if (asFields.Length < 6)
        {
          sFilename = sRequest;
          return;
        }
        enumRequestType = (FKREQUEST_TYPE) Enum.Parse ( typeof ( FKREQUEST_TYPE ), asFields[ 0 ] );
        SIDList = asFields[ 1 ];
        sProcessName = asFields[ 2 ];
        sFilename = asFields[ 3 ];
        sTargetName = asFields[ 4 ];
        sHashedDir = asFields[ 5 ];
      }
    } // DriverRequestData

    /// <summary>
    /// Thread body of the Requests thread: while the service runs, takes each message of the driver,
    /// answers it and records its request; then wakes the worker.
    /// </summary>
    public static void RecordRequestLoop ()
    {
      IntPtr pMessage = Marshal.AllocHGlobal ( MESSAGE_SIZE );
      uint iLastError = 0;
      try
      {
        while (FKService.gbRunning)
        {
          Marshal.WriteInt16 ( pMessage, MESSAGE_SIZE - 2, 0 );
          uint iError = FKDriver.FilterGetMessage ( FKService.ghHandle, pMessage, MESSAGE_SIZE, IntPtr.Zero );
          if (iError != 0)
          {
            // the driver is gone (logged once), or the service closed the port as it stops
            if (FKService.gbRunning)
            {
              if (iError != iLastError)
                FKLogging.FKLog ( "SvcRequest", "FilterGetMessage failed: " + FKIoControl.WinErrorMessage ( iError ),
                    FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Initialization );
              iLastError = iError;
              Thread.Sleep ( 1000 );
            }
            continue;
          }
          iLastError = 0;

          FKDriver.FILTER_REPLY_HEADER xReply = new FKDriver.FILTER_REPLY_HEADER ();
          xReply.MessageId = (ulong) Marshal.ReadInt64 ( pMessage, 8 );
          FKDriver.FilterReplyMessage ( FKService.ghHandle, ref xReply, Marshal.SizeOf ( xReply ) );

          string sRequest = Marshal.PtrToStringUni ( new IntPtr ( pMessage.ToInt64 () + REQUEST_OFFSET ) );
          try
          {
            RecordRequest ( new DriverRequestData ( sRequest ) );
            FKService.gWorkerEvent.Set ();
          }
          catch (Exception ex)
          {
            FKLogging.FKLog ( "SvcRequest", String.Format ( Strings.FKRequests_187, sRequest, "" ) + " - " + ex.Message,
                FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
          }
        }
      }
      finally
      {
        Marshal.FreeHGlobal ( pMessage );
      }
    } // RecordRequestLoop

    /// <summary>
    /// Records one request of the driver: XWR and OFP as a driver request row ('*' type) for the
    /// worker; any other as a Requests row with a Transactions row for each enabled target of its
    /// users. FileHashCode is the hash of the live file's path, which ties a file's requests together.
    /// A rename keeps the old path in SourceFile and "volume|new path" in HashedDir, both without
    /// their root ("C@", or "@" for a Linux path).
    /// </summary>
    static void RecordRequest ( DriverRequestData xData )
    {
      string sType = xData.enumRequestType.ToString ();
      string sSource = xData.sFilename;
      string sHashedDir = xData.sHashedDir;
      bool bDriverRequest = xData.enumRequestType == FKREQUEST_TYPE.XWR || xData.enumRequestType == FKREQUEST_TYPE.OFP;
      if (bDriverRequest)
      {
        sType = "*" + sType;
      }
      else if (xData.enumRequestType == FKREQUEST_TYPE.REN)
      {
        sSource = WithoutRoot ( xData.sFilename );
        sHashedDir = VolumeID ( xData.sTargetName ) + "|" + WithoutRoot ( xData.sTargetName );
      }
      if (FKLogging.DebugMessages ())
      {
        FKLogging.FKLog ( "SvcRequest", String.Format ( Strings.FKRequests_202, sType, xData.SIDList, xData.sHashedDir, xData.sFilename, xData.sProcessName ),
            FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Copy );
      }

      SQLiteConnection dbLite = FKSQLite.FKOpen ( FKSQLite.FKDB.All );
      try
      {
        FKTarget[] axTargets = new FKTarget[ 0 ];
        DateTime dLastChange = DateTime.MinValue;
        if (!bDriverRequest && !FKTargets.GetTargets ( xData.SIDList, out axTargets, dbLite, false, ref dLastChange ))
        {
          throw new Exception ( FKTargets.gsErrorMessage );
        }
        using (SQLiteTransaction xTransaction = dbLite.BeginTransaction ())
        using (SQLiteCommand xCmd = new SQLiteCommand ( "INSERT INTO Requests (RequestType, SID, SourceFile, HashedDir, FileHashCode, RequestTime) " +
            "VALUES (@Type, @SID, @Source, @HashedDir, @Hash, @Time); SELECT last_insert_rowid();", dbLite, xTransaction ))
        {
          xCmd.Parameters.AddWithValue ( "@Type", sType );
          xCmd.Parameters.AddWithValue ( "@SID", xData.SIDList );
          xCmd.Parameters.AddWithValue ( "@Source", sSource );
          xCmd.Parameters.AddWithValue ( "@HashedDir", sHashedDir );
          xCmd.Parameters.AddWithValue ( "@Hash", (int) FKFilename.FKNameHash ( xData.sTargetName ) );
          xCmd.Parameters.AddWithValue ( "@Time", FKSQLite.DateTimeString ( DateTime.Now, FKSQLite.DATETIME_PRECISION.FK_SECONDS ) );
          long iRequestID = (long) FKSQLite.FKExecuteScalar ( xCmd );

          xCmd.CommandText = "INSERT INTO Transactions (RequestID, TargetID) VALUES (@RequestID, @TargetID)";
          xCmd.Parameters.Clear ();
          xCmd.Parameters.AddWithValue ( "@RequestID", iRequestID );
          SQLiteParameter pTargetID = xCmd.Parameters.AddWithValue ( "@TargetID", 0 );
          foreach (FKTarget xTarget in axTargets)
          {
            if (xTarget.IsOptionClear ( FKTargets.TARGET_OPTIONS.DISABLED ))
            {
              pTargetID.Value = xTarget.TargetID;
              FKSQLite.FKExecuteNonQuery ( xCmd );
            }
          }
          xTransaction.Commit ();
        }
      }
      finally
      {
        dbLite.Close ();
      }
    } // RecordRequest

    // "C@" for C:\..., "@" for a Linux path, the server\share for a UNC path
    static string VolumeID ( string sPath )
    {
      if (sPath.StartsWith ( "/" ))
        return "@";
      if (sPath.StartsWith ( @"\\" ))
        return String.Join ( @"\", sPath.Substring ( 2 ).Split ( '\\' ), 0, 2 );
      return sPath.Substring ( 0, 1 ).ToUpper () + "@";
    }

    // The path below its volume: "dir\file" of C:\dir\file, "srv/data/file" of /srv/data/file
    static string WithoutRoot ( string sPath )
    {
      if (sPath.StartsWith ( "/" ))
        return sPath.Substring ( 1 );
      if (sPath.StartsWith ( @"\\" ))
        return sPath.Substring ( VolumeID ( sPath ).Length + 3 );
      return sPath.Substring ( 3 );
    }

    /// <summary>
    /// Handles one driver request row of the worker's pass, then deletes it. OFP: the driver asks for
    /// a version of an open file under protection: its patch is made from the write records the
    /// driver kept (in its repository folder), the records are cut back to the file's time, and the
    /// patch's chunks are queued for the targets (OFPChunks), as FKOFP -genpatch makes one by hand.
    /// </summary>
    public static void FKRequestThread ( DriverRequestData xData, string sThread, SQLiteConnection dbLite )
    {
      try
      {
        if (xData.enumRequestType == FKREQUEST_TYPE.OFP)
        {
          string sErr;
          string[] asChunks;
          CopyOFPFile xFile = new CopyOFPFile ();
          try
          {
            if (!xFile.InitOFPFile ( xData.sFilename, out sErr ) ||
                !xFile.GenPatch ( Path.Combine ( FKPurge.DiskPathToFKPath ( xData.sFilename ), CopyOFPFile.WRITERECORDS ), "", out asChunks, out sErr ) ||
                !xFile.Truncate ( xFile.LastWriteTimeAtOpenUtc, out sErr ) ||
                !CopyOFPFile.CreateTransactions ( false, xData.sFilename, xData.SIDList, asChunks, dbLite ))
            {
              throw new Exception ( sErr );
            }
          }
          finally
          {
            xFile.Close ();
          }
        }
        else
        {
          FKLogging.FKLog ( "SvcRequest", sThread + "Unexpected driver request " + xData.enumRequestType + " for " + xData.sFilename,
              FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );
        }
      }
      catch (Exception ex)
      {
        FKLogging.FKLog ( "SvcRequest", sThread + String.Format ( Strings.FKRequests_187, xData.sFilename, xData.sTargetName ) + " - " + ex.Message,
            FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy, dbLite );
      }

      using (SQLiteCommand xCmd = new SQLiteCommand ( "DELETE FROM Requests WHERE RequestID=@RequestID", dbLite ))
      {
        xCmd.Parameters.AddWithValue ( "@RequestID", xData.RequestID );
        FKSQLite.FKExecuteNonQuery ( xCmd );
      }
    } // FKRequestThread
  } // FKRequests
} // namespace FKService
