/*
 * Loads the single settings-and-status row of the Cleanup table for the local and remote cleanup
 * runs and works out when each run should next start and finish. The constructor fills the public
 * fields from the database, converting the stored UTC times to local time. The read-only
 * properties then derive from those fields: the has-run and is-running checks feed the next-start
 * rules, and the next remote start is held back until the next local start. Both next-start values
 * are computed on first read and then kept.
 */
using System;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Collections.Generic;
using EvviRix;
using TaskScheduler;

namespace EvviRix
{
/// <summary>
/// Reads the last start time, last status and the settings of the cleanup runs
/// from the Cleanup table and works out the next scheduled runs.
/// </summary>
public class CleanupStatus
{
    /// <summary>
    /// These cache the next-start properties; DateTime.MinValue means the value has not been worked
    /// out yet. Once computed, a value is kept even if the public fields change afterwards.
    /// </summary>
    private DateTime m_dNextLocalStart = DateTime.MinValue;
    private DateTime m_dNextRemoteStart = DateTime.MinValue;

    public int iLocalStatus;
    public int iRemoteStatus;
    public DateTime dLocalStart = DateTime.MinValue;
    public DateTime dLocalDone = DateTime.MinValue;
    public DateTime dRemoteStart = DateTime.MinValue;
    public DateTime dRemoteDone = DateTime.MinValue;
    public DateTime dServiceStart = DateTime.MinValue;
    public string sLocalSwitches = "-c";
    public string sRemoteSwitches = "-e -f -u";
    public TimeSpan tRemoteTimeOfDay = new TimeSpan(3, 0, 0);
    public int iLocalIntervalMinutes = 60;
    public Dictionary<string, bool> dicRemoteDays = null;

    public DateTime dNextLocalStart
    {
        get
        {
            if (DateTime.MinValue == m_dNextLocalStart)
            {
                // A last start earlier than the current service start counts as no run for this
                // service. Example: a service start of 08:00 with a 60-minute interval gives a
                // next start of 09:00.
                if (!bLocalHasRun || dLocalStart < dServiceStart)
                {
                    m_dNextLocalStart = dServiceStart.AddMinutes(iLocalIntervalMinutes);
                }
                else if (bLocalIsRunning)
                {
                    // A run in progress is reported as starting at its own start time, so this
                    // value can lie in the past.
                    m_dNextLocalStart = dLocalStart;
                }
                else
                {
                    // Example: the last run finished at 10:15 and the interval is 60 minutes, so
                    // the next start is 11:15.
                    m_dNextLocalStart = dLocalDone.AddMinutes(iLocalIntervalMinutes);
                }
            }

            return m_dNextLocalStart;
        }
    }

    public DateTime dNextLocalDone
    {
        get
        {
            // The next finish is estimated from the length of the last completed run. That length
            // is zero while a run is in progress or before any run, so the estimate then equals
            // the next start.
            return dNextLocalStart + tLocalRuntime;
        }
    }

    public TimeSpan tLocalRuntime
    {
        get
        {
            if (!bLocalIsRunning && bLocalHasRun)
            {
                return dLocalDone - dLocalStart;
            }
            else
            {
                return new TimeSpan();
            }

        }
    }

    public bool bLocalHasRun
    {
        get
        {
            // A start year of 2000 or earlier, which includes DateTime.MinValue, is treated as
            // never having started.
            return dLocalStart.Year > 2000;
        }
    }
    public bool bLocalIsRunning
    {
        get
        {
            // A run counts as running when it started after the service started and its recorded
            // finish is older than its start.
            return bLocalHasRun && dLocalStart > dServiceStart && dLocalDone < dLocalStart;
        }
    }

    public bool bRemoteHasRun
    {
        get
        {
            return dRemoteStart.Year > 2000;
        }
    }
    public bool bRemoteIsRunning
    {
        get
        {
            return bRemoteHasRun && dRemoteStart > dServiceStart && dRemoteDone < dRemoteStart;
        }
    }

    public DateTime dNextRemoteStart
    {
        // we do the remote after the local - the later of the two rules
        get
        {
            if (DateTime.MinValue == m_dNextRemoteStart)
            {
                // Only the calendar dates are compared. If the last remote finish was before
                // today, the run goes today at tRemoteTimeOfDay; otherwise it goes tomorrow at
                // that time. Example: finished today with a time of 03:00 gives tomorrow at 03:00.
                if (dRemoteDone.Date < DateTime.Now.Date) // No upload in the last day
                    m_dNextRemoteStart = DateTime.Now.Date + tRemoteTimeOfDay;
                else
                    m_dNextRemoteStart = DateTime.Now.AddDays(1).Date + tRemoteTimeOfDay;
                // do not run it until after next Local Start
                if (m_dNextRemoteStart < dNextLocalStart)
                    m_dNextRemoteStart = dNextLocalStart;
            }

            return m_dNextRemoteStart;
        }
    }

