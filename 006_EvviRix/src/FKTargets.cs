using System;
using System.Runtime.InteropServices;

namespace EvviRix
{
  /// <summary>
  /// Data-vault table access, the Win32 calls the library makes, and (in FKTargets.Codec.cs) the
  /// compression, encryption and delta functions of the version files.
  /// </summary>
  public static partial class FKTargets
  {
    [DllImport("kernel32.dll")]
    public static extern IntPtr LocalFree(IntPtr hMem);
  }
}
