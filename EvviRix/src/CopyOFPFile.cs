using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles; 

namespace EvviRix
{
	using HANDLE = IntPtr;

	public partial class CopyOFPFile
	{
		public CopyOFPFile()
		{
			// enable needed privileges so that logging and copying works correctly
			try
			{
				xSecPriv.Enable();
				xBackupPriv.Enable();
			}
			catch (Exception e)
			{
				FKLogging.FKLog("Failed to enable privileges: " + e.ToString(), 
					FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
				// don't exit, as we'll have to fall back to RefreshPolicy, which means
				// this is probably not the local system, or the share was not granted
				// with full privileges.
			}

			// create a memory mapping that is the same file system granularity
            SYSTEM_INFO info = new SYSTEM_INFO();
            GetSystemInfo(ref info);
            // giGranularity stores granularity minus one, used as a bit mask. Example: 64 KiB
            // gives 0xFFFF.
            if (info.dwAllocationGranularity > 0)
				giGranularity = (int)(info.dwAllocationGranularity - 1);

            giBusyThresholdCount = DEFAULT_BUSYTHRESHOLDCOUNT;
            giBusyThresholdMsec = DEFAULT_BUSYTHRESHOLDMSEC;

            RegistryKey parms = null;
            try
            {
                parms = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY);
                // A Local value overrides the shared one. A value that does not parse leaves the
                // default.
                string sValue = ((string)parms.GetValue("LocalBusyThresholdCount", "")).Trim();
                if (sValue.Length == 0)
                    sValue = ((string)parms.GetValue("BusyThresholdCount", "")).Trim();
                if (sValue.Length > 0)
                {
                    int iValue;
                    try
                    {
                        iValue = Int32.Parse(sValue);
                        giBusyThresholdCount = iValue;
                    }
                    catch
                    {
                    }
                }

                sValue = ((string)parms.GetValue("LocalBusyThresholdMsec", "")).Trim();
                if (sValue.Length == 0)
                    sValue = ((string)parms.GetValue("BusyThresholdMsec", "")).Trim();
                if (sValue.Length > 0)
                {
                    try
                    {
                        int iValue = Int32.Parse(sValue);
                        giBusyThresholdMsec = iValue;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (parms != null)
                {
                    parms.Close();
                }
            }

            // The ring holds count+1 stamps, so the oldest slot marks the start of the last count
            // intervals.
            gaLastWrites = new uint[giBusyThresholdCount + 1];		// initialized to 0
            giLastWriteIndex = 0;
        }

        ~CopyOFPFile()
        {
            Close();
        }

        public bool BaselineFile(string sFileIn, out string[] asChunks, out string sErrMessage)
        {
            int iProgressValue = 0;
            return BaselineFile(sFileIn, out asChunks, out sErrMessage, null, 0, ref iProgressValue);
        }

        public bool BaselineFile(string sFileIn, out string[] asChunks, out string sErrMessage, FKTargets.CopyProgressCallback xCopyProgress,
                                 int iProgressChunks, ref int iProgressValue)
        {
            sErrMessage = "";
            asChunks = new string[0];

            // A non-zero return from the progress callback means cancel.
            if (xCopyProgress != null && xCopyProgress(iProgressChunks, iProgressValue, false) != 0)
            {
                sErrMessage = "Operation cancelled by the user.";
                return false;
            }

            try
            {
				string sOFP = Path.GetFullPath(sFileIn);

				// use the driver to duplicate the handle, opening the output file exclusively
                if (!InitOFPFile(sOFP, out sErrMessage))
                {
                    throw new Exception(sErrMessage);
                }

				// get the repository for the output file
				string sRepository = FKPurge.DiskPathToFKPath(sOFP);
				if (!Directory.Exists(sRepository))
				{
					throw new Exception("INTERNAL ERROR - Repository directory does not exist: " +
						sRepository);
				}

				// copy the file (chunked)
				if (!CopyChunked(sRepository, out asChunks, out sErrMessage, xCopyProgress, iProgressChunks, ref iProgressValue))
                {
                    // A too-busy file returns false without logging or an error message.
                    if (gbTooBusy)
                    {
                        return false;
                    }
                    throw new Exception(sErrMessage);
                }
                if (asChunks.Length == 0)
                {
                    throw new Exception("INTERNAL ERROR -- no chunks created?");
                }
				FKLogging.FKLog(gsPID + "Created " + asChunks.Length + " baseline chunks for " + sOFP, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.OFP);

				string sWriteRecs = Path.Combine(sRepository, WRITERECORDS);
                if (File.Exists(sWriteRecs))
                {
                    // truncate the write records file
                    if (!Truncate(LastWriteTimeAtStartOfCopyUtc, out sErrMessage))
                    {
                        throw new Exception("Failed to truncate the WriteRecords file: " + sErrMessage);
                    }

                    // let the driver know that the baseline is created
                    if (!gFK.gbFKValid || !gFK.ExecuteCommand("OFP Baseline") || !gFK.Success())
                    {
                        throw new Exception("Failed to notify driver of baseline completion: " +
                            gFK.gsResults);
                    }
                }
            }
            catch (Exception e)
            {
                // with OFP, the possibility exists that a second baseline process is running.
                // STATUS_ALREADY_COMMITTED will be returned from an open -- this is normal,
                // and has the effect of terminating additional copies of the baselining 
                // program that may be open.  In this situation, quit without a message.

                if (e.Message.IndexOf("STATUS_ALREADY_COMMITTED", 0) < 0)
                {
                    sErrMessage = gsPID + "Error creating baseline of " + sFileIn + ": " + e.Message;
                    FKLogging.FKLog(sErrMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                }
                return false;
            }

            return true;
        }

		/// <summary>
		/// Given the pathname of a binary file containing BINARY_WRITE_RECORD structs,
		/// build a list of WriteRec structs, coalescing them to be continuous in the process.
		/// </summary>
		/// <param name="sFile">A writerecords file</param>
        /// <param name="sErrMessage"></param>
		/// <returns>List of modified WriteRec files.</returns>
        public static ArrayList BuildWriteRecs(string sFile, out DateTime dFirstTimestamp, out DateTime dLastTimestamp,
            out string sErrMessage)
        {
            return BuildWriteRecs(sFile, false, out dFirstTimestamp, out dLastTimestamp, out sErrMessage);
        }

        /// <summary>
        /// Given the pathname of a binary file containing BINARY_WRITE_RECORD structs,
        /// build a list of WriteRec structs, coalescing them to be continuous in the process.
        /// as an ArrayList
        /// </summary>
        /// <param name="sFile">A writerecords file</param>
        /// <param name="bTimestamps">Return all non-timestamp records unsorted and uncoalesced</param>
        /// <param name="dFirstTimestamp">earliest timestamp of the timestamp records in the write records file.</param>
        /// <param name="dLastTimestamp">latest timestamp of all records in the write records file.</param>
        /// <param name="sErrMessage">Human-readable error message -- if "", succeeded</param>
        /// <returns>List of modified WriteRec files.</returns>
        public static unsafe ArrayList BuildWriteRecs(string sFile, bool bTimestamps, 
            out DateTime dFirstTimestamp, out DateTime dLastTimestamp, out string sErrMessage)
        {
            uint iRecordSize = (UInt32)Marshal.SizeOf(typeof(BINARY_WRITE_RECORD));
            WriteRecComparer wrc = new WriteRecComparer();
            List<WriteRec> xTimes = new List<WriteRec>();

			// timestamps out of scope
            dFirstTimestamp = DateTime.MaxValue;
            dLastTimestamp = DateTime.MinValue;
            sErrMessage = "";

			// ensure the thread has reasonable priority so that we don't punish the machine
			if ((int)(Thread.CurrentThread.Priority) > 1)
				Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            try
            {
                FileInfo xInfo = new FileInfo(sFile);
                if (xInfo.Exists == false)
                {
                    throw new FileNotFoundException();
                }

                // check the filesize to ensure that there are an integer number of records
                long iLength = xInfo.Length;
                // The file must hold a whole number of fixed-size records. A partial trailing
                // record means the file is unusable.
                if ((iLength % iRecordSize) != 0)
                {
                    throw new Exception("File is not multiple of " + iRecordSize + " bytes");
                }

                int iRecords = (int)(iLength / iRecordSize);
                // Read all write records into an array of structs in one pass.
                byte[] bFile = File.ReadAllBytes(sFile);
                BINARY_WRITE_RECORD[] aWriteRecs = new BINARY_WRITE_RECORD[iRecords];
                fixed (BINARY_WRITE_RECORD* pDest = aWriteRecs)
                {
                    IntPtr pBuffer = new IntPtr(pDest);
                    // This copies the raw file bytes straight into the struct array. It depends on
                    // the file layout matching BINARY_WRITE_RECORD exactly.
                    Marshal.Copy(bFile, 0, pBuffer, bFile.Length);
                }
                bFile = new byte[0];
                for (int i = 0; i < iRecords; i++)
                {
                    // release time slices
                    Thread.Sleep(0);

                    // get the record
                    BINARY_WRITE_RECORD record = (BINARY_WRITE_RECORD)aWriteRecs[i];

                    // add the record
                    WriteRec xRecord = new WriteRec(record);
                    if (xRecord.TimestampUtc > dLastTimestamp)
                    {
                        dLastTimestamp = xRecord.TimestampUtc;
                    }

                    // A record with zero length and zero offset is a timestamp marker, not a
                    // write. It only widens the first and last time range.
                    if (record.iLength == 0 && record.iOffset32 == 0)
                    {
                        // skip if this was another timestamp
                        if (xRecord.TimestampUtc < dFirstTimestamp)
                        {
                            dFirstTimestamp = xRecord.TimestampUtc;
                        }
                        continue;
                    }

                    xTimes.Add(xRecord);
                }
                aWriteRecs = null;

                if (FKLogging.DebugMessages())
				{
					FKLogging.FKLog(gsPID + sFile + " - " + iLength.ToString("N0") + " bytes, " +
						iRecords.ToString("N0") + " records.  Total non-timestamp write records: " +
						xTimes.Count.ToString("N0"), 
						FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
				}

				// When timestamp records are requested, the caller gets every non-timestamp record
				// unsorted and unmerged. Only the dates are of interest then.
				if (bTimestamps)
				{
					return new ArrayList(xTimes);
				}
				else
				{
					if (xTimes.Count == 0)
					{
						return new ArrayList();
					}
				}

                // Sort all WriteRec class objects and examine them for overlapping in the sorted order.  This
                // makes it easy to determine if a WriteRec class is entirely within another one, and merge it.
                xTimes.Sort(wrc);

                // Coalesce any exact duplicates by comparing everything sequentially,
                // in acending value order.
                WriteRec xLast = xTimes[0];
                List<WriteRec> xTimesMod = new List<WriteRec>();
                xTimesMod.Add(xLast);
                for (int i = 1; i < xTimes.Count; i++)
                {
                    WriteRec xCurrent = (WriteRec)xTimes[i];
                    if (!xCurrent.Equals(xLast))
                    {
                        xTimesMod.Add(xCurrent);
                        xLast = xCurrent;
                    }
                }
                xTimes = xTimesMod;

                // Coalesce any sequential writes that happened at the identical place in the file.  This
                // can result during normal file saves in Word, for example.
                xLast = (WriteRec)xTimes[0];
                xTimesMod = new List<WriteRec>();
                xTimesMod.Add(xLast);
                for (int i = 1; i < xTimes.Count; i++)
                {
                    WriteRec xCurrent = (WriteRec)xTimes[i];
                    // Records at the same offset are adjacent after sorting. The later one, in
                    // sort order, replaces the earlier.
                    if (xCurrent.iOffset == xLast.iOffset)
                    {
                        xTimesMod[xTimesMod.Count - 1] = xCurrent;
                    }
                    else
                    {
                        xTimesMod.Add(xCurrent);
                        xLast = xCurrent;
                    }
                }
                xTimes = xTimesMod;

                // Coalesce any records that insersect (one record starts inside another and runs longer), 
                // extending the earlier record to cover the later one.
                xLast = xTimes[0];
                xTimesMod = new List<WriteRec>();
                xTimesMod.Add(xLast);
                for (int i = 1; i < xTimes.Count; i++)
                {
                    WriteRec xCurrent = (WriteRec)xTimes[i];
                    // two cases -- xLast falls within xCurrent entirely, or xLast overhangs xCurrent
                    if ((xLast.iOffset + xLast.iLength) < xCurrent.iOffset)
                    {
                        xTimesMod.Add(xCurrent);
                        xLast = xCurrent;
                        continue;
                    }
                    if ((xLast.iOffset + xLast.iLength) < (xCurrent.iOffset + xCurrent.iLength))
                    {
                        // This extends the earlier record to the furthest end. Example: 100+50 and
                        // 120+80 become 100+100.
                        xLast.iLength = (Int32) (((xCurrent.iOffset + xCurrent.iLength) - xLast.iOffset));
                    }
                }
                xTimes = xTimesMod;

				if (FKLogging.DebugMessages())
				{
					FKLogging.FKLog(gsPID + "... Final record count: " + xTimes.Count + ", LastWriteTime from " +
                        FKSQLite.DateTimeString(dFirstTimestamp, 3) + " to " + FKSQLite.DateTimeString(dLastTimestamp, 3), 
						FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
				}
            }
            catch (Exception e)
            {
                sErrMessage = gsPID + "Error reading " + sFile + ": " + e.Message;
				FKLogging.FKLog(sErrMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
            }

            // After an exception, xTimes holds whatever was collected so far. Callers tell the two
            // cases apart by checking whether sErrMessage is non-empty.
            ArrayList xList = new ArrayList(xTimes);
            xTimes = null;
            GC.Collect();

            return xList;
        }

        /// <summary>
        /// Check integrity of continuity of list of patches
        /// </summary>
        /// <param name="sCheckFile">Name of the original file that was checked</param>
        /// <param name="sErr">Human-readable error</param>
        /// <returns>true for success, false for failure -- use sErr result</returns>
        public static bool CheckFile(string sCheckFile, out string sErr)
        {
            return CheckFile(sCheckFile, 0, out sErr);
        }

        /// <summary>
        /// Given the original pathname of the file (e.g. c:\folder\file.ext), find its
        /// repository and validate that a continuous list of patches
        /// has been created from the baseline through to its LastWriteTime.
        /// </summary>
        /// <param name="sCheckFile"></param>
        /// <param name="sErr"></param>
        /// <returns></returns>
        public static bool CheckFile(string sCheckFile, int iVerbose, out string sErr)
        {
            sErr = "";

            try
            {
                FileInfo xInfo = new FileInfo(sCheckFile);
                if (!xInfo.Exists)
                {
                    // no versions, no need to verify
                    return true;
                }

                // ensure absolute pathing
                string sCheckFileFull = Path.GetFullPath(sCheckFile);

                // get the repository of the file
                string sOutDir = FKPurge.DiskPathToFKPath(sCheckFileFull);

                return CheckFile(sCheckFile, iVerbose, xInfo.LastWriteTimeUtc, sOutDir, out sErr);
            }
            catch (Exception e)
            {
                sErr = "Unexpected exception: " + e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Given the original pathname of the file (e.g. c:\folder\file.ext) and its
        /// repository, validate that a continuous list of patches
        /// has been created from the baseline through to its LastWriteTime, including
        /// any write records not yet turned into a patch.
        /// </summary>
        /// <param name="sCheckFile">Name of the original file that was checked</param>
        /// <param name="sErr">Human-readable error</param>
        /// <returns>true for success, false for failure -- use sErr result</returns>
        public static bool CheckFile(string sCheckFile, int iVerbose, DateTime dLastWriteTimeUtc, string sOutDir, out string sErr)
        {
            DateTime dLastWrite = DateTime.MinValue;
            DateTime dFirst, dLast;
            ChunkInfo xBaseline = null;
            FKDriver xDriver = null;

            sErr = "";

            // Give the system a bit of time if it needs it
            FKSync.IdleCheck();

            try
            {
                if (!Directory.Exists(sOutDir))
                {
                    sErr = "Repository directory " + sOutDir + " does not exist for " + sCheckFile;
                    return false;
                }
                // scan the files in the output directory to find the set of files baselines and patches

                string[] asFiles = Directory.GetFiles(sOutDir, "????-??-??_??.??.??.???*");
                ArrayList xChunks = GetChunks(asFiles);

                // find the latest baseline set.  A baseline trumps everything else.
                int iLast = xChunks.Count - 1;
                int iBaseline = iLast;
                for (; iBaseline >= 0; iBaseline--)
                {
                    ChunkInfo xChunk = (ChunkInfo)xChunks[iBaseline];
                    if (xChunk.bIsOFPBaseline && xChunk.bIsComplete)
                    {
                        xBaseline = xChunk;
                        break;
                    }
                }
                if (xBaseline == null)
                {
                    sErr = "There is no baseline file available for " + sCheckFile + " (this may be normal)";
                    return false;
                }
                dLastWrite = xBaseline.dTimestampUtc;

                // validate each patch
                for (int i = iBaseline + 1; i <= iLast; i++)
                {
                    ChunkInfo xChunk = (ChunkInfo)xChunks[i];
                    if (xChunk.bIsComplete && xChunk.bIsPatch)
                    {
                        string sFile = xChunk.asChunks[0];
                        if (!PatchHeader(sFile, out dFirst, out dLast, out sErr))
                        {
                            throw new Exception(sErr);
                        }
                        // Each patch has to start within 1 ms of where the previous one ended. A
                        // later start means writes between the two are missing.
                        TimeSpan xSpan = dFirst - dLastWrite;
                        if ((xSpan.TotalMilliseconds) > 1.0)
                        {
                            sErr = "Continuity check failed with " + sFile + "\r\n" +
                                "Expected timestamp " + FKSQLite.DateTimeString(dLastWrite, 3) +
                                ", Got timestamp " + FKSQLite.DateTimeString(dFirst, 3);
                            return false;
                        }
                        dLastWrite = dLast;
                        if (iVerbose > 0)
                        {
                            FKLogging.FKLog("..." +
                                Path.GetFileName(sFile) + " continuity valid: " +
                                FKSQLite.DateTimeString(dFirst, 3) + " to " + FKSQLite.DateTimeString(dLast, 3),
                                FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                        }
                    }
                }

                string sWriteRecs = Path.Combine(sOutDir, WRITERECORDS);
                if (File.Exists(sWriteRecs))
                {
                    // create additional patch files based on any remaining write records
                    xDriver = new FKDriver();
                    // The driver is asked to flush before the file is read, so that the write
                    // records on disk are current.
                    if (!xDriver.gbFKValid || !xDriver.ExecuteCommand(WRITERECORDS) || !xDriver.Success())
                    {
                        throw new Exception("Failed to flush write records via driver: " + xDriver.gsResults);
                    }

					if (iVerbose > 0 && xDriver.gaResults.Length > 1)
						FKLogging.FKLog("...Flushed WriteRecords in continuity check: " + xDriver.gaResults[1], FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);

                    xDriver.Close();
                    xDriver = null;

                    ArrayList axRecs = BuildWriteRecs(sWriteRecs, true, out dFirst, out dLast, out sErr);

                    // An empty list is an error only when a message was set. An empty but valid
                    // file simply continues the check.
                    if (axRecs.Count == 0 && sErr.Length > 0)
                    {
                        throw new Exception(sErr);
                    }

                    TimeSpan xSpan = dFirst - dLastWrite;
                    if (xSpan.TotalMilliseconds > 1.0)
                    {
                        sErr = "Continuity check failed with " + sWriteRecs + "\r\n" +
                            "Expected timestamp " + FKSQLite.DateTimeString(dLastWrite, 3) +
                            ", Got timestamp " + FKSQLite.DateTimeString(dFirst, 3);
                        return false;
                    }
                    dLastWrite = dLast;
                    if (iVerbose > 0)
                    {
                        FKLogging.FKLog("..." +
                            Path.GetFileName(sWriteRecs) + " continuity valid: " +
                            FKSQLite.DateTimeString(dFirst, 3) + " to " + FKSQLite.DateTimeString(dLast, 3),
                            FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                    }
                }

                // Make sure that the original file can be patched to the same last write time as its
                // repository.
                TimeSpan xFinalSpan = dLastWriteTimeUtc - dLastWrite;
                if (xFinalSpan.TotalMilliseconds > 1.0)
                {
                    sErr = "Continuity check failed with " + sCheckFile + "\r\n" +
                        "Expected timestamp " + FKSQLite.DateTimeString(dLastWrite, 3) +
                        ", Got timestamp " + FKSQLite.DateTimeString(dLastWriteTimeUtc, 3);
                    return false;
                }
                if (iVerbose > 0)
                {
                    FKLogging.FKLog("..." + Path.GetFileName(sCheckFile) + " continuity successful through " + 
                        FKSQLite.DateTimeString(dLastWriteTimeUtc, 3), FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                }
            }
            catch (Exception e)
            {
                sErr = "Unexpected exception: " + e.ToString();
                return false;
            }
            finally
            {
                if (xDriver != null)
                {
                    xDriver.Close();
                }
            }

            return true;
        }

        public void Close()
        {
            ResetMessageThread();
            gGetMessageThread = null;

			OFPContextFlags = 0;

            if (bSafeInputHandleRelease)
            {
                try
                {
                    // The reference added in InitOFPFile has to be released before Close can free
                    // the handle.
                    hSafeInputHandle.DangerousRelease();
                    bSafeInputHandleRelease = false;
                }
                catch
                {
                }
            }
            if (!hSafeInputHandle.IsInvalid)
            {
                try
                {
                    hSafeInputHandle.Close();
                    hSafeInputHandle = new SafeFileHandle(IntPtr.Zero, true);
                }
                catch
                {
                }
            }

            if (gFK.gbFKValid)
            {
                try
                {
                    gFK.Close();
                }
                catch
                {
                }
            }

            // release privileges with best effort
            try
            {
                xSecPriv.Revert();
                xBackupPriv.Revert();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Create a record of this set of baseline or patch chunks in OFPChunks so that PurgeCache can
        /// properly work with the Cache.
        /// </summary>
        /// <param name="bIsBaseline">True for a baseline</param>
        /// <param name="sFilename">
        /// Full, original pathname of the source file that these chunks correspond to.  Not related to the chunk
        /// filenames.</param>
        /// <param name="sSIDList">List of SIDs associated with the operation that is being recorded.  Used to
        /// find the right policies and Requests for the operation that was done.  If sSIDList is empty, then
        /// we use the first SID.</param>
        /// <param name="asChunks">File name(s) of the file set in UTC timestamp, suffix, and optional .PATCH extension</param>
        /// <param name="dbLite">An already-open SQLite connection to the appropriate database</param>
        /// <returns></returns>
        public static bool CreateTransactions(bool bIsBaseline, string sFilename, string sSIDList, string[] asChunks,
            SQLiteConnection dbLite)
        {
            // An empty SID list falls back to the primary user.
            if (sSIDList.Length == 0)
            {
                sSIDList = FKSQLite.FKPrimaryUser(dbLite);
            }

            if (asChunks.Length == 0)
            {
                return false;
            }

            string sCmd = "";

            FKFilename fkBaseline = null;
            long lUncompressedSize = 0, lCompressedSize = 0;

            // compute the size of the original 
            try
            {
                fkBaseline = new FKFilename(asChunks[0]);

                lUncompressedSize = 0;
                if (bIsBaseline)
                {
                    // compute the uncompressed size of the file that lead up to the encrypted or compressed
                    // file
                    lUncompressedSize = fkBaseline.UncompressedSize;
                }
                else
                {
                    // for a patch, the "uncompressed eventually" is a fuction of the baseline -- so
                    // the actual size of the file can be used.
                    FileInfo foriginal = new FileInfo(sFilename);
                    lUncompressedSize = foriginal.Length;
                }

                // compute the compressed size of the chunks
                lCompressedSize = 0;
                foreach (string sFileChunk in asChunks)
                {
                    FileInfo fChunk = new FileInfo(sFileChunk);
                    lCompressedSize += fChunk.Length;
                }

                // Find a TargetID in order to make the table entry
                FKTarget[] axTargets;
                DateTime dCachePolicies = DateTime.MinValue;
                string sSIDTarget = "";
                // Only a list with more than one SID, whose comma falls at index 1 to 254, records
                // a single SID in the table. Otherwise the SID column is empty.
                int iIndex = sSIDList.IndexOf(',');                         // multiple SIDs - note output in table
                if (iIndex > 0 && iIndex < 255)
                {
                    sSIDTarget = sSIDList.Substring(0, iIndex);
                }

                // Each row is deleted before it is inserted, so recording the same chunk again
                // replaces its row.
                string sChunkCmd = "DELETE FROM OFPChunks WHERE TargetID=@TargetID AND SourceChunk=@SourceChunk;" +
                    "INSERT INTO OFPChunks ( UncompressedSize, CompressedSize, TargetID, SID, SourceChunk, SourceFile ) VALUES " +
                    "(@UncompressedSize, @CompressedSize, @TargetID, @SID, @SourceChunk, @SourceFile);";

                SQLiteCommand dbCommand = new SQLiteCommand(sCmd, dbLite);
				try
				{
					dbCommand.Parameters.AddWithValue("@UncompressedSize", lUncompressedSize);
					dbCommand.Parameters.AddWithValue("@CompressedSize", lCompressedSize);
					dbCommand.Parameters.AddWithValue("@SID", sSIDTarget);
					dbCommand.Parameters.AddWithValue("@SourceFile", sFilename);
					SQLiteParameter pTargetID = dbCommand.Parameters.AddWithValue("@TargetID", null);
					SQLiteParameter pSourceChunk = dbCommand.Parameters.AddWithValue("@SourceChunk", null);

					if (!FKTargets.GetTargets(sSIDList, out axTargets, dbLite, false, ref dCachePolicies))
					{
						throw new Exception("Failed to get targets for \"" + sFilename + "\": " +
						FKTargets.gsErrorMessage);
					}

					// start a transaction so that we work faster and don't create blocks
					SQLiteTransaction trans = dbLite.BeginTransaction();
					try
					{
						// write any active targets to the OFPChunks table
						foreach (FKTarget target in axTargets)
						{
							if (target.IsEnabled)
							{
								try
								{
									foreach (string sChunkResult in asChunks)
									{
										sCmd = sChunkCmd;
										pTargetID.Value = target.TargetID;
										pSourceChunk.Value = sChunkResult;
										dbCommand.CommandText = sCmd;
										dbCommand.ExecuteNonQuery();
									}
								}
								catch (Exception e)
								{
									FKLogging.FKLog(FKLogging.FKApplication(), gsPID + "Failed to create a transaction: " + e.Message + " - " + sCmd, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Versions);
									// Returning here leaves the transaction uncommitted, and
									// Dispose rolls it back.
									return false;		// not updating it causes bad things to happen
								}
							}
						}

						trans.Commit();
					}
					finally
					{
						if (trans != null)
							trans.Dispose();
					}
				}
				finally
				{
					if (dbCommand != null)
						dbCommand.Dispose();
				}

                FKSync.CopyOperation("StartOFP", out sCmd);
            }
            catch (Exception e)
            {
                FKLogging.FKLog(FKLogging.FKApplication(), gsPID + "Failed to make an entry in the OFPChunks table: " + sCmd + "\n" + e.ToString(), FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Versions);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Create a record of this set of baseline or patch chunks in OFPChunks so that PurgeCache can
        /// properly work with the Cache.
        /// </summary>
        /// <param name="bIsBaseline">True for a baseline</param>
        /// <param name="sFilename">Full, original pathname of the source file that these chunks correspond to.  Not related to the chunk filenames.</param>
        /// <param name="sSIDList">List of SIDs associated with the operation that is being recorded.  Used to find the right policies and Requests for the operation that was done.  If sSIDList is empty, then we use the first SID.</param>
        /// <param name="asChunks">File name(s) of the file set in UTC timestamp, suffix, and optional .PATCH extension</param>
        /// <returns>
        /// true if successful.  If false, FKLogging will generally be used to print an appropriate message into the local event log.
        /// </returns>
        public static bool CreateTransactions(bool bIsBaseline, string sFilename, string sSIDList, string[] asChunks)
        {
            if (asChunks.Length == 0)
            {
                return false;
            }

            SQLiteConnection dbLite = null;

            try
            {
                dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.OFP |FKSQLite.FKDB.Requests |FKSQLite.FKDB.Policies);

                return CreateTransactions(bIsBaseline, sFilename, sSIDList, asChunks, dbLite);
            }
            catch (Exception e)
            {
                FKLogging.FKLog(gsPID + "Failed to make an entry in the OFPChunks table: " + e.ToString(), FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Versions);
                return false;
            }
            finally
            {
                if (dbLite != null) dbLite.Close();
            }
        }

        /// <summary>
        /// Create patch chunks from the write records of the open input file.  The written regions are read
        /// from the input file through a memory mapping, while concurrent writes reported by the driver are
        /// merged in so that the patch stays consistent.
        /// </summary>
        /// <param name="sWriteRecs"></param>
        /// <param name="sOutDir"></param>
        /// <param name="asChunks"></param>
        /// <param name="sErr"></param>
        /// <returns></returns>
		public bool GenPatch(string sWriteRecs, string sOutDir, out string[] asChunks, out string sErr)
		{
            IntPtr hTargetMap = IntPtr.Zero;
			long lTotalProcessed = 0;
			bool bSuccess = true;
			int iChunksCreated = 0;

			hTargetMap = CreateFileMapping(hSafeInputHandle.DangerousGetHandle(), IntPtr.Zero, PageProtection.Readonly,
				0, 0, null);

			if (hTargetMap == IntPtr.Zero)
			{
				string sICFail = FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error());
				throw new Exception("CreateFileMapping failed: " + sICFail);
			}

			MD5 xMD5 = new MD5CryptoServiceProvider();
			string sMD5 = "";
			byte[] bMemory = new byte[CHUNK_SIZE];
			MemoryStream memFile = new MemoryStream(bMemory, true);
			Queue qTempFiles = new Queue();
			sErr = "";
			asChunks = new string[0];
            gbTooBusy = false;

			try
			{
				// Check Input File
				if (hSafeInputHandle.IsInvalid)
				{
					throw new Exception("The input file is not open yet.");
				}

				// Check input of WriteRecords file
				sWriteRecs = Path.GetFullPath(sWriteRecs);
				if (File.Exists(sWriteRecs) == false)
				{
					throw new Exception("Write Records file does not exist: " + sWriteRecs);
				}

				// Check Out Directory
				if (sOutDir == null || "" == sOutDir)
				{
					sOutDir = Path.GetDirectoryName(sWriteRecs);
				}
				Environment.CurrentDirectory = sOutDir;

				// ensure our Get thread is inactive
				gbWaiting = true;
				lock (gaWriteRecords.SyncRoot)
				{
					gaWriteRecords.Clear();
				}

				// Wait for the file to become quiet before processing writes to it.
                if ( QuiescentTime > 0)
				    WaitForQuiescence();

                // ensure the thread has reasonable priority so that we don't punish the machine
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

				// find the length of the file so that we can know when to terminate
				FileInfo fi = new FileInfo(gsInputFile);
				giInfileLength = fi.Length;

				DateTime dFirstLwt = DateTime.Now, dLastLwt = DateTime.Now;
				// create a list that has the file's patches and their offset and lengths
				ArrayList xRecs = BuildWriteRecs(sWriteRecs, out dFirstLwt, out dLastLwt, out sErr);
				FirstTimestamp = dFirstLwt;
				LastTimestamp = dLastLwt;
				if ((LastTimestamp == DateTime.MinValue) || (FirstTimestamp == DateTime.MaxValue))
				{
					throw new Exception("A LastWrite timestamp was not found in " + sWriteRecs);
				}

				bool bLargeWrites = false;
				foreach (WriteRec xRec in xRecs)
				{
					// We'll need to split them up so that they'll fit in memory
					if (xRec.iLength > CHUNK_SIZE*8)
					{
						bLargeWrites = true;
					}
					lTotalProcessed += xRec.iLength;
				}

				// if there are no writes, there's no file to update, so just terminate at this point
				if (xRecs.Count == 0 || lTotalProcessed == 0)
				{
					// can be an error, or data that was immediately abandoned
					if (sErr.Length > 0)
					{
						throw new Exception(sErr);
					}
					FKLogging.FKLog("No patch data to write for " + sWriteRecs, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
					return true;
				}

				// Build a new IList with Write Objects split into 8MB pieces
				ArrayList xCompositeList = xRecs;
				if (bLargeWrites)
				{
					xCompositeList = new ArrayList(Convert.ToInt32(lTotalProcessed/(CHUNK_SIZE*8) + 1));
					for (long i = 0; i < xRecs.Count; ++i)
					{
						WriteRec xCurrentWrite = (WriteRec)xRecs[(int)i];
						long iCurLength = xCurrentWrite.iLength;
						if (iCurLength < CHUNK_SIZE*8)
						{
							xCompositeList.Add(xCurrentWrite);
							continue;
						}

						long iCurOffset = xCurrentWrite.iOffset;
						while (iCurLength > 0)
						{
							WriteRec xWrite = new WriteRec();
							xWrite.TimestampUtc = xCurrentWrite.TimestampUtc;
							xWrite.iOffset = iCurOffset;
							xWrite.iLength = Math.Min(iCurLength, CHUNK_SIZE*8);
							iCurLength -= xWrite.iLength;
							iCurOffset += xWrite.iLength;
							xCompositeList.Add(xWrite);
						}
					}
				}
                // This is the four-line patch header that ParsePatchInfo checks: From, To, EOF and
                // TotalBytes, each ending in \n.
                string sT = "From " + FKSQLite.DateTimeString(FirstTimestamp, 3) +
                        "\nTo " + FKSQLite.DateTimeString(LastTimestamp, 3) +
                        "\nEOF " + giInfileLength + "\nTotalBytes " + lTotalProcessed + "\n";
				memFile.Write(System.Text.Encoding.ASCII.GetBytes(sT), 0, sT.Length);

                // Create a new map for our reads
                CloseHandle(hTargetMap);
                hTargetMap = CreateFileMapping(hSafeInputHandle.DangerousGetHandle(), IntPtr.Zero,
                    PageProtection.Readonly, 0, 0, null);

                if (hTargetMap == IntPtr.Zero)
                {
                    string sICFail = FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error());
                    throw new Exception("CreateFileMapping failed: " + sICFail);
                }

				ResetMessageThread();

				// Tell the driver to notifiy us when it's written to us
				if (!gFK.gbFKValid || !gFK.ExecuteCommand("OFP Notify Enable") || !gFK.Success())
				{
					throw new Exception("Failed to enable OFP notification by the driver: " +
						gFK.gsResults);
				}

				// Notification is on, turn on the thread to read.
				gbWaiting = false;
				gGetMessageThread.Start();

				// gbTooBusy is set by the message thread. When it is set, the copy stops and the
				// patch is discarded further down.
				for (int i = 0; i < xCompositeList.Count && !gbTooBusy; i++)
				{
					WriteRec xWrite = (WriteRec)xCompositeList[i];
					int iLength = (int)xWrite.iLength;
					int iCopied = 0;
					giPosition = xWrite.iOffset;
					byte[] bData = new byte[0];
					HANDLE hWrite = System.IntPtr.Zero;
                    IntPtr pCursor;

					if (giPosition >= giInfileLength)
					{
						break;
					}
					// Writes are clipped to the file length captured above, because a view past
					// the end of the file would fail.
					if (iLength > (giInfileLength - giPosition))
					{
						iLength = (int)(giInfileLength - giPosition);
					}

					uint mapOffsetHigh = (uint)(giPosition >> 32);
					// MapViewOfFile needs an offset that is a multiple of the allocation
					// granularity, so the low bits are masked off. giGranularity holds granularity
					// minus one, for example 0xFFFF.
					uint mapOffsetLow = (uint)(giPosition & ~giGranularity);		// bigger values cause MapViewOfFile to fail
					// The view has to reach from the rounded-down start to the end of the write.
					// Example: a position of 0x12345, a length of 0x100 and a start of 0x10000
					// give a view of 0x2445 bytes.
					uint mapSize = (uint)(iLength + giPosition - mapOffsetLow);

                    FKSync.IdleCheck(50, DEFAULT_BUSYTHRESHOLDMSEC);	// give other applications some breathing space
                    // It may have been too busy to call us if we're the only activity on the box...
                    if (gbTooBusy)
                    {
                        break;
                    }
                    // Just to double check that the thread hasn't died.
                    if (gGetMessageThread == null || !gGetMessageThread.IsAlive)
                    {
                        throw new Exception("The driver message thread has died.");
                    }

					long iRecoveredBytes = 0;
                    // The driver thread adds to gaWriteRecords while this copy runs. Holding the
                    // lock across both the mapped read and the merge keeps the copied bytes and
                    // the recovered concurrent writes consistent.
                    lock (gaWriteRecords.SyncRoot)
					{
                        hWrite = MapViewOfFile(hTargetMap, SECTION_MAP_READ, mapOffsetHigh, mapOffsetLow, mapSize);

                        if (hWrite == (IntPtr)0)
						{
							throw new Exception("MapViewOfFile failed: " + 
								FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error()));
						}

						// The view starts at the offset rounded down to the allocation
						// granularity, so the cursor is moved forward by the remainder. Example:
						// with a granularity of 0x10000 and a position of 0x12345, the view starts
						// at 0x10000 and the cursor sits 0x2345 bytes into it.
						pCursor = new IntPtr(hWrite.ToInt64() + (int)(giPosition & giGranularity));

						// Copy the data of the write operation out of the mapped view.  Writes that the
						// driver reports while we are copying are merged in below, so that data that
						// changes during the copy is not lost.
						bData = new byte[iLength];
						Marshal.Copy(pCursor, bData, 0, iLength);
						iCopied = iLength;

						// release the mapping
						UnmapViewOfFile(hWrite);

						// Recover any data that's from an ongoing write that was taking place that happened
						// after this getmessage to the driver completed.
						if (gaWriteRecords.Count > 0)
						{
							long xEnd = giPosition + iCopied;
							for (int j = 0; j < gaWriteRecords.Count; j++)
							{
								WriteRec xTest = (WriteRec)gaWriteRecords[j];
                                
								// gaWriteRecords is kept sorted by offset, so once a record starts
								// at or past the end of this buffer, no later record can overlap
								// it.
								if (xTest.iOffset >= xEnd)
								{
									break;				// no point in looking at more records
								}
								if (!xTest.bDataWritten)		// has substantially fewer records to compare against
								{
									// This record ends before the current position and so lies
									// entirely in data that is already copied. It is marked
									// written and its buffer is released.
									if ((xTest.iOffset + xTest.iLength) <= giPosition)
									{
										// can be thrown away
										xTest.bDataWritten = true;
										xTest.bData = new byte[0];
										continue;
									}
									// ensure that they don't overlap at the beginning or end of
									// the ones we're writing now.
									int iTestPos = 0, iBufPos = 0, iMove = 0;
									if (xTest.iOffset >= giPosition)
									{
										// The offset is within the bData of the one the driver just
										// returned.
										iBufPos = (int)(xTest.iOffset - giPosition);
										if ((xTest.iOffset + xTest.iLength) <= xEnd)
										{
											// the write is entirely within bData.  Move it over and
											// and mark it as written
											iMove = (int)(xTest.iLength);
											xTest.bDataWritten = true;
										}
										else
										{
											// only part of the write can be copied, because
											// the write ends outside this buffer we're working with
											// nothing needed to be done about xTest.bDataWritten -- 
											// there's more to come.
											iMove = (int)(xEnd - xTest.iOffset);
										}
									}
									else
									{
										// The bData in xTest covers the entire block in gaWriteRecords.
										iTestPos = (int)(giPosition - xTest.iOffset);
										iMove = (int)(xTest.iLength - iTestPos);
										// iMove is the part of the concurrent write that lies at
										// or past giPosition. If that part fits inside this
										// buffer, the whole write has been merged.
										if (iMove <= iLength)
										{
											// The entire write in gaWriteRecords can be copied -- it 
											// has been written.
											xTest.bDataWritten = true;
										} 
										else
										{
											// only the length that was copied has data
											iMove = iLength;
										}
									}

									// copy the unwritten data over
									if (iBufPos < 0 || iTestPos < 0 || iMove <= 0 ||
										(iTestPos+iMove) > xTest.bData.Length ||
										(iBufPos+iMove) > bData.Length)
									{
										FKLogging.FKLog(
											string.Format(
												gsPID + "Bad copy: {0} bytes from bData (iOffset {1}, Length {2}, iLength {3}) @ {4} to bData (Length {5}) @ {6}, pos {7}",
												iMove, xTest.iOffset, xTest.bData.Length, xTest.iLength, iTestPos,
												bData.Length, iBufPos, giPosition), FKLogging.CATEGORY.OFP);
									}
									else
									{
										System.Array.Copy(xTest.bData, iTestPos, bData, iBufPos, iMove);
										iRecoveredBytes += iMove;
									}
									if (xTest.bDataWritten)
									{
										// release the big blocks
										xTest.bData = new byte[0];
									}
								}
							}
						}
					}

					if (iRecoveredBytes > 0 && FKLogging.DebugMessages())
					{
						FKLogging.FKLog(gsPID + "Patch Recovered " + iRecoveredBytes.ToString("N0") + " bytes from concurrent write operations", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
					}

					// Write out all of the data that was returned, however much that is
					int iCopyLength = iCopied;
					int iCopyOffset = 0;
					while (iCopyOffset < iCopyLength)
					{
						// This is a record header of the form "W length offset\n". PatchChunkSet
						// reads it back by splitting on spaces.
						string sHeader = "W " + iCopied + " " + giPosition + "\n";
						long lSpace = memFile.Capacity - memFile.Position;
						// The header, the data and one spare byte must fit in the remaining buffer
						// space. Otherwise the block is split across patch chunks.
						if (sHeader.Length + (iCopied+1) < lSpace)
						{
							memFile.Write(System.Text.Encoding.ASCII.GetBytes(sHeader), 0, sHeader.Length);
							memFile.Write(bData, iCopyOffset, iCopied);
							break;
						}

						// split the block up into pieces and put as much in the last segment as possible.
						if (lSpace > 256)
						{
							// The partial record takes all the space left after its header, minus
							// one byte. The header is then rebuilt because the length digits
							// change.
							int iRecordLength = (int)(lSpace - sHeader.Length - 1);
							sHeader = "W " + iRecordLength + " " + giPosition + "\n";
							memFile.Write(System.Text.Encoding.ASCII.GetBytes(sHeader), 0, sHeader.Length);
							memFile.Write(bData, iCopyOffset, iRecordLength);

							giPosition += iRecordLength;
							iCopyOffset += iRecordLength;
							iCopied -= iRecordLength;
							lSpace = memFile.Capacity - memFile.Position;
						}

						// only create a new temp file if there's not room left for another record, plus
						// the prefix and newline
						if (lSpace <= 256)
						{
							// This flushes the buffer to a compressed temp chunk and resets the
							// position to 0. The loop then writes the rest of the block into the
							// empty buffer.
							GenPatchFile(ref iChunksCreated, xMD5, bMemory, memFile, qTempFiles);
						}
					}
				}

				// Write remainder
				if (memFile.Position > 0)
				{
					GenPatchFile(ref iChunksCreated, xMD5, bMemory, memFile, qTempFiles);
				}

				if (gbTooBusy)
				{
					sErr = "File became too busy -- operation was abandoned";
					FKLogging.FKLog(gsPID + sErr, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
					bSuccess = false;
				}
			}
			catch (Exception e)
			{
				sErr = gsPID + "Error creating patch from " + sWriteRecs + ": " + e.ToString();
				FKLogging.FKLog(sErr, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
				bSuccess = false;
			}

            // Shut down file notification
            ResetMessageThread();

            // dump all remaining records -- given a thread abort, they're out of date anyway
            gbWaiting = true;
            lock (gaWriteRecords.SyncRoot)
            {
                if (Verbosity > 1)
                {
                    FKLogging.FKLog(gsPID + gaWriteRecords.Count + " records", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                    foreach (WriteRec rec in gaWriteRecords)
                    {
						FKLogging.FKLog(gsPID + "... " + rec.iLength + " bytes @ " + rec.iOffset +
							(rec.bDataWritten ? " (written)" : ""), FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                    }
                }
                gaWriteRecords.Clear();
            }

			if (IntPtr.Zero != hTargetMap)
			{
				CloseHandle(hTargetMap);
				hTargetMap = IntPtr.Zero;
			}

			// rename the chunks, or if there's a failure, purge out the chunks
			if (bSuccess && qTempFiles.Count > 0)
			{
				int iChunks = qTempFiles.Count;
				asChunks = new string[iChunks];
				// iChunksCreated is reused here as the 1-based chunk number for the final names.
				iChunksCreated = 1;
				// This zero-pads chunk numbers to the width of the count. Example: 12 chunks give
				// the format "00", so the numbers run 01 to 12.
				string sFiller = "".PadLeft(iChunks.ToString().Length, '0');

				// the timestamp to be saved
				TimeSpan lwOffset = LastTimestamp - FirstTimestamp;
				// The name has the form <last timestamp>_<n>_<count>_C<md5>_S<ms span>.
				// PatchHeader rebuilds the first timestamp by subtracting the S value, read as
				// UncompressedSize, from the last timestamp. Example: a span of 2500 ms means
				// First = Last - 2.5 s.
				string sPatchNameFormat = FKFilename.FilenameTimestamp(LastTimestamp) + "_{0:" + sFiller + 
				                          "}_" + iChunks + "_C{1}_S" + (long)(lwOffset.TotalMilliseconds + .5) + 
					Path.GetExtension(gsInputFile);
				while (qTempFiles.Count > 0)
				{
					string sSource = (string)qTempFiles.Dequeue();
					// Each queued entry is a temp path with a 32-character MD5 appended, and this
					// splits them apart. The length test skips entries too short to hold both.
					if (sSource.Length > 40)
					{
						sMD5 = sSource.Substring(sSource.Length - 32);
						sSource = sSource.Substring(0, sSource.Length-32);
						try
						{
							string sDest = string.Format(sPatchNameFormat, iChunksCreated, sMD5);
							FKSync.IdleCheck();			// in case we're the only task running on the system
							try
							{
								if (File.Exists(sDest))
								{
									File.Delete(sDest);
								}
							}
							catch
							{
							}
							File.Move(sSource, sDest);
							asChunks[iChunksCreated - 1] = Path.GetFullPath(sDest);
							++iChunksCreated;
						}
						catch
						{
							if (File.Exists(sSource))
							{
								File.Delete(sSource);
							}
							bSuccess = false;
							break;
						}
					}
				}
			}

			// This removes any temp chunks left over after a failure or an interrupted rename, so
			// that no partial patch remains.
			while (qTempFiles.Count > 0)
			{
				string sDelete = (string)qTempFiles.Dequeue();
				if (sDelete.Length > 40)
				{
					sDelete = sDelete.Substring(0, sDelete.Length - 32);
					try
					{
                        FKSync.IdleCheck(50, DEFAULT_BUSYTHRESHOLDMSEC);
						File.Delete(sDelete);
					}
					catch
					{
					}
				}
			}

            return bSuccess;
		}

        /// <summary>
        /// Compress the patch data collected in memory into a temporary file and queue the file name
        /// (with the MD5 checksum of the uncompressed data appended) for renaming.
        /// </summary>
        private static unsafe void GenPatchFile(ref int iChunksCreated, MD5 xMD5, byte[] bMemory, MemoryStream memFile, Queue qTempFiles)
        {
            FKSync.IdleCheck();
            // The MD5 covers the uncompressed buffer. Readers check it after decompressing.
            string sMD5 = MD5String(xMD5, bMemory, (int)memFile.Position);
            string sTempFile = TempFileLong("");
            fixed (byte* pMemory = bMemory)
            {
                IntPtr ipMemory = new IntPtr(pMemory);
                int iRet = FKTargets.rs_compress_buff(ipMemory, (int)memFile.Position, sTempFile, null);
                if (iRet != 0)
                {
                    string sErr = new String(FKTargets.rs_strerror(iRet));
                    throw new Exception(sErr);
                }
            }
            qTempFiles.Enqueue(sTempFile + sMD5);

            if (FKLogging.DebugMessages())
            {
                iChunksCreated = iChunksCreated + 1;
                FileInfo xTempInfo = new FileInfo(sTempFile);
                FKLogging.FKLog(gsPID + "Created patch chunk " + iChunksCreated + " (" + memFile.Position.ToString("N0") +
                    " compressed to " + xTempInfo.Length.ToString("N0") + " bytes)", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
            }
            // Resetting the position reuses the same buffer for the next chunk. The old bytes are
            // overwritten, not cleared.
            memFile.Position = 0;
        }

        /// <summary>
        /// Given a list of source filenames, group the baseline and patch chunk files into sets.
        /// </summary>
        /// <param name="asFiles">A list of source filenames that any of them might be a baseline or patch file</param>
        /// <returns>
        /// A list of ChunkInfo objects sorted by the filename without its path in ascending order.
        /// </returns>
        public static ArrayList GetChunks(string[] asFiles)
        {
            ArrayList axChunkInfo = new ArrayList();
            if (asFiles == null || asFiles.Length == 0)
            {
                return axChunkInfo;
            }

            string sDir = Path.GetDirectoryName(asFiles[0]);

            // Create an array of chunk file lists.

            ChunkInfo xCurrentChunk = new ChunkInfo();
            ArrayList axCurrentChunks = new ArrayList();
            ArrayList axCurrentFKChunks = new ArrayList();

            // copy the filenames that are ours
            ArrayList axFKChunk  = new ArrayList(asFiles.Length);
            for (int i = 0; i < asFiles.Length; i++)
            {
                string sFile = asFiles[i];
                string sFilename = Path.GetFileNameWithoutExtension(sFile);
                // Chunk names are longer than the 23-character timestamp and contain a _S size
                // field. Other files are ignored.
                if (sFilename.Length > FKFilename.TIMESTAMP_LENGTH && sFilename.Contains("_S"))
                {
                    FKFilename fkCheck = new FKFilename(sFile);
                    if (fkCheck.IsChunked)
                    {
                        axFKChunk.Add(fkCheck);
                    }
                }
            }

            if (axFKChunk.Count == 0)
            {
                return axChunkInfo;
            }

            FKFilenameComparer xSorter = new FKFilenameComparer();
            axFKChunk.Sort(xSorter);

			// Collect the sorted elements into groups
            DateTime dLast = DateTime.MaxValue;
            bool bOFPBaseline = false;
            string sTargetKey = "";
            int iChunkCount = -1;

            for (int i = 0; i < axFKChunk.Count; i++)
            {
                FKFilename fkChunk = (FKFilename)axFKChunk[i];
                string sFilename = fkChunk.FullPath;

                // Consecutive sorted files belong to one set when their timestamp, chunk count,
                // key hash and baseline flag all match.
                if (fkChunk.TimestampUtc == dLast &&
                    fkChunk.Chunks == iChunkCount &&
                    fkChunk.KeyHash == sTargetKey &&
                    fkChunk.IsOFPBaseline == bOFPBaseline)
                {
                    // this set is already in the list, so add another entry
                    axCurrentChunks.Add(sFilename);
                    axCurrentFKChunks.Add(fkChunk);
                    continue;
                }

                // create an entry for this one
                if (axCurrentChunks.Count > 0)
                {
                    xCurrentChunk.asChunks = new string[axCurrentChunks.Count];
                    axCurrentChunks.CopyTo(xCurrentChunk.asChunks);
                    xCurrentChunk.afkChunks = new FKFilename[axCurrentFKChunks.Count];
                    axCurrentFKChunks.CopyTo(xCurrentChunk.afkChunks);
                }

                xCurrentChunk = new ChunkInfo();

                // add the list to the list of lists
                axChunkInfo.Add(xCurrentChunk);

                // create a list object that we'll add chunk filenames to
                axCurrentChunks = new ArrayList();
                axCurrentChunks.Add(sFilename);
                axCurrentFKChunks = new ArrayList();
                axCurrentFKChunks.Add(fkChunk);

                // update the comparisons for the next loop.
                dLast = fkChunk.TimestampUtc;
                bOFPBaseline = fkChunk.IsOFPBaseline;
                sTargetKey = fkChunk.KeyHash;
                iChunkCount = fkChunk.Chunks;
            }

            if (axCurrentChunks.Count > 0)
            {
                xCurrentChunk.asChunks = new string[axCurrentChunks.Count];
                axCurrentChunks.CopyTo(xCurrentChunk.asChunks);
                xCurrentChunk.afkChunks = new FKFilename[axCurrentFKChunks.Count];
                axCurrentFKChunks.CopyTo(xCurrentChunk.afkChunks);
            }

            // Validate the completeness of each set and fill in its timestamps and prefix
            foreach (ChunkInfo chunksCheck in axChunkInfo)
            {
                // A set is complete when it holds as many files as its first chunk declares. A
                // single marker file also counts as complete.
                chunksCheck.bIsComplete = (chunksCheck.asChunks.Length == chunksCheck.afkChunks[0].Chunks || 
                    (chunksCheck.asChunks.Length == 1 && 
                        (chunksCheck.afkChunks[0].IsOFPBaselineMarker || 
                        chunksCheck.afkChunks[0].IsOFPPatchMarker)));                   // 1-chunk markers are "Complete"

                FileInfo xLastChunk = new FileInfo(chunksCheck.asChunks[chunksCheck.asChunks.Length - 1]);
                chunksCheck.dCreatedUtc = xLastChunk.CreationTimeUtc;
                chunksCheck.dWrittenUtc = xLastChunk.LastWriteTimeUtc;
                // The first 23 characters are the timestamp prefix that all chunks of a set share.
                chunksCheck.sPrefix = Path.Combine(sDir, xLastChunk.Name.Substring(0, FKFilename.TIMESTAMP_LENGTH));
            }

            return axChunkInfo;
        }

        /// <summary>
        /// Given ANY filename that might be the beginning of a baseline or patch chunk, or a
        /// wildcard pattern, find the chunk sets that match it.
        /// </summary>
        /// <param name="sPattern">An explicit chunk file name or a wildcard pattern</param>
        /// <returns></returns>
        public static ArrayList GetChunks(string sPattern)
        {
            string sDir = Path.GetDirectoryName(sPattern);
            string sFile = Path.GetFileName(sPattern);

            string[] asFiles;
            if (sFile.IndexOfAny(new char[] {'*', '?'}) < 0)
            {
                // given an explicit chunk
                string[] asFile = sFile.Split('_');
                // This builds a wildcard that matches every chunk of the same set. The chunk
                // number field and the MD5 field after its type letter are replaced by *.
                if (asFile.Length < 5 || asFile[4].Length != 33)
                {
                    return new ArrayList();
                }
                // we want only the UTC and target segments of the filename for any chunk
                asFile[2] = "*";
                asFile[4] = asFile[4][0] + "*";
                sFile = string.Join("_", asFile);
                asFiles = Directory.GetFiles(sDir, sFile);
            }
            else
            {
                asFiles = Directory.GetFiles(sDir, sFile);
            }

            return GetChunks(asFiles);
        }

        /// <summary>
        /// Given ANY filename that might be the beginning of a baseline or patch chunk, or a
        /// wildcard pattern, return the file names of all matching chunks.
        /// </summary>
        /// <param name="sPattern">An explicit chunk file name or a wildcard pattern</param>
        /// <param name="bChunksMatch">true if every chunk set found is complete</param>
        /// <returns></returns>
        public static ArrayList GetChunks(string sPattern, out bool bChunksMatch)
        {
            ArrayList axChunks = GetChunks(sPattern);

            ArrayList oFiles = new ArrayList();
            bChunksMatch = true;

            // return just the straight filename strings for any chunks that match
            foreach (ChunkInfo info in axChunks)
            {
                oFiles.AddRange(info.asChunks);
                bChunksMatch = bChunksMatch && info.bIsComplete;
            }

            return oFiles;
        }

        /// <summary>
        /// Start this thread for asynchronous read of the filter messages from the driver
        /// for writes to the open file.
        /// </summary>
        private void GetMessageFromDriver()
        {
            FKDriver.FILTER_MESSAGE_HEADER xHeader = new FKDriver.FILTER_MESSAGE_HEADER();

            #region declarations

            // for logs & messages
            string sHeader;
            IntPtr hFilterPort = gFK.ghSafeHandle.DangerousGetHandle();
            IntPtr pListener = IntPtr.Zero;
            WriteRec xLastWrite = new WriteRec();
            bool bLogThis = false;
            uint lWindowsError = 0;
            string sMessage = "";
            SQLiteConnection dbLog = null;

            #endregion

            #region log header stuff

            sHeader = "[" + GetCurrentProcessId() + ":" + GetCurrentThreadId() + "]";

            if (!gFK.gbFKValid)
            {
                FKLogging.FKLog(sHeader + "The driver is not connected",
                    FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                return;
            }

            // Open an FKLogging connection so that we don't incur the expense of the
            // open every time through the loop.
            if (FKLogging.DebugMessages()) dbLog = FKSQLite.FKOpen(FKSQLite.FKDB.Log);

            #endregion

            // Output file is exclusively open.
            // Now, create the memory mapping object for these blocks, so that copying back is fast and so we avoid overhead.
            // Section 0 means "as big as the file is on disk".
            pListener = CreateFileMapping(hSafeInputHandle.DangerousGetHandle(), IntPtr.Zero, PageProtection.Readonly,
                0, 0, null);

            if (pListener == IntPtr.Zero)
            {
                string sICFail = FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error());
                throw new Exception("CreateFileMapping failed: " + sICFail);
            }

            // Allocate memory that will be used during two ioctl calls to the driver.  
            IntPtr pGetMessage = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FKDriver.FILTER_MESSAGE_HEADER)));
            IntPtr pSendMessage = Marshal.AllocHGlobal(32);
            // The reply buffer is 32 bytes: the reply length at offset 0, the MessageId at 8 and
            // the status at 16.
            Marshal.WriteInt64(pSendMessage, 0, 0); // reply length
            Marshal.WriteInt32(pSendMessage, 16, 0); // status
            giMessagesFromDriver = 0;

            Thread.CurrentThread.Priority = ThreadPriority.Normal;

            try
            {
                while (true)
                {
                    lWindowsError = FKDriver.FilterGetMessage(hFilterPort, pGetMessage,
                        Marshal.SizeOf(typeof(FKDriver.FILTER_MESSAGE_HEADER)), IntPtr.Zero);

                    if (lWindowsError != 0)
                    {
                        sMessage = sHeader + DateTime.Now.ToString("[HH:mm:ss.fff]") + "GetMessageFromDriver FilterGetMessage failed (last good " + 
                            xLastWrite.iLength + " @ " + xLastWrite.iOffset + "): " + lWindowsError.ToString("X") + 
                            " - " + FKIoControl.WinErrorMessage(lWindowsError);
                        FKLogging.FKLog(sMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                        return;
                    }
                    LastWriteTimeFromDriver = DateTime.Now;
                    giMessagesFromDriver++;

                    // first 4 bytes -- 
                    xHeader.ReplyLength = (uint)Marshal.ReadInt32(pGetMessage, 0);
                    // 8 bytes of 64-bit value -- can be used with FltReplyMessage to find which thread
                    // sent the message
                    xHeader.MessageId = (ulong)Marshal.ReadInt64(pGetMessage, 8);
                    // dataset begins here:
                    xHeader.iHandle = Marshal.ReadInt32(pGetMessage, 16);
                    xHeader.iLength = Marshal.ReadInt32(pGetMessage, 20);
                    xHeader.iOffset = Marshal.ReadInt64(pGetMessage, 24);

                    // timestamp is set at the time the driver gave it to us.
                    WriteRec xWrite = new WriteRec();
                    xWrite.iOffset = xHeader.iOffset;
                    xWrite.iLength = xHeader.iLength;
                    xWrite.TimestampUtc = DateTime.UtcNow;

                    xLastWrite.iOffset = xWrite.iOffset;
                    xLastWrite.iLength = xWrite.iLength;

                    uint iTick = (uint)Environment.TickCount;

                    #region message debugging
                    if (FKLogging.DebugMessages() && Verbosity > 1)
                    {
                        bLogThis = true;
                        // This is the same filter that ProcessWriteRecordFromDriver applies,
                        // repeated only to label the log line.
                        if (gbWaiting || gbTooBusy || xWrite.iLength <= 0 || (xWrite.iOffset + xWrite.iLength) < giPosition || xWrite.iOffset >= giInfileLength)
                        {
                            bLogThis = false;
                        }

                        FKLogging.FKLog(FKLogging.FKApplication(), sHeader + DateTime.Now.ToString("[HH:mm:ss.fff]") +
                            " Id " + xHeader.MessageId + ", " + xHeader.iLength + " @ " + xHeader.iOffset.ToString("N0") +
                            (bLogThis ? " (Read)" : " (Skip)") +
                            ", tick " + iTick.ToString("N0") +
                            (gbWaiting ? ", waiting..." : "") + " at " + Thread.CurrentThread.Priority,
                            FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP, dbLog);
                    }
                    #endregion

                    // Push it in, in limited cases.
                    bLogThis = false;
                    // Writes that arrive while gbWaiting is set are acknowledged but not captured.
                    if (gbWaiting == false)
                    {
                        // It's a write, are we processing this right now?
                        try
                        {
                            bLogThis = ProcessWriteRecordFromDriver(xWrite, pListener);
                            
                            if (bLogThis && Verbosity > 1 && FKLogging.DebugMessages())
                            {
                                FKLogging.FKLog(FKLogging.FKApplication(), sHeader + "...Successfully read " + xWrite.iLength.ToString("N0") + " @ " + xWrite.iOffset.ToString("N0"),
                                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP, dbLog);
                            }
                        }
                        catch (Exception e)
                        {
                            if (FKLogging.DebugMessages())
                                FKLogging.FKLog(FKLogging.FKApplication(), sHeader + DateTime.Now.ToString("[HH:mm:ss.fff]") + "Exception from ProcessWriteRecordFromDriver: " + e.ToString(),
                                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP, dbLog);
                            return;
                        }
                    }

                    // Create our reply header and send it back to the driver.   Properly speaking there wants to be a retry loop here
                    // but if the driver is dead, we can't talk to it anyway...
                    Marshal.WriteInt64(pSendMessage, 8, (Int64)xHeader.MessageId);

                    if (Verbosity > 1)
                    {
                        FKLogging.FKLog(sHeader + DateTime.Now.ToString("[HH:mm:ss.fff]") + "Sending reply on handle " + (Int32)hFilterPort + "...",
                            FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                    }
                    lWindowsError = FKDriver.FilterReplyMessage(hFilterPort, pSendMessage, 32);

                    if (lWindowsError != 0)
                    {
                        sMessage = sHeader + DateTime.Now.ToString("[HH:mm:ss.fff]") + "FilterReplyMessage failed: Handle " + (Int32)hFilterPort + " (" +
                            (Int32)gFK.ghSafeHandle.DangerousGetHandle() + "), Id " + xHeader.MessageId + " " +
                            xHeader.iLength + " @ " + xHeader.iOffset.ToString("N0") + " Position " + giPosition.ToString("N0") + " " + lWindowsError.ToString("X") +
                            " - " + FKIoControl.WinErrorMessage(lWindowsError);
                        FKLogging.FKLog(sMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                        return;
                    }

                    #region detecting busyness of windows

                    // See if the threshold count of messages has been sent in the last amount of
                    // time.  If so, we need to back off from the file to make Windows happy...
                    int iNext = (giLastWriteIndex + 1) % gaLastWrites.Length;
                    // TickCount is read as uint, so the subtraction stays correct across the wrap
                    // at 2^32.
                    if (gaLastWrites[iNext] > 0 && ((iTick - gaLastWrites[iNext]) < giBusyThresholdMsec))
                    {
                        gbTooBusy = true;
                        if (gFK != null)
                        {
                            // Notifications are disabled before the thread exits so that the
                            // driver stops sending messages nobody reads.
                            gFK.ExecuteCommand("OFP Notify Disable");
                        }
                        if (FKLogging.DebugMessages())
                            FKLogging.FKLog(FKLogging.FKApplication(), sHeader + DateTime.Now.ToString("[HH:mm:ss.fff]") + " TOO BUSY -- More than " + giBusyThresholdCount +
                                " writes in " + giBusyThresholdMsec.ToString("N0") + " msec.  Difference of time [" + giLastWriteIndex + "] " + iTick.ToString("N0") +
                                " - [" + iNext + "] " + gaLastWrites[iNext].ToString("N0"),
                                FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP, dbLog);
                        return;
                    }

                    gaLastWrites[giLastWriteIndex] = iTick;
                    giLastWriteIndex = iNext;
                    #endregion

                    LastWriteTimeFromDriverDone = DateTime.Now;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pGetMessage);
                Marshal.FreeHGlobal(pSendMessage);
                if (dbLog != null)
                {
                    dbLog.Close();
                }

                if (IntPtr.Zero != pListener)
                {
                    CloseHandle(pListener);
                    pListener = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Get the header information about a patch file.
        /// </summary>
        /// <param name="xPatch"></param>
        /// <param name="xTarget"></param>
        /// <param name="dFirstTimestamp"></param>
        /// <param name="dLastTimestamp"></param>
        /// <param name="lEOF"></param>
        /// <param name="lTotalBytes"></param>
        public static unsafe void GetPatchInfo(FKFilename xPatch, FKTarget xTarget, DateTime dFirstTimestamp, DateTime dLastTimestamp, out long lEOF, out long lTotalBytes)
        {
            if (!xPatch.IsPatchFile || xPatch.IsOFPPatchMarker || xPatch.ChunkNumber != 1)
            {
                throw new ArgumentException("Invalid patch file in GetPatchInfo: " + xPatch.FullPath);
            }

            // 2 MiB is enough for one decompressed chunk of CHUNK_SIZE plus its headers.
            byte[] bData = new byte[1024 * 1024 * 2];
            fixed (byte* p = &(bData[0]))
            {
                IntPtr ip = new IntPtr(p);
                int iSize = bData.Length;
                int iRet;

                if (xPatch.IsEncrypted)
                {
                    if (xTarget == null)
                    {
                        throw new Exception("Encrypted file in the Version Store: " + xPatch.FullPath);
                    }
                    iRet = FKTargets.rs_uncompress_buff(xPatch.FullPath, ip, ref iSize, xTarget.SecretName);
                }
                else
                {
                    iRet = FKTargets.rs_uncompress_buff(xPatch.FullPath, ip, ref iSize, null);
                }

                if (iRet != 0)
                {
                    String sErr = new String(FKTargets.rs_strerror(iRet));
                    throw new Exception("Failed to uncompress chunk " + xPatch.FullPath + " - " + sErr);
                }

                string sData = new string((sbyte*)(p), 0, iSize);

                // The timestamps are computed from the patch file name
                dLastTimestamp = xPatch.TimestampUtc;
                dFirstTimestamp = dLastTimestamp.AddMilliseconds(-xPatch.UncompressedSize);

                int iStartOfData;
                ParsePatchInfo(out iStartOfData, dFirstTimestamp, dLastTimestamp, out lEOF, out lTotalBytes, 0, sData, xPatch.FullPath);
            }
        }

        /// <summary>
        /// Open the file that we'll copy data from.  The file used for the output
        /// is opened in the driver in exclusive mode.
        /// </summary>
        /// <param name="sOFPFile">Full pathname to the file we'll read from</param>
        /// <param name="sErrMessage">Human-readable error if failure</param>
        /// <returns></returns>
        public bool InitOFPFile(string sOFPFile, out string sErrMessage)
        {
            sErrMessage = "";
            gsInputFile = sOFPFile;

            try
            {
				string sOFP = Path.GetFullPath(sOFPFile);
				// Driver commands take NT paths. A drive path gets the \??\ prefix, and UNC or
				// device paths (and Linux paths) are passed unchanged.
				if (!sOFP.StartsWith("\\") && !sOFP.StartsWith("/"))
				{
				    if (sOFP.Length < 3 || sOFP[1] != ':')
				    {
				        throw new Exception("Bad file name: " + sOFPFile);
				    }
				    sOFP = "\\??\\" + sOFP;
				}

                string sCommand = "Backup " + "\"" + sOFP + "\"";

                if (iVerbose > 0)
                {
                    FKLogging.FKLog(gsPID + "Sending command: " + sCommand, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                }

                if (!gFK.gbFKValid || !gFK.ExecuteCommand(sCommand) || !gFK.Success() ||(gFK.gaResults.Length != 2) )
                {
                    throw new Exception("Failed to open file via driver: " + gFK.gsResults);
                }

                // The reply has five fields: handle, date, time, context flags and quiescent
                // seconds.
                string[] asResults = gFK.gaResults[1].Split(' ');
                if (asResults.Length != 5)
                {
                    throw new Exception("Bad results from open file via driver: " + gFK.gsResults);
                }

                iQuiescentTime = Int32.Parse(asResults[4]);

                OFPContextFlags = (OFPContextFlags)UInt32.Parse(asResults[3]);

                LastWriteTimeAtOpenUtc = FKSQLite.DateTimeParse(asResults[1] + " " + asResults[2], false);

                IntPtr hTarget = (IntPtr)(Int32.Parse(asResults[0]));
                hSafeInputHandle = new SafeFileHandle(hTarget, true);

                // Add a reference to the handle so that it doesn't go away, but we
                // keep a reference to it so we can release it ourselves.
                hSafeInputHandle.DangerousAddRef(ref bSafeInputHandleRelease);

                // Get rid of an old write records file if one exists -- used in Close method
                if (!gFK.gbFKValid || !gFK.ExecuteCommand(WRITERECORDS) || !gFK.Success())
                {
                    throw new Exception("Failed to flush write records via driver: " +
                        gFK.gsResults);
                }

                // The input file is open; messages are not processed yet
                gbWaiting = true;

				if (iVerbose > 0)
				{
					FKLogging.FKLog(gsPID + "Results from Backup command: " + gFK.gsResults,
						FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
					FileInfo xInfo = new FileInfo(sOFPFile);
					FKLogging.FKLog(gsPID + "LastWriteTime of file: " + FKSQLite.DateTimeString(xInfo.LastWriteTimeUtc, 7) +
						", Flags " + OFPContextFlags +
					    ", QuiescentTime " + iQuiescentTime,
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
				}
            }
            catch (Exception e)
            {
                sErrMessage = e.ToString();
                string sMessage = gsPID + "Failed to init " + sOFPFile + ": " + sErrMessage;
                if (sMessage.IndexOf("STATUS_ALREADY_COMMITTED", 0) >= 0)
                {
                    FKLogging.FKLog(gsPID + "Another process is performing a backup - quitting.",
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                }
                else
                {
                    FKLogging.FKLog(sMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Given a list of chunk files, find the latest baseline -- either a baseline marker, a
        /// single-chunk baseline or a complete set of baseline chunks.
        /// </summary>
        /// <param name="asFiles"></param>
        /// <param name="fkBaseline"></param>
        /// <param name="sErrMessage"></param>
        /// <returns></returns>
        public static bool LatestBaseline(string[] asFiles, out FKFilename fkBaseline, out bool bIsDeleted, out string sErrMessage)
        {
            fkBaseline = null;
            bIsDeleted = false;
            sErrMessage = "";

            try
            {
                // sort the files by date
                Array.Sort(asFiles);

                // iterate backwards
                int iMax = asFiles.Length-1;
                for (int i = iMax; i >= 0; i--)
                {
                    fkBaseline = new FKFilename(asFiles[i]);

                    // if this is the deleted marker, then note that it's deleted.
                    if (i == iMax && fkBaseline.IsDeleted)
                    {
                        bIsDeleted = true;
                        continue;
                    }

                    if (fkBaseline.IsOFPBaselineMarker)
                    {
                        // single chunk -- an InitOFP was done
                        return true;
                    }


                    if (fkBaseline.IsOFPBaseline)
                    {
                        // See if it's a single chunk file or a baseline set.
                        // Only return true if it's a single chunk file or the complete set of chunks
                        if (fkBaseline.IsChunked)
                        {
                            ArrayList netfiles = GetChunks(fkBaseline.FullPath);
                            if (netfiles.Count > 0)
                            {
								ChunkInfo info = (ChunkInfo)netfiles[0];            // has 0 or 1 elements
                                if (info.bIsComplete)
                                {
                                    return true;
                                }

                                // if incomplete, skip the files of this set and keep searching
                                while (i >= 0 && asFiles[i].StartsWith(info.sPrefix))
                                {
                                    i--;
                                }
                                i++;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }

                // nothing was found
                sErrMessage = "No baseline found";
                fkBaseline = null;
                return false;
            }
            catch (Exception e)
            {
                sErrMessage = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Find the latest baseline in a repository.
        /// </summary>
        /// <param name="sDir">Repository</param>
        /// <param name="fkBaseline">current baseline</param>
        /// <param name="sErrMessage">Human-readable error</param>
        /// <returns>true for success, false for failure</returns>
        public static bool LatestBaseline(string sDir, out FKFilename fkBaseline, out bool bIsDeleted, out string sErrMessage)
        {
            // get the pathnames of all chunk files in the directory
            string[] asFiles = Directory.GetFiles(sDir, "????-??-??_??.??.??.???*");
            return LatestBaseline(asFiles, out fkBaseline, out bIsDeleted, out sErrMessage);
        }

        /// <summary>
        /// Given a list of chunk files, which is the latest version?
        /// </summary>
        /// <param name="asFiles"></param>
        /// <param name="fkLatest"></param>
        /// <returns>false if there is no complete baseline in the list</returns>
        public static bool LatestVersion(string[] asFiles, out FKFilename fkLatest, out string sErrMessage)
        {
            fkLatest = null;
            sErrMessage = "";

            ArrayList axChunks = GetChunks(asFiles);

            // Find the latest complete baseline
            ChunkInfo xChunks = null;
            for (int i = 0; i < axChunks.Count; i++)
            {
                xChunks = (ChunkInfo)axChunks[i];
                if (xChunks.bIsComplete && xChunks.bIsOFPBaseline && !xChunks.bIsOFPBaselineMarker)		// not interested in marker files for this process
                {
                    fkLatest = xChunks.afkChunks[0];
                }
            }

            // without a baseline, there's nothing to look at
            if (fkLatest == null)
            {
                return false;
            }

            DateTime dLastWrite = fkLatest.TimestampUtc;

            // validate each patch and check continuity back to the start
            for (int i = 0; i < axChunks.Count; i++)
            {
                xChunks = (ChunkInfo)axChunks[i];
                // Only sets newer than the current version are examined.
                if (xChunks.dTimestampUtc <= dLastWrite)
                {
                    continue;
                }
                
                // try and see if the file is closed out
                if (!xChunks.bIsComplete)
                {
                    return true;
                }
                
                // Found a patch -- its first timestamp should match the last timestamp of the
                // version we're working with, so validate that.
                if (!xChunks.bIsPatch)
                {
                    sErrMessage = "Not patch series??";
                    return false;
                }

                DateTime dpFirstTimestamp, dpLastTimestamp;
                if (!PatchHeader(xChunks.afkChunks[0], out dpFirstTimestamp, out dpLastTimestamp, out sErrMessage))
                {
                    return false;
                }
                TimeSpan tsSpan = dpFirstTimestamp - dLastWrite;
                // A gap in timestamps ends the chain, and the last continuous version is returned.
                if (tsSpan.TotalMilliseconds > 1)
                {
                    return true;
                }

                fkLatest = xChunks.afkChunks[0];
                dLastWrite = dpLastTimestamp;
            }
            
            return true;
        }

        /// <summary>
        /// Compute the MD5 checksum of a buffer as an uppercase hex string.
        /// </summary>
        /// <param name="xMD5"></param>
        /// <param name="bData"></param>
        /// <param name="iBuffSize"></param>
        /// <returns></returns>
        public static string MD5String(MD5 xMD5, byte[] bData, int iBuffSize)
        {
            xMD5.ComputeHash(bData, 0, iBuffSize);
            string sMD5 = "";
            foreach (byte b in xMD5.Hash)
                sMD5 += b.ToString("X02");
            return sMD5;
        }

        /// <summary>
        /// Given a pathname of a file that's being invalidated (deleted, renamed away, truncated, deleted stream, etc),
        /// see if this could be a baseline event.  If that's the case, there will be a valid WriteRecords file with
        /// some write records in it.  
        /// </summary>
        /// <param name="sFileIn"></param>
        /// <returns></returns>
        public static bool NeedsPatch(string sFileIn)
        {
            try
            {
                UInt32 iRecordSize = (UInt32)Marshal.SizeOf(typeof(BINARY_WRITE_RECORD));
                string sTest = Path.GetFullPath(sFileIn);

                // See if we have a file named "WriteRecords" or an associated repository
                bool bDone = (sTest.ToLower().Contains(Branding.DirectoryName.ToLower()) &&
                    Path.GetFileName(sTest.ToLower()) == WRITERECORDS.ToLower());
                if (!bDone)
                {
                    string fsPath = FKPurge.DiskPathToFKPath(sTest);
                    sTest = Path.Combine(fsPath, WRITERECORDS);
                }

                // See if we have a WriteRecords file in the repository
                FileInfo xInfo = new FileInfo(sTest);
                if (!xInfo.Exists)
                {
                    return false;
                }

                // length of the WriteRecords file will be an exact number of writeable records
                if (xInfo.Length == iRecordSize)
                {
                    FKLogging.FKLog(sTest + " only has one record -- assumed to be a timestamp",
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    return false;
                }
                if ((xInfo.Length % iRecordSize) != 0)
                {
                    FKLogging.FKLog(sTest + " file length invalid: " + xInfo.Length,
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    return false;
                }

                DateTime dFirst, dLast;
                string sErrMessage;
                ArrayList axWrites = BuildWriteRecs(sTest, true, out dFirst, out dLast, out sErrMessage);
                if (sErrMessage != "" || axWrites.Count == 0)
                {
                    FKLogging.FKLog( sTest + " had no records: " + sErrMessage,
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    return false;
                }
                
                // The actual timestamp of a short-lived file is only available from the timestamps
                // in the WriteRecords file.
                if (dFirst == dLast)
                {
                    FKLogging.FKLog(sTest + " had data records (first == last timestamp with " + axWrites.Count + " records)",
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                }
                
                // If we have data records, ensure that the preceding patches and baseline are flushed.
                string sPattern = Path.GetDirectoryName(sTest) + "\\" + FKFilename.FilenameTimestamp(dLast) + "_*_C*";
                bool bMatch;
                axWrites = GetChunks(sPattern, out bMatch);
                FKLogging.FKLog("Series " + sPattern + (bMatch ? " is " : " is not ") + "complete",
                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);

                // A patch is needed when no complete chunk series ends at the last write
                // timestamp.
                return (axWrites.Count == 0 || !bMatch);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Given a patch file, extract the information about the patch.
        /// </summary>
        /// <param name="sData"></param>
        /// <param name="lEOF"></param>
        /// <param name="lTotalBytes"></param>
        public static void ParsePatchInfo(FKFilename xPatch, string sData, out long lEOF, out long lTotalBytes)
        {
            DateTime dLastTimestamp = xPatch.TimestampUtc;
            DateTime dFirstTimestamp = dLastTimestamp.AddMilliseconds(-xPatch.UncompressedSize);
            string sName = xPatch.Name;
            int iStartOfData;
            ParsePatchInfo(out iStartOfData, dFirstTimestamp, dLastTimestamp, out lEOF, out lTotalBytes, 0, sData, sName);
        }

        /// <summary>
        /// Given a patch file's data, parse its lines.  No compressed or encrypted data is to be passed 
        /// to us at this point, so this will work in varying environments.
        /// </summary>
        /// <param name="iEndOfHeaderInfo"></param>
        /// <param name="dFirstTimestamp"></param>
        /// <param name="dLastTimestamp"></param>
        /// <param name="lEOF"></param>
        /// <param name="lTotalBytes"></param>
        /// <param name="sData"></param>
        /// <param name="sName"></param>
        /// <exception cref="Exception">
        /// Thrown if the data does not begin with "From <local date time to .s> To <local date time to .ms> EOF <long> TotalBytes <long>\n"
        /// </exception>
        public static void ParsePatchInfo(out int iEndOfHeaderInfo, DateTime dFirstTimestamp, DateTime dLastTimestamp, out long lEOF, out long lTotalBytes,
            int iVerbose, string sData, string sName)
        {
            int iOffset = 0;

            // From yyyy-MM-dd HH:mm:ss.fff
            iEndOfHeaderInfo = sData.IndexOf('\n', iOffset);
            if (iEndOfHeaderInfo <= 0)
            {
                throw new Exception("Header line 1 failed for " + sName);
            }
            string sLine = sData.Substring(iOffset, iEndOfHeaderInfo - iOffset).Trim();
            // The exact length ensures that the timestamp has millisecond precision and matches
            // the header that GenPatch writes.
            if (!sLine.StartsWith("From ") || sLine.Length != "From yyyy-MM-dd HH:mm:ss.fff".Length)
            {
                throw new Exception("Header line 1 '" + sLine + "' failed for " + sName);
            }
            DateTime dReadFirst = FKSQLite.DateTimeParse(sLine.Substring(5), false);
            TimeSpan xSpan1 = dFirstTimestamp - dReadFirst;
            // A mismatch is only logged, because the name-derived timestamp stays authoritative.
            if (xSpan1.TotalMilliseconds > 1)
            {
                FKLogging.FKLog(gsPID + "Header line 1 '" + sLine + "' unexpected (expected " +
                    FKSQLite.DateTimeString(dFirstTimestamp, 3) + ") for " + sName,
                    FKLogging.SEVERITY.Information, FKLogging.CATEGORY.OFP);
            }
            else if (iVerbose > 0)
            {
                FKLogging.FKLog(gsPID + "Header line 1 '" + sLine + "'",
                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
            }

            iOffset = iEndOfHeaderInfo + 1;
            // To yyyy-MM-dd HH:mm:ss.fff
            iEndOfHeaderInfo = sData.IndexOf('\n', iOffset);
            if (iEndOfHeaderInfo <= 0)
            {
                throw new Exception("Header line 2 failed for " + sName);
            }
            sLine = sData.Substring(iOffset, iEndOfHeaderInfo - iOffset).Trim();
            if (!sLine.StartsWith("To ") || sLine.Length != "To yyyy-MM-dd HH:mm:ss.fff".Length)
            {
                throw new Exception("Header line 2 '" + sLine + "' failed for " + sName);
            }
            DateTime dReadLast = FKSQLite.DateTimeParse(sLine.Substring(3), false);
            TimeSpan xSpan2 = dLastTimestamp - dReadLast;
            if (xSpan2.TotalMilliseconds > 1)
            {
                FKLogging.FKLog(gsPID + "Header line 2 '" + sLine + "' failed for " + sName,
                    FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
            }
            else if (iVerbose > 0)
            {
                FKLogging.FKLog(gsPID + "Header line 2 '" + sLine + "'",
                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
            }

            // EOF <long>
            iOffset = iEndOfHeaderInfo + 1;
            iEndOfHeaderInfo = sData.IndexOf('\n', iOffset);
            if (iEndOfHeaderInfo <= 0)
            {
                throw new Exception("Header line 3 failed for " + sName);
            }
            sLine = sData.Substring(iOffset, iEndOfHeaderInfo - iOffset).Trim();
            if (!sLine.StartsWith("EOF "))
            {
                throw new Exception("Header line 3 '" + sLine + "' failed for " + sName);
            }

            if (iVerbose > 0)
            {
                FKLogging.FKLog(gsPID + "Header line 3 '" + sLine + "'",
                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
            }
            lEOF = Int64.Parse(sLine.Substring(4));

            // TotalBytes <long>
            iOffset = iEndOfHeaderInfo + 1;
            iEndOfHeaderInfo = sData.IndexOf('\n', iOffset);
            if (iEndOfHeaderInfo <= 0)
            {
                throw new Exception("Header line 4 failed for " + sName);
            }
            sLine = sData.Substring(iOffset, iEndOfHeaderInfo - iOffset).Trim();
            if (!sLine.StartsWith("TotalBytes "))
            {
                throw new Exception("Header line 4 '" + sLine + "' failed for " + sName);
            }

            if (iVerbose > 0)
            {
                FKLogging.FKLog(gsPID + "Header line 4 '" + sLine + "'",
                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
            }
            lTotalBytes = Int64.Parse(sLine.Substring(11));
        }

        /// <summary>
        /// Execute a patch operation, if continuity between a baseline and its patch chunks can be
        /// verified.
        /// </summary>
        /// <param name="sPattern">Pattern or explicit file/chunk reference to find all chunks</param>
        /// <param name="sOutfile">The location to put the resulting file, if any</param>
        /// <param name="xTarget">This owns the key hash being patched onto the file, if encrypted</param>
        /// <param name="sErrMessage">Human-readable error message</param>
        /// <returns>true if successful, false if not.  If there is an error, some chunks may be left over in the file system.  Use sErrMessage and FKLogging to determine the source of failure.</returns>
        public static bool Patch(string sPattern, string sOutfile, FKTarget xTarget, out string sErrMessage)
        {
            return Patch(sPattern, sOutfile, xTarget, 0, out sErrMessage);
        }

        public static unsafe bool PatchChunks(ChunkInfo[] axPatches, ChunkInfo xBaseline, FKTarget xTarget, ref string sDestDir,
            bool bDeleteOldChunks, out string sErrMessage)
        {
			bool isIgnoreSecurityFailures = xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.IGNORE_SECURITY_FAILURES);

            MD5 xMD5 = new MD5CryptoServiceProvider();
            long lEOF = 0, lTotalBytes = 0, lTotalActualBytes = 0;
            string sData = "", sMD5 = "";
			sErrMessage = "";

			// we'll need the timestamp from the last chunk of the baseline in order to move through the patches
			if (!xBaseline.bIsOFPBaseline || xBaseline.bIsOFPBaselineMarker || !xBaseline.bIsComplete)
			{
				sErrMessage = "INTERNAL ERROR - invalid baseline " + xBaseline.asChunks[0];
				return false;
			}
			DateTime dLastBaseline = xBaseline.dTimestampUtc;

			// nothing to do
			if (axPatches.Length == 0)
			{
				return true;
			}

			// validate the patches
			foreach (ChunkInfo xPatch in axPatches)
			{
				if (!xPatch.bIsPatch || xPatch.bIsPatchMarker || !xPatch.bIsComplete)
				{
					sErrMessage = "INTERNAL ERROR - invalid patch series " + xPatch.asChunks[0];
					return false;
				}

				DateTime dpStart, dpEnd;
				if (!PatchHeader(xPatch.afkChunks[0], out dpStart, out dpEnd, out sErrMessage))
				{
					return false;
				}
				TimeSpan tsSpan = dpStart - dLastBaseline;
				if ((tsSpan.TotalMilliseconds) > 1.0)
				{
					sErrMessage = "Continuity check failed with " + xPatch.asChunks[0] + " - " +
						"Expected timestamp " + FKSQLite.DateTimeString(dLastBaseline, 3) +
						", Got timestamp " + FKSQLite.DateTimeString(dpStart, 3);
					return false;
				}
				dLastBaseline = dpEnd;
			}

            // Prepare to decompress each baseline chunk
            byte[] bBaseline = new byte[1024 * 1024 * 2];
            byte[] bData = new byte[1024 * 1024 * 2];

            string sChunkFilename = "";     // pre-init for finally block

            try
            {
				FileSecurity fsd = null;

				if (!isIgnoreSecurityFailures)
				{
					// get the Security Descriptor from the baseline chunk set (must exist)
					string sBaselineDir = xBaseline.afkChunks[0].ParentDirTrimmed();
					DirectorySecurity tempDsd = new DirectorySecurity(sBaselineDir, AccessControlSections.All);

					fsd = FKSync.FKFileSDForDir(sBaselineDir, tempDsd);
				}

                // The header is read from the first chunk of the last patch, because its EOF is
                // the final file length.
                FKFilename xBaselineChunk = axPatches[axPatches.Length-1].afkChunks[0];
                fixed (byte* pData = &(bData[0]))
                {
                    IntPtr ipData = new IntPtr(pData);
                    int iData = bData.Length;
                    int iRet;

                    if (xBaselineChunk.IsEncrypted)
                    {
                        iRet = FKTargets.rs_uncompress_buff(xBaselineChunk.FullPath, ipData, ref iData, xTarget.SecretName);
                    }
                    else
                    {
                        iRet = FKTargets.rs_uncompress_buff(xBaselineChunk.FullPath, ipData, ref iData, null);
                    }
                    if (iRet != 0)
                    {
                        String sErr = new String(FKTargets.rs_strerror(iRet));
                        throw new Exception("Failed to uncompress/decrypt (3) " + xBaselineChunk.FullPath + " - " + sErr);
                    }

                    // validate the MD5 checksum to ensure decryption works.
                    sMD5 = MD5String(xMD5, bData, iData);
                    if (sMD5 != xBaselineChunk.MD5String)
                    {
                        throw new Exception("MD5 checksum failed for " + xBaselineChunk.FullPath);
                    }

                    // We converted a byte array to a string within C#
                    sData = new String((sbyte*)(pData), 0, iData);

                    ParsePatchInfo(xBaselineChunk, sData, out lEOF, out lTotalBytes);
                }

                // make the chunks: an EOF that is a multiple of CHUNK_SIZE ends in a full chunk, and an
                // empty file is one empty chunk
                int iChunks = (int)(((lEOF - 1) / (CHUNK_SIZE))) + 1;
                string sFillFormat = "".PadLeft(iChunks.ToString().Length, '0');
                sChunkFilename = xBaselineChunk.Name.Substring(0, FKFilename.TIMESTAMP_LENGTH) + "_{0:" + sFillFormat + "}_" + iChunks + "_B{1}_S" + lEOF;

                // encrypt if needed
                string sSecretHash = xTarget.EncSecretHash;
                if (sSecretHash.Length > 0)
                {
					// the key of the baseline has to match the current encryption key
                    string sBaselineHash = xBaseline.afkChunks[0].KeyHash;
                    // An unencrypted baseline, which has an empty hash, may be encrypted under the
                    // current key. A different key is refused.
                    if (sBaselineHash != sSecretHash && sBaselineHash.Length > 0)
                    {
						throw new Exception("Baseline encryption key does not match current encryption key.");
                    }

                    sChunkFilename += "_K" + sSecretHash;
                }
                sChunkFilename += Path.GetExtension(xBaselineChunk.Name);

                // create the destination directory to be used internally
                if (sDestDir.Length == 0)
                {
                    // Guess the temp directory by finding another Branding.DirectoryName directory in the parent chain
                    int iLocalTempish = xBaselineChunk.ParentDir.IndexOf("\\" + Branding.DirectoryName + "\\");
                    if (iLocalTempish > 0)
                    {
                        sDestDir = FKTargets.TempDir(xBaselineChunk.ParentDir.Substring(0, iLocalTempish + Branding.DirectoryName.Length + 1));
                    }
                    else
                    {
                        sDestDir = FKTargets.TempDir(Path.GetTempPath());
                    }
                }

                // create all of the chunks with a TempFilename MD5 field
                Array.Clear(bBaseline, 0, bBaseline.Length);
                int iChunksCreated;
				// Pre-create the chunks beyond the end of the baseline, zero-filled.
                for (iChunksCreated = (xBaseline.asChunks.Length + 1); iChunksCreated <= iChunks; iChunksCreated++)
                {
                    string sDest = Path.Combine(sDestDir, String.Format(sChunkFilename, iChunksCreated, MD5_TEMPORARY));

                    int iLength = CHUNK_SIZE;
                    if (iChunksCreated == iChunks)
                    {
                        // the last chunk holds the rest of the EOF
                        iLength = (int)(lEOF - (long)(iChunks - 1) * CHUNK_SIZE);
                    }
                    FileStream fDest = new FileStream(sDest, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    fDest.Write(bBaseline, 0, iLength);
                    fDest.Close();
                }

                // A file that shrank ends within a baseline chunk: its last chunk is cut from that one,
                // whether a patch touches it or not.
                if (lEOF < xBaseline.afkChunks[0].UncompressedSize)
                {
                    FKFilename fkLastChunk = xBaseline.afkChunks[iChunks - 1];
                    int iRet = FKTargets.rs_decrypt_uncompress_file(fkLastChunk.FullPath, Path.Combine(sDestDir, String.Format(sChunkFilename, iChunks, MD5_TEMPORARY)),
                        fkLastChunk.IsEncrypted ? xTarget.SecretName : null);
                    if (iRet != 0)
                    {
                        throw new Exception("Failed to uncompress/decrypt (6) " + fkLastChunk.FullPath + " - " + new String(FKTargets.rs_strerror(iRet)));
                    }
                }

                // Go through each patch reading the patch and writing the baseline to make the new chunks
                foreach (ChunkInfo xPatch in axPatches)
                {
                    // files changed in read process, chunks written only in write process
                    lTotalBytes = 0;
                    lTotalActualBytes = 0;

                    PatchChunkSet(xPatch, xBaseline, xTarget, lEOF, sDestDir, sChunkFilename, xMD5, bData, bBaseline, ref lTotalBytes, ref lTotalActualBytes);
                }

                // We're done with the dependent patches and baselines, so compress the chunks that
                // we created temporarily into the new baseline, reusing untouched baseline chunks.
                for (iChunksCreated = 1; iChunksCreated <= iChunks; iChunksCreated++)
                {
                    string sSource = Path.Combine(sDestDir, String.Format(sChunkFilename, iChunksCreated, MD5_TEMPORARY));
                    string sDest;

                    FileInfo fiSource = new FileInfo(sSource);
                    // A temp chunk exists only if it was made above or a patch touched it. Untouched
                    // chunks reuse the baseline file and its MD5 as they are.
                    if (fiSource.Exists)
                    {
                        // read the chunks back in for the checksum
                        int iLength = CHUNK_SIZE;
                        if (iChunksCreated == iChunks)
                        {
                            iLength = (int)(lEOF - (long)(iChunks - 1) * CHUNK_SIZE);
                        }
                        FileStream fDest = fiSource.OpenRead();
                        fDest.Read(bData, 0, iLength);
                        fDest.Close();
                        sMD5 = MD5String(xMD5, bData, iLength);
                        sDest = Path.Combine(sDestDir, String.Format(sChunkFilename, iChunksCreated, sMD5));
                        fixed (byte* p = &(bData[0]))
                        {
                            IntPtr ip = new IntPtr(p);
                            int iRet = FKTargets.rs_compress_buff(ip, iLength, sDest, xTarget.SecretName);
                            if (iRet != 0)
                            {
								// It's *possible* that the mounted share does not have ACL privileges, and therefore
								// this error is being thrown.  Return the actual reason...
								string sICFail = new String(FKTargets.rs_strerror(iRet));
								if ((iRet & 0xffff) == 9)
								{
									sICFail += "; iRet=" + iRet.ToString("X") + "; iFinalLength=" + iLength.ToString("N0") + "; bData.Length=" +
										bData.Length.ToString("N0") + "; pBuffer=" + ip.ToInt32().ToString("X");
								}
								throw new Exception("Failed to compress/encrypt " + sDest + " - " + sICFail);
                            }
                        }
                        fiSource.Delete();
                    }
                    else
                    {
                        // the chunk was not patched, so the baseline chunk is used as it is
                        FKFilename fkOldChunk = xBaseline.afkChunks[iChunksCreated - 1];
                        sDest = Path.Combine(sDestDir, String.Format(sChunkFilename, iChunksCreated, fkOldChunk.MD5String));
                        if (sSecretHash.Length > 0 && !fkOldChunk.IsEncrypted)
                        {
                            // the unencrypted baseline chunk is stored again under the current key
                            fixed (byte* p = &(bData[0]))
                            {
                                IntPtr ip = new IntPtr(p);
                                int iOldLength = bData.Length;
                                int iRet = FKTargets.rs_uncompress_buff(fkOldChunk.FullPath, ip, ref iOldLength, null);
                                if (iRet == 0)
                                {
                                    iRet = FKTargets.rs_compress_buff(ip, iOldLength, sDest, xTarget.SecretName);
                                }
                                if (iRet != 0)
                                {
                                    throw new Exception("Failed to compress/encrypt " + sDest + " - " + new String(FKTargets.rs_strerror(iRet)));
                                }
                            }
                        }
                        else if (bDeleteOldChunks)
                        {
                            File.Move(fkOldChunk.FullPath, sDest);
                        }
                        else
                        {
                            File.Copy(fkOldChunk.FullPath, sDest);
                        }
                    }

                    if (!isIgnoreSecurityFailures) { File.SetAccessControl(sDest, fsd); }
                }

                // Now, delete the storage for the baseline and patches if the caller requested it
                if (bDeleteOldChunks)
                {
                    foreach (string sFile in xBaseline.asChunks)
                    {
                        File.Delete(sFile);
                    }
                    foreach (ChunkInfo xPatch in axPatches)
                    {
                        foreach (string sFile in xPatch.asChunks)
                        {
                            File.Delete(sFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                sErrMessage = e.Message;
                return false;       // finally below will clean up the mess
            }
            finally
            {
                // Delete all *_BXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX_S* files in sDestDir -- this will
                // remove all uncompleted chunks on both good and bad completes.
                try
                {
                    if (sChunkFilename.Length > 0 && Directory.Exists(sDestDir))
                    {
                        String[] asTempChunks = Directory.GetFiles(sDestDir, "*_BXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX_S*");
                        foreach (string sTempFile in asTempChunks)
                        {
                            File.Delete(sTempFile);
                        }
                    }
                }
                catch
                {
                    // never break here
                }
            }

            return true;
        }

        private static unsafe void PatchChunkSet(ChunkInfo xChunk, ChunkInfo xBaseline, FKTarget xTarget, long lEOF, string sDestDir, string sNameFormat,
            MD5 xMD5, byte[] bData, byte[] bBaseline, ref long lTotalExpectedBytes, ref long lTotalActualBytes)
        {
            if (xChunk.asChunks.Length != xChunk.afkChunks.Length)
            {
                throw new ApplicationException("INTERNAL ERROR on chunk length in " + xChunk.asChunks[0]);
            }

            fixed (byte* p = &(bData[0]))	// patch chunk data bytes
            fixed (byte* pBaseline = &(bBaseline[0]))   // baseline data bytes
            {
                int iChunksInBaseline = xBaseline.afkChunks[0].Chunks; // how many data chunks there are in the baseline
                int iChunksInDest = (int)((lEOF / (CHUNK_SIZE))) + 1;

                IntPtr ipBaseline = new IntPtr(pBaseline);
                IntPtr ipData = new IntPtr(p);

                int ifinal = (int) (lEOF % CHUNK_SIZE);
                for (int i = 0; i<xChunk.asChunks.Length; i++)
                {
                    // get the patch chunk into memory
                    FKFilename xPatch = xChunk.afkChunks[i];
                    string sPatch = xChunk.asChunks[i];

                    string sName = xPatch.Name;
                    long lTotalBytes = 0;
                    string sMD5 = "";
                    int iStartOfData = 0;
                    int iEndOfLine = -1;

                    DateTime dLastTimestamp = xPatch.TimestampUtc;
                    DateTime dFirstTimestamp = dLastTimestamp.AddMilliseconds(-xPatch.UncompressedSize);

                    int iPatchLength = bData.Length;
                    int iRet;

                    // Fill the datablock with data, get the patch starter block and initialize
                    if (xPatch.IsEncrypted)
                    {
                        iRet = FKTargets.rs_uncompress_buff(sPatch, ipData, ref iPatchLength, xTarget.SecretName);
                    }
                    else
                    {
                        iRet = FKTargets.rs_uncompress_buff(sPatch, ipData, ref iPatchLength, null);
                    }

                    if (iRet != 0)
                    {
                        String sErr = new String(FKTargets.rs_strerror(iRet));
                        throw new Exception("Failed to uncompress/decrypt (4) " + sPatch + " - " + sErr);
                    }

                    sMD5 = MD5String(xMD5, bData, iPatchLength);
                    if (sMD5 != xPatch.MD5String)
                    {
                        throw new Exception("MD5 checksum failed for " + sPatch);
                    }

                    // We converted a byte array to a string within C#, one char per byte (Latin-1), so that
                    // the string's indexes are the data's offsets
                    string sData = new String((sbyte*)(p), 0, iPatchLength, System.Text.Encoding.GetEncoding(28591));

                    long lEOFPatch;
                    if (1 == xPatch.ChunkNumber)
                    {
                        ParsePatchInfo(out iEndOfLine, dFirstTimestamp, dLastTimestamp, out lEOFPatch, out lTotalBytes, 0, sData, sName);
                        lTotalExpectedBytes += lTotalBytes;
                    }

                    // we've validated the header and are back to where we were after calling ParsePatchInfo
                    int iLength = 0;
                    while (iEndOfLine < (iPatchLength-1))
                    {
                        iStartOfData = iEndOfLine + 1;
                        iEndOfLine = sData.IndexOf('\n', iStartOfData);
                        if (iEndOfLine <= 0)
                        {
                            throw new Exception("Data block Header line failed for " + sName);
                        }

                        string sLine = sData.Substring(iStartOfData, iEndOfLine - iStartOfData).Trim();

                        string[] fields = sLine.Split(' ');
                        if (fields.Length != 3 || fields[0] != "W")
                        {
                            throw new Exception("Invalid data line (expected W length offset): " + sLine);
                        }

                        iLength = Int32.Parse(fields[1]);
                        long lOffset1 = Int64.Parse(fields[2]);
                        int iLineLength = iLength;

                        lTotalActualBytes += iLength;

                        // We're done -- there's one entry at the end of the file 
                        if (lOffset1 >= lEOF)
                        {
                            break;
                        }
                        if ((lOffset1 + iLength) > lEOF)
                        {
                            iLength = (Int32)(lEOF - lOffset1);
                        }

						// now that everything is verified, run the patch
                        // Read the data that follows the line from bData, and update the files that it affected...
                        int iDataLength = iLength;
                        int iDataOffset = iEndOfLine + 1;
                        while (iDataLength > 0)
                        {
                            // The chunk number is 1-based and taken from the offset. A write can
                            // cross a chunk boundary, which is why the loop runs until the data is
                            // used up.
                            int ichunk = (int) (lOffset1/CHUNK_SIZE) + 1;
                            int ifchunk = (int)(lOffset1 % CHUNK_SIZE);
                            int icompute = Math.Min(CHUNK_SIZE - ifchunk, iDataLength);	// need to cross chunk boundary?

                            // if this is the last chunk, then recompute the length
                            int thisChunkLength = CHUNK_SIZE;
                            if (ichunk == iChunksInDest)
                            {
                                thisChunkLength = ifinal;
                            }

                            // get the patch chunk that we're writing into
                            string sPatchChunk = Path.Combine(sDestDir, String.Format(sNameFormat, ichunk, MD5_TEMPORARY));

                            // Figure out if we're writing to a chunk that we've already created or that we should read from the baseline
                            FileInfo fiPatchChunk = new FileInfo(sPatchChunk);
                            // Once a temp chunk exists, it holds the newer data and is updated in
                            // place. Otherwise the baseline chunk is decompressed first.
                            if (fiPatchChunk.Exists)
                            {
                                FileStream fDest = fiPatchChunk.Open(FileMode.Open, FileAccess.Write);

                                // Go to the offset, write the data without memcpy
                                if (ifchunk > 0)
                                {
                                    fDest.Seek(ifchunk, SeekOrigin.Begin);
                                }
                                fDest.Write(bData, iDataOffset, icompute);
                                fDest.Close();
                            }
                            else
                            {
                                // read the chunk, change it, and write it out.
                                int iBaselineLength = bBaseline.Length;
                                string sBaselinePatchChunk = xBaseline.asChunks[ichunk - 1];
                                if (xBaseline.afkChunks[ichunk - 1].IsEncrypted)
                                {
                                    iRet = FKTargets.rs_uncompress_buff(sBaselinePatchChunk, ipBaseline, ref iBaselineLength, xTarget.SecretName);
                                }
                                else
                                {
                                    iRet = FKTargets.rs_uncompress_buff(sBaselinePatchChunk, ipBaseline, ref iBaselineLength, null);
                                }

                                if (iRet != 0)
                                {
                                    string sErr = new String(FKTargets.rs_strerror(iRet));
                                    string sUnknown = "Failed to uncompress/decrypt (5) " + xBaseline.asChunks[ichunk - 1] + " - " + sErr;
                                    throw new Exception(sUnknown);
                                }

                                int idatalength = CHUNK_SIZE;
                                // check to ensure we have a valid decrypted file
                                if (ichunk == iChunksInBaseline)
                                {
                                    // The last baseline chunk holds the remainder of the size. A
                                    // remainder of 0 means a full chunk.
                                    int iRemainder = (int)(xBaseline.afkChunks[0].UncompressedSize % CHUNK_SIZE);
                                    if (iRemainder > 0)
                                    {
                                        idatalength = iRemainder;
                                    }
                                }
                                if (iBaselineLength != idatalength)
                                {
                                    throw new Exception("Wrong chunk size for " + xBaseline.asChunks[ichunk - 1] + ", expected " + idatalength + ", got " + iBaselineLength + " bytes.");
                                }

                                // now check MD5, and alter record
                                sMD5 = MD5String(xMD5, bBaseline, iBaselineLength);
                                if (sMD5 != xBaseline.afkChunks[ichunk - 1].MD5String)
                                {
                                    throw new Exception("MD5 checksum failed for " + xBaseline.asChunks[ichunk - 1]);
                                }

                                // zero it out so there's no data from previous iterations
                                for ( int iByte = iBaselineLength; iByte < thisChunkLength; iByte++)
                                {
                                    bBaseline[iByte] = 0;
                                }

                                // "Patch" the memory region
                                System.Array.Copy(bData, iDataOffset, bBaseline, ifchunk, icompute);

                                // Recreate the chunk now
                                FileStream fDest = fiPatchChunk.Open(FileMode.CreateNew, FileAccess.Write);
                                fDest.Write(bBaseline, 0, thisChunkLength);
                                fDest.Close();
                            }

                            // adjust parameters for next loop
                            lOffset1 += icompute;
                            iDataLength -= icompute;
                            iDataOffset += icompute;
                        }

                        // compute where the next line follows the data of this one
                        iEndOfLine += iLineLength;
                    }
                }
            }
        }

        /// <summary>
        /// Parse the header and return the data within the header plus the timestamps
        /// in a native file system time (Utc)
        /// </summary>
        /// <param name="xPatch">A chunk that is a patch header chunk</param>
        /// <param name="dFirstTimestamp">the beginning timestamp</param>
        /// <param name="dLastTimestamp">the ending timestamp</param>
        /// <returns></returns>
        public static bool PatchHeader(FKFilename xPatch, out DateTime dFirstTimestamp, out DateTime dLastTimestamp, out string sErrMessage)
        {
            if (!xPatch.IsChunked || !xPatch.IsPatchFile)
            {
                sErrMessage = "Not a chunked patch file: " + xPatch.Name;
                dFirstTimestamp = DateTime.MinValue;
                dLastTimestamp = DateTime.MinValue;
                return false;
            }

            dLastTimestamp = xPatch.TimestampUtc;
            // The patch name stores the last timestamp, and UncompressedSize holds the span in
            // milliseconds.
            dFirstTimestamp = dLastTimestamp.AddMilliseconds(-xPatch.UncompressedSize);
            sErrMessage = "";
            return true;
        }

        /// <summary>
        /// Given a patch chunk's pathname, pull the timestamps out of the patch chunk's name and return them.
        /// </summary>
        /// <param name="sPatchChunk"></param>
        /// <param name="dFirstTimestamp"></param>
        /// <param name="dLastTimestamp"></param>
        /// <returns></returns>
        public static bool PatchHeader(string sPatchChunk, out DateTime dFirstTimestamp, out DateTime dLastTimestamp, out string sErrMessage)
        {
            FKFilename fk = new FKFilename(sPatchChunk);
            return PatchHeader(fk, out dFirstTimestamp, out dLastTimestamp, out sErrMessage);
        }

        /// <summary>
        /// Store the data of a write reported by the driver that is in the part of the file that is still to be
        /// copied, so that the copy can merge it.  Overlaps with records already kept are trimmed away.
        /// </summary>
        /// <param name="xRec">The write reported by the driver</param>
        /// <param name="hDriverMap">Mapping of the input file</param>
        /// <returns>true if data was read for the write</returns>
        private bool ProcessWriteRecordFromDriver(WriteRec xRec, IntPtr hDriverMap)
        {
            bool bRead = false;
            // Writes are ignored when they lie wholly before the copy position, start at or past
            // the end of the file, or arrive while waiting or too busy. Those bytes are copied
            // directly or not needed.
            if (gbWaiting || gbTooBusy || xRec.iLength <= 0 || (xRec.iOffset + xRec.iLength) < giPosition || xRec.iOffset >= giInfileLength)
            {
                return bRead;
            }

            // limit the write to the length of the file
            if ((xRec.iOffset + xRec.iLength) > giInfileLength)
            {
                xRec.iLength = (int)(giInfileLength - xRec.iOffset);
            }

            long lStart = xRec.iOffset;
            long lEnd = lStart + xRec.iLength;
            long lLength = xRec.iLength;

            try
            {
                int iInsertAt = -1;
                lock (gaWriteRecords.SyncRoot)
                {
                    // find where the record goes, skipping records that are already covered
                    for (int i = 0; i < gaWriteRecords.Count; i++)
                    {
                        WriteRec xTest = (WriteRec)gaWriteRecords[i];
                        // An earlier record that reaches at least to this write's end already
                        // covers it, so the write is skipped.
                        if (xTest.iOffset < xRec.iOffset)
                        {
                            if ((xTest.iOffset + xTest.iLength) < lEnd)
                            {
                                continue;
                            }
                            if (iVerbose > 0)
                            {
                                FKLogging.FKLog(gsPID + "...Skipping overlapping record " + xRec.iLength + " @ " + xRec.iOffset,
                                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                            }
                            return bRead;
                        }
                        if (xTest.iOffset > xRec.iOffset)
                        {
                            iInsertAt = i;
                            break;
                        }
                        // A kept record at the same offset with at least the same length makes
                        // this write a duplicate.
                        if (xTest.iLength >= lLength)
                        {
                            if (iVerbose > 0)
                            {
                                FKLogging.FKLog(FKLogging.FKApplication(), gsPID + "...Skipping duplicate " + xRec.iLength + " @ " + xRec.iOffset,
                                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                            }
                            return bRead;
                        }
                    }

                    // trim the parts of the record that overlap unwritten records
                    for (int i = Math.Max(iInsertAt - 1, 0); i < gaWriteRecords.Count; i++)
                    {
                        WriteRec xTest = (WriteRec)gaWriteRecords[i];
                        if (xTest.bDataWritten)
                        {
                            continue;
                        }
                        long lTestStart = xTest.iOffset;
                        long lTestEnd = lTestStart + xTest.iLength;
                        if (lStart < lTestStart && lEnd > lTestStart && lEnd <= lTestEnd)
                        {
                            // the record runs into the test record
                            xRec.iLength = (int)(lTestStart - lStart);
                        }
                        else if (lStart >= lTestStart && lEnd <= lTestEnd)
                        {
                            // the record is entirely within the test record
                            xRec.iLength = 0;
                            break;
                        }
                        else if (lStart >= lTestStart && lStart < lTestEnd && lEnd > lTestEnd)
                        {
                            // the record starts inside the test record
                            xRec.iOffset = lTestEnd;
                            xRec.iLength = (int)(lEnd - lTestEnd);
                        }
                        else if (lStart <= lTestStart && lEnd >= lTestEnd)
                        {
                            // the record covers the test record -- handle the tail separately
                            if (lEnd > lTestEnd)
                            {
                                WriteRec xTail = new WriteRec();
                                xTail.iOffset = lTestEnd;
                                xTail.iLength = (int)(lEnd - lTestEnd);
                                // The recursion happens while this thread already holds the lock,
                                // and Monitor allows the same thread to enter again.
                                bRead |= ProcessWriteRecordFromDriver(xTail, hDriverMap);
                            }
                            xRec.iLength = (int)(lTestStart - lStart);
                        }
                    }

                    if (gbWaiting || gbTooBusy || xRec.iLength <= 0 || (xRec.iOffset + xRec.iLength) < giPosition || xRec.iOffset >= giInfileLength)
                    {
                        return bRead;
                    }

                    // read the data of the write from the mapping
                    xRec.bData = new byte[xRec.iLength];
                    bRead = true;

                    uint mapOffsetHigh = (uint)(xRec.iOffset >> 32);
                    uint mapOffsetLow = (uint)(xRec.iOffset & ~giGranularity);
                    uint mapSize = (uint)(xRec.iLength + xRec.iOffset - mapOffsetLow);
                    IntPtr hView = MapViewOfFile(hDriverMap, SECTION_MAP_READ, mapOffsetHigh, mapOffsetLow, mapSize);
                    if (hView == IntPtr.Zero)
                    {
                        string sICFail = FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error());
                        throw new Exception("MapViewOfFile failed: " + sICFail);
                    }
                    // This uses the same granularity rounding as in GenPatch: the view starts at
                    // the rounded offset and the cursor moves forward by the remainder.
                    IntPtr pCursor = new IntPtr(hView.ToInt64() + (xRec.iOffset & giGranularity));
                    Marshal.Copy(pCursor, xRec.bData, 0, (int)xRec.iLength);
                    UnmapViewOfFile(hView);

                    if (iInsertAt >= 0)
                    {
                        gaWriteRecords.Insert(iInsertAt, xRec);
                    }
                    else
                    {
                        gaWriteRecords.Add(xRec);
                    }

                    // merge records that follow each other directly
                    int iMerged = 0;
                    WriteRec xPrev = null;
                    for (int i = 0; i < gaWriteRecords.Count; i++)
                    {
                        WriteRec xTest = (WriteRec)gaWriteRecords[i];
                        if (xTest.bData.Length == 0)
                        {
                            continue;
                        }
                        // Records that follow each other directly are merged into the earlier one.
                        // The later one is emptied and flagged for removal below.
                        if (xPrev != null && (xPrev.iOffset + xPrev.iLength) == xTest.iOffset)
                        {
                            Array.Resize(ref xPrev.bData, (int)(xPrev.iLength + xTest.bData.Length));
                            Array.Copy(xTest.bData, 0L, xPrev.bData, xPrev.iLength, (long)xTest.bData.Length);
                            xPrev.iLength += xTest.iLength;
                            iMerged++;
                            xTest.bData = new byte[0];
                            xTest.bDataWritten = true;
                        }
                        else
                        {
                            xPrev = xTest;
                        }
                    }

                    if (iMerged > 0 && Verbosity > 1 && FKLogging.DebugMessages())
                    {
                        FKLogging.FKLog(FKLogging.FKApplication(), gsPID + "Found " + iMerged + " records out of " + gaWriteRecords.Count + " that could be merged",
                            FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                    }

                    // check the records, total the data kept and drop the written ones
                    long lPrevOffset = long.MaxValue;
                    long lTotalData = 0;
                    // The walk goes backwards so that RemoveAt does not shift indexes still to be
                    // visited.
                    for (int i = gaWriteRecords.Count - 1; i >= 0; i--)
                    {
                        WriteRec xTest = (WriteRec)gaWriteRecords[i];
                        lTotalData += xTest.bData.Length;
                        // More than 8 chunk sizes of pending data marks the file as too busy, and
                        // the copy is abandoned.
                        if (lTotalData > CHUNK_SIZE * 8)
                        {
                            FKLogging.FKLog(FKLogging.FKApplication(), gsPID + "...TOO MUCH DATA - " + lTotalData.ToString("N0"),
                                FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                            gbTooBusy = true;
                        }
                        if (xTest.iOffset > lPrevOffset)
                        {
                            FKLogging.FKLog(FKLogging.FKApplication(), gsPID + "RECORD OUT OF SEQUENCE: Rec " + i + "@" + xTest.iOffset + ", Prev " + lPrevOffset,
                                FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                        }
                        lPrevOffset = xTest.iOffset;
                        if (xTest.bDataWritten)
                        {
                            if (xTest.bData.Length > 0)
                            {
                                FKLogging.FKLog(FKLogging.FKApplication(), gsPID + "RECORD DATA ERROR: Rec " + i + "@" + xTest.iOffset +
                                    ", bDataWritten set with " + xTest.bData.Length + " bytes", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                                xTest.bData = new byte[0];
                            }
                            gaWriteRecords.RemoveAt(i);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return bRead;
            }
            catch (Exception e)
            {
                string sMessage = gsPID + "Exception in ProcessWriteRecordFromDriver: ";
                Exception xException = e;
                do
                {
                    ErrorWrapper xError = new ErrorWrapper(xException);
                    sMessage += "Error code " + xError.ErrorCode.ToString("X") + ", Exception " + xException.ToString() + "\r\n";
                    xException = xException.InnerException;
                } while (xException != null);
                FKLogging.FKLog(FKLogging.FKApplication(), sMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                throw;
            }

            return bRead;
        }

        /// <summary>
        /// Stop the driver message thread if it runs, and prepare a new one.
        /// </summary>
        private void ResetMessageThread()
        {
            if (gGetMessageThread != null && gGetMessageThread.IsAlive)
            {
                try
                {
                    gGetMessageThread.Abort();
                    // Join is bounded so that a thread stuck in FilterGetMessage cannot block the
                    // caller for ever.
                    gGetMessageThread.Join(DEFAULT_BUSYTHRESHOLDMSEC);
                }
                catch
                {
                }
            }

            // A Thread can be started only once, so a new one is prepared for the next GenPatch.
            gGetMessageThread = new Thread(new ThreadStart(GetMessageFromDriver));
            gGetMessageThread.IsBackground = true;

            giLastWriteIndex = 0;
            for (int i = 0; i < gaLastWrites.Length; i++)
            {
                gaLastWrites[i] = 0;
            }
            gbWaiting = true;
        }

        /// <summary>
        /// Create an empty, uniquely named temporary file in the given directory and return its name.
        /// </summary>
        /// <param name="sTempDir">Directory for the file, "" for the current directory</param>
        /// <returns></returns>
        public static string TempFileLong(string sTempDir)
        {
            string sPrefix = "fk" + GetCurrentProcessId().ToString() + "_";
            long lTicks = DateTime.Now.Ticks;
            string sTempFile = "";

            // Up to 99 tick-based names are tried. Each collision bumps the tick, and then the
            // method throws.
            for (int i = 0; i < 99; i++)
            {
                sTempFile = Path.Combine(sTempDir, sPrefix + lTicks.ToString("X") + ".tmp");
                if (!File.Exists(sTempFile))
                {
                    FileStream fTemp = File.Create(sTempFile);
                    fTemp.Close();
                    return sTempFile;
                }
                lTicks++;
            }

            throw new Exception("Could not create a temporary file in " + 99 + " tries.");
        }

        public bool Truncate(DateTime dWhen, out string sErrMessage)
        {
            sErrMessage = "";
            string sMessage;

            try
            {
                // Check Input File
                if (hSafeInputHandle.IsInvalid)
                {
                    throw new Exception("The input file is not open yet.");
                }

                // ensure message thread is reset
                ResetMessageThread();

                string sTimestamp = FKSQLite.DateTimeString(dWhen, 3);

                if (iVerbose > 0)
                {
                    FKLogging.FKLog(gsPID + "Sending command: Truncate " + sTimestamp, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                }
                // Get rid of an old write records file if one exists -- this is normal during any shutdown
                // operation.
                if (!gFK.gbFKValid || !gFK.ExecuteCommand("Truncate " + sTimestamp) || !gFK.Success())
                {
                    throw new Exception("Failed to truncate the WriteRecords file via driver: " +
                        gFK.gsResults);
                }

                if (iVerbose > 0)
                {
                    FKLogging.FKLog(gsPID + "Results from Truncate command: " + gFK.gsResults,
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                }
            }
            catch (Exception e)
            {
                sErrMessage = e.ToString();
                sMessage = gsPID + "Failed to truncate " + InputFile + ": " + sErrMessage;
                if (iVerbose > 0)
                {
                    Console.WriteLine(sMessage);
                }
                FKLogging.FKLog(sMessage, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.OFP);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Given a complete set of chunks (contain a Baseline or Patch in the filename), create a
        /// single output file from their contents
        /// </summary>
        /// <param name="aChunk">Possibly a valid ChunkInfo object that has 1 or more chunks that are a valid patchset</param>
        /// <param name="sOutFile">The output file to write into</param>
		/// <param name="xTarget">If the associated file is encrypted, the appropriate target for the file</param>
		/// <param name="sErr">if false, human-readable error.</param>
        /// <returns></returns>
        public static unsafe bool UnChunk(ChunkInfo aChunk, string sOutFile, FKTarget xTarget, out string sErr, UnChunkProgress xProgress)
        {
            sErr = "";

            MD5 xMD5 = new MD5CryptoServiceProvider();

            int iLength = CHUNK_SIZE;

            FileStream fStream = null;

            try
            {
                // copy the decrypted/decompressed file to the destination
                byte[] bData = new byte[1024 * 1024 * 2];
                fixed (byte* p = &(bData[0]))
                {
                    IntPtr ip = new IntPtr(p);
                    fStream = new FileStream(sOutFile, FileMode.Create, FileAccess.Write);
                    for (int i = 0; i < aChunk.afkChunks.Length; i++)
                    {
                        FKFilename xChunk = aChunk.afkChunks[i];
                        string sName = xChunk.FullPath;
                        if (!xChunk.IsChunked || xChunk.ChunkNumber != (i + 1))
                        {
                            throw new Exception(sName + " is not a valid chunk filename");
                        }

                        iLength = bData.Length;
                        int iRet;

                        if (xChunk.IsEncrypted)
                        {
                            iRet = FKTargets.rs_uncompress_buff(sName, ip, ref iLength, xTarget.SecretName);
                        }
                        else
                        {
                            iRet = FKTargets.rs_uncompress_buff(sName, ip, ref iLength, null);
                        }

                        if (iRet != 0)
                        {
                            String sErr2 = new String(FKTargets.rs_strerror(iRet));
                            throw new Exception("Failed to uncompress chunk " + sName + " - " + sErr2);
                        }

                        // validate the MD5 checksum to ensure decryption works.
                        string sMD5 = MD5String(xMD5, bData, iLength);
                        if (sMD5 != xChunk.MD5String)
                        {
                            throw new Exception("MD5 checksums do not match for " + sName);
                        }
                        fStream.Write(bData, 0, iLength);

                        if (xProgress != null)
                        {
                            // Progress returning false aborts the copy, and the partial output
                            // file is left in place.
                            if (xProgress(iLength) == false)
                            {
                                return (false);
                            }
                        }
                    }

                    // validate the file size
                    FKFilename xFinal = aChunk.afkChunks[0];
                    // The size is checked against the first chunk's UncompressedSize, which is the
                    // whole file's length.
                    if (fStream.Length != xFinal.UncompressedSize)
                    {
                        throw new Exception("Expected " + xFinal.UncompressedSize + " bytes, got " + fStream.Length + " - " + xFinal.FullPath);
                    }
                }
            }
            catch (Exception e)
            {
                sErr = e.ToString();
                return false;
            }
            finally
            {
                if (fStream != null)
                {
                    fStream.Close();
                }
            }


            return true;
        }

        /// <summary>
        /// If no writes have taken place in QuiescentTime, this will return.  Otherwise it waits until
        /// no writes have taken place for QuiescentTime seconds.
        /// </summary>
        public void WaitForQuiescence()
        {
            ThreadPriority xPriority = Thread.CurrentThread.Priority;
            FileInfo xInputFile = new FileInfo(gsInputFile);
            double lSleepMsec = QuiescentTime * 1000;

            TimeSpan tsSinceLastWrite = DateTime.Now - LastWriteTimeFromDriver;

            // Unless the writer is known, the file's own LastWriteTime can show that it is already
            // quiet, and then no wait is needed.
            if ((OFPContextFlags & EvviRix.OFPContextFlags.OFPFL_KnownWriter) == 0)
            {
                // Ensure that the file doesn't have a final LastWriteTime
                // already before we wait, in case we're very busy.
                if (tsSinceLastWrite.TotalMilliseconds > lSleepMsec)
                {
                    xInputFile.Refresh();
                    tsSinceLastWrite = DateTime.Now - xInputFile.LastWriteTime;
                }

                // a file that is already quiet needs no wait
                if (tsSinceLastWrite.TotalMilliseconds > lSleepMsec)
                {
                    return;
                }
            }

            // fill the prefixes
			string sHeader = "["+GetCurrentProcessId() + ":" + GetCurrentThreadId() + "]";
			if (FKLogging.DebugMessages())
				FKLogging.FKLog(sHeader + "WAITING " + QuiescentTime + " seconds for " + gsInputFile, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
            // This first full sleep gives the driver a chance to report any writes still arriving.
            Thread.Sleep((int)lSleepMsec);

            // raise the priority of the waiting thread
            try
            {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }
            catch
            {
            }

            // and that we haven't passed the quiesency point in the mean time
            tsSinceLastWrite = DateTime.Now - LastWriteTimeFromDriver;
            if (tsSinceLastWrite.TotalMilliseconds > lSleepMsec)
            {
                xInputFile.Refresh();
                tsSinceLastWrite = DateTime.Now - xInputFile.LastWriteTime;
            }

			if (FKLogging.DebugMessages())
				FKLogging.FKLog(sHeader + "Waiting for " + gsInputFile + " - Time since last write: " + tsSinceLastWrite, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);

            // loop until there's been QuiescentTime delay in writes
            while (tsSinceLastWrite.TotalMilliseconds < lSleepMsec)
            {
                // sleep just until the quiescent time is hit
                int iSleepMsec = (int)(lSleepMsec - tsSinceLastWrite.TotalMilliseconds + 100);

                if (FKLogging.DebugMessages())
                {
                    FKLogging.FKLog(sHeader + DateTime.Now.ToString("[HH:mm:ss.fff]") +
                        "...Time since last write: " + tsSinceLastWrite + ", sleep " + iSleepMsec.ToString("N0") + " msec", 
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);
                }

                // and sleep again if there have not been writes since the last good write
                Thread.Sleep(iSleepMsec);

                // determine if we still have another QuiescentTime of no writes
                tsSinceLastWrite = DateTime.Now - LastWriteTimeFromDriver;
                if (tsSinceLastWrite.TotalMilliseconds > lSleepMsec)
                {
                    xInputFile.Refresh();
                    tsSinceLastWrite = DateTime.Now - xInputFile.LastWriteTime;
                }
            }

			if (FKLogging.DebugMessages())
				FKLogging.FKLog(sHeader + "DONE WAITING.", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.OFP);

            Thread.CurrentThread.Priority = xPriority;
        }

        #region Constants/Data fields

        [Flags]
		private enum PageProtection : uint
		{
			NoAccess   = 0x001,
			Readonly   = 0x002,
			ReadWrite  = 0x004,
			WriteCopy  = 0x008,
			Execute           = 0x010,
			ExecuteRead       = 0x020,
			ExecuteReadWrite  = 0x040,
			ExecuteWriteCopy  = 0x080,
			Guard    = 0x100,
			NoCache  = 0x200,
			WriteCombine = 0x400,
		}

        private static string gsPID = "["+System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + "]";

        // As defined by MSDN and WinNT.h
        private const UInt32 STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        private const UInt32 FILE_BEGIN = 0;
        private const UInt32 FILE_CURRENT = 1;
        private const UInt32 FILE_END = 2;

        private const UInt32 SECTION_QUERY = 0x0001;
        private const UInt32 SECTION_MAP_WRITE = 0x0002;
        private const UInt32 SECTION_MAP_READ = 0x0004;
        private const UInt32 SECTION_MAP_EXECUTE = 0x0008;
        private const UInt32 SECTION_EXTEND_SIZE = 0x0010;
        private const UInt32 SECTION_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SECTION_QUERY |
            SECTION_MAP_WRITE |
            SECTION_MAP_READ |
            SECTION_MAP_EXECUTE |
            SECTION_EXTEND_SIZE);

        private const UInt32 FILE_MAP_ALL_ACCESS = SECTION_ALL_ACCESS;

        private const UInt32 FILE_SHARE_NONE = 0x00000000;
        private const UInt32 FILE_SHARE_READ = 0x00000001;
        private const UInt32 FILE_SHARE_WRITE = 0x00000002;
        private const UInt32 FILE_SHARE_DELETE = 0x00000004;

        // ERROR_IO_PENDING as an HRESULT
        private const UInt32 OVERLAPPED_IO = 0x80070000u + 997;

        // this is our granularity, and the size of the buffers that are used in WriteByRecord on ntfs...
        public const Int32 CHUNK_SIZE = (1024 * 1024);

        public const String WRITERECORDS = "WriteRecords";

        public const string MD5_TEMPORARY = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX";

        // track the times of the last write events.   If the threshold amount
        // of write events arrives within the threshold time, it's considered "very busy" and the _file_ should
        // not be versioned.
        public const int DEFAULT_BUSYTHRESHOLDCOUNT = 5000;		// more than this many write events in x milliseconds
        public const int DEFAULT_BUSYTHRESHOLDMSEC = 1000;
        public const int DEFAULT_BUSYWAITSECONDS = 900;
        public int giGranularity = 0xffff;						// will be overrwitten by file system granularity
        public int giBusyThresholdCount = DEFAULT_BUSYTHRESHOLDCOUNT;
        public int giBusyThresholdMsec = DEFAULT_BUSYTHRESHOLDMSEC;
        private UInt32[] gaLastWrites = new UInt32[1];
        public bool gbTooBusy = false;

        /// <summary>
        /// The connection to the driver used for the OFP commands
        /// </summary>
		public FKDriver gFK = new FKDriver();

        #endregion

        #region Native DataTypes

        private struct SYSTEM_INFO
        {
			internal _PROCESSOR_INFO_UNION uProcessorInfo;
            public UInt32 dwPageSize;
            public UInt32 lpMinimumApplicationAddress; // really a pointer
            public UInt32 lpMaximumApplicationAddress; // really a pointer
            public UInt32 dwActiveProcessorMask;
            public UInt32 dwNumberOfProcessors;
            public UInt32 dwProcessorType;
            public UInt32 dwAllocationGranularity;
            public UInt32 dwProcessorLevel;
            public UInt32 dwProcessorRevision;
        }

		[StructLayout(LayoutKind.Explicit)]
		private struct _PROCESSOR_INFO_UNION
		{
			[FieldOffset(0)]
			internal UInt32 dwOemId;

			[FieldOffset(0)]
			internal UInt16 wProcessorArchitecture;

			[FieldOffset(2)]
			internal UInt16 wReserved;
		}

        #endregion

        #region Imported Kernel32 functions

        // a quick way to get the process and thread IDs for log prefixes
        [DllImport("kernel32", EntryPoint = "GetCurrentProcessId")]
		public static extern Int32 GetCurrentProcessId();

        [DllImport("kernel32", EntryPoint = "GetCurrentThreadId")]
        public static extern Int32 GetCurrentThreadId();

		/// <summary>
		/// Import the Winbase.h function so that we can create a filemap
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr CreateFileMapping(
            IntPtr hFile,                   // handle to file
			IntPtr lpFileMappingAttributes, // optional security attributes
			PageProtection flProtect,		// protection for mapping object
			uint dwMaximumSizeHigh,			// high-order 32 bits of object size
			uint dwMaximumSizeLow,			// low-order 32 bits of object size
			string lpName					// name of file-mapping object
			);

        /// <summary>
        /// Map a view of the file into memory so that we can read from it faster
        /// than via the ReadFile call.
        /// </summary>
        /// <param name="hFileMappingObject"></param>
        /// <param name="dwDesiredAccess"></param>
        /// <param name="dwFileOffsetHigh"></param>
        /// <param name="dwFileOffsetLow"></param>
        /// <param name="dwNumberOfBytesToMap"></param>
        /// <returns></returns>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr MapViewOfFile(
			IntPtr hFileMappingObject,		// mapping object that needs to be mapped
			uint dwDesiredAccess,			// access mode
			uint dwFileOffsetHigh,			// high-order 32 bits of file offset
			uint dwFileOffsetLow,			// low-order 32 bits of file offset
			uint dwNumberOfBytesToMap       // number of bytes to map to file offset
			);

		/// <summary>
		/// Release a view mapped with MapViewOfFile.
		/// </summary>
		/// <param name="lpBaseAddress"></param>
		/// <returns></returns>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool UnmapViewOfFile(
			IntPtr lpBaseAddress            // starting address of mapped view
		);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool
			ReadFile(IntPtr hHandle, IntPtr lpBuffer, UInt32 nNumberOfBytesToRead, ref Int32 lpNumberOfBytesRead, UInt32 lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool
			WriteFile(IntPtr hHandle, IntPtr lpBuffer, UInt32 nNumberOfBytesToWrite, ref Int32 lpNumberOfBytesWritten, UInt32 lpOverlapped);
        /// <summary>
        /// Cancel the pending I/O operations on the file.  http://msdn2.microsoft.com/en-us/library/aa363792(VS.85).aspx
        /// </summary>
        /// <param name="hHandle"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool
            CancelIo(IntPtr hHandle);

        /// <summary>
        /// Release a handle to the kernel for a valid handle.  http://msdn.microsoft.com/en-us/library/ms724211(VS.85).aspx
        /// </summary>
        /// <param name="hHandle"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hHandle);

        [DllImport("kernel32.dll")]
        private static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)]
			ref SYSTEM_INFO lpSystemInfo); // pointer to system information

        #endregion Imports

        #region Internal CopyFile methods and public members

		// Name of the OFP we're handling
		private string gsInputFile = "";

        private int giLastWriteIndex;
        public Thread gGetMessageThread;

        /// <summary>
        /// Name of the file being copied.
        /// </summary>
        public string InputFile
        {
            get { return (gsInputFile); }
            set { gsInputFile = value; }
        }

		// Name of the where the chunk output should go
		private string gsOutputFile = "";

        /// <summary>
        /// Name of where the chunk output should go.
        /// </summary>
        public string OutputFile
        {
            get { return (gsOutputFile); }
            set { gsOutputFile = value; }
        }

		// control whether or not messages are being processed
		private bool gbWaiting = true;

		// The input file handle as returned by the driver
		private SafeFileHandle hSafeInputHandle = new SafeFileHandle(IntPtr.Zero, true);

		// true while a reference to the input handle has to be released
		bool bSafeInputHandleRelease = false;

        public int giMessagesFromDriver = 0;
        // OFP file flags given at open time
        public OFPContextFlags OFPContextFlags = 0;

        // The true underlying timestamp when the file was opened in OFP mode
        public DateTime LastWriteTimeAtOpenUtc = DateTime.MinValue;

        // the last write time when the copy operation started.
        public DateTime LastWriteTimeAtStartOfCopyUtc = DateTime.MinValue;

        // Last write time according to driver
        public DateTime LastWriteTimeFromDriver = DateTime.MinValue;
        public DateTime LastWriteTimeFromDriverDone = DateTime.MinValue;

        // The first and last timestamps in the write record stream of the last patch
        public DateTime FirstTimestamp = DateTime.MaxValue, LastTimestamp = DateTime.MinValue;

        // privileges needed for the copy
        private Privilege xSecPriv = new Privilege("SeSecurityPrivilege");
        private Privilege xBackupPriv = new Privilege("SeBackupPrivilege");

		// buffers for type safety
		private Queue gqDriverMessages = new Queue();
		private ArrayList gaWriteRecords = new ArrayList();


		private long giPosition = 0;
		private long giInfileLength = 0;
        private int iVerbose = 0;

        public int Verbosity
        {
            get { return (iVerbose); }
            set { iVerbose = value; }
        }

        // how many seconds should elapse from the time that the file has stopped writing
        int iQuiescentTime;
        public int QuiescentTime
        {
            get { return (iQuiescentTime); }
            set { iQuiescentTime = value; }
        }

		#endregion
	}
}
