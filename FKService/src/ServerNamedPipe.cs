/*
 * Runs a server-side named pipe on a background thread that answers one request per client
 * connection: it waits for a client, reads a string, writes back the reply from
 * FKTestConnection.FKTest, disconnects and waits again while Listen stays true. The constructor
 * builds the ServerPipeConnection and the thread, and Start must be called afterwards to run the
 * loop. Close clears Listen, closes the connection and disposes, which aborts and joins the
 * thread. Read or write failures are logged and the loop moves on to the next client, while any
 * other exception ends the loop and the finally block closes the pipe.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows.Forms;

using EvviRix;
using System.Threading;

namespace FKService
{
    public sealed class ServerNamedPipe : IDisposable
    {
        /// <summary>
        /// Loop flag, cleared by Close so the listener does not wait for another client after the
        /// current one.
        /// </summary>
        internal bool Listen = true;
        internal System.Threading.Thread PipeThread;
        internal ServerPipeConnection PipeConnection;

        /// <summary>
        /// Set to the construction time; no code in this class changes it afterwards.
        /// </summary>
        internal System.DateTime LastAction;

        private bool disposed = false;

        // general purpose test pipe for communications testing and possible integration
        void TestPipeListener()
        {
            // Log prefix of process id and thread id, so ids 1234 and 56 give "[1234:56]".
            string Header = "[" + FKService.GetCurrentProcessId().ToString() + ":" + FKService.GetCurrentThreadId().ToString() + "]";

            string LogText = "";
            CheckIfDisposed();

            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            try
            {
                if (FKLogging.DebugMessages()) FKLogging.FKLog("FKTestThread",Header + "Starting pipe " + PipeConnection.NativeHandle.ToString(), FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Miscellaneous);
                Connect();
                while (Listen)
                {
                    // A failed read clears this so no reply is written, but the pipe is still
                    // disconnected below.
                    bool OkToWrite = true;
                    string Res = "";
                    try
                    {
                        Res = PipeConnection.Read();
                        // Requests other than "Health" are logged, and only when debug messages
                        // are enabled.
                        if (Res != "Health" && FKLogging.DebugMessages()) FKLogging.FKLog("FKTestThread",Header + "Request to pipe " + PipeConnection.NativeHandle.ToString() + ": " + Res, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Miscellaneous);
                    }
                    catch (Exception ex)
                    {
                        FKLogging.FKLog("FKTestThread","ServerNamedPipe TestPipeListener exception: " + ex.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Miscellaneous);
                        OkToWrite = false;
                    }
                    if (OkToWrite)
                    {
                        try
                        {
                            PipeConnection.Write(FKTestConnection.FKTest(Res));
                        }
                        catch (Exception ex)
                        {
                            FKLogging.FKLog("FKTestThread","ServerNamedPipe TestPipeListener exception: " + ex.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Miscellaneous);

                            OkToWrite = false;
                        }
                    }
                    // Each connection carries one read and one reply; disconnecting and calling
                    // Connect again makes the loop wait for the next client.
                    PipeConnection.Disconnect();
                    if (Listen) Connect();
                }
            }
            catch (ThreadAbortException ex)
            {
                // do not show stack when closing connection
                if (Listen) LogText = LogText + "ServerNamedPipe ThreadAbortException exception: " + ex.Message;
            }
            catch (ThreadStateException ex)
            {
                LogText = LogText + "ServerNamedPipe ThreadStateException exception: " + ex.Message;
                // this exception also happens when explicitly aborting thread
            }
            catch (Exception ex)
            {
                LogText = LogText + "ServerNamedPipe TestPipeListener exception: " + ex.Message;
            }
            finally
            {
                // Errors gathered in LogText are logged once, then Close stops the loop and
                // disposes this object.
                if (LogText.Length > 0)
                    FKLogging.FKLog(
                        "FKTestThread",
                        LogText, 
                        FKLogging.SEVERITY.Error,
                        FKLogging.CATEGORY.Miscellaneous);

                // do manually because we want service connection to stay up.
                Close();
            }
        }


        internal ServerNamedPipe(
            string name,
            uint outBuffer,
            uint inBuffer,
            int maxReadBytes,
            uint inOpenMode)
        {
            PipeConnection = new ServerPipeConnection(name, outBuffer, inBuffer, maxReadBytes, inOpenMode);

            // Only open mode 3 is accepted, and any other value throws ArgumentException.
            if (inOpenMode == 3)
            {
                PipeThread = new Thread(new ThreadStart(TestPipeListener)); // general purpose pipe allowing for future integration
                PipeThread.Name = Branding.ShortProductName + " Test Pipe Thread " + this.PipeConnection.NativeHandle.ToString();
            }
            else throw new ArgumentException("Bad OpenMode in ServerNamedPipe");
            // A background thread does not keep the process alive when foreground threads end.
            PipeThread.IsBackground = true;
            LastAction = DateTime.Now;
        }


        internal void Connect()
        {
            CheckIfDisposed();
            PipeConnection.Connect();
        }

        // closes thread
        internal void Close()
        {
            CheckIfDisposed();
            Listen = false; // will exit thread before reading next pipe location on close
            if (FKLogging.DebugMessages()) FKLogging.FKLog("Closing pipe " + this.PipeConnection.NativeHandle.ToString(), FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Miscellaneous);
            // The connection is closed before Dispose, which disposes it again and then aborts the
            // thread; exceptions from Dispose are discarded.
            PipeConnection.Close();
            try
            {
                Dispose();
            }
            catch { }
        }
        internal void Start()
        {
            CheckIfDisposed();
            // Start may be called only once per instance, since a Thread cannot be restarted.
            PipeThread.Start();
        }

        void CheckIfDisposed()
        {
        }

        public void Dispose()
        {
            try
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }
            catch { }
        }

        void Dispose(bool disposing)
        {
            // The disposed flag makes later calls no-ops, so Close, Dispose and the finalizer can
            // all reach this method.
            if (!this.disposed)
            {
                // spurious exceptions at shutdown come from here
                // "Exception was thrown: System.ObjectDisposedException: Cannot access a disposed object.\r\nObject name: 'SafeNamedPipeHandle'."
                try
                {
                    PipeConnection.Dispose();
                }
                catch { }

                if (PipeThread != null)
                {
                    try
                    {
                        // Abort raises ThreadAbortException in the listener, which logs nothing
                        // for it once Listen is false; Join then waits for the thread to end.
                        PipeThread.Abort();
                        PipeThread.Join();
                    }
                    catch { }
                }
            }
            this.disposed = true;
        }

        ~ServerNamedPipe()
        {
            // The disposing argument is not checked, so the finalizer runs the same connection and
            // thread cleanup as Dispose.
            Dispose(false);
        }

    } // end class ServerNamedPipe
} // end namespace
