using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using EvviRix;


namespace FKOFP
{
	partial class FKOFP
	{
		/// <summary>
		/// Uncompress a chunk into bData; its length, or -1 after printing why it failed. An encrypted
		/// chunk needs its target's key, which this utility does not have.
		/// </summary>
		static unsafe int ReadChunk(FKFilename xChunk, byte[] bData)
		{
			int iLength = bData.Length;
			if (xChunk.IsEncrypted)
			{
				Console.WriteLine(xChunk.FullPath + " is encrypted");
				return -1;
			}
			fixed (byte* p = bData)
			{
				int iRet = FKTargets.rs_uncompress_buff(xChunk.FullPath, new IntPtr(p), ref iLength, null);
				if (iRet != 0)
				{
					Console.WriteLine("Failed to uncompress chunk " + xChunk.FullPath + " - " + new String(FKTargets.rs_strerror(iRet)));
					return -1;
				}
			}
			return iLength;
		}

		/// <summary>
		/// Check the MD5 checksum in the name of every baseline and patch chunk in sDir and below
		/// against its uncompressed data. 1 if any fails.
		/// </summary>
		static int CheckMD5(string sDir)
		{
			MD5 xMD5 = new MD5CryptoServiceProvider();
			byte[] bData = new byte[1024 * 1024 * 2];
			int iChecked = 0, iFailed = 0;
			foreach (string sFile in Directory.GetFiles(sDir, "????-??-??_??.??.??.???*", SearchOption.AllDirectories))
			{
				FKFilename xChunk = new FKFilename(sFile);
				if (!xChunk.IsChunked || xChunk.IsOFPBaselineMarker || xChunk.IsOFPPatchMarker)
				{
					continue;
				}
				iChecked++;
				int iLength = ReadChunk(xChunk, bData);
				if (iLength < 0)
				{
					iFailed++;
				}
				else if (CopyOFPFile.MD5String(xMD5, bData, iLength) != xChunk.MD5String)
				{
					Console.WriteLine("MD5 checksum failed for " + sFile);
					iFailed++;
				}
				else if (giVerbose > 0)
				{
					Console.WriteLine("MD5 checksum valid for " + sFile);
				}
			}
			Console.WriteLine(iChecked + " chunks checked, " + iFailed + " failed");
			return iFailed > 0 ? 1 : 0;
		}

		/// <summary>
		/// Display the header of the patch that sFile is a chunk of (or of the patches its wildcards
		/// name) and its write records: "W length offset" lines, each followed by the data written.
		/// </summary>
		static unsafe int ShowPatch(string sFile)
		{
			byte[] bData = new byte[1024 * 1024 * 2];
			ArrayList axPatches = CopyOFPFile.GetChunks(Path.GetFullPath(sFile));
			if (axPatches.Count == 0)
			{
				Console.WriteLine("No chunks found: " + sFile);
				return 1;
			}
			try
			{
				foreach (ChunkInfo xPatch in axPatches)
				{
					if (!xPatch.bIsPatch || xPatch.bIsPatchMarker)
					{
						continue;
					}
					long iTotal = 0;
					int iRecords = 0;
					Console.WriteLine(xPatch.asChunks[0] + (xPatch.bIsComplete ? "" : " (incomplete)"));
					foreach (FKFilename xChunk in xPatch.afkChunks)
					{
						int iLength = ReadChunk(xChunk, bData);
						if (iLength < 0)
						{
							return 1;
						}
						// one char per byte, so that the string's indexes are the data's offsets
						string sData;
						fixed (byte* p = bData)
						{
							sData = new string((sbyte*)p, 0, iLength, System.Text.Encoding.GetEncoding(28591));
						}
						int iEndOfLine = -1;
						if (xChunk.ChunkNumber == 1)
						{
							long lEOF, lTotalBytes;
							CopyOFPFile.ParsePatchInfo(out iEndOfLine, xPatch.dTimestampUtc.AddMilliseconds(-xChunk.UncompressedSize),
								xPatch.dTimestampUtc, out lEOF, out lTotalBytes, giVerbose, sData, xChunk.Name);
							Console.Write(sData.Substring(0, iEndOfLine + 1));
						}
						// each record line is followed by its data
						while (iEndOfLine < iLength - 1)
						{
							int iStart = iEndOfLine + 1;
							iEndOfLine = sData.IndexOf('\n', iStart);
							string[] asFields = (iEndOfLine < 0 ? "" : sData.Substring(iStart, iEndOfLine - iStart)).Split(' ');
							if (asFields.Length != 3 || asFields[0] != "W")
							{
								throw new Exception("Invalid data line in " + xChunk.Name + " at " + iStart);
							}
							int iWrite = Int32.Parse(asFields[1]);
							Console.WriteLine("{0,5} {1,9:N0} @ {2,9:N0}", iRecords++, iWrite, Int64.Parse(asFields[2]));
							iTotal += iWrite;
							iEndOfLine += iWrite;
						}
					}
					Console.WriteLine("Total write data: " + iTotal.ToString("N0"));
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error reading patch " + sFile + ": " + e.Message);
				return 1;
			}
			return 0;
		}
	}
}
