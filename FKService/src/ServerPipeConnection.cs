using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

using EvviRix;

namespace FKService
{
    /// <summary>
    /// Server end of a service pipe, with the framing of the clients' NamedPipeWrapper: a message is
    /// its UTF-8 bytes after their length as a 4-byte little-endian integer. One client at a time;
    /// errors come as InterProcessIOException.
    /// </summary>
    public sealed class ServerPipeConnection : IDisposable
    {
        static int giLastHandle = 0;

        readonly NamedPipeServerStream xPipe;
        readonly int iMaxReadBytes;
        readonly int iHandle = Interlocked.Increment(ref giLastHandle);

        /// <summary>The number of this pipe instance, for the log.</summary>
        public int NativeHandle
        {
            get { return iHandle; }
        }

        /// <summary>
        /// Makes the pipe sName; inOpenMode 3 (PIPE_ACCESS_DUPLEX) reads and writes, 1 reads, 2 writes.
        /// A request longer than maxReadBytes is refused.
        /// </summary>
        public ServerPipeConnection(string sName, uint outBuffer, uint inBuffer, int maxReadBytes, uint inOpenMode)
        {
            iMaxReadBytes = maxReadBytes;
            PipeDirection xDirection = inOpenMode == 1 ? PipeDirection.In : inOpenMode == 2 ? PipeDirection.Out : PipeDirection.InOut;
            try
            {
                xPipe = new NamedPipeServerStream(sName, xDirection, 1, PipeTransmissionMode.Byte, PipeOptions.None, (int)inBuffer, (int)outBuffer);
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                throw Failed("create the pipe " + sName, ex);
            }
        }

        /// <summary>Waits for the next client.</summary>
        public void Connect()
        {
            try
            {
                xPipe.WaitForConnection();
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                throw Failed("connect", ex);
            }
        }

        /// <summary>Reads one message of the client.</summary>
        public string Read()
        {
            byte[] abLength = ReadAll(4);
            int iLength = BitConverter.ToInt32(abLength, 0);
            if (iLength < 0 || iLength > iMaxReadBytes)
            {
                throw new InterProcessIOException("The pipe message of " + iLength + " bytes is over " + iMaxReadBytes + ".");
            }
            return Encoding.UTF8.GetString(ReadAll(iLength));
        }

        public void Write(string sText)
        {
            byte[] abText = Encoding.UTF8.GetBytes(sText);
            try
            {
                xPipe.Write(BitConverter.GetBytes(abText.Length), 0, 4);
                xPipe.Write(abText, 0, abText.Length);
                xPipe.Flush();
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                throw Failed("write to", ex);
            }
        }

        /// <summary>Ends the session of the client; the pipe waits for the next one.</summary>
        public void Disconnect()
        {
            try
            {
                if (xPipe.IsConnected)
                    xPipe.Disconnect();
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                throw Failed("disconnect", ex);
            }
        }

        public void Close()
        {
            xPipe.Dispose();
        }

        public void Dispose()
        {
            Close();
        }

        byte[] ReadAll(int iCount)
        {
            byte[] abBuffer = new byte[iCount];
            int iDone = 0;
            try
            {
                while (iDone < iCount)
                {
                    int iRead = xPipe.Read(abBuffer, iDone, iCount - iDone);
                    if (iRead == 0)
                        break;
                    iDone += iRead;
                }
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                throw Failed("read from", ex);
            }
            if (iDone < iCount)
            {
                throw new InterProcessIOException("The client closed the pipe.");
            }
            return abBuffer;
        }

        static InterProcessIOException Failed(string sWhat, Exception ex)
        {
            return new InterProcessIOException("Failed to " + sWhat + " the pipe: " + ex.Message);
        }
    }
}
