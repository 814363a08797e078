/*
 * Reads the machine, license, enterprise administrator and activation keys from the local machine
 * registry, decodes each into a number and decides which edition is licensed. A key has 14
 * characters from EncodeChars: a type character, twelve digits of a number and a check character.
 * It is shown in 3-4-3-4 groups joined by dashes. FKLicenseValue turns a key into its number after
 * FKLicenseValid has checked its length and check character, and FKGenerateLicenseKey builds a key
 * the other way round. An activation key is accepted when the XOR of the key values cancels to
 * zero. Failures leave their text in the static gsErrorMessage.
 */
using System;
using Microsoft.Win32;
using System.Security;

namespace EvviRix
{
public class FKLicenses
{
    /// <summary>
    /// This field is shared by all instances and static methods, so it holds whichever failure was
    /// recorded last.
    /// </summary>
    static protected string	gsErrorMessage;

    /// <summary>
    /// This is the alphabet for key digits: a character's index is its digit value and the string
    /// length is the base. The same string is used for encoding, decoding and the check character.
    /// </summary>
    static protected string EncodeChars = "2a3b4c5d6e7f8g9hijkmnpqrstuvwxy";
    public static readonly string FKLICENSE_REG_MAC = FKSync.REGISTRY_LICENSES_KEY;
    public static readonly string FKLICENSE_REG_KEYS = FKSync.REGISTRY_LICENSES_KEYS_KEY;

    public const char MACKEY_CHAR = '2';
    public const char LITE_MACKEY_CHAR = '3';
    public const char ACKEY_CHAR = 'F';
    public const char FKENT_CHAR = 'E';					// enterprise
    public const char FKLITE_CHAR = 'L';				// Lite
    public const char FKPRO_CHAR = 'P';					// Pro
    public const char FKEA_CHAR = 'A';					// FKE administrator
    public const char FK_LICENSE_FILL = 'z';

    public static long FKINVALID_VALUE = (long)-1;
    public static char FK_LICENSE_SEP = (char)'-';
    public static string FK_LICENSE_SSEP = "-";
    public const string FK_FKLITE_LICENSE_KEY = "LIC-ENSE-FOR-LITE";
    /// <summary>
    /// Example: "LIC-ENSE-FOR-LITE" has 17 characters formatted and 14 once the dashes are removed.
    /// </summary>
    public const int FK_UNFORMATTED_KEYSIZE = 14;	// not including separators
    public const int FK_FORMATTED_KEYSIZE = 17;	// including separators

    public static int FKDEMO_PERIOD_DAYS = 0;

    /// <summary>
    /// The machine key - used in one way or another for all license keys
    /// </summary>
    public class MacKeyClass
    {
        public bool		gbValid;
        public string	gsMacKey = "";
        public long		glValue = FKINVALID_VALUE;
        public System.DateTime gDateTime = System.DateTime.MinValue;
        public bool		gbDemo;

        public bool		gbIsLiteMacKey { get { return this.gsMacKey.Length > 1 && this.gsMacKey[0] == LITE_MACKEY_CHAR; } }
    }
    public MacKeyClass	keyMacKey;

    /// <summary>
    /// The activation key - generated from the machine key and a license key
    /// </summary>
    public class AcKeyClass
    {
        public bool		gbValid;
        public string	gsAcKey = "";
        public long		glValue = FKINVALID_VALUE;
    }
    public AcKeyClass	keyAcKey;

    /// <summary>
    /// The license key
    /// </summary>
    public class LicKeyClass
    {
        public bool		gbValid;
        public string	gsLicKey = "";
        public long		glValue = FKINVALID_VALUE;
        public System.DateTime gDateTime = System.DateTime.MinValue;
        public bool		gbLicenseExpires;
        public bool		gbLicenseExpired;
        /// <summary>
        /// These are bits 36 to 51 of the value, where FKGenerateLicenseKey stores the quantity.
        /// </summary>
        public uint		giLicUsers	{ get { return (uint)((this.glValue >> 36) & 0xFFFF); } }	// 0 for unlimited, otherwise a number from 1 - 65535

        public bool		gbFKPro 			{ get { return FKLicenses.FKLicenseIsFKPro(this.gsLicKey); } }
        public bool		gbFKEnterprise 		{ get { return FKLicenses.FKLicenseIsFKEUser(this.gsLicKey); } }
        public bool		gbFKLite			{ get { return this.gbValid && FKLicenses.FKLicenseIsFKLite(this.gsLicKey); } }
        public bool		gbFKAdministrator	{ get { return FKLicenses.FKLicenseIsFKEAdministrator(this.gsLicKey); } }

