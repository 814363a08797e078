/*
 * Supports browsing and restoring stored file versions in the control panel. FileListElement
 * describes one file from a tab-separated listing line, parsing its name, modified time and size
 * only when first asked for them. It locates the file's version directory in the local repository
 * or on a target, and copies a chosen version out: it decompresses, expands deltas, restores EFS
 * files, or rebuilds OFP chunk series into a temp file. FileListViewItemComparer sorts list rows,
 * and FKNode is a tree node that carries a FileListElement and a node type. SettingControls moves
 * a FilePolicy's retention settings between form controls and the policy, and fills the exclusion
 * pattern list. Many results are cached in fields on first use, so Target and HashedDir must be
 * set before the version-directory and source-file lookups run.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

using EvviRix;
using FKConfig;

namespace FKControlPanel
{
  #region Class FileListElement

  //this class defines the datastructure that is used in the listview11
  // def file list
  public class FileListElement : ICloneable
  {
    #region PrivateMembers

    /// <summary>
    /// An empty name, DateTime.MinValue and long.MinValue mean "not yet parsed"; the property
    /// getters then parse FilenameLine.
    /// </summary>
    string m_Filename;
    DateTime m_dModifiedUtc;
    long m_iSize;

    /// <summary>
    /// Tab-separated: file name, modified time (parsed by FKSQLite.DateTimeParse), then size. It
    /// must be non-null before any lazy getter runs, because Split is called on it.
    /// </summary>
    public string FilenameLine;
    string[] m_DirectoryElements;

    public string HashedDir;
    public bool Deleted;

    #endregion

    #region Constructor

    /// <summary>
    /// Sets the sentinel values that the lazy getters test against; DirectoryOnLocalComputer starts
    /// empty, so Root and DirectoryElements need it to be set first.
    /// </summary>
    public FileListElement()
    {
      m_Filename = "";
      m_dModifiedUtc = DateTime.MinValue;
      m_iSize = long.MinValue;
      DirectoryOnLocalComputer = "";
    }

    #endregion

    #region PublicMembers

    /// <summary>
    /// For example, "a.txt&lt;TAB&gt;time&lt;TAB&gt;1234" yields the name "a.txt" and the size
    /// 1234. Missing fields keep their sentinels, so the next read parses again. A size that cannot
    /// be parsed becomes -1, which is no longer the sentinel and stops further re-parsing.
    /// </summary>
    private void ParseFilenameLine()
    {
      string[] s = FilenameLine.Split('\t');

      if (s.Length > 0)
        m_Filename = s[0];

      if (s.Length > 1)
        m_dModifiedUtc = EvviRix.FKSQLite.DateTimeParse(s[1]);

      if (s.Length > 2)
      {
        try { m_iSize = long.Parse(s[2]); }
        catch { m_iSize = -1; }
      }
    }

    /// <summary>
    /// If the line's first field is empty, the name stays empty and every read parses the line
    /// again.
    /// </summary>
    public string Filename
    {
      get
      {
        if (m_Filename.Length > 0)
          return m_Filename;

        ParseFilenameLine();
        return m_Filename;
      }
    }

    /// <summary>
    /// Assigning any value other than MinValue fixes the time, and the parsed value will not
    /// replace it.
    /// </summary>
    public DateTime dModifiedUtc
    {
      get
      {
        if (m_dModifiedUtc != DateTime.MinValue)
            return m_dModifiedUtc;

        ParseFilenameLine();
        return m_dModifiedUtc;
      }

      set
      {
        m_dModifiedUtc = value;
      }
    }

    public long iSize
    {
      get
      {
        if (m_iSize != long.MinValue)
          return m_iSize;

        ParseFilenameLine();
        return m_iSize;
      }
    }

    public string FullPath
    {
      get
      {
        return Path.Combine(DirectoryOnLocalComputer, Filename);
      }
    }

    /// <summary>
    /// For "c:\data\x", the elements are "C:", "data", "x", giving "C:\". For "\\server\share\x",
    /// the leading separators are dropped as empty entries, giving "\\server". Any path starting
    /// with "/" gives "/". An empty directory throws.
    /// </summary>
    public string Root
    {
      get 
      {
        // Linux: the one root
        if (DirectoryOnLocalComputer.StartsWith("/"))
          return "/";

        if (DirectoryElements.Length < 1)
          throw new Exception("INTERNAL ERROR - invalid directory array: " + FullPath);

        // Drive-letter case
        //  e.g., c:\, d:\
        if (m_DirectoryElements[0].Length == 2 && m_DirectoryElements[0][1] == ':')
          return m_DirectoryElements[0] + "\\";

        return "\\\\" + m_DirectoryElements[0];
      }
    }

    /// <summary>
    /// Computed once and cached, so a later change to DirectoryOnLocalComputer is not reflected.
    /// The first element is upper-cased unless the path starts with "/", so drive letters and
    /// server names come out in one case.
    /// </summary>
    public string[] DirectoryElements
    {
      get
      {
        if (m_DirectoryElements == null)
        {
          m_DirectoryElements = DirectoryOnLocalComputer.Split(new char[] { Path.DirectorySeparatorChar },
                                 StringSplitOptions.RemoveEmptyEntries);
          if (m_DirectoryElements.Length > 0 && !DirectoryOnLocalComputer.StartsWith("/"))
            m_DirectoryElements[0] = m_DirectoryElements[0].ToUpper();
        }

        return m_DirectoryElements;
      }
    }

    /// <summary>
    /// Folder holding the file on the local computer; FullPath, Root and DirectoryElements are
    /// built from it.
    /// </summary>
    public string DirectoryOnLocalComputer;

    public List<string> asVersions = new List<string>();

    #endregion

    #region DropDir Fields

    /// <summary>
    /// Destination used by the parameterless CopyTo, which throws while it is empty.
    /// </summary>
    public string DestFilename = "";

    #endregion

    #region ListView2-populating fields
    /// <summary>
    /// Cache for DirectoryOnDV: the built path and the target name it was built for. An empty name
    /// means it was built for the local repository.
    /// </summary>
    string m_DirectoryOnDV = "";
    string m_DVName = "";

    bool m_IsOFP = false;

    /// <summary>
    /// Once SourceFile() has created m_FKFile, the file name's own IsOFP flag wins over any value
    /// assigned here.
    /// </summary>
    public bool IsOFP
    {
      get
      {
        if (m_FKFile != null)
          return m_FKFile.IsOFP;

        return m_IsOFP;
      }
      set
      {
        m_IsOFP = value;
      }
    }


    /// <summary>
    /// Null means the local repository is used; DirectoryOnDV and the chunk lists read it, and it
    /// is copied to each chunk.
    /// </summary>
    public FKTarget Target;

    /// <summary>
    /// Optional. When set, CopyOFPInternal steps it twice per chunk. AbortOFPCopy is reset at the
    /// start of each OFP copy and checked after each Application.DoEvents, so handlers run there
    /// can stop the copy.
    /// </summary>
    public ProgressBar OFPProgressBar;
    public bool AbortOFPCopy;

    /// <summary>
    /// When true, every CopyTo overload returns false without touching the destination.
    /// </summary>
    public bool SkipCopy;

    List<FKFilename> m_ChunksInFile;
    /// <summary>
    /// Cached after the first call. For a non-OFP file it is an empty list. A single-chunk OFP file
    /// contributes its own FKFilename. Otherwise the source file's chunks must form exactly one
    /// series, or an exception is thrown.
    /// </summary>
    public List<FKFilename> ChunksInFile()
    {
      if (m_ChunksInFile == null)
      {
        // Called first so that m_FKFile exists before IsOFP and m_FKFile.Chunks are read.
        string sFile = SourceFile();
        m_ChunksInFile = new List<FKFilename>();
        if (IsOFP)
        {
          if (m_FKFile.Chunks == 1)
          {
            m_ChunksInFile.Add(m_FKFile);
          }
          else
          {
            ArrayList ai = CopyOFPFile.GetChunks(sFile);
            if (ai.Count != 1)
              throw new Exception("INTERNAL ERROR - more than one chunk series for " + SourceFile());
            m_ChunksInFile.AddRange(((ChunkInfo)ai[0]).afkChunks);
          }

          foreach (FKFilename chunk in m_ChunksInFile)
          {
            chunk.Target = Target;
          }
        }
      }

      return m_ChunksInFile;
    }

    List<FKFilename> m_ChunksRequiredToReconstruct;
    /// <summary>
    /// For a baseline, this returns its own chunks. For a patch, it returns every chunk from the
    /// nearest preceding baseline up to and including the series whose timestamp matches this
    /// version. The list is cached, like ChunksInFile.
    /// </summary>
    public List<FKFilename> ChunksRequiredToReconstruct()
    {
      if (m_ChunksRequiredToReconstruct == null)
      {
        string sFile = SourceFile();
        m_ChunksRequiredToReconstruct = new List<FKFilename>();
        if (IsOFP)
        {
          if (m_FKFile.IsOFPBaseline)
          {
            m_ChunksRequiredToReconstruct.AddRange(ChunksInFile());
          }
          else
          {
            // Patches are looked up among every file in the version directory, not just this
            // version's own chunks.
            ArrayList ai = CopyOFPFile.GetChunks(FilesOnDV());
            //
            // Find our patch
            int iEndingBaseline = -1;
            int iStartingBaseline = -1;
            // The backward scans treat the series list as ordered so that a baseline comes before
            // the patches built on it. For example, with series [B0, P1, B2, P3, P4] and a version
            // matching P4, the match is index 4, the baseline found walking back is index 2, and
            // the chunks of B2, P3 and P4 are taken.
            for (int i = ai.Count - 1; i >= 0; i--)
            {
              ChunkInfo ci = (ChunkInfo)ai[i];
              if (ci.dTimestampUtc == m_FKFile.TimestampUtc)
              {
                iStartingBaseline = i;
                break;
              }
            }
            if (iStartingBaseline < 0)
              throw new Exception("INTERNAL ERROR - Could not find patch series " + m_FKFile.FullPath);

            //
            // Find patches that feed into this one
            for (int i = iStartingBaseline; i >= 0; i--)
            {
              ChunkInfo ci = (ChunkInfo)ai[i];
              if (ci.bIsOFPBaseline)
              {
                iEndingBaseline = i;
                break;
              }
            }
            if (iEndingBaseline < 0)
              throw new Exception("INTERNAL ERROR - Could not find baseline for " + m_FKFile.FullPath);

            //
            // Grab all the chunks needed for this patch
            for (int i = iEndingBaseline; i <= iStartingBaseline; i++)
            {
              ChunkInfo ci = (ChunkInfo)ai[i];
              m_ChunksRequiredToReconstruct.AddRange(ci.afkChunks);
            }

            foreach (FKFilename chunk in m_ChunksRequiredToReconstruct)
            {
              chunk.Target = Target;
            }
          }
        }
      }

      return m_ChunksRequiredToReconstruct;
    }

    /// <summary>
    /// Assigns Target before resolving the source, so later chunk and directory lookups for this
    /// element also use xTarget.
    /// </summary>
    public bool CopyTo(DateTime dTimestampUtc, string sDest, FKTarget xTarget)
    {
      if (SkipCopy)
        return false;

      Target = xTarget;
      string sSource = SourceFile(dTimestampUtc, xTarget);
      return CopyToInternal(sSource, sDest);
    }

    /* Copy to specified destination dir */
    public bool CopyTo(string sDest)
    {
      if (SkipCopy)
        return false;

      string sSource = SourceFile();
      return CopyToInternal(sSource, sDest);
    }

    /* Copy to previously specified DestFilename */
    public bool CopyTo()
    {
      if (SkipCopy)
        return false;

      if (DestFilename.Length == 0)
        throw new Exception("INTERNAL ERROR -- DestFilename not set in CopyTo()");

      string sSource = SourceFile();
      return CopyToInternal(sSource, DestFilename);
    }

    /// <summary>
    /// Rejects names that are not version names, deletion entries and OFP marker files. It then
    /// dispatches in a fixed order: OFP, compressed, delta, EFS, then plain copy. Non-OFP failures
    /// throw; the OFP path reports failure by returning false.
    /// </summary>
    private bool CopyToInternal(string sSource, string sDest)
    {
      if (SkipCopy)
        return false;

      FKFilename xSource = new FKFilename(sSource, Target);

      if (!xSource.IsVersionName || xSource.IsDeleted || xSource.IsOFPBaselineMarker || xSource.IsOFPPatchMarker)
        throw new Exception("Internal error -- invalid repository file: " + sSource);

      //
      // OFP files copied later so the original Filename is not overwritten if something goes wrong in process
      if (xSource.IsOFP)
        return CopyOFPInternal(xSource, sDest);

      //
      // Decompress/expand/copy file as necessary and release the temporary files
      if (xSource.IsCompressed)
      {
        // Retrieve returns the path of the restored file and fills ais with temporary files to
        // remove afterwards. The destination is deleted first because File.Move fails when its
        // target exists.
        ArrayList ais = new ArrayList();
        string saRetrieve = xSource.Retrieve(ref ais);
        File.Delete(sDest);
        File.Move(saRetrieve, sDest);
        foreach (string temp in ais)
        {
          File.Delete(temp);
        }
      }
      else if (xSource.IsDelta)
      {
        int iResult;
        // The native expander returns 0 on success; any other code is turned into text by
        // rs_strerror for the exception message.
        iResult = FKTargets.rs_fkexpand(sSource, sDest, null, 0);
        if (iResult != 0)
        {
          string sMessage;
          sMessage = new string(FKTargets.rs_strerror(iResult));
          throw new Exception(String.Format("Failed to expand a version\n\n{0}\n\n{1}\n\nPlease report this to Technical Support.", sSource, sMessage));
        }
      }
      else if (xSource.IsEFS)
      {
        int iResult;
        iResult = FKTargets.FKRestoreEFS(sSource, sDest, null);
        if (iResult != 0)
        {
          string sMessage;
          sMessage = new string(FKTargets.rs_strerror(iResult));
          throw new Exception(String.Format("Failed to restore an EFS-encrypted file: {0}\n\n{1}", sSource, sMessage));
        }
      }
      else  // non-special file
      {
        // Overwrites an existing destination.
        File.Copy(sSource, sDest, true);
      }

      return true;
    }

    /// <summary>
    /// Rebuilds an OFP version into a temp file, then renames it over sDest. The chunk list
    /// must hold the first baseline's chunks 1..N in order, followed by patch chunk series, each
    /// running from chunk 1 to its final chunk. It returns false when validation fails, the user
    /// aborts, or an exception occurs; in each of these cases sDest is left untouched.
    /// </summary>
    private unsafe bool CopyOFPInternal(FKFilename xSource, string sDest)
    {
      List<FKFilename> afksToMerge = ChunksRequiredToReconstruct();

      int iChunks = afksToMerge.Count;
      if (OFPProgressBar != null)
      {
        OFPProgressBar.Value = 0;
        OFPProgressBar.Step = 1;
        // Each chunk steps the bar twice: once after it is copied to a temp file and once after it
        // is decoded and written.
        OFPProgressBar.Maximum = afksToMerge.Count * 2;
      }
      // The first entry must be chunk 1 of a baseline, not the baseline marker.
      FKFilename xTest = afksToMerge[0];
      if (!xTest.IsOFPBaseline || xTest.IsOFPBaselineMarker || xTest.ChunkNumber != 1)
      {
        MessageBox.Show("INTERNAL ERROR - Not baseline?? " + xSource.FullPath + "\n\nTested "+xTest.FullPath);
        return false;
      }

      // Jumps to the baseline's last chunk. For example, if Chunks is 3, index 2 must hold chunk 3
      // of 3. If the list is shorter, xTest stays on chunk 1, which passes only for a one-chunk
      // baseline.
      int iFinalChunkOfFirstBaseline = xTest.Chunks;
      int iChunksToMerge = iFinalChunkOfFirstBaseline - 1;

      if (iChunksToMerge < afksToMerge.Count)
        xTest = afksToMerge[iChunksToMerge];

      if (!xTest.IsOFPBaseline || xTest.IsOFPBaselineMarker || xTest.ChunkNumber != xTest.Chunks)
      {
        MessageBox.Show("INTERNAL ERROR - Not full baseline?? " + xSource.FullPath + "\n\nTested " + xTest.FullPath);
        return false;
      }
      
      //
      // And collect/validate our patch chunks
      iChunksToMerge++;
      // Each patch series is checked only at its first and last chunk. For example, after a
      // 3-chunk baseline, index 3 must be a patch chunk; if its Chunks is 2, index 4 must be chunk
      // 2 of 2, and the next series starts at index 5.
      while (iChunksToMerge < afksToMerge.Count)
      {
        xTest = afksToMerge[iChunksToMerge];
        if (!xTest.IsPatchFile || xTest.IsOFPPatchMarker)
        {
          MessageBox.Show("INTERNAL ERROR - Not patch chunk?? " + xTest.FullPath);
          return false;
        }
        iChunksToMerge += xTest.Chunks - 1;
        if (iChunksToMerge < afksToMerge.Count)
          xTest = afksToMerge[iChunksToMerge];
        if (!xTest.IsPatchFile || xTest.IsOFPPatchMarker || xTest.ChunkNumber != xTest.Chunks)
        {
          MessageBox.Show("INTERNAL ERROR - Not full patch?? " + xSource.FullPath + "\n\nTested " + xTest.FullPath);
          return false;
        }
        iChunksToMerge++;
      }

      // Every temp name contains Branding.DirectoryName and ends in "tmp", so the wildcard cleanup
      // in the finally block removes them.
      string szSourceFile = sDest + "." + Branding.DirectoryName + ".chunk.tmp";
      string szOFPTempFile;
      szOFPTempFile = sDest + "." + Branding.DirectoryName + ".tmp";

      // Used to check each decoded chunk against the MD5 recorded in its FKFilename.
      MD5 md5 = new MD5CryptoServiceProvider();

      // 2MB uncompressed (last) chunk
      int iMaxMemoryAlloc = 2097152;

      FileStream oOutput = null;
      AbortOFPCopy = false;
      try
      {
        byte[] abBuffer = new byte[iMaxMemoryAlloc];
        // Pins the buffer so the native decoder can write through a raw pointer for the whole
        // rebuild.
        fixed (byte* pBuffer = abBuffer)
        {
          IntPtr pmBuffer = new IntPtr(pBuffer);
          oOutput = new FileStream(szOFPTempFile, FileMode.Create, FileAccess.Write);

          // Rebuilds the baseline by appending each decoded chunk in order; chunk numbers must run
          // 1, 2, 3 with no gaps.
          for (int i = 0; i < iFinalChunkOfFirstBaseline; i++)
          {
            xTest = afksToMerge[i];

            string szChunk = xTest.FullPath;
            if (!xTest.IsChunked || xTest.ChunkNumber != i+1)
              throw new Exception(szChunk + Strings.DropDir_107);

            // Support OFP-encrypted versions when target specified
            if (xTest.KeyHash.Length > 0)
              szSourceFile = sDest + "." + Branding.DirectoryName
                 + "._K" + xTest.KeyHash + ".tmp";
            else
              szSourceFile = sDest + "." + Branding.DirectoryName + ".chunk.tmp";

            // File.Copy without overwrite throws if the file exists, so any leftover temp copy is
            // removed first.
            File.Delete(szSourceFile);
            File.Copy(szChunk, szSourceFile);

            if (OFPProgressBar != null)
              OFPProgressBar.PerformStep();
            Application.DoEvents();
            if (AbortOFPCopy)
              return false;

            // Reset before each call, because the previous call replaced it with that chunk's
            // decoded size.
            iMaxMemoryAlloc = abBuffer.Length;
            // uncompress data
            int iResult;
            // The target's secret is passed only for an encrypted chunk when a target is set;
            // otherwise null is passed.
            if (xTest.IsEncrypted && Target != null)
              iResult = FKTargets.rs_uncompress_buff(szSourceFile, (IntPtr)pBuffer, ref iMaxMemoryAlloc, Target.SecretName);
            else
              iResult = FKTargets.rs_uncompress_buff(szSourceFile, (IntPtr)pBuffer, ref iMaxMemoryAlloc, null);
            if (iResult != 0)
            {
              string sMessage;
              sMessage = new string(FKTargets.rs_strerror(iResult));
              throw new Exception(sMessage + ": " + Strings.DropDir_108 + szChunk);
            }

            string szMD5 = CopyOFPFile.MD5String(md5, abBuffer, iMaxMemoryAlloc);
            if (szMD5 != xTest.MD5String)
              throw new Exception(Strings.DropDir_109 + szChunk);

            oOutput.Write(abBuffer, 0, iMaxMemoryAlloc);
            if (OFPProgressBar != null)
              OFPProgressBar.PerformStep();
            Application.DoEvents();
            if (AbortOFPCopy)
              return false;

          }

          // The total size is checked against the last baseline chunk's UncompressedSize, so that
          // field must equal the size of the whole rebuilt baseline.
          if (oOutput.Length != xTest.UncompressedSize)
          {
            string szMessage;
            szMessage = string.Format("INTERNAL ERROR -- Expected {0} bytes, got {1} for chunk series {2}", xTest.UncompressedSize, oOutput.Length, xTest.FullPath);
            throw new Exception(szMessage);
          }
          //
          // Now play the patch, required to reconstruct the version named
          for (int i = iFinalChunkOfFirstBaseline; i < afksToMerge.Count; i++)
          {
            bool bWrote = false;
            long iOutputSize = 0;
            int iHeaderStart = 0;
            int iScriptEnd = -1;

            xTest = afksToMerge[i];
            string sPatchChunk = xTest.FullPath;
            if (AbortOFPCopy)
              return false;

            // Reuses the temp name left by the last baseline chunk, which may include a key hash.
            File.Delete(szSourceFile);
            File.Copy(sPatchChunk, szSourceFile);
            if (OFPProgressBar != null)
              OFPProgressBar.PerformStep();
            Application.DoEvents();
            if (AbortOFPCopy)
              return false;

            iMaxMemoryAlloc = abBuffer.Length;
            int iResult;
            if (xTest.IsEncrypted && Target != null)
              iResult = FKTargets.rs_uncompress_buff(szSourceFile, (IntPtr)pBuffer, ref iMaxMemoryAlloc, Target.SecretName);
            else
              iResult = FKTargets.rs_uncompress_buff(szSourceFile, (IntPtr)pBuffer, ref iMaxMemoryAlloc, null);
            if (iResult != 0)
            {
              string sMessage;
              sMessage = new string(FKTargets.rs_strerror(iResult));
              throw new Exception(sMessage + ": " + Strings.DropDir_108 + sPatchChunk);
            }

            string szMD5 = CopyOFPFile.MD5String(md5, abBuffer, iMaxMemoryAlloc);
            if (szMD5 != xTest.MD5String)
              throw new Exception(Strings.DropDir_109 + sPatchChunk);

            // A text view of the decoded bytes, used only to find the header lines; its indices
            // are used as offsets into abBuffer.
            string sContent = new string((sbyte*)pBuffer, 0, iMaxMemoryAlloc);

            // Only chunk 1 of a series starts with an init header. ParsePatchInfo sets iScriptEnd
            // to where that header ends and gives the series' output size. Later chunks keep
            // iScriptEnd at -1, so their records start at byte 0.
            if (1 == xTest.ChunkNumber)
            {
              DateTime dStamp = xTest.TimestampUtc;
              DateTime dScriptStart = dStamp.AddMilliseconds(-xTest.UncompressedSize);
              // Parse init header
              long iSeekTo = 0;
              CopyOFPFile.ParsePatchInfo(out iScriptEnd, dScriptStart, dStamp, out iOutputSize, out iSeekTo, 0, sContent, sPatchChunk);
            }

            // Trace: with content "W 5 100\nabcde" and iScriptEnd -1, the newline is at 7, bytes 8
            // to 12 are written at offset 100, and iScriptEnd becomes 12. That is the last decoded
            // byte, so the loop ends.
            while (iScriptEnd < iMaxMemoryAlloc - 1)
            {
              int iFileStart = iScriptEnd + 1;
              iScriptEnd = sContent.IndexOf('\n', iFileStart);
              // IndexOf gives -1 when there is no newline; 0 is also rejected, which would mean an
              // empty header at the very start.
              if (iScriptEnd <= 0)
                throw new Exception("Data block Header line failed for " + sPatchChunk);

              string sHeader = sContent.Substring(iFileStart, iScriptEnd - iFileStart).Trim();
              string[] asStatements;
              asStatements = sHeader.Split(' ');
              if (asStatements.Length != 3 || asStatements[0] != "W")
                throw new Exception("Invalid data line (expected W length offset): " + sHeader);

              int iLength = Int32.Parse(asStatements[1]);
              long iWrite = Int64.Parse(asStatements[2]);

              if (iLength <= 0)
                throw new Exception("Invalid data line (bad length): " + sHeader);

              oOutput.Seek(iWrite, SeekOrigin.Begin);
              oOutput.Write(abBuffer, iScriptEnd+1, iLength);
              bWrote = true;
              iScriptEnd += iLength;
            }

            if (OFPProgressBar != null)
              OFPProgressBar.PerformStep();
            Application.DoEvents();
            if (AbortOFPCopy)
              return false;

            // After the first chunk of a series writes data, the output is forced to the size from
            // its header. It is truncated with SetLength, or extended by writing a single zero
            // byte at the last position.
            if (1 == xTest.ChunkNumber && bWrote)
            {
              if (oOutput.Length != iOutputSize)
              {
                if (iOutputSize < oOutput.Length)
                  oOutput.SetLength(iOutputSize);
                else
                {
                  oOutput.Position = iOutputSize - 1;
                  oOutput.WriteByte(0);
                }
              }
            }
          }
        }

        // Closed before the move. The destination is replaced only after the whole rebuild has
        // succeeded.
        oOutput.Close();
        oOutput = null;
        File.Delete(sDest);
        File.Move(szOFPTempFile, sDest);
        return true;
      }
      catch (Exception e)
      {
        MessageBox.Show(Strings.DropDir_116 + e.ToString());
        return false;
      }
      finally
      {
        // Also runs after an abort returns false, so the stream is closed and every file in the
        // destination folder matching "*.<DirectoryName>*tmp" is deleted. Errors during cleanup
        // are ignored.
        if (oOutput != null)
          oOutput.Close();
        try
        {
          string[] files2Delete = Directory.GetFiles(Path.GetDirectoryName(sDest), "*."+Branding.DirectoryName+"*tmp");
          foreach (string del in files2Delete)
            File.Delete(del);
        }
        catch {}
      }
    }

    public string DirectoryOnDV()
    {
      return DirectoryOnDV(Target);
    }

    /// <summary>
    /// The cache is dropped when switching between local and target use, or to a target with a
    /// different name. The path is the base (local repository, or the target's PathToComputer plus
    /// Branding.DirectoryName), then HashedDir, then Filename, ending in one separator. So each
    /// file's versions sit in a folder named after the file.
    /// </summary>
    public string DirectoryOnDV(FKTarget xTarget)
    {
      if (m_DirectoryOnDV.Length > 0)
      {
        if (xTarget == null)
        {
          if (m_DVName.Length > 0)
            m_DirectoryOnDV = "";
        }
        else if (m_DVName != xTarget.Name)
          m_DirectoryOnDV = "";
      }

      if (m_DirectoryOnDV.Length == 0)
      {
        if (xTarget == null)
        {
          m_DirectoryOnDV = FKPurge.GetFKRepository();
          m_DVName = "";
        }
        else
        {
          m_DirectoryOnDV = Path.Combine(xTarget.PathToComputer, Branding.DirectoryName);
          m_DVName = xTarget.Name;
        }

        m_DirectoryOnDV = Path.Combine(m_DirectoryOnDV, HashedDir);
        m_DirectoryOnDV = Path.Combine(m_DirectoryOnDV, Filename);
        // The path always ends in exactly one separator.
        m_DirectoryOnDV = m_DirectoryOnDV.TrimEnd(new char[] { '\\', Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar;
      }

      return m_DirectoryOnDV;
    }

    string[] m_FilesOnDV = null;
    /// <summary>
    /// Listed once and cached, so files added later, or a change of Target, are not reflected.
    /// </summary>
    public string[] FilesOnDV()
    {
      if (m_FilesOnDV == null)
      {
        string szDVDir = DirectoryOnDV();
        m_FilesOnDV = Directory.GetFiles(szDVDir);
      }

      return m_FilesOnDV;
    }

    string m_SourceFile = "";
    FKFilename m_FKFile;

    /// <summary>
    /// Cached on the first call, using dModifiedUtc and the Target at that moment. It also creates
    /// m_FKFile, which IsOFP and both chunk-list methods depend on.
    /// </summary>
    public string SourceFile()
    {
      if (m_SourceFile.Length == 0)
      {
        m_SourceFile = SourceFile(dModifiedUtc, Target);
        m_FKFile = new FKFilename(m_SourceFile);
      }

      return m_SourceFile;
    }

    FileInfo m_SourceFileInfo;
    public FileInfo SourceFileInfo()
    {
      if (m_SourceFileInfo == null)
      {
        m_SourceFileInfo = new FileInfo(SourceFile());
      }

      return m_SourceFileInfo;
    }

    /// <summary>
    /// Returns the first file whose name starts with the formatted timestamp. Directory.GetFiles
    /// does not guarantee an order, so when the shorter trimmed prefix matches several files, any
    /// one of them may be returned.
    /// </summary>
    public string SourceFile(DateTime dTimestampUtc, FKTarget xTarget)
    {
      string szDVDir = DirectoryOnDV(xTarget);
      string szVersionName = FKFilename.FilenameTimestamp(dTimestampUtc);

      string[] FileonDV = Directory.GetFiles(szDVDir, szVersionName + "*");
      if (FileonDV.Length > 0)
        return FileonDV[0];

      // Try again - remove trailing zeros from timestamp seconds
      szVersionName = szVersionName.TrimEnd(new char[] { '0' });
      FileonDV = Directory.GetFiles(szDVDir, szVersionName + "*");
      if (FileonDV.Length > 0)
        return FileonDV[0];

      // We really shouldn't be here
      throw new Exception("The file could not be found in " + szDVDir);
    }

    #endregion

    #region Interface implementation ICloneable

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the clone shares asVersions, the cached chunk lists
    /// and m_FKFile with the original.
    /// </summary>
    public object Clone()
    {
      return this.MemberwiseClone();
    }

    #endregion
  }

  #endregion

  #region Class FileListViewItemComparer

  /// <summary>
  /// Column 1 is compared by the FileListElement in each item's Tag (by modified time), so that
  /// column's rows must carry one. Other columns compare the sub-item text with String.Compare.
  /// Descending flips the sign of the result.
  /// </summary>
  public class FileListViewItemComparer : IComparer
  {
    public int Column;
    public bool Descending;
    public FileListViewItemComparer()
    {
      Column = 0;
      Descending = false;
    }

    public int Compare(object x, object y)
    {
      ListViewItem LVItemX;
      ListViewItem LVItemY;
      LVItemX = (ListViewItem)x;
      LVItemY = (ListViewItem)y;

      int Comparison = 0;
      if (1 == Column)
      {
        FileListElement Filex;
        FileListElement Filey;
        Filex = (FileListElement)LVItemX.Tag;
        Filey = (FileListElement)LVItemY.Tag;
        Comparison = DateTime.Compare(Filex.dModifiedUtc, Filey.dModifiedUtc);
      }
      else
      {
        Comparison = String.Compare(LVItemX.SubItems[Column].Text, LVItemY.SubItems[Column].Text);
      }

      if (Descending)
        return -Comparison;

      return Comparison;
    }
  }

  #endregion

  #region User Defined Class sNode

  //this class will make a distinction between a node that represents a folder or a harddisk or the actual backup device
  public class FKNode : TreeNode
  {
    //declare variables which hold the type information
    public NODETYPE nodeType;

    //pointer to the corresponding FileListElement;
    public FileListElement FileListElement;

    //used to tell if the subdirectories of this node have been added
    public bool SubDirsAdded;

    public string sName = "";
    public string sExt = "";
    public string sDescription = "";

    string m_PathFromNode = "";
    /// <summary>
    /// Computed by frmControlPanel.GetPathFromNode on first read and cached. Assigning an empty
    /// string makes the next read compute it again.
    /// </summary>
    public string PathFromNode
    {
      get
      {
        if (m_PathFromNode.Length == 0)
        {
          m_PathFromNode = frmControlPanel.GetPathFromNode(this);
        }
        return m_PathFromNode;
      }
      set
      {
        m_PathFromNode = value;
      }
    }


    public bool IsDirectory
    {
      get
      {
        return nodeType == NODETYPE.DIRECTORY;
      }
    }

    /// <summary>
    /// True for a directory node that sits directly under a system node.
    /// </summary>
    public bool IsDisk
    {
      get
      {
        FKNode Parent = (FKNode)this.Parent;
        return nodeType == NODETYPE.DIRECTORY && Parent != null && Parent.nodeType == NODETYPE.SYSTEM;
      }
    }

    public bool IsSystem
    {
      get
      {
        return nodeType == NODETYPE.SYSTEM;
      }
    }


    //add a constructor so that the user can determine what nodetype it is
    public FKNode(string text, NODETYPE nodeType) : base(text) 
    {
      sName = text;
      this.nodeType = nodeType; 
    }
    
    public FKNode(string text) : base(text)
    {
      sName = text;
      this.nodeType = NODETYPE.UNDEFINED;
    }

    public FKNode()
      : base()
    {
    }

    /// <summary>
    /// Clones the old node's FileListElement (shallowly), and copies its images, name, extension
    /// and description; the node type comes from the argument. The node's display text is not set
    /// here.
    /// </summary>
    public FKNode(FKNode OldNode, NODETYPE nodeType)
    {
      this.FileListElement = (FileListElement)OldNode.FileListElement.Clone();
      this.SelectedImageIndex = OldNode.SelectedImageIndex;
      this.sDescription = OldNode.sDescription;
      this.ImageIndex = OldNode.ImageIndex;
      this.sName = OldNode.sName;
      this.sExt = OldNode.sExt;
      this.nodeType = nodeType;
    }
  }

  #endregion

  /// <summary>
  /// Binds one FilePolicy to three radio buttons, two numeric boxes and a unit combo box. IsVer
  /// chooses whether the policy's Ver fields or its Res fields are read and written.
  /// </summary>
  public class SettingControls
  {
    RadioButton radAll;
    RadioButton radKeep;
    RadioButton radTime;
    NumericUpDown numKeep;
    NumericUpDown numTime;
    ComboBox cmbTime;
    FilePolicy Policy;

    bool IsVer;

    public SettingControls(RadioButton rad1, RadioButton rad2, RadioButton rad4, NumericUpDown num1, NumericUpDown num2, ComboBox combo1, FilePolicy xPolicy, bool bIsVer)
    {
      radAll = rad1;
      radKeep = rad2;
      radTime = rad4;

      numKeep = num1;
      numTime = num2;
      cmbTime = combo1;

      Policy = xPolicy;

      IsVer = bIsVer;
    }

    /// <summary>
    /// For example, with the time radio checked, numTime at 3 and combo index 1, the result is Days
    /// with value 3. Keep all stores 0 as the value. If no radio is checked, or the combo index is
    /// outside 0 to 3, a warning is shown, false is returned, and the policy is left unchanged.
    /// </summary>
    public bool BuildSettingFromForm()
    {
      FKTYPE VerType;
      int VerValue = 0;

      VerType = FKTYPE.Unknown;

      if (radAll.Checked)
      {
        VerType = FKTYPE.All;
      }
      else if (radKeep.Checked)
      {
        VerType = FKTYPE.Keep;
        VerValue = (int)numKeep.Value;
      }
      else if (radTime.Checked)
      {
        switch (cmbTime.SelectedIndex)
        {
          #region switch
          case 0:
            VerType = FKTYPE.Hours;
            break;
          case 1:
            VerType = FKTYPE.Days;
            break;
          case 2:
            VerType = FKTYPE.Weeks;
            break;
          case 3:
            VerType = FKTYPE.Months;
            break;

          #endregion
        }

        VerValue = (int)numTime.Value;
      }
      else
      {
        VerType = FKTYPE.Unknown;
      }

      //if the user did not define any setting, give a warning
      if (VerType == FKTYPE.Unknown)
      {
        if (IsVer)
          MessageBox.Show(Strings.FKSettings_393, Strings.FKSettings_392);
        else
          MessageBox.Show(Strings.FKSettings_395, Strings.FKSettings_392);

        return false;
      }

      if (IsVer)
      {
        Policy.VerType = VerType;
        Policy.VerValue = VerValue;
      }
      else
      {
        Policy.ResType = VerType;
        Policy.ResValue = VerValue;
      }

      return true;
    }

    /// <summary>
    /// Mirrors BuildSettingFromForm in reverse. Unknown clears all three radios.
    /// NumericUpDown.Value throws if the stored value is outside the control's Minimum and Maximum.
    /// </summary>
    public void DisplayGroup()
    {
      FKTYPE VerType;
      int VerValue;
      if (IsVer)
      {
        VerType = Policy.VerType;
        VerValue = Policy.VerValue;
      }
      else
      {
        VerType = Policy.ResType;
        VerValue = Policy.ResValue;
      }

      // Zap old settings
      switch (VerType)
      {
        #region switch
        case FKTYPE.All:
          radAll.Checked = true;
          break;
        case FKTYPE.Keep:
          radKeep.Checked = true;
          numKeep.Value = VerValue;
          break;
        case FKTYPE.Hours:
          radTime.Checked = true;
          numTime.Value = VerValue;
          cmbTime.SelectedIndex = 0;
          break;
        case FKTYPE.Days:
          radTime.Checked = true;
          numTime.Value = VerValue;
          cmbTime.SelectedIndex = 1;
          break;
        case FKTYPE.Weeks:
          radTime.Checked = true;
          numTime.Value = VerValue;
          cmbTime.SelectedIndex = 2;
          break;
        case FKTYPE.Months:
          radTime.Checked = true;
          numTime.Value = VerValue;
          cmbTime.SelectedIndex = 3;
          break;
        case FKTYPE.Unknown:
          radAll.Checked = false;
          radKeep.Checked = false;
          radTime.Checked = false;
          break;
        #endregion
        default:
          MessageBox.Show("Internal error in DisplayGroup");
          break;      
      }
    }

    /// <summary>
    /// Rebuilds the list from scratch. Single-pattern types give two columns and combined types
    /// give four (type, text, type, text). MultiplePatterns entries are skipped. An unknown type
    /// shows a message and calls Application.Exit.
    /// </summary>
    public static void DisplayPatterns(List<FKPattern> axPatterns, ListView ListView1)
    {
      string[] lvEntryArray = null;
      ListView1.Items.Clear();

      if (axPatterns == null || axPatterns.Count == 0)
        return;

      ListView1.BeginUpdate();
      foreach (FKPattern xPattern in axPatterns)
      {
        switch(xPattern.PatternType)
        {
          #region switch
          case FKPATTERNTYPE.StartsWith:
          case FKPATTERNTYPE.Exact:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_488, xPattern.Pattern };
            break;
          case FKPATTERNTYPE.EndsWith:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_489, xPattern.Pattern };
            break;
          case FKPATTERNTYPE.Contains:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_490, xPattern.Pattern };
            break;
          case FKPATTERNTYPE.Wildcards:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_491, xPattern.Pattern };
            break;
          case FKPATTERNTYPE.Contains2:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_490, xPattern.Pattern1, Strings.PanelExclude_490, xPattern.Pattern2 };
            break;
          case FKPATTERNTYPE.StartsWithAndContains:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_488, xPattern.Pattern1, Strings.PanelExclude_490, xPattern.Pattern2 };
            break;
          case FKPATTERNTYPE.ContainsAndEndsWith:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_490, xPattern.Pattern1, Strings.PanelExclude_489, xPattern.Pattern2 };
            break;
          case FKPATTERNTYPE.StartsWithAndEndsWith:
            lvEntryArray =
                  new string[] { Strings.PanelExclude_488, xPattern.Pattern1, Strings.PanelExclude_489, xPattern.Pattern2 };
            break;
          case FKPATTERNTYPE.MultiplePatterns:
            continue;
          default:
            MessageBox.Show("Internal error - unknown exclusion type: " + xPattern.PatternType);
            Application.Exit();
            break;
          #endregion
        }

        ListViewItem LVItem;
        LVItem = new ListViewItem(lvEntryArray);

        // Deletable rows carry their FKPattern in Tag. Other rows carry 'P' and a gray background,
        // which marks them as not deletable.
        if (xPattern.IsDeletable())
        {
          LVItem.Tag = xPattern;
        }
        else
        {
          LVItem.Tag = (char)'P';    // Indicate a pattern (non-deletable item)
          LVItem.BackColor = Color.Gainsboro;
        }
        LVItem.ToolTipText = ItemDescription(LVItem);
        ListView1.Items.Add(LVItem);
        ListView1.Items[ListView1.Items.Count - 1].EnsureVisible();
      }
      ListView1.Sorting = SortOrder.Ascending;
      ListView1.Sort();
      ListView1.EndUpdate();
      ListView1.Items[0].EnsureVisible();
    }

    /// <summary>
    /// The first line is a label, then the first type and its quoted text. A second clause is added
    /// only for rows with more than three columns and a non-empty third column; for example, a
    /// four-column row gives two clauses.
    /// </summary>
    public static string ItemDescription(ListViewItem thisItem)
    {
      string result;
      result =
        Strings.PanelExclude_501 + "\n" + thisItem.SubItems[0].Text + " \"" + thisItem.SubItems[1].Text + "\"";
      if (thisItem.SubItems.Count > 3 && thisItem.SubItems[2].Text.Length > 0)
        result +=
          "\n" + Strings.PanelExclude_502 + " " + thisItem.SubItems[2].Text + " \"" + thisItem.SubItems[3].Text + "\"";

      return result;
    }
  }

}
