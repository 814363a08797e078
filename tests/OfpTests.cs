/*
 * Exercises FKOFP.exe's baseline, patch, unchunk and check commands on files in this test's driver
 * folder, comparing rebuilt bytes with the live file. Baseline gives each test a fresh random
 * 1,100,000-byte file and its repository folder, where baseline pieces match "*_B*", patches match
 * "*_C*" and the write records sit in "WriteRecords". Other tests call the library directly to
 * rebase a patch into its baseline, restore through the control panel's file element, and merge a
 * hand-built write-record file laid out by Record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using EvviRix;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// Open-file protection through FKOFP.exe and the driver stand-in, on files in a folder of their own.
  /// </summary>
  public class OfpTests : WithDriver
  {
    string FKOFP(int iExpected, string sArgs)
    {
      string sOut;
      // On a different exit code, the failure names the arguments and the program's output.
      Assert.True(iExpected == Programs.Run("FKOFP.exe", sArgs, sDir, out sOut), "FKOFP " + sArgs + ": " + sOut);
      return sOut;
    }

    static void Write(string sFile, long lOffset, byte[] abData)
    {
      // Opened without truncation, so bytes past the write keep their values, and a write past the
      // end grows the file.
      using (FileStream xFile = new FileStream(sFile, FileMode.Open, FileAccess.Write))
      {
        xFile.Seek(lOffset, SeekOrigin.Begin);
        xFile.Write(abData, 0, abData.Length);
      }
    }

    /// <summary>A 1.1 MB file (two chunks) in a folder of its own, its baseline made; returns its repository folder.</summary>
    string Baseline(out string sFile, out byte[] abOriginal)
    {
      // Six hex characters of a new GUID keep each baseline and its repository apart from any
      // other.
      string sData = Path.Combine(sDir, "data" + Guid.NewGuid().ToString("N").Substring(0, 6));
      Directory.CreateDirectory(sData);
      sFile = Path.Combine(sData, "db.dat");
      abOriginal = new byte[1100000];
      new Random(6).NextBytes(abOriginal);
      File.WriteAllBytes(sFile, abOriginal);
      FKOFP(0, "-baseline " + sFile);
      return FKPurge.DiskPathToFKPath(sFile);
    }

    [Fact]
    public void TheBaselineAndThePatchOfTheWritesRebuildTheChangedFile()
    {
      string sFile;
      byte[] abOriginal;
      string sRepository = Baseline(out sFile, out abOriginal);
      Assert.Equal(2, Directory.GetFiles(sRepository, "*_B*").Length);

      // Twelve bytes rewritten inside the file, then 5000 zero bytes appended at its old end,
      // which grows it to 1,105,000.
      Write(sFile, 1048570, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 });
      Write(sFile, 1100000, new byte[5000]);
      FKOFP(0, "-genpatch " + Path.Combine(sRepository, "WriteRecords") + " " + sFile);
      string[] asPatch = Directory.GetFiles(sRepository, "*_C*");
      Assert.Single(asPatch);

      string sOut = Path.Combine(sDir, "patched.dat");
      FKOFP(0, "-patch " + asPatch[0] + " " + sOut);
      Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(sOut));
      // The control panel's restore of the patch's version: its baseline and the patch itself.
      FKControlPanel.FileListElement e1 = new FKControlPanel.FileListElement();
      e1.FilenameLine = "db.dat";
      e1.DirectoryOnLocalComputer = Path.GetDirectoryName(sFile);
      e1.HashedDir = Path.GetDirectoryName(sRepository);
      // The element takes the patch's own timestamp, so the restore picks that version.
      e1.dModifiedUtc = new FKFilename(asPatch[0]).TimestampUtc;
      Assert.True(e1.CopyTo(Path.Combine(sDir, "restored.dat")));
      Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(Path.Combine(sDir, "restored.dat")));
      // The baseline pieces still give the original bytes, so making the patch left them as they
      // were.
      FKOFP(0, "-unchunk " + Path.Combine(sRepository, "*_B*") + " " + sOut);
      Assert.Equal(abOriginal, File.ReadAllBytes(sOut));
    }

    [Fact]
    public void PatchesFollowAFileRebasedAtTwoWholeChunksThatGrowsAndShrinks()
    {
      string sFile;
      byte[] abOriginal;
      string sRepository = Baseline(out sFile, out abOriginal);
      string sRecords = Path.Combine(sRepository, "WriteRecords");
      // Zero bytes from 1,100,000 up to exactly two chunks, so the rebased baseline is whole
      // chunks long.
      Write(sFile, 1100000, new byte[2 * CopyOFPFile.CHUNK_SIZE - 1100000]);
      FKOFP(0, "-genpatch " + sRecords + " " + sFile);

      // the baseline and its patch become one baseline, as the cleanup rebases them
      FKTarget xTarget = new FKTarget();
      xTarget.OptionSet(FKTargets.TARGET_OPTIONS.IGNORE_SECURITY_FAILURES);
      string sErr;
      ChunkInfo xBaseline = (ChunkInfo)CopyOFPFile.GetChunks(Path.Combine(sRepository, "*_B*"))[0];
      ChunkInfo xPatch = (ChunkInfo)CopyOFPFile.GetChunks(Path.Combine(sRepository, "*_C*"))[0];
      // sRepository is passed by reference and reused afterwards for the later patches.
      Assert.True(CopyOFPFile.PatchChunks(new ChunkInfo[] { xPatch }, xBaseline, xTarget, ref sRepository, true, out sErr), sErr);

      // one byte more; then a write to the first chunk, and the file cut back within the second
      foreach (long lOffset in new long[] { 2 * CopyOFPFile.CHUNK_SIZE, 10 })
      {
        Write(sFile, lOffset, new byte[] { 7 });
        if (lOffset == 10)
        {
          using (FileStream xFile = new FileStream(sFile, FileMode.Open))
          {
            xFile.SetLength(1060000);
          }
        }
        FKOFP(0, "-genpatch " + sRecords + " " + sFile);
        string[] asPatches = Directory.GetFiles(sRepository, "*_C*");
        // After sorting, the last name is taken as the patch just made.
        Array.Sort(asPatches);
        string sOut = Path.Combine(sDir, "patched.dat");
        FKOFP(0, "-patch " + asPatches[asPatches.Length - 1] + " " + sOut);
        Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(sOut));
      }
    }

    [Fact]
    public void CheckFollowsTheSeriesAndAGapStopsCheckAndPatch()
    {
      string sFile;
      byte[] abOriginal;
      string sRepository = Baseline(out sFile, out abOriginal);
      string sRecords = Path.Combine(sRepository, "WriteRecords");
      Write(sFile, 10, new byte[] { 1 });
      FKOFP(0, "-check " + sFile);
      FKOFP(0, "-genpatch " + sRecords + " " + sFile);
      string sFirst = Directory.GetFiles(sRepository, "*_C*")[0];
      Write(sFile, 20, new byte[] { 2 });
      FKOFP(0, "-genpatch " + sRecords + " " + sFile);
      FKOFP(0, "-check " + sFile);

      // Removing the first patch leaves a gap between the baseline and the second.
      File.Delete(sFirst);
      FKOFP(1, "-check " + sFile);
      string sOut = FKOFP(1, "-patch " + Directory.GetFiles(sRepository, "*_C*")[0] + " " + Path.Combine(sDir, "x.dat"));
      Assert.Contains("Continuity check failed", sOut);
    }

    [Fact]
    public void CheckReachesTheLastWriteOfABurst()
    {
      string sData = Path.Combine(sDir, "burst");
      Directory.CreateDirectory(sData);
      string sFile = Path.Combine(sData, "big.dat");
      byte[] ab = new byte[3 << 20];
      new Random(16).NextBytes(ab);
      File.WriteAllBytes(sFile, ab);
      FKOFP(0, "-baseline " + sFile);
      for (int i = 0; i < 6; i++)
      {
        // writes a few milliseconds apart, as one program makes them, the last while the stand-in reads
        using (FileStream xFile = new FileStream(sFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 4096))
        {
          // Each round writes 4200 bytes at 1000+i and 4 bytes at 2,500,000, appends 50 000,
          // pauses i ms, then appends fifty 1000-byte writes through the 4096-byte buffer, so the
          // file grows by 100 000 bytes a round.
          xFile.Seek(1000 + i, SeekOrigin.Begin);
          xFile.Write(ab, 7, 4200);
          xFile.Flush();
          xFile.Seek(2500000, SeekOrigin.Begin);
          xFile.Write(ab, i, 4);
          xFile.Flush();
          xFile.Seek(0, SeekOrigin.End);
          xFile.Write(ab, 0, 50000);
          xFile.Flush();
          System.Threading.Thread.Sleep(i);
          for (int k = 0; k < 50; k++)
            xFile.Write(ab, k, 1000);
        }
        FKOFP(0, "-check " + sFile);
      }
    }

    [Fact]
    public void AMissingArgumentShowsTheUsage()
    {
      // Loaded by name and run in this process, so its usage boxes are caught as captions.
      Type xFKOFP = Type.GetType("FKOFP.FKOFP, FKOFP", true);
      List<string> asCaptions = new List<string>();
      Assert.Equal(1, Programs.Main(xFKOFP, new string[] { "-patch", "onlyone" }, asCaptions));
      Assert.Equal(1, Programs.Main(xFKOFP, new string[] { "-baseline" }, asCaptions));
      Assert.Equal(new string[] { "FKOFP Usage", "FKOFP Usage" }, asCaptions);
    }

    static byte[] Record(long lTime, long lOffset, int iLength)
    {
      // Sixteen bytes: a 48-bit time as 4 low bytes at 0 and 2 high bytes at 4, a 48-bit offset
      // likewise at 6 and 10, and a 32-bit length at 12, in BitConverter's byte order.
      byte[] ab = new byte[16];
      BitConverter.GetBytes((uint)lTime).CopyTo(ab, 0);
      BitConverter.GetBytes((ushort)(lTime >> 32)).CopyTo(ab, 4);
      BitConverter.GetBytes((uint)lOffset).CopyTo(ab, 6);
      BitConverter.GetBytes((ushort)(lOffset >> 32)).CopyTo(ab, 10);
      BitConverter.GetBytes(iLength).CopyTo(ab, 12);
      return ab;
    }

    [Fact]
    public void OverlappingAndRepeatedWriteRecordsMergeAndTheTimesSpanThem()
    {
      // ToFileTimeUtc counts 100 ns ticks, so dividing by 10 000 gives the milliseconds that
      // Record stores.
      long lStart = new DateTime(2024, 5, 6, 7, 8, 9, 10, DateTimeKind.Utc).ToFileTimeUtc() / 10000;
      long lBig = 5L << 32;
      string sRecords = Path.Combine(sDir, "WriteRecords");
      using (FileStream xFile = File.Create(sRecords))
      {
        foreach (byte[] ab in new byte[][] { Record(lStart, 0, 0), Record(lStart + 5, 100, 50), Record(lStart + 6, 120, 80),
          Record(lStart + 7, 100, 10), Record(lStart + 9, lBig, 5), Record(lStart + 9, lBig, 5), Record(lStart + 8, lBig + 5, 3) })
        {
          xFile.Write(ab, 0, 16);
        }
      }

      DateTime dFirst, dLast;
      string sErr;
      ArrayList axRecs = CopyOFPFile.BuildWriteRecs(sRecords, out dFirst, out dLast, out sErr);
      Assert.Equal("", sErr);
      // The zero-length record still sets the first time, and the last time is lStart+9 even
      // though a later record holds +8.
      Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 10), dFirst);
      Assert.Equal(dFirst.AddMilliseconds(9), dLast);
      // 100..150, 120..200 and 100..110 merge into offset 100 with length 100; lBig with length 5
      // twice, plus 3 at lBig+5, merge into lBig with length 8.
      Assert.Equal(2, axRecs.Count);
      Assert.Equal(new long[] { 100, 100 }, new long[] { ((WriteRec)axRecs[0]).iOffset, ((WriteRec)axRecs[0]).iLength });
      Assert.Equal(new long[] { lBig, 8 }, new long[] { ((WriteRec)axRecs[1]).iOffset, ((WriteRec)axRecs[1]).iLength });
    }
  }
}
