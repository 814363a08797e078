using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.BZip2;
using Microsoft.Win32;

namespace EvviRix
{
  /// <summary>
  /// The Compression/Rsync Library: bzip2 compression, encryption with a target's secret and the
  /// binary delta of the version files (the rs_* calls), and the cipher of the stored passwords.
  /// A compressed file starts with "BZh"; an encrypted one with "FKE\x01"; a delta with the line
  /// "base: " and its base file's name. Each rs_* call returns 0, an RS_RESULT code or a Windows
  /// error code (2 and 3 for a missing file or folder).
  /// </summary>
  public static partial class FKTargets
  {
    public enum RS_RESULT
    {
      RS_RESULT_EOF = 0x20010001,
      RS_RESULT_FKHEADER_ERROR = 0x20010002,
      RS_RESULT_CORRUPT = 0x20010003,
      RS_RESULT_BAD_FILE_FORMAT = 0x20010004,
      RS_RESULT_BAD_SECRET = 0x20010005,
      RS_RESULT_NO_SECRET = 0x20010006,
      RS_RESULT_BAD_BASE = 0x20010007,
    }

    /// <summary>
    /// Text for an rs_* result code, or for a Windows error code.
    /// </summary>
    public static char[] rs_strerror(int iError)
    {
      switch ((RS_RESULT)iError)
      {
        case RS_RESULT.RS_RESULT_EOF: return "The file ends before its data is complete.".ToCharArray();
        case RS_RESULT.RS_RESULT_FKHEADER_ERROR: return "The file is not a delta file (no delta header).".ToCharArray();
        case RS_RESULT.RS_RESULT_CORRUPT: return "The file is corrupt: its data does not check out.".ToCharArray();
        case RS_RESULT.RS_RESULT_BAD_FILE_FORMAT: return "The file is not a compressed file.".ToCharArray();
        case RS_RESULT.RS_RESULT_BAD_SECRET: return "The encryption secret is not the one the file was encrypted with.".ToCharArray();
        case RS_RESULT.RS_RESULT_NO_SECRET: return "The file is encrypted and no encryption secret is stored.".ToCharArray();
        case RS_RESULT.RS_RESULT_BAD_BASE: return "The base file is not the one the delta was made from.".ToCharArray();
      }
      return new Win32Exception(iError).Message.ToCharArray();
    }

    //
    // Compression and encryption of files and buffers. A null secret name compresses only.
    //
    public static int rs_compress(string sSource, string sDest)
    {
      return Pack(sSource, sDest, null, true);
    }

    public static int rs_uncompress(string sSource, string sDest)
    {
      return Unpack(sSource, sDest, null, true);
    }

    public static int rs_compress_encrypt_file(string sSource, string sDest, string sSecretName)
    {
      return Pack(sSource, sDest, sSecretName, true);
    }

    public static int rs_decrypt_uncompress_file(string sSource, string sDest, string sSecretName)
    {
      return Unpack(sSource, sDest, sSecretName, true);
    }

    public static int rs_encryptfile(string sSource, string sDest, string sSecretName)
    {
      return Pack(sSource, sDest, sSecretName, false);
    }

    public static int rs_decryptfile(string sSource, string sDest, string sSecretName)
    {
      return Unpack(sSource, sDest, sSecretName, false);
    }

    public static int rs_compress_buff(IntPtr pBuffer, int iLength, string sDest, string sSecretName)
    {
      return Run(delegate
      {
        byte[] abData = new byte[iLength];
        Marshal.Copy(pBuffer, abData, 0, iLength);
        WriteFile(sDest, sSecretName, true, delegate(Stream xOut) { xOut.Write(abData, 0, iLength); });
      });
    }

    /// <summary>
    /// iLength comes in as the buffer's capacity and goes out as the length written (0 on error).
    /// </summary>
    public static int rs_uncompress_buff(string sSource, IntPtr pBuffer, ref int iLength, string sSecretName)
    {
      int iCapacity = iLength, iRead = 0;
      int iRet = Run(delegate
      {
        using (Stream xIn = OpenFile(sSource, sSecretName, true))
        {
          byte[] abData = new byte[iCapacity + 1];
          iRead = Fill(xIn, abData);
          if (iRead > iCapacity)
            throw new IOException("The buffer is too small.", unchecked((int)0x8007007A)); // ERROR_INSUFFICIENT_BUFFER
          Marshal.Copy(abData, 0, pBuffer, iRead);
        }
      });
      iLength = iRet == 0 ? iRead : 0;
      return iRet;
    }

