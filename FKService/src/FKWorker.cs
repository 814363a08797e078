/*
 * Runs the service's background copy worker. FKWorkerThread loops: it opens the SQLite database,
 * loads targets, starts scheduled cleanup and calls FKProcessPendingRecords, then closes the
 * connection and waits on the worker event. FKProcessPendingRecords first handles '*'-prefixed
 * driver requests. It then walks incomplete Transactions rows in ID order, coalescing NEW, PREDEL,
 * DEL and VER rows that share a file hash, and passes each remaining row to FKRename, SaveVersion
 * or FKSaveToTarget. These fill a TransactionData, passed by reference, which the loop writes back
 * to Transactions and Targets. FKRealError turns exceptions into codes and messages and may flag a
 * retry.
 */
using EvviRix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace FKService
{
    /// <summary>
    /// Every field and method of this class is static or const. Each worker pass rebuilds its state
    /// from the database, and the static fields below carry the few values that must survive from
    /// one pass to the next.
    /// </summary>
    public class FKWorker
    {
        /// <summary>
        /// Stored by name in the Transactions.Disposition column, because the commit puts the enum
        /// value into the SQL text, so a row reads Retry rather than 5. In this file only
        /// Not_Started (the default), Retry, Complete and Fatal_Error are ever assigned.
        /// FKSaveToTarget presets Fatal_Error, and the commit replaces it with Complete whenever
        /// the transaction is complete.
        /// </summary>
        public enum DISPOSITION {
            Not_Started = 0,
            
            // Retryable conditions:
            Offline = 1,
            Timeout = 2,
            Disconnected = 3,

            // Conditions which do not need retries:
            Complete = 4,

            // These error conditions can be retried
            Retry = 5,
            No_Targets = 6,

            // These don't require retries
            Logon_Failed = -1,
            Target_Disabled = -2,
            Fatal_Error = -3
        }

        /// <summary>
        /// Records how far a transaction got. FKRealError writes the current value into its message
        /// with underscores turned into spaces, so a failure during Copying_to_Temporary_File reads
        /// "in state Copying to Temporary File". FKSaveToTarget advances it through connecting,
        /// creating directories, copying, renaming and setting security, and the commit sets
        /// Saving_Results_in_Database.
        /// </summary>
        public enum TRANSACTION_STATE {
            Initializing,

            Disconnected,
            Connecting,
            Connected,
            Logging_On,
            Logged_On,

            Deleting_File,
            Creating_Directories,
            Copying_File,
            Copying_Current_File,
            Setting_Security,
            Copying_to_Temporary_File,
            Renaming_Temporary_File,

            Disconnecting,

            Saving_Results_in_Database,
        }

        /// <summary>
        /// FKRealError substitutes this code for an IOException whose wrapped code is 0x80131620
        /// and whose message mentions another process. The commit step then uses it to decide that
        /// a failed transaction should not cancel the remaining transactions for its target in the
        /// same pass.
        /// </summary>
        public const uint ERROR_SHARING_VIOLATION = 32;
        public const uint ERROR_INVALID_OWNER = 1307;
        /// <summary>
        /// The connection used by FKWorkerThread. It is opened at the top of each loop pass, closed
        /// and nulled after a pass that reached processing, and closed again when the thread leaves
        /// its loop.
        /// </summary>
        public static SQLiteConnection dbWorker = null;
        public static UserInfo gxLastUserInfo = new UserInfo("");
        /// <summary>
        /// Set when GetTargets fails with a "Database is not open" message, and cleared after the
        /// next successful GetTargets.
        /// </summary>
        private static bool gbDatabaseNotOpenMsg = false;
        /// <summary>
        /// The UTC time before which FKRunCleanup returns at once. MinValue marks the first call,
        /// which also runs the initial cleanup-table step. After each full check the value is moved
        /// one minute ahead.
        /// </summary>
        private static DateTime dNextCleanupCheck = DateTime.MinValue;
        public static bool WarnAboutCredentials = false;
        /// <summary>
        /// Set the first time a transaction meets a target with FKTARGET_OPTION_NO_SATS. As a
        /// result, the Strings.FKWorker_357 text goes into only one transaction's ErrorMessage for
        /// the life of the process.
        /// </summary>
        public static bool WarnAboutSubnet = false;

        /// <summary>
        /// Used only for OFPPATCH requests, before anything is copied. It lists the target
        /// directory's timestamp-named chunks and finds the newest complete baseline. It then
        /// follows every later complete patch, checking that each starts within 1 ms of where the
        /// previous one ended, and checks the incoming patch the same way. Only a fully joined
        /// chain returns true. On any other outcome the transaction is closed as failed with code
        /// 266, a warning is logged, and the incoming local patch and the local patch files after
        /// it are deleted.
        /// </summary>
        private static bool CheckTargetContinuity( ref TransactionData xTrans )
        {
            DateTime dExpected = DateTime.MinValue;
            DateTime dStart;
            DateTime dEnd;
            ArrayList axChunks = new ArrayList();
            bool bOK = true;
            int i;
            int j;
            ChunkInfo xBasefile = null;
            String[] asChunks;
            String sPatch = "";
            String sHeaderError;

            try
            {
                // sFullTargetname is where the patch will go on the target, so its directory holds
                // the baseline and the earlier patches. If that directory does not exist, axChunks
                // stays empty, which the next step reads as "no baseline".
                String sRemoteDir = Path.GetDirectoryName( xTrans.sFullTargetname );
                if ( Directory.Exists( sRemoteDir ) )
                {
                    // The wildcard matches names that start with a 23-character timestamp-shaped
                    // prefix; other files in the directory are ignored.
                    asChunks = Directory.GetFiles( sRemoteDir, "????-??-??_??.??.??.???*" );
                    axChunks = CopyOFPFile.GetChunks( asChunks );
                    FKSync.IdleCheck();
                }
            }
            catch ( Exception ex )
            {
                // IsComplete is set before FKRealError because FKRealError only considers a retry
                // for a transaction already marked complete. A retryable listing error therefore
                // comes back incomplete, with Disposition Retry.
                xTrans.IsComplete = true;
                FKWorker.FKRealError( ex, "checking target continuity", ref xTrans );
                return false;
            }

            // Find last baseline
            try
            {
                ChunkInfo xChunk;
                // The search runs from the end of the list so the newest complete baseline wins,
                // which relies on GetChunks returning chunks oldest first. With an empty list i is
                // -1, the loop never runs and xBasefile stays null.
                i = axChunks.Count - 1;
                for ( j = i; j >= 0; j-- )
                {
                    xChunk = (ChunkInfo)axChunks[j];
                    if ( xChunk.bIsOFPBaseline && xChunk.bIsComplete )
                    {
                        xBasefile = (ChunkInfo)axChunks[j];
                        break;
                    }
                }

                if ( xBasefile == null )
                {
                    xTrans.ErrorMessage = "There is no baseline available on " + xTrans.Target.Name + " for " + xTrans.sSourceFilename + ", patch deleted.";
                    bOK = false;
                }
                else
                {
                    dExpected = xBasefile.dTimestampUtc;
                    // Starts just after the baseline. j still holds the baseline's index because
                    // the search loop left through break. Chunks that are not complete patches are
                    // skipped rather than breaking the chain.
                    for ( i = j+1; i <= axChunks.Count - 1; i++ )
                    {
                        xChunk = (ChunkInfo)axChunks[i];
                        if ( xChunk.bIsComplete && xChunk.bIsPatch )
                        {
                            // Only the first file of a multi-file patch is read for its header's
                            // start and end times.
                            sPatch = (String)xChunk.asChunks[0];
                            if ( false == CopyOFPFile.PatchHeader( sPatch, out dStart, out dEnd,
                                out sHeaderError ) )
                            {
                                bOK = false;
                                break;
                            }
                            // Only a gap counts as a break. A patch starting up to 1 ms after the
                            // expected time, or at any time before it, passes. With a baseline
                            // ending at 10:00:00.000, a patch starting at 10:00:00.0008 passes and
                            // one starting at 10:00:00.002 breaks the chain.
                            TimeSpan diff = dStart - dExpected;
                            if ( diff.TotalMilliseconds > 1.0 )
                            {
                                bOK = false;
                                break;
                            }
                            // The next patch must start where this one ended.
                            dExpected = dEnd;
                        }
                    }
                    if ( bOK )
                    {
                        // The incoming patch is the local file sFilename. sPatch is reused so the
                        // failure message names whichever file broke the chain.
                        sPatch = xTrans.sFilename;
                        if ( true == CopyOFPFile.PatchHeader( sPatch, out dStart, out dEnd,
                            out sHeaderError ) )
                        {
                            TimeSpan diff = dStart - dExpected;
                            if ( diff.TotalMilliseconds <= 1.0 )
                            {
                                // This is the only success exit: the chain is intact and the new
                                // patch starts within 1 ms of the last end. An unreadable header
                                // on the new patch falls through to the failure path below.
                                return true;
                            }
                        }
                    }
                    xTrans.ErrorMessage = "Continuity check failed with patch file " + sPatch + ", patch deleted.";
                }
                // A missing baseline and a broken chain both end here, with the same code and a
                // completion that is final and unsuccessful.
                xTrans.ErrorCode = 266;
                xTrans.IsComplete = true;
                xTrans.IsSuccessful = false;

                FKLogging.FKLog( "CopyOFP", xTrans.ErrorMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP );

                // This cleanup works on the local patch files, not on the target. It removes the
                // rejected patch and each local patch after it, since those cannot join the chain
                // either.
                String sDir = Path.GetDirectoryName( xTrans.sFilename );
                String [] asChunks2 = Directory.GetFiles( sDir, "????-??-??_??.??.??.???*" );
                // Sorting by name puts the timestamp-prefixed files in time order. If sFilename is
                // not found, j ends at the array length and nothing is deleted.
                Array.Sort( asChunks2 );
                for ( j = 0; j < asChunks2.Length; j++ )
                {
                    if ( asChunks2[j] == xTrans.sFilename )
                        break;
                }
                FKFilename xFile2;
                for ( int k = j; k < asChunks2.Length; k++ )
                {
                    try
                    {
                        xFile2 = new FKFilename( asChunks2[k] );
                        // Deletion stops at the first non-patch file, so that file and everything
                        // after it are kept. Read-only is cleared first because FileInfo.Delete
                        // refuses read-only files. Errors are ignored per file, so one locked file
                        // does not stop the rest.
                        if ( !xFile2.IsPatchFile )
                            break;
                        FileInfo xInfo2 = new FileInfo( asChunks2[k] );
                        xInfo2.IsReadOnly = false;
                        xInfo2.Delete();
                    }
                    catch { }
                }
            }
            catch ( Exception e )
            {
                // Any exception after the listing is only logged. The method still returns false,
                // so the caller skips the copy.
                FKLogging.FKLog( "CopyOFP", "Failed to check target continuity: " + e.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.OFP );
            }

            return false;
        }
        
        /// <summary>
        /// One pass of the worker over the database. It first dispatches driver requests, then
        /// works through incomplete transactions for the given targets. Each transaction is either
        /// left for a later pass, handled inline, or sent to the copy code, and then committed. The
        /// returned flag becomes FKWorkerThread's bContinue: true makes the thread wait up to 30 s
        /// on the worker event, while false (set only when the three-minute budget runs out) starts
        /// the next pass at once.
        /// </summary>
        private static bool FKProcessPendingRecords( 
            SQLiteConnection dbLite, 
            String sThread, 
            FKTarget[] axTargets )
        {
            DateTime startedAt = System.DateTime.Now;

            SQLiteDataReader xSqlReader = null;
            bool bDontWait = true;
            // Both tables are keyed by FileHashCode and last only for this pass. htNewRequests
            // holds the first NEW transaction per file that is still inside its copy delay.
            // htDeleteRequests holds the first PREDEL seen while such a NEW is pending.
            Hashtable htNewRequests = new Hashtable();
            Hashtable htDeleteRequests = new Hashtable();

            ArrayList axDriverRequests = new ArrayList();
            // Filenames of XWR requests younger than 60 s. Other driver requests naming the same
            // file are held back for this pass.
            List<String> axXWRs = new List< String >();
            String sCmd;

            // Driver requests are stored with a '*' in front of their RequestType; the LIKE
            // pattern selects them and Substring(1) strips the mark, so "*XWR" parses as XWR. An
            // unknown name makes Enum.Parse throw, which ends the whole pass through the catch
            // below.
            sCmd = "SELECT RequestID,RequestType,SID,SourceFile,RequestTime FROM Requests WHERE RequestType LIKE '*%'";

            using ( SQLiteCommand xCmd = new SQLiteCommand( sCmd, dbLite ) )
            {
                try
                {
                    FKRequests.DriverRequestData xData;
                    xSqlReader = xCmd.ExecuteReader();
                    while ( xSqlReader.Read() )
                    {
                        xData = new FKRequests.DriverRequestData( "" );
                        xData.RequestID = xSqlReader.GetInt32( 0 );
                        xData.enumRequestType = (FKRequests.FKREQUEST_TYPE)Enum.Parse( typeof( FKRequests.FKREQUEST_TYPE ), ( (string)xSqlReader[1] ).Substring( 1 ) );
                        xData.SIDList = (string)xSqlReader[2];
                        xData.sFilename = (string)xSqlReader[3];
                        if ( xData.enumRequestType == FKRequests.FKREQUEST_TYPE.XWR )
                        {
                            DateTime when = FKSQLite.DateTimeParse( (string)xSqlReader[4] );
                            // A young XWR is neither processed nor queued for deletion, so its row
                            // stays and is looked at again once 60 s have passed. An older one is
                            // handled here and then added to the list only so that its row gets
                            // deleted.
                            if ( when.AddSeconds( 60.0 ) > DateTime.Now ) // Wait before processing the XWR to increase the chances the file not there
                            {
                                axXWRs.Add( xData.sFilename );
                                continue;
                            }
                            FKProcessXWR( dbLite, sThread, xData );
                        }
                        axDriverRequests.Add( xData );
                    }

                    xSqlReader.Close();
                    xSqlReader = null;
                }
                catch ( Exception ex )
                {
                    FKLogging.FKLog( "FKWorkerThread",
                            sThread + ex.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
                    if ( ( null != xSqlReader ) && ( !xSqlReader.IsClosed ) )
                        xSqlReader.Close();
                    return bDontWait;
                }
            }
                            
            // XWR rows were already handled here, so they are only deleted. If the DELETE fails it
            // is logged, and the row comes back next pass, where FKProcessXWR runs on it again.
            // Every other driver request goes to FKRequests.FKRequestThread unless a still-waiting
            // XWR names the same file.
            for ( int i = 0; i < axDriverRequests.Count; i++ )
            {
                FKRequests.DriverRequestData xData = (FKRequests.DriverRequestData)axDriverRequests[i];
                if ( xData.enumRequestType == FKRequests.FKREQUEST_TYPE.XWR )
                {
                    try
                    {
                        sCmd = "DELETE FROM Requests WHERE RequestID=" + xData.RequestID;
                        using ( SQLiteCommand xCmd = new SQLiteCommand( sCmd, dbLite ) )
                        {
                            FKSQLite.FKExecuteNonQuery( xCmd );
                        }
                    }
                    catch ( Exception ex )
                    {
                        FKLogging.FKLog( "SvcRequest", 
                                sThread + "Failed to update Requests: " + ex.Message + " - " + sCmd,
                                FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy, dbLite );
                    }
                }
                else if ( !axXWRs.Contains( xData.sFilename ) )
                {
                    FKRequests.FKRequestThread( xData, sThread, dbLite );
                }
            }

            // Driver requests were handled even with no targets; only the transaction stage needs
            // targets.
            if ( axTargets.Length == 0 )
            {
                // Nothing to do but need to throttle loop
                return bDontWait;
            }

            
            //
            // Init Array of Target IDs  "1,3,5"
            //
            String sTargetIDs = axTargets[0].TargetID.ToString();
            // Builds the ID list for the IN clause; for example, targets 1, 3 and 5 give "1,3,5".
            for ( int i=1; i < axTargets.Length; i++ )
            {
                sTargetIDs += "," + axTargets[i].TargetID;
            }

            //
            // Read incomplete transactions
            //
            axDriverRequests.Clear();
            // Ordering by TransactionID processes the oldest rows first, and the hash tables
            // depend on this: a NEW must be met before the PREDEL, DEL or VER rows that refer to
            // it. The list object is reused; until now it held driver requests.
            sCmd = "SELECT TransactionID, StartTime, TargetID FROM Transactions WHERE IsComplete=0 and TargetID IN (" + sTargetIDs + ") ORDER BY TransactionID;";

            using ( SQLiteCommand xCmd = new SQLiteCommand( sCmd, dbLite ) )
            {
                try
                {
		            xSqlReader = xCmd.ExecuteReader();
		            while ( xSqlReader.Read() )
		            {
			            TransactionData xTrans = new TransactionData();
			            xTrans.TransactionID = xSqlReader.GetInt32( 0 );
			            // A NULL StartTime becomes MinValue, which later marks the transaction as
			            // never started.
			            xTrans.StartTime = ( xSqlReader.IsDBNull( 1 ) ?
				            System.DateTime.MinValue
				            : FKSQLite.DateTimeParse( (string)xSqlReader[1] ) );

			            // Only the target ID is known at this point. The default FKTarget is
			            // swapped for the matching entry of axTargets once the full row is read.
			            xTrans.Target.TargetID = xSqlReader.GetInt32(2);

			            // Get the record specifics for this transaction
			            axDriverRequests.Add( xTrans );
		            }

		            xSqlReader.Close();
                    xSqlReader = null;
                }
                catch ( Exception ex )
                {
                    FKLogging.FKLog( "FKWorkerThread",
                            sThread + ex.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
                    if ( ( null != xSqlReader ) && ( !xSqlReader.IsClosed ) )
                        xSqlReader.Close();
                    return bDontWait;

                }
            }

            if ( axDriverRequests.Count == 0 )
            {
                // Nothing to do but need to throttle loop
                return bDontWait;
            }

            for ( int i = 0; i < axDriverRequests.Count; i++ )
            {
                // The three-minute budget counts from the start of this call, including the
                // driver-request stage. Leaving early keeps the remaining rows incomplete for the
                // next pass, and the false result means that pass starts without waiting.
                if ( DateTime.Now > startedAt.AddMinutes( 3 ) )
                {
                    bDontWait = false; // do it again soon
                    FKLogging.FKLog( "FKWorkerThread",
                            sThread + "Exit to do housekeeping", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );

                    break;
                }
               
                TransactionData xTrans = (TransactionData)axDriverRequests[i];
                // Checked before each transaction so a service stop takes effect between copies.
                // The current row and the rows after it stay incomplete.
                if ( !FKService.gbRunning )
                {
                    FKLogging.FKLog( "FKWorkerThread", 
                        sThread + "Worker thread Graceful shutdown while processing...",
                        FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    return bDontWait;
                }
                // Zero marks an entry cancelled earlier in this pass. Either PREDEL cleanup
                // deleted its row, or an earlier failure on the same target cancelled it.
                if ( xTrans.TransactionID == 0 )
                {
                    continue;
                } 

                // Once this is set, the remaining preparation and the copy are skipped, and the
                // loop goes straight to the commit with whatever the transaction holds.
                Boolean bSaveOnly = false;
                try
                {
                    FKSync.IdleCheck();
                    using ( SQLiteCommand xCmdUpdate = new SQLiteCommand( dbLite ) )
                    {
                        // StartTime is written once, at seconds precision, the first time a
                        // transaction is picked up. Later passes read it back and skip this step.
                        if ( DateTime.MinValue == xTrans.StartTime )
                        {
                            try
                            {
                                xTrans.StartTime = DateTime.Now;
                                sCmd = "UPDATE Transactions SET StartTime='" + FKSQLite.DateTimeString( xTrans.StartTime, FKSQLite.DATETIME_PRECISION.FK_SECONDS )
                                    + "' WHERE TransactionID=" + xTrans.TransactionID + ";";
                                xCmdUpdate.CommandText = sCmd;
                                FKSQLite.FKExecuteNonQuery( xCmdUpdate );
                            }
                            catch ( Exception ex )
                            {
                                // A failed update still reaches the commit step, whose own UPDATE
                                // records the error.
                                xTrans.IsComplete = true;
                                FKWorker.FKRealError( ex, "update start time " + sCmd, ref xTrans );
                                FKLogging.FKLog( "FKWorkerThread", sThread + xTrans.ErrorMessage, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
                                bSaveOnly = true;
                            }
                        }

                        if ( !bSaveOnly )
                        {
                            // SELECT * over the joined tables lets the columns below be read by
                            // name from either table. If no row comes back, the transaction gets
                            // an error and is sent to the commit.
                            sCmd = "SELECT * FROM Transactions, Requests WHERE TransactionID=" + xTrans.TransactionID + " AND Transactions.RequestID = Requests.RequestID";
                            xCmdUpdate.CommandText = sCmd;
                            try
                            {
                                xSqlReader = xCmdUpdate.ExecuteReader();
                                if ( ( !xSqlReader.Read() ) || ( !xSqlReader.HasRows ) )
                                {
                                    throw new Exception( "SELECT failed for TransactionID " + xTrans.TransactionID );
                                }
                            }
                            catch ( Exception ex )
                            {
                                xTrans.IsComplete = true;
                                FKWorker.FKRealError( ex, "SELECT " + sCmd, ref xTrans );
                                FKLogging.FKLog( "FKWorkerThread", sThread + xTrans.ErrorMessage, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );

                                if ( ( null != xSqlReader ) && ( !xSqlReader.IsClosed ) )
                                {
                                    xSqlReader.Close();
                                    xSqlReader = null;
                                }
                                bSaveOnly = true;
                            }
                        }

                        if ( !bSaveOnly )
                        {
                            // In Requests, transaction request types carry no '*' prefix, so
                            // RequestType parses directly.
                            xTrans.RequestTime = FKSQLite.DateTimeParse( (string)xSqlReader["RequestTime"] );
                            xTrans.enumRequestType = (FKRequests.FKREQUEST_TYPE)Enum.Parse( typeof( FKRequests.FKREQUEST_TYPE ), (string)xSqlReader["RequestType"] );
                            xTrans.RequestID = xSqlReader.GetInt32( xSqlReader.GetOrdinal( "RequestID" ) );
                            xTrans.UserInfo = new UserInfo( (string)xSqlReader["SID"] );
                            xTrans.sFilename = (string)xSqlReader["SourceFile"];
                            xTrans.HashCode = xSqlReader.GetInt32( xSqlReader.GetOrdinal( "FileHashCode" ) );
                            xTrans.IsCurrent = xSqlReader.GetBoolean( xSqlReader.GetOrdinal( "IsCurrent" ) );
                            Int32 iTargetID = xSqlReader.GetInt32( xSqlReader.GetOrdinal( "TargetID" ) );

                            // Defer NEW requests until the copy delay has passed
                            if ( ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.NEW ) && 
                                ( xTrans.RequestTime.AddSeconds( FKService.giDelayNewFileCopy ) > DateTime.Now ) )
                            {
                                if ( !htNewRequests.ContainsKey( xTrans.HashCode ) )
                                {
                                    htNewRequests.Add( xTrans.HashCode, xTrans );
                                    DateTime dt1 = xTrans.RequestTime.AddSeconds( FKService.giDelayNewFileCopy );
                                    String sNext = dt1.ToString( "T" );
                                    FKLogging.FKLog( "FKWorkerThread", 
                                        sThread + "Deferring NEW record until " + sNext + " for " + xTrans.sFilename,
                                        FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );
                                }
                                xSqlReader.Close();
                                xSqlReader = null;
                                continue;
                            }

                            // A PREDEL with no deferred NEW for its file is processed as an
                            // ordinary VER. If there is one, the PREDEL is remembered for the DEL
                            // handling below and left for a later pass.
                            if ( ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.PREDEL ) )
                            {
                                if ( !htNewRequests.ContainsKey( xTrans.HashCode ) )
                                {
                                    xTrans.enumRequestType = FKRequests.FKREQUEST_TYPE.VER;
                                }
                                else
                                {
                                    if ( !htDeleteRequests.ContainsKey( xTrans.HashCode ) )
                                    {
                                        htDeleteRequests.Add( xTrans.HashCode, xTrans );
                                    }
                                    xSqlReader.Close();
                                    xSqlReader = null;
                                    continue;
                                }
                            }

                            if ( ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.DEL ) )
                            {
                                // DEL and PREDEL were turned into NEW and PREDEL, cleanup NEW and PREDEL now
                                if ( htNewRequests.ContainsKey( xTrans.HashCode ) && htDeleteRequests.ContainsKey( xTrans.HashCode )) 
                                {
                                    TransactionData xTrans2 = (TransactionData)htDeleteRequests[xTrans.HashCode];
                                    // The PREDEL file's directory must hold exactly two files,
                                    // taken to be the PREDEL file and this DEL's file. Any other
                                    // count skips the cleanup, and the DEL is handled as usual
                                    // below.
                                    String[] asFiles = Directory.GetFiles( Path.GetDirectoryName( xTrans2.sFilename ) );
                                    // Just ours
                                    if ( asFiles.Length == 2 )
                                    {
                                        try
                                        {
                                            FKLogging.FKLog( "FKWorkerThread",
                                                    sThread + "Cleaning up PREDEL files for " + xTrans.sFilename, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );
                                            File.Delete( xTrans2.sFilename );
                                            File.Delete( xTrans.sFilename );
                                            try { Directory.Delete( Path.GetDirectoryName( xTrans2.sFilename ) ); }
                                            catch { }
                                            xSqlReader.Close();
                                            xSqlReader = null;

                                            // Every transaction whose request has this hash and
                                            // type DEL, NEW or PREDEL is deleted, not just the
                                            // ones met here. Matching entries later in the list
                                            // are zeroed so the loop skips them. The DEL itself
                                            // skips the commit because its row is gone.
                                            sCmd = "SELECT TransactionID FROM Transactions WHERE RequestID IN( SELECT RequestID FROM Requests WHERE FileHashCode=" 
                                                + xTrans.HashCode + " AND RequestType IN( 'DEL', 'NEW', 'PREDEL' ) );";
                                            ArrayList axTransactions = new ArrayList();
                                            xCmdUpdate.CommandText = sCmd;
                                            xSqlReader = xCmdUpdate.ExecuteReader();
                                            while ( xSqlReader.Read() )
                                            {
                                                axTransactions.Add( xSqlReader.GetInt32( 0 ) );
                                            }
                                            xSqlReader.Close();
                                            xSqlReader = null;

                                            foreach ( Int32 iTransactionID in axTransactions )
                                            {
                                                sCmd = "DELETE FROM Transactions WHERE TransactionID=" + iTransactionID ;
                                                xCmdUpdate.CommandText = sCmd;
                                                FKSQLite.FKExecuteNonQuery( xCmdUpdate );
                                                // Only entries after the current index need zeroing;
                                                // the earlier ones were already handled in this
                                                // pass.
                                                for ( int j = i+1; j < axDriverRequests.Count; j++ )
                                                {
                                                    TransactionData xTrans3 = (TransactionData)axDriverRequests[j];
                                                    if ( xTrans3.TransactionID == iTransactionID )
                                                    {
                                                        xTrans3.TransactionID = 0;
                                                    }
                                                }
                                            }
                                            continue;
                                        }
                                        catch ( Exception ex )
                                        {
                                            // A failure here is only logged, and the DEL goes on
                                            // to the handling below.
                                            FKLogging.FKLog( "FKWorkerThread",
                                                    sThread + "Internal error - failed to clean up PREDEL files for " + xTrans.sFilename + " - " + ex.Message,
                                                    FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy, dbLite );                            
                                        }
                                    }
                                }
                            }

                            if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.VER ||
                                 xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.DEL ||
                                 xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.EFS )
                            {
                                // The file is being updated, and there are outstanding tasks to create
                                // this (or an earlier) version in a delay window.  Adjust the request time
                                // for those delayed tasks, because (1) the DEL will now supersede it or
                                // (2) we got updated so quickly we should not process earlier versions
                                if ( htNewRequests.ContainsKey( xTrans.HashCode ) )
                                {
                                    // The pending NEW's RequestTime is moved back by twice the
                                    // delay (60 s before now for a 30 s delay), so on the next
                                    // pass the NEW is past its delay and, having the lower
                                    // TransactionID, is copied first. The current transaction
                                    // skips the commit and comes back after the NEW.
                                    TransactionData xTrans2 = (TransactionData)htNewRequests[xTrans.HashCode];
                                    xSqlReader.Close();
                                    xSqlReader = null;
                                    DateTime newTime = DateTime.Now;
                                    String sGoodTime = FKSQLite.DateTimeString( newTime.AddSeconds( (Double)( -FKService.giDelayNewFileCopy * 2 ) ), FKSQLite.DATETIME_PRECISION.FK_SECONDS );
                                    sCmd = "UPDATE Requests SET RequestTime='" + sGoodTime + "' WHERE RequestID=" + xTrans2.RequestID;
                                    xCmdUpdate.CommandText = sCmd;
                                    FKSQLite.FKExecuteNonQuery( xCmdUpdate );
                                    FKLogging.FKLog( "FKWorkerThread",
                                        sThread + "Resetting NEW record for " + xTrans2.sFilename + " due to " + xTrans.enumRequestType + " record for " + xTrans.sFilename,
                                        FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );
                                    continue;
                                }
                            }

                            // Matches the row's TargetID against this pass's targets. If none
                            // matches, the transaction is closed as successful with nothing
                            // copied.
                            xTrans.Target = null;
                            for ( int t = 0; t < axTargets.Length; t++ )
                            {
                                if ( axTargets[t].TargetID == iTargetID )
                                {
                                    xTrans.Target = axTargets[t];
                                    break;
                                }
                            }
                                
                            if ( xTrans.Target == null )
                            {
                                xTrans.IsComplete = true;
                                xTrans.IsSuccessful = true;
                                xSqlReader.Close();
                                xSqlReader = null;
                                bSaveOnly = true;
                            }
                            else
                            {
                                // A placeholder; SetTargetNames replaces it for transactions that
                                // go on to be copied.
                                xTrans.sFullTargetname = xTrans.sFilename;

                                // Nothing is copied to a target with this option. The row is
                                // committed with IsComplete still false, so Retries grows, the
                                // target's failure stats are updated, and the later transactions
                                // for that target in this pass are cancelled.
                                if ( xTrans.Target.IsOptionSet( FKTargets.TARGET_OPTIONS.FKTARGET_OPTION_NO_SATS ) )
                                {
                                    if ( !WarnAboutSubnet )
                                    {
                                        xTrans.ErrorMessage = String.Format( Strings.FKWorker_357, xTrans.Target.Name );
                                        WarnAboutSubnet = true;
                                    }
                                    xSqlReader.Close();
                                    xSqlReader = null;
                                    bSaveOnly = true;
                                }
                                else if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.REN )
                                {
                                    // For REN, the HashedDir column carries the volume ID and the
                                    // new path joined by '|', as in C@|dir\new.txt. Any other
                                    // number of parts throws, and the outer catch records the
                                    // error.
                                    String sRequest = (String)xSqlReader["HashedDir"];
                                    String [] asRequest = sRequest.Split( new char[] { '|' } );
                                    if ( asRequest.Length != 2 )
                                    {
                                        throw new Exception( "Invalid HashedDir for RENAME operation: " + sRequest );
                                    }

                                    xSqlReader.Close();
                                    xSqlReader = null;

                                    xTrans.sVolumeID = asRequest[0];
                                    xTrans.sRenameFilename = asRequest[1];
                                    // FKRename does the move and sets the completion flags itself;
                                    // bSaveOnly then sends the result straight to the commit.
                                    FKRename( xTrans, sThread, dbLite );
                                    bSaveOnly = true;
                                }
                                else
                                {
                                    xSqlReader.Close();
                                    xSqlReader = null;
                                }
                            }
                        }
                    }

                    // OFP requests that reach this stage need no copy here and are closed as
                    // successful.
                    if ( !bSaveOnly && xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.OFP )
                    {
                        xTrans.IsComplete = true;
                        xTrans.IsSuccessful = true;
                        bSaveOnly = true;
                    }

                    FileInfo xSourceInfo = null;
                    if ( !bSaveOnly )
                    {
                        // A source that has disappeared is not an error. There is nothing left to
                        // copy, so the row is closed as successful with its message cleared.
                        xSourceInfo = new FileInfo( xTrans.sFilename );
                        if ( !xSourceInfo.Exists )
                        {
                            xTrans.IsComplete = true;
                            xTrans.IsSuccessful = true;
                            xTrans.ErrorMessage = "";
                            bSaveOnly = true;
                        }
                    }

                    if ( !bSaveOnly )
                    {
                        try
                        {
                            // Reading the full descriptor includes the audit section, which needs
                            // SeSecurityPrivilege. If that read fails, only owner and group are
                            // read. If both fail, xDirectorySD stays null and the owner/group step
                            // at the end of FKSaveToTarget is skipped.
                            FKSync.FKBuildDirectorySD( xSourceInfo.GetAccessControl( AccessControlSections.All ), out xTrans.xDirectorySD );
                        }
                        catch
                        {
                            try
                            {
                                FKSync.FKBuildDirectorySD( xSourceInfo.GetAccessControl( AccessControlSections.Owner | AccessControlSections.Group ), out xTrans.xDirectorySD );
                            }
                            catch { }
                        }

                        xTrans.fkFile = new FKFilename( xTrans.sFilename, xTrans.Target );
                        xTrans.VerName = xTrans.fkFile.Name;
                        // UncompressedSize is filled only for names that are neither deleted nor
                        // chunked. A compressed version takes FKFilename's UncompressedSize. A
                        // delta takes ExpandedSize after BaseName() has been called. Anything else
                        // uses the source file's length.
                        if ( !xTrans.fkFile.IsDeleted && !xTrans.fkFile.IsChunked )
                        {
                            if ( xTrans.fkFile.IsVersionName )
                            {
                                if ( xTrans.fkFile.IsCompressed )
                                {
                                    xTrans.UncompressedSize = xTrans.fkFile.UncompressedSize;
                                }
                                else if ( xTrans.fkFile.IsDelta )
                                {
                                    xTrans.fkFile.BaseName();
                                    xTrans.UncompressedSize = xTrans.fkFile.ExpandedSize;
                                }
                                else
                                {
                                    xTrans.UncompressedSize = xSourceInfo.Length;
                                }
                            }
                            else
                            {
                                xTrans.UncompressedSize = xSourceInfo.Length;
                                if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.NEW )
                                {
                                    // A NEW source has a plain name, so its version name is built
                                    // here. It starts from the source's last write time in UTC
                                    // plus its extension, becomes a compressed name carrying the
                                    // source length, and is encrypted when the target has an
                                    // encryption secret hash.
                                    FKFilename xNewName = new FKFilename( FKFilename.FilenameTimestamp( xSourceInfo.LastWriteTimeUtc ) + xSourceInfo.Extension, xTrans.Target );
                                    xTrans.VerName = xNewName.BuildCompressedName( xSourceInfo.Length );
                                    if ( xTrans.Target.EncSecretHash.Length > 0 )
                                    {
                                        xNewName = new FKFilename( xTrans.VerName, xTrans.Target );
                                        xTrans.VerName = FKFilename.EncryptedFilename( xNewName );
                                    }
                                }
                            }
                        }
                        // Computes sFullTargetname from the source path. It can also mark the
                        // transaction complete with an internal error.
                        SetTargetNames( ref xTrans, xTrans.sFilename );
                    }
                }
                catch ( Exception ex )
                {
                    // Errors during preparation go to the commit. Because IsComplete is set first,
                    // a retryable code turns the transaction back into an incomplete Retry.
                    xTrans.IsComplete = true;
                    FKWorker.FKRealError( ex, "process transaction", ref xTrans );
                    FKLogging.FKLog( "FKWorkerThread", sThread + xTrans.ErrorMessage, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
                    if ( ( null != xSqlReader ) && ( !xSqlReader.IsClosed ) )
                    {
                        xSqlReader.Close();
                        xSqlReader = null;
                    }
                    bSaveOnly = true;
                }

                if ( !bSaveOnly )
                {
                    // FKProcessRequest
                    try // keep thread alive
                    {
                        FKLogging.FKLog( "FKWorkerThread",
                                    sThread + "Starting transaction ID " + xTrans.TransactionID, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );

                        // The starting state used in FKRealError messages until FKSaveToTarget
                        // moves on to Connecting.
                        xTrans.TransactionState = TRANSACTION_STATE.Disconnected;
                        switch ( xTrans.enumRequestType )
                        {
                            case FKRequests.FKREQUEST_TYPE.DEL:
                                FKSaveToTarget( ref xTrans, false, dbLite );
                                break;
                            case FKRequests.FKREQUEST_TYPE.NEW:
                                FKSaveToTarget( ref xTrans, false, dbLite );
                                break;
                            case FKRequests.FKREQUEST_TYPE.EFS:
                                FKSaveToTarget( ref xTrans, false, dbLite );
                                break;
                            case FKRequests.FKREQUEST_TYPE.VER:
                                // SaveVersion returns false when it has already settled the
                                // transaction, for example by discarding a stale version, and then
                                // the copy is skipped. A temporary source is deleted after the
                                // copy attempt whatever its result.
                                if ( SaveVersion( ref xTrans, dbLite ) )
                                {
                                    if ( !xTrans.IsComplete )
                                    {
                                        FKSaveToTarget( ref xTrans, false, dbLite );
                                    }

                                    if ( xTrans.IsTemporary )
                                    {
                                        try
                                        {
                                            File.SetAttributes( xTrans.sFilename, FileAttributes.Normal );
                                            File.Delete( xTrans.sFilename );
                                        }
                                        catch { }
                                    }
                                }
                                break;
                            default:
                                // Any other request type is skipped without a commit, leaving its
                                // row incomplete and its Retries unchanged.
                                continue;
                        }
                    }
                    catch ( Exception ex )
                    {
                        xTrans.IsComplete = true;
                        FKWorker.FKRealError( ex, "process request", ref xTrans );
                        // A retryable exception ends the whole pass here, before this transaction
                        // is committed, so it and all later rows are tried again next pass. A
                        // non-retryable one falls through to the commit.
                        if ( !xTrans.IsComplete ) // Retryable error
                        {
                            FKLogging.FKLog( "FKWorkerThread", sThread + xTrans.ErrorMessage, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy, dbLite );
                            break;
                        }
                    }
                }

                // FKCommitTransaction
                try
                {
                    xTrans.TransactionState = FKWorker.TRANSACTION_STATE.Saving_Results_in_Database;
                    String sErrorMessage = xTrans.ErrorMessage;
                    // Multi-line messages are flattened for the log and the database; for example,
                    // "a", CR LF, "b" becomes "a; b".
                    if ( sErrorMessage.Length > 0 )
                    {
                        sErrorMessage = sErrorMessage.Replace( "\r", "" ).Trim().Replace( "\n", "; " );
                        FKLogging.FKLog( "FKWorkerThread",
                            sErrorMessage, xTrans.IsSuccessful ? FKLogging.SEVERITY.Information : FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
                    }
                    // Complete replaces whatever disposition was set, including Fatal_Error, even
                    // when the transaction failed. An incomplete row keeps Retry, Fatal_Error or
                    // Not_Started.
                    if ( xTrans.IsComplete ) // if transaction completed, we need to disconnect
                    {
                        xTrans.Disposition = DISPOSITION.Complete;
                    }

                    String sDateTime = FKSQLite.DateTimeString( DateTime.Now, FKSQLite.DATETIME_PRECISION.FK_SECONDS );
                    // Single quotes in text values are doubled so they fit inside SQL string
                    // literals, and booleans are written as 1 or 0.
                    sCmd = "UPDATE Transactions SET CompletionTime='"
                           + sDateTime + "', IsComplete=" + (xTrans.IsComplete ? "1" : "0")
                           + ", IsSuccessful=" + (xTrans.IsSuccessful ? "1" : "0")
                           + ", IsCurrent=" + (xTrans.IsCurrent ? "1" : "0")
                           + ", TargetFile='" + xTrans.sFullTargetname.Replace( "'", "''" )
                           + "', Disposition='" + xTrans.Disposition + "'"
                           + ", ErrorCode=" + xTrans.ErrorCode + ", ErrorMessage='" + sErrorMessage.Replace( "'", "''" )
                           + "', CompressedSize=" + xTrans.CompressedSize + ", UncompressedSize=" + xTrans.UncompressedSize;
                    // Retries counts only commits that leave the row incomplete.
                    if ( !xTrans.IsComplete )
                        sCmd += ", Retries=(Retries+1)";
                    sCmd += " WHERE TransactionID=" + xTrans.TransactionID;

                    using ( SQLiteCommand xCmdUpdate = new SQLiteCommand( sCmd, dbLite ) )
                    {
                        FKSQLite.FKExecuteNonQuery( xCmdUpdate ); // Attempt to commit the data
                    }

                    // OFP transactions leave the Targets statistics untouched.
                    if ( xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.OFP )
                    {
                        // Write back the last success/failure stats even for SHARING VIOLATION
                        Int32 iTargetID = xTrans.Target.TargetID;
                        // Success sets MinToNextRetry back to 0 and records this file and time as
                        // the target's last good result.
                        if ( xTrans.IsComplete && xTrans.IsSuccessful )
                        {
                            // need to mirror the update to the targets table, for FKC to use
                            sCmd = "UPDATE Targets SET LastGoodTime = '" + sDateTime 
                                + "', LastGoodFile='" + xTrans.sFullTargetname.Replace("'","''") 
                                + "', MinToNextRetry=0, TransactionID=" + xTrans.TransactionID + 
                                " WHERE TargetID=" + iTargetID;
                            using ( SQLiteCommand xCmdUpdate = new SQLiteCommand( sCmd, dbLite ) )
                            {
                                FKSQLite.FKExecuteNonQuery( xCmdUpdate ); // Attempt to commit the data
                            }
                        }
                        else
                        {
                            // 2007-09-18: backoff restricted to max of 5 minutes
                            sCmd = "SELECT MinToNextRetry + 1 FROM Targets WHERE TargetID=" + iTargetID + ";";
                            using ( SQLiteCommand xCmdUpdate = new SQLiteCommand( sCmd, dbLite ) )
                            {
                                xCmdUpdate.CommandText = sCmd;
                                Int64 iMinToNextRetry = (Int64)FKSQLite.FKExecuteScalar( xCmdUpdate );
                                if ( iMinToNextRetry > 5 )
                                    iMinToNextRetry = 5;
                                sCmd = " UPDATE Targets SET LastFailedTime='" + sDateTime
                                    + "', LastFailedFile='" + xTrans.sFullTargetname.Replace( "'", "''" )
                                    + "', MinToNextRetry=" + iMinToNextRetry
                                    + ", LastErrorCode=" + xTrans.ErrorCode
                                    + ", TransactionID=" + xTrans.TransactionID;
                                // LastErrorMessage is overwritten only when there is a message, so
                                // an empty one keeps the previous text.
                                if ( sErrorMessage.Length > 0 )
                                {
                                    sCmd += ", LastErrorMessage='" + sErrorMessage.Replace( "'", "''" ) + "'";
                                }
                                sCmd += " WHERE TargetID=" + iTargetID + ";";
                                xCmdUpdate.CommandText = sCmd;
                                FKSQLite.FKExecuteNonQuery( xCmdUpdate ); // Attempt to commit the data
                            }


                            // If sharing violation, dependents will always get sharing violation (fail)
                            if ( xTrans.ErrorCode != ERROR_SHARING_VIOLATION )
                            {
                                for ( int j = i+1; j < axDriverRequests.Count; j++ )
                                {
                                    TransactionData xTrans2 = (TransactionData)axDriverRequests[j];
                                    if ( xTrans2.Target.TargetID == xTrans.Target.TargetID )
                                    {
                                        xTrans2.TransactionID = 0;
                                    }
                                }
                            }
                        }
                    }

                }
                catch ( Exception ex )
                {
                    // A failure here is only recorded in memory and logged; any statements that
                    // already ran stay applied.
                    FKWorker.FKRealError( ex, "update transaction", ref xTrans );
                    FKLogging.FKLog( "FKWorkerThread", sThread + xTrans.ErrorMessage, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy, dbLite );
                }

                // Logged whenever the transaction is complete in memory, even if the commit above
                // threw.
                if ( xTrans.IsComplete )
                {
                    FKLogging.FKLog( "FKWorkerThread",
                        sThread + "Committed transaction " + xTrans.TransactionID, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );
                }

                if ( ( null != xSqlReader )
                    && ( !xSqlReader.IsClosed ) )
                    xSqlReader.Close();
            }

            return bDontWait;
        }

        /// <summary>
        /// Handles an XWR driver request, which names a stored version file. The version is deleted
        /// only when three things hold: the file it belongs to still exists, that file's last write
        /// time matches the version's timestamp at seconds precision, and the version is the only
        /// file in its directory. In every other case it is kept. Each outcome and any exception is
        /// logged as a warning.
        /// </summary>
        public static void FKProcessXWR( SQLiteConnection dbLite, string sThread,  FKRequests.DriverRequestData xData )
        {
            try
            {
                // sTargetName is the directory part of the path that FKPathToDiskPath maps the
                // version to, using the request's hashed directory. It is the path tested for
                // existence and write time below.
                xData.sTargetName = Path.GetDirectoryName( FKPurge.FKPathToDiskPath( xData.sFilename, xData.sHashedDir ) );
                FKFilename xFile = new FKFilename( xData.sFilename );
                FileInfo xTarget = new FileInfo( xData.sTargetName ); // Has been deleted
                if ( false == xTarget.Exists )
                {
                    FKLogging.FKLog( sThread + "Unwritten (XWR) file: " + xData.sTargetName + " has been deleted",
                        FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    return;
                }
                // Both times are formatted at FK_SECONDS precision and compared as strings, so
                // only differences that survive that formatting count as a modification.
                String sOldTime =  FKSQLite.DateTimeString( xTarget.LastWriteTimeUtc, FKSQLite.DATETIME_PRECISION.FK_SECONDS );
                String sNewTime =  FKSQLite.DateTimeString( xFile.TimestampUtc, FKSQLite.DATETIME_PRECISION.FK_SECONDS );
                if ( sOldTime != sNewTime )
                {
                    FKLogging.FKLog( sThread + "Unwritten (XWR) file: " + xData.sTargetName + " has been modified, version kept",
                        FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    return;
                }
                String[] asVersions = Directory.GetFiles( xFile.ParentDir );
                // The directory must hold exactly one file, and it must be this version. With
                // other files alongside, only the count is logged and nothing is deleted.
                if ( asVersions.Length == 1 && Path.GetFileName( asVersions[0] ) == xFile.Name )
                {
                    try
                    {
                        File.Delete( xData.sFilename );
                        FKLogging.FKLog( sThread + "Unwritten (XWR) file " + xData.sTargetName + " (program " + xData.sProcessName + ") version deleted: " + xFile.Name,
                            FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    }
                    catch ( Exception ex )
                    {
                        FKLogging.FKLog( sThread + "Unwritten (XWR) file " + xData.sTargetName + " (program " + xData.sProcessName + ") version not deleted - " + ex.Message,
                            FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    }
                    return;
                }

                FKLogging.FKLog( sThread + "Unwritten (XWR) file " + xData.sTargetName + " (program " + xData.sProcessName + ") version not deleted - " + asVersions.Length + " versions",
                    FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
            }
            catch ( Exception ex )
            {
                FKLogging.FKLog( sThread + "Failed to process unwritten (XWR) file " + xData.sFilename + " -- " + ex.Message,
                    FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
            }
        }

        /// <summary>
        /// Turns an exception into ErrorCode and ErrorMessage. It starts from ErrorWrapper's code
        /// and walks the InnerException chain. For the listed types, matched by exact type name so
        /// that subclasses fall to the default case, it takes that type's own code, so the deepest
        /// match wins. Messages are joined with "; ". Only if the transaction was already marked
        /// complete does it check the retry table, which can turn it back into an incomplete Retry.
        /// </summary>
        public static void FKRealError( Exception ex, String sMsg, ref TransactionData xTrans )
        {
            ErrorWrapper wrapper = new ErrorWrapper( ex );
            xTrans.ErrorCode = wrapper.ErrorCode;
            String sHeader = "";
            String sDelim = "";
            while ( ex != null )
            {
                String exType = ex.GetType().Name;
                switch ( exType )
                {
                    case "SocketException":
                        xTrans.ErrorCode = ( (SocketException)ex ).ErrorCode;
                        sHeader += sDelim + ( (SocketException)ex ).Message.Trim();
                        break;
                    case "SQLiteException":
                        xTrans.ErrorCode = (Int32)( (SQLiteException)ex ).ErrorCode;
                        sHeader += sDelim + ( (SQLiteException)ex ).Message.Trim();
                        break;
                    case "Win32Exception":
                        xTrans.ErrorCode = ( (Win32Exception)ex ).NativeErrorCode;
                        sHeader += sDelim + ( (Win32Exception)ex ).Message.Trim();
                        break;
                    case "ExternalException":
                        xTrans.ErrorCode = ( (ExternalException)ex ).ErrorCode;
                        sHeader += sDelim + ( (ExternalException)ex ).Message.Trim();
                        break;
                    case "IOException":
                        // An IOException becomes the sharing-violation code only when the code so
                        // far is 0x80131620 and the phrase appears after the message's first
                        // character (IndexOf > 0).
                        if ( unchecked( (Int32)0x80131620 ) == xTrans.ErrorCode
                            && ex.Message.IndexOf( "being used by another process" ) > 0
                            )
                            xTrans.ErrorCode = (Int32)ERROR_SHARING_VIOLATION;
                        sHeader += sDelim + ex.Message.Trim();
                        break;
                    default:
                        sHeader += sDelim + ex.Message.Trim();
                        break;
                }
                ex = ex.InnerException;
                sDelim = "; ";
            }

            // Example: ErrorCode 32 in state Copying_to_Temporary_File gives a message ending "in
            // state Copying to Temporary File (Error code 32, 0x20)". A negative code prints in
            // hex as its 32-bit pattern, so -2147024864 shows as 0x80070020.
            xTrans.ErrorMessage = sHeader.Trim() + " Failed to " + sMsg + " in state " +
                xTrans.TransactionState.ToString().Replace( "_", " " )
                + " (Error code " + xTrans.ErrorCode + ", 0x" +
                xTrans.ErrorCode.ToString( "X" ) + ")";

            // Handle Retry
            if ( xTrans.IsComplete ) // Not already handled
            {
                // Wipe out extended facility
                UInt32 iCode = (UInt32)( xTrans.ErrorCode & 0xFFFF );
                // Only the low 16 bits are looked up, so 0x80070020 is tested as 32. BinarySearch
                // needs gaRetryableErrorCodes sorted in ascending order. A hit flips the
                // transaction back to incomplete, so the commit counts a retry.
                if ( 0 <= Array.BinarySearch( FKSync.gaRetryableErrorCodes, iCode ) )
                {
                    xTrans.IsComplete = false;
                    xTrans.Disposition = DISPOSITION.Retry;
                    xTrans.ErrorMessage += " - retry";
                }
            }
        }

        /// <summary>
        /// Handles a REN request by moving a file's stored versions from the directory for its old
        /// path to the one for its new path, under the target's Branding.DirectoryName folder.
        /// sFullTargetname is set to the new local path, and that path's security, when it can be
        /// read, goes to FKRenameProcess for the new directories and files. The share is connected
        /// for the move and always disconnected afterwards. An exception goes through FKRealError
        /// with IsComplete already set, so a retryable code leads to a retry.
        /// </summary>
        public static bool FKRename( TransactionData xTrans, String sThread, SQLiteConnection dbLite )
        {
            String remoteRequests = Path.Combine( xTrans.Target.PathToComputer, Branding.DirectoryName );
            String requestDestination = Path.Combine( remoteRequests, xTrans.sVolumeID );
            String destinationDir = Path.GetDirectoryName( xTrans.sRenameFilename );
            String sourceDir = requestDestination;

            String sFromVolume;
            // The volume ID maps to a local path: C@ gives C:\path, a bare @ gives /path, and any
            // other value is treated as a server and gives \\vol\path. Trailing backslashes are
            // then trimmed.
            if ( xTrans.sVolumeID.Length == 2 && xTrans.sVolumeID[1] == '@' )
                sFromVolume = xTrans.sVolumeID[0] + ":\\" + xTrans.sRenameFilename;
            else if ( xTrans.sVolumeID == "@" ) // Linux
                sFromVolume = "/" + xTrans.sRenameFilename;
            else
                sFromVolume = "\\\\" + xTrans.sVolumeID + "\\" + xTrans.sRenameFilename;
            sFromVolume = sFromVolume.TrimEnd( '\\' );

            xTrans.sFullTargetname = sFromVolume;
            DirectorySecurity xDirSD = null;
            FileInfo xFileInfo = new FileInfo( sFromVolume );
            try
            {
                if ( xFileInfo.Exists )
                    FKSync.FKBuildDirectorySD( xFileInfo.GetAccessControl( AccessControlSections.All ), out xDirSD );
            }
            catch ( PlatformNotSupportedException ) { } // no file security (Mono): the versions move without it

            xTrans.Target.ConnectUNC();

            // Version directories are named from FKNameHash of the directory path, with forward
            // slashes turned into backslashes. The hash is written as eight hex digits split after
            // the second, so 0x1A2B3C4D gives 1A\2B3C4D, and the file name is appended. The source
            // uses the old directory and name, the destination the new ones.
            sourceDir = Path.Combine( sourceDir, FKFilename.FKNameHash( Path.GetDirectoryName( xTrans.sFilename ).Replace( '/', '\\' ) ).ToString( "X8" ).Insert( 2, "\\" ) ) + "\\" + Path.GetFileName( xTrans.sFilename );
            String destinationPath = Path.Combine( requestDestination, FKFilename.FKNameHash( destinationDir.Replace( '/', '\\' ) ).ToString( "X8" ).Insert( 2, "\\" ) ) + "\\" + Path.GetFileName( xTrans.sRenameFilename );
            FKLogging.FKLog( "FKWorkerThread",
                sThread + "RENAME " + sourceDir + " to " + destinationPath, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );
            try
            {
                xTrans.IsComplete = true;
                // The target's FKTARGET_OPTION_SKIP_DELTAS flag is what is passed as
                // bIgnoreSecurityFailures, the same as in FKSaveToTarget.
                xTrans.IsSuccessful = FKRenameProcess( sourceDir, destinationPath, xDirSD, xTrans.sVolumeID, destinationDir, "FKWorkerThread", sThread, xTrans.Target.IsOptionSet( FKTargets.TARGET_OPTIONS.FKTARGET_OPTION_SKIP_DELTAS ), dbLite );
            }
            catch ( Exception ex )
            {
                FKWorker.FKRealError( ex, "rename from " + sourceDir + " to " + destinationPath, ref xTrans );
            }
            finally
            {
                xTrans.Target.DisconnectUNC();
            }

            return xTrans.IsSuccessful;
        }

        /// <summary>
        /// A missing or empty source directory counts as success. The source directory is deleted
        /// only when every version was moved or already exists at the destination.
        /// </summary>
        static bool FKRenameProcess( 
            String sFrom, 
            String sTo, 
            DirectorySecurity xDirSD, 
            String sVolumeID,
            String sDestPath,
            String sApp,
            String sThread,
            Boolean bIgnoreSecurityFailures, 
            SQLiteConnection dbLite )
        {
            if ( !Directory.Exists( sFrom ) )
            {
                return true;
            }
            // Only timestamp-named version files are moved. When the source directory is later
            // deleted recursively, anything else in it is removed too.
            String[] asFiles = Directory.GetFiles( sFrom, "????-??-??_??.??.??.???*" );
            if ( asFiles.Length == 0 )
            {
                return true;
            }

            String sFromVolume;
            // The same volume mapping as in FKRename, here applied to the destination directory;
            // the result is passed to SyncFileCreateRepositoryDirectories together with xDirSD.
            if ( sVolumeID.Length == 2 && sVolumeID[1] == '@' )
                sFromVolume = sVolumeID[0] + ":\\" + sDestPath;
            else if ( sVolumeID == "@" ) // Linux
                sFromVolume = "/" + sDestPath;
            else
                sFromVolume = "\\\\" + sVolumeID + "\\" + sDestPath;


            DirectoryInfo xSourceDir = new DirectoryInfo( sTo );
            int createDirErr;
            String createDirMessage;
            // If the directory cannot be created, the whole rename fails. FKRename then records
            // the transaction as complete and unsuccessful, so it is not retried.
            if ( !FKSync.SyncFileCreateRepositoryDirectories( sTo, sFromVolume, bIgnoreSecurityFailures, xDirSD, out createDirErr, out createDirMessage ) )
            {
                FKLogging.FKLog( sApp,   
                        sThread + "Failed to create directory for RENAME: " + sTo + " - " + createDirMessage, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy, dbLite );
                return false;
            }

            FileSecurity xTargetFileSD = null;
            // The per-file descriptor is worked out once for the destination directory and applied
            // to each moved file; failures to apply it are ignored.
            if ( !bIgnoreSecurityFailures )
            {
                xTargetFileSD = FKSync.FKFileSDForDir(
                    sTo,
                    xDirSD );
            }
            Boolean bDeleteOriginal = true;

           foreach ( String sFrom2 in asFiles )
            {
                String sTo2 = Path.Combine( sTo, Path.GetFileName( sFrom2 ) );
                try
                {
                    File.Move( sFrom2, sTo2 );
                    if ( xTargetFileSD != null )
                    {
                        try
                        {
                            File.SetAccessControl( sTo2, xTargetFileSD );
                        }
                        catch { }
                    }
                }
                catch ( IOException ) // Exists
                {
                    // An IOException from Move is taken to mean the destination already exists. If
                    // the destination is in fact absent, the move failed for some other reason,
                    // and the source directory is kept.
                    if ( !File.Exists( sTo2 ) )
                        bDeleteOriginal = false;
                }
                catch ( Exception e )
                {
                    bDeleteOriginal = false;
                    FKLogging.FKLog( sApp, 
                            sThread + "Failed to copy version for RENAME from " + sFrom2 + " to " + sTo2 + " - "  + e.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy, dbLite );
                }
            }

            if ( bDeleteOriginal )
            {
                try
                {
                    Directory.Delete( sFrom, true );
                }
                catch { }
            }
            // Returns true even when some versions could not be moved; those stay in sFrom.
            return true;
        }

        /// <summary>
        /// Called on every worker pass but does its work at most once a minute. On the very first
        /// call it runs the cleanup-table step; if that fails it returns without moving
        /// dNextCleanupCheck, so the next pass tries again. It starts local cleanup when its
        /// scheduled time has passed and it is not running. It starts remote cleanup when this
        /// machine qualifies for some target, today is an enabled day and the remote start time has
        /// passed.
        /// </summary>
        private static void FKRunCleanup( SQLiteConnection dbLite, String sThread, FKTarget[] axTargets )
        {
            DateTime dNextLocal = DateTime.MinValue;

            if ( DateTime.UtcNow < dNextCleanupCheck ) // Wait at least 1 minute
                return;
            
            DateTime dtLocal = DateTime.Now;

            if ( DateTime.MinValue == dNextCleanupCheck ) // First time
            {
                try
                {
                    FKSQLite.CleanupExecuteNonQuery( dbLite, "" );
                }
                catch ( Exception ex )
                {
                    FKLogging.FKLog( "FKWorkerThread", sThread + "Database failure in FKRunCleanup: " + ex.Message,
                        FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup, dbLite );
                    return;
                }
            }

            DateTime dtUTC = DateTime.UtcNow;
            // Moved ahead before the status is read, so if a later step throws, the next attempt
            // still waits a minute.
            dNextCleanupCheck = dtUTC.AddMinutes( 1 );
            CleanupStatus xStatus = new CleanupStatus( dbLite );

            // LOCAL
            dNextLocal = xStatus.dNextLocalStart.ToUniversalTime(); // Everything kept in GMT
            // The local start time comes from the database in local time and is converted to UTC
            // before the comparison.
            if ( dNextLocal <= DateTime.UtcNow && !xStatus.bLocalIsRunning )
            {
                FKStartCleanup( dbLite, sThread, xStatus.sLocalSwitches, "Local" );
            }

            //REMOTE
            // any target without the option set, or naming this machine as its cleanup machine - then do remote
            bool bIAmACleanMachine = false;
            // This machine qualifies if any target lacks FKTARGET_OPTION_HIGH_PRIORITY or names it
            // as CleanupMachine; one match is enough.
            foreach ( FKTarget xTarget in axTargets )
            {
                if ( xTarget.IsOptionClear( FKTargets.TARGET_OPTIONS.FKTARGET_OPTION_HIGH_PRIORITY ) 
                    || ( xTarget.CleanupMachine == Environment.MachineName ) )
                {
                    bIAmACleanMachine = true;
                    break;
                }
            }
            if ( !bIAmACleanMachine )
                return ;

            // Day names come from the invariant culture and are lowercased, so a Monday looks up
            // "mon". A day absent from dicRemoteDays counts as disabled.
            String sConfigDay = DateTimeFormatInfo.InvariantInfo.AbbreviatedDayNames[(Int32)dtLocal.DayOfWeek].ToLower();
            if ( !xStatus.dicRemoteDays.ContainsKey( sConfigDay ) || !xStatus.dicRemoteDays[sConfigDay] )
            {
                return ;
            }

            // The remote check compares local times and, unlike the local one, has no running
            // flag; preventing a second start is left to FKStartCleanup's mutex check.
            DateTime dRemoteStartLocal = xStatus.dNextRemoteStart; // get from db in local time
            if ( dtLocal <  dRemoteStartLocal )
                return;

            FKStartCleanup( dbLite, sThread, xStatus.sRemoteSwitches, "Remote" );
        }


        /// <summary>
        /// Launches the external cleanup program with the given switches, after stripping -f and /f
        /// in either case. It does nothing if a mutex named for the parsed cleanup mode already
        /// exists. Otherwise it records the start time in the Cleanup table column chosen by
        /// sLocalOrRemote.
        /// </summary>
        public static void FKStartCleanup( SQLiteConnection dbLite, String sThread, 
            String sSwitches, 
            String sLocalOrRemote )
        {
            // Cannot allow -F
            sSwitches = sSwitches.Replace("-f","").Replace("/f","").Replace("-F","").Replace("/F","").Replace("  "," ");
            //get cleanup mode from switches
            var saSwitchesInput = sSwitches.Split( new char[] {' '}, StringSplitOptions.RemoveEmptyEntries );

            // Example of the stripping: "-d -F -q" becomes "-d  -q" and then "-d -q".
            // ParseCleanupMode receives the split array by reference, but the process is started
            // with the whole stripped string.
            Boolean bCreatedNew = false;
			FKPurge.enumCleanupMode xMode = FKPurge.ParseCleanupMode( ref saSwitchesInput );
			// The mutex is created with initial ownership and closed at once, so this process
			// never holds it while cleanup runs. bCreatedNew is false only if a handle with that
			// name already exists, which stops a second start for the same mode.
			Mutex xMutex = new Mutex(true, "FKCleanupMutex" + xMode.ToString(), out bCreatedNew);

			//Create mutex to prevent another cleanup task from being running (based on cleanup mode)
            xMutex.Close();
            xMutex = null;

            if ( !bCreatedNew ) // Likely already running
            {
                return;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo( FKEnterprise.FindCleanupProgram(), sSwitches );
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;

            // The process is not waited on; only its ID is logged.
            Process xCleanup = Process.Start( startInfo );
            FKLogging.FKLog( "FKWorkerThread",
                        sThread + "Started " + sLocalOrRemote + " cleanup with switches " + sSwitches + ", PID " + xCleanup.Id,
                            FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Cleanup, dbLite );

            // Writes LocalStartUtc or RemoteStartUtc, chosen by sLocalOrRemote, as the current UTC
            // time at seconds precision.
            String sCmd = "UPDATE Cleanup SET " + sLocalOrRemote + "StartUtc='" + FKSQLite.DateTimeString( System.DateTime.UtcNow, FKSQLite.DATETIME_PRECISION.FK_SECONDS ) + "';";
            FKSQLite.CleanupExecuteNonQuery( dbLite, sCmd );
        }

        /// <summary>
        /// Copies one source file into the target repository. After checking the path, the source
        /// and the quota, it creates the repository directories and writes a compressed or
        /// encrypted copy to a temporary file in the target directory. It then replaces any
        /// existing target file with it by a rename, records an operation and new quota figures,
        /// and applies owner and group. IsComplete false with Disposition Retry asks for another
        /// attempt; IsComplete true with IsSuccessful false is a final failure. After a successful
        /// connect, the share is disconnected on every path.
        /// </summary>
        public static unsafe void FKSaveToTarget( ref TransactionData xTrans, Boolean bDelete, SQLiteConnection dbLite )
        {
            FKTarget xTarget = xTrans.Target;

            // The target's FKTARGET_OPTION_SKIP_DELTAS flag is what switches off the directory and
            // file security handling in this method.
            Boolean bIgnoreSecurityFailures = xTarget.IsOptionSet( FKTargets.TARGET_OPTIONS.FKTARGET_OPTION_SKIP_DELTAS );

            String sSourceFile = xTrans.sFilename;

            // Preset so that any exit which does not change it reports Fatal_Error. The retry
            // paths set Retry, and the commit replaces the value with Complete for finished
            // transactions.
            xTrans.Disposition = DISPOSITION.Fatal_Error;

            // Except for NEW and deletes, the source must be a drive-letter path such as "C:\" (or a Linux absolute path).
            if ( !bDelete && xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.NEW && !sSourceFile.StartsWith( "/" ) &&
                ( sSourceFile.Length < 3 || !Char.IsLetter( sSourceFile[0] ) || sSourceFile[1] != ':' || sSourceFile[2] != '\\' ) )
            {
                // The current stack trace goes into the message, and the transaction ends complete
                // and unsuccessful.
                StackTrace xSt = new StackTrace( new StackFrame( true ) ); // grab the current stack information
                xTrans.ErrorMessage = "Internal error - Expected absolute local filename: " + sSourceFile + " - " + xSt.ToString();
                xTrans.IsComplete = true;
                return;
            }

            // The comparison ignores case, so a target path that differs only in case is also
            // treated as the file itself and counted as success.
            if ( 0 == String.Compare( xTrans.sFullTargetname, sSourceFile, true ) )
            {
                FKLogging.FKLog( "FKWorkerThread",
                        "Not copying file to itself: \"" + sSourceFile + "\"", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                xTrans.IsComplete = true;
                xTrans.IsSuccessful = true;
                return;
            }

            FileInfo xSourceFile = new FileInfo( sSourceFile );

            // A source that disappeared before the copy counts as done.
            if ( !xSourceFile.Exists )
            {
                xTrans.IsComplete = true;
                xTrans.IsSuccessful = true;
                return;
            }

            String sTargetPath = xTrans.sFullTargetname;

            xTrans.TransactionState = TRANSACTION_STATE.Connecting;

            try
            {
                xTarget.ConnectUNC();
            }
            catch ( Exception ex )
            {
                // IsComplete is not set first here, so FKRealError never flags a retry. The
                // transaction keeps its incoming IsComplete, which is false for a fresh
                // transaction, so the commit counts a retry anyway, with Disposition Fatal_Error.
                FKWorker.FKRealError( ex, "connect to " + xTarget.ShareName, ref xTrans );
                return;
            }

            try
            {
                try
                {
                    // Check quota
                    RepositoryStats xStats = null;
                    Int64 quotaSize = xTarget.Quota;
                    Int64 usedQuota = 0;
                    // Quota is enforced only when the target has a positive quota and its stats
                    // can be read. A positive lRequiredQuota means an earlier copy already found
                    // too little space, so this copy goes back for retry with code 1816 without
                    // being attempted.
                    if ( quotaSize > 0 && FKPurge.FKGetQuota( sTargetPath, out xStats ) )
                    {
                       if ( xStats.lRequiredQuota > 0 )
                        {
                            xTrans.ErrorCode = 1816; // ERROR_NOT_ENOUGH_QUOTA
                            xTrans.ErrorMessage = "Over quota - retry";
                            xTrans.Disposition = DISPOSITION.Retry;
                            xTrans.IsComplete = false;
                            return ; // Retry
                        }
                       usedQuota = xStats.lQuotaUsed;
                    }

                    // Any request type other than VER, NEW, EFS, OFPBASE, OFPPATCH and DEL ends as
                    // an internal error.
                    if ( xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.VER && xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.NEW && 
                         xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.EFS && 
                        xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.OFPBASE &&  xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.OFPPATCH
                        && xTrans.enumRequestType != FKRequests.FKREQUEST_TYPE.DEL )
                    {
                        xTrans.IsComplete = true;
                        xTrans.ErrorMessage = "Internal error - Unexpected request type " + xTrans.enumRequestType.ToString() 
                            + " in FKSaveToTarget for " + sSourceFile;
                        return;
                    }

                    FKFilename fkTarget = new FKFilename( sTargetPath, xTrans.Target );
                    String sRemoteDir = fkTarget.ParentDirTrimmed();

                    // A source with the encrypted-file attribute is stored under an _EFS name: its
                    // first 23 characters (the length of the timestamp prefix the version wildcard
                    // matches), then "_EFS" and the extension. The combination is refused when the
                    // target is not a version name or is already EFS or OFP, or when the source
                    // name is EFS.
                    if ( ( xSourceFile.Attributes & FileAttributes.Encrypted ) != 0 )
                    {
                        if ( !fkTarget.IsVersionName || fkTarget.IsEFS || fkTarget.IsOFP || xTrans.fkFile.IsEFS )
                        {
                            xTrans.IsComplete = true;
                            xTrans.ErrorMessage = "Internal error - Bad EFS combination, copying " + sSourceFile + " to " + sTargetPath;
                            return;
                        }
                        String sOldName = Path.GetFileNameWithoutExtension( sTargetPath );
                        String sEFSName = sOldName.Substring( 0, 23 ) + "_EFS";
                        // fkTarget is reparsed so that IsEFS and the timestamp used later come
                        // from the _EFS name.
                        sTargetPath = fkTarget.ParentDir + sEFSName + "." + fkTarget.Extension;
                        fkTarget = new FKFilename( sTargetPath, xTarget );
                        FKLogging.FKLog( "FKWorkerThread",
                            "Changed EFS name from " + sOldName + "." + fkTarget.Extension + " to " + Path.GetFileName( sTargetPath ),
                            FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    }

                    // For a patch, the chain on the target must be intact first. When
                    // CheckTargetContinuity returns false it has already closed the transaction.
                    if ( FKRequests.FKREQUEST_TYPE.OFPPATCH == xTrans.enumRequestType && !CheckTargetContinuity( ref xTrans ) )
                    {
                        return;
                    }

                    FKEnterprise.BackupOperation xFB = new FKEnterprise.BackupOperation();

                    // Pre-create directory
                    try
                    {
                        xTrans.TransactionState = TRANSACTION_STATE.Creating_Directories;
                        String path = null;
                        // path is the local folder passed to SyncFileCreateRepositoryDirectories
                        // and used for the operation record. For NEW and EFS it is the source's
                        // own directory; otherwise it is the disk path of the directory above the
                        // version's parent directory.
                        if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.NEW || xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.EFS )
                        {
                            path = Path.GetDirectoryName( xTrans.sFilename );
                        }
                        else
                        {
                            path = FKPurge.FKPathToDiskPath( Path.GetDirectoryName( xTrans.fkFile.ParentDirTrimmed() ), null );
                        }

                        // The operation record names the original file: for OFP, the request's
                        // source name; otherwise, path joined with the original file name parsed
                        // from the version name.
                        if ( xTrans.fkFile.IsOFP )
                        {
                            xFB.SourceFile = xTrans.sSourceFilename;
                        }
                        else
                        {
                            xFB.SourceFile = Path.Combine( path, xTrans.fkFile.OriginalFilename );
                        }

                        if ( FKLogging.DebugMessages() )
                        {
                            if ( !Directory.Exists( sRemoteDir ) )
                            {
                                FKLogging.FKLog( "FKWorkerThread",
                                    "Creating " + sRemoteDir + " as " + path + " for " + sSourceFile, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                            }
                        }
                        Int32 createDirErr;
                        String createDirMessage;
                        // A failed directory creation is retried when the low 16 bits of its code
                        // are in the retry table, the same test FKRealError uses; otherwise the
                        // failure is final.
                        if ( !FKSync.SyncFileCreateRepositoryDirectories( sRemoteDir, path, bIgnoreSecurityFailures, xTrans.xDirectorySD, out createDirErr, out createDirMessage ) )
                        {
                            xTrans.ErrorCode = createDirErr;
                            xTrans.ErrorMessage = createDirMessage + " - Failed to create " + sRemoteDir + " for " +  sSourceFile;
                            UInt32 iCode = (UInt32)( xTrans.ErrorCode & 0xFFFF );
                            if ( 0 <= Array.BinarySearch( FKSync.gaRetryableErrorCodes, iCode ) )
                            {
                                xTrans.IsComplete = false;
                                xTrans.Disposition = DISPOSITION.Retry;
                                xTrans.ErrorMessage += " - retry";
                            }
                            else
                            {
                                xTrans.IsComplete = true;
                            }
                            return ;
                        }
                    }
                    catch ( Exception e )
                    {
                       xTrans.IsComplete = true;
                       FKWorker.FKRealError( e, "create " + sRemoteDir, ref xTrans );
                       return ;
                    }

                    // atomically copy file and rename into repository
                    xTrans.TransactionState = TRANSACTION_STATE.Copying_to_Temporary_File;

                    FileInfo xRemoteFile = new FileInfo( sTargetPath );
                    // A target file that already exists with the same uncompressed size, as parsed
                    // from the two names, is taken as already copied and counted as success.
                    if ( xRemoteFile.Exists && xTrans.fkFile.UncompressedSize == fkTarget.UncompressedSize )
                    {
                        xTrans.IsComplete = true;
                        xTrans.IsSuccessful = true;
                        xTrans.ErrorCode = 0;
                        FKLogging.FKLog( "FKWorkerThread",
                                        "File already exists (don't copy): " + sTargetPath, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );

                        return ;
                    }
                    // The temporary file is created in the target directory itself, so the final
                    // MoveTo stays within that directory.
                    String sTempFile = FKTargets.TempFile( sRemoteDir );
                    FileInfo xTempFile = new FileInfo( sTempFile );

                    if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.VER || xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.EFS || xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.NEW )
                    {
                        try
                        {
                            // Check quota
                            if ( quotaSize > 0 && usedQuota + xSourceFile.Length > quotaSize )
                            {
                                // Make sure expected compressed file will fit before actually copying
                                String sTempPath = Path.GetTempFileName();
                                // The raw length is only a first test. The file is compressed and
                                // encrypted into a local temp file to learn its real size, and on
                                // success that file is measured and deleted. Example: with a 100
                                // MB quota and 95 MB used, a 10 MB source that compresses to 4 MB
                                // still fits, but at 6 MB the 1 MB shortfall is saved as
                                // lRequiredQuota and the copy is retried. A compression failure
                                // here skips the test.
                                FKSync.IdleCheck();
                                Int32 iRet = FKTargets.rs_compress_encrypt_file( sSourceFile, sTempPath, xTarget.SecretName );
                                if ( iRet == 0 )
                                {
                                    FileInfo xTempFILE = new FileInfo( sTempPath );
                                    Int64 iTempSize = xTempFILE.Length;
                                    try { xTempFILE.Delete(); }
                                    catch { }
                                    if ( usedQuota + iTempSize > quotaSize )
                                    {
                                        // Saving the shortfall makes later copies whose quota
                                        // stats show it stop at the quota check near the top,
                                        // until lRequiredQuota is back to zero.
                                        xStats.lRequiredQuota = usedQuota + iTempSize - quotaSize;
                                        FKPurge.FKSetQuota( sRemoteDir, xStats, xTarget );
                                        xTrans.ErrorCode = 1816; // ERROR_NOT_ENOUGH_QUOTA
                                        xTrans.Disposition = DISPOSITION.Retry;
                                        xTrans.ErrorMessage = "Quota exceeded (current = " + FKFilename.FormatSize(usedQuota) + ", new file = " + FKFilename.FormatSize(iTempSize)
                                            + ", quota = " + FKFilename.FormatSize(quotaSize) + ") " + xTrans.sFilename + " - retry";
                                        try { xTempFile.Delete(); } catch { }
                                        return ; // Retry
                                    }
                                }
                            }
                            


                            Int32 ret;
                            // EFS names are written with the EFS backup call and no secret;
                            // everything else is compressed and encrypted with the target's
                            // SecretName.
                            if ( fkTarget.IsEFS )
                            {
                                ret = FKTargets.FKBackupEFS( sSourceFile, sTempFile, null );

                            }
                            else
                            {
                                ret = FKTargets.rs_compress_encrypt_file( sSourceFile, sTempFile, xTarget.SecretName );
                            }
                            FKSync.IdleCheck();
                            if ( ret != 0 )
                            {
                                // Return codes 2 and 3 count as success with nothing written; any
                                // other non-zero code gets its text from rs_strerror. Completion
                                // then follows the retry table on the low 16 bits, so a listed
                                // code leaves the transaction incomplete for a retry.
                                if ( 2 == ret || 3 == ret )
                                {
                                    xTrans.IsSuccessful = true;
                                    xTrans.ErrorCode = 0;
                                }
                                else
                                {
                                    String sError = new String(FKTargets.rs_strerror( ret ));
                                    xTrans.ErrorCode = ret;
                                    xTrans.ErrorMessage = "Failed to copy compressed file " + sSourceFile + " to " + sTempFile + ": " + sError;
                                }
                                try { xTempFile.Delete(); }
                                catch { }
                                UInt32 iCode = (UInt32)( xTrans.ErrorCode & 0xFFFF );
                                if ( 0 > Array.BinarySearch( FKSync.gaRetryableErrorCodes, iCode  ) )
                                {
                                    xTrans.IsComplete = true;
                                }
                                return;
                            }
                            xTempFile = new FileInfo( sTempFile );
                            FKPurge.FKGetQuota( sRemoteDir, out xStats );
                            // For statistics, a NEW always counts as a baseline. For other types,
                            // the timestamp-named files already in the target directory decide: a
                            // count of one adds to the baseline figures, more than one adds to the
                            // version figures, and exactly two also adds one file with versions.
                            // With no such files, only the totals below change.
                            if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.NEW )
                            {
                                xStats.iCFPFiles++;
                                xStats.lCFPFileSpace += xTempFile.Length;
                                xFB.Flags = FKEnterprise.BackupOperationFlags.CFPBaseline;
                            }
                            else
                            {
                                String[] asVersions = Directory.GetFiles( sRemoteDir, "????-??-??_??.??.??.???*" );
                                if ( asVersions.Length == 1 )
                                {
                                    xStats.iCFPFiles++;
                                    xStats.lCFPFileSpace += xTempFile.Length;
                                    xFB.Flags = FKEnterprise.BackupOperationFlags.CFPBaseline;
                                }
                                else if ( asVersions.Length > 1 )
                                {
                                    xStats.iCFPVersions++;
                                    xStats.lCFPVersionSpace += xTempFile.Length;
                                    xFB.Flags = FKEnterprise.BackupOperationFlags.CFPVersion;
                                    if ( asVersions.Length == 2 )
                                    {
                                        xStats.iCFPFilesWithVersions++;
                                    }
                                }
                            }
                            // The totals grow by the temporary file's size, the size actually
                            // stored, and are written back with FKSetQuota.
                            xStats.iNumFiles++;
                            xStats.lCFPQuotaUsed += xTempFile.Length;
                            xStats.lQuotaUsed += xTempFile.Length;
                            FKPurge.FKSetQuota( sRemoteDir, xStats, xTarget );
                        }
                        catch ( Exception ex )
                        {
                            xTrans.IsComplete = true;
                            FKWorker.FKRealError( ex, "copy \"" + sSourceFile + "\" to \"" + sTempFile + "\"", ref xTrans );
                            return ;
                        }
                    }
                    else
                    {
                        // Check quota
                        if ( quotaSize > 0 )
                        {
                            // OFP chunks and DEL copies are not compressed, so the raw source
                            // length is what is checked against the quota.
                            FKLogging.FKLog( "FKWorkerThread", 
                                "Checking OFP quota (current used = " + FKFilename.FormatSize(usedQuota) + ", new file = " + FKFilename.FormatSize(xSourceFile.Length)
                                + ", quota = " + FKFilename.FormatSize(quotaSize) + ") " + xTrans.sFilename,
                                FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                            if ( usedQuota + xSourceFile.Length > quotaSize )
                            {
                                xStats.lRequiredQuota = usedQuota + xSourceFile.Length - quotaSize;
                                FKPurge.FKSetQuota( sRemoteDir, xStats, xTarget );
                                xTrans.ErrorCode = 1816; // ERROR_NOT_ENOUGH_QUOTA
                                xTrans.Disposition = DISPOSITION.Retry;
                                xTrans.ErrorMessage = "Quota exceeded (current used = " + FKFilename.FormatSize(usedQuota) + ", new file = " + FKFilename.FormatSize(xSourceFile.Length)
                                    + ", quota = " + FKFilename.FormatSize(quotaSize) + ") " + xTrans.sFilename;
                                try { xTempFile.Delete(); } catch { }
                                return ; // Retry
                            }
                        }
                        try
                        {
                            if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.OFPBASE || xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.OFPPATCH )
                            {
                                // OFP chunks are only encrypted, and a failure here is final
                                // rather than retried. The first chunk of a baseline or patch adds
                                // one to the baseline or patch count, and every chunk adds to the
                                // chunk count and the space used.
                                Int32 iRet = FKTargets.rs_encryptfile( sSourceFile, sTempFile, xTarget.SecretName );
                                if ( iRet != 0 )
                                {
                                    String sError = new String(FKTargets.rs_strerror( iRet ));
                                    xTrans.ErrorCode = iRet;
                                    xTrans.ErrorMessage = "Failed to copy file " + sSourceFile + " to " + sTempFile + ": " + sError;
                                    try { File.Delete( sTempFile ); }
                                    catch { }
                                    xTrans.IsComplete = true;
                                    return;
                                }
                                FKSync.IdleCheck();

                                FileInfo xDest = new FileInfo( sTempFile );
                                FKPurge.FKGetQuota( xDest.DirectoryName, out xStats );
                                xDest.Refresh();

                                if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.OFPBASE )
                                {
                                    if ( fkTarget.ChunkNumber == 1 )
                                    {
                                        xStats.iOFPBaselines++;
                                    }
                                    xStats.iOFPBaselineChunks++;
                                    xStats.lOFPBaselineSpace = xStats.lOFPBaselineSpace + xDest.Length;
                                    xFB.Flags = FKEnterprise.BackupOperationFlags.OFPBaseline;
                                }
                                else // OFPPATCH
                                {
                                    if ( fkTarget.ChunkNumber == 1 )
                                    {
                                        xStats.iOFPPatches++;
                                    }
                                    xStats.iOFPPatchChunks++;
                                    xStats.lOFPPatchSpace = xStats.lOFPPatchSpace + xDest.Length;
                                    xFB.Flags = FKEnterprise.BackupOperationFlags.OFPVersion;
                                }
                                xStats.iNumFiles++;
                                xStats.lOFPQuotaUsed += xDest.Length;
                                xStats.lQuotaUsed += xDest.Length;

                                FKPurge.FKSetQuota( xDest.DirectoryName, xStats, xTarget );
                            }
                            else
                            {
                                // A DEL copies the source file as it is.
                                File.Copy( sSourceFile, sTempFile, true );
                            }
                        }
                        catch ( Exception ex )
                        {
                            // Codes 2 and 3 in the low 16 bits count as success with nothing
                            // written. Other errors go through FKRealError, with IsComplete set
                            // first so that a retryable code becomes a Retry.
                            ErrorWrapper wrapper = new ErrorWrapper( ex );
                            xTrans.IsComplete = true;
                            UInt32 iCode = (UInt32)( wrapper.ErrorCode & 0xFFFF );
                            if ( 2 == iCode || 3 == iCode )
                            {
                                xTrans.IsSuccessful = true;
                                xTrans.ErrorCode = 0;
                            }
                            else
                            {
                                FKWorker.FKRealError( ex, "copy \"" + sSourceFile + "\" to \"" + sTempFile + "\"", ref xTrans );
                            }
                            try { xTempFile.Delete(); }
                            catch { }
                            return ;
                        }
                    }

                    try
                    {
                        // Set timestamps based on version name if possible
                        xTempFile.Refresh();
                        // The temp file gets the version name's timestamp as its last write time
                        // before the rename; a failure to set it is ignored.
                        xTempFile.LastWriteTimeUtc = fkTarget.TimestampUtc;
                    }
                    catch { }
                    xTrans.TransactionState = TRANSACTION_STATE.Renaming_Temporary_File;
                    try
                    {
                        // An existing target, necessarily one whose size differed given the
                        // earlier check, is deleted first with read-only cleared, because MoveTo
                        // does not overwrite.
                        if ( xRemoteFile.Exists )
                        {
                            try
                            {
                                xRemoteFile.IsReadOnly = false;
                                xRemoteFile.Delete();
                            }
                            catch ( Exception ex )
                            {
                                xTrans.IsComplete = true;
                                FKWorker.FKRealError( ex, "delete existing " + sTargetPath, ref xTrans );
                                return ;
                            }
                        }
                        xTempFile.Refresh();
                        // CompressedSize is the stored size, read before the move.
                        xTrans.CompressedSize = xTempFile.Length;
                        xTempFile.MoveTo( sTargetPath );
                        xTrans.IsComplete = true;
                        xTrans.IsSuccessful = true;
                    }
                    catch ( Exception ex )
                    {
                        xTrans.IsComplete = true;
                        FKWorker.FKRealError( ex, "rename \"" + sTempFile + "\" to \"" + sTargetPath + "\"", ref xTrans );
                        return ;
                    }
                    finally
                    {
                        // This also runs after a successful move, when the temp file no longer
                        // exists; after a failed move it removes the temp file.
                        try
                        {
                            if ( File.Exists( sTempFile ) )
                            {
                                File.Delete( sTempFile ); // don't worry about delete failures
                            }
                        }
                        catch { } // Don't leave temp files
                    }
                    // An operation record is written only when something was stored.
                    if ( xTrans.CompressedSize > 0 )
                    {
                        xFB.VersionName = xTrans.fkFile.Name;
                        xFB.ChunkNumber = xTrans.fkFile.ChunkNumber;
                        xFB.Chunks = xTrans.fkFile.Chunks;
                        xFB.TargetID = xTrans.Target.TargetID;
                        xFB.ErrorCode = xTrans.ErrorCode;
                        xFB.ErrorMessage = xTrans.ErrorMessage;
                        xFB.BytesSent = xTrans.CompressedSize;
                        FKSync.WriteOperationRecord( xFB, dbLite );
                    }
                    
                    // Set security if caller SD is available
                    xTrans.TransactionState = TRANSACTION_STATE.Setting_Security;
                    // Only the owner and group from the source's descriptor are copied onto the
                    // new target file; the rest of its security is left as created.
                    if ( !bIgnoreSecurityFailures && xTrans.xDirectorySD != null )
                    {
                        xRemoteFile.Refresh();
                        FileSecurity xSD = xRemoteFile.GetAccessControl( AccessControlSections.All );
                        xSD.SetOwner( xTrans.xDirectorySD.GetOwner( typeof( SecurityIdentifier ) ) );
                        xSD.SetGroup( xTrans.xDirectorySD.GetGroup( typeof( SecurityIdentifier ) ) );
                        xRemoteFile.SetAccessControl( xSD );
                    }
                }
                catch ( Exception ex )
                {
                    xTrans.IsComplete = true;
                    // Exceptions from this block that nothing closer catches, including any from
                    // the security step, are reported as a failure to create the target directory.
                    FKWorker.FKRealError( ex, "create " + Path.GetDirectoryName(sTargetPath), ref xTrans );
                    return ;
                }
 
            }
            finally
            {
                xTarget.DisconnectUNC();
            }

            if ( FKLogging.DebugMessages() )
            {
                FKLogging.FKLog( "FKWorkerThread",
                    "Copied \"" + sSourceFile + "\" to \"" + sTargetPath + "\"", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
            }

            return ;
        }


        // If this is a patch file, check whether the associated base file is
        // present on the target; returns true if it needs to be uploaded.
        // Remote only, no change to the local file.
        private static unsafe Boolean FKUploadBaseFile( ref TransactionData xTrans, ref String sBasefile )
        {
            // sBasefile is the local base file of a delta: the version's parent directory plus
            // BaseName(). An ArgumentException from BaseName ends the transaction as failed, with
            // the message built from the FKFilename's Ret code.
            String sMessage;

            try
            {
                // GetTargetName
                sBasefile = xTrans.fkFile.ParentDir + xTrans.fkFile.BaseName();
            }
            catch ( System.ArgumentException )
            {
                sMessage = new String(FKTargets.rs_strerror( xTrans.fkFile.Ret ));
                xTrans.ErrorMessage = "Failed to get basename from " + xTrans.sFilename + " - " + sMessage;
                xTrans.ErrorCode = xTrans.fkFile.Ret;
                xTrans.IsComplete = true;
                xTrans.IsSuccessful = false;
                return false;
            }

            FileInfo xBasefile = new FileInfo( sBasefile );
            if ( !xBasefile.Exists )
            {
                // If we can't get the base file requested by the client - don't fall back on a normal upload.
                xTrans.IsComplete = true;
                xTrans.IsSuccessful = false;
                xTrans.ErrorMessage = "Base file " + xBasefile.Name + " for " + xTrans.sFilename + " does not exist";
                return false;
            }

            FKTarget xTarget = xTrans.Target;
            // The remote directory is UriToComputer's local path plus the base file's directory
            // with its first three characters removed, so C:\data\x\base.ver gives
            // LocalPath\data\x.
            String sRemoteBasefile = Path.Combine( xTarget.UriToComputer.LocalPath, Path.GetDirectoryName( xBasefile.FullName.Substring( 3 ) ) );
            xTrans.TransactionState = TRANSACTION_STATE.Connecting;

            try
            {
                xTarget.ConnectUNC();
            }
            catch ( Exception ex )
            {
                FKWorker.FKRealError( ex, "connect to " + xTarget.ShareName, ref xTrans );
                return false;
            }
            
            // Check if a basefile or a chunk of a basefile is present
            try
            {
                // The base counts as present when exactly one file matches its 23-character
                // timestamp prefix followed by .S, or the same prefix plus a one-character chunk
                // suffix. Zero matches or several matches ask for an upload.
                String sName = xBasefile.Name.Substring( 0, 23 ) + ".S*";
                DirectoryInfo xInfo2 = new DirectoryInfo( sRemoteBasefile );
                FileInfo[] xInfo = xInfo2.GetFiles( sName );
                if ( xInfo.Length == 1 )
                {
                    return false;
                }
                sName = xBasefile.Name.Substring( 0, 23 ) + "_?.S*";
                xInfo = xInfo2.GetFiles( sName );
                if ( xInfo.Length == 1 )
                {
                    return false;
                }
                return true; // need to (re)upload
            }
            catch ( Exception ex )
            {
                // Codes 2 and 3 in the low 16 bits are expected and silent. Other errors are
                // recorded, but IsComplete is not set, so the transaction is neither closed nor
                // retried here and SaveVersion still uploads.
                ErrorWrapper wrapper = new ErrorWrapper( ex );
                UInt32 iCode = (UInt32)( wrapper.ErrorCode & 0xFFFF );
                if ( 3 != iCode && 2 != iCode )
                {
                    FKWorker.FKRealError( ex, "test file " + sBasefile, ref xTrans );
                }
                return true; // not there either - this is normal
            }
            finally
            {
                xTarget.DisconnectUNC();
            }
        }

        /// <summary>
        /// The worker thread's body. It waits 30 s, and then, if configured, until WaitAfterBoot
        /// seconds after system boot. It enables the backup, restore, security and take-ownership
        /// privileges, drops to below-normal priority, and loops until the service stops or the
        /// thread is aborted. Each pass opens the database, checks once a day whether a trial
        /// licence has expired, loads targets, and runs cleanup scheduling and
        /// FKProcessPendingRecords; it then closes the connection, sleeps through suspend and waits
        /// on the worker event.
        /// </summary>
        public static void FKWorkerThread()
        {
            String sThread = "[" + FKService.GetCurrentProcessId() + ":" + FKService.GetCurrentThreadId() + "]";
            Boolean bContinue = true;

            // Sleep for 30 seconds
            Thread.Sleep(30000);
            try
            {
                // WaitAfterBoot holds a number of seconds as a string; an absent value, "0" or a
                // non-numeric value means no extra wait. Example: 300, with the system booted 120
                // s ago, sleeps 180000 ms. RebootedSinceInstallation runs before SystemBootTime is
                // read. Any failure in this block is ignored.
                String asWait = (String)Registry.GetValue( "HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, "WaitAfterBoot", "0" );
                if ( asWait.Length > 0 && asWait != "0" && FKFilename.IsNumeric( asWait ) )
                {
                    Int32 iSecondsToWait = Int32.Parse( asWait );
                    FKSync.RebootedSinceInstallation();
                    DateTime dbt = FKSync.SystemBootTime;
                    DateTime dWaitUntil = dbt.AddSeconds( iSecondsToWait );
                    TimeSpan delaytime = dWaitUntil - DateTime.Now;
                    if ( delaytime.TotalMilliseconds > 0 )
                    {
                        FKLogging.FKLog( "FKWorkerThread", sThread + "WorkerThread waiting " + delaytime.TotalMilliseconds + " ms...",
                            FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                        Thread.Sleep( (Int32)delaytime.TotalMilliseconds );
                    }
                }
            }
            catch { }

            FKLogging.FKLog( "FKWorkerThread",
                sThread + "WorkerThread starting...", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );

            Boolean bSet;
            // The out flags are ignored, so a privilege that cannot be enabled leaves the thread
            // running without it.
            EvviRix.Privilege.FKEnableProcessPrivilege( "SeBackupPrivilege", out bSet );
            EvviRix.Privilege.FKEnableProcessPrivilege( "SeRestorePrivilege", out bSet );
            EvviRix.Privilege.FKEnableProcessPrivilege( "SeSecurityPrivilege", out bSet );
            EvviRix.Privilege.FKEnableProcessPrivilege( "SeTakeOwnershipPrivilege", out bSet );

            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            // WORKER
            // Processes requests for Files to copy, from user requests, 
            // from some action taken from an agent

            Boolean bDBSetup = false;
            // A non-Pro licence or a permanent valid one sets MaxValue, so the daily revert check
            // never runs; otherwise MinValue makes the first pass check.
            DateTime dLiteRevert = DateTime.MinValue;
            FKLicenses xLicense = new FKLicenses();
            if ( xLicense.keyLicKey.gbFKPro == false )
            {
                dLiteRevert = DateTime.MaxValue;
            }
            else if ( xLicense.keyLicKey.gbValid && !xLicense.keyLicKey.gbLicenseExpired && !xLicense.keyLicKey.gbLicenseExpires ) // permanent license
            {
                dLiteRevert = DateTime.MaxValue;
            }
            dbWorker = null;
            while ( true )
            {
                bContinue = true;
                try
                {
                    // A fresh connection is opened each pass, and FKInitDatabase runs only after
                    // the first successful open.
                    dbWorker = FKSQLite.FKOpen( FKSQLite.FKDB.All );
                    if ( dbWorker.State != ConnectionState.Open )
                        throw new Exception( "FKOpen returned in state " + dbWorker.State );
                    if ( !bDBSetup )
                    {
                        FKService.FKInitDatabase( dbWorker );
                        bDBSetup = true;
                    }

                    // handle pro reverting to lite when trial expires while running
                    if ( dLiteRevert.Date < System.DateTime.Now.Date && EvviRix.Branding.ProfessionalRevertsToLite )
                    {
                        // After the check, dLiteRevert is set to now, so the next check happens on
                        // a later date. An expired licence is replaced in the registry by a fixed
                        // lite key, with the old key kept as OldFKLicKey. The licence is then
                        // reloaded and the driver is told to Reload, after which MaxValue stops
                        // further checks. Failures are ignored, which leaves the next check for a
                        // later date.
                        xLicense = new FKLicenses();
                        dLiteRevert = System.DateTime.Now;
                        if ( xLicense.keyLicKey.gbLicenseExpired )
                        {
                            try
                            {
                                Registry.SetValue( "HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_LICENSES_KEYS_KEY, "FKLicKey", "LIC-ENSE-FOR-LITE" );
                                Registry.SetValue( "HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_LICENSES_KEYS_KEY, "OldFKLicKey", xLicense.keyLicKey.gsLicKey );
                                xLicense = new FKLicenses();
                                String sMsg = String.Format( Strings.ProRevertedToLite , EvviRix.Branding.ProfessionalProductName, EvviRix.Branding.LiteProductName );
                                FKLogging.FKLog( "FKService",
                                        sMsg,
                                        FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
                                dLiteRevert = DateTime.MaxValue;
                                EvviRix.FKDriver xDriver = new EvviRix.FKDriver();
                                xDriver.ExecuteCommand( "Reload" );
                                xDriver.Close();
                            }
                            catch { }
                        }
                    }
                    FKTarget[] axTargets;
                    // When GetTargets fails, the pass only logs; cleanup and processing wait for a
                    // later pass.
                    if ( !FKTargets.GetTargets( out axTargets, dbWorker, true ) )
                    {
                        if ( FKTargets.gsErrorMessage.Contains( "Database is not open" ) && !gbDatabaseNotOpenMsg )
                        {
                            gbDatabaseNotOpenMsg = true;
                        }
                        FKLogging.FKLog( "FKWorkerThread",
                                sThread + Strings.FKCopy_16 + FKTargets.gsErrorMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    }
                    else
                    {
                        gbDatabaseNotOpenMsg = false;
                        FKWorker.FKRunCleanup( dbWorker, sThread, axTargets );

                        // Checked before processing; a break here leaves dbWorker open for the
                        // close after the loop.
                        if ( !FKService.gbRunning )
                        {
                            FKLogging.FKLog( "FKWorkerThread",
                                    sThread + "Worker thread Graceful shutdown...", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                            break; // Out of main loop; exit loop
                        }

                        bContinue = FKProcessPendingRecords( dbWorker, sThread, axTargets );

                        dbWorker.Close();
                        dbWorker = null;
                    }
                }
                catch ( ThreadAbortException )
                {
                    FKLogging.FKLog( "FKWorkerThread",
                            sThread + "Received Abort while processing records - bye.", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    break; // Out of main loop; return
                }
                catch ( Exception ex )
                {
                    // Other exceptions are logged and the loop carries on. bContinue was reset to
                    // true at the top of the pass, so the next wait still happens.
                    FKLogging.FKLog( "FKWorkerThread",
                            sThread + "WORKER Exception: " + ex.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy );
                    // Keep the thread going
                }

                GC.Collect();

                // Suspend handling
                while ( FKService.gxPowerMode == PowerBroadcastStatus.Suspend )
                {
                    // While the power mode is Suspend, the thread checks again once a minute.
                    Thread.Sleep( 60 * 1000 ); // just wait for resume or shutdown
                }

                // When FKProcessPendingRecords ran out of time, bContinue is false and the wait is
                // skipped. Otherwise the thread waits up to 30 s, or less if gWorkerEvent is
                // signalled.
                try
                {
                    // WaitOne will time out now and again
                    if ( bContinue )
                        FKService.gWorkerEvent.WaitOne( 30 * 1000, false );
                    if ( !FKService.gbRunning )
                    {
                        FKLogging.FKLog( "FKWorkerThread",
                                sThread + "Worker thread Graceful shutdown while waiting...", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                        break; // Out of main loop; exit thread
                    }
                    //Ensure we are not disable for ever in the case something fails
                    if ( EvviRix.FKEnterprise.gbDisableRetries && (EvviRix.FKEnterprise.gdateWhenDisabled.AddMinutes( 3) <= DateTime.Now) )
                        EvviRix.FKEnterprise.gbDisableRetries = false;
                }
                catch ( ThreadAbortException )
                {
                    FKLogging.FKLog( "FKWorkerThread",
                            sThread + "Worker thread received Abort while sleeping - bye.", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    break; // Out of main loop; return
                }
                catch ( Exception ex )
                {
                    // An unexpected exception while waiting ends the thread, unlike one during
                    // processing.
                    FKLogging.FKLog( "FKWorkerThread",
                            sThread + "WORKER Exception: " + ex.ToString(), FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                    break;
                }
            }
            try
            {
                // Closes a connection left open by a break or an exception.
                if ( dbWorker != null )
                    dbWorker.Close();
            }
            catch { }
        }


        /// <summary>
        /// Decides whether a VER transaction still needs copying, and for a delta makes sure its
        /// base file is on the target. The version is current when no other transaction for the
        /// same target has a request with the same file hash and a later RequestTime. Unless the
        /// target's Options bit 0x2 is set, a non-current version is closed as successful without
        /// copying and false is returned. True lets the caller copy the version.
        /// </summary>
        private static Boolean SaveVersion( ref TransactionData xTrans, SQLiteConnection dbLite )
        {
            // First determine if this response is out of date
            // We'll compare the datetime stamps directly:
                //1) If I'm not current, is there a current request since my request time
                // 2) Am I current?
                // 3) Continue on to process request

            String sCmd;

            // RequestTime is compared as a seconds-precision string with a strict '>', so a
            // request in the same second does not count as newer. Example: requests at 10:00:00
            // and 10:00:05 for one file on one target make the first one non-current.
            sCmd = "SELECT COUNT(*) FROM Transactions WHERE TransactionID!=" + xTrans.TransactionID
                + " AND TargetID=" + xTrans.Target.TargetID
                + " AND RequestID IN (SELECT RequestID FROM Requests WHERE FileHashCode="
                + xTrans.HashCode + " AND RequestTime>'" + FKSQLite.DateTimeString( xTrans.RequestTime, FKSQLite.DATETIME_PRECISION.FK_SECONDS ) 
                + "')";
            using ( SQLiteCommand xCmd = new SQLiteCommand( sCmd, dbLite ) )
            {
                Boolean bIsCurrent = ( (Int64)FKSQLite.FKExecuteScalar( xCmd ) == 0 );
                if ( ( (Int32)xTrans.Target.Options & 0x00000002 ) == 0 ) // Target is not a "Save all VERs" repository
                {
                    if ( !bIsCurrent ) // Not the latest file - discard version request
                    {
                        xTrans.IsComplete = true;
                        xTrans.IsSuccessful = true;
                        xTrans.ErrorMessage = "This version was discarded because newer versions are yet to be processed.";
                        return false;
                    }
                    // When bit 0x2 is set, IsCurrent keeps the value read from the transaction
                    // row.
                    xTrans.IsCurrent = true;
                }

                // Only non-current deltas check whether their base file is on the target.
                if ( xTrans.fkFile.IsDelta && !xTrans.IsCurrent )
                {
                    // 2007-01-12: Test for base file on remote system
                    String sSource = "";
                    Boolean bNeedsUpload = FKUploadBaseFile( ref xTrans, ref sSource );
                    if ( xTrans.IsComplete )
                    {
                        return false;
                    }
                    if ( bNeedsUpload ) // Local is newest, we will definitely upload and recompute the CompressedSize
                    {
                        // The base file is sent as a separate transaction that shares the request,
                        // target, transaction ID and security, so FKSaveToTarget can be reused.
                        // Its file name, version name and target path come from the base file.
                        TransactionData xAdjuncts = new TransactionData();
                        xAdjuncts.enumRequestType = xTrans.enumRequestType;
                        xAdjuncts.RequestID = xTrans.RequestID;
                        xAdjuncts.RequestTime = xTrans.RequestTime;
                        xAdjuncts.Target = xTrans.Target;
                        xAdjuncts.UserInfo = xTrans.UserInfo;
                        xAdjuncts.TransactionID = xTrans.TransactionID;
                        xAdjuncts.xDirectorySD = xTrans.xDirectorySD;
                        xAdjuncts.sFilename = sSource;
                        xAdjuncts.VerName = Path.GetFileName( sSource );
                        xAdjuncts.fkFile = new FKFilename( sSource, xTrans.Target );
                        SetTargetNames( ref xAdjuncts, sSource );

                        if ( FKLogging.DebugMessages() )
                        {
                            FKLogging.FKLog( "FKWorkerThread",
                                "Uploading base file " + xAdjuncts.VerName + " for " + xTrans.sFilename, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy, dbLite );
                        }
                        FKSaveToTarget( ref xAdjuncts, false, dbLite ); // Writes xFB record
                        if ( xAdjuncts.IsComplete )
                        {
                            try
                            {
                                FileInfo xSFile = new FileInfo( sSource );
                                String sErrorMessage = xAdjuncts.ErrorMessage.Replace( "\r", "" ).Trim().Replace( "\n", "; " );

                                String sDateTime = FKSQLite.DateTimeString( System.DateTime.Now, FKSQLite.DATETIME_PRECISION.FK_SECONDS );
                                // The base upload gets its own Transactions row: complete, with
                                // IsBasefile=1 and the same start and end time. Since the
                                // pending-work query selects only IsComplete=0, this row is never
                                // picked up again. A failure to insert it is only logged.
                                sCmd = "INSERT INTO Transactions (RequestID, TargetID, TargetFile, IsComplete, IsSuccessful, IsBasefile, Starttime, Completiontime, UncompressedSize , CompressedSize, "
                                    + "ErrorCode, ErrorMessage ) VALUES (" + xTrans.RequestID + "," + xTrans.Target.TargetID + ",'" + xAdjuncts.sFullTargetname.Replace( "'", "''" ) + "',1,"
                                    + ( xAdjuncts.IsSuccessful ? "1," : "0," )
                                    + "1,'" + sDateTime + "','" + sDateTime + "'," + xSFile.Length + "," + xAdjuncts.CompressedSize + "," + xAdjuncts.ErrorCode + ",'"
                                    + sErrorMessage.Replace( "'", "''" ) + "' )";

                                xCmd.CommandText = sCmd;
                                FKSQLite.FKExecuteNonQuery( xCmd );
                            }
                            catch ( Exception ex )
                            {
                                FKLogging.FKLog( "FKWorkerThread",
                                    "Error uploading base file " + ex.ToString() + " - " + sCmd, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy );
                            }
                        }
                    }
                    // Failed upload handled by code invoked by FKUploadBaseFile
                }
            } // using

            // If we delayed at all in sync, we may have an encrypted name - need to decrypt
            xTrans.VerName = Path.GetFileName( xTrans.sFilename );
            xTrans.fkFile = new FKFilename( xTrans.sFilename, xTrans.Target );

            return true;
        }

        /// <summary>
        /// Maps a local file name to the full target path in sFullTargetname. A NEW uses its
        /// version name under the repository path of the source, and a non-current, non-chunked
        /// version that exists locally gets a compressed name. Drive, UNC and Linux repository
        /// paths are rebased under the target's local path; any other form ends the transaction
        /// with an internal error. The name is encrypted when the target has an encryption secret
        /// hash.
        /// </summary>
        public static void SetTargetNames( ref TransactionData xTrans, String sNewFilename )
        {
            if ( xTrans.Target.PathToComputer.Length == 0 )
            {
                xTrans.IsComplete = true;
                xTrans.ErrorMessage = "Internal error - PathToComputer empty: " + sNewFilename;
                return;
            }

            // For a NEW, the sNewFilename argument is replaced: DiskPathToFKPath of the source,
            // joined with VerName, is used instead.
            if ( xTrans.enumRequestType == FKRequests.FKREQUEST_TYPE.NEW ) // Rename temporary to actual name.
            {
                sNewFilename = FKPurge.DiskPathToFKPath( xTrans.sFilename );
                sNewFilename = Path.Combine( sNewFilename, xTrans.VerName );
            }

            // A delta is renamed with its expanded size after BaseName(), anything else with the
            // local file's length; IsCompressed then records that the name was rebuilt.
            if ( !xTrans.IsCurrent && !xTrans.fkFile.IsChunked )
            {
                FKFilename xSF = new FKFilename( sNewFilename, xTrans.Target );
                if ( xSF.IsVersionName && !xSF.IsDeleted )
                {
                    FileInfo xFile = new FileInfo( sNewFilename );
                    if ( xFile.Exists )
                    {
                        String sNewName = "";
                        if ( xSF.IsDelta )
                        {
                            sNewName = xSF.BaseName();
                            sNewName = xSF.BuildCompressedName( xSF.ExpandedSize );
                        }
                        else
                        {
                            sNewName = xSF.BuildCompressedName( xFile.Length );
                        }
                        sNewFilename = xSF.ParentDir + sNewName;
                        xTrans.IsCompressed = true;
                    }
                }
            }

            // dest local path name --> sRemoteFile

            // 1) Combine remote base path and relative path (inverse of FKPathToDiskPath)
            // 2) Strip filename name off sRemoteFile

            String sRemoteFile;
            // A drive path loses its drive and first backslash: C:\a\b.txt becomes
            // LocalPath\a\b.txt.
            if ( sNewFilename[1] == ':' )
            {
                sRemoteFile = xTrans.Target.UriToComputer.LocalPath + "\\" + sNewFilename.Substring( 3 );
            }
            else if ( sNewFilename.Substring( 0, 2 ) == @"\\" ) // Share name
            {
                // After the leading two backslashes, the server and share parts are dropped:
                // \\srv\share\a\b gives LocalPath\a\b, and \\srv\share alone gives LocalPath.
                String[] sDir = sNewFilename.Substring( 2 ).Split( new Char[] { '\\' } );
                if ( sDir.Length <= 2 ) // Default to root folder
                {
                    sRemoteFile = xTrans.Target.UriToComputer.LocalPath;
                }
                else
                {
                    sRemoteFile = xTrans.Target.UriToComputer.LocalPath + "\\" + String.Join( "\\", sDir, 2, sDir.Length - 2 );
                }
            }
            else if ( sNewFilename.StartsWith( FKPurge.GetFKRepository() + "/" ) ) // Linux: the repository folder stands for a drive's repository
            {
                // A path under the Linux repository folder is placed under LocalPath, a slash and
                // Branding.DirectoryName, keeping the rest of the path after the repository
                // folder.
                sRemoteFile = xTrans.Target.UriToComputer.LocalPath + "/" + Branding.DirectoryName + sNewFilename.Substring( FKPurge.GetFKRepository().Length );
            }
            else
            {
                xTrans.IsComplete = true;
                xTrans.ErrorMessage = "Internal error - expected absolute filename: " + sNewFilename;
                return;
            }

            // Need to preserve encrypted names
            if ( xTrans.Target.EncSecretHash.Length > 0 )
            {
                // sFullTargetname then holds the EncryptedFilename form of the whole path, which
                // is also what the commit writes into TargetFile.
                FKFilename temp = new FKFilename( sRemoteFile, xTrans.Target ); // Full parsing
                xTrans.sFullTargetname = FKFilename.EncryptedFilename( temp );
            }
            else
            {
                xTrans.sFullTargetname = sRemoteFile;
            }
        }

        #region

        /// <summary>
        /// In-memory state of one Transactions row and its request. It is passed by reference
        /// through the copy code and written back by the commit. IsComplete false asks for a retry,
        /// IsComplete true with IsSuccessful false is a final failure, and both true means done.
        /// </summary>
        public class TransactionData
        {
            /// <summary>
            /// During a pass, zero marks a list entry to be skipped.
            /// </summary>
            public Int32 TransactionID;
            public Int32 RequestID;
            public UserInfo UserInfo;
            public FKRequests.FKREQUEST_TYPE enumRequestType;
            public DirectorySecurity xDirectorySD;
            public FKFilename fkFile;
            public Int32 ErrorCode;
            /// <summary>
            /// MinValue means not set; for StartTime it means the transaction has not been started
            /// yet.
            /// </summary>
            public DateTime RequestTime = DateTime.MinValue;
            public DateTime StartTime = DateTime.MinValue;
            /// <summary>
            /// Local source path, read from the request's SourceFile column.
            /// </summary>
            public String sFilename = "";
            public String sSourceFilename = "";
            public String sVolumeID = "";
            public String sRenameFilename = "";
            public String sDirHashCode = "";
            /// <summary>
            /// The path on the target, written to TargetFile on commit and compared with sFilename
            /// to avoid copying a file onto itself.
            /// </summary>
            public String sFullTargetname = "";
            public String ErrorMessage = "";
            public String VerName = "";
            /// <summary>
            /// A default object, so TargetID can be set straight from the transaction query; it is
            /// replaced by the matching entry of the pass's targets.
            /// </summary>
            public FKTarget Target = new FKTarget();
            /// <summary>
            /// When true, the VER branch deletes the local source after the copy attempt.
            /// </summary>
            public Boolean IsTemporary = false;
            /// <summary>
            /// Read from the row, and set by SaveVersion when no newer request exists; non-current
            /// versions get a compressed target name in SetTargetNames.
            /// </summary>
            public Boolean IsCurrent = false;
            public Boolean Connected = false;
            public TRANSACTION_STATE TransactionState = TRANSACTION_STATE.Initializing;
            public DISPOSITION Disposition = DISPOSITION.Not_Started;
            public Boolean IsComplete = false;
            public Boolean IsSuccessful = false;
            public Boolean IsCompressed = false;
            public Int64 UncompressedSize = 0;
            public Int64 CompressedSize = 0;
            /// <summary>
            /// The request's FileHashCode; it keys the NEW and PREDEL tables and groups requests
            /// for the same file.
            /// </summary>
            public Int32 HashCode = 0;
        }
        #endregion
    }

}
