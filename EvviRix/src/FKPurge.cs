using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace EvviRix
{
// The following structure caches low-level repository statistics values.
// Each field is stored as a "name: value" line in the repository statistics file.
[Serializable()]
public class RepositoryStats
{
  public string sFilename = "";
  public DateTime dTimestampUtc  = DateTime.MinValue;
  public DateTime dTimestampLocal = DateTime.MinValue;
  public long lVolumeSize = 0;                         // [lv_VolumeSize]
  public long lFreeSpace = 0;                          // [lv_FreeSpace]
  public long lSpaceUsedByVersions = 0;                // [lv_SpaceUsedByVersions]
  public int iBytesPerCluster = 0;                     // [lv_BytesPerCluster]
  public int iNumVersions = 0;                         // [lv_VersionCount]
  public int iNumFiles = 0;                            // [lv_FileCount]
  public long lCFPQuotaUsed = 0;                       // [CFP_QuotaUsed]
  public long lOFPQuotaUsed = 0;                       // [OFP_QuotaUsed]
  public long lQuotaUsed = 0;                          // [OFP_QuotaUsed] + [CFP_QuotaUsed]
  public int  iCFPFiles = 0;                           // [CFP_Files]
  public long lCFPFileSpace = 0;                       // [CFP_FileSpace]
  public int  iCFPFilesWithVersions = 0;               // [CFP_FilesWithVersions]
  public int  iCFPVersions = 0;                        // [CFP_Versions]
  public long lCFPVersionSpace = 0;                    // [CFP_VersionSpace]
  public int  iOFPBaselines = 0;                       // [OFP_Baselines]
  public int  iOFPBaselineChunks = 0;                  // [OFP_BaselineChunks]
  public int  iOFPBaselinesWithPatches = 0;            // [OFP_BaselinesWithPatches]
  public int  iOFPPatches = 0;                         // [OFP_Patches]
  public int  iOFPPatchChunks = 0;                     // [OFP_PatchChunks]
  public long lOFPBaselineSpace = 0;                   // [OFP_BaselineSpace]
  public long lOFPPatchSpace = 0;                      // [OFP_PatchSpace]
  public long lRequiredQuota = 0;

  // Class copy method
  public object Clone()
  {
    return this.MemberwiseClone();
  }

  // Validity test
  public bool IsValid { get { return dTimestampUtc != DateTime.MaxValue; } }

  // The '-' operator returns a - b, but constrains members to nonnegative values.
  protected static RepositoryStats Operate(RepositoryStats a, RepositoryStats b, bool bAdd)
  {
    Type tThisType = typeof(RepositoryStats);
    // Array.BinarySearch needs this list in ordinal sorted order; a name added out of order may
    // not be found and would then be added or subtracted.
    String[] aNonNegativeFields = new String[] {
      "iBytesPerCluster", // Not a quota value, but there's no need to mutate it
      "lFreeSpace",       // Not a quota value; constrain so free space can't be negative
      "lRequiredQuota",   // Not a quota value; constrain so required quota can't be negative
      "lVolumeSize"       // Not a quota value, but there's no need to mutate it (can't be negative anyway)
    };
    MemberInfo[] aMembers = tThisType.GetMembers();
    foreach (MemberInfo ThisMember in aMembers)
    {
      // Ignore non-field members of this class and all members on the non-negative list
      if (ThisMember.MemberType != MemberTypes.Field || Array.BinarySearch<String>(aNonNegativeFields, ThisMember.Name) >= 0) continue;
      switch (ThisMember.Name[0])
      {
      case 'i':
        // Integer field
        {
          int a1 = (int)tThisType.InvokeMember(ThisMember.Name, BindingFlags.GetField, null, a, null);
          int b1 = (int)tThisType.InvokeMember(ThisMember.Name, BindingFlags.GetField, null, b, null);
          // Subtraction is clamped at zero, so 3 versions minus 5 gives 0, never -2; addition is
          // not clamped and can overflow.
          int c1 = bAdd ? a1 + b1 : Math.Max(a1 - b1, 0);
          tThisType.InvokeMember(ThisMember.Name, BindingFlags.SetField, null, a, new Object[] { c1 });
        }
        break;
      case 'l':
        // Long field
        {
          long l1 = (long)tThisType.InvokeMember(ThisMember.Name, BindingFlags.GetField, null, a, null);
          long l2 = (long)tThisType.InvokeMember(ThisMember.Name, BindingFlags.GetField, null, b, null);
          long l3 = bAdd ? l1 + l2 : Math.Max(l1 - l2, 0);
          tThisType.InvokeMember(ThisMember.Name, BindingFlags.SetField, null, a, new Object[] { l3 });
        }
        break;
      default:
        // All other fields are ignored (strings, datetimes)
        break;
      }
    }
    // The left operand is changed in place and returned, so "a - b" also alters a; Clone first
    // where the original must be kept.
    return a;
  }
  public static RepositoryStats operator +(RepositoryStats a, RepositoryStats b)
  {
    if (a == null || b == null) return null;
    return RepositoryStats.Operate(a, b, true);
  }
  public static RepositoryStats operator -(RepositoryStats a, RepositoryStats b)
  {
    if (a == null || b == null) return null;
    return RepositoryStats.Operate(a, b, false);
  }
}

public class FKPurge
{
  // == Public members ===================================================================================================

  public enum enumCleanupMode
  {
    UNDEFINED = 0,      // invalid mode
    INTERACTIVE = 1,    // Interactive operation (no mode flags specified)
    CLIENT = 2,         // Client mode
    ENTERPRISE = 3,     // Enterprise mode
    USERDEFINED = 4,    // User defined mode
    ALL_BLS = 5,        // Combined enterprise and user defined mode
    SERVER = 6          // Server mode
  };

  public const string REPOSITORY_STATS = "RepositoryStats.txt";


  // Uses the Windows api for computing the compressed file size
  public const uint INVALID_FILE_SIZE = 0xFFFFFFFF;
  [DllImport("kernel32.dll", SetLastError = true)]
  public static extern uint GetCompressedFileSize(string lpFileName, IntPtr lpFileSizeHigh);
  /// <summary>
  /// Explicit offsets follow the packed native layout, where the FILETIME members sit on 4-byte
  /// boundaries; nFileIndex overlaps the High/Low pair.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  private struct BY_HANDLE_FILE_INFORMATION
  {
    [FieldOffset(0)]
    public uint dwFileAttributes;
    [FieldOffset(4)]
    public long ftCreationTime;
    [FieldOffset(12)]
    public long ftLastAccessTime;
    [FieldOffset(20)]
    public long ftLastWriteTime;
    [FieldOffset(28)]
    public uint dwVolumeSerialNumber;
    [FieldOffset(32)]
    public uint nFileSizeHigh;
    [FieldOffset(36)]
    public uint nFileSizeLow;
    [FieldOffset(40)]
    public uint nNumberOfLinks;
    [FieldOffset(44)]
    public ulong nFileIndex;
    [FieldOffset(44)]
    public uint nFileIndexHigh;
    [FieldOffset(48)]
    public uint nFileIndexLow;
  }
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetFileInformationByHandle(IntPtr hFile, ref BY_HANDLE_FILE_INFORMATION lpFileInformation);


  // Computes the amount of disk space being used by the versions in a particular directory
  public static void ComputeFileSpace(String sDir, int iBytesPerCluster, ref int iNumVersions, ref int iNumFiles, ref long iSpaceUsedByVersions)
  {
    RepositoryStats r = new RepositoryStats();
    r.iBytesPerCluster = iBytesPerCluster;
    ComputeFileSpace(sDir, r);
    iNumVersions += r.iNumVersions;
    iNumFiles += r.iNumFiles;
    iSpaceUsedByVersions += r.lSpaceUsedByVersions;
  }
  public static void ComputeFileSpace(String sDir, RepositoryStats xStats)
  {
    // A cluster size of zero would divide by zero in the rounding below, so nothing is counted
    // until the caller supplies it.
    if (xStats.iBytesPerCluster == 0) return;
    if (!Directory.Exists(sDir)) return;

    bool bFoundFirst = false;
    try
    {
      // Every file, desktop.ini included, is added to the space total; only the version and file
      // counts skip desktop.ini and non-version names.
      foreach (String sPath in Directory.GetFiles(sDir))
      {
        if (!sPath.EndsWith(@"\desktop.ini"))
        {
          FKFilename xName = new FKFilename(sPath);
          if (xName.IsVersionName)
          {
            xStats.iNumVersions += 1;
            // One directory holds the versions of one file, so the file count goes up at most once
            // per call whatever the number of versions.
            if (!bFoundFirst)
            {
              bFoundFirst = true;
              xStats.iNumFiles += 1;
            }
          }
        }
        // Use API to determine the number of bytes on disk
        long lFileSize = (long)GetCompressedFileSize(sPath, IntPtr.Zero);
        if (lFileSize != INVALID_FILE_SIZE)
        {
          // Round up to the next cluster
          lFileSize = (lFileSize + xStats.iBytesPerCluster - 1) / xStats.iBytesPerCluster * xStats.iBytesPerCluster;
          xStats.lSpaceUsedByVersions += lFileSize;
        }
      }
    }
    catch { } // it seems that in some cases the underlying FindFirstFile fails
  }


  // Converts a filename from disk format to repository format
  public static String DiskPathToFKPath(String sDiskPath)
  {
    // Deal with long filenames
    if (sDiskPath.StartsWith(@"\??\")) sDiskPath = sDiskPath.Substring(4);

    // Linux path: no drive letter, so it goes under "@", its directory hashed as on Windows ("srv\data")
    if (sDiskPath.StartsWith("/"))
    {
      String sLinuxHash = FKFilename.FKNameHash(Path.GetDirectoryName(sDiskPath).Substring(1).Replace('/', '\\')).ToString("X8");
      return Path.Combine(GetFKRepository(), "@", sLinuxHash.Substring(0, 2), sLinuxHash.Substring(2), Path.GetFileName(sDiskPath));
    }

    // Break path up into directory and filename
    String sFilename = Path.GetFileName(sDiskPath);
    String sDirname;
    // An empty file name means the path names a directory; a bare "C:" then gets its backslash
    // back so it stays a root.
    if (sFilename.Length == 0)
    {
      sDirname = sDiskPath.TrimEnd(new Char[] { '\\' });
      if (sDirname.Length == 2 && sDirname.EndsWith(":")) sDirname += @"\";
    }
    else sDirname = sDiskPath.Substring(0, sDiskPath.Length - sFilename.Length - 1);

    // Create repository root prefix
    String sFKPath = GetFKRepository();

    // Deal with file paths with -r flag
    bool bRemote;
    String sRemoteMachine, sDriveLetter, sError;
    // IsRemote reports mapped drives and UNC shares; a false return aborts the conversion with its
    // error text.
    if (!FKIoControl.IsRemote(sDiskPath, out bRemote, out sRemoteMachine, out sDriveLetter, out sError)) throw new ArgumentException(sError);
    if (bRemote)
    {
      // First form: s is \\remote\share\...
      if (sDiskPath.StartsWith(@"\\"))
      {
        // eliminate leading backslash
        sFKPath += sRemoteMachine.Substring(1) + @"\";
        // The machine and share part is dropped from the directory, leaving only the path inside
        // the share to be hashed.
        sDirname = sDirname.Substring(sRemoteMachine.Length + 1);
      }
      // Second form: s is drive:\...
      else
      {
        if (sDiskPath[1] != ':' || sDiskPath[2] != '\\' || sRemoteMachine[1] != '\\')
          throw new ArgumentException("Internal error in DiskPathToFKPath: " + sDiskPath);
        sFKPath += sRemoteMachine.Substring(1) + @"\"; // eliminate leading backslash
        // For a mapped drive the share name from sDriveLetter takes the place of the drive letter
        // and colon.
        sDirname = sDriveLetter.Substring(1) + sDirname.Substring(2); // eliminate drive letter and colon
      }
    }
    // No -r flag, disk path is drive:\\...
    else
    {
      if (sDiskPath[1] != ':' || sDiskPath[2] != '\\')
        throw new ArgumentException("Internal error in DiskPathToFKPath: " + sDiskPath);
      // A local drive becomes a "<letter>@" folder, for example C:\ gives \C@\.
      sFKPath += @"\" + sDiskPath[0] + @"@\";
      if (sDirname.Length < 3) sDirname = "";
      else sDirname = sDirname.Substring(3); // eliminate drive letter and colon and backslash
    }
    String sHashedDir = FKFilename.FKNameHash(sDirname).ToString("X8");
    sFKPath += sHashedDir.Insert(2, @"\") + @"\" + sFilename;

    return sFKPath;
  }


  // Gets the timestamp from the last occurrence of a deleted file marker file (and deletes all other markers)
  public static DateTime FKDeletedFileMarker(String sFKPath)
  {
    DateTime dMarker = DateTime.MinValue;
    String fname = "";
    int start;

    try
    {
      // Get list of any file deleted markers in directory
      String[] asFiles = Directory.GetFiles(sFKPath, "????-??-??_??.??.??.???*");

      // If there are no deleted file markers, return quickly
      if (asFiles.Length == 0) return dMarker;
      // There is at least one deleted file marker

      // Sort and get the timestamp from the last deleted file marker in the list
      Array.Sort(asFiles);
      Array.Reverse(asFiles); // Reverse to put latest date first
      fname = Path.GetFileName(asFiles[0]);
      // Only a newest name that carries _DELETED is kept and gives the timestamp; otherwise every
      // _DELETED marker is removed.
      if (fname.Contains("_DELETED"))
      {
        FKFilename xName = new FKFilename(asFiles[0]);
        dMarker = xName.TimestampLocal;
        start = 1;
      }
      else start = 0;

      // Delete all other markers
      for (int i = start; i < asFiles.Length; i++)
      {
        fname = Path.GetFileName(asFiles[i]);
        if (fname.Contains("_DELETED"))
        {
          try
          {
            File.Delete(asFiles[i]);
          }
          catch { }
        }
      }
    }
    catch
    {
      // Any failure, a missing directory included, is reported as MinValue, the same value as "no
      // marker".
      dMarker = DateTime.MinValue;
    }
    return dMarker;
  }


  // Reads the quota file for a repository directory (returns true if successful, potentially retries
  // while the file is in use)
  public static bool FKGetQuota(String sDir, out RepositoryStats xStats)
  {
    return FKGetQuota(sDir, REPOSITORY_STATS, out xStats);
  }
  public static bool FKGetQuota(String sDir, String sFilename, out RepositoryStats xStats)
  {
    Type tThisType = typeof(RepositoryStats);
    String sLastError = "";
    xStats = new RepositoryStats();
    String sSeparator = sDir.StartsWith("/") ? "/" : @"\"; // Linux: '/' (a '\' the code added too)
    sDir = sDir.StartsWith("/") ? sDir.Replace('\\', '/') : sDir;

    // The path must lie inside a repository directory; it is trimmed back to that directory so the
    // stats file is found at its root.
    if (!sDir.Contains(sSeparator + Branding.DirectoryName))
    {
      FKLogging.FKLog("Invalid path to read repository statistics file: " + sDir, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous);
      return false;
    }
    while (!sDir.EndsWith(sSeparator + Branding.DirectoryName))
    {
      sDir = Path.GetDirectoryName(sDir);
    }
    xStats.sFilename = Path.Combine(sDir, sFilename);

    // File doesn't exist
    try { if (!File.Exists(xStats.sFilename)) return false; }
    catch { return false; }

    // Read and decode file
    MemberInfo[] aMembers = tThisType.GetMembers();
    // Up to three tries 250 ms apart cover a file held open by another writer; a missing file or a
    // bad number ends at once.
    for (int i = 0; i < 3; i++)
    {
      try
      {
        foreach (String sLine in File.ReadAllLines(xStats.sFilename))
        {
          // Only the first colon splits, so values such as times that hold colons stay whole.
          String[] aData = sLine.Split(new Char[] { ':' }, 2);
          if (aData.Length == 2)
          {
            // Find and set the corresponding field
            foreach (MemberInfo xMember in aMembers)
            {
              if (xMember.Name != aData[0]) continue;
              // The file name comes from the path given here, never from the file's contents.
              if (xMember.Name == "sFilename") continue;
              Object xValue;
              switch (xMember.Name[0])
              {
              case 'd':
                xValue = FKSQLite.DateTimeParse(aData[1], false);
                break;
              case 'i':
                xValue = int.Parse(aData[1]);
                break;
              case 'l':
                xValue = long.Parse(aData[1]);
                break;
              case 's':
                xValue = aData[1];
                break;
              default:
                // A field added to RepositoryStats with a prefix other than d/i/l/s makes every
                // read fail here until a case is added.
                throw new ApplicationException("Indeterminate RepositoryStats field name: " + xMember.Name);
              }
              tThisType.InvokeMember(xMember.Name, BindingFlags.SetField, null, xStats, new Object[] { xValue });
              break;
            }
          }
        }
        return true;  // Success!
      }
      catch (FileNotFoundException)
      {
        return false; // The file does not exist
      }
      catch (FormatException e)
      {
        FKLogging.FKLog("Failed to read quota file " + xStats.sFilename + " - " + e.Message, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Cleanup);
        return false; // Failure
      }
      catch (Exception e)
      {
        sLastError = sLastError + e.Message + " @ " + DateTime.Now.ToString("T", DateTimeFormatInfo.InvariantInfo) + "; ";
        Thread.Sleep(250);
      }
    }
    if (sLastError.Length > 0) FKLogging.FKLog("Failed to read repository statistics file " + xStats.sFilename + " - " + sLastError, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Cleanup);
    else FKLogging.FKLog("Failed to read repository statistics file " + xStats.sFilename + " - ??", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Cleanup);
    return false; // Failure
  }
  public static long FKGetQuota(String sDir)
  {
    RepositoryStats xStats;
    // A stats file that cannot be read counts as zero quota used.
    if (FKGetQuota(sDir, out xStats)) return xStats.lQuotaUsed; else return 0;
  }


  // Converts repository pathname into disk pathname
  public static String FKPathToDiskPath(String sFKPath, String sHashedDir)
  {
    // Linux: <repository>/@/XX/XXXXXX/... is "/" + the directory named in desktop.ini (or sHashedDir)
    int iLinux = sFKPath.IndexOf("/" + Branding.DirectoryName + "/@/");
    if (iLinux >= 0)
    {
      String sLinuxDir = sFKPath.Substring(0, iLinux + Branding.DirectoryName.Length + 3);
      String[] aLinuxSubpath = sFKPath.Substring(sLinuxDir.Length).Trim('/').Split('/');
      if (aLinuxSubpath.Length < 2) throw new ArgumentException("Internal error 1 in FKPathToDiskPath: " + sFKPath);
      if (sHashedDir == null || sHashedDir.Length == 0)
        sHashedDir = FKPurge.HashedDirFromDesktop(Path.Combine(sLinuxDir, aLinuxSubpath[0], aLinuxSubpath[1], "desktop.ini"));
      if (sHashedDir.Length == 0) throw new Exception("Failed to read desktop.ini file for " + sFKPath + ": desktop.ini does not exist or is invalid");
      return "/" + (sHashedDir.Replace('\\', '/').Trim('/') + "/" + String.Join("/", aLinuxSubpath, 2, aLinuxSubpath.Length - 2)).Trim('/');
    }

    // Determine repository path and truncate repository
    String sPath = @"\" + Branding.DirectoryName;
    String sRoot = "";       // \\server\share\<repository>\ or C:\<repository>\
    String sSubpath = "";    // \...
    String sServer = "";
    int i = sFKPath.IndexOf(sPath);
    // An index of 0 is rejected as well, since the path must have a root before the repository
    // directory.
    if (i <= 0) throw new ArgumentException("Internal error 1 in FKPathToDiskPath: " + sFKPath);
    int iLimit = i + sPath.Length + 1;
    sFKPath = sFKPath.TrimEnd(new Char[] { '\\' });

    // Deal with repository at root of a disk
    if (sFKPath.EndsWith(sPath))
    {
      // Return the root
      if (i == 2 && sFKPath[1] == ':') return sFKPath.Substring(0, 3);
      // Strip off the root
      return sFKPath.Replace(sPath, "");
    }

    // Compute the root directory and path
    if (sFKPath.StartsWith(@"\\"))
    {
      if (sFKPath[iLimit - 1] != @"\"[0]) throw new ArgumentException("Internal error 2 in FKPathToDiskPath: " + sFKPath);
      sServer = sFKPath.Substring(0, i);             // \\server\share
      sRoot = sFKPath.Substring(0, iLimit);          // \\server\share\<repository>\   (iLimit points past the \ at the end)
      sSubpath = sFKPath.Substring(iLimit);          // [00][\][000000][\]xxxxxxxx.xxx[\...]
    }
    else
    {
      if (sFKPath.Length <= iLimit)
        throw new ArgumentException("Internal error 29 in FKPathToDiskPath: " + sFKPath);
      sRoot = sFKPath.Substring(0, iLimit);          // C:\<repository>\
      sSubpath = sFKPath.Substring(iLimit);          // [C@][\][00][\][000000\]xxxxxxxx.xxx[\...]
    }

    // Deal with invalid directory on disk root
    if (sSubpath.Substring(1) == @"@" ||
      (sSubpath.Length > 11 && sSubpath.Substring(1, 11) == @"@\00\000000"))
    {
      if (sSubpath.Length == 2 || sSubpath.Length == 12) return sSubpath[0] + @":\";  // No trailing path
      return sSubpath[0] + ":" + sSubpath.Substring(12);  // skip leading @\00\000000
    }

    // Split and test the subpath
    String[] aRepSubpath = sSubpath.Split(new Char[] { '\\' });
    if (aRepSubpath.Length < 3) throw new ArgumentException("Internal error 3 in FKPathToDiskPath: " + sFKPath);

    // Find the directory name (it is necessary to read the desktop.ini file if sHashedDir not specified)
    String sDiskPath = "";
    // Hashing cannot be reversed, so the real directory name is read from the desktop.ini kept in
    // the hashed folder.
    if (sHashedDir == null || sHashedDir.Length == 0)
    {
      String sIniFile = sRoot + String.Join(@"\", aRepSubpath, 0, 3) + @"\desktop.ini";
      try { sHashedDir = FKPurge.HashedDirFromDesktop(sIniFile); if (sHashedDir.Length == 0) throw new Exception("desktop.ini does not exist or is invalid"); }
      catch (Exception e) { throw new Exception("Failed to read desktop.ini file for " + sFKPath + ": " + e.Message); }
    }

    // Recreate the disk pathname
    if (aRepSubpath[0].Length == 2 && aRepSubpath[0][1] == '@')
    {
      if (sServer.Length > 0) sDiskPath = sServer + @"\" + sHashedDir;
      else sDiskPath = aRepSubpath[0][0] + @":\" + sHashedDir;
    }
    else
    {
      if (sServer.Length > 0) sDiskPath = sServer + @"\" + aRepSubpath[0] + @"\" + sHashedDir;
      else sDiskPath = @"\\" + aRepSubpath[0] + @"\" + sHashedDir;
    }
    if (aRepSubpath.Length > 3) sDiskPath = sDiskPath + @"\" + String.Join(@"\", aRepSubpath, 3, aRepSubpath.Length - 3);

    // Return disk path
    return sDiskPath;
  }


  // Writes the repository stats file for a repository directory (returns true if successful, potentially retries
  // while the file is in use)
  public static bool FKSetQuota(String sDir, RepositoryStats xStats, FKTarget xTarget)
  {
    Type tThisType = typeof(RepositoryStats);
    Exception xLastException = null;
    // A file name already set, for example by FKGetQuota, is reused so the stats are written back
    // to the file they came from.
    if (xStats.sFilename.Length == 0 && sDir.Length > 0)
    {
      String sSeparator = sDir.StartsWith("/") ? "/" : @"\"; // Linux: '/' (a '\' the code added too)
      sDir = sDir.StartsWith("/") ? sDir.Replace('\\', '/') : sDir;
      if (!sDir.Contains(sSeparator + Branding.DirectoryName))
      {
        FKLogging.FKLog("Invalid path to write quota file: " + sDir, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous);
        return false;
      }
      while (!sDir.EndsWith(sSeparator + Branding.DirectoryName))
      {
        sDir = Path.GetDirectoryName(sDir);
      }
      xStats.sFilename = Path.Combine(sDir, REPOSITORY_STATS);
    }
    // The timestamps are set before the fields are listed, so the file always carries the time of
    // this write.
    xStats.dTimestampUtc = DateTime.UtcNow;       // Gives the time the cleanup completed (for debugging)
    xStats.dTimestampLocal = xStats.dTimestampUtc.ToLocalTime();
    MemberInfo[] aMembers = tThisType.GetMembers();
    List<String> xFileMembers = new List<String>();
    foreach (MemberInfo xMember in aMembers)
    {
      if (xMember.MemberType != MemberTypes.Field) continue;
      Object xValue = tThisType.InvokeMember(xMember.Name, BindingFlags.GetField, null, xStats, null);
      // Dates use the same text form that FKGetQuota parses back with FKSQLite.DateTimeParse.
      if (xMember.Name[0] == 'd')
        xFileMembers.Add(xMember.Name + ": " + FKSQLite.DateTimeString((DateTime)xValue));
      else
        xFileMembers.Add(xMember.Name + ": " + xValue.ToString());
    }
    String[] aFileMembers = new String[xFileMembers.Count];
    xFileMembers.CopyTo(aFileMembers);
    // Retried like the read: three tries 250 ms apart; the shadow copy may fail without making the
    // write fail.
    for (int i = 0; i < 3; i++)
    {
      try
      {
        // Create the file
        File.WriteAllLines(xStats.sFilename, aFileMembers);

        // Write an FK copy of the stats file for Enterprise
        if (xTarget != null)
        {
          try
          {
            String sShadowFile = FKTargets.FilenameForDataVault(xStats.sFilename, xTarget.Name);
            String sShadowPath = Path.Combine(FKPurge.GetFKRepository(), sShadowFile);
            File.WriteAllLines(sShadowPath, aFileMembers);
          }
          catch { }

          // Set security
          if (xTarget.IsOptionClear(FKTargets.TARGET_OPTIONS.IGNORE_SECURITY_FAILURES))
          {
            FileInfo fileInfo = new FileInfo(xStats.sFilename);
            FKSync.FKSetSecurity(fileInfo);
          }
        }
        return true; // Success!
      }
      catch (Exception e)
      {
        xLastException = e;
        Thread.Sleep(250);
      }
    }
    if (xLastException != null)
      FKLogging.FKLog("Failed to create quota file " + xStats.sFilename + " - " + xLastException.Message, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Cleanup);
    else
      FKLogging.FKLog("Failed to create quota file " + xStats.sFilename + " - ??", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Cleanup);
    return false;
  }


  // Returns full pathname of the backupfk repository
  private static String m_GetFKRepository = "";
  public static String GetFKRepository()
  {
    return GetFKRepository(false);
  }
  public static String GetFKRepository(bool bForceLookup)
  {
    if (bForceLookup) m_GetFKRepository = "";
    // The path is cached for the life of the process; pass true to pick up a changed registry
    // setting.
    if (m_GetFKRepository.Length > 0) return m_GetFKRepository;

    RegistryKey reg = null;
    String sPath = "";
    try
    {
      // Get root directory of backupfk repository
      reg = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY);
      String sRepoDisk = (String)reg.GetValue(@"RepositoryDisk", "");
      String sRepoDir = (String)reg.GetValue(@"RepositoryDirectory", "");
      if (sRepoDisk.Length == 2 && sRepoDisk[1] == ':')
      {
        // A directory that does not start with a backslash is ignored and the system drive root is
        // used instead.
        if (sRepoDir.Length == 0 || sRepoDir[0] == '\\') // Check for sloppy/deleted registry
        {
          sPath = sRepoDisk + sRepoDir;
          if (sPath.Length == 2) sPath += '\\';
        }
      }
      // Linux: no disk, the directory is an absolute path
      else if (sRepoDisk.Length == 0 && sRepoDir.StartsWith("/")) sPath = sRepoDir;
    }
    catch { }
    finally { if (reg != null) reg.Close(); }
    if (sPath.Length == 0)
      sPath = Environment.SystemDirectory.Length > 0 ? Path.GetPathRoot(Environment.SystemDirectory) : "/";  // Default for bare installs (Linux: the root)

    // Append backupfk repository data to repository root directory path
    sPath = Path.Combine(sPath, Branding.DirectoryName);
    m_GetFKRepository = sPath;
    return sPath;
  }


  // Parses repository desktop.ini file to extract HashedDir field
  public static String HashedDirFromDesktop(String sDesktop)
  {
    String sHashedDir = "";
    if (!File.Exists(sDesktop)) return sHashedDir;
    StreamReader sr = null;
    try
    {
      // The file is read as UTF-16, and only its first line is checked for a HashedDir=<value>
      // entry.
      sr = new StreamReader(sDesktop, new UnicodeEncoding());
      String sContent = sr.ReadLine().Trim();
      String[] aContent = sContent.Split(new Char[] { '=' }, 2);
      sr.Close();
      sr = null;
      if (aContent.Length == 2 && aContent[0].Trim().ToLower() == "hasheddir")
      {
        sHashedDir = aContent[1].Trim();
        // An empty value stands for the drive root and is returned as a single backslash, so an
        // empty result still means "not found".
        if (sHashedDir.Length == 0) sHashedDir = @"\";
      }
    }
    catch { }
    finally
    {
      if (sr != null) sr.Close();
    }
    return sHashedDir;
  }


  // Parses command line arguments/flags for mode flags (removes flags from argument list given)
  public static enumCleanupMode ParseCleanupMode(ref String[] aArgs)
  {
    enumCleanupMode eMode = enumCleanupMode.UNDEFINED;
    for (int i = 0; i < aArgs.Length; i++)
    {
      String sParam = aArgs[i];
      // Only two-character flags are looked at; matched mode flags are blanked in aArgs so later
      // parsing skips them.
      if (sParam.Length == 2 && (sParam[0] == '-' || sParam[0] == '/'))   // Arguments specifying a flag
      {
        switch (Char.ToLower(sParam[1]))  // Do not remove "log" mode as it is standalone and already strips off the appropriate flag
        {
        case 'd': break;  // disable duplicate suppression
        case 't': break;  // time-stamp log messages
        case 'c':
          if (eMode != enumCleanupMode.UNDEFINED) throw new ArgumentException("Invalid combination of arguments: " + String.Join("", aArgs));
          eMode = enumCleanupMode.CLIENT;
          aArgs[i] = "";
          break;
        case 'e':
          // -e and -u combine, in either order, into ALL_BLS; any other pair, or a repeat of a
          // flag, throws.
          if (eMode == enumCleanupMode.USERDEFINED) eMode = enumCleanupMode.ALL_BLS;
          else if (eMode != enumCleanupMode.UNDEFINED) throw new ArgumentException("Invalid combination of arguments: " + String.Join("", aArgs));
          else eMode = enumCleanupMode.ENTERPRISE;
          aArgs[i] = "";
          break;
        case 's':
          if (eMode != enumCleanupMode.UNDEFINED) throw new ArgumentException("Invalid combination of arguments: " + String.Join("", aArgs));
          eMode = enumCleanupMode.SERVER;
          aArgs[i] = "";
          break;
        case 'u':
          if (eMode == enumCleanupMode.ENTERPRISE) eMode = enumCleanupMode.ALL_BLS;
          else if (eMode != enumCleanupMode.UNDEFINED) throw new ArgumentException("Invalid combination of arguments: " + String.Join("", aArgs));
          else eMode = enumCleanupMode.USERDEFINED;
          aArgs[i] = "";
          break;
        }
      }
    }
    if (eMode == enumCleanupMode.UNDEFINED) eMode = enumCleanupMode.INTERACTIVE;  // User mode; no flags specified
    return eMode;
  }


  // Parses *_DblDir.tmp files
  public static Hashtable ParseDirIndex(String sPath)
  {
    Hashtable hData = new Hashtable();
    StreamReader sr = null;
    try
    {
      if (sPath == null || !File.Exists(sPath)) return hData;
      sr = new StreamReader(sPath, Encoding.Unicode);
      String sLine = sr.ReadLine(); // eat header line
      sLine = sr.ReadLine();  // Separator line
      // A file without the dashed separator on its second line is treated as empty.
      if (!sLine.StartsWith(@"--------")) return hData;
      while ((sLine = sr.ReadLine()) != null)
      {
        String[] s = sLine.Trim().Split(new Char[] { '\t' }, 2);
        // Only entries whose key is exactly 9 characters are kept; a repeated key throws and ends
        // parsing, keeping the entries before it.
        if (s.Length == 2 && s[0].Length == 9) hData.Add(s[0], s[1]);
      }
    }
    catch (Exception e)
    {
      FKLogging.FKLog("Error parsing " + sPath + " - " + e.ToString(), FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
    }
    finally
    {
      if (sr != null) sr.Close();
    }
    return hData;
  }


  // Converts a UNC file name to a backupfk repository file name
  public static String UNCPathToFKPath(String sUNCPath, FKTarget xTarget)
  {
    // Check that the path is on the target share
    if (!sUNCPath.StartsWith(xTarget.UriString))
    {
      throw new ApplicationException("UNC path does not start with Share: " + sUNCPath);
    }

    // Return the path
    return Path.Combine(xTarget.UriString, Branding.DirectoryName) + sUNCPath.Substring(xTarget.UriString.Length);
  }
}
}