    static int Pack(string sSource, string sDest, string sSecretName, bool bCompress)
    {
      return Run(delegate
      {
        using (FileStream xIn = File.OpenRead(sSource))
          WriteFile(sDest, sSecretName, bCompress, xIn.CopyTo);
      });
    }

    static int Unpack(string sSource, string sDest, string sSecretName, bool bUncompress)
    {
      return Run(delegate
      {
        using (Stream xIn = OpenFile(sSource, sSecretName, bUncompress))
        using (FileStream xOut = File.Create(sDest))
          xIn.CopyTo(xOut);
      });
    }

    /// <summary>
    /// Runs one rs_* job and turns its exception into the call's result code.
    /// </summary>
    static int Run(Action xJob)
    {
      try
      {
        xJob();
        return 0;
      }
      catch (EndOfStreamException)
      {
        return (int)RS_RESULT.RS_RESULT_EOF;
      }
      catch (SharpZipBaseException)
      {
        return (int)RS_RESULT.RS_RESULT_CORRUPT;
      }
      catch (CryptographicException)
      {
        return (int)RS_RESULT.RS_RESULT_CORRUPT;
      }
      catch (Exception x)
      {
        // A Windows error travels as HRESULT 0x8007xxxx; an RS_RESULT as itself (see RsError).
        return ((uint)x.HResult >> 16) == 0x8007 ? x.HResult & 0xFFFF : x.HResult;
      }
    }

    static Exception RsError(RS_RESULT xResult)
    {
      return new IOException(xResult.ToString(), (int)xResult);
    }

    /// <summary>
    /// Reads until abBuffer is full or the stream ends; returns the count read.
    /// </summary>
    static int Fill(Stream xIn, byte[] abBuffer)
    {
      int iDone = 0, iRead;
      while (iDone < abBuffer.Length && (iRead = xIn.Read(abBuffer, iDone, abBuffer.Length - iDone)) > 0)
        iDone += iRead;
      return iDone;
    }

    static bool Same(byte[] abA, int iA, byte[] abB, int iB, int iCount)
    {
      for (int i = 0; i < iCount; i++)
        if (abA[iA + i] != abB[iB + i])
          return false;
      return true;
    }

    //
    // Encrypted file: "FKE\x01", salt (16), key check (8), HMAC-SHA256 (32) of what follows, then
    // the IV (16) and the AES-256-CBC data. The keys come from the secret and the salt (PBKDF2).
    //
    static readonly byte[] gabEncrypted = { (byte)'F', (byte)'K', (byte)'E', 1 };
    const int ENCRYPTED_HEADER = 60;
    const int KEY_ITERATIONS = 4096;

    /// <summary>
    /// The secret stored under sSecretName in the Parameters key, or null when no name is given or
    /// no secret is stored (blank, or the old utilities' value, as FKTarget.EncSecretHash reads it).
    /// </summary>
    static string Secret(string sSecretName)
    {
      if (sSecretName == null || sSecretName.Length == 0)
        return null;
      string sSecret = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, sSecretName, null) as string;
      if (sSecret == null || sSecret.Trim().Length == 0 || sSecret == "pmRv50sOeftaO5Ha0Lqleg==")
        return null;
      return sSecret;
    }

