using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FortKnoxSTD;
using Microsoft.Win32;

namespace EvviRix
{
  /// <summary>
  /// A file list being built: the list so far ("C|path" for files kept by the file protection
  /// policies, "O|path" for open files), the drives scanned, the file being looked at and whether the
  /// list is complete. Lives where it is built; a caller in another process polls it over IPC remoting
  /// and can set gbAbort.
  /// </summary>
  public class FKBuildFileListParameters : MarshalByRefObject
  {
    public List<string> gaFiles = new List<string>();
    public List<string> gaDrives = new List<string>();
    public string gsCurrentFile = "";
    public bool gbAbort;
    public bool gbListComplete;
  }

  /// <summary>
  /// Builds the list of the files the policies protect on the fixed drives (and the removable and
  /// network ones unless Parameters ExcludeRemovable or ExcludeRemote is "1"). Served by the service
  /// over IPC remoting.
  /// </summary>
  public class FKBuildFileList : MarshalByRefObject
  {
    /// <summary>
    /// Starts building the list, with the open files too when bIncludeOFP: in the background, the
    /// caller polling what it gets back, when bBackground; else before it returns.
    /// </summary>
    public FKBuildFileListParameters Start(bool bIncludeOFP, bool bBackground)
    {
      FKBuildFileListParameters xParameters = new FKBuildFileListParameters();
      if (!bBackground)
      {
        Build(xParameters, bIncludeOFP, null);
        return xParameters;
      }
      Thread xThread = new Thread(() => Build(xParameters, bIncludeOFP, null));
      xThread.IsBackground = true;
      xThread.Priority = ThreadPriority.BelowNormal;
      xThread.Start();
      return xParameters;
    }

    // How many files go by between two calls of the progress callback.
    const int PROGRESS_FILES = 100;

    /// <summary>
    /// Fills xParameters, sorted, and sets gbListComplete unless gbAbort was set on the way (by the
    /// caller, or by xProgress returning true).
    /// </summary>
    internal static void Build(FKBuildFileListParameters xParameters, bool bIncludeOFP, FKSyncListProgress xProgress)
    {
      Hashtable hashPolicies, hashFileTypes;
      List<FKPattern> axExclusions;
      List<FKEnterprise.FKEA_OpenFilePolicy> axGroups = new List<FKEnterprise.FKEA_OpenFilePolicy>();
      FKSync.BuildPolicies(out hashPolicies, false, false);
      FKSync.BuildFileTypes(out hashFileTypes, hashPolicies, false, false);
      FKSync.BuildExclusions(out axExclusions, new FKTokens());
      if (bIncludeOFP)
      {
        FKSync.BuildOFPPolicies(out axGroups);
        axGroups.RemoveAll(xGroup => !xGroup.Enabled || xGroup.IsCFP);
      }

      string sParameters = "HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY;
      bool bExcludeRemovable = "1".Equals(Registry.GetValue(sParameters, "ExcludeRemovable", "0"));
      bool bExcludeRemote = "1".Equals(Registry.GetValue(sParameters, "ExcludeRemote", "0"));
      List<string> asDrives = new List<string>();
      foreach (DriveInfo xDrive in DriveInfo.GetDrives())
      {
        if (xDrive.DriveType == DriveType.Fixed || (xDrive.DriveType == DriveType.Removable && !bExcludeRemovable)
          || (xDrive.DriveType == DriveType.Network && !bExcludeRemote))
          asDrives.Add(xDrive.Name);
      }
      xParameters.gaDrives = asDrives;

      int iSeen = 0;
      foreach (string sDrive in asDrives)
      {
        Walk(sDrive, xParameters, hashFileTypes, axExclusions, axGroups, asDrives, xProgress, ref iSeen);
      }
      xParameters.gaFiles.Sort(StringComparer.Ordinal);
      xParameters.gbListComplete = !xParameters.gbAbort;
    }

