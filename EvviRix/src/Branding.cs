/*
 * Resolves product branding text, version strings and images for the program. A string lookup
 * first applies the culture saved under HKLM\Software\<RegistryPath>\Parameters. It then takes a
 * registry value of the same name from that key, falling back to the EvviRix.Branding resources
 * and then to the caller's default, and caches the outcome per key. Derived properties build on
 * these lookups, such as product names with fallbacks and a version assembled from parts and
 * reformatted by VersionString. PipeHandle is a small holder pairing a native handle with a
 * connection state.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Threading;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvviRix
{
	/// <summary>
	/// A strongly-typed resource class, for looking up localized strings, etc.
	/// </summary>
	public class Branding
	{
		//	Shared string resources
		public static ResourceManager rmStrings = new ResourceManager("EvviRix.Strings", typeof(Strings).Assembly);
		
		//	Keep Product Version strings handy
		private static string m_ProductVersionString = "";
		/// <summary>
		/// Both version strings are filled on first read by their properties, and an empty value
		/// means not yet computed.
		/// </summary>
		private static string m_FullProductVersionString = "";
		
		/// <summary>
		/// Holds the RegistryPath resource with doubled backslashes collapsed. SetCulture and
		/// BrandingString both fill it on demand, and an empty value means not loaded yet.
		/// </summary>
		private static string m_RegistryPath = "";
		
		//        ------------------------
		//        CULTURE 
		//        ------------------------
		
		private static bool bGotCulture = false;
		
		/// <summary>
		/// Reads the Culture value from the Parameters key and applies it to the calling thread's
		/// UI and formatting culture. Only values of five or more characters, such as "de-DE", are
		/// tried. The flag is set even when nothing is found or the name is rejected, so later
		/// calls never retry.
		/// </summary>
		public static void SetCulture()
		{
			if (bGotCulture)
				return;
				
			if (m_RegistryPath.Length == 0)
			{
				// This read happens before any culture is applied, so the path comes from whatever
				// UI culture the thread already has.
				m_RegistryPath = ((string) ResourceManager.GetString("RegistryPath")).Replace(@"\\",@"\");;	// Can't use the normal branding method to get the path without SetCulture()....
			}
			
			// Registry.GetValue returns null both when the key is absent and when the named value
			// is absent, since null is the default passed.
			string sCulture = (string) Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\"+m_RegistryPath+"\\Parameters",@"Culture",null);
			
			if ((sCulture != null) && (sCulture.Length >= 5))
			{
				try
				{
					Thread.CurrentThread.CurrentUICulture = new CultureInfo(sCulture);
					Thread.CurrentThread.CurrentCulture = new CultureInfo(sCulture);
				}
				catch
				{
					//  Failed; use default....
				}
			}
			
			bGotCulture = true;
		}
		
        //        ------------------------
		//        STRINGS 
		//        ------------------------
		
		private static Hashtable hashStrings = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		
		/// <summary>
		/// Keys are compared case-insensitively and each result is cached for good, including empty
		/// ones. A later call with the same key therefore ignores its own default. For example,
		/// BrandingString("X","a") followed by BrandingString("X","b") returns "a" both times, and
		/// registry changes made after the first read are not seen.
		/// </summary>
		public static string BrandingString(string sKey, string sDefault)
		{
			
			if (hashStrings.Contains(sKey))
			{
				return (string)hashStrings[sKey];
			}
			else
			{
				string sReturn = "";
				
				try	
				{
					// The culture is set first so that the resource lookups below pick the
					// configured UI culture.
					if (!bGotCulture)
						SetCulture();
					
					try
					{
						if (m_RegistryPath.Length == 0)
						{
							m_RegistryPath = ((string) ResourceManager.GetString("RegistryPath")).Replace(@"\\",@"\");;
						}

						// A registry value wins over the resource. Clearing sDefault means a
						// registry value of "" stays "" instead of falling back to the caller's
						// default.
						string sRegistryStr = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\"+m_RegistryPath+"\\Parameters",sKey,null);
						if (sRegistryStr != null)
						{
							sReturn = sRegistryStr;
							sDefault = "";
						}
						else
						{
							// GetString returns null for a key absent from the resources; the null
							// check below turns that into the default.
							sReturn = ResourceManager.GetString(sKey);
						}
					}
					catch
					{
						// If reading the registry throws, for example when access is denied, the
						// resource value is used instead.
						sReturn = ResourceManager.GetString(sKey);
					}	
				}
				catch
				{
					//Don't throw if resource not found!
					sReturn = "";
				}
				
				// Both a null and an empty result fall back to sDefault, which may itself be "".
				if ((sReturn == null) || (sReturn.Length == 0))				
					sReturn = sDefault;
				
				lock (hashStrings) hashStrings[sKey] = sReturn;	// the service's threads may look up the same key at once
				return sReturn;
			}
		}
		
		public static string BrandingString(string sKey)
		{
			return BrandingString(sKey,"");
		}

		//        ------------------------
		//        STRING PROPERTIES 
		//        ------------------------

		public static string AgentProductName
		{
			get
			{
				return BrandingString("AgentProductName");
			}
		}

		public static string Brand
		{
			get
			{
				return BrandingString("Brand");
			}
		}

		public static string BuyURL
		{
			get
			{
				return BrandingString("BuyURL");
			}
		}

		public static string CompanyName
		{
			get
			{
				return BrandingString("CompanyName");
			}
		}

		public static string ComputedBuild
		{
			get
			{
				return BrandingString("ComputedBuild");
			}
		}

		public static string ConsoleName
		{
			get
			{
				return BrandingString("ConsoleName");
			}
		}
		
		public static string Copyright
		{
			get
			{
				return BrandingString("Copyright");
			}
		}

		public static string CorporateProductName
		{
			get
			{
				return BrandingString("CorporateProductName");
			}
		}
		
		public static string CorporateSimpleProductName
		{
			get
			{
				return BrandingString("CorporateSimpleProductName");
			}
		}
		
		public static string DirectoryName
		{
			get
			{
				// The default wraps the product name in braces, so a SimpleProductName of "Foo"
				// gives "{Foo}".
				return BrandingString("DirectoryName","{"+SimpleProductName+"}");
			}
		}
		
		public static string EvaluationAgents
		{
			get
			{
				return BrandingString("EvaluationAgents","10");
			}
		}
		
		public static string EvaluationPeriod
		{
			get
			{
				return BrandingString("EvaluationPeriod","30");
			}
		}
		
		
				

		public static string LiteProductName
		{
			get
			{
				// The default chains through ShortProductName, which itself defaults to
				// SimpleProductName.
				return BrandingString("LiteProductName",ShortProductName + " Lite");
			}
		}
		
		public static string LiteSimpleProductName
		{
			get
			{
				return BrandingString("LiteSimpleProductName","Lite");
			}
		}
		public static string MajorVersion
		{
			get
			{
				// This default and the MinorVersion default of "7" feed ProductVersion when
				// nothing overrides them.
				return BrandingString("MajorVersion","2");
			}
		}		

		public static string MinorVersion
		{
			get
			{
				return BrandingString("MinorVersion","7");
			}
		}		

		public static string PolicyServerApplication
		{
			get
			{
				return BrandingString("PolicyServerApplication");
			}
		}

		public static string PolicyServerDatabase
		{
			get
			{
				return BrandingString("PolicyServerDatabase");
			}
		}

		public static string PolicyServerProductName
		{
			get
			{
				return BrandingString("PolicyServerProductName");
			}
		}

		public static string PolicyServerService
		{
			get
			{
				return BrandingString("PolicyServerService");
			}
		}
		public static string PrivacyURL
		{
			get
			{
				return BrandingString("PrivacyURL");
			}
		}
		
		public static string ProductURL
		{
			get
			{
				return BrandingString("ProductURL");
			}
		}

		public static string ProductVersion
		{
			get
			{
				// SPVersion is appended to the minor part with no dot in between. With Minor "7",
				// SPVersion "01" and ComputedBuild "123", the result is "2.701.123", which
				// VersionString then reads as minor 701.
				return MajorVersion + "." + MinorVersion + SPVersion + "." + ComputedBuild;
			}
		}
		
		public static int ProfessionalEvaluationPeriod
		{
			get
			{
				// int.Parse throws FormatException if the registry or resource holds anything
				// other than an integer.
				return int.Parse(BrandingString("ProfessionalEvaluationPeriod", "30"));
			}
		}
 
		public static string ProfessionalProductName
		{
			get
			{
				return BrandingString("ProfessionalProductName");
			}
		}
		public static bool ProfessionalRevertsToLite
		{
			get
			{
				// Only the exact string "1" counts as true; a missing value gives "" and so false.
				return (BrandingString("ProfessionalRevertsToLite")=="1");
			}
		}

		public static string ProfessionalSimpleProductName
		{
			get
			{
				return BrandingString("ProfessionalSimpleProductName");
			}
		}

		public static string RegistryPath
		{
			get
			{
				// Because this goes through BrandingString, the answer is cached and can be
				// overridden by a RegistryPath value in the registry.
				return BrandingString("RegistryPath").Replace(@"\\",@"\");	//	Registry paths should be separated by single \ 
			}
		}

		public static string SalesEmail
		{
			get
			{
				return BrandingString("SalesEmail");
			}
		}

		public static string SalesPhone
		{
			get
			{
				return BrandingString("SalesPhone");
			}
		}

		public static string ShortCompanyName
		{
			get
			{
				return BrandingString("ShortCompanyName");
			}
		}

		public static string ShortProductName
		{
			get
			{
				return BrandingString("ShortProductName",SimpleProductName);
			}
		}

		public static string SimpleProductName
		{
			get
			{
				return BrandingString("SimpleProductName");
			}
		}
		public static string SPVersion
		{
			get
			{
				return BrandingString("SPVersion");
			}
		}
		public static string SupportEmail
		{
			get
			{
				return BrandingString("SupportEmail");
			}
		}
		
		public static string SupportPhone
		{
			get
			{
				return BrandingString("SupportPhone");
			}
		}
		
		public static string SupportURL
		{
			get
			{
				return BrandingString("SupportURL");
			}
		}

		public static string TradeMarks
		{
			get
			{
				return BrandingString("TradeMarks");
			}
		}

		public static string UpdateURL
		{
			get
			{
				return BrandingString("UpdateURL");
			}
		}
		
		

		public static string WebSiteURL
		{
			get
			{
				return BrandingString("WebSiteURL");
			}
		}
		
		public static string Repository
		{
			get
			{
				// The branding value is used as a key into the shared EvviRix.Strings resources,
				// with "Version Store" as the default key.
				string sRepository = BrandingString("Repository","Version Store");
				string sRepos = rmStrings.GetString(sRepository);
				return sRepos??sRepository;	//	If not a string resource key, we have a custom value - just dump it out raw. Otherwise return the resource value.
			}
		}
		
				
		public static string Target
		{
			get
			{
				// This follows the same pattern as Repository: the value is looked up as an
				// EvviRix.Strings key and returned raw when no such key exists.
				string sTarget = BrandingString("Target","Data Vault");
				string sTargetStr = rmStrings.GetString(sTarget);
				return sTargetStr??sTarget;
			}
		}
		
		public static string Targets
		{
			get
			{
				string sTargets = BrandingString("Targets","Data Vaults");
				string sTargetsStr = rmStrings.GetString(sTargets);
				return sTargetsStr??sTargets;
			}
		}
		
		public static string ProductVersionString
		{
			get
			{
				// ProductVersion must parse as a System.Version with two to four numeric parts. An
				// empty ComputedBuild, as in "2.7.", makes the constructor throw.
				if (m_ProductVersionString.Length==0)
					m_ProductVersionString = VersionString(ProductVersion);
					
				return m_ProductVersionString;
			}
		}

		public static string FullProductVersionString
		{
			get
			{
				if (m_FullProductVersionString.Length==0)
					m_FullProductVersionString = VersionString(ProductVersion,true);
					
				return m_FullProductVersionString;
			}
		}
				
		//	Version strings are MajorVersion.(MinorVersion)SPVersion
		
		//	Output needs to be
		//		V2.7 and later		(Major).(Minor) SP(SP) (Build xx)
		//		Before V2.7			(Major).(Minor) (Build xx)
		
		private static string m_LicenseURL = null;
		
		public static string LicenseURL
		{
			get
			{
				// The value is read once. An empty LicenseURL falls back to WebServiceURL, and
				// whichever is chosen is kept in m_LicenseURL.
				if (m_LicenseURL == null)
				{
					m_LicenseURL = BrandingString("LicenseURL");
					if (m_LicenseURL.Length==0)
						m_LicenseURL = WebServiceURL;
				}
				return m_LicenseURL;
			}
		}

		
		public static string m_WebServiceURL = null;
		
		public static string WebServiceURL 
		{
			get
			{
				if (m_WebServiceURL == null)
					m_WebServiceURL = BrandingString("WebServiceURL");
					
				return m_WebServiceURL ;
			}
		}
		
		//
		//  Version format has changed forever across the industry, so we need to apply some intelligence....
		//
		
		public static string VersionString(string sVersion)
		{
			// The System.Version constructor throws on malformed or non-numeric input.
			return VersionString(new System.Version(sVersion));
		}
		
		public static string VersionString(string sVersion,bool bIncludeBuild)
		{
			return VersionString(new System.Version(sVersion),bIncludeBuild);
		}
		
		public static string VersionString(System.Version vVersion)
		{
			return VersionString(vVersion,false);
		}
		
		public static string VersionString(System.Version vVersion,bool bIncludeBuild)
		{
			if ((vVersion.Major==2)&&(vVersion.Minor<7))
			{
				if (bIncludeBuild)
					return ""+vVersion.Major + "." + vVersion.Minor + " (Build " + vVersion.Build+ ")";
				else
					return ""+vVersion.Major + "." + vVersion.Minor;
			}

			// The test is strictly greater than 10, so minor 10 itself falls through to the later
			// rules.
			if (vVersion.Minor>10)
			{
				string sService = vVersion.Minor.ToString();
				// The first digit is the real minor and the rest, without leading zeros, is the
				// service pack. For 701 that gives "7" and "1", so 2.701.123 → "2.7 SP1 (Build
				// 123)", while 700 leaves "" and gives "2.7 (Build 123)".
				string sSP = sService.Substring(1).TrimStart('0');
				
				if (sSP.Length > 0)
				{
					if (bIncludeBuild)
						return ""+vVersion.Major + "." + sService.Substring(0,1) + " SP" + sSP + " (Build " +vVersion.Build+")";
					else
						return ""+vVersion.Major + "." + sService.Substring(0,1) + " SP" + sSP;
				}
				else
				{
					if (bIncludeBuild)
						return ""+vVersion.Major + "." + sService.Substring(0,1) + " (Build " +vVersion.Build+")";
					else
						return ""+vVersion.Major + "." + sService.Substring(0,1);
				}
			}
			

			// Revision is -1 when the version was built from fewer than four parts.
			if (vVersion.Revision<0)
			{
				
				if (bIncludeBuild)
					return ""+vVersion.Major + "." + vVersion.Minor + " (Build " + vVersion.Build+ ")";
				else
					return ""+vVersion.Major + "." + vVersion.Minor;
			}

			if (vVersion.Build>0)
			{
				if (bIncludeBuild)
					return ""+vVersion.Major + "." + vVersion.Minor + " SP"+vVersion.Build+" (Build " + vVersion.Revision+ ")";
				else
					return ""+vVersion.Major + "." + vVersion.Minor +  " SP"+vVersion.Build;
			}				
			
			if (bIncludeBuild)
				return ""+vVersion.Major + "." + vVersion.Minor + " (Build " + vVersion.Revision+ ")";
			else
				return ""+vVersion.Major + "." + vVersion.Minor;
		}
		
		public static System.Drawing.Icon Error
		{
			get
			{
				object objectValue;
				// GetObject returns null for a missing resource, and casting null yields null
				// rather than throwing.
				objectValue = ResourceManager.GetObject("Error");
				return ((System.Drawing.Icon)(objectValue));
			}
		}
		
		private static System.Drawing.Icon m_Logo = null;
		
		public static System.Drawing.Icon Logo
		{
			get
			{
				// Unlike the other images, the logo is loaded once and the same Icon instance is
				// returned afterwards.
				if (m_Logo == null)
				{
					m_Logo = (System.Drawing.Icon)ResourceManager.GetObject("Logo");
				}
				return m_Logo;
			}
		}
		
		public static System.Drawing.Icon Normal
		{
			get
			{
				object objectValue;
				objectValue = ResourceManager.GetObject("Normal");
				return ((System.Drawing.Icon)(objectValue));
			}
		}
		
		private static System.Resources.ResourceManager resourceMan;
		
		/// <summary>
		/// Created on first use from the EvviRix.Branding resources in this assembly.
		/// </summary>
		private static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				// The resource manager is created on first use and reused; the string and image
				// lookups all go through it.
				if (object.ReferenceEquals(resourceMan, null))
				{
					System.Resources.ResourceManager temp = new System.Resources.ResourceManager("EvviRix.Branding", typeof(Branding).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		
		public static System.Drawing.Bitmap Splash160x320
		{
			get
			{
				object objectValue;
				objectValue = ResourceManager.GetObject("Splash160x320");
				return ((System.Drawing.Bitmap)(objectValue));
			}
		}
				
		public static System.Drawing.Bitmap Summary_Error
		{
			get
			{
				object objectValue;
				// The summary bitmaps use lowercase resource names, unlike the icon keys.
				objectValue = ResourceManager.GetObject("summary_error");
				return ((System.Drawing.Bitmap)(objectValue));
			}
		}
		
		public static System.Drawing.Bitmap Summary_Normal
		{
			get
			{
				object objectValue;
				objectValue = ResourceManager.GetObject("summary_normal");
				return ((System.Drawing.Bitmap)(objectValue));
			}
		}
		
		public static System.Drawing.Bitmap Summary_Warning
		{
			get
			{
				object objectValue;
				objectValue = ResourceManager.GetObject("summary_warning");
				return ((System.Drawing.Bitmap)(objectValue));
			}
		}
		
		public static System.Drawing.Icon Warning
		{
			get
			{
				object objectValue;
				objectValue = ResourceManager.GetObject("Warning");
				return ((System.Drawing.Icon)(objectValue));
			}
		}
	}
	
	/// <summary>
	/// A class to hold pipe handles
	/// </summary>
	
	public sealed class PipeHandle
	{
		/// <summary>
		/// The int passed to a constructor is widened to IntPtr, and the default constructor uses
		/// -1.
		/// </summary>
		public IntPtr Handle;
		public InterProcessConnectionState State;

		public PipeHandle(int hnd)
		{
			Handle = new IntPtr(hnd);
			State = InterProcessConnectionState.NotSet;
		}	
		public PipeHandle(int hnd,InterProcessConnectionState state)
		{
			Handle = new IntPtr(hnd);
			State = state;
		}	
		public PipeHandle()
		{
			// -1 matches the Win32 INVALID_HANDLE_VALUE.
			Handle = new IntPtr(-1);
			State = InterProcessConnectionState.NotSet;
		}
	}

}