    /// <summary>
    /// Writes sDest through xWrite: bzip2 when bCompress, then encrypted when a secret is stored
    /// under sSecretName.
    /// </summary>
    static void WriteFile(string sDest, string sSecretName, bool bCompress, Action<Stream> xWrite)
    {
      string sSecret = Secret(sSecretName);
      using (FileStream xFile = File.Create(sDest))
      {
        Stream xOut = xFile;
        CryptoStream xMacStream = null;
        HMACSHA256 xMac = null;
        if (sSecret != null)
        {
          byte[] abSalt = new byte[16];
          RandomNumberGenerator.Create().GetBytes(abSalt);
          Rfc2898DeriveBytes xKeys = new Rfc2898DeriveBytes(sSecret, abSalt, KEY_ITERATIONS);
          Aes xAes = Aes.Create();
          xAes.Key = xKeys.GetBytes(32);
          xMac = new HMACSHA256(xKeys.GetBytes(32));
          xFile.Write(gabEncrypted, 0, 4);
          xFile.Write(abSalt, 0, 16);
          xFile.Write(xKeys.GetBytes(8), 0, 8);
          xFile.Write(new byte[32], 0, 32);
          xMacStream = new CryptoStream(xFile, xMac, CryptoStreamMode.Write);
          xMacStream.Write(xAes.IV, 0, 16);
          xOut = new CryptoStream(xMacStream, xAes.CreateEncryptor(), CryptoStreamMode.Write);
        }
        if (bCompress)
        {
          BZip2OutputStream xBzip = new BZip2OutputStream(xOut);
          xBzip.IsStreamOwner = false;
          xWrite(xBzip);
          xBzip.Close();
        }
        else
          xWrite(xOut);
        if (xMacStream != null)
        {
          // Flushing the cipher's final block flushes the MAC's too
          ((CryptoStream)xOut).FlushFinalBlock();
          if (!xMacStream.HasFlushedFinalBlock)
            xMacStream.FlushFinalBlock();
          xFile.Position = ENCRYPTED_HEADER - 32;
          xFile.Write(xMac.Hash, 0, 32);
        }
      }
    }

    /// <summary>
    /// Opens sSource for its content: decrypted when it is encrypted (once its secret and its MAC
    /// check out), then uncompressed when bUncompress.
    /// </summary>
    static Stream OpenFile(string sSource, string sSecretName, bool bUncompress)
    {
      FileStream xFile = File.OpenRead(sSource);
      try
      {
        Stream xIn = xFile;
        byte[] abHeader = new byte[ENCRYPTED_HEADER];
        int iHeader = Fill(xFile, abHeader);
        if (iHeader >= 4 && Same(abHeader, 0, gabEncrypted, 0, 4))
        {
          if (iHeader < ENCRYPTED_HEADER)
            throw RsError(RS_RESULT.RS_RESULT_EOF);
          string sSecret = Secret(sSecretName);
          if (sSecret == null)
            throw RsError(RS_RESULT.RS_RESULT_NO_SECRET);
          byte[] abSalt = new byte[16];
          Buffer.BlockCopy(abHeader, 4, abSalt, 0, 16);
          Rfc2898DeriveBytes xKeys = new Rfc2898DeriveBytes(sSecret, abSalt, KEY_ITERATIONS);
          byte[] abKey = xKeys.GetBytes(32);
          HMACSHA256 xMac = new HMACSHA256(xKeys.GetBytes(32));
          if (!Same(xKeys.GetBytes(8), 0, abHeader, 20, 8))
            throw RsError(RS_RESULT.RS_RESULT_BAD_SECRET);
          if (!Same(xMac.ComputeHash(xFile), 0, abHeader, 28, 32))
            throw RsError(RS_RESULT.RS_RESULT_CORRUPT);
          xFile.Position = ENCRYPTED_HEADER;
          byte[] abIV = new byte[16];
          Fill(xFile, abIV);
          xIn = new CryptoStream(xFile, Aes.Create().CreateDecryptor(abKey, abIV), CryptoStreamMode.Read);
        }
        else
        {
          if (bUncompress && (iHeader < 3 || abHeader[0] != 'B' || abHeader[1] != 'Z' || abHeader[2] != 'h'))
            throw RsError(RS_RESULT.RS_RESULT_BAD_FILE_FORMAT);
          xFile.Position = 0;
        }
        return bUncompress ? new BZip2InputStream(xIn) : xIn;
      }
      catch
      {
        xFile.Dispose();
        throw;
      }
    }

