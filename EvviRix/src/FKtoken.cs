using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace EvviRix
{
    /// <summary>
    /// Represents a single logical token in the VALRETRA data system
    /// </summary>
    public class FKToken
    {
        public const char TOKEN_STRING_DELIMITER = '%';

        /// <summary>
        /// This directory is common to all users.
        /// Settings here are not affected by a person logging on.
        /// </summary>
        public FKShortcut.FK_CSIDL CommonCSIDL = FKShortcut.FK_CSIDL.UNDEFINED;

        /// <summary>
        /// This directory is specific to the current user.
        /// Settings here are affected by a person logging on.
        /// </summary>
        public FKShortcut.FK_CSIDL UserSpecificCSIDL = FKShortcut.FK_CSIDL.UNDEFINED;


        /// <summary>
        /// A list of directories, possibly with wildcards, that match this token.
        /// Use wildcards to add entire branches to this token's pattern.
        /// Syntax examples: "C:\components\125\*", "C:\components\125\?.xml"
        /// Syntax examples: "\\server\share\components\125\*", "C:\components\125\?.xml"
        /// </summary>
        public List<FKTokenPattern> Patterns = new List<FKTokenPattern>();
        /// <summary>
        /// Pre-built separate lists allow faster evaluation.
        /// </summary>
        public List<FKTokenPattern> WildcardPatterns = new List<FKTokenPattern>();
        /// <summary>
        /// Pre-built separate lists allow faster evaluation.
        /// </summary>
        public List<FKTokenPattern> SimplePatterns = new List<FKTokenPattern>();

        public FKToken(FKShortcut.FK_CSIDL iCommonCSIDL, FKShortcut.FK_CSIDL iUserSpecificCSIDL)
        {
            CommonCSIDL = iCommonCSIDL;
            UserSpecificCSIDL = iUserSpecificCSIDL;
        }

        /// <summary>
        /// Adds a directory or directory pattern to token
        /// </summary>
        /// <param name="sPattern">Can include drive/server info and directory info</param>
        public void Add(string sPattern)
        {
            // Each pattern goes into Patterns and into exactly one of WildcardPatterns or
            // SimplePatterns. Anything that adds to these lists directly must keep all three
            // consistent, or Match will miss it.
            FKTokenPattern fktp = new FKTokenPattern(sPattern);
            Patterns.Add(fktp);
            if (fktp.HasWildcards)
            {
                WildcardPatterns.Add(fktp);
            }
            else
            {
                SimplePatterns.Add(fktp);
            }
        }

        /// <summary>
        /// Attempts to match a given directory against this token.
        /// True if the directory matches this token.
        /// </summary>
        /// <param name="sPattern">Can include drive information and/or directory information</param>
        public bool Match(string sPattern)
        {
            // Take apart full path
            if (sPattern.Length < 3)
            {
                return false;
            }
            string sPath = "";
            string sServer = "";
            char chDrive = '\0';
            // The third character is taken to be the separator, so sPath is everything after it.
            // For example, "c:\Data\x" gives drive 'C' and path "Data\x".
            if (Char.IsLetter(sPattern, 0) && sPattern[1] == ':')
            {
                // path has drive
                chDrive = Char.ToUpper(sPattern[0]);
                sPath = sPattern.Substring(3);
            }
            else if (sPattern[0] == '\\' && sPattern[1] == '\\')
            {
                // path might have server (starts with "\\")
                int iSlashPos = sPattern.Substring(3).IndexOf('\\');
                // server name must be 1 or more chars
                if (iSlashPos < 0 || sPattern.Length < iSlashPos + 4)
                {
                    // bad UNC path, "\\share" or "\\share\"
                    return false;
                }
                // sServer keeps the leading "\\", the same form FKTokenPattern stores, so the two
                // can be compared directly.
                sServer = sPattern.Substring(0, iSlashPos + 3);
                sPath = sPattern.Substring(iSlashPos + 3 + 1);
            }
            else
            {
                // neither a drive nor server, disallowed as token match
                return false;
            }
            // first try to match wildcards, they are slowest.
            foreach (FKTokenPattern fktp in WildcardPatterns)
            {
                // chDrive stays '\0' for UNC input, and Drive stays '\0' for UNC patterns. Because
                // of this, drive paths and UNC paths never match each other.
                if (fktp.Drive != chDrive)
                {
                    continue;
                }
                // The server comparison is exact and case-sensitive, unlike the drive letter,
                // which is upper-cased on both sides.
                if (fktp.Server != sServer)
                {
                    continue;
                }
                if (FKSync.PathMatchSpec(sPath, fktp.Pattern))
                {
                    return true;
                }
            }
            // now match without wildcards
            sPath = sPath.ToUpper();
            foreach (FKTokenPattern fktp in SimplePatterns)
            {
                if (fktp.Drive != chDrive)
                {
                    continue;
                }
                if (fktp.Server != sServer)
                {
                    continue;
                }
                // A simple pattern must equal the whole path after the drive or server, ignoring
                // case.
                if (fktp.Pattern.ToUpper() == sPath)
                {
                    return true;
                }
            }
            // This is also reached when the token has no patterns at all.
            return false;
        }

    }

    /// <summary>
    /// Represents a file path (absolute or UNC).
    /// UNC share alone: "\\Server\SharedFolder"
    /// UNC with path: "\\Server\SharedFolder\Test"
    /// Absolute file: "C:\AFolder\File.txt"
    /// </summary>
    public class FKTokenPattern
    {
        public char Drive;
        public bool HasWildcards;
        public string FullPattern = "";
        public string Server = "";
        public string Pattern = "";

        /// <summary>
        /// This leaves Drive as '\0' and the strings empty, so the pattern matches only inputs with
        /// the same empty parts.
        /// </summary>
        public FKTokenPattern()
        {
        }

        public FKTokenPattern(string sFullPattern)
        {
            FullPattern = sFullPattern;
            // Parse out the drive/server and path from the full path string.
            if (sFullPattern.Length < 3)
            {
                // Input shorter than 3 characters, input with no drive or "\\" prefix, and UNC
                // input with no path after the server all throw here. Match returns false for the
                // same cases.
                throw new System.ArgumentException(
                    "Invalid token pattern: " + sFullPattern
                    );
            }
            if (Char.IsLetter(sFullPattern, 0) && sFullPattern[1] == ':')
            {
                Drive = Char.ToUpper(sFullPattern[0]);
                Pattern = sFullPattern.Substring(3);
            }
            else if (sFullPattern[0] == '\\' && sFullPattern[1] == '\\')
            {
                int iPos = sFullPattern.Substring(3).IndexOf('\\');
                if (iPos < 0 || sFullPattern.Length < iPos + 4)
                {
                    throw new System.ArgumentException(
                        "Invalid token pattern: " + sFullPattern
                        );
                }
                Server = sFullPattern.Substring(0, iPos + 3);
                Pattern = sFullPattern.Substring(iPos + 3 + 1);
            }
            else
            {
                throw new System.ArgumentException(
                    "Invalid token pattern: " + sFullPattern
                    );
            }
            // The check scans the whole string, including the server. Index 0 is always a letter
            // or '\', so "> 0" misses no wildcard.
            HasWildcards = sFullPattern.IndexOfAny(new char[] { '*', '?' }) > 0;
        }

    }


}
