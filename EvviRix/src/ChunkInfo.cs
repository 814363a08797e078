using System;

namespace EvviRix
{
    /// <summary>
    /// One set of baseline or patch chunks, as CopyOFPFile.GetChunks groups the chunk files: the ones
    /// of one timestamp, chunk count, key and kind. What kind of set it is comes from its first chunk.
    /// </summary>
    public class ChunkInfo
    {
        public string[] asChunks;
        public FKFilename[] afkChunks;
        public bool bIsComplete;
        public DateTime dCreatedUtc;
        public DateTime dWrittenUtc;
        public string sPrefix;
        // Set by the cleanup: the set goes as a whole, its open transactions, the baseline a patch set rests on.
        public bool bDeleteSeries;
        public int iPendingTransactions;
        public ChunkInfo xBaselineChunk;

        public bool bIsOFPBaseline
        {
            get { return afkChunks[0].IsOFPBaseline; }
        }

        public bool bIsOFPBaselineMarker
        {
            get { return afkChunks[0].IsOFPBaselineMarker; }
        }

        public bool bIsPatch
        {
            get { return afkChunks[0].IsPatchFile; }
        }

        public bool bIsPatchMarker
        {
            get { return afkChunks[0].IsOFPPatchMarker; }
        }

        public DateTime dTimestampUtc
        {
            get { return afkChunks[0].TimestampUtc; }
        }
    }

    /// <summary>
    /// Called by CopyOFPFile.UnChunk after each chunk with the bytes it wrote; false stops it.
    /// </summary>
    public delegate bool UnChunkProgress(int iBytesWritten);
}