    //
    // Delta file: the line "base: <base file name>\n", the expanded size (8), the MD5 of the base
    // and of the expanded file (16 each), then 'C' offset (8) length (4) copies from the base,
    // 'L' length (4) bytes inserts bytes, and 'E' ends it. The base lies beside the delta.
    //
    const int DELTA_BLOCK = 32;

    /// <summary>
    /// Writes the delta of sNew against sBase beside sNew, named as sNew with "_d" before its
    /// extension, and gives that name back in sDeltaName.
    /// </summary>
    public static int rs_fkdelta(string sBase, string sNew, StringBuilder sDeltaName, int iCapacity)
    {
      return Run(delegate
      {
        byte[] abBase = File.ReadAllBytes(sBase);
        byte[] abNew = File.ReadAllBytes(sNew);
        string sDelta = Path.Combine(Path.GetDirectoryName(sNew), Path.GetFileNameWithoutExtension(sNew) + "_d" + Path.GetExtension(sNew));
        using (BinaryWriter xOut = new BinaryWriter(File.Create(sDelta)))
        {
          xOut.Write(Encoding.UTF8.GetBytes("base: " + Path.GetFileName(sBase) + "\n"));
          xOut.Write((long)abNew.Length);
          xOut.Write(MD5.Create().ComputeHash(abBase));
          xOut.Write(MD5.Create().ComputeHash(abNew));
          WriteDelta(xOut, abBase, abNew);
          xOut.Write((byte)'E');
        }
        sDeltaName.Length = 0;
        sDeltaName.Append(sDelta);
      });
    }

    /// <summary>
    /// Gives the expanded size and the full name of the base of a delta; RS_RESULT_FKHEADER_ERROR
    /// for a file that is not a delta.
    /// </summary>
    public static int rs_fkdeltainfo(string sDelta, ref long lExpandedSize, StringBuilder sBaseName, int iCapacity)
    {
      long lSize = 0;
      string sBase = null;
      int iRet = Run(delegate
      {
        using (BinaryReader xIn = new BinaryReader(File.OpenRead(sDelta)))
          sBase = ReadDeltaHeader(xIn, sDelta, out lSize);
      });
      if (iRet == 0)
      {
        lExpandedSize = lSize;
        if (sBaseName != null)
        {
          sBaseName.Length = 0;
          sBaseName.Append(sBase);
        }
      }
      return iRet;
    }

    /// <summary>
    /// Expands a delta into sDest against the base its header names; sBaseName, when given,
    /// receives that base's full name.
    /// </summary>
    public static int rs_fkexpand(string sDelta, string sDest, StringBuilder sBaseName, int iCapacity)
    {
      return Run(delegate
      {
        string sBase = Expand(sDelta, sDest, null);
        if (sBaseName != null)
        {
          sBaseName.Length = 0;
          sBaseName.Append(sBase);
        }
      });
    }

    /// <summary>
    /// Expands a delta into sDest against the given base file.
    /// </summary>
    public static int rs_expand_internal(string sDelta, string sDest, string sBase)
    {
      return Run(delegate { Expand(sDelta, sDest, sBase); });
    }