    public DateTime dNextRemoteDone
    {
        get { return dNextRemoteStart + tRemoteRuntime; }
    }

    public TimeSpan tRemoteRuntime
    {
        get
        {
            // Zero while a run is in progress or before any finished run.
            if (bRemoteHasRun && dRemoteDone >= dRemoteStart)
            {
                return dRemoteDone - dRemoteStart;
            }
            return new TimeSpan();
        }
    }

    public CleanupStatus(SQLiteConnection dbLite)
    {
        // Every day starts out enabled, and the stored value replaces these defaults only when it
        // has exactly seven entries.
        dicRemoteDays = new Dictionary<string, bool>(7)
        {
            {"sun", true},
            {"mon", true},
            {"tue", true},
            {"wed", true},
            {"thu", true},
            {"fri", true},
            {"sat", true}
        };

        FKSQLite.CleanupExecuteNonQuery(dbLite, "");
        // Text columns are cast straight to string, so a NULL in any of them throws on the DBNull
        // cast. The five Utc timestamps are converted to local time so that the properties can
        // compare them with DateTime.Now.
        string sSQL = "SELECT * FROM Cleanup";
        using (SQLiteCommand cmd = new SQLiteCommand(sSQL, dbLite))
        {
            SQLiteDataReader reader = cmd.ExecuteReader();
            // Only the first row of Cleanup is used, and the result of Read is not checked.
            reader.Read();
            //	RemoteDaysOfWeek	nvarchar 	
            string sDays = (string)reader["RemoteDaysOfWeek"];
            string[] saDays = sDays.Split(',');
            // Entries run Sunday first, and only an exact "1" enables a day. For example,
            // "1,0,1,1,1,1,0" turns off Monday and Saturday.
            if (saDays.Length == 7)
            {

                int i = 0;
                dicRemoteDays["sun"] = saDays[i++] == "1";
                dicRemoteDays["mon"] = saDays[i++] == "1";
                dicRemoteDays["tue"] = saDays[i++] == "1";
                dicRemoteDays["wed"] = saDays[i++] == "1";
                dicRemoteDays["thu"] = saDays[i++] == "1";
                dicRemoteDays["fri"] = saDays[i++] == "1";
                dicRemoteDays["sat"] = saDays[i++] == "1";
            }

            //	ServiceStartUtc	datetime 	
            dServiceStart = FKSQLite.DateTimeParse((string)reader["ServiceStartUtc"]).ToLocalTime();
            //	RemoteStartUtc	datetime 	
            dRemoteStart = FKSQLite.DateTimeParse((string)reader["RemoteStartUtc"]).ToLocalTime();
            //	RemoteDoneUtc	datetime 	
            dRemoteDone = FKSQLite.DateTimeParse((string)reader["RemoteDoneUtc"]).ToLocalTime();
            //	LocalStartUtc	datetime 	
            dLocalStart = FKSQLite.DateTimeParse((string)reader["LocalStartUtc"]).ToLocalTime();
            //	LocalDoneUtc	datetime 	
            dLocalDone = FKSQLite.DateTimeParse((string)reader["LocalDoneUtc"]).ToLocalTime();
            //	RemoteTimeOfDay	nvarchar 	
            tRemoteTimeOfDay = TimeSpan.Parse((string)reader["RemoteTimeOfDay"]);
            //	RemoteSwitches	nvarchar 	
            sRemoteSwitches = (string)reader["RemoteSwitches"];
            //	LocalSwitches	nvarchar 	
            sLocalSwitches = (string)reader["LocalSwitches"];
            //	LocalIntervalMinutes	int 	
            string sValue = reader["LocalIntervalMinutes"].ToString();
            try
            {
                // The value is read through ToString so that any stored type can be parsed;
                // anything int.Parse rejects falls back to 60 minutes.
                iLocalIntervalMinutes = int.Parse(sValue);
            }
            catch
            {
                iLocalIntervalMinutes = 60;
            }
            //	LocalStatus	int 
            sValue = reader["LocalStatus"].ToString();

            try
            {
                // A LocalStatus that cannot be parsed becomes 0.
                iLocalStatus = int.Parse(sValue);
            }
            catch
            {
                iLocalStatus = 0;
            }

            reader.Close();
        }
    }
}
}
