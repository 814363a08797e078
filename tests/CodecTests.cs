/*
 * Tests the compression, encryption and delta routines of FKTargets and the naming and retrieval
 * of stored versions. Each test gets a new folder and a 200000-byte base of seeded random bytes,
 * plus a new version made from the base. The constructor stores the secret under the registry
 * value "CodecSecret", which the routines are given by name. The tests rebuild a stored encrypted
 * delta into the new version, check the error codes and texts for bad input, round-trip a buffer
 * and decrypt a stored password.
 */
using System;
using System.Collections;
using System.Data.SqlTypes;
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
    /// <summary>
    /// abNew is abBase with ten bytes inserted at 90000 and one byte inverted, so it is 200010
    /// bytes long. The small difference keeps the delta between them small.
    /// </summary>
    readonly byte[] abBase = new byte[200000], abNew;

    public CodecTests()
    {
      SetSecret("CodecSecret", "correct horse");
      // The fixed seed gives the same base bytes on every run.
      new Random(7).NextBytes(abBase);
      abNew = new byte[abBase.Length + 10];
      Buffer.BlockCopy(abBase, 0, abNew, 0, 90000);
      Buffer.BlockCopy(Encoding.ASCII.GetBytes("new words!"), 0, abNew, 90000, 10);
      // The rest of the base shifts by ten, so the byte inverted next at abNew[150000] came from
      // abBase[149990].
      Buffer.BlockCopy(abBase, 90000, abNew, 90010, abBase.Length - 90000);
      abNew[150000] ^= 0xFF;
    }

    static void SetSecret(string sName, string sValue)
    {
      // The routines are passed the name of a value in the parameters key, not the secret itself.
      // So rewriting the value, as the second test does, changes the secret they use.
      Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY).SetValue(sName, sValue);
    }

    string Path(string sName)
    {
      return System.IO.Path.Combine(sDir, sName);
    }

    static void AssertError(FKTargets.RS_RESULT xExpected, int iRet, string sText)
    {
      Assert.Equal((int)xExpected, iRet);
      // rs_strerror gives the message as a char array, so it is turned into a string before
      // comparing.
      Assert.Equal(sText, new string(FKTargets.rs_strerror(iRet)));
    }

    [Fact]
    public void AStoredEncryptedDeltaIsRetrievedAsTheNewVersion()
    {
      // As the cleanup stores them: the base and the delta against it, compressed and encrypted
      // under their vault names in the original file's folder.
      FKTarget xTarget = new FKTarget();
      // The target's own secret name gets the same secret, and the finally block removes it.
      SetSecret(xTarget.SecretName, "correct horse");
      try
      {
        string sVault = Path("report.txt");
        // The vault folder is named after the original file, report.txt, and sits beside the plain
        // versions.
        Directory.CreateDirectory(sVault);
        File.WriteAllBytes(Path("2024-01-01_10.00.00.000.txt"), abBase);
        File.WriteAllBytes(Path("2024-01-02_10.00.00.000.txt"), abNew);
        FKFilename xBase = new FKFilename(System.IO.Path.Combine(sVault, "2024-01-01_10.00.00.000.txt"), xTarget);
        // The base is stored under a name built from its own size, 200000.
        Assert.Equal(0, FKTargets.rs_compress_encrypt_file(Path("2024-01-01_10.00.00.000.txt"),
          System.IO.Path.Combine(sVault, xBase.BuildCompressedName(abBase.Length)), xTarget.SecretName));
        StringBuilder sDelta = new StringBuilder(300);
        // rs_fkdelta writes the path of the delta file it makes into the builder, with the
        // builder's capacity of 300 passed as the limit.
        Assert.Equal(0, FKTargets.rs_fkdelta(Path("2024-01-01_10.00.00.000.txt"), Path("2024-01-02_10.00.00.000.txt"), sDelta, sDelta.Capacity));
        // With one insertion and one changed byte, the delta stays under 200 bytes against 200000
        // bytes of data.
        Assert.True(new FileInfo(sDelta.ToString()).Length < 200);
        // The delta's stored name is built from the new version's size, which gives S200010 below.
        string sStored = System.IO.Path.Combine(sVault, new FKFilename(sDelta.ToString(), xTarget).BuildCompressedName(abNew.Length));
        Assert.Equal(0, FKTargets.rs_compress_encrypt_file(sDelta.ToString(), sStored, xTarget.SecretName));

        // In the name, _d marks a delta and B names its base version. S gives the rebuilt size,
        // 200010, and _K carries the hash of the secret.
        Assert.Equal("2024-01-02_10.00.00.000_d.B2024-01-01_10.00.00.000.S200010_K" + xTarget.EncSecretHash + ".txt", System.IO.Path.GetFileName(sStored));
        FKFilename xStored = new FKFilename(sStored, xTarget);
        // The decrypted name drops only the _K part.
        Assert.Equal("2024-01-02_10.00.00.000_d.B2024-01-01_10.00.00.000.S200010.txt", xStored.DecryptedFilename());
        Assert.True(xStored.IsDelta && xStored.IsEncrypted && xStored.IsCompressed);
        Assert.Equal("2024-01-01_10.00.00.000.txt", xStored.BaseName());
        // Clears any file with the base's name from the temp folder before retrieving.
        File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), xStored.BaseName()));
        ArrayList aTempFiles = new ArrayList();
        // Retrieve adds the temporary files it makes to the list, so the loop below can delete
        // them.
        Assert.Equal(abNew, File.ReadAllBytes(xStored.Retrieve(ref aTempFiles)));
        foreach (string sTemp in aTempFiles)
          File.Delete(sTemp);
      }
      finally
      {
        Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true).DeleteValue(xTarget.SecretName);
      }
    }

    [Fact]
    public void WrongSecretCorruptFileAndNonDeltaGiveTheirCodes()
    {
      File.WriteAllBytes(Path("plain"), abBase);
      // Stored under "CodecSecret". The value is then changed, so decrypting under the same name
      // uses a different secret.
      Assert.Equal(0, FKTargets.rs_compress_encrypt_file(Path("plain"), Path("stored"), "CodecSecret"));
      SetSecret("CodecSecret", "wrong horse");
      AssertError(FKTargets.RS_RESULT.RS_RESULT_BAD_SECRET, FKTargets.rs_decrypt_uncompress_file(Path("stored"), Path("out"), "CodecSecret"),
        "The encryption secret is not the one the file was encrypted with.");
      AssertError(FKTargets.RS_RESULT.RS_RESULT_NO_SECRET, FKTargets.rs_decrypt_uncompress_file(Path("stored"), Path("out"), null),
        "The file is encrypted and no encryption secret is stored.");

      Assert.Equal(0, FKTargets.rs_compress(Path("plain"), Path("packed")));
      byte[] abPacked = File.ReadAllBytes(Path("packed"));
      // One bit flipped in the middle of the compressed data is caught by the data check, not the
      // format check.
      abPacked[abPacked.Length / 2] ^= 0x10;
      File.WriteAllBytes(Path("packed"), abPacked);
      AssertError(FKTargets.RS_RESULT.RS_RESULT_CORRUPT, FKTargets.rs_uncompress(Path("packed"), Path("out")),
        "The file is corrupt: its data does not check out.");
      // A file that was never compressed is refused by its format.
      AssertError(FKTargets.RS_RESULT.RS_RESULT_BAD_FILE_FORMAT, FKTargets.rs_uncompress(Path("plain"), Path("out")),
        "The file is not a compressed file.");

      long lSize = 0;
      AssertError(FKTargets.RS_RESULT.RS_RESULT_FKHEADER_ERROR, FKTargets.rs_fkdeltainfo(Path("plain"), ref lSize, null, 0),
        "The file is not a delta file (no delta header).");
      // Pins the numeric value of the header error code.
      Assert.Equal(536936450, (int)FKTargets.RS_RESULT.RS_RESULT_FKHEADER_ERROR);
    }

    [Fact]
    public unsafe void AnOFPChunkComesBackIntoABufferThatHoldsIt()
    {
      byte[] abOut = new byte[abBase.Length];
      // fixed pins both arrays so their addresses stay valid during the native calls.
      fixed (byte* pBase = abBase, pOut = abOut)
      {
        // Only the first 5000 bytes go into the chunk, compressed and encrypted.
        Assert.Equal(0, FKTargets.rs_compress_buff((IntPtr)pBase, 5000, Path("chunk"), "CodecSecret"));
        int iLength = 4999;
        // A buffer one byte short of the 5000 bytes gives 122 and sets the length to 0.
        Assert.Equal(122, FKTargets.rs_uncompress_buff(Path("chunk"), (IntPtr)pOut, ref iLength, "CodecSecret"));
        Assert.Equal(0, iLength);
        iLength = abOut.Length;
        // Given the whole array's length, the call returns 0 and sets the length to the 5000 bytes
        // written.
        Assert.Equal(0, FKTargets.rs_uncompress_buff(Path("chunk"), (IntPtr)pOut, ref iLength, "CodecSecret"));
        Assert.Equal(5000, iLength);
        Assert.Equal(new ArraySegment<byte>(abBase, 0, 5000), new ArraySegment<byte>(abOut, 0, 5000));
      }
    }

    [Fact]
    public void AStoredPasswordDecryptsToItsText()
    {
      // The password is UTF-16 with one non-ASCII letter, and the encrypted buffer has the same
      // length as the plain one.
      byte[] abPlain = Encoding.Unicode.GetBytes("p4ss w\u00f6rd"), abEncrypted = new byte[abPlain.Length];
      Assert.Equal("", FKTargets.EncryptBuffer(abPlain, abPlain.Length, abEncrypted));
      Assert.NotEqual(abPlain, abEncrypted);
      FKTarget xTarget = new FKTarget();
      xTarget.EncPassword = new SqlBinary(abEncrypted);
      // DecryptPassword turns EncPassword back into the same text, the ö included.
      Assert.Equal("p4ss w\u00f6rd", xTarget.DecryptPassword());
    }
  }
}