    /// <summary>
    /// Copies of new from the base's blocks, found by an rsync rolling checksum and grown both
    /// ways byte by byte; what matches nothing is inserted as it is.
    /// </summary>
    static void WriteDelta(BinaryWriter xOut, byte[] abBase, byte[] abNew)
    {
      Dictionary<uint, int> xBlocks = new Dictionary<uint, int>();
      for (int i = 0; i + DELTA_BLOCK <= abBase.Length; i += DELTA_BLOCK)
      {
        uint iSum = BlockChecksum(abBase, i);
        if (!xBlocks.ContainsKey(iSum))
          xBlocks[iSum] = i;
      }
      int iLiteral = 0, iPos = 0, iBase;
      uint a = 0, b = 0;
      bool bSum = false;
      while (iPos + DELTA_BLOCK <= abNew.Length)
      {
        if (!bSum)
        {
          uint iSum = BlockChecksum(abNew, iPos);
          a = iSum & 0xFFFF;
          b = iSum >> 16;
          bSum = true;
        }
        if (xBlocks.TryGetValue((b << 16) | (a & 0xFFFF), out iBase) && Same(abBase, iBase, abNew, iPos, DELTA_BLOCK))
        {
          int iStart = iPos, iEnd = iPos + DELTA_BLOCK;
          while (iBase > 0 && iStart > iLiteral && abBase[iBase - 1] == abNew[iStart - 1])
          {
            iBase--;
            iStart--;
          }
          while (iEnd < abNew.Length && iBase + iEnd - iStart < abBase.Length && abNew[iEnd] == abBase[iBase + iEnd - iStart])
            iEnd++;
          WriteLiteral(xOut, abNew, iLiteral, iStart);
          xOut.Write((byte)'C');
          xOut.Write((long)iBase);
          xOut.Write(iEnd - iStart);
          iPos = iLiteral = iEnd;
          bSum = false;
          continue;
        }
        // Roll the checksum one byte on
        if (iPos + DELTA_BLOCK < abNew.Length)
        {
          a = a - abNew[iPos] + abNew[iPos + DELTA_BLOCK];
          b = b - (uint)DELTA_BLOCK * abNew[iPos] + a;
        }
        iPos++;
      }
      WriteLiteral(xOut, abNew, iLiteral, abNew.Length);
    }

    /// <summary>
    /// The rsync weak checksum of one block: the byte sum low, the weighted sum high.
    /// </summary>
    static uint BlockChecksum(byte[] abData, int iStart)
    {
      uint a = 0, b = 0;
      for (int i = 0; i < DELTA_BLOCK; i++)
      {
        a += abData[iStart + i];
        b += (uint)(DELTA_BLOCK - i) * abData[iStart + i];
      }
      return (b << 16) | (a & 0xFFFF);
    }

    static void WriteLiteral(BinaryWriter xOut, byte[] abNew, int iFrom, int iTo)
    {
      if (iTo > iFrom)
      {
        xOut.Write((byte)'L');
        xOut.Write(iTo - iFrom);
        xOut.Write(abNew, iFrom, iTo - iFrom);
      }
    }

