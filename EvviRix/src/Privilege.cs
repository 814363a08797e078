using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvviRix
{
  /// <summary>
  /// Enables a privilege (SeBackupPrivilege, ...) in the process token and can put back its former
  /// state.
  /// </summary>
  public sealed class Privilege
  {
    const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    const uint TOKEN_QUERY = 0x8;
    const uint SE_PRIVILEGE_ENABLED = 0x2;
    const int ERROR_NOT_ALL_ASSIGNED = 1300;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct TOKEN_PRIVILEGES
    {
      public uint PrivilegeCount;
      public uint LuidLowPart;
      public int LuidHighPart;
      public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr hProcess, uint iDesiredAccess, out IntPtr hToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
    static extern bool LookupPrivilegeValue(string sSystemName, string sName, out long iLuid);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(IntPtr hToken, bool bDisableAll, ref TOKEN_PRIVILEGES xNewState,
      uint iBufferLength, out TOKEN_PRIVILEGES xPreviousState, out uint iReturnLength);

    // The process token, opened once for the life of the process.
    static IntPtr ghToken = IntPtr.Zero;

    string gsName;
    bool gbEnabledHere;

    public Privilege(string sName)
    {
      gsName = sName;
    }

    /// <summary>Enables the privilege; throws when the process may not hold it.</summary>
    public void Enable()
    {
      bool bWasEnabled;
      int iError = Adjust(gsName, SE_PRIVILEGE_ENABLED, out bWasEnabled);
      if (iError != 0)
        throw new Win32Exception(iError, "Cannot enable " + gsName);
      gbEnabledHere = !bWasEnabled;
    }

    /// <summary>Disables the privilege again if Enable turned it on.</summary>
    public void Revert()
    {
      bool bWasEnabled;
      if (gbEnabledHere)
        Adjust(gsName, 0, out bWasEnabled);
      gbEnabledHere = false;
    }

    public static bool FKEnableProcessPrivilege(string sName)
    {
      bool bWasEnabled;
      return FKEnableProcessPrivilege(sName, out bWasEnabled);
    }

    public static bool FKEnableProcessPrivilege(string sName, out bool bWasEnabled)
    {
      return Adjust(sName, SE_PRIVILEGE_ENABLED, out bWasEnabled) == 0;
    }

    // Sets the privilege's attributes; returns 0 or the Win32 error.
    static int Adjust(string sName, uint iAttributes, out bool bWasEnabled)
    {
      bWasEnabled = false;
      long iLuid;
      if (ghToken == IntPtr.Zero
        && !OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out ghToken))
        return Marshal.GetLastWin32Error();
      if (!LookupPrivilegeValue(null, sName, out iLuid))
        return Marshal.GetLastWin32Error();
      TOKEN_PRIVILEGES xNew = new TOKEN_PRIVILEGES();
      TOKEN_PRIVILEGES xPrevious;
      uint iLength;
      xNew.PrivilegeCount = 1;
      xNew.LuidLowPart = (uint)iLuid;
      xNew.LuidHighPart = (int)(iLuid >> 32);
      xNew.Attributes = iAttributes;
      // Success with ERROR_NOT_ALL_ASSIGNED means the token lacks the privilege.
      bool bDone = AdjustTokenPrivileges(ghToken, false, ref xNew, (uint)Marshal.SizeOf(xNew), out xPrevious,
        out iLength);
      int iError = Marshal.GetLastWin32Error();
      if (!bDone || iError == ERROR_NOT_ALL_ASSIGNED)
        return iError;
      // The previous state lists only the privileges that changed.
      bWasEnabled = xPrevious.PrivilegeCount == 0
        ? iAttributes == SE_PRIVILEGE_ENABLED : (xPrevious.Attributes & SE_PRIVILEGE_ENABLED) != 0;
      return 0;
    }
  }
}
