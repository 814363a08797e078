using System;
using System.Collections;
using System.Drawing;
using System.Resources;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;         // registry

namespace EvviRix
{
    public class Branding
    {
        private static String m_ProductVersionString = "";
        private static String m_FullProductVersionString = "";
        private static String m_RegistryPath = "";
        private static System.Resources.ResourceManager resourceMan;
        private static bool bGotCulture = false;
        private static String m_LicenseURL;
        public static String m_WebServiceURL;
        private static System.Drawing.Icon m_Logo = null;
        private static Hashtable hashStrings = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        public static String BrandingString(String sKey, String sDefault)
        {
            if (hashStrings.Contains(sKey) == true)
                return (String)hashStrings[sKey];
            String sRes = "";
            try
            {
                 sRes = ResourceManager.GetString(sKey);
            }
            catch
            {
                sRes = "";
            }
            if (sRes == null || sRes.Length == 0)
                sRes = sDefault;
            hashStrings.Add(sKey, sRes);
            return sRes;
        }

        public static String BrandingString(String sKey)
        {
            return BrandingString(sKey, "");
        }

        public static String AgentProductName
        {
            get { return BrandingString("AgentProductName"); }
        }

        public static String Brand
        {
            get { return BrandingString("Brand"); }
        }

        public static String BuyURL
        {
            get { return BrandingString("BuyURL"); }
        }

        public static String CompanyName
        {
            get { return BrandingString("CompanyName"); }
        }

        public static String ComputedBuild
        {
            get { return BrandingString("ComputedBuild"); }
        }

        public static String ConsoleName
        {
            get { return BrandingString("ConsoleName"); }
        }

        public static String Copyright
        {
            get { return BrandingString("Copyright"); }
        }

        public static String CorporateProductName
        {
            get { return BrandingString("CorporateProductName"); }
        }

        public static String CorporateSimpleProductName
        {
            get { return BrandingString("CorporateSimpleProductName"); }
        }

        public static String DirectoryName
        {
            get { return BrandingString("DirectoryName", "{" + SimpleProductName + "}"); }
        }

        public static String EvaluationAgents
        {
            get { return BrandingString("EvaluationAgents", "10"); }
        }

        public static String EvaluationPeriod
        {
            get { return BrandingString("EvaluationPeriod", "30"); }
        }

        public static String LiteProductName
        {
            get { return BrandingString("LiteProductName", ShortProductName + " Lite"); }
        }

        public static String LiteSimpleProductName
        {
            get { return BrandingString("LiteSimpleProductName", "Lite"); }
        }

        public static String MajorVersion
        {
            get { return BrandingString("MajorVersion", "2"); }
        }

        public static String MinorVersion
        {
            get { return BrandingString("MinorVersion", "7"); }
        }

        public static String PolicyServerApplication
        {
            get { return BrandingString("PolicyServerApplication"); }
        }

        public static String PolicyServerDatabase
        {
            get { return BrandingString("PolicyServerDatabase"); }
        }

        public static String PolicyServerProductName
        {
            get { return BrandingString("PolicyServerProductName"); }
        }

        public static String PolicyServerService
        {
            get { return BrandingString("PolicyServerService"); }
        }

        public static String PrivacyURL
        {
            get { return BrandingString("PrivacyURL"); }
        }

        public static String ProductURL
        {
            get { return BrandingString("ProductURL"); }
        }

        public static String ProductVersion
        {
            get { return (MajorVersion + "." + MinorVersion.ToString() + SPVersion + "." + ComputedBuild); }
        }

        public static int ProfessionalEvaluationPeriod
        {
            get { return int.Parse(BrandingString("ProfessionalEvaluationPeriod", "30")); }
        }

        public static String ProfessionalProductName
        {
            get { return BrandingString("ProfessionalProductName"); }
        }

        public static bool ProfessionalRevertsToLite
        {
            get { return BrandingString("ProfessionalRevertsToLite") == "1" ? true : false; }
        }

        public static String ProfessionalSimpleProductName
        {
            get { return BrandingString("ProfessionalSimpleProductName"); }
        }

