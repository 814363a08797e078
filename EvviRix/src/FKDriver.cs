/*
 * Opens the kernel filter communication port "\FKDriverPort" when constructed, sends Unicode text
 * commands through it, and keeps each reply both as one trimmed string and as an array of lines.
 * The constructor connects and wraps the raw port handle in a SafeFileHandle with an extra
 * reference; ExecuteCommand and Close both work through that wrapped handle, so they depend on the
 * constructor's connect having succeeded. Success only inspects the first character of the most
 * recent stored result. Error text comes from FKIoControl.WinErrorMessage.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace EvviRix
{
  public class FKDriver
  {
    /// <summary>
    /// Sequential layout keeps the fields in declared order so the struct can be passed by
    /// reference to FilterGetMessage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FILTER_MESSAGE_HEADER
    {
      public uint ReplyLength;
      public ulong MessageId;
      public int iHandle;
      public int iLength;
      public Int64 iOffset;
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct FILTER_REPLY_HEADER
    {
      public int Status;
      public ulong MessageId;
      public int ReturnStatus;
    };

   /// <summary>
   /// True only while the wrapper holds a handle that is neither invalid nor closed; a zero handle
   /// counts as invalid for SafeFileHandle.
   /// </summary>
   public bool gbFKValid
    {
      get {
        return !ghSafeHandle.IsInvalid && !ghSafeHandle.IsClosed;
      }
    }
    public IntPtr ghHandle = System.IntPtr.Zero;
    /// <summary>
    /// Starts out wrapping a zero handle so the IsInvalid and IsClosed checks work before any
    /// connect succeeds.
    /// </summary>
    public SafeFileHandle ghSafeHandle = new SafeFileHandle(System.IntPtr.Zero, true);
    public string gsResults = "";
    /// <summary>
    /// Set by DangerousAddRef in the constructor; Close releases the reference only when this is
    /// true.
    /// </summary>
    private bool gbSafeHandleReference = false;
    public string[] gaResults;

#region -- Windows API --

    [DllImport("fltlib", CharSet = CharSet.Auto)]
    public static extern int FilterConnectCommunicationPort(
      string                              lpPortName,
      uint                                dwOptions,
      IntPtr                              lpContext,
      uint                                dwSizeOfContext,
      uint                                lpSecurityAttributes,
      out IntPtr                          hPort);

    [DllImport("fltlib", CharSet = CharSet.Auto)]
    public static extern int FilterGetDosName(
      string                              lpVolumeName,
      StringBuilder lpDosName,
      int                                 dwDosNameBufferSize);

    [DllImport("fltlib")]
    public unsafe static extern int FilterSendMessage(
      IntPtr                              hPort,
      void*                               lpInBuffer,
      int                                 dwInBufferSize,
      void*                               lpOutBuffer,
      int                                 dwOutBufferSize,
      out int                             lpBytesReturned);

    [DllImport("fltlib", CharSet = CharSet.Auto)]
    public unsafe static extern uint FilterGetMessage(
      /* _In_ */ IntPtr                       hPort,
      /* _In_out_bytecap_(dwMessageBufferSize) */ ref FILTER_MESSAGE_HEADER lpMessageBuffer,
      /* _In_ */ int                                   dwMessageBufferSize, // size of FILTER_MESSAGE_HEADER,
      /* _Inout_opt_ */ IntPtr                         lpOverlapped);

    [DllImport("fltlib", CharSet = CharSet.Auto)]
    public unsafe static extern uint FilterGetMessage(
      /* _In_ */ IntPtr                       hPort,
      /* _In_out_bytecap_(dwMessageBufferSize) */ IntPtr                  lpMessageBuffer,
      /* _In_ */ int                                   dwMessageBufferSize, // sizeof(FILTER_MESSAGE_HEADER)
      /* _Inout_opt_ */ IntPtr                         lpOverlapped);

    [DllImport("fltlib", CharSet = CharSet.Auto)]
    public static extern uint FilterReplyMessage(
      /* _In_ */ IntPtr                       hPort,
      /* _In_bytecount_(dwMessageBufferSize) */ ref FILTER_REPLY_HEADER lpMessageReply,
      /* _In_ */ int                                   dwMessageBufferSize);
      /* sizeof(FILTER_REPLY_HEADER) */

    [DllImport("fltlib", CharSet = CharSet.Auto)]
    public static extern uint FilterReplyMessage(
      /* _In_ */ IntPtr                       hPort,
      /* _In_bytecount_(dwMessageBufferSize) */ IntPtr lpMessageReply,
      /* _In_ */ int                                   dwMessageBufferSize);
      /* sizeof(FILTER_REPLY_HEADER) */

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

