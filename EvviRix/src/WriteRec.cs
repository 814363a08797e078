using System;
using System.Collections.Generic;

namespace EvviRix
{
    /// <summary>
    /// One write to an open file: iLength bytes at iOffset, at TimestampUtc. While a patch is made,
    /// a write the driver reports also carries the bytes it wrote (bData) and whether they have gone
    /// into the patch (bDataWritten).
    /// </summary>
    public class WriteRec
    {
        public long iOffset;
        public long iLength;
        public DateTime TimestampUtc;
        public byte[] bData = new byte[0];
        public bool bDataWritten;

        public WriteRec()
        {
        }

        /// <summary>
        /// A record of the driver's WriteRecords file: the offset and the time are 48-bit values split
        /// into 32 and 16 bits, the time in milliseconds since 1601 UTC.
        /// </summary>
        public WriteRec(BINARY_WRITE_RECORD xRecord)
        {
            iOffset = xRecord.iOffset32 | ((long)xRecord.iOffset16 << 32);
            iLength = xRecord.iLength;
            TimestampUtc = DateTime.FromFileTimeUtc((xRecord.dTime32 | ((long)xRecord.dTime16 << 32)) * 10000);
        }

        public override bool Equals(object xOther)
        {
            WriteRec xRec = xOther as WriteRec;
            return xRec != null && xRec.iOffset == iOffset && xRec.iLength == iLength && xRec.TimestampUtc == TimestampUtc;
        }

        public override int GetHashCode()
        {
            return iOffset.GetHashCode() ^ iLength.GetHashCode() ^ TimestampUtc.GetHashCode();
        }
    }

    /// <summary>
    /// Orders write records by offset, then length, then time: of the records at one offset the
    /// longest comes last.
    /// </summary>
    public class WriteRecComparer : IComparer<WriteRec>
    {
        public int Compare(WriteRec x, WriteRec y)
        {
            if (x.iOffset != y.iOffset)
                return x.iOffset.CompareTo(y.iOffset);
            if (x.iLength != y.iLength)
                return x.iLength.CompareTo(y.iLength);
            return x.TimestampUtc.CompareTo(y.TimestampUtc);
        }
    }

    /// <summary>
    /// The flags the driver gives for an open file in its Backup reply.
    /// </summary>
    [Flags]
    public enum OFPContextFlags : uint
    {
        // the driver knows the program that writes the file; WaitForQuiescence then always waits
        OFPFL_KnownWriter = 0x1,
    }
}
