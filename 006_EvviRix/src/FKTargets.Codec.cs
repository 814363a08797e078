using System;
using System.ComponentModel;

namespace EvviRix
{
  public static partial class FKTargets
  {
    /// <summary>
    /// Text for an rs_* result code, or for a Windows error code.
    /// </summary>
    public static char[] rs_strerror(int iError)
    {
      return new Win32Exception(iError).Message.ToCharArray();
    }
  }
}
