/*
 * Writes the agent's configuration, selected registry keys and the non-built-in data vaults to a
 * UTF-16 INI-style file, and restores them from such a file. SaveSettings writes one bracketed
 * section per group, with registry sections named by their full HKEY_LOCAL_MACHINE path.
 * RestoreSettings scans the file for section headers and re-reads each section through the Win32
 * profile API. It then rebuilds vaults or writes registry values, skipping registry sections
 * outside the saved set. If anything was restored, it invalidates the file list, refreshes
 * policies, reloads the driver and restarts the form.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvviRix;

namespace FKControlPanel
{
    internal class SaveRestoreSettings
    {
        private const int SchemaVersion = 2;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 GetPrivateProfileSection(string lpAppName,
           IntPtr lpReturnedString, UInt32 nSize, string lpFileName);

        /// <summary>
        /// Reads one section into a case-insensitive table of trimmed key/value pairs, so
        /// "Username" and "UserName" find the same entry. Returns false if the file is missing, the
        /// section is empty, or the section may have been truncated to fit the buffer.
        /// </summary>
        private static bool GetPrivateProfileSection(string appName, string fileName, out Hashtable hashStrings)
        {
            hashStrings = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

            string[] keyPairLines = new string[] { };
            // Trimmed from both ends of keys and values, so a line written as "ExcludeRemote"="1"
            // yields key ExcludeRemote and value 1.
            char[] valComps = { '"', ' ', '\t', '\r', '\n' };

            if (File.Exists(fileName) == false)
            { 
                return false;
            }

            UInt32 MAX_BUFFER = 65534;
            // The buffer is sized in UTF-16 characters, two bytes each, to match the
            // wide-character API call.
            IntPtr pReturnedString = Marshal.AllocCoTaskMem((int)MAX_BUFFER * 2); // MAX_BUFFER wide chars
            if (System.IntPtr.Zero == pReturnedString)
            {
                return false;
            }

            fileName = Path.GetFullPath(fileName);

            UInt32 bytesReturned =
            GetPrivateProfileSection(appName, pReturnedString,
                    MAX_BUFFER, fileName);
            // A count at or near the buffer size is treated as a truncated read and rejected
            // rather than parsed partially.
            if ((bytesReturned >= (MAX_BUFFER - 4))
                 || (bytesReturned == 0)
               )
            {
                return false;
            }

            StringBuilder retVal = new StringBuilder((int)bytesReturned); // Size appropriately

            short charValue;
              // We have a -2 for the "previous " bytes and another -2 for the last 00 00
            for (int offset = 0; offset < ((bytesReturned * 2) - 2); offset += 2)
            {
                charValue = Marshal.ReadInt16(pReturnedString, offset);
                retVal.Append((char)charValue);
            }
            Marshal.FreeCoTaskMem(pReturnedString); // Release memory

            // The API separates entries with null characters; RemoveEmptyEntries drops any empty
            // pieces, including ones left by trailing nulls.
            string[] keyvals = retVal.ToString().Split(new char[] { '\0' },
                StringSplitOptions.RemoveEmptyEntries);

            string[] s;
            string key;
            string val;

            foreach (string line in keyvals)
            {
                string trimmed = line.Trim();
                s = trimmed.Split(new char[] { '=' }, 2);
                // Skips lines with no '=', an empty key or a key starting with '#'. Only the first
                // '=' splits, so values may contain '='.
                if (s.Length == 2 && s[0].Length != 0 && s[0][0] != '#')
                {
                    key = s[0].Trim(valComps);
                    val = s[1].Trim(valComps);
                    // Hashtable.Add throws if two lines in one section have the same key after
                    // trimming, compared case-insensitively.
                    hashStrings.Add(key, val);
                }
            }
            return true;
        }

        /// <summary>
        /// Limits restore to the registry paths SaveSettings writes. A section qualifies if it
        /// equals one of those full paths or lies beneath it.
        /// </summary>
        private static bool IsSavedRegistryKey(String sSubKey)
        {
            String[] aSavedKeys = new String[] {
                FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom",
                FKSync.REGISTRY_POLICY_KEY + @"\Custom",
                FKSync.REGISTRY_FILETYPES_KEY + @"\Custom",
                FKSync.REGISTRY_OFP_KEY,
                FKSync.REGISTRY_PARAMETERS_KEY
            };

            foreach (String sSavedKey in aSavedKeys)
            {
                String sRoot = @"HKEY_LOCAL_MACHINE\" + sSavedKey.Trim('\\');
                if (sSubKey.Equals(sRoot, StringComparison.OrdinalIgnoreCase) ||
                    sSubKey.StartsWith(sRoot + @"\", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passes the writer, the open key and its full HKEY_LOCAL_MACHINE path to the form's
        /// FKDisplayKeys. A missing key writes nothing.
        /// </summary>
        private static void SaveRegistry(String sPath, StreamWriter fFile, frmControlPanel frmMain)
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sPath);

            if (key != null)
            {
                frmMain.FKDisplayKeys(fFile, key, @"HKEY_LOCAL_MACHINE\" + sPath);
                key.Close();
            }
        }

        public static void SaveSettings(String sFilename, frmControlPanel frmMain)
        {
            // Encoding.Unicode matches the encoding RestoreSettings reads with and the
            // wide-character profile API used to parse sections.
            StreamWriter fFile = new StreamWriter(sFilename, false, Encoding.Unicode);

            fFile.WriteLine(@"[Configuration]");
            fFile.WriteLine(@"SavedOn = " + FKSQLite.DateTimeString(DateTime.Now));
            fFile.WriteLine(@"Schema = " + SchemaVersion);
            fFile.WriteLine(@"Product = " + Branding.AgentProductName);
            fFile.WriteLine(@"Version = " + Branding.FullProductVersionString);
            fFile.WriteLine(@"MachineKey = " + frmMain.gxFKLicenses.keyMacKey.gsMacKey);
            fFile.WriteLine(@"Installed = " + FKSQLite.DateTimeString(frmMain.gxFKLicenses.keyMacKey.gDateTime));
            fFile.WriteLine(@"LicenseKey = " + frmMain.gxFKLicenses.keyLicKey.gsLicKey);
            fFile.WriteLine(@"Expiration = " + FKSQLite.DateTimeString(frmMain.gxFKLicenses.keyLicKey.gDateTime));

            // Each registry key path given here must also appear in IsSavedRegistryKey, or
            // RestoreSettings will skip its section.
            SaveRegistry(FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom", fFile, frmMain);
            SaveRegistry(FKSync.REGISTRY_POLICY_KEY + @"\Custom", fFile, frmMain);
            SaveRegistry(FKSync.REGISTRY_FILETYPES_KEY + @"\Custom", fFile, frmMain);
            SaveRegistry(FKSync.REGISTRY_OFP_KEY, fFile, frmMain);

            string[] aKeyValues;

            // HKEY_LOCAL_MACHINE
            string RegCompLM = @"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY;

            // Only these named values are saved from the parameters key, not the whole key. Values
            // that are absent are omitted.
            aKeyValues = new string[] {
                @"ExcludeRemote",
                @"ExcludeRemovable",
                @"FKEA",
                @"LocalSecret",
                @"ServerCleanup",
                @"Updates"
            };

            Microsoft.Win32.RegistryKey cKeyLM =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY);
            if (cKeyLM != null)
            {
                object cKeyValue;

                fFile.WriteLine();
                fFile.WriteLine("[" + RegCompLM + "]");

                foreach (string sValue in aKeyValues)
                {
                    cKeyValue = cKeyLM.GetValue(sValue);

                    if (null != cKeyValue)
                    {
                        // The value is written through ToString in quoted "name"="value" form. On
                        // restore it is written back as a string value.
                        fFile.WriteLine(@"""" + sValue + @"""=""" + cKeyValue.ToString() + @"""");
                    }
                }
                cKeyLM.Close();
            }

            // Secondary vaults
            foreach (FKTarget fkTarget in frmMain.gaTargets)
            {
                // Built-in vaults are not written. Each other vault gets a section named after it,
                // which RestoreSettings recognises by the "Data Vault " prefix.
                if (fkTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.BUILTIN))
                {
                    // skip vault
                    continue;
                }

                fFile.WriteLine();
                fFile.WriteLine(@"[Data Vault " + fkTarget.Name + "]");
                fFile.WriteLine(@"Name = " + fkTarget.Name);
                fFile.WriteLine(@"Uri = " + fkTarget.Uri);
                fFile.WriteLine(@"VolumeSerialNumber = " + fkTarget.VolumeSerialNumber);
                fFile.WriteLine(@"UserName = " + fkTarget.UserName);
                if (!(fkTarget.EncPassword.IsNull) &&
                    fkTarget.EncPassword.Length > 0)
                {
                    // Only a masked marker is written for a stored password. On restore, its
                    // presence triggers a warning that the password must be re-entered.
                    fFile.WriteLine(@"Password = " + @"******");
                }
                fFile.WriteLine(@"Options = " + (int)(fkTarget.Options));
            }

            // Clean-up
            fFile.Close();
        }

        /// <summary>
        /// Walks the file line by line only to find section headers, then fetches each section's
        /// contents by name through GetPrivateProfileSection. Counts restored vaults and registry
        /// values to decide whether anything changed.
        /// </summary>
        public static void RestoreSettings(String sFilename, frmControlPanel frmMain)
        {
            String sLine = "";
            int iCount = 0;
            int iVaultsReplaced = 0;

            foreach (String cLine in File.ReadAllLines(sFilename, System.Text.Encoding.Unicode))
            {
                sLine = cLine.Trim();

                if (sLine.Length == 0)
                {
                    continue;
                }

                if (sLine[0] != '[')
                {
                    continue;
                }

                String sSubKey = sLine;

                // A header such as [Data Vault Backup] becomes the section name Data Vault Backup.
                sSubKey = sSubKey.Trim('[',']');

                Hashtable aValues;

                if (!GetPrivateProfileSection(sSubKey, sFilename, out aValues))
                {
                    continue;
                }

                if (sSubKey == "Configuration")
                {
                    // Only the presence of Schema is checked, not its number. A file without it
                    // draws a warning but restore continues.
                    if (!aValues.ContainsKey(@"Schema"))
                    {
                        MessageBox.Show(frmMain, Strings.SaveRestoreOldSchema,
                               Strings.SaveRestoreOldSchema2,
                               MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                    }
                    continue;
                }

                // DATA VAULTS
                if (sSubKey.StartsWith("Data Vault "))
                {
                    // A vault section needs all four keys or it is skipped silently.
                    if (!aValues.ContainsKey(@"Name") || !aValues.ContainsKey(@"Uri")
                        || !aValues.ContainsKey(@"VolumeSerialNumber")
                        || !aValues.ContainsKey(@"Username"))
                    {
                        continue;
                    }
                    FKTarget fkTarget = new FKTarget();
                    fkTarget.OptionSet(FKTargets.TARGET_OPTIONS.SERVER_STORE |
                        FKTargets.TARGET_OPTIONS.CHANGED |
                        FKTargets.TARGET_OPTIONS.NEW);
                    string sName = (String)aValues[@"Name"];
                    fkTarget.Name = sName;
                    fkTarget.Uri = new Uri((String)aValues[@"Uri"]);
                    fkTarget.UserName = (String)aValues[@"Username"];
                    fkTarget.VolumeSerialNumber = (String)aValues[@"VolumeSerialNumber"];

                    if (aValues.ContainsKey(@"Options"))
                    {
                        try
                        {
                            // Get the saved Options
                            int iOptions = Int32.Parse((String)aValues[@"Options"]);
                            // Only apply entered or hidden
                            FKTargets.TARGET_OPTIONS eOptions = (FKTargets.TARGET_OPTIONS)(iOptions & 32784);
                            fkTarget.Options |= eOptions;
                        }
                        catch
                        {
                        }
                    }

                    // Check if vault exists already
                    bool IsNewVault = true;

                    foreach (FKTarget target in frmMain.gaTargets)
                    {
                        // A vault with the same name, ignoring case, keeps the existing TargetID
                        // and is saved as an update rather than as a new vault.
                        if (target.Name.Equals(sName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            IsNewVault = false;
                            fkTarget.TargetID = target.TargetID;
                            break;
                        }
                    }

                    // Passwords are never saved, so the user is told to set this vault's password
                    // again.
                    if (aValues.ContainsKey(@"Password") && fkTarget.UserName.Length > 0)
                    {
                        MessageBox.Show(frmMain, String.Format(
                            Strings.RestoreDVPassword, sName),
                            Strings.RestoreDVPassword2,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // Only vaults that FKTargets.SaveTarget accepts count toward the summary. On
                    // failure, its gsErrorMessage is shown.
                    if (FKTargets.SaveTarget(fkTarget, IsNewVault))
                    {
                        iVaultsReplaced++;
                    }
                    else
                    {
                        MessageBox.Show(frmMain, String.Format(Strings.RestoreBLFailed,
                            sName, FKTargets.gsErrorMessage),
                            Strings.RestoreBLFailed2,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    continue;
                }

                // REGISTRY SETTINGS
                if (sSubKey.ToUpper().StartsWith(@"HKEY"))
                {
                    // Only the registry keys written by SaveSettings are restored
                    if (!IsSavedRegistryKey(sSubKey))
                    {
                        continue;
                    }

                    // If the machine is managed and we are restoring a policy, we will continue here

                    if (FKEnterprise.gbEnterpriseEnabled &&
                        aValues.ContainsKey("Source") &&
                        ((String)aValues["Source"]).ToLower() == "policy")
                    {
                        continue;
                    }

                    foreach (string sKey in aValues.Keys)
                    {
                        // Every pair in the section is written as a string value under the
                        // section's full registry path, and each one adds to iCount.
                        Microsoft.Win32.Registry.SetValue(sSubKey, sKey, (String)aValues[sKey]);
                        iCount++;
                    }
                }
            } // foreach line

            // If nothing was restored, the user is warned and none of the reload steps below run.
            if (0 == iVaultsReplaced && 0 == iCount)
            {
                MessageBox.Show(frmMain, Strings.Restore_NoSettings, Strings.Restore_NoSettings2,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);

                return;
            }

            // The form is disabled while the file list is invalidated, policies are refreshed and
            // the driver is reloaded.
            frmMain.Cursor = Cursors.WaitCursor;
            frmMain.Enabled = false;

            FKSync.InvalidateFileList(string.Format(Strings.Invalidate_Restore, sFilename),
                                      NEEDS_INITIAL_COPY.CLEAN_TARGETS
                                      | NEEDS_INITIAL_COPY.SINGLE_CHANGES);
            if (FKEnterprise.InitFKEA(true))
            {
                // sLine is only reused as the out argument here; its value is not read afterwards.
                FKEnterprise.UpdatePoliciesFromFKEA(out sLine);
            }

            frmMain.DriverReload();

            MessageBox.Show(frmMain, String.Format(Strings.SaveRestoreSuccess,
                iVaultsReplaced.ToString(System.Globalization.CultureInfo.CurrentCulture),
                iCount.ToString(@"N0", System.Globalization.CultureInfo.CurrentCulture),
                Branding.ShortProductName),
                Strings.SaveRestoreSuccess2,
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            frmMain.Restart();
        }
    }
}