#endregion
    public FKDriver() {
      int iErr = -1;

      gsResults = "? Initializing... ";
      iErr = FKDriver.FilterConnectCommunicationPort("\\FKDriverPort", // lpPortName,
                                                      0,               // dwOptions,
                                                      IntPtr.Zero,     // lpContext,
                                                      0,               // dwSizeOfContext,
                                                      0,               // lpSecurityAttributes,
                                                      out ghHandle);   // hPort);

      // Created with ownsHandle true, so closing the wrapper also closes the port handle.
      ghSafeHandle = new SafeFileHandle(ghHandle, true);

      if ((iErr != 0) || ghSafeHandle.IsInvalid)
      {
        // This HRESULT is reported as the driver being unavailable; any other failure code gets
        // the system's message text appended.
        if (unchecked((int)0x80070002) == iErr)
          gsResults = "? The Driver is not available";
        else
          gsResults = "? Failed to connect to the Driver: " + EvviRix.FKIoControl.WinErrorMessage((uint)iErr);

        // On failure the result array holds just the message, and the handle stays invalid, so
        // ExecuteCommand returns false.
        gaResults = new string[]{gsResults};

        return;
      }

      // Adds a reference so the handle stays alive while its raw value is passed to
      // FilterSendMessage through DangerousGetHandle.
      ghSafeHandle.DangerousAddRef(ref gbSafeHandleReference);
    }

    /// <summary>
    /// The finalizer relies on Close swallowing every exception.
    /// </summary>
    ~FKDriver()
    {
      Close();
    }

    public void Close()
    {
      try {
        if (gbFKValid) 
        {
          if (!ghSafeHandle.IsInvalid && !ghSafeHandle.IsClosed) 
          {
              ghSafeHandle.Close();
          }
          // Drops the constructor's reference; SafeHandle frees the port only after both the close
          // and this release have happened.
          if (gbSafeHandleReference)
              ghSafeHandle.DangerousRelease();
        }
      }
      catch { }
    }

    public unsafe bool ExecuteCommand(string sCommand)
    {
      if (ghSafeHandle.IsInvalid)
        return false;

      UnicodeEncoding textConverter = new UnicodeEncoding();
      // 65534 bytes holds up to 32767 UTF-16 characters of reply.
      Byte[] sCmdOut = new Byte[2* 32767 ];

      int iReturnCode = -1;
      int iBytesReturned;

      // Pins both arrays so the native call receives stable pointers. The input size is the UTF-16
      // byte count, so "abc" is sent as 6 bytes.
      fixed (byte* pIn = textConverter.GetBytes(sCommand), pOut = sCmdOut)
      {
        iReturnCode = FilterSendMessage(
            ghSafeHandle.DangerousGetHandle(),
            pIn,
            textConverter.GetByteCount(sCommand),
            pOut,
            sCmdOut.Length,
            out iBytesReturned);

        // A nonzero HRESULT is stored in gsResults and then thrown, so gaResults keeps its
        // previous value.
        if (0 != iReturnCode)
        {
          gsResults = "? Access to the Driver is not available: " + EvviRix.FKIoControl.WinErrorMessage((uint)iReturnCode);

          throw new Exception(gsResults);
        }

        // Decodes only the bytes the driver reported, not the whole buffer.
        string sCmdLine = new string(textConverter.GetChars(sCmdOut, 0, iBytesReturned));
        gsResults = sCmdLine.Trim();
      }

      // Normalises line endings before splitting: "+ok\r\nx" becomes "+ok\n\nx", then "+ok\nx",
      // then ["+ok", "x"].
      gaResults = gsResults.Replace('\r','\n').Trim().Replace("\n\n","\n").Split('\n');

      return true;

    }

    public bool Success()
    {
      // An empty result counts as failure; only a leading '+' counts as success.
      return gsResults.Length > 0 && gsResults[0] == '+';
    }

  };

}
