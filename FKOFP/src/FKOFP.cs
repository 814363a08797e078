/*
 * A command-line utility that takes switches beginning with '-' or '/' and runs them left to
 * right. Most switches hand their arguments to CopyOFPFile for baselining, chunking, unchunking,
 * patching, checking or truncating write records. Others work locally: they hash or compare files,
 * dump raw write records, or map paths between disk and repository form. Two static flags are
 * shared by all later switches: the verbosity count and the no-error flag. Because of this, -v and
 * -NoError must come before the switches they should affect. The process exit code is the value of
 * iRet, or 1 on usage errors and on failures that return early.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using EvviRix;


namespace FKOFP
{
	partial class FKOFP
	{        
        const string gsProgramName = "FKOFP";
		/// <summary>
		/// Built once from the process id, such as "[1234]", and put in front of log lines so
		/// messages from this process can be told apart.
		/// </summary>
		static string gsPID = "[" + Process.GetCurrentProcess().Id.ToString() + "]";
		/// <summary>
		/// Raised by one for each -v switch, so "-v -v" gives 2; passed to CopyOFPFile as its
		/// Verbosity.
		/// </summary>
		static int giVerbose;
		/// <summary>
		/// Set by -NoError; while true, most failures skip their message box or console text but
		/// still give a nonzero code where the branch returns one.
		/// </summary>
		static bool gbNoError;

		[MTAThread]
		static int Main(string[] args)
		{
			int i;
			int iRet = 0;
			// With no arguments there is nothing to run, so usage is shown and the exit code is 1.
			if (args.Length == 0)
			{
				Usage();
				return 1;
			}
			try
			{
				for (i = 0; i < args.Length; i++)
				{
					string sArg = args[i];
					// Arguments that do not start with '-' or '/' and are not taken as a switch's
					// operand are skipped without notice.
					if (sArg[0] == '-' || sArg[0] == '/')
					{
						// Only the part after the prefix is lowercased, so "/Baseline" and
						// "-baseline" match the same case.
						string sCommand = sArg.Substring(1).ToLower(); switch (sCommand) {
							case "?":
								break;
							case "baseline":
								// A switch with one operand needs at least one more argument after
								// it; if it is the last argument, usage is shown.
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								// The pre-increment uses up the operand, so the loop's own
								// increment then moves past it to the next switch.
								string sBaselineFile = args[++i];
								string[] sChunkFolders;
								string sMessage;
								CopyOFPFile cofpBaseline = new CopyOFPFile();
								cofpBaseline.Verbosity = giVerbose;
								// On success the CopyOFPFile is closed and the chunk folders it
								// reported are passed to CreateTransactions. On failure the
								// message goes to the console unless -NoError was given.
								if (cofpBaseline.BaselineFile(sBaselineFile, out sChunkFolders, out sMessage))
                                {
									cofpBaseline.Close();
									CopyOFPFile.CreateTransactions(true, sBaselineFile, "", sChunkFolders);
									break;
								}
								if (gbNoError)
								{
									break;
								}
								Console.WriteLine("Failed to create baseline of " + sBaselineFile + "\r\n" + sMessage);
								break;
							case "check":
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								string sCheckWriteRecsFile = args[++i];
								iRet = CheckFile(sCheckWriteRecsFile);
								if (iRet != 0)
								{
									return iRet;
								}
								break;
							case "checkmd5":
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								string sChkMd5Dir = args[++i];
								iRet = CheckMD5(sChkMd5Dir);
								if (iRet != 0)
								{
									return iRet;
								}
								break;
							case "chunks":
							case "chunked":
							case "chunk":
								// Two operands need indices i+1 and i+2, so Length must be at
								// least i+3. For example, with args of length 3 and i = 0, both
								// operands exist.
								if (args.Length < i + 3)
								{
									Usage();
									return 1;
								}
                                string sChunkSource = args[++i];
                                string sChunkTarget = args[++i];
                                // An operand that starts with '-' shows that the user left out an
                                // argument and the next switch was taken in its place.
                                if (sChunkSource.StartsWith("-") || sChunkTarget.StartsWith("-"))
                                {
                                    Usage();
                                    return 1;
                                }
                                string sPathChunkErr;
								CopyOFPFile file = new CopyOFPFile();
								file.Verbosity = giVerbose;
								// Because of short-circuit evaluation, CopyChunked runs only if
								// InitOFPFile succeeded. sPathChunkErr holds the message from
								// whichever call failed.
								if ((!file.InitOFPFile(sChunkSource, out sPathChunkErr) || !file.CopyChunked(sChunkTarget, out sChunkFolders, out sPathChunkErr, null, 0, ref iRet)) && !gbNoError)
								{
									MessageBox.Show("Failed to chunk " + sChunkSource + " to " + sChunkTarget + "\n" + sPathChunkErr);
								}
								break;
							case "dir":
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								// The path is made absolute and ends in a backslash, so the lookup
								// and the conversions below always see a directory-style path.
								string s = Path.GetFullPath(args[++i]);
								if (!s.EndsWith("\\"))
								{
									s = s + "\\";
								}
								// If the branding directory name occurs after the first character,
								// the path is treated as a repository path and mapped to a disk
								// path; otherwise it is mapped the other way.
								if (s.ToLower().IndexOf(Branding.DirectoryName.ToLower()) > 0)
                                {
									Console.WriteLine(s + " -> " + FKPurge.FKPathToDiskPath(s, ""));
									break;
								}
								Console.WriteLine(s + " -> " + FKPurge.DiskPathToFKPath(s));
								break;
							case "diff":
								if (args.Length < i + 3)
								{
									Usage();
									return 1;
								}
                                string sDiff1 = args[++i];
                                string sDiff2 = args[++i];
                                if (sDiff1.StartsWith("-") || sDiff2.StartsWith("-"))
                                {
                                    Usage();
                                    return 1;
                                }
                                // The result is kept in iRet and parsing goes on, so a later
                                // switch that assigns iRet replaces this result.
                                iRet = Diff(sDiff1, sDiff2);
								break;
							case "dump":
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								iRet = DumpRecs(args[++i]);
								if (iRet != 0)
								{
									return iRet;
								}
								break;
							case "genpatch":
								if (args.Length < i + 3)
								{
									Usage();
									return 1;
								}
                                string sWriteRecsFile = args[++i];
                                string sSource = args[++i];
                                if (sWriteRecsFile.StartsWith("-") || sSource.StartsWith("-"))
                                {
                                    Usage();
                                    return 1;
                                }
                                iRet = GenerateOFPPatch(sWriteRecsFile, sSource);
								if (iRet != 0)
								{
									return iRet;
								}
								break;
							case "md5":
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								string sMD5File = args[++i];
								try
								{
									string sMd5 = ComputeMD5(sMD5File);
									Console.WriteLine("MD5 of " + sMD5File + " = " + sMd5);
									break;
								} catch (Exception exception)
								{
									Console.WriteLine("MD5 of " + sMD5File + " failed: " + exception.Message);
									return 1;
								}
							case "noerror":
								gbNoError = true;
								break;
							case "patch":
								if (args.Length < i + 3)
								{
									Usage();
									return 1;
								}
								string sPatchRecsFile = args[++i];
                                string sPatchTargetFilename = args[++i];
                                // Patch reports failure through sMessage; that text is printed and
                                // the process exits with 1 at once.
                                if (CopyOFPFile.Patch(sPatchRecsFile, sPatchTargetFilename, null, giVerbose, out sMessage))
                                {
                                    break;
                                }
                                Console.WriteLine(sMessage);
                                return 1;
							case "showpatch":
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								iRet = ShowPatch(args[++i]);
								if (iRet != 0)
								{
									return iRet;
								}
								break;
							case "showrecs":
								if (i == args.Length - 1)
								{
									Usage();
									return 1;
								}
								iRet = ShowRecs(args[++i]);
								if (iRet != 0)
								{
									return iRet;
								}
								break;
							case "truncate":
								// Truncate takes three operands (file, date, time), so Length must
								// be at least i+4.
								if (args.Length < i + 4)
								{
									Usage();
									return 1;
								}
                                string sTruncWriteRecFile = args[++i];
                                string sTruncDate = args[++i];
                                string sTruncTime = args[++i];
                                iRet = Truncate(sTruncWriteRecFile, sTruncDate, sTruncTime);
								break;
							case "unchunk":
								if (args.Length < i + 3)
								{
									Usage();
									return 1;
								}
								DateTime dtUnChunkStart = DateTime.Now;
								// The unchunk branch goes on only when exactly one chunk set
								// matches the pattern. Zero matches or more than one both go to
								// the "No chunks found" path.
								ArrayList lstChunksUnChunk = CopyOFPFile.GetChunks(args[++i]);
								if (lstChunksUnChunk.Count != 1)
								{
									if (gbNoError)
									{
										break;
									}
									MessageBox.Show("No chunks found: " + args[i]);
									break;
								}
								// The second operand is the output file; the elapsed time is shown
								// only when verbosity is above zero.
								if (CopyOFPFile.UnChunk((ChunkInfo)lstChunksUnChunk[0], args[++i], null, out sMessage, null))
								{
									if (giVerbose > 0)
									{
										TimeSpan spanUnChunk = DateTime.Now - dtUnChunkStart;
										MessageBox.Show("Time to unchunk: " + spanUnChunk.ToString());
									}
									break;
								}
								if (!gbNoError)
								{
									MessageBox.Show("Failed to unchunk: " + sMessage);
								}
								break;
							case "v":                                
								// The switch text was lowercased, so both -v and -V arrive here;
								// the original character tells them apart. -V shows the version
								// and parsing then goes on.
								if ('V' != sArg[1])
								{
									giVerbose++;
									break;
								}
								string sVer = "FKOFP Version " + Application.ProductVersion;
								try
								{
									Version version = new Version(Application.ProductVersion);
									// The build number is read as days after the start of 2000 and
									// the revision as two-second steps. For example, Build 100 and
									// Revision 1800 give 100 days plus 3600 seconds, which is one
									// hour.
									DateTime dtBuildDate =
                                        new DateTime(2000, 1, 1)
                                        .AddDays(version.Build)
                                        .AddSeconds(version.Revision * 2);
									TimeZone localZone = TimeZone.CurrentTimeZone;
									// An hour is added when the computed time falls in daylight
									// saving time, which moves it to local summer time.
									if (localZone.IsDaylightSavingTime(dtBuildDate))
									{
										dtBuildDate = dtBuildDate.AddHours(1);
									}
									sVer = sVer + "\r\n" + version.Build + "." + version.Revision + " = " + FKFilename.PrettyTimestamp(dtBuildDate);
								} catch
								{
								}
								MessageBox.Show(sVer, "FKOFP Version ", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
								break;
							default:
								// An unknown switch stops all parsing with exit code 1; the usage
								// box is shown only when -NoError is off.
								if (!gbNoError)
								{
									Usage();
								}
								return 1;
						}
					}
				}
			} catch (Exception exception1)
			{
				// Any exception that reaches this point ends parsing; it sets exit code 1 and
				// shows the full exception unless -NoError is set.
				if (!gbNoError)
				{
					MessageBox.Show("Unexpected exception: " + exception1.ToString());
				}
				iRet = 1;
			}
			return iRet;
		}

		/// <summary>
		/// Returns 0 when CopyOFPFile.CheckFile passes; otherwise returns 1, and its result text is
		/// logged only while debug messages are on.
		/// </summary>
		static int CheckFile(string sCheckFile)
		{
			string sResult;
			if (CopyOFPFile.CheckFile(sCheckFile, giVerbose, out sResult))
            {
				return 0;
			}
			if (FKLogging.DebugMessages())
            {
				FKLogging.FKLog(sResult, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
			}
			return 1;
		}

        /// <summary>
        /// Returns the 16-byte MD5 hash as 32 uppercase hex characters, two for each byte ("X02").
        /// Open or read errors are thrown to the caller.
        /// </summary>
        private static string ComputeMD5(string sFile)
		{
			FileStream stInFile = null;
            string sMd5Computed = "";
            stInFile = File.Open(sFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            MD5 md5Hash = new MD5CryptoServiceProvider();
            byte[] abHash = md5Hash.ComputeHash(stInFile);
            stInFile.Close();
            stInFile = null;
            for (int i = 0; i < abHash.Length; i++)
            {
                sMd5Computed += abHash[i].ToString("X02");
            }
            return sMd5Computed;
		}

		/// <summary>
		/// Returns 0 when both files have the same length and MD5, otherwise 1. Lengths are
		/// compared first, so files of different sizes are never hashed.
		/// </summary>
		static int Diff(string sFile1, string sFile2)
		{
			try
			{
				FileInfo file1info = new FileInfo(sFile1);
				FileInfo file2info = new FileInfo(sFile2);
				if (file1info.Length != file2info.Length)
				{
					if (!gbNoError)
					{
						MessageBox.Show("Files are not the same length: " + sFile1 + ", " + sFile2);
					}
					return 1;
				}
				string sMD5File1 = ComputeMD5(sFile1);
				// A valid MD5 string is always 32 hex characters; any other length is treated as a
				// hashing failure.
				if (sMD5File1.Length != 32)
				{
					throw new Exception("Failed to compute MD5 of " + sFile1);
				}
				if (giVerbose > 0)
				{
					Console.WriteLine(sMD5File1 + " = MD5 of " + sFile1 + " (" + file1info.Length.ToString("N0") + " bytes)");
				}
				string sMd5File2 = ComputeMD5(sFile2);
				if (sMd5File2.Length != 32)
				{
					throw new Exception("Failed to compute MD5 of " + sFile1);
				}
				if (giVerbose > 0)
				{
					Console.WriteLine(sMd5File2 + " = MD5 of " + sFile2 + " (" + file2info.Length.ToString("N0") + " bytes)");
					if (sMD5File1 == sMd5File2)
					{
						Console.WriteLine("The files are identical.");
					}
					else
					{
						Console.WriteLine("The files are different.");
					}
				}
				if (sMD5File1 == sMd5File2)
				{
					return 0;
				}
				return 1;
			} catch (Exception e)
			{
				if (!gbNoError)
				{
					MessageBox.Show("Error comparing " + sFile1 + " to " + sFile2 + ": " + e.Message);
				}
				return 1;
			}
		}

		/// <summary>
		/// Reads a file of fixed-size BINARY_WRITE_RECORD structs in order and prints each record.
		/// It then prints the sum of their lengths. It returns 1 if the file cannot be fully read.
		/// </summary>
		static unsafe int DumpRecs(string sFile)
		{
			ArrayList arrWriteRecs = new ArrayList();
			FileStream stWriteRecs = null;
			int iBytesRead = 0;
			try
			{
				stWriteRecs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				uint iRecSize = (uint)Marshal.SizeOf(typeof(BINARY_WRITE_RECORD));
				long iLength = stWriteRecs.Length;
				// The file must hold whole records only. If a record were 32 bytes, a 96-byte file
				// would give 3 records and a 100-byte file would throw.
				if (iLength % iRecSize != 0)
				{
					throw new Exception("File is not multiple of " + iRecSize + " bytes");
				}
				int iRecs = (int)(iLength / iRecSize);
				arrWriteRecs = new ArrayList(iRecs);
				BINARY_WRITE_RECORD brRecToRead = new BINARY_WRITE_RECORD();
				// One stack struct is pinned by address and reused as the read buffer; each pass
				// builds a WriteRec from its current contents.
				IntPtr ipRecToRead = new IntPtr(&brRecToRead);
				for (int i = 0; i < iRecs; i++)
				{
                    // A short read counts as failure just like a false return, and the Win32 error
                    // text is put into the exception.
                    if (!CopyOFPFile.ReadFile(stWriteRecs.SafeFileHandle.DangerousGetHandle(), ipRecToRead, iRecSize, ref iBytesRead, 0u) || iBytesRead != iRecSize)
					{
						string sEx = FKIoControl.WinErrorMessage((uint)Marshal.GetLastWin32Error());
						throw new Exception("ReadFile failed: " + sEx);
					}
					arrWriteRecs.Add(new WriteRec(brRecToRead));
				}
			} catch (Exception e)
			{
				Console.WriteLine("Error reading " + sFile + ": " + e.Message);
				return 1;
			}finally
			{
				if (stWriteRecs != null)
				{
					stWriteRecs.Close();
				}
			}
			long iTotalWriteBytes = 0L;
			for (int j = 0; j < arrWriteRecs.Count; j++)
			{
				WriteRec rec = (WriteRec)arrWriteRecs[j];
				// The columns are index, timestamp, length and offset; placeholders 1 to 3 are
				// written out of order, so that the timestamp comes second.
				Console.WriteLine("{0,5} {3:yyyy-MM-dd HH:mm:ss.fff} {1,9:N0} @ {2,9:N0}", j, rec.iLength, rec.iOffset, rec.TimestampUtc);
				iTotalWriteBytes += rec.iLength;
			}
            Console.WriteLine("Total write data: " + iTotalWriteBytes.ToString("N0"));
            return 0;
		}

		/// <summary>
		/// Opens the source with its full path and builds patch chunks from the write-records file.
		/// It then truncates at the last-write time captured when the source was opened. Any failed
		/// step throws, the error is logged, and the return value is 1.
		/// </summary>
		static int GenerateOFPPatch(string sWriteRecs, string sSource)
		{
			string sPathError = "";
			string sPatchErr = "";
			try
			{
				CopyOFPFile patch = new CopyOFPFile();
                sSource = Path.GetFullPath(sSource);
                if (!patch.InitOFPFile(sSource, out sPatchErr))
				{
					throw new Exception(sPatchErr);
				}
				FKLogging.FKLog(gsPID + "LastWriteTime for " + sSource + ": " + patch.LastWriteTimeAtOpenUtc.ToString("yyyy-MM-dd HH.mm.ss.fff"), FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
				string[] sChunks;
				if (!patch.GenPatch(sWriteRecs, "", out sChunks, out sPatchErr))
				{
					throw new Exception(sPatchErr);
				}
                if (!patch.Truncate(patch.LastWriteTimeAtOpenUtc, out sPatchErr))
                {
                    throw new Exception(sPatchErr);
                }
            } catch (Exception e)
			{
				FKLogging.FKLog(gsPID + "Error writing " + sPathError + ": " + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Miscellaneous);
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Returns 1 only when no records came back and an error message is set. An empty list
		/// without an error still prints the time range and a zero total.
		/// </summary>
		static int ShowRecs(string sFile)
		{
			DateTime timeFirst;
			DateTime timeLast;
			string sPathErr;
			ArrayList arrRecs = CopyOFPFile.BuildWriteRecs(sFile, out timeFirst, out timeLast, out sPathErr);
			if (arrRecs.Count == 0 && sPathErr.Length > 0)
			{
				Console.WriteLine(sPathErr);
				return 1;
			}
			long iGood = 0L;
			for (int i = 0; i < arrRecs.Count; i++)
			{
				WriteRec rec = (WriteRec)arrRecs[i];
				if (giVerbose > 0)
				{
					Console.WriteLine("{0,5} {3:yyyy-MM-dd HH:mm:ss.fff} {1,9:N0} @ {2,9:N0}", i, rec.iLength, rec.iOffset, rec.TimestampUtc);
				}
				// The total counts every record's length, whether or not the per-record lines were
				// printed.
				iGood += (long)rec.iLength;
			}
			Console.WriteLine("LastWriteTime from " + timeFirst.ToString("yyyy-MM-dd HH:mm:ss.fff") + " to " + timeLast.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			Console.WriteLine("Total write data: " + iGood.ToString("N0"));
			return 0;
		}

		/// <summary>
		/// Date and time are joined with a space and parsed as one value. A parse, open or truncate
		/// failure prints a message and returns 1.
		/// </summary>
		static int Truncate(string sFile, string sDate, string sTime)
		{
			DateTime dtTrunc;
			string sPathErr;
			try
			{
				dtTrunc = FKSQLite.DateTimeParse(sDate + " " + sTime);
			} catch (Exception exception)
			{
				Console.WriteLine("Failed to convert date/time " + sDate + " " + sTime + " - " + exception.Message);
				return 1;
			}
			CopyOFPFile tnc = new CopyOFPFile();
			tnc.Verbosity = giVerbose;
			if (!tnc.InitOFPFile(sFile, out sPathErr))
			{
				Console.WriteLine(sPathErr);
				return 1;
			}
			if (!tnc.Truncate(dtTrunc, out sPathErr))
			{
				Console.WriteLine(sPathErr);
				return 1;
			}
			return 0;
		}

		static void Usage()
		{
            // {0} in the format string is replaced by the program name; the product version is
            // added by concatenation.
            string sMsg = string.Format(
                    "{0} Version " + Application.ProductVersion +
                    " - Open File Protection Utility.  Usage:\n" +
                    "\n" +
                    "  {0} -Option [argument] [-Option [argument]...]\n" +
                    "\n" +
                    "  -Baseline <file> = create a new baseline file of Open File Protection \"file\"\n" +
                    "  -Check <file> = check validity of baseline, write record, and patches for \"file\"\n" +
                    "  -CheckMD5 <dir> = check the MD5 checksum of all chunked files in <dir> and all subdirectories thereunder\n" +
                    "  -Chunks <file1> <chunkdir> = perform chunked copy of file1 to chunkdir\n" +
                    "  -Dir <dir> = display the FK Repository directory associated with <dir> or vice-versa\n" +
                    "  -Diff <file1> <file2> = quick check for differences between file1 and file2\n" +
                    "  -Dump <file> = display all the raw write records in <file>\n" +
                    "  -GenPatch <writerecs> <source> = generate patch chunks from <writerecs> for <source>\n" +
                    "  -MD5 <file> = display the MD5 checksum of <file> on the console\n" +
                    "  -NoError = ignore errors - no message boxes will be displayed\n" +
                    "  -Patch <patch> <outfile> = apply a patch from <patch> to <outfile>\n" +
                    "  -Process <params> = process a parameter string from the FKService, log any errors\n" +
                    "  -ShowPatch <file> = display the patch records in <file>\n" +
                    "  -ShowRecs <file> = display the write records in <file> (preceed with -v for full list)\n" +
                    "  -Truncate <file> <date> <time> = truncate WriteRecords for <file> to <date/time>\n" +
                    "  -Unchunk <file1> <file2> = combine chunks in file1 (with wildcards) into file2\n" +
                    "  -v = increase verbosity (display message boxes as operation progresses)\n" +
                    "  -V = display version and exit\n", gsProgramName
                    );

			MessageBox.Show(sMsg, "FKOFP Usage");
		}

		/// <summary>
		/// The layout fixes the byte offset of each field: ReplyLength at 0, MessageId at 8, the
		/// request text from 0x10, and a final char at 0xffe. That final char fills bytes 0xffe and
		/// 0xfff.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct FILTER_MESSAGE_HEADER
        {
            [FieldOffset(0)]
            public uint ReplyLength;
            [FieldOffset(8)]
            public ulong MessageId;
            [FieldOffset(0x10)]
            public char[] RequestString;
            [FieldOffset(0xffe)]
            public char EndOfRequestString;
        }
    }
}
