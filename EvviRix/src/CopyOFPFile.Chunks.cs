using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace EvviRix
{
	public partial class CopyOFPFile
	{
        /// <summary>
        /// Copy the input file opened by InitOFPFile into compressed chunks of CHUNK_SIZE bytes in sOutDir,
        /// named like the baselines PatchChunks makes: &lt;timestamp&gt;_&lt;n&gt;_&lt;count&gt;_B&lt;MD5&gt;_S&lt;size&gt;&lt;ext&gt;.
        /// The timestamp is the file's last write time when the copy starts (LastWriteTimeAtStartOfCopyUtc):
        /// later writes stay in the write records for the next patch.  The driver reports the writes
        /// while the copy runs, and a file that becomes too busy is abandoned (gbTooBusy, no message).
        /// </summary>
        /// <param name="sOutDir">Directory of the chunks</param>
        /// <param name="asChunks">Full pathnames of the chunks</param>
        /// <param name="sErrMessage">Human-readable error message</param>
        /// <param name="xCopyProgress">If given, called after each chunk with iProgressValue raised by one; non-zero cancels</param>
        /// <returns>true if the chunks were made</returns>
        public unsafe bool CopyChunked(string sOutDir, out string[] asChunks, out string sErrMessage,
            FKTargets.CopyProgressCallback xCopyProgress, int iProgressChunks, ref int iProgressValue)
        {
            IntPtr hTargetMap = IntPtr.Zero;
            MD5 xMD5 = new MD5CryptoServiceProvider();
            byte[] bData = new byte[CHUNK_SIZE];
            List<string> asTempFiles = new List<string>(), asMD5 = new List<string>();
            bool bSuccess = false;
            int iChunks = 0;

            sErrMessage = "";
            asChunks = new string[0];
            gbTooBusy = false;

            try
            {
                if (hSafeInputHandle.IsInvalid)
                {
                    throw new Exception("The input file is not open yet.");
                }
                sOutDir = Path.GetFullPath(sOutDir);
                if (!Directory.Exists(sOutDir))
                {
                    throw new Exception("Output directory does not exist: " + sOutDir);
                }

                FileInfo fi = new FileInfo(gsInputFile);
                LastWriteTimeAtStartOfCopyUtc = fi.LastWriteTimeUtc;
                giInfileLength = fi.Length;
                // an empty file is one empty chunk
                iChunks = (int)((giInfileLength + CHUNK_SIZE - 1) / CHUNK_SIZE);
                if (iChunks == 0)
                {
                    iChunks = 1;
                }

                if (giInfileLength > 0)
                {
                    hTargetMap = CreateFileMapping(hSafeInputHandle.DangerousGetHandle(), IntPtr.Zero, PageProtection.Readonly,
                        0, 0, null);
                    if (hTargetMap == IntPtr.Zero)
                    {
                        throw new Exception("CreateFileMapping failed: " + FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error()));
                    }
                }

                // The message thread counts the writes the driver reports, and sets gbTooBusy; the writes
                // are not kept (gbWaiting).
                ResetMessageThread();
                if (!gFK.gbFKValid || !gFK.ExecuteCommand("OFP Notify Enable") || !gFK.Success())
                {
                    throw new Exception("Failed to enable OFP notification by the driver: " + gFK.gsResults);
                }
                gGetMessageThread.Start();

                for (int i = 0; i < iChunks && !gbTooBusy; i++)
                {
                    // CHUNK_SIZE is a multiple of the mapping granularity, so each chunk is one view
                    long lOffset = (long)i * CHUNK_SIZE;
                    int iLength = (int)Math.Min(CHUNK_SIZE, giInfileLength - lOffset);
                    if (iLength > 0)
                    {
                        IntPtr hView = MapViewOfFile(hTargetMap, SECTION_MAP_READ, (uint)(lOffset >> 32), (uint)lOffset, (uint)iLength);
                        if (hView == IntPtr.Zero)
                        {
                            throw new Exception("MapViewOfFile failed: " + FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error()));
                        }
                        Marshal.Copy(hView, bData, 0, iLength);
                        UnmapViewOfFile(hView);
                    }

                    string sTempFile = TempFileLong(sOutDir);
                    asTempFiles.Add(sTempFile);
                    asMD5.Add(MD5String(xMD5, bData, iLength));
                    fixed (byte* pData = bData)
                    {
                        int iRet = FKTargets.rs_compress_buff(new IntPtr(pData), iLength, sTempFile, null);
                        if (iRet != 0)
                        {
                            throw new Exception("Failed to compress chunk " + (i + 1) + " of " + gsInputFile + " - " +
                                new String(FKTargets.rs_strerror(iRet)));
                        }
                    }

                    FKSync.IdleCheck(50, DEFAULT_BUSYTHRESHOLDMSEC);	// give other applications some breathing space
                    if (xCopyProgress != null && xCopyProgress(iProgressChunks, ++iProgressValue, false) != 0)
                    {
                        throw new Exception("Operation cancelled by the user.");
                    }
                }
                bSuccess = !gbTooBusy;
            }
            catch (Exception e)
            {
                sErrMessage = gsPID + "Error copying " + gsInputFile + " to chunks: " + e.Message;
                FKLogging.FKLog(sErrMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
            }

            ResetMessageThread();
            if (gFK.gbFKValid)
            {
                gFK.ExecuteCommand("OFP Notify Disable");
            }
            if (hTargetMap != IntPtr.Zero)
            {
                CloseHandle(hTargetMap);
            }
            if (gbTooBusy)
            {
                FKLogging.FKLog(gsPID + "File became too busy -- baseline of " + gsInputFile + " was abandoned",
                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
            }

            // name the chunks, or remove them all
            try
            {
                string sNameFormat = FKFilename.FilenameTimestamp(LastWriteTimeAtStartOfCopyUtc) + "_{0:" +
                    "".PadLeft(iChunks.ToString().Length, '0') + "}_" + iChunks + "_B{1}_S" + giInfileLength +
                    Path.GetExtension(gsInputFile);
                for (int i = 0; bSuccess && i < asTempFiles.Count; i++)
                {
                    string sDest = Path.Combine(sOutDir, string.Format(sNameFormat, i + 1, asMD5[i]));
                    if (File.Exists(sDest))
                    {
                        File.Delete(sDest);
                    }
                    File.Move(asTempFiles[i], sDest);
                    asTempFiles[i] = sDest;
                }
            }
            catch (Exception e)
            {
                sErrMessage = gsPID + "Error naming the chunks of " + gsInputFile + ": " + e.Message;
                FKLogging.FKLog(sErrMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                bSuccess = false;
            }
            if (!bSuccess)
            {
                foreach (string sFile in asTempFiles)
                {
                    try
                    {
                        File.Delete(sFile);
                    }
                    catch
                    {
                    }
                }
                return false;
            }

            asChunks = asTempFiles.ToArray();
            return true;
        }

        /// <summary>
        /// Execute a patch operation, if continuity between a baseline and its patch chunks can be
        /// verified: sPattern names the last chunk set to apply; the latest complete baseline before it
        /// and the patches from there on are taken from its directory.
        /// </summary>
        /// <param name="sPattern">Pattern or explicit file/chunk reference to find all chunks</param>
        /// <param name="sOutfile">The location to put the resulting file, if any</param>
        /// <param name="xTarget">This owns the key hash of the chunks, if encrypted; null for the local repository</param>
        /// <param name="iVerbose">Above 0, the steps are logged</param>
        /// <param name="sErrMessage">Human-readable error message</param>
        /// <returns>true if successful, false if not.  If there is an error, some chunks may be left over in the file system.</returns>
        public static bool Patch(string sPattern, string sOutfile, FKTarget xTarget, int iVerbose, out string sErrMessage)
        {
            sErrMessage = "";
            try
            {
                ArrayList axLast = GetChunks(Path.GetFullPath(sPattern));
                if (axLast.Count == 0)
                {
                    throw new Exception("No chunks found: " + sPattern);
                }
                ChunkInfo xLast = (ChunkInfo)axLast[axLast.Count - 1];

                // the latest complete baseline up to the last set, and the complete patches after it
                ChunkInfo xBaseline = null;
                List<ChunkInfo> axPatches = new List<ChunkInfo>();
                string sDir = Path.GetDirectoryName(xLast.asChunks[0]);
                foreach (ChunkInfo xChunk in GetChunks(Directory.GetFiles(sDir, "????-??-??_??.??.??.???*")))
                {
                    if (xChunk.dTimestampUtc > xLast.dTimestampUtc || !xChunk.bIsComplete)
                    {
                        continue;
                    }
                    if (xChunk.bIsOFPBaseline && !xChunk.bIsOFPBaselineMarker)
                    {
                        xBaseline = xChunk;
                        axPatches.Clear();
                    }
                    else if (xBaseline != null && xChunk.bIsPatch && !xChunk.bIsPatchMarker)
                    {
                        axPatches.Add(xChunk);
                    }
                }
                if (xBaseline == null)
                {
                    throw new Exception("No complete baseline for " + sPattern);
                }

                // The local repository's chunks need no key, and the temporary chunks no ACL.
                if (xTarget == null)
                {
                    xTarget = new FKTarget();
                    xTarget.OptionSet(FKTargets.TARGET_OPTIONS.IGNORE_SECURITY_FAILURES);
                }

                if (iVerbose > 0)
                {
                    FKLogging.FKLog(gsPID + "Patching " + xBaseline.asChunks[0] + " with " + axPatches.Count + " patches to " + sOutfile,
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                }

                // the patched baseline is made in a temporary directory, with the timestamp of the last patch
                ChunkInfo xResult = xBaseline;
                string sDestDir = "";
                if (axPatches.Count > 0)
                {
                    if (!PatchChunks(axPatches.ToArray(), xBaseline, xTarget, ref sDestDir, false, out sErrMessage))
                    {
                        return false;
                    }
                    string sPrefix = Path.GetFileName(axPatches[axPatches.Count - 1].asChunks[0]).Substring(0, FKFilename.TIMESTAMP_LENGTH);
                    ArrayList axResult = GetChunks(Directory.GetFiles(sDestDir, sPrefix + "_*_B*"));
                    if (axResult.Count != 1)
                    {
                        throw new Exception("INTERNAL ERROR - no patched baseline in " + sDestDir);
                    }
                    xResult = (ChunkInfo)axResult[0];
                }

                if (!UnChunk(xResult, sOutfile, xTarget, out sErrMessage, null))
                {
                    return false;
                }

                if (xResult != xBaseline)
                {
                    foreach (string sChunk in xResult.asChunks)
                    {
                        File.Delete(sChunk);
                    }
                    try
                    {
                        Directory.Delete(sDestDir);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                sErrMessage = gsPID + "Error patching " + sPattern + ": " + e.Message;
                FKLogging.FKLog(sErrMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                return false;
            }

            return true;
        }
	}
}
