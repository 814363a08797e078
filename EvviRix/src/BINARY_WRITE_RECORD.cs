using System;
using System.Runtime.InteropServices;

namespace EvviRix {
    /// <summary>
    /// Pack=2 gives a 16-byte layout with no gaps, so the record can be read and written as raw
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=2)]
    public struct BINARY_WRITE_RECORD {
        /// <summary>
        /// The time and the offset are each split into a 32-bit low part and a 16-bit high part,
        /// giving 48-bit values.
        /// </summary>
        public UInt32    dTime32;
        public UInt16    dTime16;
        public UInt32    iOffset32;
        public UInt16    iOffset16;
        public int       iLength;
    }
}
