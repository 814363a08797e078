/*
 * Holds one backup destination: where it lives (a URI, an options bitmask and share credentials)
 * and counters about it, read from SQLite databases and a repository stats file.
 * RefreshFilesQueued and RefreshFilesCopied fill the counters, and their getters throw until a
 * refresh has run; each refresh skips its queries while the database's last write time is not
 * newer than the previous refresh. Recurring verification turns the RecurringVerification string
 * into a 168-hour weekly table and a per-month table copied from it, and both are cached. For
 * remote shares, IsRemote resolves host and share once and ConnectUNC connects through WNet.
 * DisconnectUNC, which Dispose and the finalizer call, cancels only connections this object made.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Data;
using Microsoft.Win32;

namespace EvviRix
{
  [Serializable()]
  public class FKTarget: System.IDisposable
  {
    /// <summary>
    /// True when the DISABLED bit is clear; no other option affects it.
    /// </summary>
    public bool    IsEnabled { get { return IsOptionClear( FKTargets.TARGET_OPTIONS.DISABLED ); } }
    
    public int TargetID = 0;
    public string Name = "";
    public ArrayList GroupSIDs = new ArrayList();
    public ArrayList Networks = new ArrayList();
    public ArrayList Netmasks = new ArrayList();
    public string CleanupMachine = "";
    /// <summary>
    /// Bitmask of TARGET_OPTIONS; this class reads and changes it through IsOptionSet,
    /// IsOptionClear, OptionSet and OptionClear.
    /// </summary>
    public FKTargets.TARGET_OPTIONS Options = 0;

    /// <summary>The option bits by the names the control panel uses.</summary>
    public static class FKT_OPTION
    {
      /// <summary>
      /// Same bit value as SHORTTERM, so testing either name gives the same result.
      /// </summary>
      public const FKTargets.TARGET_OPTIONS DDS = FKTargets.TARGET_OPTIONS.SHORTTERM;   // the temporary target
    }
    public System.Uri Uri;
    public string UriString = "";
    public System.Uri UriToComputer;
    public string UriUNCString = "";

    public string m_PathToComputer = "";
    /// <summary>
    /// Built on first read and cached in m_PathToComputer; after that, later changes to UriString
    /// are not reflected until the setter runs again.
    /// </summary>
    public string PathToComputer { 
      get
      { 
        // A non-empty cache short-circuits, so UriToComputer is only rebuilt when the path is
        // rebuilt.
        if ( m_PathToComputer.Length > 0 )
        {
          return m_PathToComputer;
        }
        // Trailing slashes are stripped so exactly one backslash joins the parts, e.g.
        // "E:\Backup\" becomes "E:\Backup\" followed by the domain-and-computer text.
        m_PathToComputer = UriString.TrimEnd( new char[] { '\\', '/' } ) + @"\" + FKEnterprise.GetDomainAndComputer();
        // The unescaped text must be an absolute path or URI, or the Uri constructor throws and
        // the cache stays filled.
        UriToComputer = new Uri( Uri.UnescapeDataString( m_PathToComputer ) );
        return m_PathToComputer; 
      } 
      set 
      {
        // Same joining as the getter, with the assigned value in place of the domain-and-computer
        // name; it overwrites any cached path.
        m_PathToComputer = UriString.TrimEnd( new char[] { '\\', '/' } ) + @"\" + value;
        UriToComputer = new Uri( Uri.UnescapeDataString( m_PathToComputer ) );
      } 
    }
    public string VolumeSerialNumber = "";
    public string UserName = "";
    /// <summary>
    /// Raw bytes of a UTF-16 string that DecryptPassword reads up to its NUL terminator.
    /// </summary>
    public System.Data.SqlTypes.SqlBinary EncPassword;
    public string LastErrorMessage = "";
    public int LastErrorCode = 0;
    public DateTime LastCopy = DateTime.MinValue;
    public string LastGoodFile = "";
    public string LastFailedFile = "";
    public DateTime NextCopy = DateTime.MinValue;
    public NEEDS_INITIAL_COPY NeedsInitialCopy;
    public long Quota;

    /// <summary>
    /// Time of the last registry read; EncSecretHash reuses m_sCachedHash for 60 seconds after it,
    /// including an empty result.
    /// </summary>
    private DateTime m_dLastSecretTime = DateTime.MinValue;
    private string m_sCachedHash = "";

    /// <summary>
    /// Chooses the registry value name by the FROM_FKEA bit, so toggling that bit changes which
    /// secret EncSecretHash reads once its cache expires.
    /// </summary>
    public string SecretName
    {
        get
        {
            if ( IsOptionSet( EvviRix.FKTargets.TARGET_OPTIONS.FROM_FKEA ) )
            {
                return "EncSecret";
            }
            else
            {
                return "LocalSecret";
            }
        }
    }

    // Caller needs "protected by ACL" because this access Registry.LocalMachine.
    public string EncSecretHash
    {
        get
        {
          // Inside the 60-second window the cached hash is returned even if SecretName now names a
          // different value.
          if ( m_dLastSecretTime.AddSeconds( 60 ) > DateTime.Now )
          {
            return m_sCachedHash;
          }
          // The timestamp is set before reading, so a missing or rejected secret is also cached as
          // "" for the next 60 seconds.
          m_dLastSecretTime = DateTime.Now;

          m_sCachedHash = "";
          // Registry.GetValue returns null when the key is missing and the given default " " when
          // only the value is missing; both end as an empty hash below.
          string sSecret = (string)Microsoft.Win32.Registry.GetValue( "HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY,
            SecretName, " " );
          if ( sSecret == null 
          || sSecret == "pmRv50sOeftaO5Ha0Lqleg==" )        // Previous value in old utilities.
          {
            return m_sCachedHash;
          }

          // Older product versions used a single space for missing value, new versions use zero length.
          if ( sSecret.Trim().Length == 0 )
          {
            return m_sCachedHash;
          }
          // Formats the hash as uppercase hex padded to at least eight digits, e.g. 255 gives
          // "000000FF".
          m_sCachedHash = FKFilename.FKNameHash( sSecret ).ToString( "X8" );
          return m_sCachedHash;
        }
    }

    //
    // Repository access for this target.
    //

    private RepositoryStats m_RepositoryStats;      // Local repository.

    /// <summary>
    /// Dropping the cache forces the next stats property read to reload through FKGetQuota.
    /// </summary>
    public void RefreshRepositoryStats()
    {
      m_RepositoryStats = null;
    }

    /// <summary>
    /// Reloads only when there is no cached stats object or the stats file was written after the
    /// time stamped on the cached one.
    /// </summary>
    private void InitLocalRepositoryStats()
    {
      string sDataVaultName = FKTargets.FilenameForDataVault( "RepositoryStats.txt", Name );
      FileInfo fi = new FileInfo( Path.Combine( FKPurge.GetFKRepository(), sDataVaultName ) );
      if ( m_RepositoryStats != null
      &&   m_RepositoryStats.dTimestampUtc >= fi.LastWriteTimeUtc )
      {
        return;
      }
      FKPurge.FKGetQuota( FKPurge.GetFKRepository(), sDataVaultName, out m_RepositoryStats ); // Volatile FKPurge method.
      // Stamping with the file's write time is what lets the check above skip reloads until the
      // file changes again.
      m_RepositoryStats.dTimestampUtc = fi.LastWriteTimeUtc;
    }

    
    public RepositoryStats LocalRepositoryStats 
    {
      get
      {
        InitLocalRepositoryStats();
        return m_RepositoryStats;
      }
    }

    /// <summary>
    /// Both this and FilesWithVersions refresh the stats first, so each read may reread the file if
    /// it changed.
    /// </summary>
    public int ProtectedFiles
    {
      get
      {
        InitLocalRepositoryStats();
        return m_RepositoryStats.iCFPFiles + m_RepositoryStats.iOFPBaselines;
      }
    }

    public int FilesWithVersions 
    {
      get
      {
          InitLocalRepositoryStats();
          return m_RepositoryStats.iCFPFilesWithVersions + m_RepositoryStats.iOFPBaselinesWithPatches; 
      }
    }

    /// <summary>
    /// Filled by RefreshFilesQueued and RefreshInitialCopyQueued; valid only once
    /// FilesQueuedUpdated is set.
    /// </summary>
    private int m_CPFFilesQueued;
    private int m_OPFChunksQueued;
    private int m_OPFFilesQueued;
    private int m_InitialCPFFilesQueued;
    private int m_InitialOPFFilesQueued;

    /// <summary>
    /// Total of ongoing CFP and OFP files plus both initial-copy counts; OFP chunks are not
    /// included.
    /// </summary>
    public int FilesQueued
    {
      get
      {
        if ( ! FilesQueuedValid )
        {
          throw new Exception( "FilesQueued has not been initialized." );
        }
        return m_CPFFilesQueued + m_OPFFilesQueued + m_InitialCPFFilesQueued + m_InitialOPFFilesQueued; 
      }
    }

    /// <summary>
    /// Every queued-count getter has the same guard: it throws until RefreshFilesQueued has
    /// completed at least once.
    /// </summary>
    public int CFPFilesQueued 
    {
      get
      { 
        if ( ! FilesQueuedValid )
        {
          throw new Exception( "FilesQueued has not been initialized." );
        }
        return m_CPFFilesQueued; 
      }
    }

    public int OFPFilesQueued 
    {
      get
      { 
        if ( ! FilesQueuedValid )
        {
          throw new Exception( "FilesQueued has not been initialized." );
        } 
        return m_OPFFilesQueued; 
      }
    }

    public int OFPChunksQueued 
    {
      get
      { 
        if ( ! FilesQueuedValid )
        {
          throw new Exception( "FilesQueued has not been initialized." );
        } 
        return m_OPFChunksQueued; 
      }
    }

    public int InitialCFPFilesQueued 
    {
      get
      { 
        if ( ! FilesQueuedValid )
        {
          throw new Exception( "FilesQueued has not been initialized." );
        } 
        return m_InitialCPFFilesQueued; 
      }
    }

    public int InitialOFPFilesQueued 
    {
      get
      { 
        if ( ! FilesQueuedValid )
        {
          throw new Exception( "FilesQueued has not been initialized." );
        } 
        return m_InitialOPFFilesQueued; 
      }
    }

    /// <summary>
    /// DateTime.MinValue means never refreshed; otherwise the local time of the last full refresh,
    /// compared against database write times.
    /// </summary>
    public DateTime FilesQueuedUpdated = DateTime.MinValue;

    public bool FilesQueuedValid 
    {
         get { return FilesQueuedUpdated > DateTime.MinValue; }
    }

    // Count requests on our queue.
    private void RefreshInitialCopyQueued( System.Data.SQLite.SQLiteConnection dbLite )
    {
      // When the Copy database has not changed since the last refresh, the initial-copy counts
      // from that refresh are kept.
      if ( FKSQLite.LastWriteTime( FKSQLite.FKDB.Copy ) <= FilesQueuedUpdated )
      {
        return;
      }
      // Zeroed first, so when no sync row matches, both counts stay 0.
      m_InitialCPFFilesQueued = 0;
      m_InitialOPFFilesQueued = 0;
      System.Data.SQLite.SQLiteDataReader dr = null;
      string sSQL = "";
      string sLastFile = "";
      try
      {
        // Only the first matching sync row is read; an incomplete, active, non-manual sync for
        // this target means an initial copy is in progress.
        sSQL = "SELECT * FROM Syncs WHERE IsComplete=0 AND IsActive=1 AND TargetID=" + TargetID + " AND Type NOT LIKE 'Manual%';";
        using ( System.Data.SQLite.SQLiteCommand dbLiteCmd = new System.Data.SQLite.SQLiteCommand( sSQL, dbLite ) )
        {
          dr = dbLiteCmd.ExecuteReader();
          if ( ! dr.Read() )
          {
            return;
          }
          DateTime dt = FKSQLite.DateTimeParse( (string)dr[ dr.GetOrdinal( "StartTime" ) ] );
          // Progress marker of the sync; files whose path sorts after it are still outstanding.
          sLastFile = (string)dr[ dr.GetOrdinal( "LastFileDone" ) ];
          dr.Close();

          // Count the outstanding files.
          sSQL = "SELECT Path FROM SyncFiles WHERE Path > '" + sLastFile.Replace( "'", "''" ) + "';";
          // Single quotes in the marker are doubled so it forms one SQL literal; with marker
          // "C|b", "C|c" is counted and "C|a" is not.
          dbLiteCmd.CommandText = sSQL;
          dr = dbLiteCmd.ExecuteReader();
          while ( dr.Read() )
          {
            string sSyncPath = (string)dr[ 0 ];
            // The path prefix decides which count grows; paths with other prefixes are not
            // counted.
            if ( sSyncPath.StartsWith( "C|" ) )
            {
              m_InitialCPFFilesQueued++;
            }
            else if ( sSyncPath.StartsWith( "O|" ) )
            {
              m_InitialOPFFilesQueued++;
            }
          }
          dr.Close();
        }
      }
      finally
      {
        // Covers the early return after an empty first query and any exception, where the reader
        // may still be open.
        if ( dr != null && (! dr.IsClosed) )
        {
            dr.Close();
        }
      }
    }
    
    // Count requests on our queue.
    public int RefreshFilesQueued( System.Data.SQLite.SQLiteConnection dbLite )
    {
      // Each counter group is requeried only when its database was written after
      // FilesQueuedUpdated; otherwise the counts from the last refresh remain.
      System.Data.SQLite.SQLiteDataReader dr = null;
      string sSQL = "";
      if ( FKSQLite.LastWriteTime( FKSQLite.FKDB.Requests ) > FilesQueuedUpdated )
      {
        sSQL = "SELECT COUNT(*) FROM Transactions, Requests WHERE Transactions.TargetID=" + TargetID + " AND Transactions.IsComplete = 0 " +
          " AND RequestType IN ('VER','REN','NEW','EFS') " +
          " AND Transactions.RequestID = Requests.RequestID;";
        using( System.Data.SQLite.SQLiteCommand dbLiteCmd = new System.Data.SQLite.SQLiteCommand( sSQL, dbLite ) )
        {
            // System.Data.SQLite returns COUNT(*) as a boxed Int64, so it is unboxed as long
            // before narrowing; a direct (int) unbox would throw.
            m_CPFFilesQueued = (int)(Int64)dbLiteCmd.ExecuteScalar();
        }
      }
      if ( FKSQLite.LastWriteTime( FKSQLite.FKDB.OFP ) > FilesQueuedUpdated )
      {
        try
        {
          m_OPFFilesQueued = 0;
          m_OPFChunksQueued = 0;
          // Ordering by SourceChunk keeps chunks of the same file adjacent, which the counting
          // below relies on.
          sSQL = "SELECT SourceChunk FROM OFPChunks WHERE IsComplete=0 AND TargetID=" + TargetID + " ORDER BY SourceChunk";
          using ( System.Data.SQLite.SQLiteCommand dbLiteCmd = new System.Data.SQLite.SQLiteCommand( sSQL, dbLite ) )
          {
            dr = dbLiteCmd.ExecuteReader();
            // A sentinel no chunk name starts with, so the first qualifying chunk always counts as
            // a new file.
            string sLastTime = "Last timestamp goes here.";
            while (dr.Read())
            {
                string sPath = dr.GetString( 0 );
                m_OPFChunksQueued++;
                string sFilename = Path.GetFileName( sPath );
                // The first 23 characters of a chunk's file name act as its file key: chunks
                // sharing that prefix count once as a file, and names of 23 characters or fewer
                // count only as chunks.
                if (sFilename.Length > 23 && !sFilename.StartsWith( sLastTime ))
                {
                    sLastTime = sFilename.Substring( 0, 23 );
                    m_OPFFilesQueued++;
                }
            }
            dr.Close();
          }
        }
        catch ( Exception ex )
        {
          // The SQL text is appended for diagnosis; only this OFP block is wrapped, so errors from
          // the other queries propagate unchanged.
          throw new Exception( "RefreshFilesQueued failed: " + ex.Message + "\n" + sSQL, ex );
        }
        finally
        {
          if ( ( dr != null ) && ( ! dr.IsClosed ) )
          {
            dr.Close();
          }
        }
      }
      // Runs on every refresh; it applies its own Copy-database check.
      RefreshInitialCopyQueued( dbLite );
      // Stamped only after all parts succeed, so a thrown query leaves the stamp unchanged and the
      // next call retries.
      FilesQueuedUpdated = DateTime.Now;
      return FilesQueued;
    }

    //
    // Audit trail of backups performed to this target.
    //

    public int FilesCopied 
    {
      // Throws through the component getters until RefreshFilesCopied has run.
      get
      {
          return CFPFilesCopied + OFPFilesCopied;
      }
    }
    
    private int m_CFPFilesCopied;

    public int   CFPFilesCopied
    {
      get
      {
        if ( ! FilesCopiedValid )
        {
          throw new Exception( "FilesCopied has not been initialized." );
        } 
        return m_CFPFilesCopied;
      }
    }

    private int m_OFPFilesCopied;
    public int   OFPFilesCopied
    {get
    {
      if ( ! FilesCopiedValid )
      {
        throw new Exception( "FilesCopied has not been initialized." );
      } 
      return m_OFPFilesCopied;
    }
    }
    public DateTime FilesCopiedUpdated = DateTime.MinValue;
    public bool FilesCopiedValid 
    {
         get { return FilesCopiedUpdated > DateTime.MinValue; }
    }

    /// <summary>
    /// The time window in seconds that the cached copy counts were computed for; -1 matches no
    /// request.
    /// </summary>
    private int m_FilesCopiedSeconds = -1;
    public int RefreshFilesCopied( System.Data.SQLite.SQLiteConnection dbLite, int iSeconds )
    {
      // The cached result is reused only for the same window and when the Backup database has not
      // been written since.
      if ( FilesCopiedValid
      &&   m_FilesCopiedSeconds == iSeconds
      &&   FKSQLite.LastWriteTime( FKSQLite.FKDB.Backup ) <= FilesCopiedUpdated )
      {
        return FilesCopied;
      }
      int iCFPCopied = 0;
      int iOFPCopied = 0;
      string sSQL = "";
      try
      {
        string sTime = "";
        // Int32.MaxValue means no time filter, so all recorded operations for the target are
        // counted.
        if ( iSeconds < Int32.MaxValue )
        {
          DateTime dt = DateTime.Now.ToUniversalTime();                
          // E.g. iSeconds 3600 counts rows whose TimeUtc is within the last hour, compared as UTC
          // strings.
          string sUtcTime = FKSQLite.DateTimeString( dt.AddSeconds( -iSeconds ) );
          sTime = " TimeUtc >= '" + sUtcTime + "' AND ";
        }
        // Operations with no chunks count as CFP copies.
        sSQL = "SELECT COUNT(*) FROM BackupOperations WHERE " + sTime + " TargetID=" + TargetID + " AND Chunks=0;";
        using ( System.Data.SQLite.SQLiteCommand dbLiteCmd = new System.Data.SQLite.SQLiteCommand( sSQL, dbLite ) )
        {
          iCFPCopied = (int)(Int64)dbLiteCmd.ExecuteScalar();
          // Operations with flag bit 128 count as OFP copies; a row with Chunks=0 and that bit set
          // is counted in both totals.
          sSQL = "SELECT COUNT(*) FROM BackupOperations WHERE " + sTime + " TargetID=" + TargetID + " AND (Flags & " + 128 + ")=" + 128 + ";";
          dbLiteCmd.CommandText = sSQL;
          iOFPCopied = (int)(Int64)dbLiteCmd.ExecuteScalar();
        }
      }
      catch ( Exception ex )
      {
        throw new Exception( "RefreshFilesCopied failed: " + ex.Message + "\n" + sSQL, ex );
      }
      // Fields change only after both queries succeed; on failure the previous counts and stamp
      // remain.
      FilesCopiedUpdated = DateTime.Now;
      m_OFPFilesCopied = iOFPCopied;
      m_CFPFilesCopied = iCFPCopied;
      m_FilesCopiedSeconds = iSeconds;
      return iCFPCopied + iOFPCopied;
    }

    //
    // State of target.
    //
    
    public FKTargets.TARGET_HEALTH Health;

    //
    // The business of recurring verification.
    //

    public int    SequenceNumber            = -1;
    /// <summary>
    /// Space-separated tokens parsed by BuildWeeklyHours and BuildMonthlyHours: a keyword, a day
    /// abbreviation, an hhmm start, a day abbreviation and an hhmm end, e.g. "weekly mon 0800 fri
    /// 1700". Empty means no schedule.
    /// </summary>
    public string RecurringVerification     = "";

    /// <summary>
    /// One flag per hour counted from midnight on the first of m_MonthValid's month; it is longer
    /// than any month so a window may spill past month end.
    /// </summary>
    private bool[] m_MonthlyRecurringVerificationValid = new bool[ 0 ];
    private DateTime m_MonthValid = DateTime.MinValue;
    /// <summary>
    /// Number of days after month end that BuildMonthlyHours found still marked; read for the
    /// opening days of the next month.
    /// </summary>
    private int m_MonthlyRecurringVerificationRollover;

    /// <summary>
    /// Indexed by GetHourOfWeek (Sunday 00:00 is 0); empty until BuildWeeklyHours runs.
    /// </summary>
    private bool[] m_WeeklyRecurringVerificationValid = new bool[ 0 ];

    /// <summary>
    /// Targets without FROM_FKEA verify every seven days; with FROM_FKEA and no schedule, never.
    /// </summary>
    public DateTime NextRecurringVerification( DateTime dFrom )
    {
      if ( IsOptionClear( FKTargets.TARGET_OPTIONS.FROM_FKEA ) )
      {
        return dFrom.AddDays( 7 );
      }
      if ( RecurringVerification.Length == 0 )
      {
        return DateTime.MaxValue;
      }
      // If dFrom is inside a window, this first skips to the end of it (at most one week of
      // steps), so the result is the start of the next window, not now.
      int iSteps = 0;
      while ( iSteps++ < HOURS_IN_WEEK && IsHourValidForRecurringVerification( dFrom ) )
      {
        dFrom = dFrom.AddHours( 1 );
      }
      // Advances hour by hour to the first valid hour. E.g. for "weekly mon 0800 fri 1700" from
      // Wednesday 10:30, the first loop stops at Friday 17:30 and this one stops at Monday 08:30.
      while ( ! IsHourValidForRecurringVerification( dFrom ) )
      {
        dFrom = dFrom.AddHours( 1 );
      }
      // Drops minutes and seconds, turning Monday 08:30 into Monday 08:00.
      dFrom = new DateTime( dFrom.Year, dFrom.Month, dFrom.Day, dFrom.Hour, 0, 0 );
      return dFrom;
    }

    /// <summary>
    /// Any string not starting with "weekly" is treated as a monthly schedule.
    /// </summary>
    public bool IsHourValidForRecurringVerification( DateTime dWhen )
    {
      if ( IsOptionClear( FKTargets.TARGET_OPTIONS.FROM_FKEA ) )
      {
        return true;
      }
      if ( RecurringVerification.StartsWith( "weekly" ) )
      {
        return IsHourValidForWeeklyRecurringVerification( dWhen );
      }
      return IsHourValidForMonthlyRecurringVerification( dWhen );
    }

    /// <summary>
    /// Index matches the DayOfWeek number, which GetHourOfWeek and BuildMonthlyHours rely on.
    /// </summary>
    public static string[] gaDaysOfWeek = new string[] { "sun", "mon", "tue", "wed","thu", "fri", "sat" };

    /// <summary>
    /// Built once: a table of full length counts as built, so later changes to
    /// RecurringVerification are not picked up by the weekly table.
    /// </summary>
    private void BuildWeeklyHours()
    {
      if ( IsOptionClear( FKTargets.TARGET_OPTIONS.FROM_FKEA ) )
      {
        return;
      }
      if ( m_WeeklyRecurringVerificationValid.Length == FKTarget.HOURS_IN_WEEK )
      {
        return;
      }
      string[] sa = RecurringVerification.Split( ' ' );
      int iFirstDay;
      int iLastDay;
      int iFirstHour;
      int iLastHour;
      // Hours are hhmm divided by 100, so minutes are dropped ("0830" gives 8); Int32.Parse throws
      // FormatException on non-numeric tokens.
      if ( ( sa.Length != 5 )
      ||   ( ( iFirstDay = Array.IndexOf( gaDaysOfWeek, sa[1] ) ) < 0 )
      ||   ( ( iFirstHour = Int32.Parse( sa[2] ) / 100 ) > 24 )
      ||   ( ( iLastDay = Array.IndexOf( gaDaysOfWeek, sa[3] ) ) < 0 )
      ||   ( ( iLastHour = Int32.Parse( sa[4] ) / 100 ) > 24 ) )
      {
        throw new Exception( "Invalid RecurringVerification string: " + RecurringVerification );
      }

      m_WeeklyRecurringVerificationValid = new bool[ FKTarget.HOURS_IN_WEEK ];
      // Converts day and hour to hour-of-week indices, e.g. mon 0800 gives 32 and fri 1700 gives
      // 137.
      iFirstHour += ( iFirstDay * 24 );
      iLastHour += ( iLastDay * 24 );
      // The start is inclusive and the end exclusive, so hours 32 to 136 are marked and Friday
      // 17:00 is not.
      if ( iFirstHour < iLastHour )
      {
        for ( int i = iFirstHour; i < iLastHour; i++ )
        {
          m_WeeklyRecurringVerificationValid[ i ] = true;
        }
      }
      else
      {
        // When the start is at or after the end, the window wraps past Saturday: "fri 2200 mon
        // 0600" marks hours 142 to 167 and 0 to 29, and equal ends mark the whole week.
        for ( int i = iFirstHour; i < HOURS_IN_WEEK; i++ )
        {
          m_WeeklyRecurringVerificationValid[ i ] = true;
        }
        for ( int i = 0; i < iLastHour; i++)
        {
          m_WeeklyRecurringVerificationValid[ i ] = true;
        }
      }
    }

    public const int HOURS_IN_WEEK = 24 * 7;
    /// <summary>
    /// Room for 38 days: a copied week may start as late as day 31 and still fit.
    /// </summary>
    public const int HOURS_IN_MONTH = 24 * 38;

    /// <summary>
    /// Cached per month: the table is rebuilt only when dWhen falls in a different month or year
    /// than m_MonthValid.
    /// </summary>
    private void BuildMonthlyHours( DateTime dWhen )
    {
      if ( IsOptionClear( FKTargets.TARGET_OPTIONS.FROM_FKEA ) )
      {
        return;
      }
      if ( ( dWhen.Month == m_MonthValid.Month )
      &&   ( dWhen.Year == m_MonthValid.Year )
      &&   ( m_MonthlyRecurringVerificationValid.Length == HOURS_IN_MONTH ) )
      {
        return;
      }

      // The month table is filled by copying from the weekly table, so that table must exist
      // first.
      BuildWeeklyHours();
      m_MonthlyRecurringVerificationValid = new bool[ HOURS_IN_MONTH ];
      string[] sa = RecurringVerification.Split( ' ' );

      // Which day of the week does the selected day fall on?
      int iFirstDayOfMonth = 1;                                                 // Day number of the month on which the first instance of DayOfWeek falls.
      // DayOfWeek names are lowercased and cut to three letters to match the day token in sa[1].
      int iDaysInMonth = DateTime.DaysInMonth( dWhen.Year, dWhen.Month );
      DateTime dMonth = DateTime.MinValue;                                      // Start with a bogus date.
      int     iHourInMonth = 0;                                                 // Start of the n-th week in a month
      int     iHourInWeek = -1;
      // Looks in the first seven days for the first date whose weekday matches sa[1]; the date has
      // no time, so the hour offset is whole days.
      for ( int i = 1; i <= 7; i++ )
      {
        dMonth = new DateTime( dWhen.Year, dWhen.Month, i );
        string sDayOfWeek = dMonth.DayOfWeek.ToString().ToLower().Substring( 0, 3 );
        if ( sDayOfWeek == sa[ 1 ] )
        {
          iFirstDayOfMonth = dMonth.Day;
          // E.g. a first Tuesday on day 3 gives hour 48 in the month and hour 48 in the week
          // (Tuesday 00:00).
          iHourInMonth = ( dMonth.Day - 1 ) * 24 + dMonth.Hour;
          iHourInWeek = Array.IndexOf( gaDaysOfWeek, sDayOfWeek ) * 24;
          break;
        }
      }
      // Reached when no day of the first week matched sa[1].
      if ( iHourInWeek < 0 )
      {
        throw new Exception( "Internal error 1 in BuildMonthlyHours " + dWhen.ToString() );
      }
      // Calculate last time slot for the n-th week.
      switch ( sa[ 0 ] )
      {
        case "first":
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          break;
        case "second":
          iHourInMonth += HOURS_IN_WEEK;
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          break;
        case "third":
          iHourInMonth += ( 2 * HOURS_IN_WEEK );
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          break;
        case "fourth":
          iHourInMonth += ( 3 * HOURS_IN_WEEK );
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          break;
        // A fifth occurrence exists when it still falls inside the month; e.g. in a 31-day month
        // with the first Friday on day 2, day 30 is the fifth Friday.
        case "last":
          // Is it the 4th or 5th occurrence?
          if ( iFirstDayOfMonth + 28 <= iDaysInMonth )
          {
            // 5th occurrence.
            iHourInMonth += ( 4 * HOURS_IN_WEEK );
          }
          else
          {
            // 4th occurrence.
            iHourInMonth += ( 3 * HOURS_IN_WEEK );
          }
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          break;
        // Marks two separate weeks, two weeks apart.
        case "first&third":
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          iHourInMonth += (2 * HOURS_IN_WEEK);
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          break;
        case "second&fourth":
          iHourInMonth += HOURS_IN_WEEK;
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          iHourInMonth += ( 2 * HOURS_IN_WEEK );
          CopyWeekToMonth( iHourInWeek, iHourInMonth );
          break;
        default:
          throw new Exception( "Internal error 2 in BuildMonthlyHours " + RecurringVerification );
      }

      // Count the excess hours.
      m_MonthlyRecurringVerificationRollover = 0;
      // Steps a day at a time from midnight after the last day, counting days whose 00:00 hour is
      // marked; a window covering days 29 to 35 in a 30-day month gives 5.
      for ( int i = iDaysInMonth * 24; m_MonthlyRecurringVerificationValid[ i ]; i += 24 )
      {
        m_MonthlyRecurringVerificationRollover++;
      }
      // Cache key for the check at the top; only year and month are compared.
      m_MonthValid = new DateTime( dWhen.Year, dWhen.Month, 1 );
    }

    /// <summary>
    /// Copies 168 hours of the weekly table, starting at iWeekIndex, into the month table at
    /// iMonthIndex.
    /// </summary>
    private void CopyWeekToMonth( int iWeekIndex, int iMonthIndex )
    {
      for ( int i = 0; i < HOURS_IN_WEEK; i++ )
      {
        // Find the next future time slot (rollover to next month if necessary).
        int iHourInMonth = iMonthIndex + i;
        
        // Find the matching week.
        int iHourInWeek = ( iWeekIndex + i ) % HOURS_IN_WEEK;
        // The modulo wraps into the next week, e.g. starting Wednesday (72), step 100 reads hour
        // 4, Sunday 04:00.
        m_MonthlyRecurringVerificationValid[ iHourInMonth ] =
        m_WeeklyRecurringVerificationValid[ iHourInWeek ];
      }
    }

    /// <summary>
    /// Windows belong to the month they start in, so early days of a month may still be covered by
    /// the previous month's window.
    /// </summary>
    public bool IsHourValidForMonthlyRecurringVerification( DateTime dWhen )
    {
      if ( IsOptionClear( FKTargets.TARGET_OPTIONS.FROM_FKEA ) )
      {
        return true;
      }
      if ( RecurringVerification.Length == 0 )
      {
        return false;
      }
      // If is a bit hard to determine the length of the next month until it rolls over!
      if ( dWhen.Day <= 7 )
      {
        // Check if it is still valid last earlier period.
        DateTime dEarlierDate = dWhen.AddMonths( -1 );
        // Building the previous month replaces the cached table, so the call further down rebuilds
        // the current one.
        dEarlierDate = new DateTime( dEarlierDate.Year, dEarlierDate.Month, 1 );
        BuildMonthlyHours( dEarlierDate );
        // Only days up to the rollover count use the earlier table; a rollover of 2 covers the 1st
        // and 2nd.
        if ( dWhen.Day <= m_MonthlyRecurringVerificationRollover )
        {
          // Index counts from the previous month's start; e.g. the 2nd at 05:00 after a 30-day
          // month gives 31 days, hence 31*24+5 = 749.
          TimeSpan ti = dWhen - dEarlierDate;
          int iHours = ti.Days * 24 + dWhen.Hour;
          return m_MonthlyRecurringVerificationValid[ iHours ];
        }
      }
      BuildMonthlyHours( dWhen );
      // E.g. the 10th at 14:00 is index 9*24+14 = 230.
      int iHours1 = ( dWhen.Day - 1 ) * 24 + dWhen.Hour;
      return m_MonthlyRecurringVerificationValid[ iHours1 ];
    }

    public bool IsHourValidForWeeklyRecurringVerification( DateTime dWhen )
    {
      if ( IsOptionClear( FKTargets.TARGET_OPTIONS.FROM_FKEA ) )
      {
        return true;
      }
      if ( RecurringVerification.Length == 0 )
      {
        return false;
      }
      // Builds the table on first use, then looks up the hour of week.
      BuildWeeklyHours();
      return m_WeeklyRecurringVerificationValid[ GetHourOfWeek( dWhen ) ];
    }
    
    /// <summary>
    /// Keeps a removable-drive target pointing at its volume by serial number when the drive letter
    /// changes, and marks it removed while absent.
    /// </summary>
    public void FixVolume()
    {
      if ( VolumeSerialNumber.Length == 0 )
      {
        // Not added by removable drive monitoring.
        return;
      }
      // Don't mess with disabled targets.
      if ( ! IsEnabled )
      {
        return;
      }
      // Skip UNC volumes.
      if ( ( Uri.LocalPath.Length < 2 ) || ( Uri.LocalPath[ 1 ] != ':' ) )
      {
        // Only paths with a drive letter (e.g. "E:\...") are handled; UNC and shorter paths are
        // left alone.
        return;
      }
      // Serial number will be blank if volume is no longer present.
      string sNewDrive = FKTargets.FindVolumeBySerialNumber( VolumeSerialNumber );
      // An empty result means the volume was not found.
      if ( sNewDrive.Length == 0 )
      {
        OptionSet( FKTargets.TARGET_OPTIONS.VOLUME_REMOVED );
        return;
      }
      OptionClear( FKTargets.TARGET_OPTIONS.VOLUME_REMOVED );

      // Drive hasn't changed?
      if ( ( sNewDrive.Length < 2 ) || ( sNewDrive[ 1 ] != ':' ) || ( Char.ToUpper( sNewDrive[ 0 ] ) == Char.ToUpper( Uri.LocalPath[ 0 ] ) ) )
      {
        return;
      }
      // Replaces only the letter and keeps the rest of the path, e.g. E:\Backup found on F:
      // becomes F:\Backup.
      Uri = new Uri( sNewDrive[ 0 ] + Uri.LocalPath.Substring( 1 ) );
      UriString = Uri.LocalPath;
    }

    /// <summary>
    /// Sunday is 0, so Tuesday 15:00 gives 2*24+15 = 63; the range is 0 to 167.
    /// </summary>
    public static int GetHourOfWeek( DateTime dWhen )
    {
      return ( ( (int) dWhen.DayOfWeek ) * 24 ) + dWhen.Hour;
    }

    public FKTarget()
    {
    }

    /// <summary>
    /// Disconnects a share this object connected if Dispose was never called.
    /// </summary>
    ~FKTarget()
    {
      Dispose();
    }

    public string HostName = "";    // NetBIOS name or IP address.
    public string ShareName = "";   // HostName/Volume.

    public DateTime LastGoodTime = DateTime.MinValue;
    public DateTime LastFailedTime = DateTime.MinValue;

    /// <summary>
    /// With several bits passed, this is true only when none of them is set, and IsOptionSet is
    /// true when any is set.
    /// </summary>
    public bool IsOptionClear( FKTargets.TARGET_OPTIONS iOption )
    {
      return ( Options & iOption ) == 0;
    }

    public bool IsOptionSet( FKTargets.TARGET_OPTIONS iOption )
    {
      return ( Options & iOption ) != 0;
    }

    /// <summary>
    /// Clears only the given bits; all other options keep their values.
    /// </summary>
    public void OptionClear( FKTargets.TARGET_OPTIONS iOption )
    {
      Options &= ~iOption;
    }

    public void OptionSet( FKTargets.TARGET_OPTIONS iOption )
    {
      Options |= iOption;
    }

    public bool IsRemoteShare;
    /// <summary>
    /// Set before the check runs, so a check that throws is not repeated and later calls return the
    /// stored IsRemoteShare.
    /// </summary>
    public bool bCheckedRemote = false;

    /// <summary>
    /// The local path of a location's URI; a share keeps its host (Mono's LocalPath of \\host\share
    /// is /share).
    /// </summary>
    public static string LocalPath( Uri xUri )
    {
      // E.g. \\srv\data with LocalPath "/data" becomes \\srv\data, with forward slashes turned
      // into backslashes.
      if ( xUri.IsUnc && !xUri.LocalPath.StartsWith( @"\\" ) )
      {
        return @"\\" + xUri.Host + xUri.LocalPath.Replace( '/', '\\' );
      }
      return xUri.LocalPath;
    }

    public bool IsRemote()
    {
      if ( ! bCheckedRemote )
      {
        bCheckedRemote = true;
        string sMsg;
        if ( ! FKIoControl.IsRemote( LocalPath( Uri ), out IsRemoteShare, out HostName, out ShareName, out sMsg ) )
        {
          throw new Exception( "Failed to determine if " + UriString + " is a remote share: " + sMsg );
        }
        else if ( IsRemoteShare )
        {
          // Joins the host and share returned by the check into the WNet remote name; local
          // targets get an empty ShareName.
          ShareName = HostName + ShareName;
        }
        else
        {
          ShareName = "";
        }
      }
      return IsRemoteShare;
    }

    public bool bShareConnected;
    public bool bShareWasConnected;

    public void ConnectUNC()
    {
      ConnectUNC( IntPtr.Zero, false );
    }

    public void ConnectUNC( IntPtr hwndOwner, bool bPrompt )
    {
      // Local targets need no connection, and a second call after success does nothing.
      if ( ! IsRemote() || bShareConnected )
      {
        return;
      }

      FKTargets.NETRESOURCE RemRes = new FKTargets.NETRESOURCE();
      // An existing connection to the host is reused and marked as not ours, so DisconnectUNC will
      // leave it open.
      if ( FKTargets.WNETOE( ref RemRes, HostName ) )
      {
        // Share is already connected by user who is running service.
        bShareWasConnected = true;
        bShareConnected = true;
        return;
      }
      bShareWasConnected = false;

      uint status = 0;
      // Interactive mode passes no user or password and lets the system prompt, owned by
      // hwndOwner; otherwise the stored credentials are used.
      if ( bPrompt )
      {
        FKTargets.NETRESOURCE remRes = new FKTargets.NETRESOURCE();
        remRes.dwType = 1;                  // RESOURCETYPE_DISK
        remRes.lpRemoteName = ShareName;
        status = FKTargets.WNetAddConnection3( hwndOwner, ref remRes, null, null, FKTargets.CONNECT_FLAGS.CONNECT_INTERACTIVE );
      }
      else
      {
        // Use encrypted credentials.
        string sPassword = DecryptPassword();
        FKTargets.NETRESOURCE remRes = new FKTargets.NETRESOURCE();
        remRes.dwType = 1;                  // RESOURCETYPE_DISK
        remRes.lpRemoteName = ShareName;
        status = FKTargets.WNetAddConnection2( ref remRes, sPassword, UserName, 0 );
      }

      // A credential conflict means a session to the server already exists with other credentials,
      // so it is treated like success.
      if ( status != 0 && FKTargets.ERROR_SESSION_CREDENTIAL_CONFLICT != status )
      {
        // SocketException with a Win32 status supplies the system's message text for that code as
        // the inner exception.
        SocketException se = new SocketException( (int)status );
        if ( FKTargets.ERROR_EXTENDED_ERROR == status )
        {
          // Buffers of 256 spaces whose lengths are passed as capacities; the text before the
          // first NUL is used.
          string sError = new String( ' ', 256 );
          string sProvider = new String( ' ', 256 );
          int extendedError = 0;
          if ( FKTargets.WNetGetLastErrorW( ref extendedError, ref sError, sError.Length, ref sProvider, sProvider.Length ) == FKTargets.NOERROR )
          {
            int iError = sError.IndexOf( '\0' );
            int iProvider = sProvider.IndexOf( '\0' );
            // If either string has no NUL or begins with one, the generic extended-error message
            // below is thrown.
            if ( iError > 0 && iProvider > 0 )
            {
              throw new Exception( "Failed to connect to " + ShareName + " (extended error " + extendedError + ") - " + sError.Substring( 0, iError ) 
                + " from " + sProvider.Substring( 0, iProvider ), se );
            }
          }
          throw new Exception( "Failed to connect to " + ShareName + " (extended error)", se );
        }
        else
        {
          throw new Exception( "Failed to connect to " + ShareName, se );
        }
      }
      // Only reached on success or a credential conflict; DisconnectUNC uses this with
      // bShareWasConnected.
      bShareConnected = true;
    }

    public void ConnectUNC( out string sUser, out string sShare )
    {
      // Both stay empty unless the share was already connected before this object connected it.
      sUser = "";
      sShare = "";
      ConnectUNC();
      if ( ! bShareWasConnected )
      {
        return;
      }

      // Extract remote name and user name.
      sUser = FKTargets.WNETFindUserForShare( ShareName );
      if ( sUser.Length > 0 )
      {
        return;
      }

      FKTargets.NETRESOURCE Res = new FKTargets.NETRESOURCE();
      // When the host is mapped locally, sShare gets that mapping's remote name and sUser its
      // user.
      bool bHostMappedToLocal = FKTargets.WNETFindLocalConnection( null, HostName, ref Res );
      if ( bHostMappedToLocal && Res.lpRemoteName != null && Res.lpRemoteName.Length > 0 )
      {
        sShare = Res.lpRemoteName;
        sUser = FKTargets.WNETFindUserForShare( sShare );
      }
    }

    public unsafe string DecryptPassword()
    {
      string sPassword = "";
      // A null or empty EncPassword yields an empty password rather than an error.
      if ( ! EncPassword.IsNull && EncPassword.Length > 0 )
      {
        // Pins the byte array so its address stays fixed while it is read as a string.
        fixed ( byte* pEncPassword = EncPassword.Value )
        {
          IntPtr pValue = new IntPtr( pEncPassword );
          string sProp = System.Runtime.InteropServices.Marshal.PtrToStringUni( pValue );
          // Pre-fills a buffer as long as the encrypted text for DecryptString to write the clear
          // text into.
          sPassword = "".PadRight( sProp.Length, '0' );
          string sError = EvviRix.FKTargets.DecryptString( sProp, ref sPassword );
          // Any non-empty error text from DecryptString is raised with the target name.
          if ( sError != null && sError.Length > 0 )
          {
            throw new Exception( "Failed to decrypt password for target " + Name + ": " + sError );
          }
        }
      }
      return sPassword;
    }

    public void DisconnectUNC()
    {
      // Only connections ConnectUNC made itself are cancelled; a share that was already connected
      // is never touched.
      if ( bShareConnected && ( ! bShareWasConnected ) )
      {
        // Don't disconnect a share we didn't connect in the first place.
        // 2250 = ERROR_NOT_CONNECTED
        // 2402 = ERROR_ACTIVE_CONNECTIONS
        // 2404 = ERROR_DEVICE_IN_USE
        // 2401 = ERROR_OPEN_FILES
        uint status = FKTargets.WNetCancelConnection2( ShareName, 0, false );
        // Other failures are logged as warnings instead of thrown, so Dispose and the finalizer do
        // not fail on them.
        if ( status != 0 && 2250 != status && 2402 != status && 2404 != status && 2401 != status )
        {
          string sStatus = "WNetCancelConnection2 failed for " + UriString + " - " + FKIoControl.WinErrorMessage( status );
          FKLogging.FKLog( sStatus, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous );
        }
      }
      // Cleared in every case, so a later ConnectUNC tries again and a second Dispose does
      // nothing.
      bShareConnected = false;
    }

    /// <summary>
    /// Built once when the class is initialized, from Strings.Disabled.
    /// </summary>
    public static string DISABLED_STRING = " (" + Strings.Disabled + ")";

    /// <summary>
    /// Shows the name, with the disabled suffix when the DISABLED bit is set.
    /// </summary>
    public override string ToString()
    {
      string sTarget = Name;
      if ( IsOptionSet( FKTargets.TARGET_OPTIONS.DISABLED ) )
      {
        sTarget += DISABLED_STRING;
      }
      return sTarget;
    }

    ///////////////////////////////////////////////////////////////////////////
    // Dispose of all resources.

    public void Dispose()
    {
      // Suppressing finalization after the disconnect keeps the finalizer from disconnecting a
      // second time.
      DisconnectUNC();
      GC.SuppressFinalize( this );
    } 

  }
} // namespace EvviRix
