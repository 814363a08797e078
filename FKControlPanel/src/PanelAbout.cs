/*
 * Shows the About panel: product and license status, the primary user, the program version, the
 * last update, and a list of component versions, plus a choice of how updates are applied. The
 * constructor needs the main form. It picks an update radio button from the registry "Updates"
 * value, then calls ShowAbout while gbInitializing is set, so nothing is written back during
 * setup. ShowAbout stores the SQLite server version in gsSQLiteVersion, which DisplayVersions
 * reads later when it builds its rows through DisplayFileVersion and BuildPath. Radio-button and
 * URL-box changes write back to the same registry parameters key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using EvviRix;
using FKPanel;

namespace FKControlPanel
{
	public class PanelAbout : FKPanel.FKPanel
	{
		public Label labProductName;
		TextBox txtUpdate;
		Label labCopyright;
                public Label labVersion;
		public ListView listVersions;
		ColumnHeader columnHeader3;
		ColumnHeader columnHeader2;
		IContainer components;
		public TextBox txtPrimaryUser;
                frmControlPanel frmMain;
		public EvviRix.UserInfo xUserInfo = new UserInfo("");
		string gsSQLiteVersion = "";
		Button btnCheckForUpdates;
		Label labLicense;
		TextBox txtUpdateURL;
		Label labUpdateURL;
		GroupBox grpUpdates;
		Label labUpdates;
		RadioButton radUpdateManual;
		RadioButton radUpdateNotify;
		RadioButton radUpdateAuto;

		/// <summary>
		/// While true, radUpdateAuto_CheckedChanged returns at once, so setting the radio buttons
		/// from code does not write to the registry.
		/// </summary>
		bool gbInitializing = false;

		/// <summary>
		/// This constructor leaves frmMain null, and both ShowAbout and DisplayVersions dereference
		/// frmMain, so they need the other constructor.
		/// </summary>
		public PanelAbout() : base()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
		}

		public PanelAbout(frmControlPanel frmMainForm) : base()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
			frmMain = frmMainForm;

			// The check for updates features are for FK Lite and FK Pro
			if (frmMain.gbIsFKLite || frmMain.gbIsFKPro)
			{
				// An empty update URL hides the whole update group, just as a product that is
				// neither Lite nor Pro does.
				if (Branding.UpdateURL.Length > 0)
				{
					labUpdates.Text = string.Format(labUpdates.Text, Branding.ShortProductName);

					// GetValue yields the default "" when the value is absent and null when the
					// key is absent, and the next check treats both as "Notify".
					string sValue = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "Updates", "");
					if (sValue == null || sValue.Length == 0)
					{
						sValue = "Notify";
						radUpdateNotify.Checked = true;
					}

					gbInitializing = true;
					// Only the first letter is tested, ignoring case, so "auto" or "AUTOMATIC"
					// both select Auto. A stored value starting with any other letter leaves no
					// button checked.
					switch (Char.ToUpper(sValue[0]))
					{
						case 'A' :
							radUpdateAuto.Checked = true;
							break;

						case 'M':
							radUpdateManual.Checked = true;
							break;

						case 'N':
							radUpdateNotify.Checked = true;
							break;
					}

					txtUpdateURL.Visible = false;
					labUpdateURL.Visible = false;
				}
				else
					grpUpdates.Visible = false;
			}
			else
				grpUpdates.Visible = false;

			// Setup ends by clearing the flag, so later clicks by the user are saved.
			gbInitializing = true;
			ShowAbout();
			gbInitializing = false;

		} // PanelAbout

		public void ShowAbout()
		{
			// ------------------------------------------
			FKLicenses xFKLicense = frmMain.gxFKLicenses;
			System.DateTime DT = xFKLicense.keyMacKey.gDateTime;
			DT = DT.AddDays((double)FKLicenses.FKDEMO_PERIOD_DAYS);
			FKEnterprise.InitFKEA();
			// The tests are ordered: an invalid machine key wins, then the cleanup node, then an
			// invalid license key. Only a valid license reaches the detailed text.
			if (!xFKLicense.keyMacKey.gbValid)
				labLicense.Text = Strings.PanelAbout_401;
			else if (frmMain.gbIsServerCleanupNode)
					labLicense.Text = "Server Cleanup";
			else if (!xFKLicense.keyLicKey.gbValid)
			{
				if (xFKLicense.keyMacKey.gbDemo)
					labLicense.Text = string.Format(Strings.PanelAbout_401, DT.ToString());
				else
				{
					string s = string.Format(Strings.PanelLicenses_604);
					labLicense.Text = s;
				}
						
			}
			else
			{
				string sLicenseInfo = Branding.ShortProductName;

				// The order is Lite, then Pro, then the Enterprise agent flag, falling back to the
				// short name. labProductName is set only in this valid-license branch.
				if (frmMain.gbIsFKLite)
					sLicenseInfo = Branding.LiteProductName;
				else if (frmMain.gbIsFKPro)
					sLicenseInfo = Branding.ProfessionalProductName;
				else 
					if (frmMain.gxFKLicenses.keyLicKey.gbFKEnterprise)
						sLicenseInfo = Branding.AgentProductName;	// FKEA, FKEAP3
				
				labProductName.Text = sLicenseInfo;

				// An expiring license appends its date in long-date ("D") format, with different
				// wording for expired and still-running licenses. A non-expiring license adds a
				// second line that depends on whether keyAcKey is valid.
				if (frmMain.gxFKLicenses.keyLicKey.gbLicenseExpires)
				{
					if (frmMain.gxFKLicenses.keyLicKey.gbLicenseExpired)
						sLicenseInfo += ", " + Strings.PanelAbout_415 + frmMain.gxFKLicenses.keyLicKey.gDateTime.ToString("D");
					else
						sLicenseInfo += ", " + Strings.PanelAbout_416 + frmMain.gxFKLicenses.keyLicKey.gDateTime.ToString("D");
				}
				else
				{
					sLicenseInfo += ", " + Strings.PanelAbout_417;
					if (xFKLicense.keyAcKey.gbValid)
						sLicenseInfo += "\r\n" + Strings.PanelAbout_418;
					else
						sLicenseInfo += string.Format("\r\n" + Strings.PanelAbout_419, DT.ToString());
				}
				labLicense.Text = sLicenseInfo;
			}

			// Both cases of "(C)" become the © sign.
			labCopyright.Text = Branding.Copyright.Replace("(C)", "©").Replace("(c)", "©");
		
			// This default text stays if any step below throws, because the catch ignores every
			// failure.
			txtPrimaryUser.Text = Strings.PanelAbout_421;
			try
			{
				SQLiteConnection cnDB = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
				string cp = FKSQLite.FKPrimaryUser(cnDB);
				// This is saved for DisplayVersions, which adds a "SQLite Server" row only when it
				// is non-empty.
				gsSQLiteVersion = cnDB.ServerVersion;

				if (cp.Length > 0)
				{
					xUserInfo = new UserInfo(cp);
					txtPrimaryUser.Text = Strings.PanelAbout_422 + xUserInfo.UserSID;
					StringBuilder sbAcct = new StringBuilder(256);
					StringBuilder sbDomain = new StringBuilder(256);
					// Both buffers hold 256 characters, and their capacities are passed as the
					// in/out buffer sizes for the lookup.
					uint cbName = (uint)sbAcct.Capacity;
					uint cbReferencedDomainName = (uint)sbDomain.Capacity;
					FKTargets.SID_NAME_USE teUse;
					IntPtr ptrSid;

					if (FKTargets.ConvertStringSidToSid(xUserInfo.UserSID, out ptrSid))
					{
						// LookupAccountSID works only for units that I can connect to, otherwise a GENERIC failure occurs.
						if (FKTargets.LookupAccountSid(null, ptrSid, sbAcct, ref cbName, sbDomain, ref cbReferencedDomainName, out teUse))
						{
							xUserInfo.Username = sbAcct.ToString();
							xUserInfo.Domain = sbDomain.ToString();

							txtPrimaryUser.Text = Strings.PanelAbout_422;
							// The backslash prefix is added only when a domain came back. A user
							// with no domain shows as the bare name.
							if (xUserInfo.Domain.Length > 0)
								txtPrimaryUser.Text += xUserInfo.Domain + @"\";
							txtPrimaryUser.Text += xUserInfo.Username;
						}

						// The pointer from ConvertStringSidToSid is freed here, inside the success
						// branch, so it is freed only when conversion succeeded.
						FKTargets.LocalFree(ptrSid);
					}
				};
				cnDB.Close();
			} catch {};

			labVersion.Text = Strings.PanelAbout_430 + Branding.FullProductVersionString;

			// --- Read update from the Registry
			txtUpdate.Text = "";
			try
			{
				// If the key is absent, OpenSubKey returns null and the next line throws. That
				// failure, like any read error, is shown in a message box.
				RegistryKey regkey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY);
				string sUpdates = (string)regkey.GetValue("LastUpdate", "");
				if (sUpdates.Length > 0)
					txtUpdate.Text = FKEnterprise.gsFileKeeperName + " " + Strings.PanelAbout_431 + sUpdates;

				regkey.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message);
			}

		} // ShowAbout


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelAbout));
			this.txtUpdate = new System.Windows.Forms.TextBox();
			this.labCopyright = new System.Windows.Forms.Label();
			this.labVersion = new System.Windows.Forms.Label();
			this.listVersions = new System.Windows.Forms.ListView();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.txtPrimaryUser = new System.Windows.Forms.TextBox();
			this.labProductName = new System.Windows.Forms.Label();
			this.btnCheckForUpdates = new System.Windows.Forms.Button();
			this.labLicense = new System.Windows.Forms.Label();
			this.txtUpdateURL = new System.Windows.Forms.TextBox();
			this.labUpdateURL = new System.Windows.Forms.Label();
			this.grpUpdates = new System.Windows.Forms.GroupBox();
			this.radUpdateManual = new System.Windows.Forms.RadioButton();
			this.radUpdateNotify = new System.Windows.Forms.RadioButton();
			this.radUpdateAuto = new System.Windows.Forms.RadioButton();
			this.labUpdates = new System.Windows.Forms.Label();
			this.grpUpdates.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolTip1
			// 
			this.toolTip1.IsBalloon = true;
			// 
			// labPanelTitle
			// 
			resources.ApplyResources(this.labPanelTitle, "labPanelTitle");
			// 
			// txtUpdate
			// 
			this.txtUpdate.BackColor = System.Drawing.SystemColors.Control;
			this.txtUpdate.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.txtUpdate, "txtUpdate");
			this.txtUpdate.Name = "txtUpdate";
			this.txtUpdate.ReadOnly = true;
			// 
			// labCopyright
			// 
			resources.ApplyResources(this.labCopyright, "labCopyright");
			this.labCopyright.Name = "labCopyright";
			// 
			// labVersion
			// 
			resources.ApplyResources(this.labVersion, "labVersion");
			this.labVersion.ForeColor = System.Drawing.Color.Black;
			this.labVersion.Name = "labVersion";
			// 
			// listVersions
			// 
			this.listVersions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.listVersions.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader2});
			this.listVersions.FullRowSelect = true;
			this.listVersions.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			resources.ApplyResources(this.listVersions, "listVersions");
			this.listVersions.Name = "listVersions";
			this.listVersions.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.listVersions.Tag = "This is kept because it is used by the logging routine.";
			this.listVersions.UseCompatibleStateImageBehavior = false;
			this.listVersions.View = System.Windows.Forms.View.Details;
			this.listVersions.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.listVersions_KeyPress);
			// 
			// columnHeader3
			// 
			resources.ApplyResources(this.columnHeader3, "columnHeader3");
			// 
			// columnHeader2
			// 
			resources.ApplyResources(this.columnHeader2, "columnHeader2");
			// 
			// txtPrimaryUser
			// 
			this.txtPrimaryUser.BackColor = System.Drawing.SystemColors.Control;
			this.txtPrimaryUser.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.txtPrimaryUser, "txtPrimaryUser");
			this.txtPrimaryUser.Name = "txtPrimaryUser";
			this.txtPrimaryUser.ReadOnly = true;
			// 
			// labProductName
			// 
			resources.ApplyResources(this.labProductName, "labProductName");
			this.labProductName.ForeColor = System.Drawing.Color.Black;
			this.labProductName.Name = "labProductName";
			this.helpProvider1.SetShowHelp(this.labProductName, ((bool)(resources.GetObject("labProductName.ShowHelp"))));
			// 
			// btnCheckForUpdates
			// 
			resources.ApplyResources(this.btnCheckForUpdates, "btnCheckForUpdates");
			this.btnCheckForUpdates.Name = "btnCheckForUpdates";
			this.btnCheckForUpdates.UseVisualStyleBackColor = true;
			this.btnCheckForUpdates.Click += new System.EventHandler(this.btnCheckForUpdates_Click);
			// 
			// labLicense
			// 
			resources.ApplyResources(this.labLicense, "labLicense");
			this.labLicense.Name = "labLicense";
			// 
			// txtUpdateURL
			// 
			resources.ApplyResources(this.txtUpdateURL, "txtUpdateURL");
			this.txtUpdateURL.Name = "txtUpdateURL";
			this.txtUpdateURL.TextChanged += new System.EventHandler(this.txtUpdateURL_TextChanged);
			// 
			// labUpdateURL
			// 
			resources.ApplyResources(this.labUpdateURL, "labUpdateURL");
			this.labUpdateURL.Name = "labUpdateURL";
			// 
			// grpUpdates
			// 
			this.grpUpdates.Controls.Add(this.radUpdateManual);
			this.grpUpdates.Controls.Add(this.radUpdateNotify);
			this.grpUpdates.Controls.Add(this.radUpdateAuto);
			this.grpUpdates.Controls.Add(this.labUpdates);
			this.grpUpdates.Controls.Add(this.btnCheckForUpdates);
			this.grpUpdates.Controls.Add(this.txtUpdateURL);
			this.grpUpdates.Controls.Add(this.labUpdateURL);
			resources.ApplyResources(this.grpUpdates, "grpUpdates");
			this.grpUpdates.Name = "grpUpdates";
			this.helpProvider1.SetShowHelp(this.grpUpdates, ((bool)(resources.GetObject("grpUpdates.ShowHelp"))));
			this.grpUpdates.TabStop = false;
			// 
			// radUpdateManual
			// 
			resources.ApplyResources(this.radUpdateManual, "radUpdateManual");
			this.radUpdateManual.Name = "radUpdateManual";
			this.radUpdateManual.UseVisualStyleBackColor = true;
			this.radUpdateManual.CheckedChanged += new System.EventHandler(this.radUpdateAuto_CheckedChanged);
			// 
			// radUpdateNotify
			// 
			resources.ApplyResources(this.radUpdateNotify, "radUpdateNotify");
			this.radUpdateNotify.Name = "radUpdateNotify";
			this.radUpdateNotify.UseVisualStyleBackColor = true;
			this.radUpdateNotify.CheckedChanged += new System.EventHandler(this.radUpdateAuto_CheckedChanged);
			// 
			// radUpdateAuto
			// 
			resources.ApplyResources(this.radUpdateAuto, "radUpdateAuto");
			this.radUpdateAuto.Name = "radUpdateAuto";
			this.radUpdateAuto.UseVisualStyleBackColor = true;
			this.radUpdateAuto.CheckedChanged += new System.EventHandler(this.radUpdateAuto_CheckedChanged);
			// 
			// labUpdates
			// 
			resources.ApplyResources(this.labUpdates, "labUpdates");
			this.labUpdates.Name = "labUpdates";
			// 
			// PanelAbout
			// 
			this.Controls.Add(this.grpUpdates);
			this.Controls.Add(this.listVersions);
			this.Controls.Add(this.labLicense);
			this.Controls.Add(this.labProductName);
			this.Controls.Add(this.txtPrimaryUser);
			this.Controls.Add(this.txtUpdate);
			this.Controls.Add(this.labCopyright);
			this.Controls.Add(this.labVersion);
			this.Name = "PanelAbout";
			this.Controls.SetChildIndex(this.labPanelTitle, 0);
			this.Controls.SetChildIndex(this.labVersion, 0);
			this.Controls.SetChildIndex(this.labCopyright, 0);
			this.Controls.SetChildIndex(this.txtUpdate, 0);
			this.Controls.SetChildIndex(this.txtPrimaryUser, 0);
			this.Controls.SetChildIndex(this.labProductName, 0);
			this.Controls.SetChildIndex(this.labLicense, 0);
			this.Controls.SetChildIndex(this.listVersions, 0);
			this.Controls.SetChildIndex(this.grpUpdates, 0);
			this.grpUpdates.ResumeLayout(false);
			this.grpUpdates.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// DIR_HELP and DIR_FILEKEEPER both resolve to the startup folder, and drivers resolve to
		/// its fkdriver subfolder. Any other enum value returns "?", which then makes the version
		/// lookup fail.
		/// </summary>
		string BuildPath(DIRECTORIES enumDir, string sFilename)
		{
			string sPath = "?";
			switch (enumDir)
			{
				case (DIRECTORIES.DIR_SYSTEM) :
					sPath = Path.Combine(Environment.SystemDirectory, sFilename);
					break;

				case DIRECTORIES.DIR_DRIVERS :
					sPath = Path.Combine(Application.StartupPath, @"fkdriver\" + sFilename);
					break;

				case DIRECTORIES.DIR_HELP :	
				case DIRECTORIES.DIR_FILEKEEPER :	
					sPath = Path.Combine(Application.StartupPath, sFilename);
					break;
			}

			return sPath;

		} // BuildPath

		/// <summary>
		/// Rows are added without clearing the list. The list sorts ascending, so the display order
		/// follows the label text, not the order of these calls.
		/// </summary>
		public void DisplayVersions()
		{
			ListViewItem lvItem = new ListViewItem(new string[] { Branding.SimpleProductName + Strings.PanelSplash_654, FKLogging.FKVersion() });
			lvItem = listVersions.Items.Add(lvItem);

			// List all of the versions
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "CADll.dll", "Custom Action Library");
			// A missing or unreadable file adds no row, because DisplayFileVersion returns null on
			// any failure.
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "FKCleanup.exe", Branding.SimpleProductName + " Cleanup Utility");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "FKConfig.exe", "Configuration Wizard");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "fkcmd.exe", "Command Line Utility");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "EvviRix.dll", Branding.SimpleProductName + " Library");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "FKMonitor.exe", Branding.SimpleProductName + " Monitor");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "FKMenu.dll", "Menu Extension");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "FKService.exe", Branding.SimpleProductName + " Service");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "FKUtility.exe", Branding.SimpleProductName + " Utility Program");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "FKOFP.exe", "Open File Protection Utility");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "rsynclib.dll", "Compression/Rsync Library");
			DisplayFileVersion(DIRECTORIES.DIR_FILEKEEPER, "System.Data.SQLite.DLL", "SQLite Library");
			if (gsSQLiteVersion.Length > 0)
			{
				lvItem = new ListViewItem(new string[] {"SQLite Server", gsSQLiteVersion});
				lvItem = listVersions.Items.Add(lvItem);
			}

			// HelpFile
			ListViewItem lvHelpItem;
			string sName;
			try
			{
				// The help file is listed with its creation time rather than a file version. Any
				// error skips the row.
				sName = FKEnterprise.GetAgentHelp();
				if (File.Exists(sName))
				{
					lvHelpItem = new ListViewItem(new string[] { Branding.SimpleProductName + " Help", File.GetCreationTime(sName).ToString() });
					lvHelpItem = listVersions.Items.Add(lvHelpItem);
				}
			} catch {};

			// FK Driver

			ListViewItem lvDriver = new ListViewItem(new string[] { Branding.SimpleProductName + " Filter Driver", "(Not available)" });

			// Get the FK driver version
			try
			{
				// The driver row keeps "(Not available)" unless the "V B" command succeeds. In
				// that case the second result entry becomes the version. An exception also keeps
				// the default.
				if (frmMain.FKCommand("V B"))
				{
					lvDriver = new ListViewItem(new string[] {Branding.SimpleProductName + " Filter Driver", frmMain.gFK.gaResults[1]});
				}
			} catch {};

			lvDriver = listVersions.Items.Add(lvDriver);

		} // DisplayVersions

		/// <summary>
		/// Returns the added row, or null when the path, version lookup or FileVersion access
		/// fails.
		/// </summary>
		ListViewItem DisplayFileVersion(DIRECTORIES enumDir, string sFilename, string sLabel)
		{
			ListViewItem	lvItem;

			try
			{
				string sName = BuildPath(enumDir, sFilename);
				FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(sName);
				
				string sVersion;
				sVersion = fileInfo.FileVersion.Replace(',', '.').Replace(". ", ".");

				lvItem = new ListViewItem(new string[] { sLabel, sVersion});
				lvItem = listVersions.Items.Add(lvItem);

			} catch {return null;}

			return lvItem;

		} // DisplayFileVersion

		/// <summary>
		/// KeyPress delivers Ctrl-letters as control characters: Ctrl-A is 1, Ctrl-B is 2 and
		/// Ctrl-C is 3.
		/// </summary>
		private void listVersions_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			string sClipboard;
			switch (e.KeyChar)
			{
				case (Char)1:	// Ctrl-A -- select all (taking the shortcut)
					foreach (ListViewItem item in listVersions.Items)
						item.Selected = true;

					// After selecting everything, control jumps to the Ctrl-B case, which only
					// breaks, so Ctrl-A does not copy.
					goto case (Char)2;

				case (Char)3:	// Ctrl-C -- copy to Windows clipboard
					sClipboard = "";
					foreach (ListViewItem item in listVersions.SelectedItems)
						sClipboard += item.SubItems[0].Text + ": " + item.SubItems[1].Text + "\r\n";

					sClipboard = sClipboard.Trim().Replace(". ", ".");
					try
					{
						// Passing true asks Windows to keep the data after the program exits. If
						// that throws, a plain copy is tried, and a second failure is ignored.
						Clipboard.SetDataObject(sClipboard, true);
					}
					catch
					{
						try
						{
							Clipboard.SetDataObject(sClipboard);
						} catch {}
					}

					goto case (Char)2;

				case (Char)2:	// Ctrl-B -- do nothing
					break;
			}
		} // listVersion keypresses

		/// <summary>
		/// Call the update procedure again as if the program had just started.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnCheckForUpdates_Click(object sender, EventArgs e)
		{
			// Runs the same update procedure used at program start, passing the main form.
			frmControlPanel.InstallUpdates(frmMain);
		}

		/// <summary>
		/// All three radio buttons share this handler. It reads all three states rather than the
		/// sender, so it always stores the button that is currently checked.
		/// </summary>
		private void radUpdateAuto_CheckedChanged(object sender, EventArgs e)
		{
			if (gbInitializing)
				return;

			try
			{
				// The key is opened for writing. Any failure, including a missing key, is ignored,
				// and the setting is then not saved.
				RegistryKey regkey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true);
				if (radUpdateAuto.Checked)
					regkey.SetValue("Updates", "Auto");
				else if (radUpdateManual.Checked)
					regkey.SetValue("Updates", "Manual");
				else if (radUpdateNotify.Checked)
					regkey.SetValue("Updates", "Notify");
					else
					throw new Exception("INTERNAL ERROR -- No radio button??");

				regkey.Close();
			}
			catch
			{
			}
		}

		private void txtUpdateURL_TextChanged(object sender, EventArgs e)
		{
			// Each keystroke writes the URL to the registry and also updates
			// Branding.m_WebServiceURL, so the new address takes effect at once.
			RegistryKey regkey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true);
			regkey.SetValue("WebServiceURL", txtUpdateURL.Text);
			regkey.Close();
			Branding.m_WebServiceURL = txtUpdateURL.Text;
		}

	} // PanelAbout
}