        public LicKeyClass()
        {
        }
        public LicKeyClass(string sLicKey)
        {
            gsLicKey = sLicKey;
            // An empty key stays invalid with FKINVALID_VALUE. A non-empty key is formatted first,
            // so the type checks see the upper-case dashed form.
            if (sLicKey.Length > 0)
            {
                FKLicenses.FKLicenseFormat(ref this.gsLicKey);
                this.glValue = FKLicenses.FKLicenseValue(this.gsLicKey);
                this.gbValid = this.glValue != FKINVALID_VALUE
                            && (FKLicenses.FKLicenseIsFKEUser(this.gsLicKey)
                                 || FKLicenses.FKLicenseIsFKPro(this.gsLicKey)
                                 || FKLicenses.FKLicenseIsFKLite(this.gsLicKey) );
                // The low 12 bits hold the expiry as a day count from the base date in the code. A
                // count of N sets the expiry to the last second of day N after that date, so 1
                // gives 23:59:59 on the following day. A count of zero means the license never
                // expires.
                long lDays = this.glValue & 0xFFF;
                if (lDays > 0)
                {
                    this.gbLicenseExpires = true;
                    this.gDateTime = new DateTime(2005, 1, 1).AddDays(lDays + 1).AddSeconds(-1);
                    this.gbLicenseExpired = this.gDateTime < DateTime.Now;
                }
                else
                    this.gbLicenseExpired = false;
            }
        }
    }
    public LicKeyClass	keyLicKey;

    /// <summary>
    /// The enterprise key - needed by the enterprise administrator
    /// </summary>
    public MacKeyClass	keyFKEAKey;

    /// <summary>
    /// Used to return an error message when a function fails
    /// </summary>
    public string	ErrorMessage()
    {
        return gsErrorMessage;
    }

    /// <summary>
    /// The constructor reads the license keys from the registry during construction
    /// and decodes their values into object members
    /// </summary>
    public FKLicenses()
    {
        InitKeysFromRegistry();
    }

