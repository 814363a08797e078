/*
 * Manages an agent that takes its settings from a central policy server through the FKCentral web
 * service client. InitFKEA reads the server address and stored timestamps from the registry into
 * shared static fields, which most other calls rely on; it rereads them at most once a minute
 * unless forced. GetPoliciesFromFKEA fetches the policy XML, ProcessPolicyElement and
 * BuildPatternFromXML turn it into an FKEA_Policy object, and the result is written in stages to
 * registry subkeys, the SQLite targets and cleanup tables and the monitor startup shortcut, after
 * which the driver is told to reload. In the other direction, client health and Data Vault
 * statistics go up as XML, and the configuration in each reply can trigger a policy refresh or an
 * agent installer run. Processes not running as SYSTEM pass license, policy and install work to
 * the service over a named pipe, and cleanup runs are kept as Task Scheduler tasks.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Net;

using System.ComponentModel;
using System.IO;
using System.Xml;

using System.Collections;
using System.Collections.Generic;

using System.Management;		// WMI interface

using System.Security.Principal;
using System.Security.AccessControl;

using Microsoft.Win32;

using TaskScheduler;			// for scheduling cleanup

using System.Data.SQLite;		// SQLite access

namespace EvviRix
{
	public class FKEnterprise
	{

		/// <summary>
		/// These names are the keys by which the cleanup schedule methods find their Task Scheduler
		/// tasks. Each Set method deletes the task of the same name before creating it, so renaming
		/// one of these strings leaves any task created under the old name in place.
		/// </summary>
		public static string LOCAL_CLEANUP_TASK = Branding.ShortProductName + " Local Disk Cleanup";
		public static string OLD_LOCALHOST_CLEANUP_TASK = "FileKeeper Enterprise Local Cleanup";
		public static string OLD_SERVER_CLEANUP_TASK = Branding.ShortProductName + " Server Backup Location Cleanup";
		public static string LOCALHOST_CLEANUP_TASK = Branding.ShortProductName + " Local Cleanup";
		public static string REMOTE_CLEANUP_TASK = Branding.ShortProductName + " Data Vault Cleanup";
		public static string SERVER_CLEANUP_TASK = Branding.ShortProductName + " Server Data Vault Cleanup";

		/// <summary>
		/// Filled from the ProductVersion registry value by InitFKEA. It stays empty until InitFKEA
		/// has run, and while it is empty CheckForAgentUpdate returns at once without comparing
		/// versions.
		/// </summary>
		public static string gsClientVersion = "";
		public static string gsFileKeeperName = Branding.ShortProductName;
		/// <summary>
		/// Set to true by UpdatePoliciesFromFKEA when its server call throws. Nothing in this file
		/// sets it back to false, so from then on that method returns false on every call for the
		/// life of the process.
		/// </summary>
		public static bool	 gbDisableRetries = false;
		public static string gsPolicyServerVersion = "";

		/// <summary>
		/// The trimmed FKEA registry value. An empty value means the machine is not managed:
		/// InitFKEA then returns false and never builds gsFKCentralUrl from it.
		/// </summary>
		public static string gsFKEA = "";
		/// <summary>
		/// Cached result of GetDomainAndComputer; an empty string means it has not been computed
		/// yet.
		/// </summary>
		public static string gsBLPathSuffix = "";
		/// <summary>
		/// Full web service address built by InitFKEA from gsFKEA. Every FKCentral client in this
		/// file takes its Url from here, so it must be set by a successful InitFKEA before any of
		/// them is used.
		/// </summary>
		public static string gsFKCentralUrl = "";
		/// <summary>
		/// Change time of the last policy set that was applied, reloaded by InitFKEA from the
		/// PolicyTimestampUtc registry value. New policies are fetched only when the server reports
		/// a later time, and MinValue, meaning nothing applied yet, also skips the uptime wait in
		/// UpdatePoliciesFromFKEA.
		/// </summary>
		public static System.DateTime gdatePolicyTimestampUtc;
		public static System.DateTime gdatePolicyTimestampServerTime;
		/// <summary>
		/// Time of the last real registry read in InitFKEA. InitFKEA returns the cached result
		/// while this is under 60 seconds old, and setting it to MinValue forces the next call to
		/// read again.
		/// </summary>
		public static System.DateTime gdLastFKEACheck = System.DateTime.MinValue;
		public static System.DateTime gdateWhenDisabled;
		public static System.DateTime gdateLastUpdate;
		/// <summary>
		/// Earliest time at which another agent update may be tried. CheckForAgentUpdate moves it
		/// two minutes ahead before starting, InstallAgent moves it by the server's throttle
		/// seconds (also stored in the registry) or five minutes after a failed URL test, and
		/// InitFKEA reloads it from the registry.
		/// </summary>
		public static System.DateTime gdateRequestAgentUpdate;
		/// <summary>
		/// Result of the last InitFKEA read. InitFKEA resets it to false before reading, so any
		/// failure during the read leaves it false.
		/// </summary>
		public static bool   gbEnterpriseEnabled = false;
		/// <summary>
		/// True only when the DisableUpdates registry value is exactly the string "1". While it is
		/// set, InstallAgent and InstallAgentFromService report success without installing
		/// anything.
		/// </summary>
		public static bool   gbDisableUpdates = false;
		/// <summary>
		/// Path caches, each filled on first use by FindCleanupProgram, GetAgentHelp and
		/// GetInstallDir, with an empty string meaning not yet computed.
		/// </summary>
		private static string gsCleanupProgram = "";
		private static string gsAgentHelpPath = "";
		private static string gsInstallDir = "";

		// Structures coming in to the FKEA Client from the Enterprise Policy Server

		public class FKEA_Configuration
		{
			/// <summary>
			/// Element name matched by ProcessPolicyElement. The same class is also filled from the
			/// configuration element that the server returns to LogBackupLocationStatus and
			/// LogClientHealth.
			/// </summary>
			public	const string NAME = "configuration";

			public	string		PolicyVersion = "";
			public	bool		AllowAgentRollback = false;
			public	bool		ExcludeRemote = false;
			public	bool		ExcludeRemovable = false;
			public	string		PolicyServerVersion = "";
			/// <summary>
			/// The MinValue defaults stand for a time that was never received.
			/// ReadFKEA_Configuration requires the server time, and when no UTC attribute is
			/// present it derives the UTC value from the server time.
			/// </summary>
			public  System.DateTime LastPolicyChangeUtc = DateTime.SpecifyKind(System.DateTime.MinValue, System.DateTimeKind.Utc);
			public  System.DateTime LastPolicyChangeServerTime = DateTime.SpecifyKind(System.DateTime.MinValue, System.DateTimeKind.Local);
			public	string		AgentVersion = "";
			/// <summary>
			/// Defaults to true, so a configuration without an updateenabled attribute still leads
			/// to an agent update check.
			/// </summary>
			public	bool		UpdateEnabled = true;
			public	string      Secret = "";
			/// <summary>
			/// Zero means the attribute was absent. GetPoliciesFromFKEA writes these to the
			/// registry only when they are positive, so a zero leaves any earlier registry value
			/// unchanged.
			/// </summary>
			public  int			BusyThresholdCount = 0;
			public  int			BusyThresholdMsec = 0;
			public  int			BusyWaitSeconds = 0;
			/// <summary>
			/// The four sequence numbers default to -1. The registry comparison in
			/// CheckFilesSequence runs only when all four are greater than zero.
			/// </summary>
			public	int			CFPMoreFilesSequence = -1;
			public	int			CFPLessFilesSequence = -1;
			public	int			SFPMoreFilesSequence = -1;
			public	int			SFPLessFilesSequence = -1;
		}


		/// <summary>
		/// Policy for recovering files that came from other computers. It is stored in the registry
		/// as the lowercase member name and read back by PolicyAllowsRecoverFromOtherComputers,
		/// which treats undefined the same as all.
		/// </summary>
		public enum FKEA_RecoverFromOther : int
				{
					undefined = 0,
					none = 1,
					all = 2,
					anyadmin = 3,
					domainadmin = 4,
				};


		/// <summary>
		/// Holds a FKEA_ControlPolicy level for each user interface area, keyed by the lowercase
		/// area names below. The recoverfromother setting is kept apart in RecoverFromOther and is
		/// not part of the hashtable.
		/// </summary>
		public class FKEA_UserControlPolicy
		{
			public	const string NAME = "usercontrolpolicy";

    		public	const string BACKUPLOCATIONPOLICY = "backuplocationpolicy";
    		public	const string FILEPROTECTIONPOLICY = "fileprotectionpolicy";
			public	const string FILETYPEASSOCIATION = "filetypeassociation";
    		public	const string EXCLUSIONPOLICY = "exclusionpolicy";
    		public	const string CLEANUPPOLICY = "cleanuppolicy";
    		public	const string COPYTOBACKUPLOCATION = "copytobackuplocation";
			public	const string RECOVERFROMCOMPUTER = "recoverfromcomputer";
			public  const string RECOVERFROMOTHER = "recoverfromother";
    		public	const string HEALTH = "health";
			public	const string RECOVERY = "recovery";
			public	const string LICENSING = "licensing";
			public	const string MONITOR = "monitor";
			public	const string OFPPOLICY = "openfilepolicy";

			public	Hashtable HashControlPolicy = new Hashtable();
			/// <summary>
			/// Defaults to all, so a policy without a recoverfromother attribute permits recovery
			/// from other computers.
			/// </summary>
			public  FKEnterprise.FKEA_RecoverFromOther RecoverFromOther = 
                   FKEnterprise.FKEA_RecoverFromOther.all;

			/// <summary>
			/// Every name in CONTROL_POLICIES starts at add, so any area the policy XML leaves out
			/// allows changes. Hashtable.Add throws on a duplicate key, so the list must not name
			/// an area twice.
			/// </summary>
			public FKEA_UserControlPolicy()
			{
				HashControlPolicy.Clear();

				foreach(string policy in CONTROL_POLICIES)
				{
					HashControlPolicy.Add(policy, FKEnterprise.FKEA_ControlPolicy.add);
				}
			}

			/// <summary>
			/// The usercontrolpolicy attributes that ProcessPolicyElement accepts. An attribute
			/// whose name is neither listed here nor recoverfromother is skipped without an error.
			/// </summary>
			public static string[] CONTROL_POLICIES =
			{
				BACKUPLOCATIONPOLICY,
				FILEPROTECTIONPOLICY,
				COPYTOBACKUPLOCATION,
				FILETYPEASSOCIATION,
				RECOVERFROMCOMPUTER,
				EXCLUSIONPOLICY,
				CLEANUPPOLICY,
				OFPPOLICY,
				LICENSING,
				RECOVERY,
				MONITOR,
        		HEALTH,           
			};

		};

		/// <summary>
		/// Access levels, from most to least permissive as the checks use them:
		/// PolicyAllowsFullChanges accepts only full, PolicyAllowsChanges accepts add or full, and
		/// PolicyAllowsViewing accepts view, add or full, so hide passes none of them. The registry
		/// stores the member name, such as "view".
		/// </summary>
		public enum FKEA_ControlPolicy : int
				{
					add = 1,
					view = 2,
					hide = 3,
					full = 4
				};

		/// <summary>
		/// One fileprotectionpolicy element. VerType and ResType hold the words Keep, None, All or
		/// Days, and GetPoliciesFromFKEA writes the four settings and Enabled to a registry value
		/// named after the policy.
		/// </summary>
		public class FKEA_FileProtectionPolicy
		{
			public	const string NAME = "fileprotectionpolicy";

			public	string		Name = "";
			public	bool		Enabled = true;

			public	string		VerType = "";
			public	Int32		VerValue = 0;

			public	string		ResType = "";
			public	Int32		ResValue = 0;
		}

		/// <summary>
		/// Parsed by name from the users attribute. GetPoliciesFromFKEA then checks it against the
		/// number of user groups supplied for the same Data Vault.
		/// </summary>
		public enum FKEA_BackupLocationUsers : int
		{
			all = 1,
			defaults = 2,
			groups = 3
		};

		/// <summary>
		/// One Data Vault from the policy, later written as a row of the Targets table and matched
		/// to existing rows by Name.
		/// </summary>
		public class FKEA_BackupLocationPolicy
		{
			public	const string NAME = "backuplocationpolicy";

			public	string		Name = "";
			public	string		CleanupMachine = "";
			/// <summary>
			/// Null means the attribute was absent; the database write turns null into an empty
			/// string.
			/// </summary>
			public  string		RecurringVerification = null;
			public	FKEA_BackupLocationUsers Users = FKEA_BackupLocationUsers.all;
			public  bool        InitialCopyEnabled = false;
			public	bool		Disabled = false;
			/// <summary>
			/// Both lists hold plain objects, FKEA_UserGroup and FKEA_Network respectively, and are
			/// cast back to those types when written to the database.
			/// </summary>
			public	ArrayList	UserGroups = new ArrayList();
			public	bool		ReducedSecurity = false;
			public	bool		CopyVersions = false;
			public	bool		CopyCurrent = false;
			public  bool		CompressCurrentFile = false;
			public  bool		CompressOFP = false;
			public	ArrayList	Networks = new ArrayList();
			public	string      Destination = "";
			public	string		Username = "";
			public	string		EncPassword = "";
			public	Int64       Quota = 0;
			/// <summary>
			/// -1 means no sequence was given. A value above -1 that differs from the stored
			/// target's sequence forces a full initial copy.
			/// </summary>
			public	Int32		SequenceNumber = -1;

		}

		/// <summary>
		/// One address and netmask pair taken from the networks attribute of a Data Vault.
		/// </summary>
		public class FKEA_Network
		{
			public	const string NAME = "networks";

			public	string		IPAddress = "";
			public	string		Netmask = "";
		}

		public class FKEA_UserGroup
		{
			public	const string NAME = "usergroup";

			public	string		Name = "";
			public  string		ID = "";
		}

		/// <summary>
		/// One open file group, either parsed from the policy XML or built from the registry by
		/// FKSync.BuildOFPPolicies.
		/// </summary>
		public class FKEA_OpenFilePolicy : ICloneable
		{
			public	const string NAME = "openfilepolicy";
			public	const string OFP_FILESPEC_NAME = "openfilefilespec";
			public	const string OFP_EXCLUSION_NAME = "openfileexclusion";

        	public	bool		Enabled = true;

			private	string		m_PolicyName = "";
			private	string		m_DisplayName = "";

			public	string		PolicyName {
				get { return m_PolicyName; }
				// Setting the name clears the cached display name, so the next DisplayName read
				// looks it up again.
				set { m_PolicyName = value; m_DisplayName = ""; }
			}
			public	string		DisplayName {
				 get {
					// Looks up a resource string under the name with its spaces removed, so
					// "Office Docs" is looked up as "OfficeDocs". When no resource exists the
					// policy name itself is shown. The result is cached until PolicyName changes.
					if (m_DisplayName.Length == 0)
                    {
						// Normalize the policy name (strip off spaces) 
						// and use it to get the resource string
						string sResourceName = PolicyName.Replace(" ","");
						m_DisplayName = Branding.rmStrings.GetString(sResourceName);

						// If the resource string couldn't be found, use the policy name
						if (m_DisplayName == null)
							m_DisplayName = PolicyName;
                    }

					return this.m_DisplayName;
				 }
			}

			public	bool		Permanent { 
				// True only for groups whose Source is Policy; ProcessPolicyElement sets that
				// source on every group it parses from the XML.
				get{ return Source == FKSOURCE.Policy; }
			}

			public	bool		ScheduledBackup = true;
			public	bool		IsCFP = false;
			public	FKSOURCE	Source = FKSOURCE.Unknown;
			public	Int32		SequenceNumber = -1;
			public	Int32		PreviousSequenceNumber = -1;
			/// <summary>
			/// MaxValue until GetPoliciesFromFKEA sets it, either to now or to the time carried
			/// over from a registry group with the same name and sequence.
			/// </summary>
			public	DateTime	LastChange = DateTime.MaxValue;
			public	Int32		QuiescentSeconds = 0;
			/// <summary>
			/// Retention settings in FilePolicy string form. ProcessPolicyElement overwrites all
			/// four types and values, and the properties below only forward to this object.
			/// </summary>
			public	FilePolicy  Policy = new FilePolicy("",FKSOURCE.Unknown,"Days,30,Days,15");

			public	string		VerType { get { return Policy.VerType.ToString(); } }
			public	Int32		VerValue{ get { return Policy.VerValue; } }
			public	string		ResType { get { return Policy.ResType.ToString(); } }
			public	Int32		ResValue{ get {	return Policy.ResValue; } }

			public	List<FKPattern> FileSpecs = new List<FKPattern>();
			public	List<FKPattern> Exclusions = new List<FKPattern>();

			/// <summary>
			/// MemberwiseClone copies every field, then Policy is replaced by its own clone and
			/// both pattern lists by new lists. The new lists hold the same FKPattern objects, so
			/// adding or removing patterns in the copy leaves the original alone, but changing a
			/// pattern object shows in both.
			/// </summary>
			public object Clone()
			{
				FKEnterprise.FKEA_OpenFilePolicy ofp =
					(FKEnterprise.FKEA_OpenFilePolicy)this.MemberwiseClone();

				ofp.Policy = (FilePolicy)Policy.Clone();

				FKPattern[] filespecs = new FKPattern[FileSpecs.Count];
				FileSpecs.CopyTo(filespecs);
				ofp.FileSpecs = new List<FKPattern>(filespecs);

				FKPattern[] exclusions = new FKPattern[Exclusions.Count];
				Exclusions.CopyTo(exclusions);
				ofp.Exclusions = new List<FKPattern>(exclusions);

				return ofp;
			}

		}

		/// <summary>
		/// LocalIntervalMinutes is in minutes, while the XML gives hours that the parser multiplies
		/// by 60. RemoteDays is free text that is later searched for day abbreviations, and
		/// RemoteTime defaults to 03:00.
		/// </summary>
		public class FKEA_CleanupPolicy
		{	
			public const string NAME = "cleanuppolicy";

			public	Int32		LocalIntervalMinutes = 60;
			public	string		RemoteDays = "";
			public	TimeSpan	RemoteTime = new TimeSpan(3,0,0);
		}


		public class FKEA_ExclusionPolicy
		{
			public const string NAME = "exclusionpolicy";

			public  FKPattern	Pattern = new FKPattern();
		}


		/// <summary>
		/// Install directions from an agent element, filled by InstallAgent and
		/// InstallAgentForProOrLite.
		/// </summary>
		public class FKEA_Agent
		{
			public	const string NAME = "agent";

			public	string		Version = "";
			public	string		URL = "";
			public  bool		AllowRollback = false;
			public	string		InstallProgram = "";
			public	string		InstallOptions = "";
			public	bool		IsFullUrl = false;

		}

		/// <summary>
		/// Root object built fresh by each GetPoliciesFromFKEA call. FileTypes maps a file
		/// extension to the FKEA_FileProtectionPolicy that names it, so when two policies list the
		/// same extension the later one in the XML wins.
		/// </summary>
		public class FKEA_Policy
		{
			public const string NAME = "policies";

			public	FKEA_Configuration	Configuration = new FKEA_Configuration();

			public	List<FKEA_FileProtectionPolicy> FileProtectionPolicies = new List<FKEA_FileProtectionPolicy>();
			public	Hashtable			FileTypes = new Hashtable();
			/// <summary>
			/// Token table that BuildPatternFromXML uses to expand token specs into one pattern per
			/// token value.
			/// </summary>
			public	FKTokens			xTokens = new FKTokens();

			public	List<FKEA_BackupLocationPolicy> BackupLocationPolicies = new List<FKEA_BackupLocationPolicy>();

			public	List<FKPattern>		GlobalExclusions = new List<FKPattern>();

			public	List<FKEA_OpenFilePolicy> OpenFilePolicies = new List<FKEA_OpenFilePolicy>();

			public	FKEA_CleanupPolicy	CleanupPolicy = new FKEA_CleanupPolicy();

			public FKEA_UserControlPolicy UserControlPolicy = new FKEA_UserControlPolicy();
		}


		// Structures going up to the Policy Server from the FKEA Client

		public class ClientHealth
		{
			/// <summary>
			/// Sent as the clientrepository element of the health report.
			/// </summary>
			public FKEnterprise.BackupLocation	VersionStore = new FKEnterprise.BackupLocation();

			/// <summary>
			/// SendHealthToFKEA skips every entry whose counts, bytes and errors are all zero.
			/// </summary>
			public List<BackupLocationActivity> BackupActivity = new List<BackupLocationActivity>();
		}


		public class BackupLocation
		{
			public	string				Name = "";
			public	string				Path = "";
			public	RepositoryStats		xStats;
		}

		/// <summary>
		/// Activity counters for one Data Vault over the period from PeriodStart to PeriodEnd. The
		/// error fields are sent only when LastErrorCode is not zero.
		/// </summary>
		public class BackupLocationActivity
		{
			public	int			TargetID;
			public	string		Name = "";
			public	bool		IsUserDefined = true;
			public	DateTime	PeriodStart = new DateTime(2000,1,1);
			public	DateTime	PeriodEnd = DateTime.MaxValue;
			public	int			CFPFilesQueued;		// Files Backed Up
			public	int			OFPFilesQueued;		// Files Backed Up
			public	int			CFPBaselinesCopied; // New unreferenced files
			public	long		CFPBaselineBytes;	// New unreferenced file bytes
			public	int			CFPVersionsCopied;	// New versions
			public	long		CFPVersionBytes;	// New version bytes
			public	int			OFPBaselinesCopied; // New unreferenced files
			public	long		OFPBaselineBytes;	// New unreferenced file bytes
			public	int			OFPVersionsCopied;	// New versions
			public	long		OFPVersionBytes;	// New version bytes
			public	int			ErrorCount;
			public	int			LastErrorCode;
			public	DateTime	LastErrorTime = DateTime.MinValue;
			public	string		LastErrorMessage = "";
		}

		/// <summary>
		/// Codes returned by InstallAgentForProOrLite to tell the caller at which stage the update
		/// check ended.
		/// </summary>
		public enum AgentUpdateCodes : int
				{
					Undefined,
					DetectedUpdate,
					InitiatedUpdate,
					Failure,
					UpToDate,
					URLTestFailed,
					UserCancelled,
					Throttled,
					UnsupportedOS,
				};

        /// <summary>
        /// Chooses the task name and cleanup program switches: local runs with -c, remote with -e
        /// -f -u and server with -f -L. GetWeeklyCleanupSchedule accepts only server.
        /// </summary>
        public enum CleanupType : int
				{
					local = 1,
					remote = 2,
					server = 3
				};

        /// <summary>
        /// Each member is a single bit, so several operations can be combined in
        /// BackupOperation.Flags.
        /// </summary>
        [Flags]
		public enum BackupOperationFlags : int
		{
			CFPBaseline = 0x1,          // CFP File Baseline Backup
			CFPVersion = 0x2, 			// CFP Version Backup
			OFPBaseline = 0x4, 			// OFP File Baseline Backup
			OFPVersion = 0x8, 			// OFP Version Backup
			ManualCopy = 0x10, 			// Manual Copy
			InitialCopy = 0x20, 		// Initial Copy
			FullValidation = 0x40, 		// Backup due to full validation
			OFPFileComplete = 0x80,		// Backup after OFP file closed
			OFPKeySeries = 0x200,		// OFP operation that counts its series as one file or version copied
			FileTooBig = 0x100			// Too big for OFP
		};

		public class BackupOperation
		{
			public	int					TargetID;
			public	FKEnterprise.BackupOperationFlags Flags;
			public	DateTime			TimeUtc = DateTime.MinValue;
			public	string				SourceFile = "";
			public	string				VersionName;
			public	int					ChunkNumber;
			public	int					Chunks;
			public	uint				FileHashCode;
			public	long				BytesSent;
			public	int					ErrorCode;
			public	string				ErrorMessage = "";

		   /// <summary>
		   /// A backup is an OFP operation when it is split into chunks. IsCompleteOFP takes
		   /// ChunkNumber equal to Chunks as the last chunk: with Chunks 3, ChunkNumber 3 gives
		   /// true and ChunkNumber 2 gives false.
		   /// </summary>
		   public bool IsOFP { get { return Chunks > 0; } }
		   public bool IsCompleteOFP { get { return (0 < Chunks) 
													&& (ChunkNumber == Chunks); } }
		}


		/// <summary>
		/// Input to SendBLStatusToFKEA; with an empty list that method returns false without
		/// contacting the server.
		/// </summary>
		public	class BackupLocationStatus
		{
			public	List<FKEnterprise.BackupLocation>	BackupLocations = new List<FKEnterprise.BackupLocation>();
		}


		// End of backup location status structures

		private static List<FKPattern> BuildPatternFromXML(
										XmlReader nodeReader, FKTokens xTokens)
		{
			// Reads the position1, string1, position2 and string2 attributes of the current
			// element and returns the patterns they describe, all with the Policy source. A token
			// in string1 can expand to several patterns; otherwise the list holds exactly one. A
			// missing or empty required attribute throws XmlException.
			List<FKPattern> lPatternResult = new List<FKPattern>();
            FKPattern fkPattern = new FKPattern();
			string[] asTokens = new string[0];

			// MoveToAttribute leaves the reader on the attribute, and each later lookup by name
			// still finds the element's other attributes.
			if (!nodeReader.MoveToAttribute("position1"))
				throw(new XmlException("No position1"));

			// Get the positions. Note: operator sequence is case insensitive.

			string sPos1 = nodeReader.Value.Trim().ToLower();

			if (sPos1.Length == 0)
				throw(new XmlException("No position1"));

			if (!nodeReader.MoveToAttribute("string1"))
				throw(new XmlException("No string1 found"));

			// The strings are trimmed and upper-cased, while the position words are lower-cased,
			// so "Starts" and "starts" choose the same case below.
			string sString1 = FKSync.FKLocalStringSubstitution(nodeReader.Value.Trim().ToUpper());

			if (sString1.Length == 0)
				throw(new XmlException("Empty String1"));

			if (!nodeReader.MoveToAttribute("position2"))
				throw(new XmlException("No position2"));

			string sPos2 = nodeReader.Value.Trim().ToLower();

			if (!nodeReader.MoveToAttribute("string2"))
				throw(new XmlException("No string2"));

			string sString2 = FKSync.FKLocalStringSubstitution(nodeReader.Value.Trim().ToUpper());

			// A token spec gets everything below its directory. TrimEnd removes every trailing
			// backslash and percent sign before "%\*" is added, so "%APPDATA%" and "%APPDATA%\"
			// both become "%APPDATA%\*".
			if (sString1.EndsWith("%") || sString1.EndsWith(@"%\"))
			{
				// Accommodate a trailing backslash on token specs
				// and match everything below the token's directory.

				sString1 = sString1.TrimEnd(new char[]{'\\','%'}) + @"%\*";
			}

			// This runs after the suffix step, so an escaped spec "\%APPDATA%" first becomes
			// "\%APPDATA%\*" and then "%APPDATA%\*".
			if (sString1.StartsWith(@"\%"))
			{
				// Token signifiers may be escaped with a leading
				// backslash, so strip it off.

				sString1 = sString1.Substring(1);
			}

			// Build the pattern out of the attributes

			if (FKTokens.FKTokenSubstitution(sString1,xTokens,ref asTokens))
			{
				// A token pattern may only use string1, and a second string throws a plain
				// Exception rather than an XmlException.
				if (sString2.Length > 0)
					throw(new Exception(@"Invalid pattern: " + sString1 + 
										" + " + sString2));

				// Returns true if it changed sString1. 
				// We return a list of patterns which are identical except 
				// for their token-specified directory components.

				foreach (string sPattern in asTokens)
				{
					// Each expanded string goes through the FKPattern constructor. For pattern
					// types above 64 the stored Pattern is rebuilt from its two parsed parts
					// joined by the separator.
					FKPattern oPattern = new FKPattern(sPattern,FKSOURCE.Policy);

					if ((int)oPattern.PatternType > 64)
						oPattern.Pattern = 
						    oPattern.Pattern1 + 
						    FKPattern.Separator +
						    oPattern.Pattern2;

					lPatternResult.Add(oPattern);
				}

				return lPatternResult;
			}
			else
			{
				// Without tokens, a single pattern is built from the two strings and the position
				// words.
				fkPattern.Source = FKSOURCE.Policy;
				fkPattern.Pattern1 = sString1;
				fkPattern.Pattern2 = sString2;

				if (0 == sString2.Length)
				{
					switch (sPos1)
					{
						case "starts":

							// A starts pattern is anchored with a leading backslash unless it
							// already begins with one or with a token sign, so "WINDOWS" becomes
							// "\WINDOWS" in Pattern1. Pattern keeps the string without the added
							// backslash, and GetPoliciesFromFKEA uses Pattern as the registry
							// value name.
							if (!fkPattern.Pattern1.StartsWith(@"\") && 
								!fkPattern.Pattern1.StartsWith(@"%"))
								fkPattern.Pattern1 = @"\" + fkPattern.Pattern1;

							fkPattern.PatternType = FKPATTERNTYPE.StartsWith;
							fkPattern.Pattern = sString1;
							break;

						case "contains":

							fkPattern.PatternType = FKPATTERNTYPE.Contains;
							fkPattern.Pattern = sString1;
							break;

						case "ends":

							fkPattern.PatternType = FKPATTERNTYPE.EndsWith;
							fkPattern.Pattern = sString1;
							break;

						case "wildcard":
						case "wildcards":

							// ParsePattern decides the type. A true wildcard keeps string1 as it
							// is; any other type it finds keeps its two parsed parts, joined by
							// the separator into Pattern.
							fkPattern.ParsePattern(sString1);

							if (fkPattern.PatternType == 
								   FKPATTERNTYPE.Wildcards)
								break;

							// The pattern type was not identified
							// as a wildcard; use the parsed components.

							sString1 = fkPattern.Pattern1;
							sString2 = fkPattern.Pattern2;

							fkPattern.Pattern = sString1 + 
												FKPattern.Separator + 
												sString2;

							// Note we do not adjust the pattern.
							// Only the "starts" above wants this.

							break;

						// Any other single position word, including "starts" with different
						// spelling, throws.
						default:
							throw(new XmlException("Invalid Position1: " +
													sPos1));

					}
				}
				else
				{
					// With two strings the position words are looked up as a pair, such as
					// "starts,ends" or "contains,contains".
					string sPatternType = sPos1 + "," + sPos2;

					switch (sPatternType)
					{
						case "starts,ends":
							if (!fkPattern.Pattern1.StartsWith(@"\") && 
								!fkPattern.Pattern1.StartsWith(@"%"))
								fkPattern.Pattern1 = @"\" + fkPattern.Pattern1;

							fkPattern.PatternType = 
								FKPATTERNTYPE.StartsWithAndEndsWith;
							break;

						case "contains,contains":
							fkPattern.PatternType = 
								FKPATTERNTYPE.Contains2;
							break;

						case "starts,contains":
							if (!fkPattern.Pattern1.StartsWith(@"\") && 
								!fkPattern.Pattern1.StartsWith(@"%"))
								fkPattern.Pattern1 = @"\" + fkPattern.Pattern1;

							fkPattern.PatternType = 
								FKPATTERNTYPE.StartsWithAndContains;
							break;

						case "contains,ends":
							fkPattern.PatternType = 
								FKPATTERNTYPE.ContainsAndEndsWith;
							break;

						// The pair is reversed into the contains-then-ends order, so the stored
						// Pattern for ends X, contains Y reads Y, separator, X.
						case "ends,contains":
							string sTemp = sString1;
							sString1 = sString2;
							sString2 = sTemp;

							fkPattern.PatternType = 
								FKPATTERNTYPE.ContainsAndEndsWith;
							break;

						default:
							throw(new XmlException("Invalid Position1,2: " +
													sPatternType));
					}

					// For every two-string type the stored Pattern is string1, the separator and
					// string2.
					fkPattern.Pattern = sString1 + 
										FKPattern.Separator + 
										sString2;
				}
			}

			lPatternResult.Add(fkPattern);

			return lPatternResult;
		}


		private static  bool CheckFilesSequence(
                                int iPolicySequence, RegistryKey regKey,
                                string sSequenceName, 
                                string sReason,
                                NEEDS_INITIAL_COPY iUpdateFlags
                            )
		{
			// Compares the sequence stored under sSequenceName with the policy's. A missing or
			// non-numeric stored value counts as -1. Equal values return false and change nothing.
			// Otherwise the file list is invalidated first and the new number stored after, so if
			// the invalidation throws the old number stays and the next policy run tries again.
			// Stored "5" with policy 6 invalidates, stores "6" and returns true.
			int iStoredSequence = -1;
			string sCurrentSequence = regKey.GetValue(sSequenceName,"-1").ToString();
			
			if (sCurrentSequence.Length > 0 && FKFilename.IsNumeric(sCurrentSequence))
				iStoredSequence = int.Parse(sCurrentSequence);

			if (iPolicySequence == iStoredSequence)
				return false;

			FKSync.InvalidateFileList(sReason, iUpdateFlags);

			regKey.SetValue(sSequenceName, iPolicySequence.ToString());

			return true;
		}


		public static void CheckForAgentUpdate(string sNewAgentVersion,bool bAllowRollback)
		{
			System.DateTime dtNow = System.DateTime.Now;

			// Nothing to do when either version is unknown or the two strings are identical.
			if (sNewAgentVersion.Length == 0
				|| FKEnterprise.gsClientVersion.Length == 0
				|| sNewAgentVersion == FKEnterprise.gsClientVersion)
				return;
			
			// If this is too soon for a retry, give up
			if (gdateRequestAgentUpdate > dtNow)
				return;

			// Throttle this to once per 5 minutes after the last update, 
			// so that when an update occurs, it doesn't happen everytime we
			// wake up.

			if (gdateLastUpdate.AddMinutes(5.0) > dtNow)
				return;

			// Set RequestAgentUpdate to two minutes from now, so we don't try 
			// to look for an update again should the next instruction raise an 
			// exception

			gdateRequestAgentUpdate = dtNow.AddMinutes(2.0);

			// If the new version is the same as this one, or lower while
			// rollbacks are not allowed, bail.

			try
			{
				Version	versionNew = new Version(sNewAgentVersion);
				Version	versionOld = new Version(gsClientVersion);

				if (versionOld == versionNew)
					return;

				if (versionOld > versionNew && !bAllowRollback)
					return;
			}
			catch
			{
				return;
			}

			string sErrorMessage;
			bool bRet;

			// A process running as SYSTEM runs the installer itself; any other process asks the
			// service to do it over the pipe. The two-minute hold set above already applies if
			// either call fails.
			if (WindowsIdentity.GetCurrent().IsSystem)
				bRet = InstallAgent(out sErrorMessage);
			else
				bRet = InstallAgentFromService(out sErrorMessage);

			if (!bRet)
			{
				FKLogging.FKLog(sErrorMessage, FKLogging.SEVERITY.Warning, 
								FKLogging.CATEGORY.Miscellaneous);
			}
			return;
		}

		public static bool CreateCustomKeys(bool bDisplay)
		{
			// bRet is combined with &=, which does not short-circuit, so a failed subkey makes the
			// result false while the remaining subkeys are still tried.
			bool bRet = true;

			CreateCustomSubkey(
					FKSync.REGISTRY_FILEKEEPER_KEY,
					bDisplay);
			bRet &= CreateCustomSubkey(
									FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom",
									bDisplay);
			bRet &= CreateCustomSubkey(
									FKSync.REGISTRY_POLICY_KEY + @"\Custom",
									bDisplay);
			bRet &= CreateCustomSubkey(
									FKSync.REGISTRY_FILETYPES_KEY + @"\Custom",
									bDisplay);
			bRet &= CreateCustomSubkey(
									FKSync.REGISTRY_PARAMETERS_KEY,
									bDisplay);
			bRet &= CreateCustomSubkey(
									FKSync.REGISTRY_OFP_KEY,
									bDisplay);
			bRet &= CreateCustomSubkey(
									FKSync.REGISTRY_LICENSES_KEY,
									bDisplay);
			bRet &= CreateCustomSubkey(
									FKSync.REGISTRY_LICENSES_KEYS_KEY,
									bDisplay);
			return bRet;
		}

		public static bool CreateCustomSubkey(string sKey, bool bDisplay)
		{
			// Creates or updates one HKLM subkey and gives the built-in Users group full control
			// of it and its subkeys. Failures are caught and return false, with a message box
			// shown only when bDisplay is true.
			var bOk = true;
			var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

			RegistryKey rkFolder = null;
			RegistryKey rkPath = null;

			try
			{
				// The last backslash splits the path: for "A\B\Custom", folderName is "Custom" and
				// parentKey is "A\B". A path with no backslash makes Substring get a negative
				// length, which throws and is caught as a failure.
				var folderName = Path.GetFileName(sKey);
				var parentKey = sKey.Substring(0, sKey.Length - folderName.Length - 1);

				// The parent key must already exist; this method does not create it.
				rkPath = Registry.LocalMachine.OpenSubKey(parentKey, true);
				if (rkPath == null)
					return false;

				RegistrySecurity regSecurity;
				// Starts from the parent's access rules, so the new or existing subkey ends up
				// with the parent's rules plus the Users rule.
				try { regSecurity = rkPath.GetAccessControl(AccessControlSections.Access); }
				catch (PlatformNotSupportedException) { regSecurity = new RegistrySecurity(); }	// Mono keeps no registry security
				// ContainerInherit carries the full-control rule down to subkeys created later
				// under this key.
				var rule = new RegistryAccessRule(usersSid,
					RegistryRights.FullControl,
					InheritanceFlags.ContainerInherit,
					PropagationFlags.None,
					AccessControlType.Allow);

				// Reset replaces any existing rule for the Users SID with this single rule. The
				// out value is not used, since bOk is set again below.
				regSecurity.ModifyAccessRule(AccessControlModification.Reset, rule, out bOk);

				// An existing key has the combined rules applied to it; a missing key is created
				// with them.
				rkFolder = rkPath.OpenSubKey(folderName,true);
				if (rkFolder == null)
					rkFolder = rkPath.CreateSubKey(
								folderName,
								RegistryKeyPermissionCheck.ReadWriteSubTree,
								regSecurity);
				else
					rkFolder.SetAccessControl(regSecurity);

				bOk = true;
			}
			catch (Exception e)
			{
				if (bDisplay)
					MessageBox.Show(@"CreateCustomSubkey failed for " + sKey + @": " + e.Message);

				bOk = false;
			}

			finally
			{
				if (rkFolder != null)
					rkFolder.Close();

				if (rkPath != null)
					rkPath.Close();
			}

			return bOk;
		}

		public static string FindCleanupProgram()
		{
			// The path is cached only once the file has been found, so a missing program throws on
			// every call until it appears.
			if (gsCleanupProgram.Length == 0)
			{
				// Called for its side effects; its result is not checked here.
				InitFKEA();

				var installDir = GetInstallDir();

				var cleanupProgram = Path.Combine(installDir, @"FKCleanup.exe");
				if (!File.Exists(cleanupProgram))
					throw new ApplicationException(
						gsFileKeeperName + " Disk Cleanup program could not be found." + "\n" +
						"Scheduled cleanups cannot be performed.");

				gsCleanupProgram = cleanupProgram;
			}

			return gsCleanupProgram;
		}


		public static string FindCulturePath(string sBaseDir, string sFile)
		{
			System.Globalization.CultureInfo thisCulture;
			string sCulture;
			string sResXPath;

			// Automatically use the current culture.

			thisCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
			// For the current UI culture the search goes from the full culture to each parent: for
			// fr-CA it tries the fr-CA folder, then fr, and stops at the invariant culture, whose
			// name is empty.
			sCulture = thisCulture.ToString();
			sResXPath = "";

			// Use the culture to search for the RESX folder. 
			// Start with the full culture.
			while (thisCulture.Name.Length > 0)
			{
				sCulture = thisCulture.ToString();
				sResXPath = Path.Combine(sBaseDir,sCulture);
				sResXPath = Path.Combine(sResXPath,sFile);

				if (File.Exists(sResXPath))
					return sResXPath;

				thisCulture = thisCulture.Parent;
			}

			// If the full ISO length culture didn't match, 
			// generalize to an ISO 639-1 two-letter language code
			if (sCulture.Length > 2)
			{
				// This step runs only when the last culture tried had a name longer than two
				// characters. For an invariant UI culture the loop never runs, sCulture is empty
				// and this step is skipped.
				sCulture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
				sResXPath = Path.Combine(sBaseDir,sCulture);
				sResXPath = Path.Combine(sResXPath,sFile);

				if (File.Exists(sResXPath))
					return sResXPath;
			}

			// Fall back on the unqualified string 
			// located in the root of the FileKeeper dir

			sResXPath = Path.Combine(sBaseDir,sFile);

			// Returns an empty string when the file is found in none of the folders.
			if (File.Exists(sResXPath))
				return sResXPath;

			return "";
		}

		public static int GetAgentCleanupInterval(SQLiteConnection dbLite)
		{
			string sSQL = "SELECT LocalIntervalMinutes FROM Cleanup";

			try{

			  // Any failure, including a result that does not unbox to int, returns -1, which
			  // SetCleanupTask treats as "leave the task alone".
			  return (int)FKSQLite.CleanupExecuteScalar(dbLite, sSQL);

			} catch {}
			
			return -1;

		}

		public static string GetAgentHelp()
		{
			if (gsAgentHelpPath.Length == 0)
			{
				string instbin = GetInstallDir();

				// FindCulturePath already tries the root folder, so the fallback below yields the
				// root path even when no help file exists there.
				gsAgentHelpPath = FindCulturePath(instbin, "AgentHelp.chm");

				// Fall back on the unqualified string 
				// located in the root of the FileKeeper dir
				if (gsAgentHelpPath.Length == 0)
					gsAgentHelpPath = Path.Combine(instbin, "AgentHelp.chm");
			}

			return gsAgentHelpPath;
		}

		public static string GetInstallDir()
		{
			if (gsInstallDir.Length == 0)
			{
				// Used when the InstallDir registry value is missing, is not a string, or the read
				// throws. The result is cached for the life of the process.
				var strDefInstallDir = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
					Branding.ShortCompanyName +
					@"\" + Branding.ShortProductName);

				try
				{
					gsInstallDir = (string) Registry.GetValue(
						@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "InstallDir",
						strDefInstallDir);

					if (gsInstallDir == null)
						gsInstallDir = strDefInstallDir;
				}
				catch
				{
					gsInstallDir = strDefInstallDir;
				}
			}

			return gsInstallDir;
		}

		public static void GetRemoteCleanupSchedule(
			ref bool[] abDays, 
			ref TimeSpan tRemoteTimeOfDay)
		{
			// Opens the policies database only for this read and closes it even when the read
			// throws.
			SQLiteConnection dbLite = null;

			try
			{
				dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);

				GetRemoteCleanupSchedule(
					dbLite,
					ref abDays,
					ref tRemoteTimeOfDay);
			}
			finally { if (dbLite != null) dbLite.Close(); }		
		}

		public static void GetRemoteCleanupSchedule(
					SQLiteConnection dbLite,
					ref bool[] abDays, 
					ref TimeSpan tRemoteTimeOfDay)
		{
			// The array is indexed by DayOfWeek, Sunday 0 through Saturday 6. CleanupStatus
			// supplies the time and one flag for each three-letter day key, and a missing key
			// throws.
			if (abDays.Length != 7)
				throw new ArgumentException(
					@"INTERNAL ERROR - must pass 7-element array to GetRemoteCleanupSchedule");

			var xCleanupStatus = new CleanupStatus(dbLite);

			tRemoteTimeOfDay = xCleanupStatus.tRemoteTimeOfDay;

			abDays[(int)DayOfWeek.Sunday] = xCleanupStatus.dicRemoteDays[@"sun"];
			abDays[(int)DayOfWeek.Monday] = xCleanupStatus.dicRemoteDays[@"mon"];
			abDays[(int)DayOfWeek.Tuesday] = xCleanupStatus.dicRemoteDays[@"tue"];
			abDays[(int)DayOfWeek.Wednesday] = xCleanupStatus.dicRemoteDays[@"wed"];
			abDays[(int)DayOfWeek.Thursday] = xCleanupStatus.dicRemoteDays[@"thu"];
			abDays[(int)DayOfWeek.Friday] = xCleanupStatus.dicRemoteDays[@"fri"];
			abDays[(int)DayOfWeek.Saturday] = xCleanupStatus.dicRemoteDays[@"sat"];
		}


		public static void GetWeeklyCleanupSchedule(
									CleanupType eType,
									out string	sDays, 
									out TimeSpan iStart)
		{
 			var task = "";
			ScheduledTasks xTasks = null;
			Task xTask = null;
			TriggerList xTriggerList;
			WeeklyTrigger xTrigger;

			// These defaults are what the caller gets whenever anything below fails, since every
			// exception is swallowed.
			sDays = "";
			iStart = TimeSpan.MinValue;

			try
			{
				// Only the server type is read. The ArgumentException for other types is raised
				// inside the try, so it is swallowed too and the caller just gets the defaults.
				switch (eType)
				{
					case CleanupType.server:
						task = FKEnterprise.LOCALHOST_CLEANUP_TASK;
						break;

					default:
						throw(new ArgumentException(
								"Invalid cleanup type."));
				}

				xTasks = new ScheduledTasks();

				// A missing task or a task with no triggers also returns the defaults.
				xTask = xTasks.OpenTask(task);
				
				if (xTask == null)
					return;

				xTriggerList = xTask.Triggers;

				if (xTriggerList.Count == 0)
					return;

				// Only the first trigger is read. If it is not a WeeklyTrigger the cast throws and
				// the defaults are returned.
				xTrigger = (WeeklyTrigger)xTriggerList[0];

				// Days are collected in Sunday-first order with a leading comma: Monday and
				// Wednesday give ",mon,wed", which becomes "mon,wed" below.
				if ((short)(xTrigger.WeekDays & DaysOfTheWeek.Sunday) > 0)
					sDays += ",sun";
				if ((short)(xTrigger.WeekDays & DaysOfTheWeek.Monday) > 0)
					sDays += ",mon";
				if ((short)(xTrigger.WeekDays & DaysOfTheWeek.Tuesday) > 0)
					sDays += ",tue";
				if ((short)(xTrigger.WeekDays & DaysOfTheWeek.Wednesday) > 0)
					sDays += ",wed";
				if ((short)(xTrigger.WeekDays & DaysOfTheWeek.Thursday) > 0)
					sDays += ",thu";
				if ((short)(xTrigger.WeekDays & DaysOfTheWeek.Friday) > 0)
					sDays += ",fri";
				if ((short)(xTrigger.WeekDays & DaysOfTheWeek.Saturday) > 0)
					sDays += ",sat";

				if (sDays.Length > 0)
					sDays = sDays.Substring(1);

				iStart = new TimeSpan(xTrigger.StartHour, xTrigger.StartMinute, 0);
			}
			catch {}
			finally { if (xTask != null) xTask.Close(); }
		}


		public static string GetDomainAndComputer()
		{
			// The first call builds "DOMAIN-MACHINE" in upper case and later calls return the
			// cached string.
			if (gsBLPathSuffix.Length == 0)
			{
				string	sPath = "Win32_ComputerSystem.Name='" +
								Environment.MachineName + "'";
				var		oHost = new ManagementObject(sPath);
	
				try
				{
					// The WMI Domain property of the computer system. "alpha.beta" keeps only
					// "alpha", so host pc7 gives "ALPHA-PC7". If WMI fails, the suffix is the
					// upper-case machine name alone, with no dash.
					gsBLPathSuffix = (string) oHost["Domain"];

					// We only want the first component of a DNS-style domain name

					string[] asNameComponents = gsBLPathSuffix.Split('.');

					if (asNameComponents.Length > 1) 
						gsBLPathSuffix = asNameComponents[0];

					gsBLPathSuffix += "-";
				}
				catch{}			// No classes? No problem!

				gsBLPathSuffix +=  Environment.MachineName;
				gsBLPathSuffix = gsBLPathSuffix.ToUpper();
			}

			return gsBLPathSuffix;
		}

		public static DateTime GetLastPolicyChangeUtc()
		{
			// MinValue means the machine is not managed; errors from the web service call are
			// passed to the caller.
			if (!InitFKEA())
				return System.DateTime.MinValue;

			EvviRix.FKCentral.FKCentral		FK_Central;

			FK_Central = new EvviRix.FKCentral.FKCentral();
			FK_Central.Url = gsFKCentralUrl;

			return FK_Central.LastPolicyChangeUtc;
		}

		public static bool GetLicenseKeyFromFKEA(string sFKEA, out string sErrorMessage)
		{
			RegistryKey regkey = null;
			FKLicenses fklic;

			// Sets or confirms the policy server address, asks the server to activate license keys
			// for this machine and stores them, then reloads the driver. Any failure before the
			// reload returns false with the exception message, and removes the FKEA value when the
			// caller supplied one.
			sErrorMessage = "";

			sFKEA = sFKEA.Trim();

			try
			{
				if (sFKEA.Length > 0)
				{
					// Save new FKEA so init will see it immediately.
					// Delete if not valid.

					regkey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY);
					// The address is written before InitFKEA(true) because InitFKEA reads it from
					// the registry; true bypasses the one-minute cache so the new value is used.
					regkey.SetValue("FKEA", sFKEA);

					// An address that does not yield a working InitFKEA is removed again before
					// the error is raised.
					if (!InitFKEA(true))
					{
						regkey.DeleteValue("FKEA", false);
						throw(new Exception(
							string.Format(Strings.PSAddressNotValid,sFKEA)));
					}
				}
				else
				{
					// re-init FKEA differently

					if (!InitFKEA())
						throw(new Exception(Strings.PSNotAvailable));
				}

				// We have FKEA. Get a new FKLicKey for FKLite, if that's what this 
				// is, and save both keys for FKPlus/FKPro. All based on the MacKey.

				// Create a registry key if not already there to set the policy status
				regkey = Registry.LocalMachine.CreateSubKey(FKLicenses.FKLICENSE_REG_MAC);

				// Loads the machine, license, activation and server keys that this method sends
				// and rewrites.
				fklic = new FKLicenses();

				if (!fklic.keyMacKey.gbValid)
					throw(new Exception(Strings.MacKeyNotAvailable));

				// Get a new license keys from the Policy Server
				// sLicKey gets overlaid by the Pro or Lite key
				// sFKEAKey is the encoded FKEA, primarily the policy server MacKey 

				var xFKCentral = new EvviRix.FKCentral.FKCentral();
				// The server rewrites sLicKey and sFKEAKey through ref and returns the activation
				// key.
				xFKCentral.Url = gsFKCentralUrl;

				var sFKEAKey = fklic.keyFKEAKey.gsMacKey;
				var sLicKey = fklic.keyLicKey.gsLicKey;
				var sMacKey = fklic.keyMacKey.gsMacKey;

				// A Lite machine key is replaced by a newly generated one, and a Lite license key
				// is sent as empty.
				if (fklic.keyMacKey.gbIsLiteMacKey)
					sMacKey = new string(FKTargets.FKMacKey());

				if (fklic.keyLicKey.gbFKLite)
					sLicKey = "";

				var sActKey = "";

				try
				{
					sActKey = xFKCentral.ActivateLicense(
						sMacKey, 
						ref sLicKey,
						ref sFKEAKey,
						System.Environment.UserName, 
						System.Environment.MachineName, 
						FKEnterprise.gsClientVersion);
				}

				catch (System.InvalidOperationException)
				{
					// Only InvalidOperationException is reworded here; any other failure reaches
					// the outer catch with its own message.
					throw(
						new System.InvalidOperationException(
							string.Format(Strings.GetLicense_ActivateFailed, 
										  Branding.PolicyServerProductName)));
				}

				// Create a registry key for the FKPlus/FKPro key
				regkey = Registry.LocalMachine.CreateSubKey(FKLicenses.FKLICENSE_REG_KEYS);
				// The license and server keys and the activation key go under the license keys
				// subkey.
				regkey.SetValue("FKLicKey", sLicKey);
				regkey.SetValue("FKEAKey", sFKEAKey);

				// Create a registry key for the customer activation key
				regkey.SetValue("FKAcKey", sActKey);

				// If it all works, save the MacKey for a new Lite install
				// If it doesn't and the user didn't like the errors, it'll still be there
				// and remember it.

				if (fklic.keyMacKey.gbIsLiteMacKey)
				{
					// For a Lite install the new machine key becomes MacKey and the old one is
					// kept as OldMacKey.
					regkey.Close();
					regkey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_LICENSES_KEY);
					regkey.SetValue("OldMacKey", fklic.keyMacKey.gsMacKey);
					regkey.SetValue("MacKey", sMacKey);
				}
			}

			catch (Exception e)
			{
				// Removes the FKEA value even when the supplied address matched the one already
				// stored.
				if (sFKEA.Length > 0)
				{
					try
					{
						if (regkey != null) regkey.Close();

						regkey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY);
						regkey.DeleteValue("FKEA", false);
					}
					catch {}
				}

				sErrorMessage = e.Message;

				return false;
			}

			finally
			{
				if (regkey != null) 
					regkey.Close();
			}

			// Restart the driver with the new license

			FKDriver xDrvr = null;

			try
			{
				xDrvr = new FKDriver();

				try
				{
					if (xDrvr.gbFKValid)
					{
						// The driver is acknowledged only when Reload succeeds; any driver failure
						// is ignored and the method still returns true.
						if (xDrvr.ExecuteCommand("Reload"))
							xDrvr.Success();
					}
				}
				catch { }

				finally { xDrvr.Close(); xDrvr = null; }
			}
			catch{}

			return true;
		}

		public static bool GetLicenseFromService(
								string sFKEA, 
								out string sErrorMessage)
		{
			PipeHandle hCommandPipe;
			string sCommandText;
			string sResponseText;
			string[] asResponseElements;
			FKLogging.SEVERITY severity;

			// The pipe exchange sends "COMMAND|argument" and expects "SEVERITY|message" back.
			// Information means success, and any other severity returns false with the message
			// text.
			sErrorMessage = "";

			try
			{
				hCommandPipe = 
					NamedPipeWrapper.ConnectToPipe(
						FKIoControl.FILEKEEPER_TESTPIPENAME, false);
			}
			catch (Exception e)
			{
				sErrorMessage = 
					"Failed to connect to the Service: " + e.Message;
				return false;
			}

			// Tell the service to get a license key from the PS

			sCommandText = "GETLICENSE|" + sFKEA;

			// The connection is closed here by hand, since this try has no finally; the read below
			// closes it in its finally.
			try
			{
				NamedPipeWrapper.Write(hCommandPipe, sCommandText);
			}
			catch (Exception e)
			{
				sErrorMessage =
					"Failed to send to the Service: " + e.Message;

				NamedPipeWrapper.Close(hCommandPipe);
				return false;
			}

			sResponseText = "";

			try
			{
				sResponseText = NamedPipeWrapper.Read(
									hCommandPipe,
									5000);
			}
			catch (Exception e)
			{
				sErrorMessage =
					"Failed to get results from the Service: " + e.Message;
				return false;
			}
			finally
			{
				NamedPipeWrapper.Close(hCommandPipe);
			}
			// The split stops after the first bar, so the message part may contain bars. A reply
			// with no bar, or with a severity name that does not match an enum member exactly, is
			// rejected.
			asResponseElements = sResponseText.Split(new char[] { '|' }, 2);

			if (asResponseElements.Length != 2
			    || !Enum.IsDefined(typeof(FKLogging.SEVERITY), asResponseElements[0]))
			{
				sErrorMessage =
					"Invalid response from service: " + sResponseText;
				return false;
			}

			severity = (FKLogging.SEVERITY)Enum.Parse(typeof(FKLogging.SEVERITY),
										  asResponseElements[0]);

			// On success the service has stored new settings, so InitFKEA(true) rereads them at
			// once.
			if (severity == FKLogging.SEVERITY.Information)
			{
				InitFKEA(true);
				sErrorMessage = "";
				return true;
			}

			sErrorMessage = asResponseElements[1];
			return false;
		}

		public static bool GetPoliciesFromFKEA(out string sErrorMessage)
		{
			// Fetches the policies and applies them in stages: user custom keys, exclusions, file
			// protection policies, file types, user control, open file groups, Data Vault targets,
			// cleanup schedule, timestamps, driver reload and monitor shortcut. A registry or
			// database stage that fails returns false, but the stages before it stay applied.
			sErrorMessage = "";

			if (!InitFKEA())
				return false;
			//Build the object model from the policy XML structure
			//We convert it to a structure for faster access 
			//than reading the XML in place, over and over again.

			FKEnterprise.FKEA_Policy FKEA_Policy =
				new FKEnterprise.FKEA_Policy();

			EvviRix.FKCentral.FKCentral FK_Central;

			XmlNodeReader nodeReader=null;

			RegistryKey regKey=null, sregKey=null, rkCustom=null;
			XmlNode configNode;

			try
			{
				// Opening the parameters key for writing fails when the caller lacks access, and a
				// missing key gives null and throws on Close; either way the method stops here
				// before contacting the server.
				sregKey= Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_PARAMETERS_KEY, true);
				sregKey.Close();
			}
			catch (Exception e)
			{
				sErrorMessage = @"GetPoliciesFromFKEA failed: " + e.ToString();

				return false;
			}

			try
			{
				FK_Central = new EvviRix.FKCentral.FKCentral();
				FK_Central.Url=FKEnterprise.gsFKCentralUrl;

				// Call the Policy Server and get the policies

				try
				{
					// The web service returns the whole policy set for this machine name and
					// client version as one XML node.
					configNode = FK_Central.GetPolicies(
						Environment.MachineName,
						FKEnterprise.gsClientVersion);
				}
				catch (Exception e)
				{
					sErrorMessage = @"Failed to retrieve policies from "
					                + FK_Central.Url + @": " + e.Message;
					return false;
				}

				nodeReader = new XmlNodeReader( configNode );

				// An empty reply returns false with no message.
				if (!nodeReader.Read())
					return false;

				if (XmlNodeType.Element != nodeReader.NodeType ||
					"policies"	!= nodeReader.Name)
				{
					sErrorMessage = @"Unexpected first NodeType in GetPoliciesFromFKEA: " 
									+ nodeReader.NodeType + ", " + nodeReader.Name + "=" 
									+ nodeReader.Value;
					return false;
				}

				// ProcessPolicyElement may read ahead and handle the next sibling element itself,
				// so this loop sees only what it leaves. Any other node type puts a message in
				// sErrorMessage but parsing goes on, and the text stays there even if the method
				// later returns true.
				while (nodeReader.Read())
				{
					switch (nodeReader.NodeType)
					{
						case XmlNodeType.Element:
							ProcessPolicyElement(nodeReader,FKEA_Policy);
							break;
			
						case XmlNodeType.EndElement:
						break;

						default:
							sErrorMessage = @"Unexpected NodeType in GetPoliciesFromFKEA: " + nodeReader.NodeType 
											+ ", Value " + nodeReader.Value;
							break;
					}
				}
			}
			catch (Exception e)
			{
				sErrorMessage = @"GetPoliciesFromFKEA failed: " + e.ToString();

				return false;
			}

			finally
			{
				if( nodeReader != null )
					nodeReader.Close();
			}

			// The update check runs before any local setting is changed.
			if (FKEA_Policy.Configuration.UpdateEnabled)
				CheckForAgentUpdate(FKEA_Policy.Configuration.AgentVersion, 
									FKEA_Policy.Configuration.AllowAgentRollback);

			// See if the file policy, and exclusions, need to be deleted
			// to make way for policy-defined settings.

			FKEnterprise.FKEA_ControlPolicy sp = (FKEnterprise.FKEA_ControlPolicy)
				FKEA_Policy.UserControlPolicy.HashControlPolicy["fileprotectionpolicy"];
			
			// Add or full control over file protection policies lets user entries stay beside the
			// policy entries. Any lower level removes the Custom subkeys below and recreates them
			// empty.
			bool bFullPolicyControl = FKEnterprise.FKEA_ControlPolicy.add == sp
										|| FKEnterprise.FKEA_ControlPolicy.full == sp;
		
			if (!bFullPolicyControl)
			{
				try
				{
					Registry.LocalMachine.DeleteSubKeyTree(
						FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom");
				}
				catch {}

				try
				{
					Registry.LocalMachine.DeleteSubKeyTree(
						FKSync.REGISTRY_POLICY_KEY + @"\Custom");
				}
				catch {}

				try
				{
					Registry.LocalMachine.DeleteSubKeyTree(
						FKSync.REGISTRY_FILETYPES_KEY + @"\Custom");
				}
				catch {}

				// Recreates the Custom subkeys that were just deleted, with the Users access rule,
				// ignoring its result.
				CreateCustomKeys(false);
			}

			// Set the ExcludeRemote and ExcludeRemovable flags before 
			// the repository update needs them so we don't go backing up 
			// to other computers at startup.

			if (!bFullPolicyControl)
			{
				// These flags are written only when users lack add or full control; otherwise the
				// existing registry values stay.
				try
				{
					sregKey = Registry.LocalMachine.OpenSubKey(
								FKSync.REGISTRY_PARAMETERS_KEY, true);
					sregKey.SetValue("ExcludeRemote",
									 (FKEA_Policy.Configuration.ExcludeRemote ? "1" : "0"));
					sregKey.SetValue("ExcludeRemovable",
									 (FKEA_Policy.Configuration.ExcludeRemovable ? "1" : "0"));
					sregKey.Close();
				}
				catch {}
			}

			// Always recreate the exclusion sets because a new MachineName or Owner
			// will change the tokens

			try
			{
				var policyreg = FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Policy";

				// The Policy subkey is removed and rebuilt from scratch on each run, so exclusions
				// dropped from the policy disappear locally.
				Registry.LocalMachine.DeleteSubKeyTree(policyreg);
			}
			catch {}

			try
			{
				var policyreg = FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Policy";

				regKey = Registry.LocalMachine.CreateSubKey(policyreg);

				if (bFullPolicyControl)
					rkCustom = Registry.LocalMachine.OpenSubKey(
								FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom", true);

				// Each pattern becomes a registry value named by its Pattern text, holding the
				// numeric type, " = " and the type name. Two patterns with the same text share one
				// value, and the last one written wins.
				foreach(FKPattern fkLexeme in FKEA_Policy.GlobalExclusions)
				{
					var iPatternType = (int)fkLexeme.PatternType;
					var sPattern = fkLexeme.Pattern;

					regKey.SetValue(
						sPattern,
						iPatternType.ToString()
						+ " = " + fkLexeme.PatternType
						);

					// If we need to, remove this key from Custom too
					// This can happen with Contains2 that becomes ContainsAndEndsWith
					// when the tokens are substituted.

					if (rkCustom != null)
						rkCustom.DeleteValue(sPattern,false);
				}

				// Recreating the token table and writing it back keeps the registry in step with
				// the current machine name and owner.
				var xTokens = new FKTokens();
				FKTokens.UpdateRegistryWithTokens(xTokens);
			}

			catch (Exception e)
			{
				sErrorMessage = "Failed to write registry entries: " + e.Message;

				return false;
			}

			finally
			{
				if (regKey != null)
				{
					regKey.Close();
					regKey = null;
				}

				if (rkCustom != null) { rkCustom.Close(); rkCustom = null; }
			}

			// Policies start here

			try
			{
				var policyreg = FKSync.REGISTRY_POLICY_KEY + @"\Policy";

				Registry.LocalMachine.DeleteSubKeyTree(policyreg);
			}
			catch {}

			try
			{
				var policyreg = FKSync.REGISTRY_POLICY_KEY + @"\Policy";

				regKey = Registry.LocalMachine.CreateSubKey(policyreg);

				if (bFullPolicyControl)
					rkCustom = Registry.LocalMachine.OpenSubKey(
						FKSync.REGISTRY_POLICY_KEY + @"\Custom", true);


				for (var iPolicy = 0; iPolicy < FKEA_Policy.FileProtectionPolicies.Count; iPolicy++)
				{
					var fileprotectionpolicy = 
						(FKEnterprise.FKEA_FileProtectionPolicy)
						FKEA_Policy.FileProtectionPolicies[iPolicy];

					// Each policy becomes a value named after it. A Days policy keeping 30 days of
					// versions and 15 days of deleted files, enabled, is stored as
					// "Days,30,Days,15,True".
					regKey.SetValue(
						fileprotectionpolicy.Name,
						fileprotectionpolicy.VerType + "," +
						fileprotectionpolicy.VerValue + "," +
						fileprotectionpolicy.ResType + "," +
						fileprotectionpolicy.ResValue + "," +
						fileprotectionpolicy.Enabled
						);
					
					// When users have add or full control, a custom entry of the same name is
					// deleted so the policy entry takes its place.
					if (rkCustom != null)
						rkCustom.DeleteValue(fileprotectionpolicy.Name,false);
				}

			}

			catch (Exception e)
			{
				sErrorMessage = "Failed to write registry entries: " + e.Message;

				return false;
			}

			finally
			{
				if (regKey != null)
				{
					regKey.Close();
					regKey = null;
				}

				if (rkCustom != null) { rkCustom.Close(); rkCustom = null; }
			}

			try
			{
				var policyreg = FKSync.REGISTRY_FILETYPES_KEY + @"\Policy";

				Registry.LocalMachine.DeleteSubKeyTree(policyreg);
			}
			catch {}

			try
			{
				var policyreg = FKSync.REGISTRY_FILETYPES_KEY + @"\Policy";

				regKey = Registry.LocalMachine.CreateSubKey(policyreg);

				if (bFullPolicyControl)
					rkCustom = Registry.LocalMachine.OpenSubKey(
						FKSync.REGISTRY_FILETYPES_KEY + @"\Custom", true);

				foreach (string ext in FKEA_Policy.FileTypes.Keys)
				{
					var fileprotectionpolicy = (FKEnterprise.FKEA_FileProtectionPolicy)
									FKEA_Policy.FileTypes[ext];

					// Each extension maps to the name of its file protection policy. The hashtable
					// gives the extensions in no fixed order.
					regKey.SetValue(
						ext,
						fileprotectionpolicy.Name
						);

					if (rkCustom != null)
						rkCustom.DeleteValue(ext,false);
				}

			}

			catch (Exception e)
			{
				sErrorMessage = "Failed to write registry entries: " + e.Message;
				return false;
			}

			finally
			{
				if (regKey != null)
				{
					regKey.Close();
					regKey = null;
				}

				if (rkCustom != null) { rkCustom.Close(); rkCustom = null; }
			}

			// UserControl Policy goes here

			try
			{
				var policyreg = FKSync.REGISTRY_USERCONTROL_KEY;

				// The user control key is rebuilt on every run. Each area is stored as its level
				// name, such as "add" or "hide", and PolicyAllows* read these values.
				Registry.LocalMachine.DeleteSubKeyTree(policyreg);
			}
			catch {}

			try
			{
				var policyreg = FKSync.REGISTRY_USERCONTROL_KEY;

				regKey = Registry.LocalMachine.CreateSubKey(policyreg);

				foreach(string key in FKEA_Policy.UserControlPolicy.HashControlPolicy.Keys)
				{
					FKEnterprise.FKEA_ControlPolicy fpihpolicy = 
						(FKEnterprise.FKEA_ControlPolicy)FKEA_Policy.UserControlPolicy.HashControlPolicy[key];

					regKey.SetValue(key, fpihpolicy.ToString());
				}

				// Save the "recover from" setting for the UI
				regKey.SetValue("recoverfromother",
								FKEA_Policy.UserControlPolicy.RecoverFromOther.ToString());

			}

			catch (Exception e)
			{
				sErrorMessage = "Failed to write registry entries: " + e.Message;
				return false;
			}

			finally
			{
				if (regKey != null)
				{
					regKey.Close();
					regKey = null;
				}
			}


			// Open File Protection

			try
			{
				List<FKEA_OpenFilePolicy> ofpCurrentPolicies = null;

				try
				{
					// The current groups are read before anything is deleted, so their sequence
					// and change time can be carried over to groups with the same name below.
					FKSync.BuildOFPPolicies(out ofpCurrentPolicies);
				}
				catch
				{
				    // No file policies is not an error condition
					ofpCurrentPolicies = new List<FKEA_OpenFilePolicy>();
				}

				var policyreg = FKSync.REGISTRY_OFP_KEY;

				// Makes sure the OFP key exists with the Users access rule. If it cannot be
				// created, the open below gives null and the stage fails with a registry error.
				FKEnterprise.CreateCustomSubkey(
					policyreg,
					false);

				regKey = Registry.LocalMachine.OpenSubKey(policyreg, true);

				// Only delete policy-sourced groups

				var subkeynames = regKey.GetSubKeyNames();

				foreach (var groupname in subkeynames)
				{
					var sgroupSource = "";

					var groupkey = regKey.OpenSubKey(groupname);
					if (groupkey != null)
					{
						// The Source value is compared in lower case, and a group without one
						// counts as an empty source.
						sgroupSource = ((string) groupkey.GetValue("Source", "")).ToLower();
						groupkey.Close();
					}

					// Policy groups are always removed. Without add or full control, custom groups
					// are removed too. With it, a group is removed only when its Source text
					// matches, ignoring case, the PolicyName of one of the groups read above.
					var bDeletePolicy = false;

					// Always delete policy entries
					if (sgroupSource == FKSOURCE.Policy.ToString().ToLower())
						bDeletePolicy = true;

					else if (!bFullPolicyControl)
					{
						// Always delete all entries when effecting a relaxed policy
						if (sgroupSource == FKSOURCE.Custom.ToString().ToLower())
							bDeletePolicy = true;
					}

					else
					{
						// Check the current local policy names. Remove matches.
						foreach (var ofpCurrentPolicy in ofpCurrentPolicies)
						{
							if (ofpCurrentPolicy.PolicyName.ToLower() == sgroupSource)
							{
								bDeletePolicy = true;
								break;
							}
						}
					}

					if (bDeletePolicy)
						regKey.DeleteSubKeyTree(groupname);
				}


				// Add in the potential replacement policies

				foreach (var xOFPCandidate in FKEA_Policy.OpenFilePolicies)
				{
					// Groups are matched by exact, case-sensitive name.
					FKEnterprise.FKEA_OpenFilePolicy xOFPMatch = null;

					// See if there are previous policies with this name

					foreach (var xOFPCurrent in ofpCurrentPolicies)
						if (xOFPCurrent.PolicyName == xOFPCandidate.PolicyName)
						{
							xOFPMatch = xOFPCurrent;
							break;
						}

					// CreateSubKey opens the group if it survived the deletion above, so older
					// values not rewritten here remain.
					var groupkey = regKey.CreateSubKey(xOFPCandidate.PolicyName);

					FKLogging.FKLog("Installing OFP Group " + 
						xOFPCandidate.PolicyName + " in " + policyreg, 
						FKLogging.SEVERITY.Debug);

					// Values are stored as text, with booleans as "True" or "False".
					groupkey.SetValue(
						"Quiescent", 
						xOFPCandidate.QuiescentSeconds.ToString());
					groupkey.SetValue(
						"SequenceNumber", 
						xOFPCandidate.SequenceNumber.ToString());
					groupkey.SetValue(
						"ScheduledBackup", 
						xOFPCandidate.ScheduledBackup.ToString());
					groupkey.SetValue(
						"Enabled", 
						xOFPCandidate.Enabled.ToString());
					groupkey.SetValue(
						"IsCFP", 
						xOFPCandidate.IsCFP.ToString());
					groupkey.SetValue(
						"Source", 
						xOFPCandidate.Source.ToString());
					groupkey.SetValue(
						"Policy", 
						xOFPCandidate.VerType + ","
						+xOFPCandidate.VerValue + ","
						+xOFPCandidate.ResType + ","
						+xOFPCandidate.ResValue);

					// A group whose name and sequence both match keeps its previous sequence and
					// change time. A new sequence, or a group with no match, gets the current time
					// and keeps the default previous sequence of -1: stored sequence 4 with new
					// sequence 4 keeps both, while new sequence 5 gets now and -1.
					if (xOFPMatch != null)
					{
						if (xOFPCandidate.SequenceNumber == xOFPMatch.SequenceNumber)
						{
							xOFPCandidate.PreviousSequenceNumber = 
								xOFPMatch.PreviousSequenceNumber;
							xOFPCandidate.LastChange = xOFPMatch.LastChange;
						}
						else
						{
							xOFPCandidate.LastChange = System.DateTime.Now;
						}
					}
					else
					{
						xOFPCandidate.LastChange = System.DateTime.Now;
					}

					groupkey.SetValue(
						"PreviousSequenceNumber", 
						xOFPCandidate.PreviousSequenceNumber.ToString());
					groupkey.SetValue(
						"LastChange", 
						FKSQLite.DateTimeString(xOFPCandidate.LastChange));

					// Filespecs and exclusions are written in the same "type number = type name"
					// form as the global exclusions.
					var filespecs = groupkey.CreateSubKey("Filespecs");

					foreach(FKPattern fkLexeme in xOFPCandidate.FileSpecs)
					{
						var iPatternType = (int)fkLexeme.PatternType;
						var sPattern = fkLexeme.Pattern;

						filespecs.SetValue(
							sPattern,
							iPatternType.ToString()
							+ " = " + fkLexeme.PatternType
							);
					}

					filespecs.Close();

					var exclusions = groupkey.CreateSubKey("Exclusions");

					foreach(FKPattern fkLexeme in xOFPCandidate.Exclusions)
					{
						var iPatternType = (int)fkLexeme.PatternType;
						var sPattern = fkLexeme.Pattern;

						exclusions.SetValue(
							sPattern,
							iPatternType.ToString()
							+ " = " + fkLexeme.PatternType
							);
					}

					exclusions.Close();

					groupkey.Close();
				}
			}
			catch (Exception e)
			{
				sErrorMessage = "Failed to write registry entries: " + e.Message;
				return false;
			}
			finally
			{
				if (regKey != null)
				{
					regKey.Close();
					regKey = null;
				}
			}

			// End of Policy Section

			// Update the DVs database (the "targets" used to be local)

			SQLiteConnection dbLite = null;
			SQLiteCommand dbCommand = null;
			string sSQL = "";

			// Marks policy-defined targets not yet confirmed by the current policies
			const UInt32 uiUnconfirmedTarget = 0x1000;

			try
			{
				// sSQL holds either the statement text or a stage label, so the error message
				// shows where the database stage stopped.
				sSQL = "FKOpen";
				dbLite = FKSQLite.FKOpen();

				DateTime dtTargets = DateTime.Now;
				FKTarget[] fktargets;

				sSQL = "GetTargets";
				// The current targets are loaded before any change, so policy Data Vaults can be
				// matched to existing rows by name.
				FKTargets.GetTargets(out fktargets, dbLite, false, ref dtTargets);
				sSQL = "";

				// Clear the user groups and networks; unless the policy allows
				// user-defined Data Vaults, remove those.

				sSQL += "DELETE FROM UserGroups;DELETE FROM Networks;";

				// Unless users have add or full control over Data Vaults, user-defined targets
				// (those without the FROM_FKEA bit) are deleted, with their transactions deleted
				// first.
				switch ((FKEnterprise.FKEA_ControlPolicy)
						FKEA_Policy.UserControlPolicy.HashControlPolicy["backuplocationpolicy"])
				{
					case FKEnterprise.FKEA_ControlPolicy.add:
					case FKEnterprise.FKEA_ControlPolicy.full:
						break;

					default:
						sSQL +=
							String.Format(@"
                        DELETE FROM Transactions WHERE TargetID IN (SELECT TargetID FROM Targets WHERE {0});
                        DELETE FROM Targets WHERE {0};
                        ",
							"( Options & " + (int)FKTargets.TARGET_OPTIONS.FROM_FKEA + " ) = 0");
						break;
				}

				// Mark all policy-defined targets; the ones still marked
				// after the policies are applied get deleted below.

				sSQL +=
					String.Format(@"
                    UPDATE Targets SET Options = ( Options | {0} ) WHERE {1};
                    ",
						uiUnconfirmedTarget,
						"( Options & " + (int)FKTargets.TARGET_OPTIONS.FROM_FKEA + " ) != 0");

				// One batch clears the group and network tables, may drop user targets, and marks
				// every policy target with the unconfirmed bit. Each target written below gets a
				// new Options value without that bit, and the sweep after the loop deletes the
				// targets that still carry it.
				dbCommand = new SQLiteCommand(sSQL, dbLite);
				FKSQLite.FKExecuteNonQuery(dbCommand);


				sSQL = "BLP";

				// Iterate over the backup locations

				foreach (var fkeaBLP in FKEA_Policy.BackupLocationPolicies)
				{
					// Build the options mask

					FKTargets.TARGET_OPTIONS uiOptions = FKTargets.TARGET_OPTIONS.FROM_FKEA;

					// The mask is rebuilt from FROM_FKEA alone, so the unconfirmed bit and any
					// option not set here are dropped when the row is written. CopyVersions with
					// Users all and no initialcopy attribute gives FROM_FKEA, VERSION,
					// INITIALCOPY_DISABLED and ALL_USERS.
					if (fkeaBLP.UserGroups.Count > 0)
						uiOptions |= FKTargets.TARGET_OPTIONS.USER_GROUPS;

					if (fkeaBLP.Networks.Count > 0)
						uiOptions |= FKTargets.TARGET_OPTIONS.SUBNETS;

					if (fkeaBLP.Disabled)
						uiOptions |= FKTargets.TARGET_OPTIONS.DISABLED;

					if (fkeaBLP.CopyVersions)
						uiOptions |= FKTargets.TARGET_OPTIONS.VERSION;

					if (fkeaBLP.ReducedSecurity)
						uiOptions |= FKTargets.TARGET_OPTIONS.IGNORE_SECURITY_FAILURES;

					if (fkeaBLP.CompressCurrentFile)
					{
						uiOptions |= FKTargets.TARGET_OPTIONS.CURRENT;
						uiOptions &= ~FKTargets.TARGET_OPTIONS.ENCRYPT;
					}

					if (fkeaBLP.CompressOFP)
						uiOptions |= FKTargets.TARGET_OPTIONS.COMPRESS_OFP;

					// InitialCopyEnabled defaults to false, so a Data Vault without an initialcopy
					// attribute has initial copies turned off.
					if (!fkeaBLP.InitialCopyEnabled)
						uiOptions |= FKTargets.TARGET_OPTIONS.INITIALCOPY_DISABLED;

					// Validate the restriction options

					switch (fkeaBLP.Users)
					{
						// All and Defaults must come with no groups, and Groups with at least one.
						// An exception here ends the database stage before the sweep, so targets
						// already marked keep the unconfirmed bit until a later run completes.
						case FKEA_BackupLocationUsers.all:
							if (fkeaBLP.UserGroups.Count > 0)
								throw(new XmlException(@"Data Vault set to All but groups were supplied."));
							uiOptions |= FKTargets.TARGET_OPTIONS.ALL_USERS;
							break;

						case FKEA_BackupLocationUsers.groups:
							if (fkeaBLP.UserGroups.Count == 0)
								throw(new XmlException(@"Data Vault set to Groups but no groups were supplied."));
							break;

						case FKEA_BackupLocationUsers.defaults:
							if (fkeaBLP.UserGroups.Count > 0)
								throw(new XmlException(@"Data Vault set to Defaults but groups were supplied."));
							break;
					}

					// See if the DV exists (and get its ID if so)

					NEEDS_INITIAL_COPY xInital = NEEDS_INITIAL_COPY.All;

					// A TargetID of 0 means no existing target has this name. For a match, a given
					// sequence number that differs, or a different destination, forces a full
					// initial copy; otherwise the target keeps its current NeedsInitialCopy value.
					int lTargetID = 0;

					foreach (var xTarget in fktargets)
						if (fkeaBLP.Name == xTarget.Name)
						{
							lTargetID = xTarget.TargetID;

							if (fkeaBLP.SequenceNumber > -1
								&& fkeaBLP.SequenceNumber != xTarget.SequenceNumber)
							{
								xInital = NEEDS_INITIAL_COPY.All;
								break;
							}

							if (fkeaBLP.Destination != xTarget.UriString)
							{
								xInital = NEEDS_INITIAL_COPY.All;
								break;
							}

							xInital = xTarget.NeedsInitialCopy;
							break;
						}

					if (lTargetID > 0)
					{
						// Every text value has its single quotes doubled before it goes inside a
						// SQL string, so "Q1's share" is written as 'Q1''s share'. The row is
						// updated by Name.
						sSQL = String.Format(@"
                            UPDATE Targets SET Options={1}, URI='{2}', Username='{3}', EncPassword='{4}',
                                CleanupMachine='{5}', RecurringVerification ='{6}', NeedsInitialCopy={7},
                                Quota={8}, SequenceNumber={9} WHERE Name='{0}';
                            ",
							fkeaBLP.Name.Replace("'", "''"),
							((uint)uiOptions).ToString(),
							fkeaBLP.Destination.Replace("'", "''"),
							fkeaBLP.Username.Replace("'", "''"),
							fkeaBLP.EncPassword.Replace("'", "''"),
							fkeaBLP.CleanupMachine.Replace("'", "''"),
							(fkeaBLP.RecurringVerification ?? "").Replace("'", "''"),
							((int)xInital).ToString(),
							(fkeaBLP.Quota).ToString(),
							(fkeaBLP.SequenceNumber).ToString());
					}
					else
					{
						// A new target is inserted with NeedsInitialCopy set to the literal 3, and
						// the same batch returns the new row id.
						sSQL = String.Format(@"
                            INSERT INTO Targets 
                                (Name, Options, URI, Username, EncPassword, CleanupMachine, RecurringVerification, 
                                 NeedsInitialCopy, Quota, SequenceNumber) 
                            VALUES ( '{0}', {1}, '{2}', '{3}', '{4}', '{5}', '{6}', {7}, {8}, {9} );
                            SELECT last_insert_rowid();
                            ",
							fkeaBLP.Name.Replace("'", "''"),
							((uint)uiOptions).ToString(),
							fkeaBLP.Destination.Replace("'", "''"),
							fkeaBLP.Username.Replace("'", "''"),
							fkeaBLP.EncPassword.Replace("'", "''"),
							fkeaBLP.CleanupMachine.Replace("'", "''"),
							(fkeaBLP.RecurringVerification ?? "").Replace("'", "''"),
							"3",
							(fkeaBLP.Quota).ToString(),
							(fkeaBLP.SequenceNumber).ToString());

						dbCommand = new SQLiteCommand(sSQL, dbLite);
						// SQLite returns the row id as a boxed long, which must be unboxed as long
						// before the int conversion.
						lTargetID = (int)(long)dbCommand.ExecuteScalar();
						sSQL = "";
					}

					// Add the user groups

					foreach (var group in fkeaBLP.UserGroups)
					{
						var usergroup =
							(FKEnterprise.FKEA_UserGroup) group;

						// Group and network rows for this target are added to one batch and run
						// together below.
						sSQL = sSQL + @"INSERT INTO UserGroups VALUES ( " +
						       lTargetID + @", '" +
						       usergroup.ID.Replace("'", "''") + @"', '" +
						       usergroup.Name.Replace("'", "''") + @"' ); ";

					}

					// Add the networks

					foreach (var networkInfo in fkeaBLP.Networks)
					{
						var network =
							(FKEnterprise.FKEA_Network) networkInfo;
						sSQL = sSQL + @"INSERT INTO Networks VALUES ( " +
						       lTargetID + @", '" +
						       network.IPAddress.Replace("'", "''") + @"', '" +
						       network.Netmask.Replace("'", "''") + @"' ); ";
					}

					if (sSQL.Length > 0)
					{
						dbCommand = new SQLiteCommand(sSQL, dbLite);
						FKSQLite.FKExecuteNonQuery(dbCommand);
						sSQL = "";
					}
				}

				// Clean up the targets we don't need
				sSQL =
					String.Format(@"
                        DELETE FROM Transactions WHERE TargetID IN (SELECT TargetID FROM Targets WHERE {0});
                        DELETE FROM Targets WHERE {0};",
						"( Options & " + uiUnconfirmedTarget + " ) != 0");

				// The sweep: policy targets still marked were not in this policy, so they and
				// their transactions are deleted.
				dbCommand = new SQLiteCommand(sSQL, dbLite);
				FKSQLite.FKExecuteNonQuery(dbCommand);


				// Update the cleanup schedule

				var sRemoteDays = FKEA_Policy.CleanupPolicy.RemoteDays.ToLower();

				// Days are found by substring in the lower-cased text and written Sunday first, so
				// "Mon, Wed" gives "0,1,0,1,0,0,0"; "monday" would also match mon.
				var sDays =
					(sRemoteDays.Contains("sun") ? "1," : "0,") +
					(sRemoteDays.Contains("mon") ? "1," : "0,") +
					(sRemoteDays.Contains("tue") ? "1," : "0,") +
					(sRemoteDays.Contains("wed") ? "1," : "0,") +
					(sRemoteDays.Contains("thu") ? "1," : "0,") +
					(sRemoteDays.Contains("fri") ? "1," : "0,") +
					(sRemoteDays.Contains("sat") ? "1" : "0");

				// The remote time is written as two-digit hours and minutes, so 3:00 becomes
				// '03:00'.
				sSQL =
					String.Format(
						@"UPDATE Cleanup SET LocalIntervalMinutes={0}, RemoteTimeOfDay='{1}:{2}', RemoteDaysOfWeek='{3}';",
						FKEA_Policy.CleanupPolicy.LocalIntervalMinutes,
						FKEA_Policy.CleanupPolicy.RemoteTime.Hours.ToString(@"D2"),
						FKEA_Policy.CleanupPolicy.RemoteTime.Minutes.ToString(@"D2"),
						sDays
					);

				FKSQLite.CleanupExecuteNonQuery(dbLite, sSQL);

				//  Flush the in-memory TargetList so the new IDs will be re-read

				FKTargets.FlushTargets(dbLite);

			}

			catch (Exception e)
			{
				sErrorMessage = "Failed to write database entries: " + e.Message +
				                "\nSQL: " + sSQL;
				return false;
			}

			finally
			{
				if (dbLite != null)
					dbLite.Close();

				if (dbCommand != null)
					dbCommand.Dispose();
			}

			// Store the policy update time, etc.

			try
			{
				// Failures in this stage are swallowed. If it fails, the stored policy time is not
				// advanced, and the next poll fetches the policies again.
				regKey = Registry.LocalMachine.OpenSubKey(
								FKSync.REGISTRY_PARAMETERS_KEY, true);

				regKey.SetValue("PolicyTimestampUtc",
					FKSQLite.DateTimeString(FKEA_Policy.Configuration.LastPolicyChangeUtc));

				regKey.SetValue("PolicyTimestampServerTime",
					FKSQLite.DateTimeString(FKEA_Policy.Configuration.LastPolicyChangeServerTime));

				regKey.SetValue("PolicyServerVersion",
								FKEA_Policy.Configuration.PolicyServerVersion);

				regKey.SetValue("PolicyVersion",
								FKEA_Policy.Configuration.PolicyVersion);

				// The secret is stored exactly as the server sent it.
				regKey.SetValue("EncSecret",
								FKEA_Policy.Configuration.Secret);

				if (FKEA_Policy.Configuration.BusyThresholdCount > 0)
					regKey.SetValue("BusyThresholdCount",
									FKEA_Policy.Configuration.BusyThresholdCount.ToString());

				if (FKEA_Policy.Configuration.BusyThresholdMsec > 0)
					regKey.SetValue("BusyThresholdMsec",
									FKEA_Policy.Configuration.BusyThresholdMsec.ToString());

				if (FKEA_Policy.Configuration.BusyWaitSeconds > 0)
					regKey.SetValue("BusyWaitSeconds",
									FKEA_Policy.Configuration.BusyWaitSeconds.ToString());

				// Each check compares one server sequence with the stored one and, when it has
				// changed, invalidates the file list with its own reason and flags.
				if (FKEA_Policy.Configuration.CFPMoreFilesSequence > 0
				    && FKEA_Policy.Configuration.CFPLessFilesSequence > 0
				    && FKEA_Policy.Configuration.SFPMoreFilesSequence > 0
				    && FKEA_Policy.Configuration.SFPLessFilesSequence > 0)
				{
					FKEnterprise.CheckFilesSequence(
						FKEA_Policy.Configuration.CFPMoreFilesSequence,
						regKey, @"CFPMoreFilesSequence", Strings.Invalidate_CFPChange,
                        EvviRix.NEEDS_INITIAL_COPY.Continuous);

					FKEnterprise.CheckFilesSequence(
						FKEA_Policy.Configuration.CFPLessFilesSequence,
						regKey, @"CFPLessFilesSequence", Strings.Invalidate_CFPChange,
                        EvviRix.NEEDS_INITIAL_COPY.None);

					FKEnterprise.CheckFilesSequence(
						FKEA_Policy.Configuration.SFPMoreFilesSequence,
						regKey, @"SFPMoreFilesSequence", Strings.Invalidate_OFPChange,
                        EvviRix.NEEDS_INITIAL_COPY.OFP);

					FKEnterprise.CheckFilesSequence(
						FKEA_Policy.Configuration.SFPLessFilesSequence,
						regKey, @"SFPLessFilesSequence", Strings.Invalidate_OFPChange,
                        EvviRix.NEEDS_INITIAL_COPY.None);
				}

				regKey.Close();
				regKey = null;

				// Reload the policy timestamps into the static variables

				InitFKEA(true);
			}
			catch {}
			finally { if (regKey != null) { regKey.Close(); regKey = null; } }

			// Restart the driver with the new policies, w/o validating
			// or stopping it, which is why we do this here after the
			// policies have been installed.

			try
			{
				// Any failure to reload the driver is ignored; the policies are already stored.
				FKDriver fkdriver = new FKDriver();
				fkdriver.ExecuteCommand("Reload");
				fkdriver.Close();
			}
			catch {}

			// Now take care of the monitor startup program

			try
			{
				// Hide removes the monitor startup shortcut and stops the monitor, while any other
				// level puts the shortcut back if it is missing. StopMonitor writes its text into
				// sErrorMessage, which the caller receives along with true.
				FKShortcut fkMonitorStartup = FKShortcut.MonitorStartup();
				
				FKEnterprise.FKEA_ControlPolicy eMonitorPolicy = 
						(FKEnterprise.FKEA_ControlPolicy)
						FKEA_Policy.UserControlPolicy.HashControlPolicy["monitor"];

				if (eMonitorPolicy == FKEnterprise.FKEA_ControlPolicy.hide)
				{
					if (fkMonitorStartup.Shortcut.Exists)
					{
						try
						{
							File.Delete(fkMonitorStartup.LinkPath);
							FKShortcut.StopMonitor(out sErrorMessage);
						}
						catch {}
					}
				}
				else if (!fkMonitorStartup.Shortcut.Exists)
				{
					try
					{
						fkMonitorStartup.Shortcut.Save();
					}
					catch {}
				}

			}
			catch {}

			return true;
		}

		public static bool GetPoliciesFromService(out string sErrorMessage)
		{
			// Same pipe exchange as GetLicenseFromService, with a command that tells the service
			// to update policies now.
			PipeHandle		hCommandPipe;
			string			sCommandText;
			string			sResponseText;
			string[]		asResponseElements;
			FKLogging.SEVERITY severity;

			sErrorMessage = "";

			try
			{
				hCommandPipe = 
					NamedPipeWrapper.ConnectToPipe(
						FKIoControl.FILEKEEPER_TESTPIPENAME, false);
			}
			catch (Exception e)
			{
				sErrorMessage = 
					"Failed to connect to the Service: " + e.Message;
				return false;
			}

			// Tell the service to update policies now, pending lockouts
			sCommandText = "UPDATEPOLICIES|true";
			try
			{
				NamedPipeWrapper.Write(hCommandPipe, sCommandText);
			}
			catch (Exception e)
			{
				sErrorMessage =
					"Failed to send to the Service: " + e.Message;

				NamedPipeWrapper.Close(hCommandPipe);
				return false;
			}

			sResponseText = "";

			try
			{
				sResponseText = NamedPipeWrapper.Read(
									hCommandPipe,
									5000);
			}
			catch (Exception e)
			{
				sErrorMessage =
					"Failed to get results from the Service: " + e.Message;
				return false;
			}
			finally
			{
				NamedPipeWrapper.Close(hCommandPipe);
			}

			asResponseElements = sResponseText.Split(
				new char[] { '|' }, 2);

			if (asResponseElements.Length != 2
			    || !Enum.IsDefined(typeof(FKLogging.SEVERITY), asResponseElements[0]))
			{
				sErrorMessage =
					"Invalid response from service: " + sResponseText;
				return false;
			}

			severity = (FKLogging.SEVERITY)Enum.Parse(typeof(FKLogging.SEVERITY),
										  asResponseElements[0]);

			// On success the service has stored new policy timestamps, and InitFKEA(true) loads
			// them so later comparisons use them.
			if (severity == FKLogging.SEVERITY.Information)
			{
				InitFKEA(true);
				sErrorMessage = "";
				return true;
			}

			sErrorMessage = asResponseElements[1];
			return false;

		}


		public static bool InitFKEA()
		{
			RegistryKey regKey = null;

			// No looking, not so often

			if (gdLastFKEACheck.AddSeconds(60)	> System.DateTime.Now)
				return gbEnterpriseEnabled;

			// The check time is set before the read, so a failed read is not retried for 60
			// seconds and false is returned meanwhile.
			gbEnterpriseEnabled = false;
			gdLastFKEACheck = System.DateTime.Now;

			try
			{
				// Missing timestamp values default to the MinValue string, which parses back to
				// MinValue.
				string	 sInitTimestamp = FKSQLite.DateTimeString(System.DateTime.MinValue);

				regKey= Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_PARAMETERS_KEY);
				// A missing parameters key gives null here and throws, which ends in the catch
				// below with false.
				FKEnterprise.gsFKEA = ((string)regKey.GetValue(
											"FKEA", "")).Trim();
				FKEnterprise.gsClientVersion = (string)regKey.GetValue(
															"ProductVersion", "");
				gsPolicyServerVersion = (string)regKey.GetValue(
															"PolicyServerVersion", "");
				// Version, server version and the update switch are loaded even when the machine
				// turns out not to be managed.
				gbDisableUpdates = ((string)regKey.GetValue("DisableUpdates", "")) == "1";

				var sRequestAgentUpdate =
					(string) regKey.GetValue(@"RequestAgentUpdate", sInitTimestamp);
				var sPolicyTimestampUtc =
					(string) regKey.GetValue(@"PolicyTimestampUtc", sInitTimestamp);
				var sPolicyTimestampServerTime =
					(string) regKey.GetValue(@"PolicyTimestampServerTime", "");
				var sLastUpdate =
					(string) regKey.GetValue(@"LastUpdate", sInitTimestamp);

				regKey.Close();
				regKey = null;

				// No address means not managed, so the timestamps are left as they were.
				if (gsFKEA.Length == 0)
					return gbEnterpriseEnabled;

				try
				{
					// Each timestamp is parsed on its own, and a value that fails to parse becomes
					// MinValue without affecting the others.
					if(sPolicyTimestampServerTime.Length>0)
						gdatePolicyTimestampServerTime =
							FKSQLite.DateTimeParse(sPolicyTimestampServerTime, false);
					else
						gdatePolicyTimestampServerTime = System.DateTime.MinValue;
				}
				catch
				{
					gdatePolicyTimestampServerTime = System.DateTime.MinValue;
				}

				try
				{
					gdatePolicyTimestampUtc =
						FKSQLite.DateTimeParse(sPolicyTimestampUtc, false);
					// Only when no UTC time was stored but a server time was, the UTC time is
					// derived from the server time.
					if (gdatePolicyTimestampUtc ==  System.DateTime.MinValue
						&& sPolicyTimestampServerTime.Length>0)

						// Should never happen

						gdatePolicyTimestampUtc = 
							gdatePolicyTimestampServerTime.ToUniversalTime();
				}
				catch
				{
					gdatePolicyTimestampUtc = System.DateTime.MinValue;
				}

				try
				{
					gdateLastUpdate = FKSQLite.DateTimeParse(sLastUpdate, false);
				}
				catch
				{
					gdateLastUpdate = System.DateTime.MinValue;
				}

				try
				{
					gdateRequestAgentUpdate = 
						FKSQLite.DateTimeParse(sRequestAgentUpdate, false);
				}
				catch
				{
					gdateRequestAgentUpdate = System.DateTime.MinValue;
				}

				// A value without "://" gets the http scheme in front, so "psrv:8080" is read as
				// host psrv on port 8080.
				gsFKCentralUrl = FKEnterprise.gsFKEA;

				if(gsFKCentralUrl.IndexOf(Uri.SchemeDelimiter) < 0)
					gsFKCentralUrl = Uri.UriSchemeHttp + 
									 Uri.SchemeDelimiter + 
									 gsFKCentralUrl;

				// The service path is resolved against the address by standard relative
				// resolution, so an address whose path has no trailing slash loses its last
				// segment.
				Uri uriFKC = new Uri(gsFKCentralUrl);
				Uri uriRelative = new Uri(Branding.PolicyServerService + @"/FKCentral.asmx", 
											UriKind.Relative);

				uriFKC = new Uri(uriFKC, uriRelative);
				gsFKCentralUrl = uriFKC.ToString();

				FKEnterprise.gbEnterpriseEnabled = true;
			}

			catch (Exception e)
			{
				// A bad address or failed read is logged at debug level and leaves
				// gbEnterpriseEnabled false.
				FKLogging.FKLog("InitFKEA failed: " + e.Message,
								FKLogging.SEVERITY.Debug, 
								FKLogging.CATEGORY.Miscellaneous);
			}

			finally
			{
				if (regKey != null)
					regKey.Close();
			}

			return gbEnterpriseEnabled;
		}

		public static bool InitFKEA(bool bForceCheck)
		{
			// Clearing the check time makes InitFKEA reread the registry now.
			if (bForceCheck)
				gdLastFKEACheck = DateTime.MinValue;

			return InitFKEA();
		}

		public static bool InstallAgent(out string sErrorMessage)
		{
			RegistryKey regKey = null;

			sErrorMessage = "";

			// Forces a fresh read so the address and throttle time come from the registry, not the
			// cache.
			if (!InitFKEA(true))
			{
				sErrorMessage = "The Policy Server is not available.";
				FKLogging.FKLog(sErrorMessage,
								FKLogging.SEVERITY.Debug, 
								FKLogging.CATEGORY.Miscellaneous);
				return false;
			}

			// Disabled updates count as success, so callers log no warning.
			if (gbDisableUpdates)
			{
				FKLogging.FKLog(
					"Agent installation is disabled in the registry.",
								FKLogging.SEVERITY.Debug, 
								FKLogging.CATEGORY.Miscellaneous);
				return true;
			}

			EvviRix.FKCentral.FKCentral FK_Central;

			XmlNodeReader nodeReader = null;
			XmlNode configNode = null;

			try
			{
				FK_Central = new EvviRix.FKCentral.FKCentral();
				FK_Central.Url = FKEnterprise.gsFKCentralUrl;
				// The server gets the client version and brand joined by a semicolon. A positive
				// return is a delay in seconds, and configNode is filled only otherwise.
				var lThrottle = FK_Central.RequestAgentUpdate(Environment.MachineName,
					FKEnterprise.gsClientVersion + @";" + Branding.Brand, ref configNode);

				if (lThrottle > 0)
				{
					// A delay of 600 moves the next attempt ten minutes ahead. It is stored in the
					// registry, so InitFKEA reloads it and CheckForAgentUpdate keeps waiting.
					gdateRequestAgentUpdate = System.DateTime.Now.AddSeconds((double)lThrottle);

					regKey = Registry.LocalMachine.OpenSubKey(
						FKSync.REGISTRY_PARAMETERS_KEY, true);
					regKey.SetValue("RequestAgentUpdate",
						FKSQLite.DateTimeString(gdateRequestAgentUpdate));
					regKey.Close();
					regKey = null;
					
					FKLogging.FKLog("Agent installation delayed, try again at " +
						FKFilename.PrettyTimestamp(gdateRequestAgentUpdate), FKLogging.SEVERITY.Debug);
					return true;
				}

				nodeReader = new XmlNodeReader(configNode);

				if (!nodeReader.Read())
					return false;

				if (XmlNodeType.Element != nodeReader.NodeType ||
				    "agent" != nodeReader.Name)
				{
					sErrorMessage =
						"Unexpected first NodeType in RequestAgentUpdate: "
						+ nodeReader.NodeType + ", " + nodeReader.Name + "="
						+ nodeReader.Value;
					FKLogging.FKLog(sErrorMessage, FKLogging.SEVERITY.Debug);
					return false;
				}

				FKEnterprise.FKEA_Agent FKEA_Agent =
					new FKEnterprise.FKEA_Agent();
				// Version and URL are required, while rollback and full-URL are optional booleans.
				if (!nodeReader.MoveToAttribute("version"))
					throw (new XmlException("No agent version"));
				FKEA_Agent.Version = nodeReader.Value;

				if (!nodeReader.MoveToAttribute("url"))
					throw (new XmlException("No agent URL"));
				FKEA_Agent.URL = nodeReader.Value.Trim();

				if (nodeReader.MoveToAttribute("allowrollback"))
					FKEA_Agent.AllowRollback = XmlConvert.ToBoolean(nodeReader.Value);

				if (nodeReader.MoveToAttribute("isfullurl"))
					FKEA_Agent.IsFullUrl = XmlConvert.ToBoolean(nodeReader.Value);

				// An empty URL means there is nothing to install and is treated as success.
				if (FKEA_Agent.URL.Length == 0)
					return true;

				// Without an installprogram attribute, msiexec is used. Environment variables are
				// expanded in both the program and the options.
				var sProgram = "";
				if (nodeReader.MoveToAttribute("installprogram"))
					sProgram = Environment.ExpandEnvironmentVariables(nodeReader.Value);

				if (sProgram.Length == 0)
					sProgram = @"msiexec";

				FKEA_Agent.InstallProgram = sProgram;

				var sOptions = "";
				if (nodeReader.MoveToAttribute("installoptions"))
					sOptions = nodeReader.Value;

				// Default options write a verbose log to the TEMP folder.
				if (sOptions.Length == 0)
					sOptions = @"/l*v ""%TEMP%\fkupdate.log"" /fvomus";

				FKEA_Agent.InstallOptions = Environment.ExpandEnvironmentVariables(sOptions);

				// For a relative URL the scheme, host, port and user info of the policy server are
				// put in, then "version/product.msi" is resolved against the URL's path. A path
				// ending in a slash keeps its last segment and one without loses it.
				if (!FKEA_Agent.IsFullUrl)
				{
					var updateUri = new UriBuilder(FKEA_Agent.URL);
					var serverUri = new Uri(gsFKCentralUrl);
					updateUri.Scheme = serverUri.Scheme;
					updateUri.Host = serverUri.Host;
					updateUri.Port = serverUri.Port;
					updateUri.UserName = serverUri.UserInfo;

					// If only a path was given in <url>, use it with the new version number.
					// Otherwise, allow full MSI URLs for custom installation with
					// full update location control.

					FKEA_Agent.URL = new Uri(updateUri.Uri,
						FKEA_Agent.Version +
						@"/" + Branding.SimpleProductName.ToLower() + @".msi").ToString();
				}

				// Test for bogus or unreachable URLs or FTP sites

				try
				{
					// A HEAD request with a 30-second timeout checks the installer URL before
					// anything runs. A URL that does not produce an HttpWebRequest fails the cast
					// and ends in the outer catch.
					var request = (HttpWebRequest) WebRequest.Create(FKEA_Agent.URL);
					request.Method = @"HEAD";
					request.Timeout = 30000;
					using (var oResponse = (HttpWebResponse) request.GetResponse())
					{
						var sLogString = Branding.ShortProductName
						                 + @" Agent update " + FKEA_Agent.URL
						                 + @", size " + oResponse.ContentLength.ToString(@"N0")
						                 + @" bytes";

						FKLogging.FKLog(sLogString, FKLogging.SEVERITY.Debug,
							FKLogging.CATEGORY.Miscellaneous);

						oResponse.Close();
					}
				}
				catch (WebException e)
				{
					// An unreachable URL holds further attempts for five minutes.
					sErrorMessage = @"Update URL failed " + FKEA_Agent.URL + @" " + e.Message;

					FKLogging.FKLog(sErrorMessage, FKLogging.SEVERITY.Information,
						FKLogging.CATEGORY.Miscellaneous);

					// Try again in five minutes.

					gdateRequestAgentUpdate = System.DateTime.Now.AddMinutes(5);
					return false;
				}

				var clientversion = new Version(FKEnterprise.gsClientVersion);
				var newversion = new Version(FKEA_Agent.Version);

				// An older server version is refused unless rollback is allowed. When it is,
				// "vomus" in the options becomes "vomusa", so the default "/fvomus" becomes
				// "/fvomusa".
				if (clientversion > newversion)
				{
					if (!FKEA_Agent.AllowRollback)
					{
						sErrorMessage =
							Branding.ShortProductName
							+ @" Agent rollback from " + FKEnterprise.gsClientVersion
							+ @" to " + FKEA_Agent.Version + @" is not allowed.";
						FKLogging.FKLog(sErrorMessage, FKLogging.SEVERITY.Debug,
							FKLogging.CATEGORY.Miscellaneous);
						return false;
					}

					FKEA_Agent.InstallOptions = FKEA_Agent.InstallOptions.Replace(@"vomus", @"vomusa");

					FKLogging.FKLog(
						Branding.ShortProductName
						+ @" Agent rollback from " + FKEnterprise.gsClientVersion
						+ @" to " + FKEA_Agent.Version + @" from "
						+ FKEA_Agent.URL + @" has been initiated.",
						FKLogging.SEVERITY.Information,
						FKLogging.CATEGORY.Miscellaneous);
				}
				else
				{
					FKLogging.FKLog(
						Branding.ShortProductName
						+ @" Agent update from " + FKEnterprise.gsClientVersion
						+ @" to " + FKEA_Agent.Version + @": "
						+ FKEA_Agent.InstallProgram
						+ @" " + FKEA_Agent.InstallOptions
						+ @" " + FKEA_Agent.URL,
						FKLogging.SEVERITY.Information,
						FKLogging.CATEGORY.Miscellaneous);
				}

				// Pass any server cleanup switches on to the installer

				regKey = Registry.LocalMachine.OpenSubKey(
					FKSync.REGISTRY_PARAMETERS_KEY);
				// A non-empty ServerCleanup registry value is passed on to the installer as the
				// SERVERCLEANUP property.
				var sCleanupSwitches = ((string) regKey.GetValue(@"ServerCleanup", "")).Trim();
				regKey.Close();
				regKey = null;

				// Start the new Agent

				var psi = new ProcessStartInfo(FKEA_Agent.InstallProgram);
				var p = new Process();

				psi.Arguments = FKEA_Agent.InstallOptions
				                + @" " + FKEA_Agent.URL;

				if (sCleanupSwitches.Length > 0)
					psi.Arguments = psi.Arguments
					                + @" SERVERCLEANUP="
					                + sCleanupSwitches;

				// The installer runs hidden, without the shell, and is not waited on, so true
				// means only that it started.
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.ErrorDialog = false;

				p.StartInfo = psi;
				p.Start();
			}

			catch (Exception e)
			{
				sErrorMessage = "Failed to initiate agent installation: " + e.ToString();

				FKLogging.FKLog(sErrorMessage, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
				return false;
			}

			finally
			{
				if (regKey != null)
					regKey.Close();
			}

			return true;
		}

		public static FKEnterprise.AgentUpdateCodes InstallAgentForProOrLite(
									string sUpdateURL,
									Form frmParent,
									string sAsk1,
									string sAsk2,
									bool bInstall,
									bool bQuiet,
									out string sErrorMessage)
		{
			sErrorMessage = "";

			EvviRix.FKCentral.FKCentral FK_Central;

			XmlNodeReader nodeReader=null;
			XmlNode configNode = null;

			try
			{
				// Unlike InstallAgent, this uses the caller's update URL and the branded product
				// version rather than the policy server settings.
				FK_Central = new EvviRix.FKCentral.FKCentral();

				FK_Central.Url = sUpdateURL;

				var lThrottle = 0;

				lThrottle = FK_Central.RequestAgentUpdate(
					Environment.MachineName,
					Branding.ProductVersion + @";" + Branding.Brand, ref configNode);

				nodeReader = new XmlNodeReader( configNode );

				if (!nodeReader.Read())
					throw(new Exception("Failed to read XML"));

				if (XmlNodeType.Element != nodeReader.NodeType ||
					"agent"	!= nodeReader.Name)
				{
					sErrorMessage = @"Unexpected first NodeType in RequestAgentUpdate: " 
									+ nodeReader.NodeType + ", " + nodeReader.Name + "=" 
									+ nodeReader.Value;
					throw(new Exception(sErrorMessage));
				}

				FKEnterprise.FKEA_Agent FKEA_Agent =
					new FKEnterprise.FKEA_Agent();
				if (!nodeReader.MoveToAttribute("version"))
					throw(new XmlException("No agent version"));
				FKEA_Agent.Version = nodeReader.Value;

				var bCurrent = new Version(Branding.ProductVersion);
				var bAvailable = new Version(FKEA_Agent.Version);

				RegistryKey rkey = null;

				try
				{
					// Every check is recorded in the registry even when no update follows.
					// UpdateVersionFirstDetected changes only when the available version differs
					// from the stored one: stored 3.0 with 3.1 available rewrites both values,
					// while 3.1 again keeps the first time. Registry errors are ignored.
					rkey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true);
					var sAvailable = bAvailable.ToString();
					var sTimestamp = FKSQLite.DateTimeString(DateTime.Now);
					rkey.SetValue("UpdateURLChecked", sUpdateURL);
					rkey.SetValue("UpdateLastChecked", sTimestamp);
					rkey.SetValue("UpdateLastVersion", sAvailable);
					rkey.SetValue("UpdateLastOptions", 
						@"Install:" + bInstall + @", Quiet:" + bQuiet + ", Throttle: " + lThrottle);

					var sVersion = rkey.GetValue(@"UpdateVersion","").ToString();

					if (sVersion != null && sVersion != sAvailable)
					{
						rkey.SetValue("UpdateVersion", sAvailable);
						rkey.SetValue("UpdateVersionFirstDetected", sTimestamp);
					}
				}
				catch {}
				finally
				{
					if (rkey != null)
						rkey.Close();
				}

				// Return a Throttled code if this was due to a throttle

				if (lThrottle > 0)
					return FKEnterprise.AgentUpdateCodes.Throttled;

				// Return a no-update code if the remote reading was not bigger than the local

				if (bCurrent >= bAvailable)
					return FKEnterprise.AgentUpdateCodes.UpToDate;

				// Return a no-install code if the caller didn't ask to update, 
				// but return the latest version so the user can see

				if (!bInstall)
					return FKEnterprise.AgentUpdateCodes.DetectedUpdate;

				// Return a no-install code if the caller doesn't have stature

				var nonAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent());

				// Installing needs an administrator or SYSTEM. Without a parent form no message
				// box is shown and only the code and message come back.
				if (!nonAdmin.IsInRole(WindowsBuiltInRole.Administrator) 
				    && !WindowsIdentity.GetCurrent().IsSystem)
				{
					if (frmParent != null)
						MessageBox.Show(frmParent, Strings.PanelAbout_MustBeAdmin, Strings.PanelAbout_MustBeAdmin2,
							MessageBoxButtons.OK, MessageBoxIcon.Error);
					
					sErrorMessage = Strings.PanelAbout_MustBeAdmin;

					return FKEnterprise.AgentUpdateCodes.Failure;
				}

				// Parse the operative update directions

				var sURL = "";

				// From here on the URL is required and must not be empty; missing values throw and
				// are returned as Failure.
				if (!nodeReader.MoveToAttribute("url"))
					throw(new XmlException("No agent URL"));

				sURL = nodeReader.Value.Trim();

				if (sURL.Length == 0)
					throw(new XmlException("Empty agent URL"));

				FKEA_Agent.URL = sURL;

				if (nodeReader.MoveToAttribute("isfullurl"))
					FKEA_Agent.IsFullUrl = XmlConvert.ToBoolean(nodeReader.Value);

				var sProgram = "";
				if (nodeReader.MoveToAttribute("installprogram"))
					sProgram = Environment.ExpandEnvironmentVariables(nodeReader.Value);

				if (sProgram.Length == 0)
					sProgram = @"msiexec";
				
				FKEA_Agent.InstallProgram = sProgram;

				var sOptions = "";
				if (nodeReader.MoveToAttribute("installoptions"))
					sOptions = nodeReader.Value;

				// Any /qn in the options is removed, then put at the front only when bQuiet is
				// true.
				if (sOptions.Length == 0)
					sOptions = @"/l*v ""%TEMP%\fkupdate.log"" /fvomus";
				
				// These options are hard-coded; strip them if there
				sOptions = sOptions.Replace(@"/qn", @"");

				// They asked for this when clicking the button
				if (bQuiet)
					sOptions = @"/qn " + sOptions;

				FKEA_Agent.InstallOptions = Environment.ExpandEnvironmentVariables(sOptions);

				// Same URL rewriting as InstallAgent, but based on the caller's update URL.
				if (!FKEA_Agent.IsFullUrl)
				{
					var updateUri = new UriBuilder(FKEA_Agent.URL);
					var serverUri = new Uri(sUpdateURL);
					updateUri.Scheme = serverUri.Scheme;
					updateUri.Host = serverUri.Host;
					updateUri.Port = serverUri.Port;
					updateUri.UserName = serverUri.UserInfo;

					// If only a path was given in <url>, use it with the new version number.
					// Otherwise, allow full MSI URLs for custom installation with
					// full update location control.

					FKEA_Agent.URL = new Uri(updateUri.Uri,
						FKEA_Agent.Version +
						@"/" + Branding.SimpleProductName.ToLower() + @".msi").ToString();
				}

				// Test for bogus or unreachable URLs or FTP sites

				try
				{
					var request = (HttpWebRequest) WebRequest.Create(FKEA_Agent.URL);
					request.Method = @"HEAD";
					request.Timeout = 30000;
					using (var oResponse = (HttpWebResponse) request.GetResponse())
					{
						var sLogString = Branding.ShortProductName
						                 + @" Agent update " + FKEA_Agent.URL
						                 + @", size " + oResponse.ContentLength.ToString(@"N0")
						                 + @" bytes";

						FKLogging.FKLog(sLogString, FKLogging.SEVERITY.Debug,
							FKLogging.CATEGORY.Miscellaneous);

						oResponse.Close();
					}
				}
				catch (WebException e)
				{
					// A failed URL test returns its own code with the web error text, without a
					// retry delay.
					sErrorMessage = e.Message;
					return FKEnterprise.AgentUpdateCodes.URLTestFailed;
				}

				// Ask the user to confirm the update
				if (frmParent != null)
				{
					// sAsk1 is a format string with the product name as {0} and the version as
					// {1}. Anything but OK cancels, and with no parent form no confirmation is
					// asked.
					var result = MessageBox.Show(frmParent,
						string.Format(sAsk1,
							Branding.ShortProductName, Branding.VersionString(bAvailable, true)), sAsk2,
						MessageBoxButtons.OKCancel, MessageBoxIcon.Information);

					if (result != DialogResult.OK)
						return FKEnterprise.AgentUpdateCodes.UserCancelled;
				}

				var psi = new ProcessStartInfo(FKEA_Agent.InstallProgram);

				psi.Arguments = FKEA_Agent.InstallOptions
								+ @" " + FKEA_Agent.URL;

				var p = new Process();
				p.StartInfo = psi;
				p.Start();

			}

			catch (Exception e)
			{
				// The log gets the full exception text, while the caller's message gets only the
				// exception message.
				sErrorMessage = string.Format(
						Strings.FKEnterprise_AgentFailed,
						sUpdateURL,
						e.ToString());

				FKLogging.FKLog(sErrorMessage, FKLogging.SEVERITY.Warning);

				sErrorMessage = string.Format(
						Strings.FKEnterprise_AgentFailed,
						sUpdateURL,
						e.Message);

				return FKEnterprise.AgentUpdateCodes.Failure;
			}

			return FKEnterprise.AgentUpdateCodes.InitiatedUpdate;

		}

		public static bool InstallAgentFromService(out string sErrorMessage)
		{
			PipeHandle		hCommandPipe;
			string			sCommandText;
			string			sResponseText;
			string[]		asResponseElements;
			FKLogging.SEVERITY severity;

			sErrorMessage = "";

			// Applies the same availability and DisableUpdates checks as InstallAgent before
			// asking the service.
			if (!InitFKEA(true))
			{
				sErrorMessage = "The Policy Server is not available.";
				return false;
			}

			if (gbDisableUpdates)
				return true;

			try
			{
				hCommandPipe = 
					NamedPipeWrapper.ConnectToPipe(
						FKIoControl.FILEKEEPER_TESTPIPENAME, false);
			}
			catch (Exception e)
			{
				sErrorMessage = 
					"Failed to connect to the Service: " + e.Message;
				return false;
			}

			// Tell the service to get and install the agent

			sCommandText = "INSTALLAGENT";

			try
			{
				NamedPipeWrapper.Write(hCommandPipe, sCommandText);
			}
			catch (Exception e)
			{
				sErrorMessage =
					"Failed to send to the Service: " + e.Message;

				NamedPipeWrapper.Close(hCommandPipe);
				return false;
			}

			sResponseText = "";

			try
			{
				sResponseText = NamedPipeWrapper.Read(
									hCommandPipe,
									5000);
			}
			catch (Exception e)
			{
				sErrorMessage =
					"Failed to get results from the Service: " + e.Message;
				return false;
			}
			finally
			{
				NamedPipeWrapper.Close(hCommandPipe);
			}
			asResponseElements = sResponseText.Split(new char[] { '|' }, 2);

			if (asResponseElements.Length != 2
			    || !Enum.IsDefined(typeof(FKLogging.SEVERITY), asResponseElements[0]))
			{
				sErrorMessage =
					"Invalid response from service: " + sResponseText;
				return false;
			}

			severity = (FKLogging.SEVERITY)Enum.Parse(typeof(FKLogging.SEVERITY),
										  asResponseElements[0]);

			// Unlike the other pipe commands, success here does not reread the registry.
			if (severity == FKLogging.SEVERITY.Information)
			{
				sErrorMessage = "";
				return true;
			}

			sErrorMessage = asResponseElements[1];
			return false;

		}

		public static bool  PolicyAllowsChanges(string sPolicy)
		{
            // Unmanaged machines allow everything.
            if ( ! InitFKEA() )
                return true;			// Not a managed system, OK by me

			sPolicy = sPolicy.Trim().ToLower();

			try
			{
				var rkSet = Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_USERCONTROL_KEY);
				// Area names are matched in lower case. When the value is absent, GetValue returns
				// the boxed enum default, the string cast throws, and the catch returns true; a
				// missing key also lands there. "add" and "full" allow changes, "view" does not.
				var sValue = ((string)rkSet.GetValue(sPolicy,
										FKEnterprise.FKEA_ControlPolicy.add)).ToLower();
				
				rkSet.Close();
				return (sValue == FKEnterprise.FKEA_ControlPolicy.full.ToString().ToLower())
					   || (sValue == FKEnterprise.FKEA_ControlPolicy.add.ToString().ToLower());
			}
			catch{
				// Bad values? Give 'em everything.
				return true;
			}
		}


		public static bool  PolicyAllowsFullChanges(string sPolicy)
		{
            if ( ! InitFKEA() )
                return true;			// Not a managed system, OK by me

			sPolicy = sPolicy.Trim().ToLower();

			try
			{
				var rkSet = Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_USERCONTROL_KEY);
				// Same read as PolicyAllowsChanges, but only "full" passes. A missing value or key
				// ends in the catch and returns false.
				var sValue = ((string)rkSet.GetValue(sPolicy,
										FKEnterprise.FKEA_ControlPolicy.add)).ToLower();
				
				rkSet.Close();
				return (sValue == FKEnterprise.FKEA_ControlPolicy.full.ToString().ToLower());
			}
			catch{
				// Bad values? Give 'em nothing.
				return false;
			}
		}

		public static bool PolicyAllowsRemote()
		{
			// Does not check whether the machine is managed. Only a string value other than "1"
			// allows remote targets, so a missing value gives false and "0" gives true.
			var bRet = false;

			try
			{
				var rkSet = Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_PARAMETERS_KEY);

				var oValue = rkSet.GetValue("ExcludeRemote");
				if (oValue is string)
					bRet = (string)oValue != "1";
				rkSet.Close();
			}
			catch {}

			return bRet;
		}

		public static bool PolicyAllowsRemovable()
		{
			// Same rule as PolicyAllowsRemote, applied to the ExcludeRemovable value.
			var bRet = false;

			try
			{
				var rkSet = Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_PARAMETERS_KEY);

				var oValue = rkSet.GetValue("ExcludeRemovable");
				if (oValue is string)
					bRet = (string)oValue != "1";
				rkSet.Close();
			}
			catch {}

			return bRet;
		}

		public static bool PolicyAllowsRecoverFromOtherComputers()
		{
			// Return true if there is no policy
            if ( ! InitFKEA() )
                return true;

			try
			{
				var rkSet = Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_USERCONTROL_KEY);
				// The stored text is lower-cased to match the enum member names. A value that does
				// not parse ends in the catch and allows recovery.
				var sValue = ((string)rkSet.GetValue(
									"recoverfromother",
									FKEA_RecoverFromOther.all.ToString())
							 ).ToLower();
				rkSet.Close();

				// Give 'em what the policy says
				var rfoValue =
					(FKEA_RecoverFromOther)
						 Enum.Parse(typeof(FKEA_RecoverFromOther), sValue);

				switch(rfoValue) 
				{
					case FKEA_RecoverFromOther.undefined:
					case FKEA_RecoverFromOther.all:
						return true;

					case FKEA_RecoverFromOther.none:
						return false;

					// Allowed for members of the local administrators role or for SYSTEM.
					case FKEA_RecoverFromOther.anyadmin:
						var nonAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent());
						return 
							nonAdmin.IsInRole(WindowsBuiltInRole.Administrator) 
							|| WindowsIdentity.GetCurrent().IsSystem;
						
					// Allowed when any group SID of the current identity ends in "-512".
					case FKEA_RecoverFromOther.domainadmin:
						var me = WindowsIdentity.GetCurrent();
						foreach (var mygroup in me.Groups)
						{
							if (((IdentityReference)mygroup).Value.EndsWith("-512"))
								return true;
						}
						return false;

					// default is all
					default:
						return true;
				}
			}
			catch
			{
				// just be permissive
				return true;
			}
		}

		public static bool  PolicyAllowsViewing(string sPolicy)
		{
			if ( ! InitFKEA() )
				return true;			// Not a managed system, OK by me

			sPolicy = sPolicy.Trim().ToLower();

			try
			{
				var rkSet = Registry.LocalMachine.OpenSubKey(
									FKSync.REGISTRY_USERCONTROL_KEY);
				// A missing value gives the boxed enum default, whose string cast throws, and the
				// catch returns true; "hide" returns false.
				var sValue = ((string)rkSet.GetValue(
													sPolicy,
													FKEnterprise.FKEA_ControlPolicy.view
													)).ToLower();
				
				rkSet.Close();
				return (sValue == FKEnterprise.FKEA_ControlPolicy.view.ToString().ToLower())
					   || (sValue == FKEnterprise.FKEA_ControlPolicy.full.ToString().ToLower())
					   || (sValue == FKEnterprise.FKEA_ControlPolicy.add.ToString().ToLower());
			}
			catch{
				// Bad values? Let 'em see it; can't do nothin' 'bout it... 
				return true;
			}
		}


		public static void ProcessPolicyElement(XmlNodeReader nodeReader,
												FKEnterprise.FKEA_Policy xPolicy)
		{
			// Fills xPolicy from the element the reader is on; element names not listed here are
			// ignored. The Data Vault and open file cases read ahead for child elements and, on
			// reaching another element, process it by recursion and stop, so one call can use up
			// several siblings.
			switch(nodeReader.Name)
			{	
				case FKEnterprise.FKEA_Configuration.NAME:
					ReadFKEA_Configuration(nodeReader, xPolicy.Configuration);
				break;

				case FKEnterprise.FKEA_FileProtectionPolicy.NAME:
				{
					// Required attributes throw XmlException when missing. Type words are
					// case-sensitive: "number" becomes Keep, and "none", "all" and "days" are
					// capitalized, so "days" gives "Days" and "Days" throws.
					FKEnterprise.FKEA_FileProtectionPolicy fileprotectionpolicy =
						new FKEnterprise.FKEA_FileProtectionPolicy();
					if (!nodeReader.MoveToAttribute("name"))
						throw(new XmlException("No name"));
					fileprotectionpolicy.Name = nodeReader.Value;
					if (!nodeReader.MoveToAttribute("existingtype"))
						throw(new XmlException("No existingtype"));
					switch(nodeReader.Value)
					{
						case "number":
							fileprotectionpolicy.VerType = "Keep";
							break;
						case "none":
						case "all":
						case "days":
							fileprotectionpolicy.VerType = char.ToUpper(nodeReader.Value[0])
								+ nodeReader.Value.Substring(1);
							break; 

						default:
							throw(new XmlException("Invalid type string: " + nodeReader.Value));
					}
					if (!nodeReader.MoveToAttribute("existingvalue"))
						throw(new XmlException("No existingvalue"));
					fileprotectionpolicy.VerValue =
						XmlConvert.ToInt32(nodeReader.Value);
					// The disabled attribute is optional here; without it the policy stays
					// enabled.
					if (nodeReader.MoveToAttribute("disabled"))
						fileprotectionpolicy.Enabled = !XmlConvert.ToBoolean(nodeReader.Value);
					if (!nodeReader.MoveToAttribute("deletedtype"))
						throw(new XmlException("No deletedtype"));
					switch(nodeReader.Value)
					{
						case "number":
							fileprotectionpolicy.ResType = "Keep";
							break;
						case "none":
						case "all":
						case "days":
							fileprotectionpolicy.ResType = char.ToUpper(nodeReader.Value[0])
								+ nodeReader.Value.Substring(1);
							break; 

						default:
							throw(new XmlException("Invalid type string: " + nodeReader.Value));

					}
					if (!nodeReader.MoveToAttribute("deletedvalue"))
						throw(new XmlException("No deletedvalue"));
					fileprotectionpolicy.ResValue =
						XmlConvert.ToInt32(nodeReader.Value);
					if (!nodeReader.MoveToAttribute("filetypes"))
						throw(new XmlException("No filetypes"));

                    // Extensions are separated by bars, so "doc|xls" adds two entries. An
                    // extension already mapped by an earlier policy is moved to this one.
                    var sTypeArray = (nodeReader.Value).Split('|');
					foreach (string type in sTypeArray )
					{
						if (xPolicy.FileTypes.ContainsKey(type))
							xPolicy.FileTypes[type]=
								fileprotectionpolicy;
						else
							xPolicy.FileTypes.Add(type,
								fileprotectionpolicy);
					}

					xPolicy.FileProtectionPolicies.Add(fileprotectionpolicy);
				}
				break;

				case FKEnterprise.FKEA_BackupLocationPolicy.NAME:
				{
					FKEnterprise.FKEA_BackupLocationPolicy backuplocationpolicy =
						new FKEnterprise.FKEA_BackupLocationPolicy();
					if (!nodeReader.MoveToAttribute("name"))
						throw(new XmlException("No name"));
					backuplocationpolicy.Name = nodeReader.Value;
					if (!nodeReader.MoveToAttribute("destination"))
						throw(new XmlException("No destination"));

					// Trailing backslashes are removed, a bare drive such as "D:" gets its root
					// back as "D:\", and anything shorter than three characters throws. The
					// escaped form is then decoded and turned into a local or UNC path, so "%20"
					// becomes a space.
					var dest = nodeReader.Value.TrimEnd('\\');
					if (dest.Length == 2 && dest[1] == ':')
						dest += @"\";
					if (dest.Length < 3)
						throw(new XmlException("Invalid destination: " + nodeReader.Value));

					var dest2 = new Uri(Uri.UnescapeDataString(dest));
					backuplocationpolicy.Destination = dest2.LocalPath;
					if (!nodeReader.MoveToAttribute("username"))
						throw(new XmlException("No username"));
					backuplocationpolicy.Username = nodeReader.Value;
					if (!nodeReader.MoveToAttribute("users"))
						throw(new XmlException("No users"));

					var sEnum = nodeReader.Value;

					// Only the exact lower-case names all, defaults and groups are accepted.
					if (!Enum.IsDefined(typeof(FKEnterprise.FKEA_BackupLocationUsers), sEnum))
						throw(new XmlException("Bad users value for " + backuplocationpolicy.Name
							+ ": " + sEnum));

					backuplocationpolicy.Users =
						(FKEnterprise.FKEA_BackupLocationUsers)
						Enum.Parse(typeof(FKEnterprise.FKEA_BackupLocationUsers),
									sEnum);

					if (!nodeReader.MoveToAttribute("password"))
						throw(new XmlException("No password"));
					backuplocationpolicy.EncPassword = nodeReader.Value;
					// Unlike file protection policies, disabled is required for a Data Vault.
					if (!nodeReader.MoveToAttribute("disabled"))
						throw(new XmlException("No disabled"));
					backuplocationpolicy.Disabled =
						XmlConvert.ToBoolean(nodeReader.Value);
					if (!nodeReader.MoveToAttribute("cleanupmachine"))
						throw(new XmlException("No cleanupmachine"));
					backuplocationpolicy.CleanupMachine = nodeReader.Value;
					if (!nodeReader.MoveToAttribute("copycurrentfile"))
						throw(new XmlException("No CopyCurrentFile"));
					backuplocationpolicy.CopyCurrent =
						XmlConvert.ToBoolean(nodeReader.Value);
					if (!nodeReader.MoveToAttribute("copyversions"))
						throw(new XmlException("No CopyVersions"));
					backuplocationpolicy.CopyVersions =
						XmlConvert.ToBoolean(nodeReader.Value);
					if (nodeReader.MoveToAttribute("compresscurrentfile"))
						backuplocationpolicy.CompressCurrentFile =
							XmlConvert.ToBoolean(nodeReader.Value);
					if (nodeReader.MoveToAttribute("compressofp"))
						backuplocationpolicy.CompressOFP =
							XmlConvert.ToBoolean(nodeReader.Value);
					if (nodeReader.MoveToAttribute("reducedsecurity"))
						backuplocationpolicy.ReducedSecurity =
							XmlConvert.ToBoolean(nodeReader.Value);
					if (nodeReader.MoveToAttribute("recurringverification"))
						backuplocationpolicy.RecurringVerification = nodeReader.Value;
					// When both quota attributes are present, quota is read last and wins.
					if (nodeReader.MoveToAttribute("cfpquota")) // compatible with 2.0 and earlier
						backuplocationpolicy.Quota = XmlConvert.ToInt64(nodeReader.Value);
					if (nodeReader.MoveToAttribute("quota")) // 2.5 and later
						backuplocationpolicy.Quota = XmlConvert.ToInt64(nodeReader.Value);
					if (nodeReader.MoveToAttribute("sequence"))
						backuplocationpolicy.SequenceNumber = XmlConvert.ToInt32(nodeReader.Value);
					// Initial copy is enabled by any non-empty attribute text; the value is not
					// parsed as a boolean.
					if (nodeReader.MoveToAttribute("initialcopy"))
						backuplocationpolicy.InitialCopyEnabled = nodeReader.Value.Length > 0;

					// Networks are comma-separated address/netmask pairs, and an entry without
					// exactly one slash is skipped.
					if (nodeReader.MoveToAttribute("networks"))
					{
						var asNetworks = (nodeReader.Value).Split(',');

						foreach (var sNetwork in asNetworks)
						{
							var asIPNNetmask = (sNetwork).Split('/');

							if (asIPNNetmask.Length != 2)
								continue;

							var network = new FKEnterprise.FKEA_Network();
							network.IPAddress = asIPNNetmask[0];
							network.Netmask = asIPNNetmask[1];
							backuplocationpolicy.Networks.Add(network);
						}
					}
					// Reads following nodes: each usergroup element needs an id and a name.
					// Another element is processed by recursion and ends the loop, and any
					// non-element node ends it too.
					while (nodeReader.Read())
					{
						if (XmlNodeType.Element == nodeReader.NodeType
							&& nodeReader.Name == FKEnterprise.FKEA_UserGroup.NAME)
						{
							var usergroup = new FKEnterprise.FKEA_UserGroup();
							if (!nodeReader.MoveToAttribute("id"))
								throw(new XmlException("No id"));
							usergroup.ID = nodeReader.Value;
							if (!nodeReader.MoveToAttribute("name"))
								throw(new XmlException("No name"));
							usergroup.Name = nodeReader.Value;
							backuplocationpolicy.UserGroups.Add(usergroup);
						}
						else if (XmlNodeType.Element == nodeReader.NodeType)
						{
							ProcessPolicyElement(nodeReader, xPolicy);
							break;
						}
						else break;
					}

					xPolicy.BackupLocationPolicies.Add(backuplocationpolicy);
				}
				break;

				case FKEnterprise.FKEA_ExclusionPolicy.NAME:

					// A token spec can expand to several exclusion patterns, and all of them are
					// added.
					xPolicy.GlobalExclusions.AddRange(BuildPatternFromXML(nodeReader,xPolicy.xTokens));

					break;

				case FKEnterprise.FKEA_OpenFilePolicy.NAME:
				{
					FKEA_OpenFilePolicy ofpolicy =
						new FKEA_OpenFilePolicy();

					if (!nodeReader.MoveToAttribute("name"))
						throw(new XmlException("No name"));

					ofpolicy.PolicyName = nodeReader.Value;

					if (!nodeReader.MoveToAttribute("disabled"))
						throw(new XmlException("No disabled"));

					// The disabled attribute is required and its inverse becomes Enabled.
					ofpolicy.Enabled = !XmlConvert.ToBoolean(nodeReader.Value);

					if (!nodeReader.MoveToAttribute("quiescentseconds"))
						throw(new XmlException("No QuiescentSeconds"));

					ofpolicy.QuiescentSeconds =	XmlConvert.ToInt32(nodeReader.Value);

					// Without a sequence attribute the group keeps -1.
					if (nodeReader.MoveToAttribute("sequence"))
						ofpolicy.SequenceNumber = 
							XmlConvert.ToInt32(nodeReader.Value);

					if (!nodeReader.MoveToAttribute("existingtype"))
						throw(new XmlException("No existingtype"));

					// The type words map straight to FKTYPE members, with "number" meaning Keep;
					// any other word throws.
					switch(nodeReader.Value)
					{
						case "number":
							ofpolicy.Policy.VerType = FKTYPE.Keep;
							break;
						case "none":
							ofpolicy.Policy.VerType = FKTYPE.None;
							break;
						case "all":
							ofpolicy.Policy.VerType = FKTYPE.All;
							break;
						case "days":
							ofpolicy.Policy.VerType = FKTYPE.Days;
							break;

						default:
							throw(new XmlException("Invalid type string: " + nodeReader.Value));
					}
					if (!nodeReader.MoveToAttribute("existingvalue"))
						throw(new XmlException("No existingvalue"));
					ofpolicy.Policy.VerValue =
						XmlConvert.ToInt32(nodeReader.Value);
					if (!nodeReader.MoveToAttribute("deletedtype"))
						throw(new XmlException("No deletedtype"));
					switch(nodeReader.Value)
					{
						case "number":
							ofpolicy.Policy.ResType = FKTYPE.Keep;
							break;
						case "none":
							ofpolicy.Policy.ResType = FKTYPE.None;
							break;
						case "all":
							ofpolicy.Policy.ResType = FKTYPE.All;
							break;
						case "days":
							ofpolicy.Policy.ResType = FKTYPE.Days;
							break;

						default:
							throw(new XmlException("Invalid type string: " + nodeReader.Value));

					}
					if (!nodeReader.MoveToAttribute("deletedvalue"))
						throw(new XmlException("No deletedvalue"));
					ofpolicy.Policy.ResValue =
						XmlConvert.ToInt32(nodeReader.Value);

					// Collects filespec and exclusion child elements the same way the Data Vault
					// case collects user groups, including the recursion on any other element.
					while (nodeReader.Read())
					{
						if (XmlNodeType.Element == nodeReader.NodeType
							&& nodeReader.Name == FKEnterprise.FKEA_OpenFilePolicy.OFP_FILESPEC_NAME)
						{
							ofpolicy.FileSpecs.AddRange(
								BuildPatternFromXML(nodeReader,xPolicy.xTokens));
						}
						else if (XmlNodeType.Element == nodeReader.NodeType
							&& nodeReader.Name == FKEnterprise.FKEA_OpenFilePolicy.OFP_EXCLUSION_NAME)
						{
							ofpolicy.Exclusions.AddRange(
								BuildPatternFromXML(nodeReader,xPolicy.xTokens));
						}
						else if (XmlNodeType.Element == nodeReader.NodeType)
						{
							ProcessPolicyElement(nodeReader, xPolicy);
							break;
						}
						else break;
					}

                    // The filespec count is checked only after the child elements are read, so a
                    // group with no filespec throws here.
                    if (ofpolicy.FileSpecs.Count == 0)
                        throw(new XmlException("No openfilefilespec"));

                    ofpolicy.Source = FKSOURCE.Policy;
                    xPolicy.OpenFilePolicies.Add(ofpolicy);
				}

				break;

				case FKEnterprise.FKEA_CleanupPolicy.NAME:
				{
					FKEnterprise.FKEA_CleanupPolicy cleanuppolicy =
						new FKEnterprise.FKEA_CleanupPolicy();
					if (!nodeReader.MoveToAttribute("localinterval"))
						throw(new XmlException("No localinterval"));
					
					// The interval is given in hours, so "2" is stored as 120 minutes.
					cleanuppolicy.LocalIntervalMinutes =
						XmlConvert.ToInt32(nodeReader.Value) * 60;
					
					if (!nodeReader.MoveToAttribute("remotedays"))
						throw(new XmlException("No remotedays"));
					
					cleanuppolicy.RemoteDays = nodeReader.Value;
					
					if (!nodeReader.MoveToAttribute("remotestart"))
						throw(new XmlException("No remotestart"));
					
					var sHour = nodeReader.Value;
					// The start must be four digits in hours-and-minutes form, so "0230" becomes
					// 2:30.
					if (sHour.Length != 4 || !FKFilename.IsNumeric(sHour))
						throw(new XmlException("Invalid remote cleanup time specification: " + sHour));

					cleanuppolicy.RemoteTime = new TimeSpan(
						int.Parse(sHour.Substring(0, 2)),
						int.Parse(sHour.Substring(2, 2)),
						0);

					xPolicy.CleanupPolicy = cleanuppolicy;
				}

				break;

				case FKEnterprise.FKEA_UserControlPolicy.NAME:

					// Every attribute of the element is read by index. recoverfromother must name
					// a member of its enum exactly, the listed areas must name a
					// FKEA_ControlPolicy member, and any other attribute is skipped.
					for (var iUserControl = 0; 
						 iUserControl < nodeReader.AttributeCount;
						 iUserControl++)
					{
						nodeReader.MoveToAttribute(iUserControl);

						var sLocalPolicy = nodeReader.Name;
						var sValue = nodeReader.Value;

						if (@"recoverfromother" == sLocalPolicy)
						{
							if (!Enum.IsDefined(typeof(FKEnterprise.FKEA_RecoverFromOther), sValue))
								throw (new XmlException(
									@"Bad UserControl value for " + sLocalPolicy + @": " + sValue));

							xPolicy.UserControlPolicy.RecoverFromOther =
								(FKEnterprise.FKEA_RecoverFromOther)
								Enum.Parse(typeof (FKEnterprise.FKEA_RecoverFromOther), sValue);
						}
						else if (Array.IndexOf(FKEnterprise.FKEA_UserControlPolicy.CONTROL_POLICIES,
												sLocalPolicy) >= 0)
						{
							// validate the value for an enum, then save it as an enum

							if (!Enum.IsDefined(typeof(FKEnterprise.FKEA_ControlPolicy), sValue))
								throw (new XmlException(
									@"Bad UserControl value for " + sLocalPolicy + @": " + sValue));

							var xValue = (FKEnterprise.FKEA_ControlPolicy)
										 Enum.Parse(typeof (FKEnterprise.FKEA_ControlPolicy), sValue);

							if (xPolicy.UserControlPolicy.HashControlPolicy.ContainsKey(sLocalPolicy))
								xPolicy.UserControlPolicy.HashControlPolicy[sLocalPolicy] = xValue;
							else
								xPolicy.UserControlPolicy.HashControlPolicy.Add(sLocalPolicy, xValue);
						}
					}

					break;
		}
		return;
	}

		public static void ReadFKEA_Configuration(XmlNodeReader nodeReader,
												  FKEnterprise.FKEA_Configuration xConfiguration)
		{
			// policyversion, lastpolicychange and agentversion are required and throw when
			// missing; every other attribute is optional and leaves its default.
			if (!nodeReader.MoveToAttribute("policyversion"))
				throw(new XmlException("No policyversion"));
			xConfiguration.PolicyVersion = nodeReader.Value;

			if (!nodeReader.MoveToAttribute("lastpolicychange"))
				throw(new XmlException("No lastpolicychange"));
			// RoundtripKind keeps the kind and offset written by the server.
			xConfiguration.LastPolicyChangeServerTime =
				XmlConvert.ToDateTime(nodeReader.Value,
									  XmlDateTimeSerializationMode.RoundtripKind);
			// Without a UTC attribute, the server time is converted with ToUniversalTime, which
			// treats an unspecified kind as local time.
			if (nodeReader.MoveToAttribute("lastpolicychangeutc"))
				xConfiguration.LastPolicyChangeUtc = 
					XmlConvert.ToDateTime(nodeReader.Value,
										  XmlDateTimeSerializationMode.RoundtripKind);
			else
				xConfiguration.LastPolicyChangeUtc =
					xConfiguration.LastPolicyChangeServerTime.ToUniversalTime();

			if (!nodeReader.MoveToAttribute("agentversion"))
				throw(new XmlException("No AgentVersion"));
			xConfiguration.AgentVersion = nodeReader.Value;

			if (nodeReader.MoveToAttribute("allowagentrollback"))
				xConfiguration.AllowAgentRollback = XmlConvert.ToBoolean(nodeReader.Value);

			if (nodeReader.MoveToAttribute("updateenabled"))
				xConfiguration.UpdateEnabled = XmlConvert.ToBoolean(nodeReader.Value);

			if (nodeReader.MoveToAttribute("excluderemote"))
				xConfiguration.ExcludeRemote = XmlConvert.ToBoolean(nodeReader.Value);

			if (nodeReader.MoveToAttribute("excluderemovable"))
				xConfiguration.ExcludeRemovable = XmlConvert.ToBoolean(nodeReader.Value);

			if (nodeReader.MoveToAttribute("serverversion"))
				xConfiguration.PolicyServerVersion = nodeReader.Value;

			if (nodeReader.MoveToAttribute("secret"))
				xConfiguration.Secret = nodeReader.Value;

			if (nodeReader.MoveToAttribute("busythresholdcount"))
				xConfiguration.BusyThresholdCount = 
					XmlConvert.ToInt32(nodeReader.Value);

			if (nodeReader.MoveToAttribute("busythresholdmsec"))
				xConfiguration.BusyThresholdMsec = 
					XmlConvert.ToInt32(nodeReader.Value);

			if (nodeReader.MoveToAttribute("busywaitseconds"))
				xConfiguration.BusyWaitSeconds = 
					XmlConvert.ToInt32(nodeReader.Value);

			if (nodeReader.MoveToAttribute("cfpmorefilessequence"))
				xConfiguration.CFPMoreFilesSequence = 
					XmlConvert.ToInt32(nodeReader.Value);

			if (nodeReader.MoveToAttribute("cfplessfilessequence"))
				xConfiguration.CFPLessFilesSequence = 
					XmlConvert.ToInt32(nodeReader.Value);

			if (nodeReader.MoveToAttribute("sfpmorefilessequence"))
				xConfiguration.SFPMoreFilesSequence = 
					XmlConvert.ToInt32(nodeReader.Value);

			if (nodeReader.MoveToAttribute("sfplessfilessequence"))
				xConfiguration.SFPLessFilesSequence = 
					XmlConvert.ToInt32(nodeReader.Value);

			return;
		}


		public static bool  SendBLStatusToFKEA(
						FKEnterprise.BackupLocationStatus xStatus, 
						out string sErrorMessage,
						out bool bNewPolicies)
		{
			// Checks that the machine is managed before sending.
			return FKEnterprise.SendBLStatusToFKEA(xStatus, out sErrorMessage,
												   out bNewPolicies, true);
		}


		public static bool  SendBLStatusToFKEA(
						FKEnterprise.BackupLocationStatus xStatus, 
						out string sErrorMessage,
						out bool bNewPolicies,
						bool bCheckFKEA)
		{
			var unames = new List<string>();
			EvviRix.FKCentral.FKCentral FK_Central = null;
			StringWriter stringWriter = null;
			XmlTextWriter xmlWriter = null;
			XmlDocument xmlDocument = null;
			bNewPolicies = false;
		
			sErrorMessage = "";

			// With bCheckFKEA false the managed check is skipped and the current gsFKCentralUrl is
			// used as it stands.
			if (bCheckFKEA && !InitFKEA())
				return false;

			// An empty list returns false without contacting the server.
			if (xStatus.BackupLocations.Count == 0)
				return false;

			FK_Central = new EvviRix.FKCentral.FKCentral();
			FK_Central.Url = FKEnterprise.gsFKCentralUrl;

			// The XML is written outside any try, so an exception while building it reaches the
			// caller.
			stringWriter  = new StringWriter();
			xmlWriter = new XmlTextWriter(stringWriter);
			xmlWriter.Namespaces = true;
			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("backuplocationstatus", "http://schemas.vault-agent.example/backuplocationstatus");
			xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			xmlWriter.WriteAttributeString("xsi:schemaLocation", 
											"http://schemas.vault-agent.example/backuplocationstatus http://schemas.vault-agent.example/backuplocationstatus.xsd");

			// Each report starts with the client's machine, version, keys and policy timestamps.
			WriteClientConfiguration(xmlWriter);

			Int32 iCount = 0;

			foreach (var xBackupLocation in xStatus.BackupLocations)
			{
				xmlWriter.WriteStartElement("backuplocation");
				xmlWriter.WriteAttributeString("name", xBackupLocation.Name);
				xmlWriter.WriteAttributeString("path", xBackupLocation.Path);

				iCount++;
				// unames keeps each Data Vault name once, for the log line at the end.
				if (!unames.Contains(xBackupLocation.Name))
					unames.Add(xBackupLocation.Name);

				// machinecount is the 1-based position in the list and machinetotal the list size,
				// so three entries send 1, 2 and 3, each with 3.
				xmlWriter.WriteAttributeString("machinecount", iCount.ToString());
				xmlWriter.WriteAttributeString("machinetotal", xStatus.BackupLocations.Count.ToString());
				xmlWriter.WriteAttributeString("freespace", XmlConvert.ToString(xBackupLocation.xStats.lFreeSpace));
				xmlWriter.WriteAttributeString("totalspace", XmlConvert.ToString(xBackupLocation.xStats.lVolumeSize));

				// Repository statistics

				xmlWriter.WriteAttributeString("versioncount", XmlConvert.ToString(xBackupLocation.xStats.iNumVersions));
				xmlWriter.WriteAttributeString("filecount", XmlConvert.ToString(xBackupLocation.xStats.iNumFiles));
				xmlWriter.WriteAttributeString("versionspace", XmlConvert.ToString(xBackupLocation.xStats.lSpaceUsedByVersions));
				xmlWriter.WriteAttributeString("repositoryspace", XmlConvert.ToString(xBackupLocation.xStats.lSpaceUsedByVersions));
				xmlWriter.WriteAttributeString("cfpfiles", XmlConvert.ToString(xBackupLocation.xStats.iCFPFiles));
				xmlWriter.WriteAttributeString("cfpfileswithversions", XmlConvert.ToString(xBackupLocation.xStats.iCFPFilesWithVersions));
				xmlWriter.WriteAttributeString("cfpfilespace", XmlConvert.ToString(xBackupLocation.xStats.lCFPFileSpace));
				xmlWriter.WriteAttributeString("cfpversions", XmlConvert.ToString(xBackupLocation.xStats.iCFPVersions));
				xmlWriter.WriteAttributeString("cfpversionspace", XmlConvert.ToString(xBackupLocation.xStats.lCFPVersionSpace));
				xmlWriter.WriteAttributeString("ofpbaselines", XmlConvert.ToString(xBackupLocation.xStats.iOFPBaselines));
				xmlWriter.WriteAttributeString("ofpbaselinechunks", XmlConvert.ToString(xBackupLocation.xStats.iOFPBaselineChunks));
				xmlWriter.WriteAttributeString("ofpbaselinespace", XmlConvert.ToString(xBackupLocation.xStats.lOFPBaselineSpace));
				xmlWriter.WriteAttributeString("ofpbaselineswithpatches", XmlConvert.ToString(xBackupLocation.xStats.iOFPBaselinesWithPatches));
				xmlWriter.WriteAttributeString("ofppatches", XmlConvert.ToString(xBackupLocation.xStats.iOFPPatches));
				xmlWriter.WriteAttributeString("ofppatchchunks", XmlConvert.ToString(xBackupLocation.xStats.iOFPPatchChunks));
				xmlWriter.WriteAttributeString("ofppatchspace", XmlConvert.ToString(xBackupLocation.xStats.lOFPPatchSpace));
				xmlWriter.WriteAttributeString("ofpquota", XmlConvert.ToString(xBackupLocation.xStats.lOFPQuotaUsed));
				xmlWriter.WriteAttributeString("cfpquota", XmlConvert.ToString(xBackupLocation.xStats.lCFPQuotaUsed));

				xmlWriter.WriteEndElement();
			}
			
			xmlWriter.WriteEndDocument();
			xmlWriter.Close();

			// The written text is parsed back into an XmlDocument, which is the type the web
			// method takes.
			xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(stringWriter.ToString());
			stringWriter.Close();

			FKEA_Configuration FKEA_Config = new FKEA_Configuration();

			XmlNodeReader nodeReader = null;
			XmlNode configNode = null;

			try
			{
				// Send to remote server

				configNode = FK_Central.LogBackupLocationStatus(xmlDocument);
				nodeReader = new XmlNodeReader(configNode);

				if (!nodeReader.Read())
					return false;

				if (XmlNodeType.Element != nodeReader.NodeType || 
					"configuration"	!= nodeReader.Name)
				{
					sErrorMessage = @"Unexpected first NodeType in LogBackupLocationStatus: " 
									+ nodeReader.NodeType	+ @", " + nodeReader.Name 
									+ @"=" + nodeReader.Value;
						return false;
				}

				// The reply is a configuration element. Policies are fetched through the service
				// only when its change time is later than the stored one, and the agent update
				// check follows.
				ReadFKEA_Configuration(nodeReader, FKEA_Config);

				// Don't bother to ask for new policies via the service 
				// unless the policy timestamp has changed.

				if (FKEA_Config.LastPolicyChangeUtc > FKEnterprise.gdatePolicyTimestampUtc)
					bNewPolicies = GetPoliciesFromService(out sErrorMessage);

				// Check for agent update

				if (FKEA_Config.UpdateEnabled)
					CheckForAgentUpdate(FKEA_Config.AgentVersion,
										FKEA_Config.AllowAgentRollback);
			}

			catch (Exception e)
			{
				sErrorMessage = @"Failed to send Data Vault Status to FKEA: " + e.ToString();
				return false;
			}

			// The log counts every entry, while unames lists each Data Vault name once.
			var sLogString = "Sent DV cleanup status to Policy Server for "
							 + xStatus.BackupLocations.Count
							 + " machines to DVs " + string.Join(", ", unames.ToArray());
			FKLogging.FKLog(sLogString, FKLogging.SEVERITY.Debug,
				FKLogging.CATEGORY.Cleanup);
			return true;
		}

		public static bool SendHealthToFKEA(FKEnterprise.ClientHealth xClient, 
										out string sErrorMessage,
										out bool bNewPolicies)
		{
			EvviRix.FKCentral.FKCentral FK_Central = null;
			StringWriter stringWriter = null;
			XmlTextWriter xmlWriter = null;
			XmlDocument xmlDocument = null;

			bNewPolicies = false;
			sErrorMessage = "";

			// Unlike SendBLStatusToFKEA, this always requires a managed machine.
			if (!InitFKEA())
				return false;

			FK_Central = new EvviRix.FKCentral.FKCentral();
			FK_Central.Url = FKEnterprise.gsFKCentralUrl;

			stringWriter  = new StringWriter();
			xmlWriter = new XmlTextWriter(stringWriter);
			xmlWriter.Namespaces = true;
			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("clienthealth", "http://schemas.vault-agent.example/clienthealth");
			xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			xmlWriter.WriteAttributeString("xsi:schemaLocation", 
											"http://schemas.vault-agent.example/clienthealth http://schemas.vault-agent.example/clienthealth.xsd");

			WriteClientConfiguration(xmlWriter);

			// The local repository statistics go first, as one clientrepository element.
			var backupLocation = xClient.VersionStore;
			xmlWriter.WriteStartElement("clientrepository");
			xmlWriter.WriteAttributeString("path", backupLocation.Path);
			xmlWriter.WriteAttributeString("freespace", XmlConvert.ToString(backupLocation.xStats.lFreeSpace));
			xmlWriter.WriteAttributeString("totalspace", XmlConvert.ToString(backupLocation.xStats.lVolumeSize));
			xmlWriter.WriteAttributeString("versioncount", XmlConvert.ToString(backupLocation.xStats.iNumVersions));
			xmlWriter.WriteAttributeString("filecount", XmlConvert.ToString(backupLocation.xStats.iNumFiles));
			xmlWriter.WriteAttributeString("versionspace", XmlConvert.ToString(backupLocation.xStats.lSpaceUsedByVersions));
			xmlWriter.WriteAttributeString("repositoryspace", XmlConvert.ToString(backupLocation.xStats.lSpaceUsedByVersions));
			xmlWriter.WriteAttributeString("cfpfiles", XmlConvert.ToString(backupLocation.xStats.iCFPFiles));
			xmlWriter.WriteAttributeString("cfpfileswithversions", XmlConvert.ToString(backupLocation.xStats.iCFPFilesWithVersions));
			xmlWriter.WriteAttributeString("cfpfilespace", XmlConvert.ToString(backupLocation.xStats.lCFPFileSpace));
			xmlWriter.WriteAttributeString("cfpversions", XmlConvert.ToString(backupLocation.xStats.iCFPVersions));
			xmlWriter.WriteAttributeString("cfpversionspace", XmlConvert.ToString(backupLocation.xStats.lCFPVersionSpace));
			xmlWriter.WriteAttributeString("ofpbaselines", XmlConvert.ToString(backupLocation.xStats.iOFPBaselines));
			xmlWriter.WriteAttributeString("ofpbaselinechunks", XmlConvert.ToString(backupLocation.xStats.iOFPBaselineChunks));
			xmlWriter.WriteAttributeString("ofpbaselinespace", XmlConvert.ToString(backupLocation.xStats.lOFPBaselineSpace));
			xmlWriter.WriteAttributeString("ofpbaselineswithpatches", XmlConvert.ToString(backupLocation.xStats.iOFPBaselinesWithPatches));
			xmlWriter.WriteAttributeString("ofppatches", XmlConvert.ToString(backupLocation.xStats.iOFPPatches));
			xmlWriter.WriteAttributeString("ofppatchchunks", XmlConvert.ToString(backupLocation.xStats.iOFPPatchChunks));
			xmlWriter.WriteAttributeString("ofppatchspace", XmlConvert.ToString(backupLocation.xStats.lOFPPatchSpace));
			xmlWriter.WriteAttributeString("ofpquota", XmlConvert.ToString(backupLocation.xStats.lOFPQuotaUsed));
			xmlWriter.WriteAttributeString("cfpquota", XmlConvert.ToString(backupLocation.xStats.lCFPQuotaUsed));
			xmlWriter.WriteEndElement();

			foreach (var xBackupLocation in xClient.BackupActivity)
			{
				// Bytes and counts are added together only to test for zero. An entry with one
				// error and nothing copied is still sent.
				var lTotal = xBackupLocation.CFPBaselineBytes
				             + xBackupLocation.CFPBaselinesCopied
				             + xBackupLocation.CFPVersionBytes
				             + xBackupLocation.CFPVersionsCopied
				             + xBackupLocation.OFPBaselineBytes
				             + xBackupLocation.OFPBaselinesCopied
				             + xBackupLocation.OFPVersionBytes
				             + xBackupLocation.OFPVersionsCopied
				             + xBackupLocation.ErrorCount;

				if (0 == lTotal)
					continue;

				xmlWriter.WriteStartElement("backuplocationactivity");
				xmlWriter.WriteAttributeString("name", xBackupLocation.Name);
				xmlWriter.WriteAttributeString("cfpbaselinebytes", XmlConvert.ToString(xBackupLocation.CFPBaselineBytes));
				xmlWriter.WriteAttributeString("cfpbaselinescopied", XmlConvert.ToString(xBackupLocation.CFPBaselinesCopied));
				xmlWriter.WriteAttributeString("cfpversionbytes", XmlConvert.ToString(xBackupLocation.CFPVersionBytes));
				xmlWriter.WriteAttributeString("cfpversionscopied", XmlConvert.ToString(xBackupLocation.CFPVersionsCopied));
				xmlWriter.WriteAttributeString("cfpfilesqueued", XmlConvert.ToString(xBackupLocation.CFPFilesQueued));
				xmlWriter.WriteAttributeString("isuserdefined", XmlConvert.ToString(xBackupLocation.IsUserDefined));
				xmlWriter.WriteAttributeString("ofpbaselinebytes", XmlConvert.ToString(xBackupLocation.OFPBaselineBytes));
				xmlWriter.WriteAttributeString("ofpbaselinescopied", XmlConvert.ToString(xBackupLocation.OFPBaselinesCopied));
				xmlWriter.WriteAttributeString("ofpfilesqueued", XmlConvert.ToString(xBackupLocation.OFPFilesQueued));
				xmlWriter.WriteAttributeString("ofpversionbytes", XmlConvert.ToString(xBackupLocation.OFPVersionBytes));
				xmlWriter.WriteAttributeString("ofpversionscopied", XmlConvert.ToString(xBackupLocation.OFPVersionsCopied));
				xmlWriter.WriteAttributeString("errorcount", XmlConvert.ToString(xBackupLocation.ErrorCount));
				xmlWriter.WriteAttributeString("periodend", XmlConvert.ToString(xBackupLocation.PeriodEnd, XmlDateTimeSerializationMode.RoundtripKind));
				xmlWriter.WriteAttributeString("periodstart", XmlConvert.ToString(xBackupLocation.PeriodStart, XmlDateTimeSerializationMode.RoundtripKind));

				// The error details are sent only when an error code is recorded.
				if (0 != xBackupLocation.LastErrorCode)
				{
					xmlWriter.WriteAttributeString("lasterrorcode", XmlConvert.ToString(xBackupLocation.LastErrorCode));
					xmlWriter.WriteAttributeString("lasterrormessage", xBackupLocation.LastErrorMessage);
					xmlWriter.WriteAttributeString("lasterrortime", XmlConvert.ToString(xBackupLocation.LastErrorTime, XmlDateTimeSerializationMode.RoundtripKind));
				}

				xmlWriter.WriteEndElement();
			}
			
			xmlWriter.WriteEndDocument();
			xmlWriter.Close();

			xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(stringWriter.ToString());
			stringWriter.Close();

			FKEA_Configuration FKEA_Config = new FKEA_Configuration();

			XmlNodeReader nodeReader = null;

			try
			{
				var configNode = FK_Central.LogClientHealth(xmlDocument);
				nodeReader = new XmlNodeReader(configNode);

				if (!nodeReader.Read())
					return false;

				if (XmlNodeType.Element != nodeReader.NodeType || 
					"configuration"	!= nodeReader.Name)
				{
					sErrorMessage = @"Unexpected first NodeType in LogClientHealth: " 
									+ nodeReader.NodeType	+ @", " + nodeReader.Name 
									+ @"=" + nodeReader.Value;
						return false;
				}

				// Same reply handling as SendBLStatusToFKEA: a later policy time fetches policies
				// through the service, then the agent update check runs.
				ReadFKEA_Configuration(nodeReader, FKEA_Config);

				// Check for new policies

				if (FKEA_Config.LastPolicyChangeUtc > FKEnterprise.gdatePolicyTimestampUtc)
					bNewPolicies = GetPoliciesFromService(out sErrorMessage);

				// Check for agent update

				if (FKEA_Config.UpdateEnabled)
					CheckForAgentUpdate(FKEA_Config.AgentVersion,
										FKEA_Config.AllowAgentRollback);
			}

			catch (Exception e)
			{
				sErrorMessage = @"Failed to send client health to FKEA: " + e.ToString();
				return false;
			}

			return true;
		}

		public static string ServerCleanupSwitches()
		{
			// Returned whenever the table read fails or gives null or DBNull.
			var sDefaultSwitches = @"-e -f -u";

			try
			{
				var sSQL = "SELECT RemoteSwitches FROM Cleanup";

				var oResult = FKSQLite.CleanupExecuteScalar(sSQL);
				if (oResult != null && System.DBNull.Value != oResult)
					sDefaultSwitches = (string)oResult;
			}
			catch {}

			return sDefaultSwitches;
		}

		public static void SetAgentDailyCleanupSchedule(Int32 iIntervalMinutes)
		{
			// The interval is pasted into the SQL as a number, and any database error is ignored.
			var sSQL = "UPDATE Cleanup SET LocalIntervalMinutes=" + iIntervalMinutes;

			try
			{
				FKSQLite.CleanupExecuteNonQuery(sSQL);
			}
			catch {}
		}


		public static void SetAgentWeeklyCleanupSchedule(
									string sRemoteDays,
									string sStart)
		{
			// The start must be four digits, checked before the database is opened. "0300" is
			// stored as '03:00'.
			if (sStart.Length != 4
			    || !FKFilename.IsNumeric(sStart))
				throw(new ArgumentException(
					"Invalid cleanup time specification: " + sStart));

			SQLiteConnection dbLite = null;

			try
			{
				dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);

				// The days use the same Sunday-first seven-flag format as the policy write, and
				// any database error is swallowed.
				var sDays =
					(sRemoteDays.ToLower().Contains("sun") ? "1," : "0,") +
					(sRemoteDays.ToLower().Contains("mon") ? "1," : "0,") +
					(sRemoteDays.ToLower().Contains("tue") ? "1," : "0,") +
					(sRemoteDays.ToLower().Contains("wed") ? "1," : "0,") +
					(sRemoteDays.ToLower().Contains("thu") ? "1," : "0,") +
					(sRemoteDays.ToLower().Contains("fri") ? "1," : "0,") +
					(sRemoteDays.ToLower().Contains("sat") ? "1" : "0");

				var sSQL =
					"UPDATE Cleanup SET RemoteTimeOfDay='" +
					sStart.Insert(2, ":") +
					"', RemoteDaysOfWeek='" +
					sDays +
					"';";

				FKSQLite.CleanupExecuteNonQuery(dbLite, sSQL);

			}
			catch{ }

			finally
			{
				if (dbLite != null) dbLite.Close();
			}
		}

		private static void SetCleanupTask(
									ScheduledTasks xTasks,
									string sTask,
									string sProgram,
									string sParam,
									Int32 iInterval)
		{
				// iInterval is in hours. A negative value leaves the task untouched, which matches
				// the -1 that GetAgentCleanupInterval returns on failure; zero deletes the task; a
				// positive value recreates it.
				Task		xTask = null;

				if (iInterval < 0)
					return;

				try
				{
					// Wack it regardless.
					xTasks.DeleteTask(sTask);

					// And bail out if they don't want to define it.
					if (iInterval == 0)
						return;

					// DeleteTask and CreateTask errors are not caught here and reach the caller.
					xTask = xTasks.CreateTask(sTask);

					xTask.Comment = Branding.ShortProductName +
							@" task to periodically clean up the Repository";
					// Runs under the default account with no password, and does not start on
					// battery power.
					xTask.ApplicationName = sProgram;
					xTask.Parameters = sParam;

					// Default account, password both NULL
					xTask.SetAccountInformation("", null);
					xTask.Flags = TaskFlags.DontStartIfOnBatteries;

					// The first run is at the current minute of the hour iInterval hours from now,
					// daily. At 14:20 with an interval of 6 it starts at 20:20 and repeats every
					// 360 minutes over 24 hours. An interval of 24 or more repeats only daily, at
					// the hour (now + interval) falls on.
					var xTrigger = new DailyTrigger
							((Int16)System.DateTime.Now.AddHours(iInterval).Hour,
							 (Int16)System.DateTime.Now.Minute,
							 (Int16)1);
					// Repeat daily forever
					xTrigger.DurationMinutes = 24*60;

					xTrigger.IntervalMinutes = iInterval < 24 ? iInterval * 60 : 0;

					xTask.Triggers.Add(xTrigger);

					xTask.Save();

					xTask.Close();
					xTask = null;

				}

				finally { if (xTask != null) xTask.Close(); }
		}

		public static void SetDailyCleanupSchedule(string sProgram,
												   CleanupType eType,
												   Int32 iInterval)
		{
			ScheduledTasks xTasks = null;
			string			task = "";
			string			args = "";

			// A null or empty program is replaced by the installed cleanup program, which throws
			// when that file is missing.
			if (sProgram == null || sProgram.Length == 0)
				sProgram = FindCleanupProgram();

			switch (eType)
			{
				case CleanupType.local:
					task = FKEnterprise.LOCAL_CLEANUP_TASK;
					args = @"-c";
					break;

				case CleanupType.remote:
					task = FKEnterprise.REMOTE_CLEANUP_TASK;
					args = @"-e -f -u";
					break;

				case CleanupType.server:
					task = FKEnterprise.LOCALHOST_CLEANUP_TASK;
					args = @"-f -L";
					break;

				default:
					throw(new ArgumentException(
							"Invalid cleanup type."));
			}

			// Each call replaces the task of the chosen name.
			xTasks = new ScheduledTasks();

			SetCleanupTask(xTasks, task, sProgram, args, iInterval);
		}

		public static void SetServerCleanupSchedule(string sProgram)
		{
			var task = FKEnterprise.SERVER_CLEANUP_TASK;
			ScheduledTasks xTasks;
			Task xTask = null;

			if (sProgram == null || sProgram.Length == 0)
				sProgram = FindCleanupProgram();

			xTasks = new ScheduledTasks();

			try
			{
				xTasks.DeleteTask(task);

				xTask = xTasks.CreateTask(task);

				xTask.Comment = Branding.ShortProductName +
				                @" task to periodically clean up the Repository";
				xTask.ApplicationName = sProgram;
				xTask.Parameters = @"-s";

				// Default account, password both NULL
				xTask.SetAccountInformation("", null);
				xTask.Flags = TaskFlags.DontStartIfOnBatteries;

				// Starts at midnight daily and repeats every 60 minutes over the 24 hours, so it
				// runs hourly. The -s switch selects this server cleanup.
				var xTrigger = new DailyTrigger(
					(Int16) 0,
					(Int16) 0,
					(Int16) 1);

				// Repeat hourly forever
				xTrigger.DurationMinutes = 24 * 60;
				xTrigger.IntervalMinutes = 60;

				xTask.Triggers.Add(xTrigger);

				xTask.Save();

				xTask.Close();
				xTask = null;
			}
			finally { if (xTask != null) xTask.Close(); }
		}


		public static void SetWeeklyCleanupSchedule(
									string sProgram,
									CleanupType eType,
									string sDays,
									string sStart)
		{
			if (sStart.Length != 4
			    || !FKFilename.IsNumeric(sStart))
				throw(new ArgumentException(
					"Invalid cleanup time specification: " + sStart));

			// "2330" becomes 23:30; the four-digit check above guards the parsing.
			var iStartOfDay = new TimeSpan(
				int.Parse(sStart.Substring(0, 2)),
				int.Parse(sStart.Substring(2, 2)),
				0);

			SetWeeklyCleanupSchedule(sProgram, eType, sDays, iStartOfDay);
		}

		public static void SetWeeklyCleanupSchedule(
									string sProgram,
									CleanupType eType,
									string sDays,
									TimeSpan iStart)
		{
			ScheduledTasks xTasks = null;
			Task xTask = null;
			WeeklyTrigger xTrigger = null;

			// The day flags start empty and are filled from sDays below.
			var iDays = (DaysOfTheWeek)0;

			var task = "";
			var args = "";
			var comment = "";

			try
			{

				if (sProgram == null || sProgram.Length == 0)
					sProgram = FindCleanupProgram();

				switch (eType)
				{
					case CleanupType.local:
						task = LOCAL_CLEANUP_TASK;
						args = @"-c";
						comment = Branding.ShortProductName +
						          @" task to periodically clean up the Version Store";
						break;

					case CleanupType.remote:
						task = REMOTE_CLEANUP_TASK;
						args = @"-e -f -u";
						comment = Branding.ShortProductName +
						          @" task to periodically clean up a remote Data Vault";
						break;

					case CleanupType.server:
						task = LOCALHOST_CLEANUP_TASK;
						args = @"-f -L";
						comment = Branding.ShortProductName +
						          @" task to periodically clean up a Data Vault";
						break;

					default:
						throw(new ArgumentException(
							"Invalid cleanup type."));
				}

				xTasks = new ScheduledTasks();

				// The old task is deleted before the days are checked, so an empty or invalid
				// sDays throws after the deletion and leaves no task of this name.
				xTasks.DeleteTask(task);

				xTask = xTasks.CreateTask(task);

				xTask.Comment = comment;
				xTask.ApplicationName = sProgram;
				xTask.Parameters = args;

				// Default account, password both NULL
				xTask.SetAccountInformation("", null);
				xTask.Flags = TaskFlags.DontStartIfOnBatteries;

				if (sDays.Length == 0)
					throw(new ArgumentException(
						"No cleanup days were specified."));

				var asDays = sDays.Split(',');

				foreach (var sDay in asDays)
				{
					// Items are trimmed and lower-cased, so "Mon, wed" sets Monday and Wednesday;
					// any other word throws.
					switch (sDay.Trim().ToLower())
					{
						case "sun":
							iDays |= DaysOfTheWeek.Sunday;
							break;
						case "mon":
							iDays |= DaysOfTheWeek.Monday;
							break;
						case "tue":
							iDays |= DaysOfTheWeek.Tuesday;
							break;
						case "wed":
							iDays |= DaysOfTheWeek.Wednesday;
							break;
						case "thu":
							iDays |= DaysOfTheWeek.Thursday;
							break;
						case "fri":
							iDays |= DaysOfTheWeek.Friday;
							break;
						case "sat":
							iDays |= DaysOfTheWeek.Saturday;
							break;
						default:
							throw(new ArgumentException(
								"Invalid cleanup day was specified."));
					}
				}

				// Runs weekly on the chosen days at the given hour and minute.
				xTrigger = new WeeklyTrigger(
					(Int16)iStart.Hours,
					(Int16)iStart.Minutes,
					iDays,
					(Int16)1);
				xTask.Triggers.Add(xTrigger);

				xTask.Save();
			}

			finally { if (xTask != null) xTask.Close(); }
		}



		public static bool UpdatePoliciesFromFKEA(out string sErrorMessage)
		{
			// Checks the server's policy change time and applies newer policies. SYSTEM applies
			// them itself and other processes go through the service; false can mean nothing was
			// newer or the work failed.
			sErrorMessage = "";

			// Check FKEA Server for policies; return 
			// true if there was a local change.

			if (!InitFKEA())
				return false;

			// Don't try this thereafter if it ever fails, due 
			// mainly to FKEA not being so.

			if (gbDisableRetries)
				return false;

			// Don't run the updates on a cold boot. This way 
			// any running repository tasks aren't affected.

			if (gdatePolicyTimestampUtc > System.DateTime.MinValue)
			{
				// Called before SystemBootTime is read below.
				FKSync.RebootedSinceInstallation();
				// After a policy has been applied once, nothing is fetched until the system has
				// been up for 300000 ms, five minutes. The method returns true in that case
				// without contacting the server.
				if ((FKSync.SystemBootTime.AddMilliseconds(300000) 
						> System.DateTime.Now))
				{
					FKLogging.FKLog(
						"System uptime too short -- don't update policies.",
						FKLogging.SEVERITY.Debug,
						FKLogging.CATEGORY.Versions);

					return true;
				}
			}

			// Call GetPoliciesFromFKEA if the latest policy is later than the 
			// last one processed

			EvviRix.FKCentral.FKCentral FK_Central = null;

			try
			{
				FK_Central = new EvviRix.FKCentral.FKCentral();
				FK_Central.Url = FKEnterprise.gsFKCentralUrl;

				// Only a change time later than the stored one leads to a fetch.
				if (FK_Central.LastPolicyChangeUtc > FKEnterprise.gdatePolicyTimestampUtc)
				{
					var xIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();

					if (xIdentity.IsSystem)
						return GetPoliciesFromFKEA(out sErrorMessage);
					
					return GetPoliciesFromService(out sErrorMessage);
				}
			}

			catch (Exception e)
			{
				// A failed server call turns off all later tries in this process through
				// gbDisableRetries.
				gdateWhenDisabled = System.DateTime.Now;
				gbDisableRetries = true;
				sErrorMessage = e.Message;
			}

			return false;
		}

		public static void WriteClientConfiguration(XmlTextWriter xmlWriter)
		{
			// Adds the client description element that both status reports start with.
			var uOS = FKTargets.GetOSInfo();
			var fklic = new FKLicenses();

			xmlWriter.WriteStartElement("clientconfiguration");
			xmlWriter.WriteAttributeString("machine", Environment.MachineName);
			xmlWriter.WriteAttributeString("operatingsystem", uOS);

			// The policy timestamps are whatever InitFKEA last loaded, and MinValue when none was
			// stored.
			xmlWriter.WriteAttributeString("policytimestamp", XmlConvert.ToString(gdatePolicyTimestampServerTime, XmlDateTimeSerializationMode.RoundtripKind));
			xmlWriter.WriteAttributeString("policytimestamputc", XmlConvert.ToString(gdatePolicyTimestampUtc, XmlDateTimeSerializationMode.RoundtripKind));
			xmlWriter.WriteAttributeString("clientversion", FKEnterprise.gsClientVersion);
			xmlWriter.WriteAttributeString("clientmachinekey", fklic.keyMacKey.gsMacKey);
			xmlWriter.WriteAttributeString("clientlicensekey", fklic.keyLicKey.gsLicKey);
			xmlWriter.WriteAttributeString("clientactivationkey", fklic.keyAcKey.gsAcKey);
			xmlWriter.WriteAttributeString("servermachinekey", fklic.keyFKEAKey.gsMacKey);
			// The offset is taken at the current time in whole minutes, so a zone five hours
			// behind UTC sends -300.
			xmlWriter.WriteAttributeString("utcoffsetminutes", 
							XmlConvert.ToString((Int32)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes));

			xmlWriter.WriteEndElement();

			return;
		}
	}
}
