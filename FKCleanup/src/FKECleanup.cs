/*
 * Builds a cache of cleanup policies keyed by file extension, and runs scheduled maintenance
 * against the server SQL database. PolicySettings loads file policies through FKSync and swaps
 * each one for a CleanupPolicy built from the same name, source and serialized settings. It then
 * builds the file-type table and the gaOFPPolicies list from them. FKECleanup has two static jobs
 * that run independently of each other. One deletes rows older than retention windows read from
 * database parameters, or only counts them in test-only mode; the other refreshes directory groups
 * when a directory server is set. Both build their report in the shared frmFKCleanup.gsCurrentDir
 * string and hand it to FKLogging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

using EvviRix;
using static EvviRix.FKEnterprise;
using FortKnoxSTD;


namespace FKCleanup
{
    #region Policy class

    /// <summary>
    /// Holds the policy and file-type tables that FindPolicy reads; only the bInteractive
    /// constructor fills them.
    /// </summary>
    public class PolicySettings
    {
        // Local cache of policies
        //
        public Hashtable hashPolicies;

        // Local cache of file types
        //
        public Hashtable hashFileTypes;

        // OFP support
        //
        public List<FKEA_OpenFilePolicy> gaOFPPolicies;

        //
        // Constructor intializes local hashes
        //
        public PolicySettings(bool bInteractive)
        {
            // Fills hashPolicies with FilePolicy values; the loop below casts every value to
            // FilePolicy, so any other value type throws here.
            FKSync.BuildPolicies(out hashPolicies, bInteractive, false);

            // Walk through the policies and create cleanup policy classes instead
            //
            var keys = new string[hashPolicies.Keys.Count];
            // The keys are copied to an array first, because assigning hashPolicies[key] while
            // enumerating Keys would change the Hashtable and make the enumerator throw
            // InvalidOperationException.
            hashPolicies.Keys.CopyTo(keys, 0);

            foreach (string key in keys)
            {
                FilePolicy fpPolicy = (FilePolicy)hashPolicies[key];
                // The settings travel through their string form, so the CleanupPolicy is rebuilt
                // from whatever SettingsToString emits.
                CleanupPolicy cpPolicy = new CleanupPolicy(fpPolicy.PolicyName, fpPolicy.FKSource, fpPolicy.SettingsToString(), bInteractive);
                // Replaces the value under the same key, so the key set and count stay as
                // BuildPolicies left them.
                hashPolicies[key] = cpPolicy;
            }

            // Build the file types from the cleanup policies
            FKSync.BuildFileTypes(out hashFileTypes, hashPolicies, bInteractive, false);

            // Open file policies
            FKSync.BuildOFPPolicies(out gaOFPPolicies, bInteractive);
        }

        /// <summary>
        /// Leaves all three collections empty, so FindPolicy on such an instance falls through to
        /// the fallback policy for every extension.
        /// </summary>
        public PolicySettings() //Default constructor
        {
            hashFileTypes = new Hashtable();
            hashPolicies = new Hashtable();
            gaOFPPolicies = new List<FKEA_OpenFilePolicy>();
        }

        //
        // Public interface for getting the policy associated with a file extension.  The file extension
        // "file extension" that is passed in is the text to the right of the rightmost decimal point - 
        // not including the decimal point.  Every file has at least one file extension, which may be NULL,
        // because the file has no decimal point - but all in all, there is an agreement between the 
        // FileKeeper Cleanup agent and the FileKeeper Client and Driver about this definition.
        //
        public CleanupPolicy FindPolicy(string sExt)
        {
            // Find the policy, or return a default policy

            string lext = sExt.ToLower();
            // Lowercases the extension and strips every leading dot, so ".DOCX" and "..docx" both
            // become "docx". An empty string stays empty and is looked up as is.
            sExt = lext.TrimStart(new char[] { '.' });

            // Early defaulting
            //
            if (this.hashFileTypes.ContainsKey(sExt) == false)
            {
                // Unknown extensions get a new, non-interactive CleanupPolicy on each call, with
                // the fixed settings string passed through unchanged; nothing is cached.
                return new CleanupPolicy("Dummy", FKSOURCE.Default, "Days,30,Days,15", false);
            }

            TypeInfo tiFileExt = null;
            try
            {
                // The key is known to be present, so the indexer cannot return null here; the only
                // likely failure is an InvalidCastException when the stored value is not a
                // TypeInfo.
                tiFileExt = (TypeInfo)this.hashFileTypes[sExt];
            }
            catch (Exception ex)
            {
                throw new Exception("Could not find hashFileType for extension " + sExt + " - " + ex.Message);
            }

            CleanupPolicy cpPolicy;

            try
            {
                // The interactive constructor passes hashPolicies to BuildFileTypes only after
                // every entry has been replaced by a CleanupPolicy, and this downcast depends on
                // that order.
                cpPolicy = (CleanupPolicy)tiFileExt.Policy; // This cast is to derived class
            }
            catch (Exception ex)
            {
                throw new Exception("Could not cast CleanupPolicy for extension " + sExt + " - " + ex.Message);
            }

            return cpPolicy;
        }
    }
    #endregion

// FKECleanup -- class for the Cleanup methods
//

public class FKECleanup
{
	/// <summary>
	/// One distinct Machine and TargetID pair from CopyOperation. lastTime stays DateTime.MinValue
	/// until a latest StartTime is found for the pair.
	/// </summary>
	public class MachineInfo 
	{
		public string name;
		public int target;
		public DateTime lastTime;

		public MachineInfo(string machine)
		{
			name = machine;
			target = 0;
			lastTime = DateTime.MinValue;
		}
	}

    /// <summary>
    /// Each section either deletes old rows or, when gbTestOnly is set, counts the same rows with
    /// COUNT(*). This lets a dry run report exactly what a real run would remove.
    /// </summary>
    public static void CleanupServerDatabase()
    {
        DateTime startTime = DateTime.Now;
        DateTime cutoffTime = DateTime.MinValue;
        DateTime nextTime = DateTime.MinValue;

        SqlConnection dbConnection = null;
        SqlCommand command = null;
        SqlDataReader dr = null;

        ArrayList alMachines = null;

        int recordsModified = 0;
        int totalModified = 0;

        int auditDays = 0;
        int backupDays = 0;
        int clientDays = 0;

        object objVal = null;

        try
        {
            // Overwrites any earlier report text, so each run's report starts from the heading.
            frmFKCleanup.gsCurrentDir = Strings.FKECleanup_213 + EvviRix.FKLogging.FKApplicationAndVersion();

            // Open a connection to the database 
            //
            dbConnection = Utility.OpenDatabase();

            // A value of zero or less turns off the matching section below. A value that does not
            // parse throws before any delete runs, and the catch then logs it.
            auditDays = System.Convert.ToInt32(Utility.GetParameterFromDatabase("Audit"));
            backupDays = System.Convert.ToInt32(Utility.GetParameterFromDatabase("BackupLocation"));
            clientDays = System.Convert.ToInt32(Utility.GetParameterFromDatabase("Client"));

            // Clean out old logging records
            //
            if (auditDays > 0)
            {
                if (frmFKCleanup.gbTestOnly == false)
                {
                    // The day count is built into the SQL as a negative integer; for example,
                    // auditDays 90 gives "DATEADD(day, -90, GETDATE())", measured against the
                    // server's clock. The timeout is 300 seconds.
                    command = new SqlCommand("DELETE FROM Audit WHERE ChangedOn < DATEADD(day, " + (-auditDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;

                    recordsModified = command.ExecuteNonQuery();
                    totalModified += recordsModified;

                    frmFKCleanup.gsCurrentDir += "\n    Audit records deleted: " + recordsModified.ToString();
                }
                else
                {
                    command = new SqlCommand("SELECT COUNT(*) FROM Audit WHERE ChangedOn < DATEADD(day, " + (-auditDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;

                    // COUNT(*) returns an int, so the direct cast from ExecuteScalar holds.
                    recordsModified = (int)command.ExecuteScalar();
                    totalModified += recordsModified;

                    frmFKCleanup.gsCurrentDir += "\n    Audit records stale: " + recordsModified.ToString();
                }
            }


            // Clean up target space
            //
            if (backupDays > 0)
            {
                if (frmFKCleanup.gbTestOnly == false)
                {
                    // Same delete-or-count pattern as the audit section, applied to TargetStatus
                    // and driven by the BackupLocation parameter.
                    command = new SqlCommand("DELETE FROM TargetStatus WHERE ReportTime < DATEADD(day, " + (-backupDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;

                    recordsModified = command.ExecuteNonQuery();
                    totalModified += recordsModified;

                    frmFKCleanup.gsCurrentDir += "\n    Backup location records deleted: " + recordsModified.ToString();
                }
                else
                {
                    command = new SqlCommand("SELECT COUNT(*) FROM TargetStatus WHERE ReportTime < DATEADD(day, " + (-backupDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;

                    recordsModified = (int)command.ExecuteScalar();
                    totalModified += recordsModified;

                    frmFKCleanup.gsCurrentDir += "\n    Backup location records stale: " + recordsModified.ToString();
                }
            }


            // Clean up client records
            //
            if (clientDays > 0)
            {
                // Computed from the local clock and used only for the CopyOperation pass. The
                // three table deletes below use the server's GETDATE() instead.
                cutoffTime = DateTime.Now.AddDays(-clientDays);

                // Reset because this counter adds up the three table results and every per-machine
                // CopyOperation result before it is reported.
                recordsModified = 0;

                if (frmFKCleanup.gbTestOnly == false)
                {
                    command = new SqlCommand("DELETE FROM ClientHealth WHERE ReportTime < DATEADD(day, " + (-clientDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;
                    recordsModified += command.ExecuteNonQuery();

                    command = new SqlCommand("DELETE FROM ClientRequest WHERE CompletionTime < DATEADD(day, " + (-clientDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;
                    recordsModified += command.ExecuteNonQuery();

                    command = new SqlCommand("DELETE FROM TargetActivity WHERE ReportTime < DATEADD(day, " + (-clientDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;
                    recordsModified += command.ExecuteNonQuery();

                }
                else
                {
                    command = new SqlCommand("SELECT COUNT(*) FROM ClientHealth WHERE ReportTime < DATEADD(day, " + (-clientDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;
                    recordsModified += (int)command.ExecuteScalar();

                    command = new SqlCommand("SELECT COUNT(*) FROM ClientRequest WHERE CompletionTime < DATEADD(day, " + (-clientDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;
                    recordsModified += (int)command.ExecuteScalar();

                    command = new SqlCommand("SELECT COUNT(*) FROM TargetActivity WHERE ReportTime < DATEADD(day, " + (-clientDays).ToString() + ", GETDATE()) ", dbConnection);
                    command.CommandTimeout = 300;
                    recordsModified += (int)command.ExecuteScalar();
                }


                //And now the funky client activity
                //
                //First, build list of machines
                //
                alMachines = new ArrayList();

                // A machine that has copied to several targets shows up once for each TargetID.
                command = new SqlCommand("SELECT DISTINCT Machine, TargetID FROM CopyOperation ", dbConnection);
                command.CommandTimeout = 300;
                dr = command.ExecuteReader();
                while (dr.Read() == true)
                {
                    // The casts expect non-null Machine and TargetID values; a DBNull in either
                    // column throws InvalidCastException and ends the whole cleanup in the catch.
                    MachineInfo mi = new MachineInfo((string)dr["Machine"]);
                    mi.target = (int)dr["TargetID"];
                    alMachines.Add(mi);
                }
                // Closed before the next commands, because a connection without MARS rejects new
                // commands while a reader is still open.
                dr.Close();


                //Then create list entry for each machine
                //
                foreach (MachineInfo mi in alMachines)
                {
                    // The machine name is passed as a parameter, while the integer TargetID is
                    // written into the text.
                    command = new SqlCommand("SELECT MAX(StartTime) FROM CopyOperation WHERE Machine = @Machine"
                        + " AND TargetID = " + mi.target.ToString() + " ", dbConnection);
                    command.Parameters.AddWithValue("@Machine", mi.name);
                    command.CommandTimeout = 60;
                    objVal = command.ExecuteScalar();

                    // MAX over no rows returns DBNull, which leaves lastTime at MinValue.
                    if (objVal != System.DBNull.Value && objVal != null)
                    {
                        mi.lastTime = (System.DateTime)objVal;
                    }
                }

                //Walk the list, deleting each CopyOperation record that is past cutoff time stamp
                //
                foreach (MachineInfo mi in alMachines)
                {
                    //Avoid a no-recent-entry-found doomsday scenario - and remember to update the DB
                    //
                    nextTime = cutoffTime < mi.lastTime ? cutoffTime : mi.lastTime;

                    // nextTime takes the earlier of the cutoff and the pair's newest StartTime.
                    // With a 30-day cutoff and a last copy 60 days ago, only rows older than that
                    // last copy go, so the newest row is kept. With a last copy yesterday, rows
                    // older than the cutoff go.
                    if (frmFKCleanup.gbTestOnly == false)
                    {
                        command = new SqlCommand("DELETE FROM CopyOperation WHERE Machine = @Machine "
                        + "AND TargetID = " + mi.target.ToString() + " "
                        + "AND StartTime < @NextTime ", dbConnection);
                        command.Parameters.AddWithValue("@Machine", mi.name);
                        // Passed as a DateTime parameter, so the comparison needs no date
                        // formatting in the SQL text.
                        command.Parameters.AddWithValue("@NextTime", nextTime);
                        command.CommandTimeout = 300;
                        recordsModified += command.ExecuteNonQuery();
                    }
                    else
                    {
                        command = new SqlCommand("SELECT COUNT(*) FROM CopyOperation WHERE Machine = @Machine "
                        + "AND TargetID = " + mi.target.ToString() + " "
                        + "AND StartTime < @NextTime ", dbConnection);
                        command.Parameters.AddWithValue("@Machine", mi.name);
                        command.Parameters.AddWithValue("@NextTime", nextTime);
                        command.CommandTimeout = 300;
                        recordsModified += (int)command.ExecuteScalar();
                    }

                }

                // The client total takes in the three tables and every CopyOperation pass; the
                // message wording depends on the mode.
                totalModified += recordsModified;
                if (frmFKCleanup.gbTestOnly == false)
                {
                    frmFKCleanup.gsCurrentDir += "\n    Client records deleted: " + recordsModified.ToString();
                }
                else
                {
                    frmFKCleanup.gsCurrentDir += "\n    Client records stale: " + recordsModified.ToString();
                }
            }

            // Remove stale ClientFile records
            //
            if (frmFKCleanup.gbTestOnly == false)
            {
                // Runs on every call, with a fixed 24-hour window that no database parameter
                // controls.
                command = new SqlCommand("DELETE FROM ClientFile WHERE AsOfDate < DATEADD(hour, -24, GETDATE())", dbConnection);
                command.CommandTimeout = 300;

                recordsModified = command.ExecuteNonQuery();
                totalModified += recordsModified;

                frmFKCleanup.gsCurrentDir += "\n    Client file records deleted: " + recordsModified.ToString();
            }
            else
            {
                command = new SqlCommand("SELECT COUNT(*) FROM ClientFile WHERE AsOfDate < DATEADD(hour, -24, GETDATE())", dbConnection);
                command.CommandTimeout = 300;

                recordsModified = (int)command.ExecuteScalar();
                totalModified += recordsModified;

                frmFKCleanup.gsCurrentDir += "\n    Client file records stale: " + recordsModified.ToString();
            }


            // Report the results of cleanup
            //
            {
                {
                    // The first eight characters of TimeSpan.ToString() are "hh:mm:ss" when the
                    // run took under a day; for example, "00:02:15.1234567" becomes "00:02:15".
                    System.TimeSpan tsTimeSpan = System.DateTime.Now - startTime;
                    frmFKCleanup.gsCurrentDir += "\n    Time: " + tsTimeSpan.ToString().Substring(0, 8);
                }


                // Log this completion event if and only if it did some work
                //
                if (totalModified > 0)
                {
                    // In test-only mode the stale counts also go into totalModified, so a dry run
                    // that finds stale rows is logged too.
                    FKLogging.FKLog(frmFKCleanup.gsCurrentDir, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Miscellaneous);
                }
            }
        }
        catch (System.Exception ex)
        {
            frmFKCleanup.gsCurrentDir += "\n" + "Database cleanup failed: " + ex.Message + "\n\n";

            // The type must match exactly, and command holds the last command built, so the text
            // shown is the one that was running when the error occurred.
            if ((ex.GetType() == typeof(System.Data.SqlClient.SqlException)) && (command != null))
            {
                frmFKCleanup.gsCurrentDir += "SQL command was: " + command.CommandText;
            }

            FKLogging.FKLog(frmFKCleanup.gsCurrentDir, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Miscellaneous);
        }
        finally
        {
            // Runs on success and on failure, so a reader left open by an exception during the
            // machine scan is still closed.
            if (dr != null)
            {
                dr.Close();
            }

            // Close the connection to the database
            //
            if (dbConnection != null)
            {
                dbConnection.Close();
            }
        }
    }

    //
    // RefreshEnterpriseDirectoryObjects -- to assist in on-demand refresh of e16 objects
    //                                      by administrators

    public static void RefreshEnterpriseDirectoryObjects()
    {
        DateTime startTime = DateTime.Now;

        // Overwrites the report string, replacing whatever the database cleanup left there.
        frmFKCleanup.gsCurrentDir = Strings.FKECleanup_261;

        try
        {
            string dirServer = Utility.GetParameterFromDatabase("DirectoryServer");
            // No directory server configured means the method returns without logging anything and
            // without touching LastChanged.
            if (dirServer.Length == 0)
                return;

            // LastChanged is stamped, and a log entry written, only when the refresh reports true;
            // a false result ends the method quietly.
            if (Utility.RefreshGroupsForOUs() == true)
            {
                // The timestamp is stored in the string form that FKSQLite.DateTimeString
                // produces.
                Utility.SetParameterInDatabase("LastChanged", FKSQLite.DateTimeString(DateTime.Now));

                TimeSpan tsTimeSpan;
                tsTimeSpan = System.DateTime.Now - startTime;

                frmFKCleanup.gsCurrentDir += "\n    Directory objects updated.";
                frmFKCleanup.gsCurrentDir += "\n    Time: " + tsTimeSpan.ToString().Substring(0, 8);
                FKLogging.FKLog(frmFKCleanup.gsCurrentDir, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Miscellaneous);
            }
        }
        catch (System.Exception ex)
        {
            frmFKCleanup.gsCurrentDir += "\n" + "Refresh of directory objects failed: " + ex.Message + "\n\n";
            // A failure here is logged as a Warning, whereas a failed database cleanup is logged
            // as an Error.
            FKLogging.FKLog(frmFKCleanup.gsCurrentDir, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous);
        }
    }
}
}
