using System;
using System.Runtime.InteropServices;

namespace EvviRix {
    /// <summary>
    /// The GUID is the standard COM IPersistFile; members through Save are declared in vtable order.
    /// </summary>
    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown) ]
    public interface IPersistFile {
        void GetClassID(out Guid pClassID);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, int dwMode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
    }
} // namespace EvviRix