    /// <summary>
    /// Reads and validates the license keys from the registry.
    /// It should be called again after any of the keys in the registry is changed
    /// </summary>
    public bool InitKeysFromRegistry()
    {
        // All four key objects are replaced before reading, so any key that is not read stays
        // empty and invalid with FKINVALID_VALUE.
        keyAcKey			= new AcKeyClass();
        keyLicKey			= new LicKeyClass();
        keyMacKey			= new MacKeyClass();
        keyFKEAKey			= new MacKeyClass();

        RegistryKey xKey;
        try
        {
            xKey = Registry.LocalMachine.OpenSubKey(FKLICENSE_REG_MAC);
            // A missing machine-key entry ends the load with an error, and the other keys are not
            // read.
            if (xKey == null)
            {
                gsErrorMessage = Strings.FKLicense_610;
                return false;
            }
        }
        catch (Exception e)
        {
            gsErrorMessage = "An error occurred reading the machine key: " + e.Message;
            return false;
        }

        try
        {
            keyMacKey.gsMacKey = (string)xKey.GetValue("MacKey", "");
            FKLicenseFormat(ref keyMacKey.gsMacKey);
            keyMacKey.glValue = FKLicenseValue(keyMacKey.gsMacKey);
            // The value check comes first, so an empty or malformed key never reaches the index.
            // Any exception in this block is swallowed and leaves gbValid false.
            keyMacKey.gbValid = keyMacKey.glValue != FKINVALID_VALUE && (keyMacKey.gsMacKey[0] == MACKEY_CHAR || keyMacKey.gsMacKey[0] == LITE_MACKEY_CHAR);
        }
        catch { }
        finally
        {
            // we don't need it any more
            xKey.Close();
        }

        try
        {
            xKey = Registry.LocalMachine.OpenSubKey(FKLICENSE_REG_KEYS);
            // A missing license entry is not an error; the license, enterprise and activation keys
            // then stay empty and invalid.
            if (xKey != null)
            {
                keyLicKey.gsLicKey = (string)xKey.GetValue("FKLicKey", "");
                FKLicenseFormat(ref keyLicKey.gsLicKey);
                keyLicKey.glValue = FKLicenseValue(keyLicKey.gsLicKey);
                keyLicKey.gbValid = keyLicKey.glValue != FKINVALID_VALUE && (FKLicenseIsFKEUser(keyLicKey.gsLicKey) || FKLicenseIsFKPro(keyLicKey.gsLicKey) || FKLicenseIsFKLite(keyLicKey.gsLicKey) );

                // =====================
                keyFKEAKey.gsMacKey		= (string)xKey.GetValue("FKEAKey", "");
                FKLicenseFormat(ref keyFKEAKey.gsMacKey);
                keyFKEAKey.glValue		= FKLicenseValue(keyFKEAKey.gsMacKey);
                // The enterprise administrator key must carry the full machine-key type character,
                // not the Lite one.
                keyFKEAKey.gbValid		= keyFKEAKey.glValue != FKINVALID_VALUE && keyFKEAKey.gsMacKey[0] == MACKEY_CHAR;
                // =====================

                keyAcKey.gsAcKey		= (string)xKey.GetValue("FKAcKey", "");
                FKLicenseFormat(ref keyAcKey.gsAcKey);
                keyAcKey.glValue		= FKLicenseValue(keyAcKey.gsAcKey);
                // Because && binds tighter than ||, a Lite license alone makes this true. The
                // result is replaced later by FKActivationKeyValid.
                keyAcKey.gbValid		= keyLicKey.gbFKLite || keyAcKey.glValue != FKINVALID_VALUE && keyAcKey.gsAcKey[0] == ACKEY_CHAR;
            }
        }
        catch { }
        finally
        {
            if (xKey != null)
                xKey.Close();
        }

        // the machine key is mandatory
        if (!keyMacKey.gbValid)
        {
            gsErrorMessage = Strings.FKLicense_616;
            return false;
        }

        // The low 48 bits of the machine key value, shifted left by 5 and offset by a fixed
        // constant, are read as a Windows file time in UTC.
        long ll = ((keyMacKey.glValue & (long)0xFFFFFFFFFFFF) << 5) + (long)126100789566373888;
        keyMacKey.gDateTime = DateTime.FromFileTimeUtc(ll);

        // gbDemo is cleared on every load, so the demo fallbacks in IsFKPro and IsFKEE return
        // false right after this method.
        keyMacKey.gbDemo = false;

        if (keyLicKey.gsLicKey != "")
        {
            // A non-empty license that does not decode makes the whole load fail, even though the
            // machine key is valid.
            if (keyLicKey.glValue == FKINVALID_VALUE)
            {
                gsErrorMessage = Strings.FKLicense_617;
                return false;
            }
            {
                long lDays = keyLicKey.glValue & 0xFFF;
                if (lDays > 0)
                {
                    keyLicKey.gbLicenseExpires = true;
                    keyLicKey.gDateTime = new DateTime(2005, 1, 1).AddDays(lDays + 1).AddSeconds(-1);
                    keyLicKey.gbLicenseExpired = keyLicKey.gDateTime < DateTime.Now;
                }
                else
                    keyLicKey.gbLicenseExpired = false;
            }
        }

        // This check runs last because it needs the decoded machine, license and enterprise keys.
        keyAcKey.gbValid = FKActivationKeyValid(keyAcKey.gsAcKey, this);

        return true;
    }

    public bool IsFKPro() 	// or FKLite for that matter - no license expiration though
    {
        // Example: a valid Pro key with no expiry still needs a valid activation key. A Pro key
        // with an expiry date skips that check and only has to be unexpired.
        bool isPro = true;
        if (keyLicKey.gbValid && !keyLicKey.gbLicenseExpires)
            isPro = keyAcKey.gbValid;
        if (keyLicKey.gbValid && !keyLicKey.gbLicenseExpired && isPro)
            return keyLicKey.gbFKPro;
        return keyMacKey.gbDemo;
    }
    public bool IsFKEA()
    {
        // Administrator rights need every check: a valid, unexpired license of the administrator
        // type plus a valid activation key.
        return keyLicKey.gbValid && !keyLicKey.gbLicenseExpired && keyAcKey.gbValid && keyLicKey.gbFKAdministrator;
    }
    public bool IsFKEE()
    {
        if (keyLicKey.gbValid && !keyLicKey.gbLicenseExpired && keyAcKey.gbValid)
            return keyLicKey.gbFKEnterprise;
        return keyMacKey.gbDemo;
    }

