using System;
using System.IO;
using System.Text;
using EvviRix;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  public class CodecTests
  {
    readonly string sDir = Programs.NewDir();
    readonly byte[] abBase = new byte[200000], abNew;

    public CodecTests()
    {
      SetSecret("CodecSecret", "correct horse");
      new Random(7).NextBytes(abBase);
      abNew = new byte[abBase.Length + 10];
      Buffer.BlockCopy(abBase, 0, abNew, 0, 90000);
      Buffer.BlockCopy(Encoding.ASCII.GetBytes("new words!"), 0, abNew, 90000, 10);
      Buffer.BlockCopy(abBase, 90000, abNew, 90010, abBase.Length - 90000);
      abNew[150000] ^= 0xFF;
    }

    static void SetSecret(string sName, string sValue)
    {
      Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + Branding.RegistryPath + "\\Parameters").SetValue(sName, sValue);
    }

    string Path(string sName)
    {
      return System.IO.Path.Combine(sDir, sName);
    }

    static void AssertError(FKTargets.RS_RESULT xExpected, int iRet, string sText)
    {
      Assert.Equal((int)xExpected, iRet);
      Assert.Equal(sText, new string(FKTargets.rs_strerror(iRet)));
    }

    [Fact]
    public void AnEncryptedCompressedDeltaExpandsToTheNewVersion()
    {
      File.WriteAllBytes(Path("2024-01-01_10.00.00.000.txt"), abBase);
      File.WriteAllBytes(Path("2024-01-02_10.00.00.000.txt"), abNew);
      StringBuilder sDelta = new StringBuilder(300);
      Assert.Equal(0, FKTargets.rs_fkdelta(Path("2024-01-01_10.00.00.000.txt"), Path("2024-01-02_10.00.00.000.txt"), sDelta, sDelta.Capacity));
      Assert.Equal(Path("2024-01-02_10.00.00.000_d.txt"), sDelta.ToString());
      Assert.True(new FileInfo(sDelta.ToString()).Length < 200);
      Assert.Equal(0, FKTargets.rs_compress_encrypt_file(sDelta.ToString(), Path("stored"), "CodecSecret"));
      Assert.Equal(0, FKTargets.rs_decrypt_uncompress_file(Path("stored"), Path("delta"), "CodecSecret"));

      long lSize = 0;
      StringBuilder sBase = new StringBuilder(300);
      Assert.Equal(0, FKTargets.rs_fkdeltainfo(Path("delta"), ref lSize, sBase, sBase.Capacity));
      Assert.Equal(abNew.Length, lSize);
      Assert.Equal(Path("2024-01-01_10.00.00.000.txt"), sBase.ToString());
      Assert.Equal(0, FKTargets.rs_fkexpand(Path("delta"), Path("expanded"), null, 0));
      Assert.Equal(abNew, File.ReadAllBytes(Path("expanded")));
    }

    [Fact]
    public void WrongSecretCorruptFileAndNonDeltaGiveTheirCodes()
    {
      File.WriteAllBytes(Path("plain"), abBase);
      Assert.Equal(0, FKTargets.rs_compress_encrypt_file(Path("plain"), Path("stored"), "CodecSecret"));
      SetSecret("CodecSecret", "wrong horse");
      AssertError(FKTargets.RS_RESULT.RS_RESULT_BAD_SECRET, FKTargets.rs_decrypt_uncompress_file(Path("stored"), Path("out"), "CodecSecret"),
        "The encryption secret is not the one the file was encrypted with.");
      AssertError(FKTargets.RS_RESULT.RS_RESULT_NO_SECRET, FKTargets.rs_decrypt_uncompress_file(Path("stored"), Path("out"), null),
        "The file is encrypted and no encryption secret is stored.");

      Assert.Equal(0, FKTargets.rs_compress(Path("plain"), Path("packed")));
      byte[] abPacked = File.ReadAllBytes(Path("packed"));
      abPacked[abPacked.Length / 2] ^= 0x10;
      File.WriteAllBytes(Path("packed"), abPacked);
      AssertError(FKTargets.RS_RESULT.RS_RESULT_CORRUPT, FKTargets.rs_uncompress(Path("packed"), Path("out")),
        "The file is corrupt: its data does not check out.");
      AssertError(FKTargets.RS_RESULT.RS_RESULT_BAD_FILE_FORMAT, FKTargets.rs_uncompress(Path("plain"), Path("out")),
        "The file is not a compressed file.");

      long lSize = 0;
      AssertError(FKTargets.RS_RESULT.RS_RESULT_FKHEADER_ERROR, FKTargets.rs_fkdeltainfo(Path("plain"), ref lSize, null, 0),
        "The file is not a delta file (no delta header).");
      Assert.Equal(536936450, (int)FKTargets.RS_RESULT.RS_RESULT_FKHEADER_ERROR);
    }

    [Fact]
    public unsafe void AnOFPChunkComesBackIntoABufferThatHoldsIt()
    {
      byte[] abOut = new byte[abBase.Length];
      fixed (byte* pBase = abBase, pOut = abOut)
      {
        Assert.Equal(0, FKTargets.rs_compress_buff((IntPtr)pBase, 5000, Path("chunk"), "CodecSecret"));
        int iLength = 4999;
        Assert.Equal(122, FKTargets.rs_uncompress_buff(Path("chunk"), (IntPtr)pOut, ref iLength, "CodecSecret"));
        Assert.Equal(0, iLength);
        iLength = abOut.Length;
        Assert.Equal(0, FKTargets.rs_uncompress_buff(Path("chunk"), (IntPtr)pOut, ref iLength, "CodecSecret"));
        Assert.Equal(5000, iLength);
        Assert.Equal(new ArraySegment<byte>(abBase, 0, 5000), new ArraySegment<byte>(abOut, 0, 5000));
      }
    }

    [Fact]
    public unsafe void AStoredPasswordDecryptsToItsText()
    {
      byte[] abPlain = Encoding.Unicode.GetBytes("p4ss w\u00f6rd"), abEncrypted = new byte[abPlain.Length];
      Assert.Equal("", FKTargets.EncryptBuffer(abPlain, abPlain.Length, abEncrypted));
      Assert.NotEqual(abPlain, abEncrypted);
      string sPassword = "0000000000";
      fixed (byte* pEncrypted = abEncrypted)
        Assert.Equal("", FKTargets.DecryptString(new string((char*)pEncrypted, 0, abEncrypted.Length / 2), ref sPassword));
      Assert.Equal("p4ss w\u00f6rd", sPassword);
    }
  }
}
