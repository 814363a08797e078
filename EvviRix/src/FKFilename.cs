using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EvviRix {
    // Class to represent file in Data Vault
    //
    // Version name format:
    //  YYYY-MM-DD_HH.MM.SS.FFF.BASENAME[_KeyHash].SSizeInBytes.ext
    //  where ext is "_d" or "_e" for delta files, extension for originals
    // OFP name formats:
    //  _M###_IIII_C.SSize.ext for bundled baselines, additional vault fields
    //  _P###_IIII_C.SSize.ext for bundles patches, additional vault fields
    //  _M.SSize[EncKey].ext for bundled baseline marker .SSize indicates packed file
    //  _P.SSize[EncKey].ext for bundled patch marker .SSize indicates packed file
    //  _B###_IIII_C.SSize.ext for baselines, one chunk (potentially) from multi-part set
    //  _C###_IIII_C.SSize.ext for patches, one chunk (potentially) from multi-part set
    // Other format:
    //  YYYY-MM-DD_HH.MM.SS.FFF.BASENAME.ext or YYYY-MM-DD_HH.MM.SS.FFF.BASENAME.SSizeInBytes.ext if compressed
    //  YYYY-MM-DD_HH.MM.SS.FFF.BASENAME_d.ext for delta
    // 

    //=============================================================================================
    //=============================================================================================
    public class FKFilename {
        // Filename string
        private string m_Filename = "";
        private string m_FullPath = "";
        private string m_UncompressedName = "";

        // Convenient info split out from the filename, not separate for speed purposes
        public string Extension = "";
        public string KeyHash = "";
        public string MD5String = "";
        public string ParentDir = "";
        public long UncompressedSize = -1;

        public long ExpandedSize;
        public bool IsDelta;
        public bool IsDeleted;
        public bool IsEFS;
        public bool IsOFPBaseline;
        public bool IsOFPBaselineMarker;
        public bool IsOFPPatchMarker;
        public bool IsPatchFile;
        public bool IsChunked;
        public FKTarget Target;
        public int ChunkNumber;
        public int Chunks;
        public bool IsVersionName;
        public string Name;
        public string OriginalFilename;
        public int Ret;
        public DateTime TimestampLocal;
        public DateTime TimestampUtc;

        public FKFilename(string sFilename) {
            // A null name leaves every field at its default, so the object reads as a plain,
            // uncompressed, non-version file.
            if(sFilename == null) {
                return;
            }
            // Handle names with inconvenient prefixes: O|<filename> and C|<filename>
            sFilename = sFilename.Replace("O|", "").Replace("C|", "");
            // A name made only of the O| and C| prefixes ends up empty and is handled the same way
            // as null.
            if(sFilename.Length == 0) {
                return;
            }

            m_Filename = sFilename;
            try {
                // GetFullPath throws on names with illegal characters, so the raw name is kept as
                // the full path instead.
                m_FullPath = Path.GetFullPath(sFilename);
            } catch { //so test harness works
                m_FullPath = sFilename;
            }

            // Extract interesting fields
            Name = Path.GetFileName(m_Filename);

            // Set ParentDir field (it could be empty?)
            ParentDir = m_Filename.Substring(0, m_Filename.Length - Name.Length);

            // Split into elements to examine basic filename construction
            string[] aParts = Name.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty entries are dropped, so "a..b" gives two parts, and a name with a leading dot
            // loses its first empty segment.
            int iParts = aParts.Length;
            if(iParts < 2) {
                return; // Not a recognized file, but we'll treat it as data since we are flexible about what is a version
            }

            // Assume up-to-4-character extension without dot, everything else is considered data
            Extension = aParts[iParts - 1].ToLower();


            // See if name matches a version name format, then decode timestamp if so
            if(iParts > 4 && aParts[0].Length == 13 && aParts[1].Length == 2 && aParts[2].Length == 2) {
                // Has beginning of a version name format
                try {
                    string sTimestamp = Name.Substring(0, TIMESTAMP_LENGTH);
                    TimestampUtc = DateTime.ParseExact(sTimestamp, TIMESTAMP_FORMAT, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                    TimestampLocal = TimestampUtc.ToLocalTime();
                    IsVersionName = true;
                } catch {
                    // ignore parse errors on possible timestamp name
                }
            }

            // Normalize file naming, chunking is a form of compression
            if(IsVersionName) {
                // Extract the original filename from the vault parent directory
                OriginalFilename = Path.GetFileName(ParentDirTrimmed());

                // Extract the hashcode for the decryption
                string sNoTimestamp = Path.GetFileNameWithoutExtension(Name);
                // "_K" plus an 8-character hash is 10 characters, so the hash is only looked for
                // at that fixed offset from the end.
                int iKeyHash = sNoTimestamp.Length - 10;
                if(iKeyHash > 0 && sNoTimestamp.Substring(iKeyHash, 2) == "_K") {
                    KeyHash = sNoTimestamp.Substring(iKeyHash + 2);
                    sNoTimestamp = sNoTimestamp.Substring(0, iKeyHash) + Path.GetExtension(Name);
                    // aParts is split again without the key hash, but iParts still holds the count
                    // from before, so the switch below uses the original element count.
                    aParts = sNoTimestamp.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                }

                // Extract UncompressedSize, BaseName 
                switch(iParts) {
                    // Five parts means timestamp (three parts), base name and extension, with no
                    // size field.
                    case 5: {
                            // No UncompressedSize, could be _d, _e, normal with delta or _deleted suffix
                            IsDeleted = aParts[3].EndsWith(DeletedSuffix);
                            IsEFS = aParts[3].EndsWith(EFSSuffix);
                            b_EncryptedNameNeedsConversion = aParts[3].EndsWith("_x") || aParts[3].EndsWith("_e");
                            if(aParts[3].EndsWith("_o")) {// Be lazy and test for 1.4 style version, _M or _P, in real filename, without _K<hash>
                                b_EncryptedNameNeedsConversion = true;
                                IsOFPBaseline = true;
                            }
                            IsDelta = aParts[3].EndsWith("_d") || aParts[3].EndsWith("_e");

                            // Check to see if embedded parts of OFP data, could be _C, _M, _P or _B, as well as _d
                            string[] aBaseParts = aParts[3].Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                            // An OFP chunk base splits on '_' into five pieces: the prefix, the
                            // chunk number, the chunk count, a type letter followed by a
                            // 32-character MD5, and S<size>.
                            if(aBaseParts.Length == 5 && aBaseParts[3].Length == 33 && aBaseParts[4].StartsWith("S")) {
                                switch(aBaseParts[3][0]) {
                                    case 'M':
                                        b_EncryptedNameNeedsConversion = true;
                                        IsOFPBaseline = true;
                                        break;
                                    case 'P':
                                        b_EncryptedNameNeedsConversion = true;
                                        IsPatchFile = true;
                                        break;
                                    case 'B':
                                        IsOFPBaseline = true;
                                        break;
                                    case 'C':
                                        IsPatchFile = true;
                                        break;
                                    default:
                                        // Any other type letter makes the whole constructor throw,
                                        // so the caller never receives a half-parsed object.
                                        throw new Exception("Unknown chunk type: " + Name);
                                }
                                IsChunked = true;
                                ChunkNumber = Int32.Parse(aBaseParts[1]);
                                Chunks = Int32.Parse(aBaseParts[2]);
                                MD5String = aBaseParts[3].Substring(1).ToUpper();
                                UncompressedSize = ExtractSize(aBaseParts[4]);
                                // Found a zero-length chunk marker
                                if(ChunkNumber == 0 && Chunks == 0 && MD5String == "00000000000000000000000000000000") {
                                    IsOFPBaselineMarker = IsOFPBaseline;
                                    IsOFPPatchMarker = IsPatchFile;
                                }
                            }
                        }
                        break;
                    case 6:
                        // UncompressedSize
                        UncompressedSize = ExtractSize((string)aParts[4]);
                        // ExtractSize returns a negative value for a malformed size field, so
                        // this check rejects it.
                        if(UncompressedSize < 0) {
                            break; // Dubious filename format for fig file
                        }
                        // A name with a size field must not be a plain "_d" delta; a delta with a
                        // size uses the ten-part form.
                        if(aParts[3].EndsWith("_d")) {
                            throw new ArgumentException("Invalid filename (should not be delta): " + sFilename);
                        }
                        b_EncryptedNameNeedsConversion = aParts[3].EndsWith("_x") || aParts[3].EndsWith("_e");
                        if(aParts[3].EndsWith("_o")) { // Be lazy and test for 1.4 style version, _M or _P, in real filename, without _K<hash>
                            b_EncryptedNameNeedsConversion = true;
                            IsOFPBaseline = true;
                        }

                        // Build the uncompressed name
                        m_UncompressedName = aParts[0] + "." + aParts[1] + "." + aParts[2] + "."
                            + aParts[3] + "." + aParts[5];
                        break;
                    // Ten parts means the delta's own name, then ".B" with the five-part base
                    // name, then the size and extension. For example,
                    // "T1.T2.T3.X_d.BU1.U2.U3.Y.S100.ext" gives the base "U1.U2.U3.Y.ext".
                    case 10:
                        IsDelta = aParts[3].EndsWith("_d") || aParts[3].EndsWith("_e");
                        b_EncryptedNameNeedsConversion = aParts[3].EndsWith("_x") || aParts[3].EndsWith("_e");

                        UncompressedSize = ExtractSize((string)aParts[8]);
                        // Build the uncompressed name
                        m_UncompressedName = aParts[0] + "." + aParts[1] + "." + aParts[2] + "."
                            + aParts[3] + "." + aParts[9];
                        // Also the base name
                        m_BaseName = aParts[4].Substring(1) + "." + aParts[5] + "." + aParts[6] + "." + aParts[7] + "." + aParts[9];
                        break;
                    default:
                        // Only 5, 6 or 10 dot-separated elements are accepted for a version name,
                        // and any other count throws.
                        throw new ArgumentException("Invalid filename (expected 5,6,10 elements, got " + iParts + "): " + sFilename);
                }
            } // end of IsVersionName processing


            // Check a non-archive name for characteristic suffixes
            else { // !IsVersionName
                IsDelta = aParts[0].EndsWith("_d");
                IsDeleted = aParts[0].EndsWith(DeletedSuffix);
                IsEFS = aParts[0].EndsWith(EFSSuffix);
                OriginalFilename = Name;
                switch(iParts) {
                    case 3: // Might be compressed
                        // "name.S123.ext" is the compressed form of "name.ext".
                        if(aParts[1].Length > 0 && aParts[1][0] == 'S') {
                            UncompressedSize = ExtractSize((string)aParts[1]);
                            if(UncompressedSize >= 0) {
                                m_UncompressedName = aParts[0] + "." + aParts[2];
                                OriginalFilename = m_UncompressedName;
                            }
                        }
                        break;
                    case 4: // Might be delta
                        // "name.Bbase.Ssize.ext" names a compressed delta with its base; a name
                        // that does not end in "_d" is skipped here.
                        if(aParts[1].Length > 0 && aParts[2].Length > 0 && aParts[1][0] == 'B' && aParts[2][0] == 'S' && IsDelta) {
                            UncompressedSize = ExtractSize((string)aParts[2]);
                            if(UncompressedSize >= 0) {
                                m_UncompressedName = aParts[0] + "." + aParts[3];
                                OriginalFilename = m_UncompressedName;
                                m_BaseName = aParts[1].Substring(1) + "." + aParts[3];
                            }
                        }
                        break;
                }
            } // finished with !IsVersionName

        } // end of constructor

        /// <summary>
        /// Create a FKFilename with FKTarget
        /// </summary>
        /// <param name="sFilename"></param>
        /// <param name="xTarget"></param>
        public FKFilename(string sFilename, FKTarget xTarget) : this(sFilename) {
            Target = xTarget;
        }

        #region constants
        public const int TIMESTAMP_LENGTH = 23;
        public const string TIMESTAMP_FORMAT = @"yyyy\-MM\-dd\_HH\.mm\.ss\.fff"; // mm is minutes, MM is months
        public const string DeletedSuffix = "_DELETED";
        public const string EFSSuffix = "_EFS";
        #endregion


        /// <summary>
        /// Shortens a path for display so that it fits within cchMax characters.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        public static extern int PathCompactPathEx([Out] StringBuilder pszOut, string szPath, int cchMax, int dwFlags);

        private string m_BaseName;
        private string m_TimestampUtc;
        private string m_TimestampLocal;

        private bool b_EncryptedNameNeedsConversion;
        #region public_properties
        public bool EncryptedNameNeedsConversion {
            get {
                return b_EncryptedNameNeedsConversion;
            }
        }

        public string FullPath {
            get {
                return m_FullPath;
            }
        }

        // BaseName either decrypts the encrypted file or calls FKTarget.rs_fkdeltainfo
        public string BaseName() {
            // The base name has a meaning only for deltas.
            if(!IsDelta) {
                throw new ArgumentException("Not a delta filename, basename invalid: " + m_Filename);
            }
            if(m_BaseName == null) {
                // 16384 characters is the buffer given to the native routine for the base path,
                // and its capacity is passed as the limit.
                StringBuilder sb = new StringBuilder(16384);
                if(IsEncrypted) {
                    // The file can be decrypted only with the target whose key hash matches the
                    // one in the name.
                    if(KeyHash != DataVaultKeyHash) {
                        throw new ArgumentException("The encryption key is invalid for " + m_Filename);
                    }
                    string tmp1 = Path.GetTempFileName();
                    Ret = FKTargets.rs_decryptfile(m_Filename, tmp1, SecretName);
                    if(Ret == 0) {
                        Ret = FKTargets.rs_fkdeltainfo(tmp1, ref ExpandedSize, sb, sb.Capacity);
                    }
                    // The temporary decrypted copy is deleted even when rs_fkdeltainfo fails.
                    File.Delete(tmp1);
                } else {
                    Ret = FKTargets.rs_fkdeltainfo(m_Filename, ref ExpandedSize, sb, sb.Capacity);
                }
                if(Ret != 0) {
                    throw new System.ArgumentException("Failed to get deltainfo for " + m_Filename + ", return code " + Ret);
                }
                m_BaseName = Path.GetFileName(sb.ToString());
            }
            return m_BaseName;
        }

        // Chunks are connected by their basename of the linked data and their chunk position,
        // thus to compute a chunk name without a linked where the extract size is known:
        // BaseName part is always (*_d) or _B (baselines), _C (patches), _M or _P (ofp), the ".ext"
        // extension is always added at the end (of), so only <toppart>.VER.Sxxx part is really needed.
        // The toppart includes the file key hash (which may be empty), which defines which user
        // can work with the files in question.
        //
        public string BuildCompressedBaseName(long iSize) {
            string sKeyHash = DataVaultKeyHash;
            string sBaseName = "";
            if(IsDelta) {
                // For a delta, only the timestamp prefix is kept, so the result reads
                // "<timestamp>.S<size>" followed by the key and extension.
                sBaseName = UncompressedName.Substring(0, TIMESTAMP_LENGTH) + ".S" + iSize;
            } else {
                sBaseName = Path.GetFileNameWithoutExtension(UncompressedName) + ".S" + iSize;
            }
            if(sKeyHash.Length > 0) {
                // The key suffix goes after the size field, so "x.S10" becomes
                // "x.S10_K<hash>.ext".
                sBaseName = sBaseName + "_K" + sKeyHash + Path.GetExtension(m_Filename);
            } else {
                sBaseName += Path.GetExtension(m_Filename);
            }
            return sBaseName;
        }

        // Build a proper encrypted and/or compressed name to match this filename for a particular size
        public string BuildCompressedName(long iSize) {
            string sKeyHash = DataVaultKeyHash; // (non-default encryption)
            // Revised in 2.77 for allow _M,_B,_P,_C encrypted filenames
            if(IsDelta) {
                if(sKeyHash.Length > 0) {
                    // BaseName() is called here and throws unless the file is a delta whose base
                    // can be resolved.
                    return Path.GetFileNameWithoutExtension(UncompressedName) + ".B" +
                        Path.GetFileNameWithoutExtension(BaseName()) + ".S" + iSize + "_K" + sKeyHash +
                        Path.GetExtension(m_Filename);
                } else {
                    return Path.GetFileNameWithoutExtension(UncompressedName) + ".B" +
                        Path.GetFileNameWithoutExtension(BaseName()) + ".S" + iSize +
                        Path.GetExtension(m_Filename);
                }
            } else { // A plain old file, _M,_P,_B,_C or ??? doesn't matter
                if(sKeyHash.Length > 0) {
                    return Path.GetFileNameWithoutExtension(UncompressedName)
                        + ".S" + iSize + "_K" + sKeyHash + Path.GetExtension(m_Filename);
                } else {
                    return Path.GetFileNameWithoutExtension(UncompressedName)
                        + ".S" + iSize + Path.GetExtension(m_Filename);
                }
            }
        }

        public void ConvertEncryptedName() {
            // This may only be called when the constructor marked the name as needing conversion.
            if(!b_EncryptedNameNeedsConversion) {
                throw new ApplicationException("Invalid call for b_EncryptedNameNeedsConversion");
            }
            string sName = Path.GetFileNameWithoutExtension(Name);
            string sKeyHash = DataVaultKeyHash;
            if(sKeyHash.Length > 0) {
                // Any existing key is removed first so that it is not appended twice.
                sName = sName.Replace("_K" + sKeyHash, "");
            }
            if(IsOFPBaseline) {
                // Bundled _M and _P names become _B and _C chunk names; markers never get a key
                // suffix.
                sName = sName.Replace("_M", "_B");
                if(!IsOFPBaselineMarker && sKeyHash.Length > 0) {
                    KeyHash = sKeyHash; // Install hash in filename
                    sName = sName + "_K" + KeyHash;
                }
            } else if(IsPatchFile) {
                sName = sName.Replace("_P", "_C");
                if(!IsOFPPatchMarker && sKeyHash.Length > 0) {
                    KeyHash = sKeyHash; // Install hash in filename
                    sName = sName + "_K" + KeyHash;
                }
            } else if(sName.Contains("_x")) {
                sName = sName.Replace("_x", "");
                KeyHash = sKeyHash; // Install hash in filename
                sName = sName + "_K" + KeyHash;
            } else if(sName.Contains("_e")) {   // Default key encrypted delta
                // "_e" stands for a delta encrypted with the default key; it becomes a keyed "_d"
                // delta.
                sName = sName.Replace("_e", "_d");
                KeyHash = sKeyHash; // Install hash in filename
                sName = sName + "_K" + KeyHash;
            } else {
                throw new ApplicationException("Did not recognize encrypted filename to convert: " + sName);
            }
            // Only the stored name is changed here; the file on disk is never renamed.
            m_Filename = ParentDir + sName + Path.GetExtension(m_Filename);
            try {
                m_FullPath = Path.GetFullPath(m_Filename);
            } catch { //so test harness works
                m_FullPath = m_Filename;
            }
            Name = Path.GetFileName(m_Filename);
        }

        // Change the name of a delta file so we can find its expanded version
        public string ExpandedName() {
            if(!IsDelta) {
                throw new ArgumentException("Not a delta filename, ExpandedName invalid: " + m_Filename);
            }
            // Every "_d" in the name is removed, including any inside the base name.
            string sName = Path.GetFileNameWithoutExtension(Name).Replace("_d", "");
            return ParentDir + sName + Path.GetExtension(m_Filename);
        }

        public bool IsCompressed {
            get {
                // OFP names count as compressed even when no size was parsed.
                return UncompressedSize >= 0 || IsOFP;
            }
        }

        public bool IsOFP {
            get {
                return IsOFPBaseline || IsPatchFile || IsOFPBaselineMarker || IsOFPPatchMarker;
            }
        }
        public bool IsEncrypted {
            get { return KeyHash.Length > 0; }
        }
        public string DataVaultKeyHash {
            get { return (Target == null) ? "" : Target.EncSecretHash; }
        }
        public string SecretName {
            get { return (Target == null) ? "" : Target.SecretName; }
        }

        // Parent directory part of this file without trailing slash
        public string ParentDirTrimmed() {
            return ParentDir.TrimEnd(new char[] { '\\', '/' });
        }
        // Version timestamp in local time, formatted for display
        public string PrettyTimestampLocal() {
            if(!IsVersionName) {
                throw new ArgumentException("Not a version filename, timestamp invalid: " + m_Filename);
            }
            if(m_TimestampLocal == null) {
                m_TimestampLocal = PrettyTimestamp(TimestampLocal);
            }
            return m_TimestampLocal;
        }

        // Version timestamp as stored in the filename, formatted for display
        public string PrettyTimestampUtc() {
            if(!IsVersionName) {
                throw new ArgumentException("Not a version filename, timestamp invalid: " + m_Filename);
            }
            if(m_TimestampUtc == null) {
                m_TimestampUtc = PrettyTimestamp(TimestampUtc);
            }
            return m_TimestampUtc;
        }

        public string UncompressedName {
            get {
                // An uncompressed name is returned unchanged, but a compressed name whose size was
                // not parsed gives back the empty m_UncompressedName.
                if(!IsCompressed) {
                    return Name;
                }
                return m_UncompressedName;
            }
        }
        #endregion

        private long ExtractSize(string sElement) {
            // Parse fields
            if(sElement.Length < 2) {
                // A field of one character or less is read as size 0, not as an error.
                return 0;
            }

            string sSize = "";
            int iDash = sElement.IndexOf('_');
            // A size such as "S123_K..." stops at the first '_'; a '_' directly after the 'S' is
            // ignored.
            if(iDash > 1) {
                sSize = sElement.Substring(1, iDash - 1);
            } else {
                sSize = sElement.Substring(1);
            }

            if(sElement[0] == 'S' && IsNumeric(sSize)) {
                // Parsing a size also sets UncompressedSize on this object as a side effect.
                UncompressedSize = Int64.Parse(sSize);
                return UncompressedSize;
            }
            return -1;
        }

        public static string DecryptedFilename(string sFilename) {
            FKFilename xFile = new FKFilename(sFilename);
            return DecryptedFilename(xFile);
        }

        public string DecryptedFilename() {
            return DecryptedFilename(this);
        }

        // Convert an encrypted filename back to its unencrypted version.
        // A name that is not an encrypted version name is returned unchanged.
        public static string DecryptedFilename(FKFilename xFile) {
            if(!xFile.IsVersionName || !xFile.IsEncrypted) { // Might be deleted or other suffix
                return xFile.m_Filename;
            }
            string sNoTimestamp = Path.GetFileNameWithoutExtension(xFile.Name);
            // "_K" plus an 8-character hash makes 10 characters.
            int iKeyHash = sNoTimestamp.Length - 10; // "_K<hash>" is expected to be 10 characters
            if(iKeyHash < 0 || sNoTimestamp.Substring(iKeyHash, 2) != "_K") {
                return xFile.m_Filename; // Perhaps DATA_ONLY name modification
            }
            // The result has no directory, unlike the unchanged names returned above.
            string sDecrypted = sNoTimestamp.Substring(0, iKeyHash) + Path.GetExtension(xFile.OriginalFilename);
            return sDecrypted;
        }

        // Default key encrypt a filename
        public string EncryptedFilename() {
            return EncryptedFilename(this, DataVaultKeyHash);
        }

        public static string EncryptedFilename(FKFilename xFile) {
            return EncryptedFilename(xFile, xFile.DataVaultKeyHash);
        }
        public static string EncryptedFilename(FKFilename xFile, string sKeyHash) {
            // Names that are already encrypted, are deleted, or are not version names are left as
            // they are.
            if(!xFile.IsVersionName || xFile.IsEncrypted || xFile.IsDeleted) {
                return xFile.m_Filename;
            }
            if(sKeyHash.Length == 0) {
                return xFile.m_Filename;
            }

            string sNoTimestamp = Path.GetFileNameWithoutExtension(xFile.Name);
            // This changes the key hash on the object passed in, so it reports as encrypted
            // afterwards.
            xFile.KeyHash = sKeyHash;
            return xFile.ParentDir + sNoTimestamp + "_K" + sKeyHash + Path.GetExtension(xFile.OriginalFilename);
        }

        public static string FilenameTimestamp(DateTime dTimestamp) {
            return dTimestamp.ToString(FKFilename.TIMESTAMP_FORMAT);
        }

        public static string FormatSize(long iSize, bool bSuppressZero) {
            // A negative size cast to ulong becomes a huge value and is shown in TB.
            string sText = FormatSize((ulong)iSize);
            if(bSuppressZero) {
                // With suppression on, "2.0 MB" becomes "2 MB".
                return sText.Replace(".0 ", " ");
            }
            return sText;
        }
        public static string FormatSize(long iSize) {
            return FormatSize(iSize, false);
        }
        public static string FormatSize(ulong iSize) {
            float fSize;
            string sScale;
            if(iSize < 1024 * 1024) {
                fSize = ((float)iSize) / 1024.0f;
                sScale = "KB";
            } else {
                if(iSize < 1024 * 1024 * 1024) {
                    fSize = ((float)iSize) / 1048576.0f; // 1024^2
                    sScale = "MB";
                } else {
                    if(iSize < 1099511627776) // 1024^4
                        { // < 1TB
                        fSize = ((float)iSize) / 1073741824.0f; // 1024^3
                        sScale = "GB";
                    } else {
                        fSize = ((float)iSize) / 1099511627776.0f; // 1024^4
                        sScale = "TB";
                    }
                }
            }
            string sSize = fSize.ToString("N1");
            // Format N1 always produces a decimal digit, so "0" never matches; 1 byte shows as
            // "0.0 KB".
            if(sSize == "0" && iSize > 0) {
                sSize = "1";
            }
            return sSize + " " + sScale;
        }

        // Retrieve aVersion into a temporary file, compression aware, but not delta aware
        public string Retrieve() {
            // Only compressed, non-deleted versions can be retrieved; the temporary file belongs
            // to the caller.
            if(!IsVersionName || !IsCompressed || IsDeleted) {
                throw new ArgumentException("Retrieve can only be performed on compressed version files: " + m_Filename);
            }
            string tmp1 = Path.GetTempFileName();
            Retrieve(tmp1);
            return tmp1;
        }

        // Retrieve a version into a destination file
        public unsafe void Retrieve(string sDestfile) {
            if(!IsVersionName || !IsCompressed || IsDeleted) {
                throw new ArgumentException("Retrieve can only be performed on compressed version files: " + m_Filename);
            }
            int iRet = 0;
            if(IsEncrypted) {
                iRet = FKTargets.rs_decrypt_uncompress_file(m_Filename, sDestfile, SecretName);
            } else {
                iRet = FKTargets.rs_decrypt_uncompress_file(m_Filename, sDestfile, null);
            }

            if(iRet != 0) {
                string sStrError = (new String(FKTargets.rs_strerror(iRet)));
                string sErrorMessage = "Failed to uncompress a version\n\n" +
                    m_Filename + "\n\n" + sStrError + "\n\nPlease report this to Technical Support.";
                throw new Exception(sErrorMessage);
            }
        }

        // Retrieve a version, expanded by its base file, if needed, space is needed for all the intermediate files
        // as well as the result or unspecified errors may result !
        // aTempFiles is  array of temporary files created either for the chunk basename or the result
        public unsafe string Retrieve(ref ArrayList aTempFiles) {
            // Simple case
            if(!IsDelta) {
                string sRetrieved = Retrieve();
                aTempFiles.Add(sRetrieved);
                return sRetrieved;
            }
            // Delta case
            if(!IsCompressed || BaseName().Length == 0 || IsDeleted) {
                throw new ArgumentException("Retrieve only valid on compressed delta files: " + m_Filename);
            }

            // Two steps with possible chunking !
            string sDelta = m_Filename;
            int iRet;

            // Decompress the delta
            string tmp1 = Path.GetTempFileName();
            aTempFiles.Add(tmp1);
            if(IsEncrypted) {
                iRet = FKTargets.rs_decrypt_uncompress_file(sDelta, tmp1, SecretName);
            } else {
                iRet = FKTargets.rs_decrypt_uncompress_file(sDelta, tmp1, null);
            }
            if(iRet != 0) {
                string sStrError = (new String(FKTargets.rs_strerror(iRet)));
                string sErrorMessage = "Failed to uncompress a version\n\n" +
                    sDelta + "\n\n" + sStrError + "\n\nPlease report this to Technical Support.";
                throw new Exception(sErrorMessage);
            }

            // Locate the basename
            string sBase = Path.Combine(Path.GetTempPath(), BaseName());
            FileInfo xBase = new FileInfo(sBase);
            bool bBaseExists = xBase.Exists && xBase.Length > 0;

            // Extract the size in case we need it
            if(ExpandedSize <= 0) {
                // The return code of this call is overwritten later, so a failure here does not
                // stop the retrieve.
                iRet = FKTargets.rs_fkdeltainfo(tmp1, ref ExpandedSize, null, 0);
            }

            // Get the basefile
            if(!bBaseExists) {
                // Try to locate the basefile compressed version
                DirectoryInfo xDir = new DirectoryInfo(ParentDir);
                string sBasePattern = Path.GetFileNameWithoutExtension(sBase) + ".S*" + Path.GetExtension(sBase);

                FileInfo[] aBaseList = xDir.GetFiles(sBasePattern);
                if(aBaseList.Length == 0) {
                    // Try searching for chunked reference version
                    sBasePattern = Path.GetFileNameWithoutExtension(sBase) + "_?" + ".S*" + Path.GetExtension(sBase);
                    aBaseList = xDir.GetFiles(sBasePattern);
                }
                // More than one candidate is ambiguous, so the base must match exactly once.
                if(aBaseList.Length > 1) {
                    throw new Exception("Cannot determine base file for " + sDelta + " (" + aBaseList.Length + " candidates): " + sBasePattern);
                }
                if(aBaseList.Length != 1) {
                    throw new Exception("Failed to find base file for " + sDelta + ": " + sBasePattern);
                }

                // Decompress the basefile
                string sCompressedBase = aBaseList[0].FullName;
                FKFilename xBaseName = new FKFilename(sCompressedBase);
                
                aTempFiles.Add(sBase);
                if(xBaseName.IsEncrypted) {
                    iRet = FKTargets.rs_decrypt_uncompress_file(sCompressedBase, sBase, SecretName);
                } else {
                    iRet = FKTargets.rs_decrypt_uncompress_file(sCompressedBase, sBase, null);
                }
                if(iRet != 0) {
                    string sStrError = (new String(FKTargets.rs_strerror(iRet)));
                    string sErrorMessage = "Failed to uncompress a version\n\n" +
                        sCompressedBase + "\n\n" + sStrError + "\n\nPlease report this to Technical Support.";
                    throw new Exception(sErrorMessage);
                }
            }

            string sExpanded = Path.Combine(Path.GetTempPath(), Path.GetFileName(UncompressedName).Replace("_d", ""));
            aTempFiles.Add(sExpanded);
            // The native expand is given only the delta; it locates the base in the temp folder by
            // the name stored inside the delta.
            iRet = FKTargets.rs_fkexpand(tmp1, sExpanded, null, 0);
            if(iRet != 0) {
                string sStrError = (new String(FKTargets.rs_strerror(iRet)));
                string sErrorMessage = "Failed to expand a version\n\n" +
                    sExpanded + "\n\n" + sStrError + "\n\nPlease report this to Technical Support.";
                throw new ApplicationException(sErrorMessage);
            }
            return sExpanded;
        }

        public static uint FKNameHash(string s) {
            if(s == null) {
                // A null string hashes to all ones, which keeps it apart from the empty string's
                // 0.
                return 0xffffffff;
            }
            if(s.Length == 0) {
                return 0;
            }

            uint iSum = 0;
            // Deliberately convert chars to upper case so case doesn't matter
            for(int i = 0; i < s.Length; i++) {
                char c = s[i];
                if(c >= 'a' && c <= 'z') {
                    // Only ASCII lowercase letters are folded, so other characters keep their case
                    // in the hash.
                    c = Char.ToUpper(c);
                }
                // The uint arithmetic wraps around on overflow, since the code is compiled
                // unchecked.
                iSum = (iSum * 131 + Convert.ToUInt32(c));
            }
            return iSum;
        }

        public static bool IsNumeric(string s) {
            // An empty string counts as numeric here, and Int64.Parse would then throw on it.
            foreach(char c in s) {
                if(!Char.IsDigit(c)) {
                    return false;
                }
            }
            return true;
        }

        public static string PrettyTimestamp(DateTime dTimestamp) {
            string sFormat = DateTimeFormatInfo.CurrentInfo.FullDateTimePattern;
            // Show only abbreviated names, full day and month names are longer than desired
            sFormat = sFormat.Replace("dddd", "ddd").Replace("MMMM", "MMM");
            return dTimestamp.ToString(sFormat);
        }
    } // End of FKFilename

    //=============================================================================================
    //=============================================================================================
    public class FKFilenameComparer : IComparer {
        public int Compare(object xin, object yin) {
            // Check prerequisites
            FKFilename x = (FKFilename)xin;
            FKFilename y = (FKFilename)yin;

            // Compare timestamps in ascending order
            if(x.TimestampUtc > y.TimestampUtc) {
                return 1;
            }
            if(x.TimestampUtc < y.TimestampUtc) {
                return -1;
            }

            // Keep equivalent chunks in correct relative position
            if(x.IsChunked && y.IsChunked) {
                if((x.IsOFPBaseline && y.IsOFPBaseline) ||
                   (x.IsPatchFile && y.IsPatchFile)) {
                    if(x.ChunkNumber > y.ChunkNumber) {
                        return 1;
                    }
                    if(x.ChunkNumber < y.ChunkNumber) {
                        return -1;
                    }
                    return 0;
                }
                // Returning 1 here puts baseline chunks after patch chunks that have the same
                // timestamp.
                if(x.IsOFPBaseline) {
                    return 1;
                }
                return -1;
            }
            // Otherwise compare the full paths
            return x.FullPath.CompareTo(y.FullPath);
        }
    } // End of FKFilenameComparer
} // end of class namespace
