using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.SqlTypes;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace EvviRix
{
  /// <summary>
  /// Data-vault table access, the Win32 calls the library makes, and (in FKTargets.Codec.cs) the
  /// compression, encryption and delta functions of the version files.
  /// </summary>
  public static partial class FKTargets
  {
    /// <summary>
    /// Target option bits. The low 32 bits are stored in Targets.Options (0x1000 is kept free: the
    /// policy update marks unconfirmed targets with it); the high bits are only held in memory.
    /// </summary>
    [Flags]
    public enum TARGET_OPTIONS : ulong
    {
      DISABLED                      = 0x00000001,
      VERSION                       = 0x00000002,   // copy versions
      CURRENT                       = 0x00000004,   // compress the current file
      ENCRYPT                       = 0x00000008,
      FROM_FKEA                     = 0x00000010,   // defined by a policy
      USER_GROUPS                   = 0x00000020,   // for the users of GroupSIDs only
      SUBNETS                       = 0x00000040,   // for the Networks only
      ALL_USERS                     = 0x00000080,
      IGNORE_SECURITY_FAILURES      = 0x00000100,
      COMPRESS_OFP                  = 0x00000200,
      INITIALCOPY_DISABLED          = 0x00000400,
      VOLUME_REMOVED                = 0x00000800,
      NO_ACLS                       = 0x00002000,   // the vault keeps no ACLs
      MODES                         = 0x00004000,
      BUILTIN                       = 0x00008000,
      SHORTTERM                     = 0x00010000,
      SCHEDULE                      = 0x00020000,
      SYNC                          = 0x00040000,
      DISABLE_SCHEDULED_COPY        = 0x00080000,
      DISABLE_OFP                   = 0x00100000,
      DEMAND_COPY_ONLY              = 0x00200000,
      INHERIT_ACL_FROM_GOOD         = 0x00400000,
      REQUEST_TOKEN                 = 0x00800000,
      FKTARGET_OPTION_NO_SATS       = 0x01000000,
      FKTARGET_OPTION_SKIP_DELTAS   = 0x02000000,
      FKTARGET_OPTION_HIGH_PRIORITY = 0x04000000,
      SERVER_STORE                  = 0x08000000,
      SELECTED                      = 0x100000000,  // in memory only from here on
      USER_UNAVAIL                  = 0x200000000,
      CHANGED                       = 0x400000000,
      NEW                           = 0x800000000,
      DELETED                       = 0x1000000000,
      TARGET_OPT_OFFLINE            = 0x2000000000,
      TARGET_OPT_READONLY           = 0x4000000000,
      IsMappedDrive                 = 0x8000000000,
      RepairOFPOperations           = 0x10000000000,
      TOG_ALL                       = VERSION | CURRENT | ENCRYPT | COMPRESS_OFP | MODES | SHORTTERM | SCHEDULE | SYNC,
      // Other names the callers use for the same bits.
      TO_NoAcls                     = NO_ACLS,
      TO_STORE                      = SERVER_STORE,
      REMOVED                       = VOLUME_REMOVED,
      IsUserDefinedAIC              = VOLUME_REMOVED,
      IsUNC                         = FROM_FKEA
    }

    public enum TARGET_HEALTH { Unknown, Disabled, Removed, Healthy, Full, OverQuota, Unavailable }

    /// <summary>
    /// Progress of a chunked copy (CopyOFPFile): the chunks in all, the chunks done so far and whether
    /// it is done. A non-zero return cancels the copy.
    /// </summary>
    public delegate int CopyProgressCallback(int iChunks, int iValue, bool bDone);

    public static string gsErrorMessage = "";

    private const string TARGET_COLUMNS = "TargetID, Name, Options, URI, Username, EncPassword, CleanupMachine, RecurringVerification, " +
      "NeedsInitialCopy, Quota, SequenceNumber, VolumeSerialNumber, LastCopy, NextCopy, LastGoodTime, LastGoodFile, LastFailedTime, " +
      "LastFailedFile, LastErrorCode, LastErrorMessage";

    public static bool GetTargets(out FKTarget[] axTargets)
    {
      DateTime dLastChange = DateTime.MinValue;
      return GetTargets(null, out axTargets, null, false, ref dLastChange);
    }

    public static bool GetTargets(out FKTarget[] axTargets, SQLiteConnection dbLite)
    {
      return GetTargets(out axTargets, dbLite, false);
    }

    public static bool GetTargets(out FKTarget[] axTargets, SQLiteConnection dbLite, bool bHealth)
    {
      DateTime dLastChange = DateTime.MinValue;
      return GetTargets(null, out axTargets, dbLite, bHealth, ref dLastChange);
    }

    public static bool GetTargets(out FKTarget[] axTargets, SQLiteConnection dbLite, bool bHealth, ref DateTime dLastChange)
    {
      return GetTargets(null, out axTargets, dbLite, bHealth, ref dLastChange);
    }

    public static bool GetTargets(string sSIDList, out FKTarget[] axTargets, ref DateTime dLastChange)
    {
      return GetTargets(sSIDList, out axTargets, null, false, ref dLastChange);
    }

    /// <summary>
    /// Reads Targets with their UserGroups and Networks. A SID list ("UserSID,GroupSID,...") keeps
    /// only the targets of those users: a USER_GROUPS target needs one of its groups in the list.
    /// bHealth also sets each target's Health. dLastChange gets the time the targets' database was
    /// last written. With no connection given, one is opened and closed here. Errors go to
    /// gsErrorMessage and return false with an empty array.
    /// </summary>
    public static bool GetTargets(string sSIDList, out FKTarget[] axTargets, SQLiteConnection dbLite, bool bHealth, ref DateTime dLastChange)
    {
      axTargets = new FKTarget[0];
      gsErrorMessage = "";
      if (dbLite == null)
      {
        try
        {
          dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies | FKSQLite.FKDB.Requests);
        }
        catch (Exception ex)
        {
          gsErrorMessage = "Database is not open: " + ex.Message;
          return false;
        }
        try
        {
          return GetTargets(sSIDList, out axTargets, dbLite, bHealth, ref dLastChange);
        }
        finally
        {
          dbLite.Close();
        }
      }
      List<string> asSIDs = new List<string>((sSIDList ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
      List<FKTarget> axList = new List<FKTarget>();
      try
      {
        dLastChange = FKSQLite.LastWriteTime(FKSQLite.FKDB.Policies);
        using (SQLiteCommand dbCommand = new SQLiteCommand("SELECT " + TARGET_COLUMNS + " FROM Targets ORDER BY TargetID;", dbLite))
        using (SQLiteDataReader rd = dbCommand.ExecuteReader())
        {
          while (rd.Read())
          {
            axList.Add(ReadTarget(rd));
          }
        }
        foreach (FKTarget xTarget in axList)
        {
          using (SQLiteCommand dbCommand = new SQLiteCommand("SELECT ID FROM UserGroups WHERE TargetID=@TargetID;" +
            "SELECT IPAddress, Netmask FROM Networks WHERE TargetID=@TargetID;", dbLite))
          {
            dbCommand.Parameters.AddWithValue("@TargetID", xTarget.TargetID);
            using (SQLiteDataReader rd = dbCommand.ExecuteReader())
            {
              while (rd.Read())
              {
                xTarget.GroupSIDs.Add(rd.GetString(0));
              }
              rd.NextResult();
              while (rd.Read())
              {
                xTarget.Networks.Add(rd.GetString(0));
                xTarget.Netmasks.Add(rd.GetString(1));
              }
            }
          }
          if (bHealth)
          {
            FKSQLite.FKTargetIsHealthy(dbLite, xTarget);
          }
        }
      }
      catch (Exception ex)
      {
        gsErrorMessage = "Failed to read the targets: " + ex.Message;
        return false;
      }
      if (asSIDs.Count > 0)
      {
        axList.RemoveAll(delegate(FKTarget xTarget) {
          if (xTarget.IsOptionClear(TARGET_OPTIONS.USER_GROUPS) || xTarget.IsOptionSet(TARGET_OPTIONS.ALL_USERS))
          {
            return false;
          }
          foreach (string sSID in xTarget.GroupSIDs)
          {
            if (asSIDs.Contains(sSID))
            {
              return false;
            }
          }
          return true;
        });
      }
      axTargets = axList.ToArray();
      return true;
    }

    private static FKTarget ReadTarget(SQLiteDataReader rd)
    {
      FKTarget xTarget = new FKTarget();
      xTarget.TargetID = Convert.ToInt32(rd["TargetID"]);
      xTarget.Name = rd["Name"].ToString();
      xTarget.Options = (TARGET_OPTIONS)Convert.ToUInt32(rd["Options"]);
      xTarget.UriString = rd["URI"].ToString();
      if (xTarget.UriString.Length > 0)
      {
        xTarget.Uri = new Uri(xTarget.UriString);
      }
      xTarget.UserName = rd["Username"].ToString();
      // A policy writes the password as text; SaveTarget writes the encrypted bytes.
      object oPassword = rd["EncPassword"];
      if (oPassword is byte[])
      {
        xTarget.EncPassword = new SqlBinary((byte[])oPassword);
      }
      else if (oPassword.ToString().Length > 0)
      {
        xTarget.EncPassword = new SqlBinary(Encoding.Unicode.GetBytes(oPassword.ToString() + "\0"));
      }
      xTarget.CleanupMachine = rd["CleanupMachine"].ToString();
      xTarget.RecurringVerification = rd["RecurringVerification"].ToString();
      xTarget.NeedsInitialCopy = (NEEDS_INITIAL_COPY)Convert.ToInt32(rd["NeedsInitialCopy"]);
      xTarget.Quota = Convert.ToInt64(rd["Quota"]);
      xTarget.SequenceNumber = Convert.ToInt32(rd["SequenceNumber"]);
      xTarget.VolumeSerialNumber = rd["VolumeSerialNumber"].ToString();
      xTarget.LastCopy = FKSQLite.DateTimeParse(rd["LastCopy"].ToString());
      xTarget.NextCopy = FKSQLite.DateTimeParse(rd["NextCopy"].ToString());
      xTarget.LastGoodTime = FKSQLite.DateTimeParse(rd["LastGoodTime"].ToString());
      xTarget.LastGoodFile = rd["LastGoodFile"].ToString();
      xTarget.LastFailedTime = FKSQLite.DateTimeParse(rd["LastFailedTime"].ToString());
      xTarget.LastFailedFile = rd["LastFailedFile"].ToString();
      xTarget.LastErrorCode = Convert.ToInt32(rd["LastErrorCode"]);
      xTarget.LastErrorMessage = rd["LastErrorMessage"].ToString();
      return xTarget;
    }

    /// <summary>
    /// Inserts (bNew) or updates a target with its groups and networks; a new target gets its
    /// TargetID. Only the stored (low 32) option bits are written.
    /// </summary>
    public static bool SaveTarget(FKTarget xTarget, bool bNew)
    {
      gsErrorMessage = "";
      SQLiteConnection dbLite = null;
      try
      {
        dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
        using (SQLiteTransaction xTransaction = dbLite.BeginTransaction())
        using (SQLiteCommand dbCommand = dbLite.CreateCommand())
        {
          dbCommand.CommandText = bNew
            ? "INSERT INTO Targets (Name, Options, URI, Username, EncPassword, CleanupMachine, RecurringVerification, NeedsInitialCopy, " +
              "Quota, SequenceNumber, VolumeSerialNumber) VALUES (@Name, @Options, @URI, @Username, @EncPassword, @CleanupMachine, " +
              "@RecurringVerification, @NeedsInitialCopy, @Quota, @SequenceNumber, @VolumeSerialNumber); SELECT last_insert_rowid();"
            : "UPDATE Targets SET Name=@Name, Options=@Options, URI=@URI, Username=@Username, EncPassword=@EncPassword, " +
              "CleanupMachine=@CleanupMachine, RecurringVerification=@RecurringVerification, NeedsInitialCopy=@NeedsInitialCopy, " +
              "Quota=@Quota, SequenceNumber=@SequenceNumber, VolumeSerialNumber=@VolumeSerialNumber WHERE TargetID=@TargetID; SELECT @TargetID;";
          dbCommand.Parameters.AddWithValue("@TargetID", xTarget.TargetID);
          dbCommand.Parameters.AddWithValue("@Name", xTarget.Name);
          dbCommand.Parameters.AddWithValue("@Options", (long)(uint)xTarget.Options);
          dbCommand.Parameters.AddWithValue("@URI", xTarget.Uri != null ? FKTarget.LocalPath(xTarget.Uri) : xTarget.UriString);
          dbCommand.Parameters.AddWithValue("@Username", xTarget.UserName);
          dbCommand.Parameters.AddWithValue("@EncPassword", xTarget.EncPassword.IsNull ? new byte[0] : xTarget.EncPassword.Value);
          dbCommand.Parameters.AddWithValue("@CleanupMachine", xTarget.CleanupMachine);
          dbCommand.Parameters.AddWithValue("@RecurringVerification", xTarget.RecurringVerification);
          dbCommand.Parameters.AddWithValue("@NeedsInitialCopy", (int)xTarget.NeedsInitialCopy);
          dbCommand.Parameters.AddWithValue("@Quota", xTarget.Quota);
          dbCommand.Parameters.AddWithValue("@SequenceNumber", xTarget.SequenceNumber);
          dbCommand.Parameters.AddWithValue("@VolumeSerialNumber", xTarget.VolumeSerialNumber);
          xTarget.TargetID = Convert.ToInt32(FKSQLite.FKExecuteScalar(dbCommand));

          dbCommand.Parameters.Clear();
          dbCommand.CommandText = "DELETE FROM UserGroups WHERE TargetID=@TargetID; DELETE FROM Networks WHERE TargetID=@TargetID;";
          dbCommand.Parameters.AddWithValue("@TargetID", xTarget.TargetID);
          FKSQLite.FKExecuteNonQuery(dbCommand);
          dbCommand.CommandText = "INSERT INTO UserGroups (TargetID, ID, Name) VALUES (@TargetID, @ID, '');";
          foreach (string sSID in xTarget.GroupSIDs)
          {
            dbCommand.Parameters.AddWithValue("@ID", sSID);
            FKSQLite.FKExecuteNonQuery(dbCommand);
          }
          dbCommand.CommandText = "INSERT INTO Networks (TargetID, IPAddress, Netmask) VALUES (@TargetID, @IPAddress, @Netmask);";
          for (int i = 0; i < xTarget.Networks.Count; i++)
          {
            dbCommand.Parameters.AddWithValue("@IPAddress", xTarget.Networks[i]);
            dbCommand.Parameters.AddWithValue("@Netmask", i < xTarget.Netmasks.Count ? xTarget.Netmasks[i] : "");
            FKSQLite.FKExecuteNonQuery(dbCommand);
          }
          xTransaction.Commit();
        }
        return true;
      }
      catch (Exception ex)
      {
        gsErrorMessage = "Failed to save target " + xTarget.Name + ": " + ex.Message;
        return false;
      }
      finally
      {
        if (dbLite != null)
        {
          dbLite.Close();
        }
      }
    }

    /// <summary>
    /// Removes a target, its groups, its networks and its transactions.
    /// </summary>
    public static bool DeleteTarget(FKTarget xTarget)
    {
      gsErrorMessage = "";
      SQLiteConnection dbLite = null;
      try
      {
        dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies | FKSQLite.FKDB.Requests);
        using (SQLiteCommand dbCommand = new SQLiteCommand("DELETE FROM Transactions WHERE TargetID=@TargetID; " +
          "DELETE FROM UserGroups WHERE TargetID=@TargetID; DELETE FROM Networks WHERE TargetID=@TargetID; " +
          "DELETE FROM Targets WHERE TargetID=@TargetID;", dbLite))
        {
          dbCommand.Parameters.AddWithValue("@TargetID", xTarget.TargetID);
          FKSQLite.FKExecuteNonQuery(dbCommand);
        }
        return true;
      }
      catch (Exception ex)
      {
        gsErrorMessage = "Failed to delete target " + xTarget.Name + ": " + ex.Message;
        return false;
      }
      finally
      {
        if (dbLite != null)
        {
          dbLite.Close();
        }
      }
    }

    /// <summary>
    /// GetTargets keeps no list between calls, so there is nothing to drop: the next call reads the
    /// table again.
    /// </summary>
    public static void FlushTargets(SQLiteConnection dbLite)
    {
    }

    [DllImport("libc")]
    private static extern uint getuid();
    [DllImport("libc")]
    private static extern int getgroups(int iSize, uint[] auGroups);

    /// <summary>
    /// "UserSID,GroupSID,..." of the current user. Where Windows has no SIDs (Mono on Linux), the
    /// Unix user and groups are given as the SIDs Samba uses for them (S-1-22-1-uid, S-1-22-2-gid).
    /// </summary>
    public static string BuildSIDList()
    {
      StringBuilder sbSIDs = new StringBuilder();
      try
      {
        WindowsIdentity xIdentity = WindowsIdentity.GetCurrent();
        sbSIDs.Append(xIdentity.User.Value);
        foreach (IdentityReference xGroup in xIdentity.Groups)
        {
          sbSIDs.Append(",").Append(xGroup.Value);
        }
      }
      catch (NotImplementedException)
      {
        sbSIDs.Length = 0;
        sbSIDs.Append("S-1-22-1-").Append(getuid());
        uint[] auGroups = new uint[getgroups(0, null)];
        getgroups(auGroups.Length, auGroups);
        foreach (uint uGroup in auGroups)
        {
          sbSIDs.Append(",S-1-22-2-").Append(uGroup);
        }
      }
      return sbSIDs.ToString();
    }

    public static string FilenameForDataVault(string sFile, string sDataVault)
    {
      return FilenameForDataVault(sFile, sDataVault, "");
    }

    /// <summary>
    /// Name in the local repository of a data vault's copy of a file (FileList.txt.bz2,
    /// RepositoryStats.txt...): the file's name with "_vault", or "_vault_computer" for another
    /// computer's copy, before its first dot ("FileList_vault.txt.bz2"), so that it starts and ends as
    /// the file's own name does.
    /// </summary>
    public static string FilenameForDataVault(string sFile, string sDataVault, string sComputer)
    {
      string sName = Path.GetFileName(sFile);
      int iDot = sName.IndexOf('.');
      sName = sName.Insert(iDot < 0 ? sName.Length : iDot, "_" + sDataVault + (sComputer.Length > 0 ? "_" + sComputer : ""));
      foreach (char c in Path.GetInvalidFileNameChars())
      {
        sName = sName.Replace(c, '_');
      }
      return sName;
    }

    /// <summary>The cleanup's copy of a vault's file list: a vault not reached or with no list yet is skipped.</summary>
    public static void GetFileListFile(FKTarget xTarget)
    {
      try { GetFileListFile(xTarget, "FileList.txt.bz2", ""); } catch (Exception) { }
    }

    /// <summary>
    /// Copies a vault's file list (in its computer folder's repository) into the local repository
    /// under FilenameForDataVault. Throws when it cannot be copied.
    /// </summary>
    public static void GetFileListFile(FKTarget xTarget, string sFile, string sComputer)
    {
      string sSource = Path.Combine(Path.Combine(xTarget.PathToComputer, Branding.DirectoryName), sFile);
      File.Copy(sSource, Path.Combine(FKPurge.GetFKRepository(), FilenameForDataVault(sFile, xTarget.Name, sComputer)), true);
    }

    /// <summary>
    /// Sets IsMappedDrive and UriUNCString for a target on a mapped network drive; returns true when
    /// the target is on this computer's own disks.
    /// </summary>
    public static bool IsLocalShare(FKTarget xTarget)
    {
      bool bRemote;
      string sHost, sShare, sError;
      xTarget.OptionClear(TARGET_OPTIONS.IsMappedDrive);
      xTarget.UriUNCString = "";
      if (!FKIoControl.IsRemote(xTarget.UriString, out bRemote, out sHost, out sShare, out sError) || !bRemote)
      {
        return !bRemote;
      }
      if (xTarget.UriString.Length > 1 && xTarget.UriString[1] == ':')
      {
        xTarget.OptionSet(TARGET_OPTIONS.IsMappedDrive);
        xTarget.UriUNCString = sHost + sShare + xTarget.UriString.Substring(2);
      }
      return false;
    }

    /// <summary>
    /// Creates an empty file with a new name in sDir and returns its path.
    /// </summary>
    public static string TempFile(string sDir)
    {
      string sFile = Path.Combine(sDir, "fk" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
      new FileStream(sFile, FileMode.CreateNew).Close();
      return sFile;
    }

    /// <summary>
    /// Creates a folder with a new name in sDir and returns its path.
    /// </summary>
    public static string TempDir(string sDir)
    {
      string sNewDir = Path.Combine(sDir, "fk" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
      Directory.CreateDirectory(sNewDir);
      return sNewDir;
    }

    /// <summary>
    /// Starts ("Start"), stops ("Stop") or only reads ("status") a Windows service, waiting up to 30
    /// seconds for the change; xStatus is the state it ends in.
    /// </summary>
    public static bool ManageService(string sName, string sOperation, out ServiceControllerStatus xStatus, out string sError)
    {
      xStatus = ServiceControllerStatus.Stopped;
      sError = "";
      try
      {
        using (ServiceController xService = new ServiceController(sName))
        {
          switch (sOperation.ToLower())
          {
            case "start":
              if (xService.Status != ServiceControllerStatus.Running)
              {
                xService.Start();
                xService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
              }
              break;
            case "stop":
              if (xService.Status != ServiceControllerStatus.Stopped)
              {
                xService.Stop();
                xService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
              }
              break;
          }
          xStatus = xService.Status;
        }
        return true;
      }
      catch (Exception ex)
      {
        sError = "Failed to " + sOperation + " service " + sName + ": " + ex.Message;
        return false;
      }
    }

    public static string GetOSInfo()
    {
      return Environment.OSVersion.VersionString;
    }

    /// <summary>
    /// A machine key is made by the installer only: none is generated here.
    /// </summary>
    public static char[] FKMacKey()
    {
      throw new InvalidOperationException("No machine key is generated on this computer.");
    }

    //
    // Win32 calls (stubs/win32 stands in for them on Linux).
    //

    public const uint NOERROR = 0;
    public const uint ERROR_EXTENDED_ERROR = 1208;
    public const uint ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NETRESOURCE
    {
      public uint dwScope;
      public uint dwType;
      public uint dwDisplayType;
      public uint dwUsage;
      public string lpLocalName;
      public string lpRemoteName;
      public string lpComment;
      public string lpProvider;
    }

    [Flags]
    public enum CONNECT_FLAGS : uint
    {
      CONNECT_INTERACTIVE = 0x8
    }

    [Flags]
    public enum FILE_FS_ATTRIBUTE_INFORMATION : uint
    {
      FILE_PERSISTENT_ACLS = 0x8,
      FILE_READ_ONLY_VOLUME = 0x80000
    }

    public enum SID_NAME_USE
    {
      SidTypeUser = 1, SidTypeGroup, SidTypeDomain, SidTypeAlias, SidTypeWellKnownGroup, SidTypeDeletedAccount,
      SidTypeInvalid, SidTypeUnknown, SidTypeComputer
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern uint WNetAddConnection2(ref NETRESOURCE xResource, string sPassword, string sUsername, uint uFlags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern uint WNetAddConnection3(IntPtr hwndOwner, ref NETRESOURCE xResource, string sPassword, string sUsername, CONNECT_FLAGS uFlags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern uint WNetCancelConnection2(string sName, uint uFlags, bool bForce);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    public static extern uint WNetGetLastErrorW(ref int iError, ref string sError, int iErrorSize, ref string sProvider, int iProviderSize);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern uint WNetGetUser(string sName, StringBuilder sbUser, ref int iLength);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern uint WNetOpenEnum(uint uScope, uint uType, uint uUsage, IntPtr pResource, out IntPtr hEnum);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern uint WNetEnumResource(IntPtr hEnum, ref int iCount, IntPtr pBuffer, ref int iBufferSize);

    [DllImport("mpr.dll")]
    private static extern uint WNetCloseEnum(IntPtr hEnum);

    /// <summary>
    /// True when this user already has a connection to sHost; xResource gets it.
    /// </summary>
    public static bool WNETOE(ref NETRESOURCE xResource, string sHost)
    {
      return FindConnection(null, sHost, ref xResource);
    }

    /// <summary>
    /// True when a drive letter (sLocal, or any with null) is connected to sHost; xResource gets it.
    /// </summary>
    public static bool WNETFindLocalConnection(string sLocal, string sHost, ref NETRESOURCE xResource)
    {
      return FindConnection(sLocal ?? "", sHost, ref xResource);
    }

    private static bool FindConnection(string sLocal, string sHost, ref NETRESOURCE xResource)
    {
      IntPtr hEnum;
      // RESOURCE_CONNECTED, RESOURCETYPE_DISK
      if (WNetOpenEnum(1, 1, 0, IntPtr.Zero, out hEnum) != NOERROR)
      {
        return false;
      }
      int iSize = 16384;
      IntPtr pBuffer = Marshal.AllocHGlobal(iSize);
      try
      {
        int iCount = -1;
        while (WNetEnumResource(hEnum, ref iCount, pBuffer, ref iSize) == NOERROR)
        {
          for (int i = 0; i < iCount; i++)
          {
            NETRESOURCE xFound = (NETRESOURCE)Marshal.PtrToStructure(new IntPtr(pBuffer.ToInt64() + i * Marshal.SizeOf(typeof(NETRESOURCE))), typeof(NETRESOURCE));
            if (xFound.lpRemoteName != null && xFound.lpRemoteName.StartsWith(sHost + @"\", StringComparison.OrdinalIgnoreCase)
              && (sLocal == null || (xFound.lpLocalName != null && xFound.lpLocalName.StartsWith(sLocal, StringComparison.OrdinalIgnoreCase))))
            {
              xResource = xFound;
              return true;
            }
          }
          iCount = -1;
        }
        return false;
      }
      finally
      {
        Marshal.FreeHGlobal(pBuffer);
        WNetCloseEnum(hEnum);
      }
    }

    /// <summary>
    /// The user a share is connected as, or "".
    /// </summary>
    public static string WNETFindUserForShare(string sShare)
    {
      StringBuilder sbUser = new StringBuilder(256);
      int iLength = sbUser.Capacity;
      return WNetGetUser(sShare, sbUser, ref iLength) == NOERROR ? sbUser.ToString() : "";
    }

    /// <summary>
    /// Root ("X:\") of the volume with this serial number ("XXXX-XXXX"), or "" when none has it.
    /// </summary>
    public static string FindVolumeBySerialNumber(string sSerialNumber)
    {
      foreach (string sRoot in Environment.GetLogicalDrives())
      {
        uint uSerial, uMaxLength;
        FILE_FS_ATTRIBUTE_INFORMATION uFlags;
        if (GetVolumeInformation(sRoot, null, 0, out uSerial, out uMaxLength, out uFlags, null, 0)
          && (uSerial >> 16).ToString("X4") + "-" + (uSerial & 0xFFFF).ToString("X4") == sSerialNumber.ToUpper())
        {
          return sRoot;
        }
      }
      return "";
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetVolumeInformation(string sRoot, StringBuilder sbVolumeName, int iVolumeNameSize, out uint uSerialNumber,
      out uint uMaxComponentLength, out FILE_FS_ATTRIBUTE_INFORMATION uFlags, StringBuilder sbFileSystemName, int iFileSystemNameSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern uint GetSystemWindowsDirectory(StringBuilder sbBuffer, uint uSize);

    [DllImport("kernel32.dll")]
    public static extern uint GetLastError();

    [DllImport("kernel32.dll")]
    public static extern IntPtr LocalFree(IntPtr hMem);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool ConvertStringSidToSid(string sSID, out IntPtr pSID);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool LookupAccountSid(string sSystem, IntPtr pSID, StringBuilder sbName, ref uint uNameSize,
      StringBuilder sbDomain, ref uint uDomainSize, out SID_NAME_USE xUse);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool LookupAccountSid(string sSystem, byte[] abSID, StringBuilder sbName, ref uint uNameSize,
      StringBuilder sbDomain, ref uint uDomainSize, out SID_NAME_USE xUse);
  }
}