    public bool FKActivationKeyValid(string sAcKey, FKLicenses xLicense)
    {
        // A Lite license needs no activation key, so the method returns true before the other
        // arguments are looked at.
        if (xLicense.keyLicKey.gbFKLite)
            return true;
        if (null == sAcKey || sAcKey.Length == 0 || xLicense == null)
            return false;

        long acKeyBits = FKLicenseValue(sAcKey);
        if (acKeyBits == FKINVALID_VALUE)
            return false;
        // The lower-cased first character of the activation key is repeated into bytes 0 to 6 of a
        // mask, with its two low bits also placed at bit 56, so the type character takes part in
        // the check.
        long adding = char.ToLowerInvariant(sAcKey[0]);
        adding = ((adding & 3) << 56) | (adding << 48) | (adding << 40) | (adding << 32) | 
            (adding << 24) | (adding << 16) | (adding << 8) | adding;
        // The activation key is valid only when its value XORed with the machine value, the
        // license value and the mask gives zero, that is, when its value equals the XOR of the
        // others. Enterprise user licenses also fold in the administrator key value.
        long bits = acKeyBits ^ xLicense.keyMacKey.glValue ^ xLicense.keyLicKey.glValue ^ adding;
        if (xLicense.keyLicKey.gbFKEnterprise)
            bits ^= xLicense.keyFKEAKey.glValue;
        if (bits != 0)
        {
            gsErrorMessage = Strings.FKLicense_604;
            return false;
        }
        return true;
    }

    public static char FKLicenseCheckChar(string sKey)
    {
        uint uResult = 0;
        uint uCount = 0;
        // The last character is the check character itself and is left out. Dashes are skipped and
        // letters are lower-cased, so formatted and unformatted keys give the same result.
        for (int i=0; i<sKey.Length-1; ++i)
        {
            char c = char.ToLowerInvariant(sKey[i]);

            // skip out the separator
            if (c == FK_LICENSE_SEP)
                continue;
            // This is a multiply-by-33 hash over the character codes, and the uint arithmetic
            // wraps on overflow in the default unchecked context.
            uResult = uResult * 33 + c;
            ++uCount;
        }

        // Exactly 13 key characters must come before the check character, otherwise the method
        // throws.
        if (uCount != FK_UNFORMATTED_KEYSIZE - 1)
            throw new ArgumentException("String is expected to be "+FK_UNFORMATTED_KEYSIZE+" characters in FKLicenseCheckChar: "+sKey);

        // The hash modulo the alphabet length picks the check character.
        uResult = uResult % (uint)EncodeChars.Length;
        return EncodeChars[(int)uResult];
    }

    /// <summary>
    /// Formats a license key to look nice
    /// </summary>
    public static string FKLicenseFormat(ref string sKey)
    {
        // clean out old separators and make upper case
        FKLicenseUnformat(ref sKey);
        // FKLicenseUnformat lower-cases the key and this line upper-cases it again, so the stored
        // form is upper case.
        sKey = sKey.ToUpperInvariant();

        // don't let the thing expand so it seems to be right
        if (sKey.Length != FK_UNFORMATTED_KEYSIZE)
        {
            // A key of the wrong length is returned upper-cased without dashes; it is not padded
            // or cut.
            gsErrorMessage = "The key is the wrong size: " + sKey;
            return sKey;
        }

        // Example: "LICENSEFORLITE" becomes "LIC-ENSE-FOR-LITE", the 17-character formatted form.
        sKey =	sKey.Substring(0, 3) + FK_LICENSE_SEP +
            sKey.Substring(3, 4) + FK_LICENSE_SEP +
            sKey.Substring(7, 3) + FK_LICENSE_SEP +
            sKey.Substring(10, 4);

        return sKey;
    }
    public static string FKLicenseUnformat(ref string sKey)
    {
        // Every dash is removed and the key is lower-cased, which matches the lower-case
        // EncodeChars alphabet.
        sKey = sKey.Replace(FK_LICENSE_SSEP, "").ToLowerInvariant();
        return sKey;
    }

    // ***********************************************************
    // Check to see if the user-entered key is validly formatted
    // also check the checksum - any error generates a diagnostic
    public static bool FKLicenseValid(string sKey)
    {
        // sKey is a local copy, so unformatting it here does not change the caller's string.
        FKLicenseUnformat(ref sKey);

        // should be FK_UNFORMATTED_KEYSIZE characters without separators
        if (sKey.Length != FK_UNFORMATTED_KEYSIZE)
        {
            gsErrorMessage = "The key is the wrong size: " + sKey;
            return false;
        }

        // lastChar is checksum char
        if (sKey[13] != FKLicenseCheckChar(sKey))
        {
            gsErrorMessage = "The key is not valid: " + sKey;
            return false;
        }

        return true;
    }

