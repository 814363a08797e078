/*
 * Holds a file retention policy that combines a version rule and a resurrection rule, each a type
 * plus a number, parsed from a comma-separated settings string and written back by
 * SettingsToString. FilePolicy parses, formats and describes the policy. CleanupPolicy turns the
 * same fields into concrete limits: a kept-item count for count-based types, or a UTC cutoff time
 * for age-based types. A policy can also be built from an enterprise open-file policy record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using FortKnoxSTD;

namespace EvviRix
{
	/// <summary>
	/// Clone is shallow, so a cloned policy shares the same FileTypes list instance with the
	/// original.
	/// </summary>
	public class FilePolicy : ICloneable
	{
		public FKSOURCE FKSource;
		public FKTYPE VerType;
		public int VerValue;
		public FKTYPE ResType;
		public int ResValue;
		/// <summary>
		/// Set to false at the start of every parse and back to true only after all fields parse,
		/// so a failed parse leaves Valid false while keeping the earlier type and value fields.
		/// </summary>
		public bool Valid;
		public bool Enabled = true;
		public List<TypeInfo> FileTypes;

		private string m_PolicyName = "";
		private string m_DisplayName = "";

		/// <summary>
		/// Setting the name clears the cached display name so DisplayName looks it up again.
		/// </summary>
		public string PolicyName
		{
			get
			{
				return m_PolicyName;
			}
			set
			{
				m_PolicyName = value;
				m_DisplayName = "";
				return;
			}
		}
		/// <summary>
		/// Looked up lazily and cached, using the policy name with spaces removed as the key; for
		/// example, "Open Files" is looked up as "OpenFiles". If the lookup returns null, the raw
		/// name is used.
		/// </summary>
		public string DisplayName
		{
			get
			{
				if (m_DisplayName.Length == 0)
				{
					string sKey = this.PolicyName.Replace(" ", "");
					this.m_DisplayName = Branding.rmStrings.GetString(sKey);
					if (this.m_DisplayName == null)
					{
						this.m_DisplayName = this.PolicyName;
					}
				}
				return m_DisplayName;
			}
		}
		public bool VerIsAge
		{
			get
			{
				return (VerType == FKTYPE.Hours || VerType == FKTYPE.Days || VerType == FKTYPE.Weeks || VerType == FKTYPE.Months);
			}
		}
		public bool ResIsAge
		{
			get
			{
				return (ResType == FKTYPE.Hours || ResType == FKTYPE.Days || ResType == FKTYPE.Weeks || ResType == FKTYPE.Months);
			}
		}

		/// <summary>
		/// Any parse failure is swallowed here, so callers must check Valid instead of expecting an
		/// exception.
		/// </summary>
		public FilePolicy(string sName, FKSOURCE fSource, string sSettings)
		{
			PolicyName = sName;
			FKSource = fSource;
			VerType = FKTYPE.Unknown;
			ResType = FKTYPE.Unknown;
			ParseSettings(sSettings);
			return;
		}
		public FilePolicy()
		{
			PolicyName = "";
			FKSource = FKSOURCE.Unknown;
			VerType = FKTYPE.Unknown;
			ResType = FKTYPE.Unknown;
			Valid = true;
			return;
		}
		/// <summary>
		/// Parses the given list of options and populates this object.
		/// </summary>
		/// <param name="sSettings">The option string to parse.</param>
		/// <returns>True if sSettings is valid, otherwise False.</returns>
		public bool ParseSettings(string sSettings)
		{
			try
			{
				return ParseInternal(sSettings);
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Parses the string and sets values for this object
		/// </summary>
		/// <param name="sSettings">String to parse</param>
		protected bool ParseInternal(string sSettings)
		{
			bool bEnabled = true;
			Valid = false;

			string sInput = sSettings;

			FKTYPE fVersionType;
			int iVersionValue;
			FKTYPE fResurrectType;
			int iResurrectValue;
			string[] sPolicyParts = sInput.Split(',');
			if (sPolicyParts.Length < 4)
			{
				throw new Exception("Invalid settings string: " + sSettings);
			}

			fVersionType = (FKTYPE)sPolicyParts[0][0];
			if (!Enum.IsDefined(typeof(FKTYPE), fVersionType))
			{
				throw new Exception("Invalid Version type: " + sPolicyParts[0]);
			}
			if (!FKFilename.IsNumeric(sPolicyParts[1]))
			{
				throw new Exception("Invalid Version value: " + sPolicyParts[1]);
			}
			iVersionValue = int.Parse(sPolicyParts[1]);

			fResurrectType = (FKTYPE)(sPolicyParts[2][0]);
			if (!Enum.IsDefined(typeof(FKTYPE), fResurrectType))
			{
				throw new Exception("Invalid Resurrection type: " + sPolicyParts[2]);
			}
			if (!FKFilename.IsNumeric(sPolicyParts[3]))
			{
				throw new Exception("Invalid Resurrection value: " + sPolicyParts[3]);
			}
			iResurrectValue = int.Parse(sPolicyParts[3]);

			// If there's 5 items, there is an Enabled flag that we need to parse as well.
			// If we got called by the server, there won't be, so don't throw an error in that case.
			if (sPolicyParts.Length > 4)
			{
				// Boolean.Parse accepts only "True" or "False", ignoring case; anything else
				// throws and aborts the whole parse.
				bEnabled = Boolean.Parse(sPolicyParts[4]);
			}

			VerType = fVersionType;
			VerValue = iVersionValue;
			ResType = fResurrectType;
			ResValue = iResurrectValue;
			Enabled = bEnabled;
			Valid = true;

			return true;
		}
		/// <summary>
		/// Returns an option string that represents this object
		/// </summary>
		/// <returns>String to save in registry or send via server</returns>
		public string SettingsToString()
		{
			// An invalid policy is written as a fixed string with both types set to None and
			// Enabled set to False.
			if (!Valid)
			{
				return "None,0,None,0,False";
			}

			// The types are written using the enum's ToString, and the Enabled flag is always
			// appended as a fifth field.
			return VerType + "," + VerValue + "," + ResType + "," + ResValue
					+ "," + Enabled;
		}
		/// <summary>
		/// Returns a string that describes this Policy
		/// </summary>
		/// <returns>A String that describes the Policy</returns>
		public override string ToString()
		{
			// Each type is turned into a localized phrase with its value; a type with no dedicated
			// phrase falls back to the enum name.
			if (!Valid) return (PolicyName + " is not a valid File Policy.");

			string sVersions;
			switch (VerType)
			{
				case FKTYPE.All:
					sVersions =  Strings.FilePolicy_AllVersions;
					break;
				case FKTYPE.Days:
					sVersions =  String.Format(Strings.FilePolicy_NDays, VerValue);
					break;
				case FKTYPE.Keep:
					sVersions =  String.Format(Strings.FilePolicy_NVersions, VerValue);
					break;
				case FKTYPE.Hours:
					sVersions =  String.Format(Strings.FilePolicy_NHours, VerValue);
					break;
				case FKTYPE.Months:
					sVersions =  String.Format(Strings.FilePolicy_NMonths, VerValue);
					break;
				case FKTYPE.Weeks:
					sVersions =  String.Format(Strings.FilePolicy_NWeeks, VerValue);
					break;
				default:
					sVersions =  VerType.ToString();
					break;
			}

			string sResurrect;
			switch (ResType)
			{
				case FKTYPE.All:
					sResurrect =  Strings.FilePolicy_AllVersions;
					break;
				case FKTYPE.Days:
					sResurrect =  String.Format(Strings.FilePolicy_NDays, ResValue);
					break;
				case FKTYPE.Keep:
					sResurrect =  String.Format(Strings.FilePolicy_NVersions, ResValue);
					break;
				case FKTYPE.Hours:
					sResurrect =  String.Format(Strings.FilePolicy_NHours, ResValue);
					break;
				case FKTYPE.Months:
					sResurrect =  String.Format(Strings.FilePolicy_NMonths, ResValue);
					break;
				case FKTYPE.Weeks:
					sResurrect =  String.Format(Strings.FilePolicy_NWeeks, ResValue);
					break;
				default:
					sResurrect =  ResType.ToString();
					break;
			}

			string sReturn;
			sReturn =  String.Format(Strings.FilePolicy_ToString, DisplayName, FKSource, sVersions, sResurrect);

			return sReturn;

		}
		#region ICloneable Members

		public object Clone()
		{
			return MemberwiseClone();
		}

		#endregion
	}
	public class CleanupPolicy : FilePolicy
	{
		private DateTime m_VerAgeUtc = DateTime.MinValue;
		private DateTime m_ResAgeUtc = DateTime.MinValue;
		/// <summary>
		/// Set only after ParseSettings runs in the string constructor, so it is still false during
		/// that first parse and no message box can appear there.
		/// </summary>
		private bool IsInteractive;
		/// <summary>
		/// Returns a DateTime that corresponds to a age-based policy
		/// </summary>
		/// <param name="iValue">Number of units</param>
		/// <param name="xType">Type of unit</param>
		private DateTime dAge(FKTYPE xType, int iValue)
		{
			DateTime dAge = DateTime.UtcNow;
			switch (xType)
			{
				case FKTYPE.Hours:
					dAge = dAge - TimeSpan.FromHours(iValue);
					break;
				case FKTYPE.Days:
					dAge = dAge - TimeSpan.FromDays(iValue);
					break;
				case FKTYPE.Weeks:
					dAge = dAge - TimeSpan.FromDays(iValue * 7);
					break;
				case FKTYPE.Months:
					dAge = dAge - TimeSpan.FromDays(iValue * 30);
					break;
				default:
					throw new Exception("Internal Error in getting age!");
			}
			return dAge;
		}
		/// <summary>
		/// Returns an int that corresponds to a count-based policy
		/// </summary>
		private int iNumberToKeep(FKTYPE xType, int iValue)
		{
			switch (xType)
			{
				case FKTYPE.All:
					return int.MaxValue;
				case FKTYPE.Keep:
					return iValue;
				case FKTYPE.None:
					return 0;
				default:
					throw new Exception("Internal Error in getting number to keep!");
			}
		}
		public int ResKeep
		{
			get
			{
				return iNumberToKeep(ResType, ResValue);
			}
		}
		public int VerKeep
		{
			get
			{
				return iNumberToKeep(VerType, VerValue);
			}
		}
		/// <summary>
		/// The cutoff is computed on first read and then cached, with DateTime.MinValue marking it
		/// as not yet computed. Later reads reuse the time from that first read.
		/// </summary>
		public DateTime VerAgeUtc
		{
			get
			{
				if (m_VerAgeUtc == DateTime.MinValue)
				{
					m_VerAgeUtc = dAge(VerType, VerValue);
				}
				return m_VerAgeUtc;
			}
		}
		public DateTime ResAgeUtc
		{
			get
			{
				if (m_ResAgeUtc == DateTime.MinValue)
				{
					m_ResAgeUtc = dAge(ResType, ResValue);
				}
				return m_ResAgeUtc;
			}
		}
		public CleanupPolicy(string sName, FKSOURCE fSource, string sSettings, bool bInteractive)
		{
			PolicyName = sName;
			FKSource = fSource;
			VerType = FKTYPE.Unknown;
			ResType = FKTYPE.Unknown;

			ParseSettings(sSettings);
			IsInteractive = bInteractive;
			return;
		}
		public CleanupPolicy(FKEnterprise.FKEA_OpenFilePolicy xOFPPolicy, bool bInteractive)
		{
			PolicyName = xOFPPolicy.PolicyName;
			FKSource = FKSOURCE.Policy;
			// The first character is upper-cased before the cast, and no Enum.IsDefined check
			// runs. Enabled keeps its default of true.
			VerType = (FKTYPE)Char.ToUpper(xOFPPolicy.VerType[0]);
			VerValue = xOFPPolicy.VerValue;
			ResType = (FKTYPE)Char.ToUpper(xOFPPolicy.ResType[0]);
			ResValue = xOFPPolicy.ResValue;
			Valid = true;
			IsInteractive = bInteractive;
			return;
		}
		/// <summary>
		/// Hides the base method instead of overriding it, so a call through a FilePolicy reference
		/// runs the base version, which never shows a message.
		/// </summary>
		public new bool ParseSettings(string sSettings)
		{
			try
			{
				base.ParseInternal(sSettings);
			}
			catch (Exception e)
			{
				// This should never fail
				if (IsInteractive)
				{
					MessageBox.Show("Internal error - " + e.ToString(), "Error in ParseSettings");
				}
				return false;
			}
			return true;
		}
	}
}