    static void Walk(string sDir, FKBuildFileListParameters xParameters, Hashtable hashFileTypes,
      List<FKPattern> axExclusions, List<FKEnterprise.FKEA_OpenFilePolicy> axGroups, List<string> asDrives,
      FKSyncListProgress xProgress, ref int iSeen)
    {
      if (xParameters.gbAbort || Matches(axExclusions, new FKPattern(sDir.TrimEnd('\\', '/') + "\\", FKSOURCE.Unknown)))
        return;
      string[] asFiles, asDirs;
      try
      {
        asFiles = Directory.GetFiles(sDir);
        asDirs = Directory.GetDirectories(sDir);
      }
      catch (Exception)
      {
        return;   // a folder that cannot be read has nothing to protect here
      }
      foreach (string sFile in asFiles)
      {
        xParameters.gsCurrentFile = sFile;
        TypeInfo xType = (TypeInfo)hashFileTypes[Path.GetExtension(sFile).TrimStart('.').ToLower()];
        bool bProtected = xType != null && xType.Policy.Enabled;
        if (bProtected || axGroups.Count > 0)
        {
          FKPattern xFile = new FKPattern(sFile, FKSOURCE.Unknown);
          if (axGroups.Exists(xGroup => Matches(xGroup.FileSpecs, xFile) && !Matches(xGroup.Exclusions, xFile)))
            xParameters.gaFiles.Add("O|" + sFile);
          else if (bProtected && !Matches(axExclusions, xFile))
            xParameters.gaFiles.Add("C|" + sFile);
        }
        if (++iSeen % PROGRESS_FILES == 0 && xProgress != null && xProgress(xParameters))
          xParameters.gbAbort = true;
        if (xParameters.gbAbort)
          return;
      }
      foreach (string sSubDir in asDirs)
      {
        // The walk of a drive stays on it (Linux mounts other file systems inside the root), and
        // follows no links.
        if ((File.GetAttributes(sSubDir) & FileAttributes.ReparsePoint) == 0 && !OtherMount(sSubDir, asDrives))
          Walk(sSubDir, xParameters, hashFileTypes, axExclusions, axGroups, asDrives, xProgress, ref iSeen);
      }
    }

    static bool Matches(List<FKPattern> axPatterns, FKPattern xPath)
    {
      return axPatterns.Exists(xPattern => xPattern.MatchPattern(xPath));
    }

    static HashSet<string> gasMounts;

    // True for a folder where another file system is mounted, not itself a drive scanned.
    static bool OtherMount(string sDir, List<string> asDrives)
    {
      if (gasMounts == null)
      {
        HashSet<string> asMounts = new HashSet<string>();
        if (File.Exists("/proc/mounts"))
          foreach (string sLine in File.ReadAllLines("/proc/mounts"))
            asMounts.Add(sLine.Split(' ')[1].Replace("\\040", " "));
        gasMounts = asMounts;
      }
      return gasMounts.Contains(sDir) && !asDrives.Contains(sDir);
    }
  }

  /// <summary>
  /// Registered by the service beside FKBuildFileList for the sync calls of the configuration wizard.
  /// </summary>
  public class FKSyncIpc : MarshalByRefObject
  {
    /// <summary>
    /// Copies the files of asFiles (entries of a file list) to the targets aiTargetIDs as a manual full
    /// copy does, in the background; the caller polls what it gets back and can set gbAbort.
    /// </summary>
    public FKSyncIpcProgress Start(List<string> asFiles, int[] aiTargetIDs)
    {
      FKSyncIpcProgress xProgress = new FKSyncIpcProgress();
      Thread xThread = new Thread(() => Copy(xProgress, asFiles, aiTargetIDs));
      xThread.IsBackground = true;
      xThread.Start();
      return xProgress;
    }

    static void Copy(FKSyncIpcProgress xProgress, List<string> asFiles, int[] aiTargetIDs)
    {
      string sResult;
      FKTarget[] axTargets;
      if (!FKTargets.GetTargets(out axTargets))
        sResult = FKTargets.gsErrorMessage;
      else
        xProgress.gbResult = FKSync.SyncAll(null, xCopy => xProgress.Update(xCopy),
          (xCopy, sError) => { xProgress.gsErrors += sError + "\n"; return xProgress.gbAbort; },
          Array.FindAll(axTargets, xTarget => Array.IndexOf(aiTargetIDs, xTarget.TargetID) >= 0),
          TypeOfUpdate.START_BUAW, false, out sResult, asFiles);
      xProgress.gsResult = sResult;
      xProgress.gbComplete = true;
    }
  }

  /// <summary>
  /// A copy of FKSyncIpc under way: files done of all, the file being copied, the errors so far and,
  /// once gbComplete, how it ended.
  /// </summary>
  public class FKSyncIpcProgress : MarshalByRefObject
  {
    public long iTotalFiles;
    public long iFilesDone;
    public string gsCurrentFile = "";
    public string gsErrors = "";
    public string gsResult = "";
    public bool gbAbort;
    public bool gbComplete;
    public bool gbResult;

    internal bool Update(FKSync.CopyProgress xCopy)
    {
      iTotalFiles = xCopy.iTotalFiles;
      iFilesDone = xCopy.iFilesDone;
      gsCurrentFile = xCopy.gsCurrentFile;
      return gbAbort;
    }
  }
}
