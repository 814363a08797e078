using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Data.SQLite;
using Microsoft.Win32;
using EvviRix;
using FKConfig;
using FortKnoxSTD;

namespace FKControlPanel
{
	/// <summary>
	/// The control panel's main form: the navigation list on the left, the panels beside it (the
	/// home panel first), the menu of the tools that open in their own window, and the settings
	/// the panels share (licences, policies, targets, the driver connection).
	/// </summary>
	public class frmControlPanel : Form
	{
		public string gsArg1 = "";
		public FKLicenses gxFKLicenses;
		public bool gbIsFKLite;
		public bool gbIsFKPro;
		public bool gbIsServerCleanupNode;
		public Hashtable hashPanels = new Hashtable();
		public ListViewItem[] gaIcons;
		public ListView listView1;
		public ImageList imageIcons;
		public FKDriver gFK;
		public Hashtable hashPolicies = new Hashtable();
		public Hashtable hashFileTypes = new Hashtable();
		public Hashtable hashIcons = new Hashtable();
		public bool gbChangedSettings;
		public bool gbUpdateTargets;
		public bool gbExcludeRemote;
		public bool gbExcludeRemovable;
		public List<FKPattern> GlobalExclusions = new List<FKPattern>();
		public FKTarget[] gaTargets = new FKTarget[0];
		public string gsDesktop = "Desktop";
		public string gsMyDocuments = "My Documents";

		DateTime gdTargetsCached = DateTime.MinValue;
		Panel panelContent;
		ImageList imageNavigation;
		MenuStrip menuMain;
		FKPanel.FKPanel panelShown;

		// The navigation entries: the panel (its class name) and the caption.
		static readonly string[,] gasNavigation = {
			{ "PanelRecover", "Recover" }, { "PanelTargets", "Backup Locations" }, { "PanelPolicies", "Policies" },
			{ "PanelCleanup", "Cleanup" }, { "PanelLicenses", "Licenses" }, { "PanelAbout", "About" } };

		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Branding.SetCulture();
			frmControlPanel frmMain = new frmControlPanel(args.Length > 0 ? args[0] : "");
			Application.Run(frmMain);
		}

		public frmControlPanel(string sArg1)
		{
			gsArg1 = sArg1;
			Text = Branding.ShortProductName;
			Icon = Branding.Logo;
			ClientSize = new Size(800, 660);
			StartPosition = FormStartPosition.CenterScreen;

			gFK = new FKDriver();
			InitLicenses();
			ReadExcludeDrives();
			BuildPolicies();
			BuildFileTypes();
			FKSync.BuildExclusions(out GlobalExclusions, null);
			GlobalExclusions.RemoveAll(x => x.Source == FKSOURCE.HardCoded);
			FKCP_GetTargets(true);

			imageIcons = new ImageList();
			for (int i = 0; i < 12; i++)
				imageIcons.Images.Add(new Bitmap(16, 16));

			InitNavigation();
			InitMenu();

			// A file to recover, given on the command line, opens the Recover panel at once.
			if (gsArg1.Length > 0 && !gsArg1.StartsWith("-") && !gsArg1.StartsWith("/"))
			{
				listView1.Visible = true;
				listView1.Items[0].Selected = true;
			}
			else
				ShowPanel((FKPanel.FKPanel)hashPanels["PanelStartup"]);
		}

