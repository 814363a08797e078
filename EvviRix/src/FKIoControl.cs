using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EvviRix
{
  public class FKIoControl
  {
    /// <summary>
    /// Pairs a fallback message with its error code for the lookup in WinErrorMessage.
    /// </summary>
    private class OtherErrorMessages
    {
      public uint iErrorCode = UInt32.MaxValue;
      public string sMessage = "";

      public OtherErrorMessages(string s, uint i)
      {
        iErrorCode = i;
        sMessage = s;
      }
    }

    private const uint UNIVERSAL_NAME_INFO_LEVEL = 0x00000001;
    private const uint REMOTE_NAME_INFO_LEVEL    = 0x00000002;

    private const uint FKDEVICE_TYPE = 0x942C0000;

    private const uint METHOD_BUFFERED    = 0;
    private const uint METHOD_IN_DIRECT   = 1;
    private const uint METHOD_OUT_DIRECT  = 2;
    private const uint METHOD_NEITHER     = 3;

    private const uint FILE_ANY_ACCESS   = 0;
    private const uint FILE_READ_ACCESS  = 0x0001;    // file & pipe
    private const uint FILE_WRITE_ACCESS = 0x0002;    // file & pipe

    private const uint FKFILTER_Command = 0x942C6004;

    public const uint GENERIC_READ    = 0x80000000;
    private const uint GENERIC_WRITE  = 0x40000000;
    private const uint VERERIC_EXECUTE= 0x20000000;
    private const uint VERERIC_ALL    = 0x10000000;

    private const uint FILE_SHARE_READ   = 0x00000001;
    private const uint FILE_SHARE_WRITE  = 0x00000002;
    private const uint FILE_SHARE_DELETE = 0x00000004;
    private const uint FILE_SHARE_VALID_FLAGS = 0x00000007;

    private const uint CREATE_NEW        = 1;
    private const uint CREATE_ALWAYS     = 2;
    private const uint OPEN_EXISTING     = 3;
    private const uint OPEN_ALWAYS       = 4;
    private const uint TRUNCATE_EXISTING = 5;

    private const int INVALID_HANDLE_VALUE = -1;

    const uint FACILITY_USERMODE_FILTER_MANAGER = 31;

    const uint ERROR_FLT_NO_HANDLER_DEFINED                         = 0x801F0001; // FLT_E_NO_HANDLER_DEFINED Filter Does not have a handler for operation request
    const uint ERROR_FLT_CONTEXT_ALREADY_DEFINED                    = 0x801F0002; // FLT_E_CONTEXT_ALREADY_DEFINED Context already associated with this operation
    const uint ERROR_FLT_INVALID_ASYNCHRONOUS_REQUEST               = 0x801F0003; // FLT_E_INVALID_ASYNCHRONOUS_REQUEST Request should not be done in async fashion
    const uint ERROR_FLT_DISALLOW_FAST_IO                           = 0x801F0004; // FLT_E_DISALLOW_FAST_IO	Request has been rejected due to a specific fast IO request restriction. Such as: - no downgrade of oplock etc
    const uint ERROR_FLT_INVALID_NAME_REQUEST                       = 0x801F0005; // FLT_E_INVALID_NAME_REQUEST An un-retrievable name request was made.  The name requested of information is not available at this time and can not be retrieved.
    const uint ERROR_FLT_NOT_SAFE_TO_POST_OPERATION                 = 0x801F0006; // FLT_E_NOT_SAFE_TO_POST_OPERATION A Request was made to post an operation for attention at IRQL LEVEL APC or above.  Posting is not allowed at this IRQL level.
    const uint ERROR_FLT_NOT_INITIALIZED                            = 0x801F0007; // FLT_E_NOT_INITIALIZED A filter was not initialized by the Filter Manager when it tried to communicate with it.  Make sure it is getting loaded as a driver.
    const uint ERROR_FLT_FILTER_NOT_READY                           = 0x801F0008; // FLT_E_FILTER_NOT_READY The filter used for attachment is not ready for attachment, due to incomplete initialization.
    const uint ERROR_FLT_POST_OPERATION_CLEANUP                     = 0x801F0009; // FLT_E_POST_OPERATION_CLEANUP The filter performing the operation should be removed from the system.
    const uint ERROR_FLT_INTERNAL_ERROR                             = 0x801F000A; // FLT_E_INTERNAL_ERROR Flt Mgr had an internal error and is failing the current operation.
    const uint ERROR_FLT_DELETING_OBJECT                            = 0x801F000B; // FLT_E_DELETING_OBJECT The object specified for this action is in the process of being deleted, therefore the action requested can not be completed at this time.
    const uint ERROR_FLT_MUST_BE_NONPAGED_POOL                      = 0x801F000C; // FLT_E_MUST_BE_NONPAGED_POOL Non-paged pool must be used for this type of context.
    const uint ERROR_FLT_DUPLICATE_ENTRY                            = 0x801F000D; // FLT_E_DUPLICATE_ENTRY A duplicate handler definition has been provided for an operation
    const uint ERROR_FLT_CBDQ_DISABLED                              = 0x801F000E; // FLT_E_CBDQ_DISABLED The callback data queue has been disabled.
    const uint ERROR_FLT_DO_NOT_ATTACH                              = 0x801F000F; // FLT_E_DO_NOT_ATTACH Do not attach the filter to the volume at this time
    const uint ERROR_FLT_DO_NOT_DETACH                              = 0x801F0010; // FLT_E_DO_NOT_DETACH Do not detach the filter from the volume at this time.
    const uint ERROR_FLT_INSTANCE_ALTITUDE_COLLISION                = 0x801F0011; // FLT_E_INSTANCE_ALTITUDE_COLLISION An instance already exists at this altitude on the volume specified
    const uint ERROR_FLT_INSTANCE_NAME_COLLISION                    = 0x801F0012; // FLT_E_INSTANCE_NAME_COLLISION An instance already exists with this name on the volume specified.
    const uint ERROR_FLT_FILTER_NOT_FOUND                           = 0x801F0013; // FLT_E_FILTER_NOT_FOUND Driver could not be found
    const uint ERROR_FLT_VOLUME_NOT_FOUND                           = 0x801F0014; // FLT_E_VOLUME_NOT_FOUND Volume could not be found.
    const uint ERROR_FLT_INSTANCE_NOT_FOUND                         = 0x801F0015; // FLT_E_INSTANCE_NOT_FOUND Instance could not be found.
    const uint ERROR_FLT_CONTEXT_ALLOCATION_NOT_FOUND               = 0x801F0016; // FLT_E_CONTEXT_ALLOCATION_NOT_FOUND Context allocation is not registered with the specified pool type and tag
    const uint ERROR_FLT_INVALID_CONTEXT_REGISTRATION               = 0x801F0017; // FLT_E_INVALID_CONTEXT_REGISTRATION Registration was invalid with respect to the require context size, cleanup callback, allocate callback and free callback.
    const uint ERROR_FLT_NAME_CACHE_MISS                            = 0x801F0018; // FLT_E_NAME_CACHE_MISS Request was to cache the file name but the name was not cached, because the operation was in the kernel stax.
    const uint ERROR_FLT_NO_DEVICE_OBJECT                           = 0x801F0019; // FLT_E_NO_DEVICE_OBJECT Device object is not available.
    const uint ERROR_FLT_VOLUME_ALREADY_MOUNTED                     = 0x801F001A; // FLT_E_VOLUME_ALREADY_MOUNTED Volume is already mounted
    const uint ERROR_FLT_ALREADY_ENLISTED                           = 0x801F001B; // FLT_E_ALREADY_ENLISTED
    const uint ERROR_FLT_CONTEXT_ALREADY_LINKED                     = 0x801F001C; // FLT_E_CONTEXT_ALREADY_LINKED
    const uint ERROR_FLT_NO_WAITER_FOR_REPLY                        = 0x801F0020; // FLT_E_NO_WAITER_FOR_REPLY	A reply was intended for a message but nobody was waiting for the reply any longer.  This could be due to a FltReplyTimeout time

    public string[] gaResults;
    public bool gbFKValid = false;
    private static string gsErrorMessage;
    public string gsResults = "";

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, ref IntPtr lpBuffer, uint nSize, IntPtr pArguments);

    [DllImport("kernel32", SetLastError=true)]
    static extern bool CloseHandle(IntPtr hObject);

    public string FKErrorMessage()
    {
      return gsErrorMessage;
    }


    [DllImport("Kernel32", CharSet = CharSet.Auto)]
    public static extern DRIVETYPE GetDriveType(string lpRootPathName);

    public enum DRIVETYPE : uint {
      DRIVE_UNKNOWN     = 0,     // The drive type cannot be determined.
      DRIVE_NO_ROOT_DIR = 1,     // The root path is invalid; for example, there is no volume mounted at the specified path.
      DRIVE_REMOVABLE   = 2,     // The drive has removable media; for example, a floppy drive, thumb drive, or flash card reader.
      DRIVE_FIXED       = 3,     // The drive has fixed media; for example, a hard drive or flash drive.
      DRIVE_REMOTE      = 4,     // The drive is a remote (network) drive.
      DRIVE_CDROM       = 5,     // The drive is a CD-ROM drive.
      DRIVE_RAMDISK     = 6      // The drive is a RAM disk.
    };

    private enum HANDLESTATE : int {
      HANDLE_UNKNOWN = 0,
      HANDLE_FAILED  = 1,
      HANDLE_VALID   = 2
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct REMOTE_NAME_INFO
    {
      // The UNC name
      public IntPtr lpUniversalName;
      // The connection name
      public IntPtr lpConnectionName;
      // The remaining path
      public IntPtr lpRemainingPath;

      [MarshalAs(UnmanagedType.ByValArray, SizeConst=2048)]
      public char[] sUniversalName;
    };

    [DllImport("Mpr")]
    private static extern int WNetGetUniversalName(
        string lpLocalPath,
        uint dwInfoLevel,
        ref REMOTE_NAME_INFO pInfo,
        ref int lpBufferSize);

    /// <summary>
    /// Sorts a path into local or network and, for network paths, splits out host and share. The
    /// return value only says whether the path could be parsed; bIsRemote carries the answer. A
    /// local drive letter returns true with bIsRemote false and empty host and share. Every failure
    /// stores its message both in the shared static gsErrorMessage and in sErrorMessage.
    /// </summary>
    public static bool IsRemote(string sPath, out bool bIsRemote, out string sHost, out string sShare, out string sErrorMessage)
    {
      bIsRemote = false;
      sHost = "";
      sShare = "";
      sErrorMessage = "";

      int iBufferSize;
      int iResults;
      REMOTE_NAME_INFO xRNI;

      // A Linux path ("/...") is local.
      if (sPath.StartsWith("/"))
      {
        return true;
      }

      // Only a drive-letter form ("C:...") or a UNC form ("\\...") is accepted. Anything shorter
      // than two characters is rejected here, before sPath[1] is read.
      if ((sPath.Length < 2) || ((sPath[1] != ':') && (!sPath.StartsWith(@"\\"))))
      {
        gsErrorMessage = "Internal error in IsRemote -- Invalid path: " + sPath;
        sErrorMessage = gsErrorMessage;
        return false;
      }

      if (sPath[1] == ':')
      {
        // Only the two-character root such as "X:" is passed, so the rest of the path plays no
        // part in the drive-type test.
        if (GetDriveType(sPath.Substring(0, 2)) != DRIVETYPE.DRIVE_REMOTE)
        {
          return true;
        }

        xRNI = new REMOTE_NAME_INFO();

        // The buffer size passed in is the marshalled size of the whole struct, including the
        // 2048-character inline array. This lets the function place the name strings inside the
        // same block.
        iBufferSize = Marshal.SizeOf(xRNI);
        // A nonzero result is a Windows error code; it is turned into text with WinErrorMessage.
        iResults = WNetGetUniversalName(sPath, REMOTE_NAME_INFO_LEVEL, ref xRNI, ref iBufferSize);
        if (iResults != 0)
        {
          gsErrorMessage = "Internal error in IsRemote -- WNetGetUniversalName failed (" + WinErrorMessage((uint)iResults) + "): " + sPath;
          sErrorMessage = gsErrorMessage;
          return false;
        }

        // The three pointer fields are not read. The UNC text is taken from the inline character
        // array that follows them.
        string sBuffer = new string( xRNI.sUniversalName );

        // The name ends at the first NUL. IndexOf returns -1 when the array holds no NUL, and
        // Substring then throws.
        iBufferSize = sBuffer.IndexOf((char)0);
        sPath = sBuffer.Substring(0, iBufferSize);

        if (!sPath.StartsWith(@"\\"))
        {
          gsErrorMessage = "Internal error in IsRemote -- Results not a UNC name: " + sPath;
          sErrorMessage = gsErrorMessage;
          return false;
        }
      }

      // From here on the path is in UNC form, either given directly or resolved from a mapped
      // drive letter.
      bIsRemote = true;

      // Splitting "\\host\share\dir" on '\' gives "", "", "host", "share", "dir". At least four
      // parts means both a host and a share are present.
      string[] saParts = sPath.Split('\\');
      if ((!sPath.StartsWith(@"\\")) || (saParts.Length < 4))
      {
        gsErrorMessage = "Internal error in IsRemote -- Improperly formed UNC name: " + sPath;
        sErrorMessage = gsErrorMessage;
        return false;
      }

      // For example, "\\srv\data\x" gives sHost "\\srv" and sShare "\data".
      sHost = @"\\" + saParts[2];
      sShare = @"\" + saParts[3];

      return true;
    }

    /// <summary>
    /// Fallback texts for filter-manager codes, used when the system has no message for them. The
    /// lookup is a linear search by code, so order does not matter. Codes 0x1D to 0x1F have no
    /// entry and fall through to the generic lookup.
    /// </summary>
    private static OtherErrorMessages[] axFltWinerror = {
/*  1 */    new OtherErrorMessages("A handler was not defined by the filter for this operation.", ERROR_FLT_NO_HANDLER_DEFINED),
/*  2 */    new OtherErrorMessages("A context is already defined for this object.", ERROR_FLT_CONTEXT_ALREADY_DEFINED),
/*  3 */    new OtherErrorMessages("Asynchronous requests are not valid for this operation.", ERROR_FLT_INVALID_ASYNCHRONOUS_REQUEST),
/*  4 */    new OtherErrorMessages("Disallow the Fast IO path for this operation.", ERROR_FLT_DISALLOW_FAST_IO),
/*  5 */    new OtherErrorMessages("An invalid name request was made.  The name requested cannot be retrieved at this time.", ERROR_FLT_INVALID_NAME_REQUEST),
/*  6 */    new OtherErrorMessages("Posting this operation to a worker thread for further processing is not safe at this time because it could lead to a system deadlock.", ERROR_FLT_NOT_SAFE_TO_POST_OPERATION),
/*  7 */    new OtherErrorMessages("The Filter Manager was not initialized when a filter tried to register.  Make sure that the Filter Manager is getting loaded as a driver.", ERROR_FLT_NOT_INITIALIZED),
/*  8 */    new OtherErrorMessages("The filter is not ready for attachment to volumes because it has not finished initializing (FltStartFiltering has not been called).", ERROR_FLT_FILTER_NOT_READY),
/*  9 */    new OtherErrorMessages("The filter must cleanup any operation specific context at this time because it is being removed from the system before the operation is completed by the lower drivers.", ERROR_FLT_POST_OPERATION_CLEANUP),
/* 10 */    new OtherErrorMessages("The Filter Manager had an internal error from which it cannot recover, therefore the operation has been failed.  This is usually the result of a filter returning an invalid value from a pre-operation callback.", ERROR_FLT_INTERNAL_ERROR),
/* 11 */    new OtherErrorMessages("The object specified for this action is in the process of being deleted, therefore the action requested cannot be completed at this time.", ERROR_FLT_DELETING_OBJECT),
/* 12 */    new OtherErrorMessages("Non-paged pool must be used for this type of context.", ERROR_FLT_MUST_BE_NONPAGED_POOL),
/* 13 */    new OtherErrorMessages("A duplicate handler definition has been provided for an operation.", ERROR_FLT_DUPLICATE_ENTRY),
/* 14 */    new OtherErrorMessages("The callback data queue has been disabled.", ERROR_FLT_CBDQ_DISABLED),
/* 15 */    new OtherErrorMessages("Do not attach the filter to the volume at this time.", ERROR_FLT_DO_NOT_ATTACH),
/* 16 */    new OtherErrorMessages("Do not detach the filter from the volume at this time.", ERROR_FLT_DO_NOT_DETACH),
/* 17 */    new OtherErrorMessages("An instance already exists at this altitude on the volume specified.", ERROR_FLT_INSTANCE_ALTITUDE_COLLISION),
/* 18 */    new OtherErrorMessages("An instance already exists with this name on the volume specified.", ERROR_FLT_INSTANCE_NAME_COLLISION),
/* 19 */    new OtherErrorMessages("The system could not find the filter specified.", ERROR_FLT_FILTER_NOT_FOUND),
/* 20 */    new OtherErrorMessages("The system could not find the volume specified.", ERROR_FLT_VOLUME_NOT_FOUND),
/* 21 */    new OtherErrorMessages("The system could not find the instance specified.", ERROR_FLT_INSTANCE_NOT_FOUND),
/* 22 */    new OtherErrorMessages("No registered context allocation definition was found for the given request.", ERROR_FLT_CONTEXT_ALLOCATION_NOT_FOUND),
/* 23 */    new OtherErrorMessages("An invalid parameter was specified during context registration.", ERROR_FLT_INVALID_CONTEXT_REGISTRATION),
/* 24 */    new OtherErrorMessages("The name requested was not found in Filter Manager's name cache and could not be retrieved from the file system.", ERROR_FLT_NAME_CACHE_MISS),
/* 25 */    new OtherErrorMessages("The requested device object does not exist for the given volume.", ERROR_FLT_NO_DEVICE_OBJECT),
/* 26 */    new OtherErrorMessages("The specified volume is already mounted.", ERROR_FLT_VOLUME_ALREADY_MOUNTED),
/* 27 */    new OtherErrorMessages("The specified Transaction Context is already enlisted in a transaction", ERROR_FLT_ALREADY_ENLISTED),
/* 28 */    new OtherErrorMessages("The specifiec context is already attached to another object", ERROR_FLT_CONTEXT_ALREADY_LINKED),

/* 32 */    new OtherErrorMessages("No waiter is present for the filter's reply to this message.", ERROR_FLT_NO_WAITER_FOR_REPLY),
};

    public static string FILEKEEPER_PIPENAME       = Branding.SimpleProductName + "ServicePipe";
    public static string FILEKEEPER_TESTPIPENAME   = Branding.SimpleProductName + "ServiceTestPipe";
    public static string FILEKEEPER_MONITORPIPE    = Branding.SimpleProductName + "MonitorPipe";

    /// <summary>
    /// Returns readable text for a Windows or filter-manager error code. The system message table
    /// is tried first, then the filter table above, then FKTargets.rs_strerror.
    /// </summary>
    public static string WinErrorMessage(uint errorCode)
    {
      IntPtr lpMsgBuf = IntPtr.Zero;

      // With ALLOCATE_BUFFER the system allocates the text and stores its address in lpMsgBuf. The
      // call returns the character count, and 0 on failure.
      uint dwChars = FormatMessage(
        0x00000100 /* FORMAT_MESSAGE_ALLOCATE_BUFFER */ | 0x00001000 /*FORMAT_MESSAGE_FROM_SYSTEM*/ | 0x00000200 /* FORMAT_MESSAGE_IGNORE_INSERTS */,
        IntPtr.Zero,
        errorCode,
        0,  // Default language
        ref lpMsgBuf,
        0, 
        IntPtr.Zero);

      if ((dwChars == 0) || (IntPtr.Zero == lpMsgBuf))
      {
        // Failed to get the Windows system's message, try ourselves...
        if ( ((errorCode & 0x0FFFFFFF)>>16) == FACILITY_USERMODE_FILTER_MANAGER)
        {
          foreach (OtherErrorMessages oErr in axFltWinerror)
          {
            if (oErr.iErrorCode == errorCode)
              return oErr.sMessage;
          }
        }

        return new string(FKTargets.rs_strerror((int)errorCode));
      }

      // The count from FormatMessage is used as the length, so no terminator is needed.
      string sBuffer = Marshal.PtrToStringAuto(lpMsgBuf, (int)dwChars);

      // The buffer was allocated by FormatMessage and is freed here once the text has been copied
      // into a managed string.
      FKTargets.LocalFree(lpMsgBuf);

      // System messages end in CR/LF, which Trim removes.
      return sBuffer.Trim();
    }
  }
}
