/*
 * Writes log messages to the Log table of an SQLite database and falls back to the Windows event
 * log when that write fails. The FKLog overloads fill in the application name, severity and
 * category, and then reach the five-argument FKLog. That method inserts one row and retries while
 * the database is busy. The four-argument overload opens and closes its own connection, while
 * callers that pass a connection keep ownership of it. Debug-severity messages are dropped unless
 * DebugMessages reports true, and that flag is cached and re-read at most every 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Data;
using System.Data.SQLite;
using Microsoft.Win32;

namespace EvviRix
{
    public class FKLogging
    {
        /// <summary>
        /// Stored by name through ToString, so renaming a member changes the text written to the
        /// Severity column.
        /// </summary>
        public enum SEVERITY
        {
            Information = 1,
            Warning = 2,
            Error = 3,
            Debug = 4,
            Security = 5,
            Notice = 6          // a service reply that is neither success nor failure (a vault without ACLs)
        }
        /// <summary>
        /// Also stored by name in the Category column, so renaming a member changes logged data.
        /// </summary>
        public enum CATEGORY
        {
            Miscellaneous = 0,
            Initialization = 1,
            Cleanup = 2,
            Versions = 3,
            Monitoring = 4,
            Copy = 5,
            OFP = 6,
            Security = 7
        }

        /// <summary>
        /// Starts at MinValue so the first DebugMessages call always reads the registry.
        /// </summary>
        private static DateTime dLastDebugMessagesCheck = DateTime.MinValue;
        private static bool bDebugMessages = false;
        private static FKLicenses xLicenses = null;
        public static bool DebugMessages() { return DebugMessages(false); }
        /// <summary>
        /// A registry value of "1" or "true" in any case turns debug messages on. Otherwise they
        /// are on only while the license key's gDateTime is less than 10 days before now in UTC. A
        /// true argument forces a fresh read instead of the 30-second cache.
        /// </summary>
        public static bool DebugMessages(bool bReadFromRegistry)
        {
            if ((bReadFromRegistry) || (dLastDebugMessagesCheck.AddSeconds(30) < DateTime.Now))
            {
                try
                {
                    // A non-string registry value, such as a DWORD, makes this cast throw, so the
                    // method returns false.
                    string sValue = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_FILEKEEPER_KEY,
                        "DebugMessages", null);
                    bDebugMessages = (sValue != null) && ((sValue == "1") || (sValue.ToLower() == "true"));
                    // The timestamp is set before the license check. If that check throws, calls
                    // within the next 30 seconds return the cached flag.
                    dLastDebugMessagesCheck = DateTime.Now;
                    if (!bDebugMessages)
                    {
                        if (xLicenses == null)
                            xLicenses = new FKLicenses();
                        bDebugMessages = (xLicenses.keyMacKey.gDateTime.AddDays(10) > DateTime.UtcNow);
                    }
                }
                catch
                {
                    // Returns false without changing the cached flag.
                    return false;
                }
            }
            return bDebugMessages;
        }

        private static string _sApplication = "";
        /// <summary>
        /// Caches the first non-empty name found. If both lookups fail, "Unknown" is returned but
        /// not cached, so the next call tries again.
        /// </summary>
        public static string FKApplication()
        {
            if (_sApplication.Length > 0)
                return _sApplication;
            try
            {
                // GetEntryAssembly can return null, and the catch then falls through to the
                // executable path.
                _sApplication = Assembly.GetEntryAssembly().GetName().Name;
                if (_sApplication.Length > 0)
                    return _sApplication;
            }
            catch { }
            try
            {
                _sApplication = System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                if (_sApplication.Length > 0)
                    return _sApplication;
            }
            catch { }
            return "Unknown";
        }

        private static string _sVersion = "";
        /// <summary>
        /// Unlike FKApplication, the "(Version?)" fallback is cached, so the lookup runs at most
        /// once.
        /// </summary>
        public static string FKVersion()
        {
            if (_sVersion.Length == 0)
            {
                try
                {
                    _sVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                }
                catch { }
                if (_sVersion.Length == 0)
                    _sVersion = "(Version?)";
            }
            return _sVersion;
        }
	public static string FKApplicationAndVersion()
	{
		return FKApplication() + " " + FKVersion();
	}

        /// <summary>
        /// Uses the caller's connection and never closes it. Every exception ends in an event-log
        /// entry, so a caller sees none thrown.
        /// </summary>
        public static void FKLog(string sApplication, string sMessage, SEVERITY iSeverity, CATEGORY iCategory, SQLiteConnection dbLite)
        {
            if ((SEVERITY.Debug == iSeverity) && (!DebugMessages()))
                return;
            try
            {
                DateTime dStart = DateTime.Now;
                // Taken once before the retry loop, so a retried row keeps the time of the first
                // attempt.
                string sLogTime = FKSQLite.DateTimeString(dStart, 3);    // milliseconds
                using (SQLiteCommand dbCommand = dbLite.CreateCommand())
                {
                    while (true)
                    {
                        dbCommand.CommandText =
                        "INSERT INTO Log (Application, Severity, Category, Message, LogTime) " +
                        "VALUES (@Application, @Severity, @Category, @Message, @LogTime);";
                        // Cleared on each pass so a retry does not add duplicate parameters.
                        dbCommand.Parameters.Clear();
                        dbCommand.Parameters.AddWithValue("@Application", sApplication);
                        dbCommand.Parameters.AddWithValue("@Severity", iSeverity.ToString());
                        dbCommand.Parameters.AddWithValue("@Category", iCategory.ToString());
                        dbCommand.Parameters.AddWithValue("@Message", sMessage);
                        dbCommand.Parameters.AddWithValue("@LogTime", sLogTime);
                        try
                        {
                            dbCommand.ExecuteNonQuery();
                            break;
                        }
                        catch(SQLiteException se)
                        {
                            // Only SQLITE_BUSY is retried, and any other SQLite error is rethrown
                            // to the outer catch.
                            if (se.ResultCode == SQLiteErrorCode.Busy)
                            {
                                TimeSpan ts = DateTime.Now - dStart;
                                // With 50 ms sleeps, about 20 retries fit before the one-second
                                // limit throws.
                                if (ts.TotalMilliseconds > 1000.0)
                                {
                                    throw new Exception("Database too busy");
                                }
                                System.Threading.Thread.Sleep(50);
                                // Each busy retry appends one "$". After three busy replies, the
                                // stored message ends in "$$$".
                                sMessage += "$";
                            }
                            else
                                throw;
                        }
                    }
                }
            }
            catch (Exception xe)
            {
                // A missing Log table sends only the message to the event log, without the
                // exception text. Other failures append the exception message.
                if (xe.Message.ToLower().Contains("no such table"))
                    FKEventLog(sApplication, sMessage, iSeverity, iCategory);
                else
                    FKEventLog(sApplication, sMessage + " (Exception " + xe.Message + ")", iSeverity, iCategory);
            }
        }

        public static void FKLog(string sApplication, string sMessage, SEVERITY iSeverity, CATEGORY iCategory)
        {
            if ((SEVERITY.Debug == iSeverity) && (!DebugMessages()))
                return;
            SQLiteConnection dbLite = null;

            try
            {
                // The inner FKLog catches its own errors, so this catch mostly handles a failure
                // to open or close the database.
                dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Log);
                FKLog(sApplication, sMessage, iSeverity, iCategory, dbLite);
                dbLite.Close();
            }
            catch
            {
                FKEventLog(sApplication, sMessage, iSeverity, iCategory);
            }
        }
        public static void FKLog(string sMessage)
        {
            FKLog(FKApplication(), sMessage, SEVERITY.Information,
                CATEGORY.Miscellaneous);
        }

        public static void FKLog(string sMessage, CATEGORY iCategory)
        {
            FKLog(FKApplication(), sMessage, SEVERITY.Information, iCategory);
        }
        public static void FKLog(string sMessage, SEVERITY iSeverity, CATEGORY iCategory)
        {
            FKLog(FKApplication(), sMessage, iSeverity, iCategory);
        }
        public static void FKLog(string sMessage, SEVERITY iSeverity)
        {
            FKLog(FKApplication(), sMessage, iSeverity, CATEGORY.Miscellaneous);
        }

        public static void FKLog(string sMessage, SQLiteConnection dbLite)
        {
            FKLog(FKApplication(), sMessage, SEVERITY.Information, CATEGORY.Miscellaneous, dbLite);
        }
        public static void FKLog(string sMessage, CATEGORY iCategory, SQLiteConnection dbLite)
        {
            FKLog(FKApplication(), sMessage, SEVERITY.Information, iCategory, dbLite);
        }
        /// <summary>
        /// Uses sApplication as the event source. Error and Warning map to matching entry types,
        /// and every other severity becomes Information. Any failure to write is ignored.
        /// </summary>
        public static void FKEventLog(string sApplication, string sMessage, SEVERITY iSeverity, CATEGORY iCategory)
        {
            try
            {
                EventLogEntryType eType = EventLogEntryType.Information;
                switch (iSeverity)
                {
                    case SEVERITY.Error:
                        eType = EventLogEntryType.Error;
                        break;
                    case SEVERITY.Warning:
                        eType = EventLogEntryType.Warning;
                        break;
                }
                EventLog.WriteEntry(sApplication, sMessage, eType);
            }
            catch
            {
            }
        }
    }
}