    public static bool FKLicenseIsFKLite(string sKey)
    {
        // This is an exact, case-sensitive match against the formatted Lite key, so the key must
        // already be formatted.
        return sKey != null && sKey == FK_FKLITE_LICENSE_KEY;
    }
    public static bool FKLicenseIsFKPro(string sKey)
    {
        // The edition checks look only at the first character, ignoring case; they do not check
        // the key's value.
        return sKey != null && sKey.Length > 0 && char.ToUpperInvariant(sKey[0]) == FKPRO_CHAR;
    }
    public static bool FKLicenseIsFKEUser(string sKey)
    {
        return sKey != null && sKey.Length > 0 && char.ToUpperInvariant(sKey[0]) == FKENT_CHAR;
    }
    public static bool FKLicenseIsFKEAdministrator(string sKey)
    {
        return sKey != null && sKey.Length > 0 && char.ToUpperInvariant(sKey[0]) == FKEA_CHAR;
    }

    public static long FKLicenseValue(string sKey)
    {
        if (sKey == null || sKey.Length == 0)
            return FKINVALID_VALUE;

        // The Lite key has no digits to decode and gets the value 0, which counts as valid.
        if (sKey == FK_FKLITE_LICENSE_KEY)
            return 0;

        // lose the dashes - sort out the wrong sizes
        FKLicenseUnformat(ref sKey);
        if (!FKLicenseValid(sKey))
            return FKINVALID_VALUE;

        // base conversion
        long lValue = 0;

        // go from back to front but skip the type and check characters
        for (int i = FK_UNFORMATTED_KEYSIZE - 2; i > 0; --i)
        {
            // Reading from index 12 down to 1 treats the highest index as the most significant
            // digit, which matches the order FKGenerateLicenseKey writes them in. Characters
            // outside the alphabet are skipped.
            long lCharValue = EncodeChars.IndexOf(sKey[i]);
            if (lCharValue >= 0)
                lValue = lValue * EncodeChars.Length + lCharValue;
        }

        return lValue;
    }

    /// <summary>
    /// Used by the FKLicen program to create new license keys
    /// </summary>
    public static LicKeyClass FKGenerateLicenseKey(char sType, int iOption, int iSequence, int iQuantity, int iExpires)
    {
        LicKeyClass k = new LicKeyClass();

        // The value is laid out as expiry days in bits 0 to 11, sequence in bits 12 to 35,
        // quantity in bits 36 to 51 and option in bits 52 to 55, plus a fixed constant. Each input
        // is masked to its width before shifting.
        iExpires &= 0xFFF;	    // 12 bits
        long lValue = ((long)iExpires) & 0xFFF;
        lValue += ((long)(iSequence & 0xFFFFFF)) << (12);
        lValue += ((long)(iQuantity & 0xFFFF)) << (12 + 24);
        lValue += ((long)(iOption & 0xF)) << (12 + 24 + 16);
        lValue += (long)72057594037927936;

        if (iExpires > 0)
        {
            k.gDateTime = new DateTime(2005, 1, 1).AddDays(iExpires + 1).AddSeconds(-1);
            k.gbLicenseExpired = k.gDateTime < DateTime.Now;
            k.gbLicenseExpires = true;
        }

        string sResult = sType.ToString();
        long lRemaining = lValue;
        // Digits are appended least significant first after the type character, as the modulo and
        // division by the alphabet length take them off the bottom.
        while (lRemaining > 0)
        {
            sResult += EncodeChars[(int)(lRemaining % EncodeChars.Length)];
            lRemaining = lRemaining / EncodeChars.Length;
        }

        // A placeholder "z" fills the check position because FKLicenseCheckChar skips the last
        // character. The digits must bring the key to 13 characters, or the check throws.
        sResult = sResult + FKLicenseCheckChar(sResult + "z");
        FKLicenseFormat(ref sResult);

        k.gsLicKey = sResult;
        k.glValue = lValue;
        // The key is marked valid here without being run through FKLicenseValue.
        k.gbValid = true;
        return k;
    }
}
}
