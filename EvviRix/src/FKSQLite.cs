using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace EvviRix
{
    /// <summary>
    /// Class to help work with our SQlite database.
    /// </summary>
    public class FKSQLite
    {
        // File where the database are saved.
        private static string _DBDir = "";
        /// <summary>
        /// The folder is computed lazily on first read and cached; assigning an empty string makes
        /// the next read rebuild it under
        /// CommonApplicationData\ShortCompanyName\ShortProductName\FKDB.
        /// </summary>
        public static string LiteDir
        {
            get
            {
                // Allow a programmer to set/change this location.
                if (_DBDir.Length == 0)
                {
                    // Place  Database in same location as our other config data which is a folder like C:\ProgramData\Company\ProductName
                    // Built in a local and set once: another of the service's threads may read it meanwhile.
                    string sDBDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    // Linux: Mono gives the read-only /usr/share; the start script names the run's folder
                    sDBDir = Environment.GetEnvironmentVariable("FK_DATA_DIR") ?? sDBDir;
                    sDBDir = Path.Combine(sDBDir, Branding.ShortCompanyName);
                    sDBDir = Path.Combine(sDBDir, Branding.ShortProductName);
                    _DBDir = Path.Combine(sDBDir, "FKDB");
                }
                return _DBDir;
            }

            set
            {
                _DBDir = value;
            }
        }

        /// <summary>
        /// Each member is a single bit so callers can OR several databases together; All is the sum
        /// of the six bits, 0x3F.
        /// </summary>
        [Flags]
        public enum FKDB
        {
            All = (Log + Copy + OFP + Requests + Policies + Backup),
            Log = 0x01,
            Copy = 0x02,
            OFP = 0x04,
            Requests = 0x08,
            Policies = 0x10,
            Backup = 0x20
        }

        /// <summary>
        /// The file name comes from the enum name, so FKDB.Log gives "FKDBLog.fkdb"; renaming a
        /// member renames its database file, and a combined value such as All would give a name
        /// built from its flag text.
        /// </summary>
        public static string LiteFile(FKDB enumDB)
        {
            string result;
            result = Path.Combine(LiteDir, "FKDB" + enumDB.ToString() + ".fkdb");
            return result;
        }

        /// <summary>
        /// Helper function to insure that our database schema is current.
        /// This is intented to be used by by long-running processes that
        /// cannot be restarted to complete a product upgrade.
        /// </summary>
        /// <param name="sSQL">Must conatin a valid query - results are ignored</param>
        public static void CleanupExecuteNonQuery(string sSQL)
        {
            // Opens only the Policies database, where the Cleanup table lives; every exception,
            // including a failed open, is swallowed.
            SQLiteConnection dbLite = null;
            try
            {
                dbLite = FKSQLite.FKOpen(FKDB.Policies);
                CleanupExecuteNonQuery(dbLite, sSQL);
            }
            catch { }
            finally
            {
                if (dbLite != null)
                {
                    try
                    {
                        dbLite.Close();
                    }
                    catch { }
                }
            }
        }


        /// <summary>
        /// Ensures the Cleanup table holds exactly one row before running the caller's SQL on the
        /// same connection; the caller owns and closes the connection.
        /// </summary>
        public static void CleanupExecuteNonQuery(SQLiteConnection dbLite, string sSQLIn)
        {
            long nCount = 0;
            string sSQL = "SELECT COUNT(*) FROM Cleanup";
            using (SQLiteCommand sqlCommand = new SQLiteCommand(sSQL, dbLite))
            {
                object oCount = FKSQLite.FKExecuteScalar(sqlCommand);
                // A null or DBNull count leaves nCount at 0, which forces the reset below.
                if (oCount != null)
                {
                    // Even if called early enough that the table doesn't exist, sqlCommand.ExecuteScalar() returns DBNull
                    if (oCount != DBNull.Value)
                    {
                        nCount = (long)oCount;
                    }
                }
            }

            // RESET.
            // Even if called early enough that the table doesn't exist, sqlCommand.ExecuteScalar() returns DBNull
            if (nCount != 1)
            {
                // Any count other than 1, including 0 or duplicates, wipes the table and reinserts
                // a single row with a 60 minute interval.
                sSQL = "DELETE FROM Cleanup;INSERT INTO Cleanup (LocalIntervalMinutes) VALUES (60);";
                using (SQLiteCommand sqlCommand = new SQLiteCommand(sSQL, dbLite))
                {
                    FKSQLite.FKExecuteNonQuery(sqlCommand);
                }

                // We only log this initialization ONCE
                FKLogging.FKLog("RESET CLEANUP Table", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Versions);
            }

            // Finally, execute the SQL that was passed in (it could be an empty string)
            if (sSQLIn.Length > 0)
            {
                // An empty string skips this step, which is how CleanupExecuteScalar refreshes the
                // table without running extra SQL.
                using (SQLiteCommand sqlCommand = new SQLiteCommand(sSQLIn, dbLite))
                {
                    FKSQLite.FKExecuteNonQuery(sqlCommand);
                }
            }
        }
        /// <summary>
        /// Returns null on any failure, so a null result cannot be told apart from a real NULL or
        /// from a failed open.
        /// </summary>
        public static object CleanupExecuteScalar(string sSQL)
        {
            object oResult;
            SQLiteConnection dbLite = null;
            try
            {
                dbLite = FKSQLite.FKOpen(FKDB.Policies);
                oResult = CleanupExecuteScalar(dbLite, sSQL);
                return oResult;
            }
            catch
            {
                // Ignore exceptions - this is just for cleanup.
                return null;
            }
            finally
            {
                if (dbLite != null)
                {
                    try
                    {
                        dbLite.Close();
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Helper function to insure that our database schema is current.
        /// This is intented to be used by by long-running processes that
        /// cannot be restarted to complete a product upgrade.
        /// </summary>
        /// <param name="sSQL">Must conatin a valid query</param>
        /// <returns>The scalar result of the query</returns>
        public static object CleanupExecuteScalar(SQLiteConnection dbLite, string sSQL)
        {
            // Passing an empty string is what keeps the reset from running any further statement.
            object oResult;
            // Cleanup Before executing, but don't add ANY again - it's very important the next statement not contain SQL.
            FKSQLite.CleanupExecuteNonQuery(dbLite, "");
            

            using (SQLiteCommand sqlCommand = new SQLiteCommand(sSQL, dbLite))
            {
                oResult = FKSQLite.FKExecuteScalar(sqlCommand);
            }
            return oResult;
        }

        /// <summary>
        /// Removes completed transactions older than 30 days, requests older than 24 hours
        /// that have no transactions, and transactions whose request no longer exists.
        /// </summary>
        /// <param name="dbLite"></param>
        public static void FKCleanTransactions(SQLiteConnection dbLite, out int iTransRows, out int iReqRows)
        {
            string sOldDate = "";
            string sExpire = "";

            // Both cutoffs are written with DateTimeString, so the text comparisons in the queries
            // below order correctly only if stored times use the same "yyyy-MM-dd HH:mm:ss" form.
            sOldDate = FKSQLite.DateTimeString(DateTime.Now.AddDays(-30));
            sExpire = FKSQLite.DateTimeString(DateTime.Now.AddHours(-24));


            iTransRows = 0;
            iReqRows = 0;
            // All three deletes run in one transaction; any exception skips the commit, so nothing
            // is removed, though the counts may already hold values from statements that ran.
            try
            {
                using (SQLiteCommand sqlCommand = dbLite.CreateCommand())
                {
                    using (SQLiteTransaction sqlTransation = dbLite.BeginTransaction())
                    {
                        sqlCommand.CommandText = "DELETE FROM Transactions WHERE IsComplete=1 AND CompletionTIme < @OldDate;";
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@OldDate", sOldDate);
                        iTransRows = FKExecuteNonQuery(sqlCommand);

                        // Runs after the first delete, so a request whose only transactions were
                        // just purged can now be removed as well.
                        sqlCommand.CommandText = "DELETE FROM Requests WHERE RequestTIme < @Expire AND RequestID NOT IN (SELECT DISTINCT RequestID FROM Transactions);";
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@Expire", sExpire);
                        iReqRows = FKExecuteNonQuery(sqlCommand);

                        // Runs last to drop transactions orphaned by the request delete above.
                        sqlCommand.CommandText = "DELETE FROM Transactions WHERE RequestID NOT IN (SELECT RequestID FROM Requests);";
                        sqlCommand.Parameters.Clear();
                        iTransRows += FKExecuteNonQuery(sqlCommand);

                        sqlTransation.Commit();
                    }
                }
            }
            catch
            {
                // Ignore the error
            }
        }

        public static void FKCleanTransactions(SQLiteConnection dbLite)
        {
            int iTransRows, iReqRows;
            FKCleanTransactions(dbLite, out iTransRows, out iReqRows);
        }



        /// <summary>
        /// SQLite has no good way to set a very short busy_timeout.
        /// Only 500ms or so, so busy versions error out.. 
        /// </summary>
        /// <param name="sqlCommand"></param>
        public static int FKExecuteNonQuery(SQLiteCommand sqlCommand)
        {
            int result;
            // Retries without limit while SQLite reports Busy, pausing 50 ms each time; any other
            // error is rethrown, and a database that stays busy blocks this thread forever.
            while (true)
            {
                try
                {
                    result = sqlCommand.ExecuteNonQuery();
                    break;
                }
                catch (SQLiteException ex)
                {
                    if (ex.ResultCode != SQLiteErrorCode.Busy)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// SQLite has no good way to set a very short busy_timeout.
        /// Only 500ms or so, so busy versions error out.. 
        /// </summary>
        /// <param name="sqlCommand"></param>
        public static object FKExecuteScalar(SQLiteCommand sqlCommand)
        {
            object result;
            // Same unlimited Busy retry loop as FKExecuteNonQuery.
            while (true)
            {
                try
                {
                    result = sqlCommand.ExecuteScalar();
                    break;
                }
                catch (SQLiteException ex)
                {
                    if (ex.ResultCode != SQLiteErrorCode.Busy)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Open all databases, gracefully backing off if any are busy.
        /// </summary>
        /// <returns></returns>
        public static SQLiteConnection FKOpen()
        {
            return FKOpen(FKDB.All);
        }
        /// <summary>
        /// Defaults: 100 ms between attempts, giving up on retries after 300 seconds.
        /// </summary>
        public static SQLiteConnection FKOpen(FKDB enumDBs)
        {
            return FKOpen(enumDBs, 100, 300);
        }
        /// <summary>
        /// Opens the first selected database as the main one and ATTACHes each other selected
        /// database under its enum name, such as "Log", so queries can reference it as Log.table.
        /// </summary>
        public static SQLiteConnection FKOpen(FKDB enumDBs, int nDelay, int iSeconds)
        {
            TimeSpan spnSeconds = new TimeSpan(0);
            DateTime dBeg = DateTime.Now;

            bool bTryAgain = true;
            SQLiteConnection dbLite = null;

            // When the time limit runs out while still busy, the loop stops and the connection
            // that was closed and disposed in the catch is returned instead of an exception.
            while (bTryAgain && spnSeconds.TotalMilliseconds < (iSeconds * 1000))
            {
                dbLite = new System.Data.SQLite.SQLiteConnection();
                bTryAgain = false;

                // Visits bits 1, 2, 4, 8, 16 and 32 in turn; the loop stops at 64, so a seventh
                // flag would need this bound changed here and in LastWriteTime.
                for (int i = 1; i < 63; i *= 2)
                {
                    if ((Enum.IsDefined(typeof(FKDB), i)) && ((i & (int)enumDBs) != 0))
                    {
                        FKDB enumDB = (FKDB)i;
                        string sDBFile = FKSQLite.LiteFile(enumDB);
                        FileInfo fiDBSource = new System.IO.FileInfo(sDBFile);
                        // A missing or zero-length file is an error rather than something to
                        // retry, so SQLite is never allowed to create an empty database here.
                        if (!fiDBSource.Exists || fiDBSource.Length == 0)
                        {
                            if (dbLite != null)
                            {
                                try { dbLite.Close(); }
                                catch { }
                            }
                            throw new FileNotFoundException("Database file " + Path.GetFileName(sDBFile) + " does not exist.") ;
                        }

                        try
                        {
                            if (dbLite.State != System.Data.ConnectionState.Open)
                            {
                                dbLite.ConnectionString = "Data Source=" + sDBFile + ";";
                                dbLite.Open();
                            }
                            else
                            {
                                string sSQL = "ATTACH DATABASE @DBFile AS " + enumDB.ToString();
                                using (SQLiteCommand sqlCommand = new System.Data.SQLite.SQLiteCommand(sSQL, dbLite))
                                {
                                    sqlCommand.Parameters.AddWithValue("@DBFile", sDBFile);
                                    sqlCommand.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (SQLiteException ex1)
                        {
                            // Busy or Locked on any one database throws away the whole connection
                            // and starts over from the first database, so a partly attached
                            // connection is never returned.
                            if (ex1.ResultCode == SQLiteErrorCode.Busy || ex1.ResultCode == SQLiteErrorCode.Locked)
                            {
                                // See my comments under FKExecuteNonQuery
                                Thread.Sleep(nDelay);
                                spnSeconds = DateTime.Now - dBeg;
                                try { dbLite.Close(); }
                                catch { }
                                try { dbLite.Dispose(); }
                                catch { }
                                bTryAgain = true;
                                break;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
            return dbLite;
        }


        /// <summary>
        /// Process-wide cache shared by all callers, with no locking.
        /// </summary>
        public static string gsPrimaryUser = "";
        public static DateTime gdPrimaryUserUpdated = DateTime.MinValue;
        /// <summary>
        /// Returns the curent primary (most logs) user SID.
        /// The important part of this function is that is MUST
        /// cleanup old data so it doesn't get out of hand.
        /// </summary>
        /// <param name="dbLite"></param>
        /// <returns></returns>
        public static string FKPrimaryUser(SQLiteConnection dbLite)
        {
            string sPrimary = "";

            // This data isn't updated very often, so cache it if we have it and it hasn't expired.
            if (gsPrimaryUser.Length > 0 && gdPrimaryUserUpdated != DateTime.MinValue)
            {
                // The cached value is reused for the rest of the day.
                if (gdPrimaryUserUpdated.DayOfYear == DateTime.Now.DayOfYear)
                {
                    return gsPrimaryUser;
                }
            }

            try
            {
                // As PrimaryUsers grows, cull it so it doesn't clog the monitor.
                string sSQL = "SELECT COUNT(*) FROM PrimaryUsers;";
                using (SQLiteCommand sqlCommand = new SQLiteCommand(sSQL, dbLite))
                {
                    // An empty table returns "" without touching the cache.
                    if ((long)sqlCommand.ExecuteScalar() == 0)
                        return sPrimary;

                    // Get the last poll time So we can remove any where the workstation wasn't polled in 7 days
                    sSQL = "SELECT MAX(RequestTime) FROM PrimaryUsers";
                    sqlCommand.CommandText = sSQL;
                    // The 7 day window counts back from the newest stored poll rather than from
                    // now; if MAX is NULL the cast or the parse fails and the catch returns "".
                    DateTime sPollTime = FKSQLite.DateTimeParse((string)sqlCommand.ExecuteScalar());
                    string sMinPollTime = FKSQLite.DateTimeString(sPollTime.AddDays(-7));
                    sSQL = "DELETE FROM PrimaryUsers WHERE RequestTime < @MinPollTime;";
                    sqlCommand.CommandText = sSQL;
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@MinPollTime", sMinPollTime);
                    sqlCommand.ExecuteNonQuery();


                    // Get all users currently logged in
                    sSQL = "SELECT DISTINCT UserSid FROM PrimaryUsers;";
                    sqlCommand.CommandText = sSQL;
                    sqlCommand.Parameters.Clear();
                    SQLiteDataReader rd = sqlCommand.ExecuteReader();
                    ArrayList arrSids = new ArrayList();
                    while (rd.Read())
                    {
                        arrSids.Add(rd.GetString(0));
                    }
                    rd.Close();

                    // If there are no users in the table, there is no primary user.
                    if (arrSids.Count == 0)
                        return sPrimary;


                    // Check each user to see what how many systems they have.
                    long nMostLogged = 0, nCurrent;
                    // A later SID only wins with a strictly higher count, so on a tie the first
                    // SID read stays primary.
                    foreach (string sSid in arrSids)
                    {
                        sSQL = "SELECT COUNT(*) FROM PrimaryUsers WHERE UserSid = @UserSid;";
                        sqlCommand.CommandText = sSQL;
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.AddWithValue("@UserSid", sSid);
                        nCurrent = (long)sqlCommand.ExecuteScalar();
                        if (nCurrent > nMostLogged)
                        {
                            nMostLogged = nCurrent;
                            sPrimary = sSid;
                        }
                    }

                    // Append the most recent SID entry of the user to distinguish between accounts created between polls.
                    sSQL = "SELECT SID FROM PrimaryUsers WHERE UserSID = @UserSid ORDER BY RequestTime DESC;";
                    sqlCommand.CommandText = sSQL;
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@UserSid", sPrimary);
                    rd = sqlCommand.ExecuteReader();
                    rd.Read();
                    // The result is the UserSid followed directly by the SID column of its newest
                    // row.
                    sPrimary = sPrimary + rd.GetString(0);
                    gdPrimaryUserUpdated = DateTime.Now;
                    gsPrimaryUser = sPrimary;
                    rd.Close();

                }
            }
            catch
            {
                sPrimary = "";
            }
            return sPrimary;
        }

        /// <summary>
        /// I'm sure there is a faster way to do this, but this is reliable.
        /// </summary>
        /// <param name="dbLite"></param>
        /// <returns></returns>
        public static void FKTargetIsHealthy(SQLiteConnection dbLite, FKTarget xTarget)
        {
            // Every path sets Health, starting at Unknown; the Disabled and Removed options win
            // before the database is read.
            SQLiteDataReader rd = null;
            xTarget.Health = FKTargets.TARGET_HEALTH.Unknown;

            if (xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.DISABLED))
            {
                xTarget.Health = FKTargets.TARGET_HEALTH.Disabled;
                return;
            }


            if (xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.VOLUME_REMOVED))
            {
                xTarget.Health = FKTargets.TARGET_HEALTH.Removed;
                return;
            }

            using (SQLiteCommand sqlCommand = dbLite.CreateCommand())
            {

                try
                {
                    // Retrieve the last good save,bad save for this server to see if a failed save was cleared
                    sqlCommand.CommandText = "SELECT LastGoodTime, LastFailedTime, LastErrorCode FROM Targets WHERE TargetID=" + xTarget.TargetID + ";";
                    rd = sqlCommand.ExecuteReader();
                    if (rd.Read() == false)
                        return;

                    string sGoodTime = (string)rd["LastGoodTime"];
                    string sBadTime = (string)rd["LastFailedTime"];
                    // Only the low 16 bits of the stored code are compared below.
                    int nErrorCode = rd.GetInt32(2) & 0xFFFF;
                    rd.Close();

                    // If the target has never been good, or the last save was a failure, it is not healthy.
                    if (String.Compare(sGoodTime, sBadTime) > 0)
                    {
                        xTarget.Health = FKTargets.TARGET_HEALTH.Healthy;
                        return;
                    }
                    else
                    {
                        // Not healthy - check for specific problems (do not clobber any other field)
                        if (nErrorCode == 0x27 || nErrorCode == 0x70)
                        {
                            // Gave could indicate something expected like the server just being "full", no problem
                            xTarget.Health = FKTargets.TARGET_HEALTH.Full;
                            return;
                        }

                        if (nErrorCode == 0x718)
                        {
                            // The quota on the server was exceeded
                            xTarget.Health = FKTargets.TARGET_HEALTH.OverQuota;
                            return;
                        }


                        sqlCommand.CommandText = "SELECT COUNT(*) FROM Transactions WHERE IsComplete=0 AND TargetID=" + xTarget.TargetID;

                        if ((long)FKExecuteScalar(sqlCommand) == 0)
                        {
                            // IF there are no transactions, it is healthy (this technically shouldn't eve happen)
                            xTarget.Health = FKTargets.TARGET_HEALTH.Healthy;
                            return;
                        }

                        xTarget.Health = FKTargets.TARGET_HEALTH.Unavailable;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    FKLogging.FKLog("INTERNAL ERROR - IsHeathy exception: " + ex.Message,
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);

                }
                finally
                {
                    if (rd != null && !rd.IsClosed)
                    {
                        rd.Close();
                    }
                }
            }
            // Reached only after an exception, since every other branch returns.
            xTarget.Health = FKTargets.TARGET_HEALTH.Unknown;
        }




        /// <summary>
        /// Sometimes date strings are saved without seconds, causing data problems reading them - do clean those
        /// </summary>
        /// <param name="sDateTime"></param>
        /// <returns></returns>
        public static DateTime DateTimeParse(string sDateTime)
        {
            return DateTimeParse(sDateTime, true);
        }

        /// <summary>
        /// With bIgnoreErrors set, every bad input gives DateTime.MinValue instead of an exception.
        /// </summary>
        public static DateTime DateTimeParse(string sDateTime, bool bIgnoreErrors)
        {
            DateTime dResult;

            // Try the current culture first, then the invariant culture
            if (DateTime.TryParse(sDateTime, out dResult) == true
                || DateTime.TryParse(sDateTime, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.None, out dResult) == true)
            {
                return dResult;
            }

            // A date without a time gets midnight
            if (sDateTime.Length == 10)
            {
                sDateTime = sDateTime + " 00:00:00";
            }
            else if (sDateTime.Length == 16)
            {
                // Is the default SQLite datetime without seconds (missing :00), so add it
                sDateTime += ":00";
            }

            // The fixed layout is 19 characters; positions 4, 7, 10, 13 and 16 are separators and
            // are never checked.
            int nDTMinLength = "yyyy-MM-dd HH:mm:ss".Length;
            if (sDateTime.Length < nDTMinLength)
            {
                FKLogging.FKLog("Invalid date-time string (too short):" + sDateTime, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                if (bIgnoreErrors)
                    return DateTime.MinValue;

                throw new ArgumentException("Invalid date-time string (too short):" + sDateTime);
            }

            // Split the string into its fixed-position parts
            string sYear = sDateTime.Substring(0, 4);
            string sMonth = sDateTime.Substring(5, 2);
            string sDay = sDateTime.Substring(8, 2);
            string sHour = sDateTime.Substring(11, 2);
            string sMinute = sDateTime.Substring(14, 2);
            string sSecond = sDateTime.Substring(17, 2);
            string sMSec = "";



            // Anything after the seconds and their separator is the fraction
            if (sDateTime.Length > (nDTMinLength + 1))
            {
                sMSec = sDateTime.Substring(nDTMinLength + 1);
            }

            string sAll = sYear + sMonth + sDay + sHour + sMinute + sSecond + sMSec;
            if (FKFilename.IsNumeric(sAll) == false)
            {
                FKLogging.FKLog("Invalid date-time string (bad format):" + sDateTime, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                if (bIgnoreErrors)
                    return DateTime.MinValue;

                throw new System.ArgumentException("Invalid date-time string (bad format):" + sDateTime);
            }


            try
            {
                dResult = new DateTime(int.Parse(sYear), int.Parse(sMonth), int.Parse(sDay), int.Parse(sHour), int.Parse(sMinute), int.Parse(sSecond));
                int nMyLen = sMSec.Length;
                if (nMyLen > 0)
                {
                    // The fraction is taken as ticks, which need exactly 7 digits
                    if (nMyLen > 7)
                    {
                        sMSec = sMSec.Substring(0, 7);
                    }
                    else
                    {
                        // A fraction of "5" becomes "5000000" ticks, half a second; digits past
                        // seven are cut off.
                        sMSec = sMSec.PadRight(7, '0');
                    }

                    long nTicks = Int64.Parse(sMSec);

                    dResult = dResult.AddTicks(nTicks);

                }
                return dResult;
            }
            catch
            {
                FKLogging.FKLog("Invalid date-time string (failed to parse):" + sDateTime, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                if (bIgnoreErrors)
                    return DateTime.MinValue;
                throw new ArgumentException("Invalid date-time string (failed to parse):" + sDateTime);
            }
        }
        public static string DateTimeString(DateTime dDateTime)
        {
            return DateTimeString(dDateTime, 0);
        }
        /// <summary>The precisions the service names, as the fraction digits DateTimeString takes.</summary>
        public enum DATETIME_PRECISION { FK_SECONDS = 0 }
        public static string DateTimeString(DateTime dDateTime, DATETIME_PRECISION ePrecision)
        {
            return DateTimeString(dDateTime, (Int32)ePrecision);
        }
        /// <summary>
        /// Only 0, 3 or 7 fraction digits are accepted; the escapes keep the separators literal
        /// whatever the current culture.
        /// </summary>
        public static string DateTimeString(DateTime dDateTime, Int32 iFractions)
        {
            string result;
            // Note that fractioan of a seconds increases the size of the database.

            string sFormat = "yyyy\\-MM\\-dd HH\\:mm\\:ss";
            switch (iFractions)
            {
                case 3:
                    sFormat += "\\.fff";
                    // Falls through to the shared formatting step in case 0.
                    goto case 0;
                case 7:
                    sFormat += "\\.fffffff";
                    goto case 0;
                default:
                    FKLogging.FKLog("The only valid fractional seconds are 0, 3, and 7: " + iFractions + ", " + dDateTime.ToString(),
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                    throw new System.ArgumentException("The only valid fractional seconds are 0, 3, and 7.");
                case 0:
                    result = dDateTime.ToString(sFormat);
                    break;
            }

            return result;
        }


        /// <summary>
        /// Returns DateTime.MinValue when none of the selected files exist; errors on a single file
        /// are skipped.
        /// </summary>
        public static DateTime LastWriteTime(FKDB enumDBs)
        {
            DateTime result = DateTime.MinValue;
            // Get the last modified date of one us our configuration databases.

            for (int i = 1; i < 63; i *= 2)
            {
                if ((Enum.IsDefined(typeof(FKDB), i)) && ((i & (int)enumDBs) != 0))
                {
                    try
                    {
                        FKDB enumDB = (FKDB)i;
                        string sDBPath = FKSQLite.LiteFile(enumDB);
                        FileInfo fiDBFile = new System.IO.FileInfo(sDBPath);
                        if (fiDBFile.Exists && fiDBFile.LastWriteTime > result)
                        {
                            result = fiDBFile.LastWriteTime;
                        }
                    }
                    catch { }
                }
            }

            return result;
        }
    }
}