		// The navigation list and the panels, the home panel last: it shows the entries that have one.
		void InitNavigation()
		{
			imageNavigation = new ImageList();
			imageNavigation.ImageSize = new Size(32, 32);
			listView1 = new ListView();
			listView1.View = View.LargeIcon;
			listView1.MultiSelect = false;
			listView1.HideSelection = false;
			listView1.LargeImageList = imageNavigation;
			listView1.Dock = DockStyle.Left;
			listView1.Width = 110;
			listView1.Visible = false;
			listView1.SelectedIndexChanged += listView1_SelectedIndexChanged;

			panelContent = new Panel();
			panelContent.Dock = DockStyle.Fill;
			Controls.Add(panelContent);
			Controls.Add(listView1);

			gaIcons = new ListViewItem[gasNavigation.GetLength(0)];
			for (int i = 0; i < gaIcons.Length; i++)
			{
				imageNavigation.Images.Add(new Bitmap(32, 32));
				gaIcons[i] = listView1.Items.Add(gasNavigation[i, 1], i);
				gaIcons[i].Tag = gasNavigation[i, 0];
			}
			AddPanel(new PanelRecover(this));
			AddPanel(new PanelTargets(this));
			AddPanel(new PanelPolicies(this));
			AddPanel(new PanelCleanup(this));
			AddPanel(new PanelLicenses(this));
			PanelAbout xAbout = new PanelAbout(this);
			xAbout.DisplayVersions();
			AddPanel(xAbout);
			AddPanel(new PanelStartup(this));
		}

		void AddPanel(FKPanel.FKPanel xPanel)
		{
			xPanel.Visible = false;
			xPanel.Dock = DockStyle.Fill;
			panelContent.Controls.Add(xPanel);
			hashPanels[xPanel.GetType().Name] = xPanel;
		}

		void ShowPanel(FKPanel.FKPanel xPanel)
		{
			if (panelShown != null && panelShown != xPanel)
				panelShown.Visible = false;
			panelShown = xPanel;
			xPanel.Visible = true;
		}

