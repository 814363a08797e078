using System;
using System.Collections.Generic;

namespace EvviRix
{
  /// <summary>
  /// A file list being built: the list so far ("C|path" for files kept by the file protection
  /// policies, "O|path" for open files), the drives scanned, the file being looked at and whether the
  /// list is complete. Lives where it is built; a caller in another process polls it over IPC remoting
  /// and can set gbAbort.
  /// </summary>
  public class FKBuildFileListParameters : MarshalByRefObject
  {
    public List<string> gaFiles = new List<string>();
    public List<string> gaDrives = new List<string>();
    public string gsCurrentFile = "";
    public bool gbAbort;
    public bool gbListComplete;
  }

  /// <summary>
  /// Registered by the service beside FKBuildFileList for the sync calls of the configuration wizard.
  /// </summary>
  public class FKSyncIpc : MarshalByRefObject
  {
  }
}