        public static String RegistryPath
        {
            get { return BrandingString("RegistryPath").Replace(@"\\", @"\"); }
        }

        public static String SalesEmail
        {
            get { return BrandingString("SalesEmail"); }
        }

        public static String SalesPhone
        {
            get { return BrandingString("SalesPhone"); }
        }

        public static String ShortCompanyName
        {
            get { return BrandingString("ShortCompanyName"); }
        }

        public static String ShortProductName
        {
            get { return BrandingString("ShortProductName", SimpleProductName); }
        }

        public static String SimpleProductName
        {
            get { return BrandingString("SimpleProductName"); }
        }

        public static String SPVersion
        {
            get { return BrandingString("SPVersion"); }
        }

        public static String SupportEmail
        {
            get { return BrandingString("SupportEmail"); }
        }

        public static String SupportPhone
        {
            get { return BrandingString("SupportPhone"); }
        }

        public static String SupportURL
        {
            get { return BrandingString("SupportURL"); }
        }

        public static String TradeMarks
        {
            get { return BrandingString("TradeMarks");  }
        }

        public static String UpdateURL
        {
            get { return BrandingString("UpdateURL"); }
        }

        public static String WebSiteURL
        {
            get { return BrandingString("WebSiteURL"); }
        }

        public static String Repository
        {
            get
            {
                String sRes = BrandingString("Repository", "Version Store");
                return sRes;
            }
        }

        public static String Target
        {
            get
            {
                String sRes = BrandingString("Target", "Data Vault");
                return sRes;
            }
        }

        public static String Targets
        {
            get
            {
                String sRes = BrandingString("Targets", "Data Vaults");
                return sRes;
            }
        }


        #region Other String Functions
        public static string ProductVersionString
        {
            get
            {
                if (m_ProductVersionString.Length == 0)
                    m_ProductVersionString = VersionString(ProductVersion);
                return m_ProductVersionString;
            }
        }

        public static string FullProductVersionString
        {
            get
            {
                if (m_FullProductVersionString.Length == 0)
                    m_FullProductVersionString = VersionString(ProductVersion, true);
                return m_FullProductVersionString;
            }
        }

        public static string LicenseURL
        {
            get
            {
                if (m_LicenseURL == null)
                {
                    m_LicenseURL = BrandingString("LicenseURL");
                    if (m_LicenseURL.Length == 0)
                        m_LicenseURL = WebServiceURL;
                }
                return m_LicenseURL;
            }
        }

        public static String WebServiceURL
        {
            get
            {
                if (m_WebServiceURL == null)
                {
                    m_WebServiceURL = BrandingString("WebServiceURL");
                }
                return m_WebServiceURL;
            }
        }

        public static String VersionString(String sVersion)
        {
            return VersionString(new Version(sVersion));
        }

        public static String VersionString(String sVersion, bool bIncludeBuild)
        {
            return VersionString(new Version(sVersion), bIncludeBuild);
        }

        public static String VersionString(Version vVersion)
        {
            return VersionString(vVersion, false);
        }

        public static String VersionString(Version vVersion, bool bIncludeBuild)
        {
            if (vVersion.Major == 2 && vVersion.Minor < 7)
            {
                if (bIncludeBuild == true)
                    return String.Format("{0}.{1} (Build {2})", vVersion.Major, vVersion.Minor, vVersion.Build);
                return String.Format("{0}.{1}", vVersion.Major, vVersion.Minor);
            }

            if (vVersion.Minor > 10)
            {
                // first digit is version minor
                // remaining digits are SP
                String sMinor = vVersion.Minor.ToString();
                String sSPLevel = sMinor.Substring(1).TrimStart(new Char[] { '0' });

                if (sSPLevel.Length > 0)
                {
                    if (bIncludeBuild == true)
                        return String.Format("{0}.{1} SP{2} (Build {3})", vVersion.Major, sMinor.Substring(0,1), sSPLevel, vVersion.Build);
                    return String.Format("{0}.{1} SP{2}", vVersion.Major, sMinor.Substring(0,1), sSPLevel);
                }
                else
                {
                    if (bIncludeBuild == true)
                        return String.Format("{0}.{1} (Build {3})", vVersion.Major, sMinor.Substring(0, 1), sSPLevel, vVersion.Build);
                    return String.Format("{0}.{1}", vVersion.Major, sMinor.Substring(0, 1), sSPLevel);
                }
            }

            if (vVersion.Revision < 0)
            {
                if (bIncludeBuild == true)
                    return String.Format("{0}.{1} (Build {2})", vVersion.Major, vVersion.Minor, vVersion.Build);
                return String.Format("{0}.{1}", vVersion.Major, vVersion.Minor);
            }

            if (vVersion.Build > 0)
            {
                if (bIncludeBuild == true)
                    return String.Format("{0}.{1} SP{2} (Build {3})", vVersion.Major, vVersion.Minor, vVersion.Build, vVersion.Revision);
                return String.Format("{0}.{1} SP{2}", vVersion.Major, vVersion.Minor, vVersion.Build);
            }

            if (bIncludeBuild == true)
                return String.Format("{0}.{1} (Build {2})", vVersion.Major, vVersion.Minor, vVersion.Revision);
            return String.Format("{0}.{1}", vVersion.Major, vVersion.Minor);
        }

        #endregion



        #region Public Images

        public static System.Drawing.Icon Error
        {
            get
            {
                object obj = ResourceManager.GetObject("Error");
                return ((System.Drawing.Icon)(obj));
            }
        }

        public static System.Drawing.Icon Logo
        {
            get
            {
                if (m_Logo == null)
                    m_Logo = (System.Drawing.Icon)(ResourceManager.GetObject("Logo"));
                return m_Logo;
            }
        }

        public static System.Drawing.Icon Normal
        {
            get
            {
                object obj = ResourceManager.GetObject("Normal");
                return ((System.Drawing.Icon)(obj));
            }
        }

        private static System.Resources.ResourceManager ResourceManager
        {
            get
            {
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
                object obj = ResourceManager.GetObject("Splash160x320");
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        public static System.Drawing.Bitmap Summary_Error
        {
            get
            {
                object obj = ResourceManager.GetObject("summary_error");
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static System.Drawing.Bitmap Summary_Normal
        {
            get
            {
                object obj = ResourceManager.GetObject("summary_normal");
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        public static System.Drawing.Bitmap Summary_Warning
        {
            get
            {
                object obj = ResourceManager.GetObject("summary_warning");
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        public static System.Drawing.Icon Warning
        {
            get
            {
                object obj = ResourceManager.GetObject("Warning");
                return ((System.Drawing.Icon)(obj));
            }
        }
        #endregion
    }
}
