using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;

namespace EvviRix
{
  /// <summary>
  /// The pipe calls of kernel32 that the client end of a pipe makes (CreateFile, ReadFile, WriteFile,
  /// CloseHandle, GetLastError), done with System.IO.Pipes: a handle is the key of an open client stream.
  /// </summary>
  public sealed class NamedPipeNative
  {
    public const uint ERROR_FILE_NOT_FOUND = 2;
    public const uint ERROR_INVALID_HANDLE = 6;
    public const uint ERROR_BROKEN_PIPE = 109;
    public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    // How long CreateFile waits for a server that has the pipe.
    const int CONNECT_TIMEOUT_MS = 1000;

    static readonly Dictionary<int, NamedPipeClientStream> gaPipes = new Dictionary<int, NamedPipeClientStream>();
    static int giLastHandle = 0;
    [ThreadStatic] static uint giLastError;

    /// <summary>
    /// Opens the pipe sName on this machine. Returns INVALID_HANDLE_VALUE and sets ERROR_FILE_NOT_FOUND
    /// when no server has the pipe.
    /// </summary>
    public static IntPtr CreateFile(string sName, bool bWriteOnly)
    {
      NamedPipeClientStream xPipe = new NamedPipeClientStream(".", sName,
        bWriteOnly ? PipeDirection.Out : PipeDirection.InOut);
      try
      {
        xPipe.Connect(CONNECT_TIMEOUT_MS);
      }
      catch (Exception)
      {
        xPipe.Dispose();
        giLastError = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
      }
      lock (gaPipes)
      {
        gaPipes[++giLastHandle] = xPipe;
        giLastError = 0;
        return new IntPtr(giLastHandle);
      }
    }

    /// <summary>
    /// Writes iCount bytes of abBuffer; abWritten gets the count written (4 bytes). The last argument
    /// stands for the OVERLAPPED pointer and must be 0.
    /// </summary>
    public static bool WriteFile(IntPtr hPipe, byte[] abBuffer, uint iCount, byte[] abWritten, uint iOverlapped)
    {
      NamedPipeClientStream xPipe = Find(hPipe);
      if (xPipe == null)
        return false;
      try
      {
        xPipe.Write(abBuffer, 0, (int)iCount);
        xPipe.Flush();
      }
      catch (IOException)
      {
        giLastError = ERROR_BROKEN_PIPE;
        return false;
      }
      BitConverter.GetBytes(iCount).CopyTo(abWritten, 0);
      return true;
    }

    /// <summary>
    /// Reads iCount bytes into abBuffer; abRead gets the count read (4 bytes). Fails with
    /// ERROR_BROKEN_PIPE when the server closes the pipe first.
    /// </summary>
    public static bool ReadFile(IntPtr hPipe, byte[] abBuffer, uint iCount, byte[] abRead, uint iOverlapped)
    {
      NamedPipeClientStream xPipe = Find(hPipe);
      if (xPipe == null)
        return false;
      int iDone = 0;
      try
      {
        while (iDone < iCount)
        {
          int iRead = xPipe.Read(abBuffer, iDone, (int)iCount - iDone);
          if (iRead == 0)
            break;
          iDone += iRead;
        }
      }
      catch (IOException)
      {
      }
      BitConverter.GetBytes(iDone).CopyTo(abRead, 0);
      if (iDone < iCount)
      {
        giLastError = ERROR_BROKEN_PIPE;
        return false;
      }
      return true;
    }

    public static bool CloseHandle(IntPtr hPipe)
    {
      NamedPipeClientStream xPipe = Find(hPipe);
      if (xPipe == null)
        return false;
      lock (gaPipes)
        gaPipes.Remove(hPipe.ToInt32());
      xPipe.Dispose();
      return true;
    }

    /// <summary>The error of this thread's last failed call.</summary>
    public static uint GetLastError()
    {
      return giLastError;
    }

    static NamedPipeClientStream Find(IntPtr hPipe)
    {
      NamedPipeClientStream xPipe;
      lock (gaPipes)
        if (gaPipes.TryGetValue(hPipe.ToInt32(), out xPipe))
          return xPipe;
      giLastError = ERROR_INVALID_HANDLE;
      return null;
    }
  }
}