		void listView1_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (listView1.SelectedItems.Count == 0)
				return;
			FKPanel.FKPanel xPanel = (FKPanel.FKPanel)hashPanels[(string)listView1.SelectedItems[0].Tag];
			if (xPanel != null)
				ShowPanel(xPanel);
		}

		void InitMenu()
		{
			menuMain = new MenuStrip();
			ToolStripMenuItem xFile = new ToolStripMenuItem("&File");
			xFile.DropDownItems.Add("&Home", null, (s, e) => { listView1.Visible = false; ShowPanel((FKPanel.FKPanel)hashPanels["PanelStartup"]); });
			xFile.DropDownItems.Add("&Save settings...", null, menuSaveSettings_Click);
			xFile.DropDownItems.Add("&Restore settings...", null, menuRestoreSettings_Click);
			xFile.DropDownItems.Add("E&xit", null, (s, e) => Close());
			ToolStripMenuItem xTools = new ToolStripMenuItem("&Tools");
			xTools.DropDownItems.Add("&Log...", null, (s, e) => new FKLog(this).Show());
			xTools.DropDownItems.Add("&Target status...", null, menuTargetStatus_Click);
			xTools.DropDownItems.Add("&Files queued...", null, menuFilesQueued_Click);
			menuMain.Items.Add(xFile);
			menuMain.Items.Add(xTools);
			MainMenuStrip = menuMain;
			Controls.Add(menuMain);
		}

		void menuSaveSettings_Click(object sender, EventArgs e)
		{
			SaveFileDialog xDialog = new SaveFileDialog();
			xDialog.Filter = "*.ini|*.ini|*.*|*.*";
			if (xDialog.ShowDialog(this) == DialogResult.OK)
				SaveRestoreSettings.SaveSettings(xDialog.FileName, this);
		}

		void menuRestoreSettings_Click(object sender, EventArgs e)
		{
			OpenFileDialog xDialog = new OpenFileDialog();
			xDialog.Filter = "*.ini|*.ini|*.*|*.*";
			if (xDialog.ShowDialog(this) == DialogResult.OK)
				SaveRestoreSettings.RestoreSettings(xDialog.FileName, this);
		}

		// The target status and the queue of the first target (the status window picks another).
		// The window shows itself as it loads; one that did not load is let go.
		void menuTargetStatus_Click(object sender, EventArgs e)
		{
			bool bOK;
			FKCP_GetTargets(true);
			frmTargetStatus xStatus = new frmTargetStatus(gaTargets.Length > 0 ? gaTargets[0].Name : "", this, out bOK);
			if (!bOK)
				xStatus.Dispose();
		}

		void menuFilesQueued_Click(object sender, EventArgs e)
		{
			FKCP_GetTargets(true);
			if (gaTargets.Length == 0)
				MessageBox.Show(this, Strings.TargetStatus_61, Strings.TargetStatus_62);
			else
				new frmFilesQueued(this, gaTargets[0]).ShowDialog(this);
		}

		/// <summary>Reads the licence keys again, and the edition they give.</summary>
		public void InitLicenses()
		{
			gxFKLicenses = new FKLicenses();
			gbIsFKLite = gxFKLicenses.keyLicKey.gbFKLite;
			gbIsFKPro = gxFKLicenses.IsFKPro();
			gbIsServerCleanupNode = ((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY,
				"ServerCleanup", "") ?? "").Trim().Length > 0;
		}

		void ReadExcludeDrives()
		{
			using (RegistryKey xKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
			{
				gbExcludeRemote = xKey != null && "1" == xKey.GetValue("ExcludeRemote", "0").ToString();
				gbExcludeRemovable = xKey != null && "1" == xKey.GetValue("ExcludeRemovable", "0").ToString();
			}
		}

		public bool FKCommand(string sCommand)
		{
			if (!gFK.gbFKValid)
				gFK = new FKDriver();
			return gFK.gbFKValid && gFK.ExecuteCommand(sCommand) && gFK.Success();
		}

		/// <summary>Has the driver read the policies, exclusions and drive settings again.</summary>
		public void DriverReload()
		{
			if (!FKCommand("Reload"))
				FKLogging.FKLog("Driver reload failed: " + gFK.gsResults, FKLogging.SEVERITY.Warning,
					FKLogging.CATEGORY.Miscellaneous);
		}

		/// <summary>Closes the control panel and starts it again, with the same argument.</summary>
		public void Restart()
		{
			ProcessStartInfo xStart = new ProcessStartInfo(Path.Combine(Application.StartupPath, "FKControlPanel.exe"), gsArg1);
			xStart.UseShellExecute = false;
			Process.Start(xStart);
			// A restore disables the form, and Mono does not close a disabled form.
			Enabled = true;
			Close();
		}

		/// <summary>The update check of the start, on demand.</summary>
		public static void InstallUpdates(frmControlPanel frmMain)
		{
			string sError;
			FKEnterprise.AgentUpdateCodes x = FKEnterprise.InstallAgentForProOrLite(Branding.WebServiceURL, null, "", "",
				true, true, out sError);
			MessageBox.Show(frmMain, x + (sError.Length > 0 ? "\n" + sError : ""), Branding.ShortProductName);
		}

		/// <summary>Wraps each tool tip of root and its children at 60 characters.</summary>
		public static void FixToolTipStrings(ToolTip tt, Control root)
		{
			foreach (Control xControl in root.Controls)
			{
				string sTip = tt.GetToolTip(xControl);
				if (sTip.Length > 0)
				{
					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					int iLine = 0;
					foreach (string sWord in FKSync.FKLocalStringSubstitution(sTip).Split(' '))
					{
						if (iLine > 0 && iLine + sWord.Length > 60)
						{
							sb.Append('\n');
							iLine = 0;
						}
						else if (iLine > 0)
						{
							sb.Append(' ');
							iLine++;
						}
						sb.Append(sWord);
						iLine += sWord.Length;
					}
					tt.SetToolTip(xControl, sb.ToString());
				}
				FixToolTipStrings(tt, xControl);
			}
		}

		public void BuildPolicies()
		{
			FKSync.BuildPolicies(out hashPolicies, true, false);
		}

		public void BuildFileTypes()
		{
			FKSync.BuildFileTypes(out hashFileTypes, hashPolicies, true, false);
			foreach (DictionaryEntry x in hashFileTypes)
				hashIcons[x.Key] = x.Value;
		}

		/// <summary>True when a continuous or open file policy of that name exists.</summary>
		public bool CheckPolicyName(string sName)
		{
			foreach (string sPolicy in hashPolicies.Keys)
				if (string.Compare(sPolicy, sName, true) == 0)
					return true;
			List<FKEnterprise.FKEA_OpenFilePolicy> axOFP;
			FKSync.BuildOFPPolicies(out axOFP);
			return axOFP.Exists(x => string.Compare(x.PolicyName, sName, true) == 0);
		}

		static void SetCustomValue(string sKey, string sName, string sValue)
		{
			using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(sKey + @"\Custom"))
			{
				if (sValue == null)
					xKey.DeleteValue(sName, false);
				else
					xKey.SetValue(sName, sValue);
			}
		}

		public void SavePolicy(FilePolicy xPolicy)
		{
			SetCustomValue(FKSync.REGISTRY_POLICY_KEY, xPolicy.PolicyName, xPolicy.SettingsToString());
			hashPolicies[xPolicy.PolicyName] = xPolicy;
		}

		/// <summary>Deletes the policy and the file types assigned to it.</summary>
		public void DeletePolicy(string sName)
		{
			SetCustomValue(FKSync.REGISTRY_POLICY_KEY, sName, null);
			hashPolicies.Remove(sName);
			foreach (TypeInfo xType in new ArrayList(hashFileTypes.Values))
				if (xType.Policy.PolicyName == sName && xType.Policy.FKSource == FKSOURCE.Custom)
					DeleteFileType(xType.Ext);
		}

		public void SaveExclusion(FKPattern xPattern)
		{
			SetCustomValue(FKSync.REGISTRY_EXCLUSIONS_KEY, xPattern.Pattern, (int)xPattern.PatternType + " = " + xPattern.PatternType);
			GlobalExclusions.RemoveAll(x => x.Pattern == xPattern.Pattern);
			GlobalExclusions.Add(xPattern);
		}

		public void DeleteExclusion(string sPattern)
		{
			SetCustomValue(FKSync.REGISTRY_EXCLUSIONS_KEY, sPattern, null);
			GlobalExclusions.RemoveAll(x => x.Pattern == sPattern);
		}

		public void SaveFileType(TypeInfo xType)
		{
			SetCustomValue(FKSync.REGISTRY_FILETYPES_KEY, xType.Ext, xType.Policy.PolicyName);
			hashFileTypes[xType.Ext] = xType;
		}

		public void DeleteFileType(string sExt)
		{
			SetCustomValue(FKSync.REGISTRY_FILETYPES_KEY, sExt, null);
			hashFileTypes.Remove(sExt);
		}

		public void FKCP_GetTargets()
		{
			FKCP_GetTargets(false);
		}

		/// <summary>
		/// Reads the targets again when asked, when a dialog changed them, or when their database was
		/// written since (the configuration wizard's Add saves a target in its own process).
		/// </summary>
		public void FKCP_GetTargets(bool bForce)
		{
			if (!bForce && !gbUpdateTargets && FKSQLite.LastWriteTime(FKSQLite.FKDB.Policies) <= gdTargetsCached)
				return;
			SQLiteConnection dbLite = null;
			FKTarget[] axTargets = null;
			try
			{
				dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
				FKTargets.GetTargets(out axTargets, dbLite, false, ref gdTargetsCached);
			}
			catch (Exception ex)
			{
				FKLogging.FKLog(ex.Message, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous);
			}
			finally
			{
				if (dbLite != null)
					dbLite.Close();
			}
			gaTargets = axTargets ?? new FKTarget[0];
			gbUpdateTargets = false;
		}

		/// <summary>A new temporary folder's path for the file of e, to open a version in.</summary>
		public static string TempElementName(FileListElement e)
		{
			string sDir = Path.Combine(Path.GetTempPath(), Branding.DirectoryName + "." + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(sDir);
			return Path.Combine(sDir, e.Filename);
		}

		/// <summary>
		/// Opens the file with the program the desktop gives its type; when none opens it, says so (the
		/// versions window's Open has no box of its own for it).
		/// </summary>
		public static void OpenFile(string sPath)
		{
			try
			{
				if (Environment.OSVersion.Platform == PlatformID.Unix)
					Process.Start("xdg-open", "\"" + sPath + "\"");
				else
					Process.Start(sPath);
			}
			catch (Exception x)
			{
				MessageBox.Show(string.Format(Strings.Restore_OpenFailed, sPath, new ErrorWrapper(x).ErrorCode.ToString("X"), x.Message),
					Strings.RestoreBLFailed2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		/// <summary>The path of the node: its parent's path, then its name.</summary>
		public static string GetPathFromNode(FKNode xNode)
		{
			FKNode xParent = xNode.Parent as FKNode;
			if (xNode.nodeType == NODETYPE.SYSTEM)
				return "";
			if (xParent == null || xParent.nodeType == NODETYPE.SYSTEM || xParent.nodeType == NODETYPE.FILEKEEPER)
				return xNode.sName.StartsWith("\\") || xNode.sName.Contains(":") || xNode.sName.StartsWith("/")
					? xNode.sName : "\\\\" + xNode.sName;
			string sParent = xParent.PathFromNode;
			char cSep = sParent.StartsWith("/") ? '/' : '\\';
			return sParent.TrimEnd(cSep) + cSep + xNode.sName;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SHGetFileInfo(string pszPath, FILE_ATTRIBUTE dwFileAttributes, ref SHFILEINFO psfi,
			uint cbFileInfo, SHGFI uFlags);

		/// <summary>The icon, extension and type description of a file node.</summary>
		public void GetIconAndFileInfo(ref FKNode xNode)
		{
			xNode.sExt = Path.GetExtension(xNode.sName).TrimStart('.').ToLower();
			TypeInfo xType = (TypeInfo)hashIcons[xNode.sExt];
			xNode.sDescription = xType != null ? xType.Description
				: (xNode.sExt.ToUpper() + " " + FKSync.FKLocalStringSubstitution("!File!")).Trim();
			xNode.ImageIndex = (int)IMG_INDEX.DOCUMENT;
		}

		/// <summary>
		/// Writes the key and its subkeys, each as a section [path] with a "name"="value" line a value,
		/// as RestoreSettings reads them back.
		/// </summary>
		public void FKDisplayKeys(StreamWriter w, RegistryKey k, string sPath)
		{
			w.WriteLine();
			w.WriteLine("[" + sPath + "]");
			foreach (string sName in k.GetValueNames())
				w.WriteLine("\"" + sName + "\"=\"" + k.GetValue(sName) + "\"");
			foreach (string sSub in k.GetSubKeyNames())
				using (RegistryKey xSub = k.OpenSubKey(sSub))
					FKDisplayKeys(w, xSub, sPath + "\\" + sSub);
		}

		/// <summary>The support log: the versions of the parts, the licence, then the log's rows.</summary>
		public void GenerateLog(ref string sPath)
		{
			using (StreamWriter w = new StreamWriter(sPath, false, System.Text.Encoding.UTF8))
			{
				w.WriteLine(Branding.ShortProductName + " " + Branding.FullProductVersionString + "  " + FKSQLite.DateTimeString(DateTime.Now));
				PanelAbout xAbout = (PanelAbout)hashPanels["PanelAbout"];
				foreach (ListViewItem lvi in xAbout.listVersions.Items)
					w.WriteLine(lvi.Text + "\t" + (lvi.SubItems.Count > 1 ? lvi.SubItems[1].Text : ""));
				w.WriteLine();
				w.WriteLine("MachineKey\t" + gxFKLicenses.keyMacKey.gsMacKey);
				w.WriteLine("LicenseKey\t" + gxFKLicenses.keyLicKey.gsLicKey + (gxFKLicenses.keyLicKey.gbValid ? "" : " (not valid)"));
				w.WriteLine("ActivationKey\t" + gxFKLicenses.keyAcKey.gsAcKey);
				w.WriteLine();
				SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Log);
				try
				{
					using (SQLiteCommand dbCommand = dbLite.CreateCommand())
					{
						dbCommand.CommandText = "SELECT LogTime, Application, Severity, Category, Message FROM Log ORDER BY LogTime DESC";
						using (SQLiteDataReader dr = dbCommand.ExecuteReader())
							while (dr.Read())
								w.WriteLine(dr[0] + "\t" + dr[1] + "\t" + dr[2] + "\t" + dr[3] + "\t" + dr[4]);
					}
				}
				finally
				{
					dbLite.Close();
				}
			}
		}
	}
}
