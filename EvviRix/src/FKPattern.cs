/*
 * Represents a file or path pattern in one of several match types (exact, starts, ends, contains,
 * wildcards, or two-part combinations) and tests concrete paths against it. A pattern is built in
 * one of two ways. A numeric type plus a '|'-separated pattern string goes through SetFKPattern,
 * or a raw path with '*' and '?' goes through ParsePattern, which splits off a drive letter, Linux
 * root or \\SERVER\SHARE and picks the match type. MatchPattern expects the tested path to have
 * gone through ParsePattern itself, so it is an Exact pattern with a Drive or Server. Equality,
 * hashing, display text and mapping of older type codes round out the class.
 */
using System;

namespace EvviRix {
    /// <summary>
    /// Pattern definition
    /// </summary>
    public class FKPattern : ICloneable {
        public FKSOURCE Source;

        // drive letter of the pattern, 0 if the pattern has no drive
        public char Drive;

        /// <summary>
        /// Patterns that come from the HardCoded or Policy sources report false here; every other
        /// source reports true.
        /// </summary>
        public bool IsDeletable() {
            return Source != FKSOURCE.HardCoded && Source != FKSOURCE.Policy;
        }

        /// <summary>
        /// Splits the two parts of a combined pattern string in SetFKPattern, e.g. "\TEMP\|.TMP"
        /// gives Pattern1 "\TEMP\" and Pattern2 ".TMP".
        /// </summary>
        public static char Separator {
            get { return '|'; }
        }

        /// <summary>
        /// Pattern holds the text the single-part types match against in MatchPattern, while
        /// Pattern1 and Pattern2 hold the parts the two-part types use; ParsePattern gives Pattern
        /// and Pattern1 the same text for the single-part types it assigns.
        /// </summary>
        public string Pattern = "";
        public string Pattern1 = "";
        public string Pattern2 = "";

        // default matching for all files
        public FKPATTERNTYPE PatternType = FKPATTERNTYPE.EndsWith;

        // e.g. for \\server\share\Temp the Server is "SERVER" and the Share is "SHARE"
        // if it is a local drive, they are empty
        public string Server = "";

        public string Share = "";

        /// <summary>
        /// Checked only after a type has been set, in SetFKPattern and the path-parsing
        /// constructor, where a Wildcards type then throws.
        /// </summary>
        public bool WildcardsAllowed = true;

        public FKPattern() {
        }

        /// <summary>
        /// Compares only the type and the trimmed, case-insensitive pattern parts, so patterns on
        /// different drives or servers with the same text count as equal.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null || obj.GetType() != GetType()) {
                return false;
            }

            FKPattern other = (FKPattern)obj;
            if (other.PatternType != PatternType) {
                return false;
            }

            // two-part pattern types compare both parts
            if ((int)PatternType > 64) {
                return other.Pattern1.Trim().ToLower() == Pattern1.Trim().ToLower()
                       && other.Pattern2.Trim().ToLower() == Pattern2.Trim().ToLower();
            }

