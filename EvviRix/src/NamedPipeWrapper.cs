using System;
using System.Text;

namespace EvviRix
{
  /// <summary>
  /// Client end of the service pipes. A message is its UTF-8 bytes after their length as a 4-byte
  /// little-endian integer; each request gets one reply.
  /// </summary>
  public sealed class NamedPipeWrapper
  {
    /// <summary>
    /// Connects to the pipe sName on this machine, for writing only when bWriteOnly. Throws an
    /// InterProcessIOException when no server has the pipe.
    /// </summary>
    public static PipeHandle ConnectToPipe(string sName, bool bWriteOnly)
    {
      PipeHandle hPipe = new PipeHandle();
      hPipe.Handle = NamedPipeNative.CreateFile(sName, bWriteOnly);
      if (hPipe.Handle == NamedPipeNative.INVALID_HANDLE_VALUE)
      {
        InterProcessIOException ex = new InterProcessIOException("The pipe " + sName + " is not available.");
        ex.ErrorCode = NamedPipeNative.GetLastError();
        ex.IsServerAvailable = false;
        throw ex;
      }
      return hPipe;
    }

    public static void Write(PipeHandle hPipe, string sText)
    {
      byte[] abText = Encoding.UTF8.GetBytes(sText);
      byte[] abWritten = new byte[4];
      if (!NamedPipeNative.WriteFile(hPipe.Handle, BitConverter.GetBytes(abText.Length), 4, abWritten, 0)
        || !NamedPipeNative.WriteFile(hPipe.Handle, abText, (uint)abText.Length, abWritten, 0))
      {
        throw Failed("write to");
      }
    }

    /// <summary>Reads one message; one longer than iMaxBytes is refused.</summary>
    public static string Read(PipeHandle hPipe, int iMaxBytes)
    {
      byte[] abLength = new byte[4];
      byte[] abRead = new byte[4];
      if (!NamedPipeNative.ReadFile(hPipe.Handle, abLength, 4, abRead, 0))
      {
        throw Failed("read from");
      }
      int iLength = BitConverter.ToInt32(abLength, 0);
      if (iLength < 0 || iLength > iMaxBytes)
      {
        throw new InterProcessIOException("The pipe message of " + iLength + " bytes is over " + iMaxBytes + ".");
      }
      byte[] abText = new byte[iLength];
      if (!NamedPipeNative.ReadFile(hPipe.Handle, abText, (uint)iLength, abRead, 0))
      {
        throw Failed("read from");
      }
      return Encoding.UTF8.GetString(abText);
    }

    public static void Close(PipeHandle hPipe)
    {
      NamedPipeNative.CloseHandle(hPipe.Handle);
      hPipe.Handle = NamedPipeNative.INVALID_HANDLE_VALUE;
    }

    static InterProcessIOException Failed(string sWhat)
    {
      InterProcessIOException ex = new InterProcessIOException("Failed to " + sWhat + " the pipe.");
      ex.ErrorCode = NamedPipeNative.GetLastError();
      return ex;
    }
  }
}
