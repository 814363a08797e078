/*
 * Keeps a case-insensitive table of path tokens, such as %Desktop%, that each map to one or more
 * folder patterns, and rewrites a token-prefixed string into one full path per pattern. The
 * constructor seeds the fixed token names with their CSIDL pairs, then adds patterns saved earlier
 * under the registry Tokens key, and adds a SystemDrive token when the environment supplies a
 * drive. UserProfilesLoad snapshots the Common, Default and per-SID shell folders of every profile
 * into the registry profiles key, and then calls ReBuild, TokensLoad and UpdateRegistryWithTokens
 * in that order. ReBuild turns that snapshot into patterns, TokensLoad saves the patterns under
 * the Tokens key, and the exclusion list is rebuilt from the tokens. The constructor and
 * TokensLoad share FKSync.gxRegistryLock, so the Tokens key is never read while it is being
 * deleted and rewritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Xml.Serialization;
using System.Security.Principal;

namespace EvviRix
{
    /// <summary>
    /// Maintains the Tokens section of the registry, used to tokenize paths.
    /// </summary>
    public class FKTokens
    {
        /// <summary>
        /// Marks both ends of a token name at the start of a path, as in %Profiles%\x;
        /// FKTokenSubstitution only looks for it at index 0.
        /// </summary>
        public const char TOKEN_STRING_DELIMITER = '%';

        // tokens are a convenience for users, allowing them to enter '%My Documents%' or '%Profiles%'
        // to refer to paths that may vary from one machine to the next. tokens are keyed by the basic
        // name of the token (i.e., 'Profiles').
        public SortedList<string, FKToken> Tokens;

        /// <summary>
        /// Mounts a hive file under a named subkey of the given root; UserProfilesLoad uses it to
        /// read the Shell Folders, Environment and Network keys of profiles that are not loaded.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern uint RegLoadKey(uint hKey, string lpSubKey, string lpFile);

        /// <summary>
        /// Detaches the hive mounted by RegLoadKey; UserProfilesLoad calls it before the loop, to
        /// clear a leftover mount, and after every profile.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern uint RegUnLoadKey(uint hKey, string lpSubKey);

        /// <summary>
        /// Builds the token table in three steps: the fixed names with their CSIDL pairs, then the
        /// '|' separated patterns saved by TokensLoad, then SystemDrive. A missing Tokens key
        /// returns early, so no SystemDrive token is added in that case.
        /// </summary>
        public FKTokens()
        {
            RegistryKey xTokenKey = null;

            // initilize the dictionary, which is always in alphabetical order
            Tokens = new SortedList<string, FKToken>(StringComparer.InvariantCultureIgnoreCase);
            // The keys are compared with InvariantCultureIgnoreCase, so each name must stay unique
            // regardless of case; SortedList.Add throws on a duplicate. Several names share one
            // CSIDL pair, for example My Video and My Videos, or My Documents and Personal, so
            // they expand to the same patterns.
            Tokens.Add("Administrative Tools", new FKToken(FKShortcut.FK_CSIDL.COMMON_ADMINTOOLS, FKShortcut.FK_CSIDL.ADMINTOOLS));
            Tokens.Add("AppData", new FKToken(FKShortcut.FK_CSIDL.COMMON_APPDATA, FKShortcut.FK_CSIDL.APPDATA));
            Tokens.Add("Cache", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.INTERNET_CACHE));
            Tokens.Add("CD Burning", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.CDBURN_AREA));
            Tokens.Add("Common AppData", new FKToken(FKShortcut.FK_CSIDL.COMMON_APPDATA, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Common Documents", new FKToken(FKShortcut.FK_CSIDL.COMMON_DOCUMENTS, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Common Music", new FKToken(FKShortcut.FK_CSIDL.COMMON_MUSIC, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Common Pictures", new FKToken(FKShortcut.FK_CSIDL.COMMON_PICTURES, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Common Video", new FKToken(FKShortcut.FK_CSIDL.COMMON_VIDEO, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Cookies", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.COOKIES));
            Tokens.Add("Desktop", new FKToken(FKShortcut.FK_CSIDL.COMMON_DESKTOPDIRECTORY, FKShortcut.FK_CSIDL.DESKTOPDIRECTORY));
            Tokens.Add("Favorites", new FKToken(FKShortcut.FK_CSIDL.COMMON_FAVORITES, FKShortcut.FK_CSIDL.FAVORITES));
            Tokens.Add("Fonts", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.FONTS));
            Tokens.Add("History", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.HISTORY));
            Tokens.Add("Local AppData", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.LOCAL_APPDATA));
            Tokens.Add("My Documents", new FKToken(FKShortcut.FK_CSIDL.COMMON_DOCUMENTS, FKShortcut.FK_CSIDL.PERSONAL));
            Tokens.Add("My Music", new FKToken(FKShortcut.FK_CSIDL.COMMON_MUSIC, FKShortcut.FK_CSIDL.MYMUSIC));
            Tokens.Add("My Pictures", new FKToken(FKShortcut.FK_CSIDL.COMMON_PICTURES, FKShortcut.FK_CSIDL.MYPICTURES));
            Tokens.Add("My Video", new FKToken(FKShortcut.FK_CSIDL.COMMON_VIDEO, FKShortcut.FK_CSIDL.MYVIDEO));
            Tokens.Add("My Videos", new FKToken(FKShortcut.FK_CSIDL.COMMON_VIDEO, FKShortcut.FK_CSIDL.MYVIDEO));
            Tokens.Add("NetHood", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.NETHOOD));
            Tokens.Add("OEM Links", new FKToken(FKShortcut.FK_CSIDL.COMMON_OEM_LINKS, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Personal", new FKToken(FKShortcut.FK_CSIDL.COMMON_DOCUMENTS, FKShortcut.FK_CSIDL.PERSONAL));
            Tokens.Add("PrintHood", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.PRINTHOOD));
            Tokens.Add("Program Files Common", new FKToken(FKShortcut.FK_CSIDL.PROGRAM_FILES_COMMON, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Program Files (x86)", new FKToken(FKShortcut.FK_CSIDL.PROGRAM_FILESX86, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Program Files", new FKToken(FKShortcut.FK_CSIDL.PROGRAM_FILES, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Programs", new FKToken(FKShortcut.FK_CSIDL.COMMON_PROGRAMS, FKShortcut.FK_CSIDL.PROGRAMS));
            Tokens.Add("Recent", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.RECENT));
            Tokens.Add("Resources", new FKToken(FKShortcut.FK_CSIDL.RESOURCES, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Resources Localized", new FKToken(FKShortcut.FK_CSIDL.RESOURCES_LOCALIZED, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("SendTo", new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.SENDTO));
            Tokens.Add("Start Menu", new FKToken(FKShortcut.FK_CSIDL.COMMON_STARTMENU, FKShortcut.FK_CSIDL.STARTMENU));
            Tokens.Add("Startup", new FKToken(FKShortcut.FK_CSIDL.COMMON_STARTUP, FKShortcut.FK_CSIDL.STARTUP));
            Tokens.Add("System", new FKToken(FKShortcut.FK_CSIDL.SYSTEM, FKShortcut.FK_CSIDL.UNDEFINED));
            Tokens.Add("Templates", new FKToken(FKShortcut.FK_CSIDL.COMMON_TEMPLATES, FKShortcut.FK_CSIDL.TEMPLATES));
            Tokens.Add("Windows", new FKToken(FKShortcut.FK_CSIDL.WINDOWS, FKShortcut.FK_CSIDL.UNDEFINED));

            // tokens can have multiple patterns associated with them, such as can happen if you add a custom
            // token for each user profile.
            lock (FKSync.gxRegistryLock) // Mono: TokensLoad may delete the key while it is read
            try
            {
                // The lock is held across the whole read, so TokensLoad cannot delete and recreate
                // this key between the open and the reads of its values.
                xTokenKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_TOKENS_KEY);
                if (xTokenKey == null) return;
                string sValue;
                // Only names already present in the table are read back; a value stored under any
                // other name in the key is ignored.
                foreach (string sName in Tokens.Keys)
                {
                    // A missing value comes back as "", which is skipped. A saved value such as
                    // "C:\USERS\*\DESKTOP|D:\DATA\DESKTOP" splits into two patterns;
                    // RemoveEmptyEntries drops empty pieces, so "A||B" gives two.
                    sValue = (string)xTokenKey.GetValue(sName, "");
                    if (sValue.Length == 0) continue;
                    string[] sArray = sValue.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string sString in sArray)
                    {
                        Tokens[sName].Add(sString);
                    }
                }
            }
            finally
            {
                // Closing happens in finally so the key is released on the early return above and
                // on any exception from GetValue or Add.
                if (xTokenKey != null) xTokenKey.Close();
            }

            // also include %SystemDrive%; note the uppercase (Linux has none: left out below)
            string sSystemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "").ToUpper();
            // Example: "c:\" becomes "C:\" after ToUpper and "C:" after the trim. When the
            // variable is missing the value is "", which fails the length test below and returns
            // without adding the token.
            string sDrive = sSystemDrive.TrimEnd(new char[] { '\\' });
            // Only a letter followed by a colon passes, so values such as "\\server" or
            // "C:\Windows" leave the table without a SystemDrive token.
            if (sDrive.Length != 2 || !Char.IsLetter(sDrive[0]) || sDrive[1] != ':') return;
            // reaching here, we need to add SystemDrive support
            FKToken xFKToken = new FKToken(FKShortcut.FK_CSIDL.UNDEFINED, FKShortcut.FK_CSIDL.UNDEFINED);
            // The backslash is put back so the single pattern is a drive root, such as "C:\".
            xFKToken.Add(sDrive + @"\");
            // Replacing rather than calling Add keeps the constructor from throwing if SystemDrive
            // is already a key.
            if (Tokens.ContainsKey("SystemDrive"))
            {
                Tokens["SystemDrive"] = xFKToken;
                return;
            }
            Tokens.Add("SystemDrive", xFKToken);
        }

        // returns TRUE if the string was expanded from a known token
        public static bool FKTokenSubstitution(string sString, FKTokens xTokens, ref string[] asExpanded)
        {
            // must be at least three characters long, i.e., %x%
            if (sString.Length < 3 || sString[0] != TOKEN_STRING_DELIMITER) return false;

            // must have a terminating %, to define a token
            int nIndex = sString.Substring(1).IndexOf(TOKEN_STRING_DELIMITER);
            // nIndex is counted within the string that starts after the first '%', so for
            // "%Desktop%\foo" it is 7, the length of the token name.
            if (nIndex < 0) return false;

            // tokens are not case sensitive, do they have one
            string sToken = sString.Substring(1, nIndex);
            // ContainsKey uses the table's case-insensitive comparer, so "%desktop%" finds the
            // Desktop token. An unknown name returns false and asExpanded is left as it was passed
            // in.
            if (!xTokens.Tokens.ContainsKey(sToken)) return false;

            // reaching here, we are enumerating replacement paths
            FKToken xFKToken = xTokens.Tokens[sToken];
            // The array has one slot per pattern; a token with no patterns yields an empty array
            // while the method still returns true.
            asExpanded = new string[xFKToken.Patterns.Count];

            // the sub-path to append to the tokenized paths
            string sPath = sString.Substring(nIndex + 2);
            // For "%Desktop%\foo", Substring(nIndex + 2) skips the name and both delimiters to
            // give "\foo", and the trim gives "foo"; every leading backslash is removed, so
            // "\\foo" also gives "foo".
            string sSubPath = sPath.TrimStart(new char[] { '\\' });
            // to deal with just root tokens
            if (sSubPath.Length == 0) sSubPath = "*";
            // there can be multiple tokenized paths
            int nEnum = 0;
            string sExpanded;
            // Example: patterns "C:\USERS\*\DESKTOP\" and "D:\DESKTOP" with sub-path "foo" give
            // "C:\USERS\*\DESKTOP\foo" and "D:\DESKTOP\foo". The trailing backslash is trimmed
            // first so exactly one separator is written. A bare "%Desktop%" gives "...\DESKTOP\*".
            foreach (FKTokenPattern xPattern in xFKToken.Patterns)
            {
                sExpanded = xPattern.FullPattern.TrimEnd(new char[] { '\\' });
                asExpanded[nEnum++] = sExpanded + "\\" + sSubPath;
            }
            return true;
        }

        /// <summary>
        /// Recomputes the patterns of CSIDL-backed tokens from the Default, Common and per-SID
        /// subkeys that UserProfilesLoad writes under the profiles key. It expects that key to
        /// exist, and UserProfilesLoad creates it just before calling this method.
        /// </summary>
        public void ReBuild()
        {
            RegistryKey hkcu = null;
            RegistryKey hSpecific = null;
            RegistryKey hShellFolders = null;

            // clear out any old token, use CSIDLs to recalc shell values
            FKToken xToken;
            foreach (string sKey in Tokens.Keys)
            {
                xToken = Tokens[sKey];
                // Only tokens tied to a CSIDL are emptied; a token whose CSIDLs are both
                // UNDEFINED, such as SystemDrive, keeps the patterns it already has.
                if (xToken.CommonCSIDL != FKShortcut.FK_CSIDL.UNDEFINED || xToken.UserSpecificCSIDL != FKShortcut.FK_CSIDL.UNDEFINED)
                {
                    xToken.Patterns = new List<FKTokenPattern>();
                    xToken.SimplePatterns = new List<FKTokenPattern>();
                    xToken.WildcardPatterns = new List<FKTokenPattern>();
                }
            }

            // start the process of parsing the registry for hardwired token values
            try
            {
                string sUser = "";
                // The opened key and its subkeys are closed in the finally block, which also runs
                // when an exception goes back to the caller.
                hSpecific = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PROFILES_KEY);

                // we need to know if we are in the HKCU hive before parsing, so that we know
                // what shortcuts to convert into tokens with '*'
                hkcu = hSpecific.OpenSubKey("Default");
                if (hkcu != null)
                {
                    sUser = (string)hkcu.GetValue("Username", "");
                }

                // The Default subkey is used only when it holds a non-empty Username, which is the
                // upper-case profile name written by UserProfilesLoad.
                if (hkcu != null && sUser.Length > 0)
                {
                    sUser = sUser.ToUpper();
                    hShellFolders = hkcu.OpenSubKey("Shell Folders");
                    string[] sNames = hShellFolders.GetValueNames();
                    // Value names are sorted so patterns are added in a stable order, no matter
                    // how the registry enumerates them.
                    Array.Sort(sNames);
                    foreach (string sTokenAlias in sNames)
                    {
                        if (!Tokens.ContainsKey(sTokenAlias)) continue;
                        // get a reference to the token we need to add to
                        xToken = Tokens[sTokenAlias];
                        // skip if we do not want any user-specific shortcuts
                        if (FKShortcut.FK_CSIDL.UNDEFINED == xToken.UserSpecificCSIDL) continue;
                        // get the data that would impact a token alias
                        Object objReference = hShellFolders.GetValue(sTokenAlias);
                        if (objReference == null || objReference.GetType() != typeof(string) || objReference.ToString().Length == 0) continue;
                        // we need to convert any paths with the current username into a wildcard expression
                        string sReplacement;
                        // The whole path is upper-cased before the replacement, so the match
                        // ignores case. Example: Username "BOB" turns "C:\Users\Bob\Desktop" into
                        // "C:\USERS\*\DESKTOP". The name must sit between two backslashes, so a
                        // path that ends with the user name keeps it.
                        sReplacement = objReference.ToString().ToUpper().Replace("\\" + sUser + "\\", "\\*\\");
                        xToken.Add(sReplacement);
                    }
                }
                // The Common subkey holds the machine-wide folders; only tokens with a common
                // CSIDL take patterns from it.
                hkcu = hSpecific.OpenSubKey("Common");
                if (hkcu != null)
                {
                    hShellFolders = hkcu.OpenSubKey("Shell Folders");
                    string[] sNames = hShellFolders.GetValueNames();
                    Array.Sort(sNames);
                    foreach (string sTokenAlias in sNames)
                    {
                        if (!Tokens.ContainsKey(sTokenAlias)) continue;
                        // get a reference to the token we need to add to
                        xToken = Tokens[sTokenAlias];
                        // skip if we do not want any common shortcuts
                        if (FKShortcut.FK_CSIDL.UNDEFINED == xToken.CommonCSIDL) continue;
                        // get the data that would impact a token alias
                        Object objReference = hShellFolders.GetValue(sTokenAlias);
                        if (objReference == null || objReference.GetType() != typeof(string) || objReference.ToString().Length == 0) continue;
                        string sPathName = objReference.ToString();
                        // A path already covered by one of the token's patterns, such as the
                        // wildcard added from Default, is not added a second time.
                        if (xToken.Match(sPathName)) continue;
                        xToken.Add(sPathName);
                    }
                }

                // any hives that are not default and not common are considered user hives
                List<string> asSubs = new List<string>();
                // Each remaining subkey name is a profile SID written by UserProfilesLoad; their
                // folders add the paths that the Default wildcard does not already match.
                asSubs.AddRange(hSpecific.GetSubKeyNames());
                asSubs.Remove("Default");
                asSubs.Remove("Common");
                asSubs.Sort();
                foreach (string sSubHive in asSubs)
                {
                    hkcu = hSpecific.OpenSubKey(sSubHive);
                    // A SID subkey without Shell Folders is skipped; UserProfilesLoad only creates
                    // SID subkeys for hives that had shell folder values.
                    hShellFolders = hkcu.OpenSubKey("Shell Folders");
                    if (hShellFolders == null) continue;
                    string[] sNames = hShellFolders.GetValueNames();
                    Array.Sort(sNames);
                    foreach (string sTokenAlias in sNames)
                    {
                        if (!Tokens.ContainsKey(sTokenAlias)) continue;
                        // get a reference to the token we need to add to
                        xToken = Tokens[sTokenAlias];
                        // skip if we do not want any user-specific shortcuts
                        if (FKShortcut.FK_CSIDL.UNDEFINED == xToken.UserSpecificCSIDL) continue;
                        // get the data that would impact a token alias
                        Object objReference = hShellFolders.GetValue(sTokenAlias);
                        if (objReference == null || objReference.GetType() != typeof(string) || objReference.ToString().Length == 0) continue;
                        string sPathName = objReference.ToString();
                        if (xToken.Match(sPathName)) continue;
                        xToken.Add(sPathName);
                    }
                }
            }
            finally
            {
                if (hShellFolders != null) hShellFolders.Close();
                if (hkcu != null) hkcu.Close();
                if (hSpecific != null) hSpecific.Close();
            }
        }

        /// <summary>
        /// Writes the tokens to the registry; the name says load, but the code persists the current
        /// patterns so that the constructor can read them back later.
        /// </summary>
        public void TokensLoad()
        {
            TokensLoad(this);
        }

        public static void TokensLoad(FKTokens xTokens)
        {
            TokensLoad(xTokens, false);
        }

        /// <summary>
        /// Deletes the Tokens key and writes it again from xTokens: the default value holds a
        /// timestamp, and each token name holds its upper-cased patterns joined by '|'. A token
        /// with no patterns is written as an empty string, which the constructor skips.
        /// </summary>
        public static void TokensLoad(FKTokens xTokens, bool bDisplayMessageBox)
        {
            RegistryKey xTokensKey = null;

            lock (FKSync.gxRegistryLock) // the constructor reads the key under the same lock
            {
            try
            {
                // Deleting first removes names that are no longer tokens. A failed delete, for
                // example when the key does not exist yet, is ignored and CreateSubKey follows.
                Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_TOKENS_KEY);
            }
            catch { }
            try
            {
                xTokensKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_TOKENS_KEY);
                xTokensKey.SetValue("", FKSQLite.DateTimeString(DateTime.Now));
                string sValue;
                foreach (string sKey in xTokens.Tokens.Keys)
                {
                    sValue = "";
                    foreach (FKTokenPattern xPattern in xTokens.Tokens[sKey].Patterns)
                    {
                        // Example: patterns "C:\Users\*\Desktop" and "D:\Desk" build
                        // "C:\USERS\*\DESKTOP|D:\DESK|", and the TrimEnd below drops the last
                        // separator.
                        sValue += (xPattern.FullPattern.ToUpper() + "|");
                    }
                    xTokensKey.SetValue(sKey, sValue.TrimEnd(new char[] { '|' }));
                }
            }
            catch (Exception ex)
            {
                // Any registry error is shown only when a message box was requested; otherwise it
                // is dropped and the Tokens key may be left partly written.
                if (bDisplayMessageBox) MessageBox.Show("Error reading tokens from the registry: " + ex.Message);
            }
            finally
            {
                if (xTokensKey != null) xTokensKey.Close();
            }
            }
        }

        /// <summary>
        /// Asks the running service over the test pipe to refresh its registry data. It returns
        /// true only for a reply whose first field is Information, and on any other outcome it
        /// places a reason in sErrorMessage.
        /// </summary>
        public static bool UpdateRegistryWithTokens(ref string sErrorMessage)
        {
            PipeHandle namedPipe;
            try
            {
                namedPipe = NamedPipeWrapper.ConnectToPipe(FKIoControl.FILEKEEPER_TESTPIPENAME, false);
            }
            catch (Exception ex)
            {
                sErrorMessage = "Failed to connect to the Service: " + ex.Message;
                return false;
            }
            // format the message we want to send
            string message = "UPDATEREGISTRY";

            try
            {
                NamedPipeWrapper.Write(namedPipe, message);
            }
            catch (Exception ex2)
            {
                sErrorMessage = "Failed to send to the Service: " + ex2.Message;
                // The write step has no finally block, so the pipe is closed here before
                // returning; after the read, the finally block closes it on every path.
                NamedPipeWrapper.Close(namedPipe);
                return false;
            }
            string response = "";
            try
            {
                // The second argument is the wait limit passed to the pipe wrapper; a timeout or
                // read error arrives as an exception and is reported as a failed result.
                response = NamedPipeWrapper.Read(namedPipe, 5000);
            }
            catch (Exception ex3)
            {
                sErrorMessage = "Failed to get results from the Service: " + ex3.Message;
                return false;
            }
            finally
            {
                NamedPipeWrapper.Close(namedPipe);
            }
            // The reply is expected as "<SEVERITY name>|<text>", split into at most two parts, so
            // the text may itself contain '|'. Enum.IsDefined on a string is case-sensitive and
            // needs an exact member name.
            string[] asString = response.Split(new char[] { '|' }, 2);
            if (asString.Length != 2 || !Enum.IsDefined(typeof(FKLogging.SEVERITY), asString[0]))
            {
                sErrorMessage = "Invalid response from service: " + response;
                return false;
            }
            FKLogging.SEVERITY eSeverity = (FKLogging.SEVERITY)Enum.Parse(typeof(FKLogging.SEVERITY), asString[0]);
            // Example: "Information|done" returns true with an empty message; "Warning|disk full"
            // returns false with sErrorMessage set to "disk full".
            if (eSeverity == FKLogging.SEVERITY.Information)
            {
                sErrorMessage = "";
                return true;
            }
            sErrorMessage = asString[1];
            return false;
        }

        /// <summary>
        /// Rebuilds the exclusion patterns from the tokens and writes them as the multi-string
        /// value Tokenized under the exclusions key. Every return yields 0.
        /// </summary>
        public static int UpdateRegistryWithTokens(FKTokens xTokens)
        {
            RegistryKey hExclusions = null;

            // build the new list of exclusions
            List<FKPattern> axPatterns;
            FKSync.BuildExclusions(out axPatterns, xTokens);

            // get the pertinent keys
            hExclusions = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_EXCLUSIONS_KEY);
            if (hExclusions != null)
            {
                // loop through the list of exclusions
                List<string> asNoDupes = new List<string>();
                List<string> sInsert = new List<string>();
                string sDupPattern;
                string sUpdate;
                foreach (FKPattern xPattern in axPatterns)
                {
                    // The duplicate key uses the type with Pattern1 and Pattern2, upper-cased, so
                    // two patterns differing only in case are written once and the first one seen
                    // is kept.
                    sDupPattern = xPattern.PatternType + "|" + xPattern.Pattern1 + "|" + xPattern.Pattern2;
                    sDupPattern = sDupPattern.ToUpper();
                    if (asNoDupes.Contains(sDupPattern)) continue;
                    asNoDupes.Add(sDupPattern);
                    // Each entry reads "<type number>=<type name>|<volume>|" followed by
                    // "Pattern1|Pattern2" for type numbers above 64, or by Pattern alone for the
                    // rest.
                    sUpdate = ((int)xPattern.PatternType).ToString() + "=" + xPattern.PatternType.ToString();
                    sUpdate += "|" + xPattern.Volume + "|";
                    if ((int)xPattern.PatternType > 64) sUpdate += xPattern.Pattern1 + "|" + xPattern.Pattern2;
                    else sUpdate += xPattern.Pattern;
                    sInsert.Add(sUpdate);
                }
                // Setting a string array stores a multi-string value, which replaces the whole
                // previous list.
                hExclusions.SetValue("Tokenized", sInsert.ToArray());
                hExclusions.Close();
            }
            return 0;
        }

        // this routine updates settings in the registry: the usernames on the local machine, the profile of the
        // default user and the shell folders of every user profile, after which the tokens are rebuilt.
        public static int UserProfilesLoad(bool bDisplayMessageBox)
        {
            // Collects distinct upper-cased profile names for the Usernames value written after
            // the loop.
            List<string> asUsers = new List<string>();
            RegistryKey xProfilesKey = null;
            RegistryKey xProfileListKey = null;
            // Built before the profiles key is rewritten, so it starts with the patterns saved
            // earlier; ReBuild later replaces those of the CSIDL-backed tokens.
            FKTokens xTokens = new FKTokens();
            // unulike the other keys, a reset is handled by deleting everything first

            try
            {
                try
                {
                    string sValue = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, "ServerCleanup", "");
                    // A non-empty ServerCleanup value skips the whole refresh; the outer finally
                    // still runs and 0 is returned.
                    if (sValue != null && sValue.Length > 0) return 0;
                    // Loading and unloading user hive files needs these two privileges in the
                    // process token.
                    Privilege.FKEnableProcessPrivilege("SeBackupPrivilege");
                    Privilege.FKEnableProcessPrivilege("SeRestorePrivilege");
                    // Clears a mount left under the same name by an earlier run; its result is
                    // ignored, so a failure here is harmless.
                    RegUnLoadKey(0x80000003, "TemporaryUser (Delete This)"); // in case it already exists

                    xProfileListKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\ProfileList");
                    string sDirectory = (string)xProfileListKey.GetValue("ProfilesDirectory", "");
                    // Example: ProfilesDirectory "C:\Users" becomes "C:\USERS\", the upper-case
                    // prefix used to turn profile paths into profile names.
                    string sImagePath = sDirectory.ToUpper().TrimEnd(new char[] { '\\' }) + "\\";
                    try
                    {
                        // The profiles key is rebuilt from scratch each time, so profiles that
                        // were removed leave no subkey behind; a failed delete is ignored.
                        Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_PROFILES_KEY);
                    }
                    catch { }
                    xProfilesKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PROFILES_KEY);
                    xProfilesKey.SetValue("ProfilesDirectory", sDirectory);
                    RegistryKey xShellKey = null;
                    RegistryKey xSubKey = null;
                    // the equivalent magic for HKLM
                    string sCommonFolder;
                    StringBuilder sbPath = new StringBuilder(1024);
                    try
                    {
                        xSubKey = xProfilesKey.CreateSubKey("Common");
                        xSubKey.SetValue("UserName", "Common Settings");
                        xShellKey = xSubKey.CreateSubKey("Shell Folders");
                        foreach (string sTokenAlias in xTokens.Tokens.Keys)
                        {
                            FKShortcut.FK_CSIDL xCSIDL = xTokens.Tokens[sTokenAlias].CommonCSIDL;
                            if (FKShortcut.FK_CSIDL.UNDEFINED == xCSIDL) continue;
                            // The flags ask SHGetFolderPath for the path without checking that the
                            // folder exists and without an alias form; a non-zero result skips
                            // that token.
                            xCSIDL |= FKShortcut.FK_CSIDL.FLAG_DONT_VERIFY | FKShortcut.FK_CSIDL.FLAG_NO_ALIAS;
                            if (FKShortcut.SHGetFolderPath(IntPtr.Zero, xCSIDL, IntPtr.Zero, 1u, sbPath) != 0) continue;
                            sCommonFolder = sbPath.ToString();
                            // Results of two characters or fewer, such as "" or a bare "C:", are
                            // not stored as folders.
                            if (sCommonFolder.Length <= 2) continue;
                            xShellKey.SetValue(sTokenAlias, sCommonFolder);
                        }
                    }
                    finally
                    {
                        if (xSubKey != null)
                        {
                            xSubKey.Close();
                            xSubKey = null;
                        }
                        if (xShellKey != null)
                        {
                            xShellKey.Close();
                            xShellKey = null;
                        }
                    }
                    // the equivalent magic for HKCU
                    string sProfileName;
                    try
                    {
                        xSubKey = xProfilesKey.CreateSubKey("Default");
                        FKShortcut.FK_CSIDL xCSIDL = FKShortcut.FK_CSIDL.PROFILE | FKShortcut.FK_CSIDL.FLAG_DONT_VERIFY | FKShortcut.FK_CSIDL.FLAG_NO_ALIAS;
                        // must find a valid user name to create the profile
                        string sUserProfile = "";
                        // The token value -1 asks for the default user's folders. When no profile
                        // path comes back, Default gets no Username, and ReBuild then skips it.
                        if (FKShortcut.SHGetFolderPath(IntPtr.Zero, xCSIDL, new IntPtr(-1), 1u, sbPath) == 0) sUserProfile = sbPath.ToString();
                        if (sUserProfile.Length > 2)
                        {
                            // record user profile name
                            xSubKey.SetValue("UserProfile", sUserProfile);
                            // Example: with prefix "C:\USERS\", "C:\Users\Default" gives
                            // "DEFAULT"; a profile outside that directory gives its last folder
                            // name, upper-cased.
                            if (sUserProfile.ToUpper().StartsWith(sImagePath)) sProfileName = sUserProfile.Substring(sImagePath.Length).ToUpper();
                            else sProfileName = Path.GetFileName(sUserProfile).ToUpper();
                            xSubKey.SetValue("Username", sProfileName);
                            xShellKey = xSubKey.CreateSubKey("Shell Folders");
                            foreach (string sTokenAlias in xTokens.Tokens.Keys)
                            {
                                xCSIDL = xTokens.Tokens[sTokenAlias].UserSpecificCSIDL;
                                if (FKShortcut.FK_CSIDL.UNDEFINED == xCSIDL) continue;
                                xCSIDL |= FKShortcut.FK_CSIDL.FLAG_DONT_VERIFY | FKShortcut.FK_CSIDL.FLAG_NO_ALIAS;
                                if (FKShortcut.SHGetFolderPath(IntPtr.Zero, xCSIDL, new IntPtr(-1), 1u, sbPath) != 0) continue;
                                sCommonFolder = sbPath.ToString();
                                if (sCommonFolder.Length <= 2) continue;
                                xShellKey.SetValue(sTokenAlias, sCommonFolder);
                            }
                        }
                    }
                    finally
                    {
                        if (xSubKey != null)
                        {
                            xSubKey.Close();
                            xSubKey = null;
                        }
                        if (xShellKey != null)
                        {
                            xShellKey.Close();
                            xShellKey = null;
                        }
                    }
                    // Each ProfileList subkey describes one profile; only the ones with an image
                    // path, a hive file and readable shell folders get a SID subkey here.
                    string[] asProfiles = xProfileListKey.GetSubKeyNames();
                    foreach (string sProfile in asProfiles)
                    {
                        xSubKey = null;
                        RegistryKey xProfile = xProfileListKey.OpenSubKey(sProfile);
                        if (xProfile == null) continue;
                        try
                        {
                            string sProfileImagePath = (string)xProfile.GetValue("ProfileImagePath", "");
                            if (sProfileImagePath.Length == 0) continue;

                            // the profile name is the path relative to the profiles directory, or else the folder name
                            if (sProfileImagePath.ToUpper().StartsWith(sImagePath)) sProfileName = sProfileImagePath.Substring(sImagePath.Length).ToUpper();
                            else sProfileName = Path.GetFileName(sProfileImagePath).ToUpper();

                            // ntuser.man is tried only when ntuser.dat is missing; a profile with
                            // neither file is skipped.
                            string sNtHiveName = Path.Combine(sProfileImagePath, "ntuser.dat");
                            if (!File.Exists(sNtHiveName))
                            {
                                sNtHiveName = Path.Combine(sProfileImagePath, "ntuser.man");
                                if (!File.Exists(sNtHiveName)) continue;
                            }

                            // for some strange reason, subkeys do not work when using the mounted user hive returned from the RegLoadKey
                            string sSid = sProfile;
                            try
                            {
                                // In Windows 10, the BINARY value type needs to be converted into a string
                                RegistryValueKind eValueKind = xProfile.GetValueKind("Sid");
                                // A Sid value of any other kind leaves this profile out, since
                                // continue here jumps to the next profile after the finally blocks
                                // run.
                                if (eValueKind != RegistryValueKind.Binary) continue;
                                Byte[] cValue = (byte[])xProfile.GetValue("Sid");
                                SecurityIdentifier xSID = new SecurityIdentifier(cValue, 0);
                                sSid = xSID.ToString();
                            }
                            catch (Exception ex)
                            {
                                // When decoding throws, the subkey name stays as the SID and the
                                // profile is still processed.
                                if (bDisplayMessageBox) MessageBox.Show("Failed to read Sid for " + sProfile + "\n\n" + ex.Message + "\n\nContinuing...");
                            }
                            RegistryKey xHiveRead = null;
                            RegistryKey xHKU = null;
                            RegistryKey xHKUNetwork = null;
                            xShellKey = null;

                            // The hive is mounted under a fixed temporary name, so only one
                            // profile is mounted at a time, and the outer finally unloads it after
                            // each profile.
                            UInt32 nError = RegLoadKey(0x80000003, "TemporaryUser (Delete This)", sNtHiveName);
                            try
                            {
                                string sKeyRead = "TemporaryUser (Delete This)";
                                // lame check to rename if profile already loaded
                                if (32 == nError) sKeyRead = sSid;
                                // anything else but success means this profile is skipped
                                else if (nError != 0) continue;
                                xHiveRead = Registry.Users.OpenSubKey(sKeyRead + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
                                xHKUNetwork = Registry.Users.OpenSubKey(sKeyRead + @"\Network");
                                xHKU = Registry.Users.OpenSubKey(sKeyRead + @"\Environment");
                                // These checks come before any write, so a hive without shell
                                // folder values creates no SID subkey and its profile name is not
                                // added to Usernames.
                                if (xHiveRead == null) continue;
                                if (xHiveRead.ValueCount == 0) continue;
                                xSubKey = xProfilesKey.CreateSubKey(sSid);
                                xSubKey.SetValue("Username", sProfileName);
                                xSubKey.SetValue("UserProfile", sProfileImagePath);
                                if (!asUsers.Contains(sProfileName)) asUsers.Add(sProfileName);
                                xShellKey = xSubKey.CreateSubKey("Shell Folders");
                                string[] sNames = xHiveRead.GetValueNames();
                                Array.Sort(sNames);
                                foreach (string sHive in sNames)
                                {
                                    // Value names that start with '!' are not copied; every other
                                    // non-empty string value is copied under the same name.
                                    if (sHive[0] == '!') continue;
                                    string sValueReference = (string)xHiveRead.GetValue(sHive, "");
                                    if (sValueReference.Length > 0)
                                        xShellKey.SetValue(sHive, sValueReference);
                                }
                                if (xHKU != null && xHKU.ValueCount > 0)
                                {
                                    RegistryKey xHiveEnv = xSubKey.CreateSubKey("Environment");
                                    // register TEMP and TMP environment variables, expand %USERPROFILE%
                                    string sTemp = (string)xHKU.GetValue("TEMP", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                                    if (sTemp.Length > 0)
                                    {
                                        string sTEMP = sTemp.Replace("%USERPROFILE%", sProfileImagePath);
                                        sTEMP = Environment.ExpandEnvironmentVariables(sTEMP);
                                        xHiveEnv.SetValue("TEMP", sTEMP);
                                    }
                                    string sTmp = (string)xHKU.GetValue("TMP", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                                    // TMP is stored only when its raw text differs from TEMP's raw
                                    // text; an identical value is not written twice.
                                    if (sTmp.Length > 0 && sTmp != sTemp)
                                    {
                                        sTmp = sTmp.Replace("%USERPROFILE%", sProfileImagePath);
                                        sTmp = Environment.ExpandEnvironmentVariables(sTmp);
                                        xHiveEnv.SetValue("TMP", sTmp);
                                    }
                                    xHiveEnv.Close();
                                }
                                if (xHKUNetwork == null) continue;
                                if (xHKUNetwork.SubKeyCount == 0) continue;
                                // xSubKey now refers to the Mapped Drives subkey, which is closed
                                // after the loop.
                                xSubKey = xSubKey.CreateSubKey("Mapped Drives");
                                foreach (string sDrive in xHKUNetwork.GetSubKeyNames())
                                {
                                    // check for a single letter drive only
                                    if (sDrive.Length != 1 || !Char.IsLetter(sDrive[0])) continue;
                                    RegistryKey xDrive = null;
                                    try
                                    {
                                        xDrive = xHKUNetwork.OpenSubKey(sDrive);
                                        int nConnectionType = (int)xDrive.GetValue("ConnectionType", 0);
                                        string sRemotePath = (string)xDrive.GetValue("RemotePath", "");
                                        // A drive is recorded only when ConnectionType is 1 and
                                        // RemotePath is longer than one character; a read error
                                        // for one drive is swallowed and the loop continues.
                                        if (1 != nConnectionType || sRemotePath.Length <= 1) continue;
                                        xSubKey.SetValue(sDrive, sRemotePath);
                                    }
                                    catch { }
                                    finally
                                    {
                                        if (xDrive != null) xDrive.Close();
                                    }
                                }
                                xSubKey.Close();
                                xSubKey = null;
                            }
                            // in case anything fails, close the keys read from the hive
                            finally
                            {
                                if (xShellKey != null) xShellKey.Close();
                                if (xHiveRead != null) xHiveRead.Close();
                                if (xHKU != null) xHKU.Close();
                                if (xHKUNetwork != null) xHKUNetwork.Close();
                            }
                        }
                        finally
                        {
                            if (xSubKey != null) xSubKey.Close();
                            if (xProfile != null) xProfile.Close();
                            // Runs for every profile that reached this point, including ones
                            // skipped by continue, so the temporary mount never carries over to
                            // the next profile.
                            RegUnLoadKey(0x80000003, "TemporaryUser (Delete This)");
                        }
                    }
                    // track all known usernames, for display purposes only
                    string[] asUserNames = new string[asUsers.Count];
                    asUsers.Sort();
                    asUsers.CopyTo(asUserNames);
                    // Written as a sorted multi-string value; the list has no role in matching
                    // tokens.
                    xProfilesKey.SetValue("Usernames", asUserNames);
                    xProfilesKey.SetValue("LastUpdate", FKSQLite.DateTimeString(DateTime.Now));
                    // The order matters: ReBuild reads the profile keys written above, TokensLoad
                    // saves the new patterns, and the exclusions are then built from those same
                    // tokens.
                    xTokens.ReBuild();
                    TokensLoad(xTokens);
                    UpdateRegistryWithTokens(xTokens);
                }
                catch (Exception ex4)
                {
                    // When no message box is requested, the error goes to the log as a warning; in
                    // both cases the method still returns 0.
                    if (bDisplayMessageBox) MessageBox.Show("Error loading profiles: " + ex4.ToString());
                    else FKLogging.FKLog("Error loading profiles: " + ex4.ToString(), FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous);
                }
            }
            finally
            {
                if (xProfileListKey != null) xProfileListKey.Close();
                if (xProfilesKey != null) xProfilesKey.Close();
            }
            // Every return in this method yields 0, including after a caught error.
            return 0;
        }

        // called periodically by a thread: this checks to see if the LastUpdate registry setting is from a different
        // day, and if it is, calls the routine that remaps all the user profiles/folders
        public static void UserProfilesUpdate()
        {
            try
            {
                // LastUpdate is the timestamp UserProfilesLoad writes at the end of a full pass; a
                // missing value comes back as "" and forces a reload.
                string sProfilesUpdate = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PROFILES_KEY, "LastUpdate", "");
                DateTime xDateTime;
                // if there is no last update setting yet, or if the last update setting is a different day
                // from the current day, do the update
                if (sProfilesUpdate == null || sProfilesUpdate.Length == 0 || (xDateTime = FKSQLite.DateTimeParse(sProfilesUpdate)).Date < DateTime.Now.Date)
                {
                    // Example: a LastUpdate from yesterday at 23:59 has a Date earlier than today,
                    // so the reload runs; one from earlier today does not. A value that fails to
                    // parse throws and is logged below.
                    if (0 == UserProfilesLoad(false)) FKLogging.FKLog("User profiles updated successfully", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                }
            }
            catch (Exception ex)
            {
                FKLogging.FKLog("Error updating profiles: " + ex.ToString(), FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous);
            }
        }
    }
}
