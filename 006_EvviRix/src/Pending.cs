// Members of classes that other issues bring into the build (FKSync, FKEnterprise, the
// pipe classes, Privilege), given here only as far as the data layer
// calls them so that it builds and runs meanwhile. Each part goes when the file that defines its
// class comes into the build (the compiler then reports the second definition).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EvviRix
{
    public class FKSync
    {
        public static readonly string REGISTRY_FILEKEEPER_KEY = @"SOFTWARE\" + Branding.RegistryPath;
        public static readonly string REGISTRY_PARAMETERS_KEY = REGISTRY_FILEKEEPER_KEY + @"\Parameters";
        public static readonly string REGISTRY_LICENSES_KEY = REGISTRY_FILEKEEPER_KEY + @"\Licenses";
        public static readonly string REGISTRY_LICENSES_KEYS_KEY = REGISTRY_LICENSES_KEY + @"\Keys";
        public static readonly string REGISTRY_EXCLUSIONS_KEY = REGISTRY_FILEKEEPER_KEY + @"\Exclusions";
        public static readonly string REGISTRY_TOKENS_KEY = REGISTRY_FILEKEEPER_KEY + @"\Tokens";
        public static readonly string REGISTRY_PROFILES_KEY = REGISTRY_FILEKEEPER_KEY + @"\Profiles";

        /// <summary>Shell wildcard match ('*' any run, '?' one character), ignoring case.</summary>
        public static bool PathMatchSpec(string sPath, string sSpec)
        {
            return Regex.IsMatch(sPath, "^" + Regex.Escape(sSpec).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        public static string FKLocalStringSubstitution(string sString)
        {
            return sString;
        }

        public static void BuildExclusions(out List<FKPattern> axPatterns, FKTokens xTokens)
        {
            throw new NotImplementedException("FKSync.BuildExclusions");
        }

        public static void FKSetSecurity(FileInfo xFile)
        {
            throw new NotImplementedException("FKSync.FKSetSecurity");
        }
    }

    public class FKEnterprise
    {
        public class FKEA_OpenFilePolicy
        {
            public string PolicyName = "", VerType = "", ResType = "";
            public int VerValue, ResValue;
        }

        public static string GetDomainAndComputer()
        {
            return Environment.MachineName.ToUpper();
        }

        public static string GetInstallDir()
        {
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "InstallDir", "");
        }
    }

    public static class NamedPipeWrapper
    {
        public static PipeHandle ConnectToPipe(string sName, bool b) { throw new NotImplementedException("NamedPipeWrapper"); }
        public static void Write(PipeHandle h, string s) { throw new NotImplementedException("NamedPipeWrapper"); }
        public static string Read(PipeHandle h, int i) { throw new NotImplementedException("NamedPipeWrapper"); }
        public static void Close(PipeHandle h) { }
    }

    public static class NamedPipeNative
    {
        public static bool WriteFile(IntPtr h, byte[] ab, uint n, byte[] abWritten, uint u) { return false; }
        public static uint GetLastError() { return 2; }
    }

    public class Privilege
    {
        public static bool FKEnableProcessPrivilege(string sPrivilege) { return true; }
    }
}