            return other.Pattern1.Trim().ToLower() == Pattern1.Trim().ToLower();
        }

        /// <summary>
        /// Hashes only the type and Pattern1, which equal patterns always share, so the hash stays
        /// consistent with Equals even though Pattern2 is left out.
        /// </summary>
        public override int GetHashCode() {
            return ((int)PatternType * 397) ^ Pattern1.Trim().ToLower().GetHashCode();
        }

        /// <summary>
        /// Convert a pattern and a type to a pattern structure
        /// </summary>
        /// <param name="sPattern"></param>
        /// <param name="sType"></param>
        public FKPattern(string sPattern, string sType, FKSOURCE xSource) {
            // remove all spaces and '='
            string[] typeParts = sType.Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries);
            // The first token after dropping spaces and '=' must be numeric, so input like " 3 = "
            // is read as 3.
            if (typeParts[0].Length == 0 || !FKFilename.IsNumeric(typeParts[0])) {
                throw (new Exception("INTERNAL ERROR -- invalid pattern type string: " + sType));
            }

            int iType = int.Parse(typeParts[0]);
            // Rejects numbers that parse but name no FKPATTERNTYPE member before they can be cast.
            if (!Enum.IsDefined(typeof(FKPATTERNTYPE), iType)) {
                throw (new Exception("INTERNAL ERROR -- invalid pattern type value: " + sType));
            }

            SetFKPattern(sPattern, (FKPATTERNTYPE)iType, xSource);
        }

        /// <summary>
        /// Convert a pattern string and a type to a pattern structure
        /// </summary>
        /// <param name="sPattern">Pattern string</param>
        /// <param name="iType">Pattern type</param>
        public FKPattern(string sPattern, FKPATTERNTYPE iType, FKSOURCE xSource) {
            // Unlike the path-parsing constructor, this leaves Drive, Server and Share unset, so
            // MatchPattern treats the pattern as valid on any drive or server.
            SetFKPattern(sPattern, iType, xSource);
        }

        /// <summary>
        /// Parses a raw path with wildcards and classifies it; Source is set only after a
        /// successful parse.
        /// </summary>
        public FKPattern(string sPattern, FKSOURCE xSource) {
            // Parsing sets Drive, Server and Share as well as the pattern. If parsing returns
            // false, this constructor throws.
            if (!ParsePattern(sPattern)) {
                throw (new Exception("INTERNAL ERROR -- invalid network pattern: " + sPattern));
            }
            Source = xSource;
            if (!WildcardsAllowed && this.PatternType == FKPATTERNTYPE.Wildcards) {
                throw (new Exception("INTERNAL ERROR -- wildcards where not allowed: " + sPattern));
            }
        }

        /// <summary>
        /// Check if a file or path mathes a certain pattern
        /// </summary>
        /// <param name="xTest">File or path to be tested</param>
        /// <returns>True if the file or path mathes the pattern</returns>
        public bool MatchPattern(FKPattern xTest) {
            // exact path match?
            if (xTest.PatternType != FKPATTERNTYPE.Exact) {
                // The tested path must be a concrete path, which ParsePattern yields as an Exact
                // pattern when it holds no '*' or '?'.
                return (false);
            }

            // A test on a local drive fails if this pattern names another drive or a network
            // server; a pattern with neither applies to every drive.
            if (xTest.Drive != 0) {
                if (this.Drive != 0 && this.Drive != xTest.Drive) {
                    return (false); // other drive
                }

                if (Server.Length > 0) {
                    return (false); // other server
                }
            } else if (xTest.Server.Length > 0) {
                if (this.Drive != 0) {
                    return (false); // other drive
                }

                // A network test passes when this pattern has no server at all, or when both
                // server and share equal the test's.
                if (Server.Length > 0 && (this.Server != xTest.Server || this.Share != xTest.Share)) {
                    return (false); // other drive
                }
            } else {
                return (false); // doesn't even have a drive
            }

            // Example: this built from "*.TMP" is EndsWith ".TMP" with no drive; a test from
            // "C:\TEMP\A.TMP" has Drive 'C' and Pattern "\TEMP\A.TMP", passes the volume checks
            // and matches by suffix.
            string sFile = xTest.Pattern;
            switch (this.PatternType) {
                case FKPATTERNTYPE.Contains:
                    return sFile.IndexOf(this.Pattern) >= 0;
                case FKPATTERNTYPE.StartsWith:
                    return sFile.StartsWith(this.Pattern);
                case FKPATTERNTYPE.EndsWith:
                    return sFile.EndsWith(this.Pattern);
                case FKPATTERNTYPE.Exact:
                    return sFile == this.Pattern;
                case FKPATTERNTYPE.Wildcards:
                    // Wildcard matching is handed to FKSync.PathMatchSpec with the full simplified
                    // pattern text.
                    return FKSync.PathMatchSpec(sFile, this.Pattern);
                case FKPATTERNTYPE.ContainsAndEndsWith:
                    // PATTERN2 has to be the end part!
                    return sFile.EndsWith(this.Pattern2) && (sFile.IndexOf(this.Pattern1) >= 0);
                case FKPATTERNTYPE.StartsWithAndContains:
                    // PATTERN2 has to be the contains part!
                    return sFile.StartsWith(this.Pattern1) && (sFile.IndexOf(this.Pattern2) >= 0);
                case FKPATTERNTYPE.StartsWithAndEndsWith:
                    return sFile.StartsWith(this.Pattern1) && sFile.EndsWith(this.Pattern2);
                case FKPATTERNTYPE.Contains2:
                    return (sFile.IndexOf(this.Pattern1) >= 0) && (sFile.IndexOf(this.Pattern2) >= 0);
            }

            return (false);
        }

        /// <summary>
        /// Determine what kind of pattern this is and split it into its parts.
        /// </summary>
        /// <param name="sPattern">The pattern to check</param>
        /// <returns>false, if a network path has no share</returns>
        public bool ParsePattern(string sPattern) {
            // The pattern fields are cleared first, and the input is upper-cased before
            // substitution so later comparisons work on upper-case text.
            Pattern = "";
            Pattern1 = "";
            Pattern2 = "";
            sPattern = sPattern.ToUpper();
            sPattern = FKSync.FKLocalStringSubstitution(sPattern);

            // Only inputs longer than two characters are checked for a volume prefix; shorter ones
            // are classified as they are.
            if (sPattern.Length > 2) {
                if (sPattern[1] == ':' && sPattern[2] == '\\' && char.IsLetter(sPattern[0])) {
                    // local drive, e.g. D:\TEMP
                    Drive = sPattern[0];
                    // "D:\TEMP" leaves Drive 'D' and "\TEMP", keeping the leading backslash as the
                    // root of the path.
                    sPattern = sPattern.Length > 2 ? sPattern.Substring(2) : "";
                } else if (sPattern[0] == '/') {
                    // Linux path: the root stands for the drive, with '\\' separators as in the patterns
                    Drive = '/';
                    // The Linux root has no letter, so '/' itself is stored as the drive and every
                    // '/' becomes '\' to match the Windows-style patterns.
                    sPattern = sPattern.Replace('/', '\\');
                } else if (sPattern.StartsWith(@"\\")) {
                    // network path, e.g. \\SERVER\SHARE\TEMP
                    sPattern = sPattern.TrimStart('\\');
                    // After the leading backslashes are trimmed, the server name runs up to the
                    // next backslash; with none, e.g. "\\SERVER", parsing fails.
                    int separatorPos = sPattern.IndexOf('\\');
                    if (separatorPos < 0) {
                        return (false);
                    }

                    Server = sPattern.Substring(0, separatorPos);
                    sPattern = sPattern.Substring(separatorPos + 1);

                    separatorPos = sPattern.IndexOf('\\');
                    if (separatorPos < 0) {
                        return (false);
                    }

                    // For "\\SRV\SH\TEMP" the server is "SRV" and the share "SH", and the
                    // remainder keeps its separator to give "\TEMP"; "\\SRV\SH" without a trailing
                    // backslash fails.
                    Share = sPattern.Substring(0, separatorPos);
                    sPattern = sPattern.Substring(separatorPos);
                }
            }

            // simplify the wildcards
            if (sPattern.StartsWith(@"\*")) {
                // A leading "\*" loses its backslash, so "C:\*.TMP" becomes "*.TMP" and is
                // classified as EndsWith.
                sPattern = sPattern.Substring(1);
            }

            // Collapses redundant forms so a lone '*' stands for any run of text, e.g. "*.*" and
            // "*\*" each become "*".
            sPattern = sPattern.Replace(@"*\*", "*");
            sPattern = sPattern.Replace("*.*", "*");
            sPattern = sPattern.Replace("**", "*");

            // Any '?' forces the general Wildcards type, since the simpler types can only express
            // '*'.
            if (sPattern.Contains("?")) {
                return AssignPattern(FKPATTERNTYPE.Wildcards, sPattern, sPattern, "");
            }

            if (!sPattern.Contains("*")) {
                return AssignPattern(FKPATTERNTYPE.Exact, sPattern, sPattern, "");
            }

            // A pattern with stars on both ends is a contains test: "*A*" gives Contains "A" and
            // "*A*B*" gives Contains2 with parts "A" and "B".
            if (sPattern.StartsWith("*")) {
                string core = sPattern.Trim('*');
                if (sPattern.EndsWith("*")) {
                    return ClassifyPattern(sPattern, core, FKPATTERNTYPE.Contains, FKPATTERNTYPE.Contains2);
                }

                // "*\TEMP\*.TMP" has core "\TEMP\*.TMP" with one inner star, so it becomes
                // ContainsAndEndsWith with Pattern1 "\TEMP\" and Pattern2 ".TMP".
                return ClassifyPattern(sPattern, core, FKPATTERNTYPE.EndsWith, FKPATTERNTYPE.ContainsAndEndsWith);
            }

            // Example: "\TEMP\*" trims to "\TEMP\" and becomes StartsWith.
            if (sPattern.EndsWith("*")) {
                return ClassifyPattern(sPattern, sPattern.Trim('*'), FKPATTERNTYPE.StartsWith, FKPATTERNTYPE.StartsWithAndContains);
            }

            // the wildcard is somewhere in the middle
            return ClassifyPattern(sPattern, sPattern, FKPATTERNTYPE.StartsWithAndEndsWith, FKPATTERNTYPE.StartsWithAndEndsWith);
        }

        /// <summary>
        /// Assign the pattern type for a pattern stripped of its outer wildcards:
        /// no inner wildcard, exactly one inner wildcard or more than one
        /// </summary>
        private bool ClassifyPattern(string sPattern, string core, FKPATTERNTYPE plainType, FKPATTERNTYPE splitType) {
            // The core is the pattern stripped of its outer stars: none inside gives the plain
            // type, one gives the split type around it, more gives Wildcards.
            int wildcardPos = core.IndexOf('*');
            if (wildcardPos < 0) {
                return AssignPattern(plainType, core, core, "");
            }

            if (core.IndexOf('*', wildcardPos + 1) < 0) {
                // Pattern keeps the full text while the two parts come from either side of the
                // single inner star.
                return AssignPattern(splitType, sPattern, core.Substring(0, wildcardPos), core.Substring(wildcardPos + 1));
            }

            return AssignPattern(FKPATTERNTYPE.Wildcards, sPattern, sPattern, "");
        }

        /// <summary>
        /// Always reports success, so ParsePattern returns false only for an incomplete network
        /// path.
        /// </summary>
        private bool AssignPattern(FKPATTERNTYPE type, string pattern, string pattern1, string pattern2) {
            Pattern = pattern;
            Pattern1 = pattern1;
            Pattern2 = pattern2;
            PatternType = type;
            return (true);
        }

        private void SetFKPattern(string sPattern, FKPATTERNTYPE iType, FKSOURCE xSource) {
            // Older type codes are mapped first so the two-part check below sees the current
            // value.
            PatternType = UpgradePatternType(iType);
            Pattern = sPattern.ToUpper();

            // Empty parts are dropped, so "A||" yields one part and is rejected for a two-part
            // type, while a single-part type whose text holds '|' is rejected as well.
            string[] parts = Pattern.Split(new char[] { Separator }, StringSplitOptions.RemoveEmptyEntries);

            // two patterns must be given for the combined types
            if ((int)PatternType > 64) {
                if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) {
                    throw (new Exception("INTERNAL ERROR -- invalid pattern string for " +
                                         this.PatternType.ToString() + ": " + sPattern));
                }

                Pattern1 = parts[0];
                Pattern2 = parts[1];
            } else {
                if (parts.Length != 1 || parts[0].Length == 0) {
                    throw (new Exception("INTERNAL ERROR -- invalid pattern string for " +
                                         this.PatternType.ToString() + ": " + sPattern));
                }

                Pattern1 = parts[0];
            }

            if (!WildcardsAllowed && PatternType == FKPATTERNTYPE.Wildcards) {
                throw (new Exception("INTERNAL ERROR -- wildcards where not allowed: " + sPattern));
            }

            Source = xSource;
        }

        /// <summary>
        /// Gives "D:" for a drive, "\\SERVER\SHARE" for a network pattern and empty text for a
        /// pattern on any volume.
        /// </summary>
        public string Volume {
            get {
                if (Drive != 0) {
                    return Drive + ":";
                }

                return Server.Length > 0 ? @"\\" + Server + @"\" + Share : "";
            }
        }

        /// <summary>
        /// Builds display text from the resource formats; some types use a shorter format when no
        /// volume is set.
        /// </summary>
        public override string ToString() {
            string NetDir = Volume;

            switch (PatternType) {
                case FKPATTERNTYPE.Contains:
                    return string.Format(Strings.Contains, NetDir, Pattern);
                case FKPATTERNTYPE.StartsWith: {
                    return string.Format(Strings.StartsWith, NetDir, Pattern);
                }
                case FKPATTERNTYPE.Exact:
                    return string.Format(Strings.Exact, NetDir, Pattern);
                case FKPATTERNTYPE.EndsWith:
                    return NetDir.Length == 0
                                   ? string.Format(Strings.EndsWith, Pattern)
                                   : string.Format(Strings.OnAndEndsWith, NetDir, Pattern);
                case FKPATTERNTYPE.Wildcards:
                    return string.Format(Strings.Wildcards, NetDir, Pattern);
                case FKPATTERNTYPE.ContainsAndEndsWith:
                    return NetDir.Length == 0
                                   ? string.Format(Strings.ContainsAndEndsWith, Pattern1, Pattern2)
                                   : string.Format(Strings.OnAndContainsAndEndsWith, NetDir, Pattern1, Pattern2);
                case FKPATTERNTYPE.StartsWithAndContains:
                    return string.Format(Strings.StartsWithAndContains, NetDir, Pattern1, Pattern2);
                case FKPATTERNTYPE.StartsWithAndEndsWith:
                    return string.Format(Strings.StartsWithAndEndsWith, NetDir, Pattern1, Pattern2);
                case FKPATTERNTYPE.Contains2:
                    if (NetDir.Length == 0) {
                        return string.Format(Strings.ContainsAndAlsoContains, Pattern1, Pattern2);
                    }

                    return string.Format(Strings.OnAndContainsAndAlsoContains, NetDir, Pattern1, Pattern2);
            }

            // Any type without a case, such as an older code that was never upgraded, falls back
            // to a generic text showing its number.
            return string.Format(Strings.Type, (int)PatternType, "???");
        }

        public static FKPATTERNTYPE UpgradePatternType(FKPATTERNTYPE iType) {
            // Values of 8 or less are treated as older codes and mapped to their current names;
            // larger values are returned unchanged.
            if ((int)iType > 8) {
                return iType;
            }

            switch (iType) {
                case FKPATTERNTYPE.CONTAINS:
                    return FKPATTERNTYPE.Contains;
                case FKPATTERNTYPE.CONTAINS_ENDS:
                    return FKPATTERNTYPE.ContainsAndEndsWith;
                case FKPATTERNTYPE.CONTAINS2:
                    return FKPATTERNTYPE.Contains2;
                case FKPATTERNTYPE.ENDS_WITH:
                    return FKPATTERNTYPE.EndsWith;
                case FKPATTERNTYPE.STARTS_CONTAINS:
                    return FKPATTERNTYPE.StartsWithAndContains;
                case FKPATTERNTYPE.STARTS_WITH:
                    return FKPATTERNTYPE.StartsWith;
                case FKPATTERNTYPE.WILDCARDS:
                    return FKPATTERNTYPE.Wildcards;
            }

            // An older code with no mapping throws instead of passing through.
            throw (new ArgumentException("Bad FKPATTERNTYPE: " + (int)iType));
        }

        /// <summary>
        /// All fields are chars, enums, bools and strings, so the shallow copy shares nothing that
        /// either copy could change in the other.
        /// </summary>
        public object Clone() {
            return (this.MemberwiseClone());
        }
    }
}
