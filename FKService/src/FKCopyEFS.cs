using System;
using System.Threading;
using EvviRix;

namespace FKService
{
  /// <summary>
  /// The copy of EFS-encrypted files; ghEFSHandle (FKTestConnection.cs) is its handle to the driver,
  /// which OnStop closes.
  /// </summary>
  public partial class FKCopyEFS
  {
    /// <summary>
    /// Thread body of the EFS thread. EFS has no counterpart on Linux: no encrypted file comes to
    /// copy and no EFS handle is opened, so the thread says so once and ends with the service (OnStop
    /// aborts it, or it sees gbRunning false).
    /// </summary>
    public static void FKEFSThread ()
    {
      if (ghEFSHandle == IntPtr.Zero)
        FKLogging.FKLog ( "FKEFSThread", Strings.FKCopy_103, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Copy );
      while (FKService.gbRunning)
        Thread.Sleep ( 500 );
    } // FKEFSThread
  } // FKCopyEFS
} // namespace FKService
