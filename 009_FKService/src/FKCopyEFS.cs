using System;
using System.Threading;

namespace FKService
{
  /// <summary>
  /// The copy of EFS-encrypted files; ghEFSHandle (FKTestConnection.cs) is its handle to the driver.
  /// </summary>
  public partial class FKCopyEFS
  {
    /// <summary>Thread body of the EFS thread: runs while the service runs.</summary>
    public static void FKEFSThread ()
    {
      while (FKService.gbRunning)
        Thread.Sleep ( 500 );
    } // FKEFSThread
  } // FKCopyEFS
} // namespace FKService