    /// <summary>
    /// Reads the header of a delta: returns the full name of its base, beside the delta.
    /// </summary>
    static string ReadDeltaHeader(BinaryReader xIn, string sDelta, out long lSize)
    {
      List<byte> abLine = new List<byte>();
      int iByte;
      while ((iByte = xIn.BaseStream.ReadByte()) >= 0 && iByte != '\n' && abLine.Count < 4096)
        abLine.Add((byte)iByte);
      string sLine = Encoding.UTF8.GetString(abLine.ToArray());
      if (iByte != '\n' || !sLine.StartsWith("base: ", StringComparison.Ordinal))
        throw RsError(RS_RESULT.RS_RESULT_FKHEADER_ERROR);
      lSize = xIn.ReadInt64();
      return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sDelta)), sLine.Substring(6));
    }

    /// <summary>
    /// Expands sDelta into sDest against sBase (null: the base its header names); checks the base
    /// and the result against their MD5. Returns the base's name.
    /// </summary>
    static string Expand(string sDelta, string sDest, string sBase)
    {
      using (BinaryReader xIn = new BinaryReader(File.OpenRead(sDelta)))
      {
        long lSize;
        string sHeaderBase = ReadDeltaHeader(xIn, sDelta, out lSize);
        if (sBase == null)
          sBase = sHeaderBase;
        byte[] abBaseSum = xIn.ReadBytes(16), abSum = xIn.ReadBytes(16);
        if (abSum.Length < 16)
          throw RsError(RS_RESULT.RS_RESULT_EOF);
        byte[] abBase = File.ReadAllBytes(sBase);
        if (!Same(MD5.Create().ComputeHash(abBase), 0, abBaseSum, 0, 16))
          throw RsError(RS_RESULT.RS_RESULT_BAD_BASE);
        MD5 xMd5 = MD5.Create();
        using (CryptoStream xOut = new CryptoStream(File.Create(sDest), xMd5, CryptoStreamMode.Write))
        {
          for (int iOp; (iOp = xIn.ReadByte()) != 'E'; )
          {
            if (iOp != 'C' && iOp != 'L')
              throw RsError(RS_RESULT.RS_RESULT_CORRUPT);
            long lOffset = iOp == 'C' ? xIn.ReadInt64() : 0;
            int iLength = xIn.ReadInt32();
            if (iLength < 0 || lOffset < 0 || (iOp == 'C' && lOffset + iLength > abBase.Length))
              throw RsError(RS_RESULT.RS_RESULT_CORRUPT);
            if (iOp == 'C')
              xOut.Write(abBase, (int)lOffset, iLength);
            else
            {
              byte[] abData = xIn.ReadBytes(iLength);
              if (abData.Length < iLength)
                throw RsError(RS_RESULT.RS_RESULT_EOF);
              xOut.Write(abData, 0, iLength);
            }
          }
          xOut.FlushFinalBlock();
        }
        if (!Same(xMd5.Hash, 0, abSum, 0, 16))
          throw RsError(RS_RESULT.RS_RESULT_CORRUPT);
        return sBase;
      }
    }

    //
    // EFS has no Linux counterpart: the raw EFS backup and restore are plain copies here.
    //
    public static int FKBackupEFS(string sSource, string sDest, object xContext)
    {
      return Run(delegate { File.Copy(sSource, sDest, true); });
    }

    public static int FKRestoreEFS(string sSource, string sDest, object xContext)
    {
      return Run(delegate { File.Copy(sSource, sDest, true); });
    }

    //
    // Stored passwords (Targets.EncPassword, the LocalSecret value): Triple DES in 8-bit CFB mode,
    // so the encrypted bytes are as many as the plain ones.
    //
    static readonly byte[] gabPasswordKey = {
      0x3A, 0x91, 0x5C, 0x07, 0xE2, 0x48, 0xB6, 0x1D, 0x74, 0xC9, 0x0F, 0xA3,
      0x58, 0x26, 0xDE, 0x83, 0x6B, 0xF1, 0x19, 0x44, 0xAC, 0x52, 0x97, 0x3E };

    static byte[] PasswordCipher(byte[] abIn, int iLength, bool bEncrypt)
    {
      TripleDES x3Des = TripleDES.Create();
      x3Des.Mode = CipherMode.ECB;
      x3Des.Padding = PaddingMode.None;
      ICryptoTransform xBlock = x3Des.CreateEncryptor(gabPasswordKey, new byte[8]);
      byte[] abRegister = new byte[8], abStream = new byte[8], abOut = new byte[iLength];
      for (int i = 0; i < iLength; i++)
      {
        xBlock.TransformBlock(abRegister, 0, 8, abStream, 0);
        abOut[i] = (byte)(abIn[i] ^ abStream[0]);
        Buffer.BlockCopy(abRegister, 1, abRegister, 0, 7);
        abRegister[7] = bEncrypt ? abOut[i] : abIn[i];
      }
      return abOut;
    }

    /// <summary>
    /// Encrypts iLength bytes of abIn (UTF-16 text) into abOut; returns an error text, "" when done.
    /// </summary>
    public static string EncryptBuffer(byte[] abIn, int iLength, byte[] abOut)
    {
      if (abOut.Length < iLength)
        return "The output buffer is smaller than the input.";
      Buffer.BlockCopy(PasswordCipher(abIn, iLength, true), 0, abOut, 0, iLength);
      return "";
    }

    /// <summary>
    /// Decrypts sEncrypted (the encrypted bytes read as UTF-16) into sPassword; returns an error
    /// text, "" when done.
    /// </summary>
    public static string DecryptString(string sEncrypted, ref string sPassword)
    {
      // Each char gives its two bytes as they are; an encoder would replace lone surrogates.
      byte[] abIn = new byte[sEncrypted.Length * 2];
      for (int i = 0; i < sEncrypted.Length; i++)
      {
        abIn[2 * i] = (byte)sEncrypted[i];
        abIn[2 * i + 1] = (byte)(sEncrypted[i] >> 8);
      }
      sPassword = Encoding.Unicode.GetString(PasswordCipher(abIn, abIn.Length, false));
      return "";
    }
  }
}
