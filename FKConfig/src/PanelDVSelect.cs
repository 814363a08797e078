/*
 * Wizard page where the user enters or browses to the destination volume path. On Next,
 * SaveFormData normalizes and validates the path. On success it stores the Uri, its local-path
 * string and volume details in frmMain.gxTarget. The page then routes UNC targets to the username
 * page and local targets straight to the test page. Typing a drive-letter path triggers a check
 * for mapped network drives, which are reported with their UNC equivalent.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace FKConfig
{
	/// <summary>
	/// Summary description for PanelDVSelect.
	/// </summary>
	public class PanelDVSelect : FKConfig.ConfigPanel
	{
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.Label labDescription;
		private System.Windows.Forms.TextBox txtPath;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public PanelDVSelect(FKConfig.frmFKConfig frmCaller)
			: base(frmCaller)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Resource text stores line breaks as the two characters backslash and n; this turns
			// them into real newlines.
			labDescription.Text = labDescription.Text.Replace("\\n", "\n");
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.labTitle.Text = Strings.PanelDVSelect_36_80;
			frmMain.labSubtitle.Text = Strings.PanelDVSelect_37_81;
			txtPath.Focus();
		}

		public override Control PanelNext()
		{
			// Returning null keeps the wizard on this page. base.PanelNext runs only after saving,
			// so the gxTarget.Uri read below is the one just stored.
			if (SaveFormData() == false)
			{
				return null;
			}
			base.PanelNext();
			if (frmMain.gxTarget.Uri.IsUnc)
			{
				return frmMain.PanelDVUsername;
			}
			return frmMain.PanelDVTest;
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelDVSelect));
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.labDescription = new System.Windows.Forms.Label();
			this.txtPath = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// labDescription
			// 
			resources.ApplyResources(this.labDescription, "labDescription");
			this.labDescription.Name = "labDescription";
			// 
			// txtPath
			// 
			resources.ApplyResources(this.txtPath, "txtPath");
			this.txtPath.Name = "txtPath";
			this.txtPath.TextChanged += new System.EventHandler(this.txtPath_TextChanged);
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// btnBrowse
			// 
			resources.ApplyResources(this.btnBrowse, "btnBrowse");
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// PanelDVSelect
			// 
			this.Controls.Add(this.label2);
			this.Controls.Add(this.labDescription);
			this.Controls.Add(this.txtPath);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.btnBrowse);
			this.Name = "PanelDVSelect";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private bool SaveFormData()
		{
			Uri uri;

			string sVolumePath = txtPath.Text.Trim();
			// Anything shorter than two characters cannot be a drive or UNC path. The trimmed text
			// is written back so the user sees what was checked.
			if (sVolumePath.Length < 2)
			{
				this.txtPath.Text = sVolumePath;
				MessageBox.Show(Strings.PanelDVSelect_137_82, Strings.PanelDVSelect_138_83, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				txtPath.Focus();
				return false;
			}

			// A bare drive such as e: becomes E:\ so that the first three characters form the root
			// passed to GetVolumeInformation.
			if (sVolumePath.Length == 2 && Char.IsLetter(sVolumePath[0]) && sVolumePath[1] == ':')
			{
				sVolumePath = sVolumePath.ToUpper() + '\\';
				txtPath.Text = sVolumePath;
			}

			// Longer drive paths only get the letter uppercased, e.g. c:\data becomes C:\data.
			if (sVolumePath.Length >= 2 && Char.IsLetter(sVolumePath[0]) && sVolumePath[1] == ':' && Char.IsLower(sVolumePath[0]))
			{
				sVolumePath = Char.ToUpper(sVolumePath[0]) + sVolumePath.Substring(1);
				txtPath.Text = sVolumePath;
			}

			try
			{
				// Unescaping first lets percent-encoded input parse. Only file URIs without a
				// query string are accepted.
				uri = new Uri(Uri.UnescapeDataString(sVolumePath));
				if ((uri.IsFile == false) || (uri.Query.Length > 0))
				{
					MessageBox.Show(Strings.PanelDVSelect_163_84, Strings.PanelDVSelect_164_85, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					txtPath.Focus();
					return false;
				}

				// Local drive-letter paths. The loop walks from the path up to the root, skipping
				// levels that do not exist yet, and rejects the path if any existing level is a
				// reparse point.
				if (uri.IsUnc == false && sVolumePath[1] == ':')
				{
					for (DirectoryInfo dir = new DirectoryInfo(sVolumePath); null != dir; dir = dir.Parent)
					{
						if (dir.Exists)
						{
							if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
							{
								MessageBox.Show(string.Format(Strings.ReparsePoint, sVolumePath), Strings.ReparsePoint2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
								txtPath.Focus();
								return false;
							}
						}
					}

					StringBuilder sbVolumeName = new StringBuilder(261);
					StringBuilder sbFileSystemName = new StringBuilder(261);
					EvviRix.FKTargets.FILE_FS_ATTRIBUTE_INFORMATION attrs;
					uint dwVolumeSerial;
					uint dwMaximumComponentLength;

					// The first three characters, such as C:\, name the volume root. A failing
					// call becomes an exception, which the catch below shows to the user.
					if (EvviRix.FKTargets.GetVolumeInformation(sVolumePath.Substring(0, 3), sbVolumeName, sbVolumeName.Capacity, out dwVolumeSerial, out dwMaximumComponentLength, out attrs, sbFileSystemName, sbFileSystemName.Capacity) == false)
					{
						Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
					}

					// Read-only volumes are refused. A volume without persistent ACLs sets
					// NO_ACLS, which the username page checks before warning about an empty user
					// name.
					if (((uint)attrs & (uint)EvviRix.FKTargets.FILE_FS_ATTRIBUTE_INFORMATION.FILE_READ_ONLY_VOLUME) != 0)
					{
						MessageBox.Show(Strings.DiskIsReadOnly, Strings.PanelDVSelect_164_85, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						this.txtPath.Focus();
						return false;
					}

					if (((uint)attrs & (uint)EvviRix.FKTargets.FILE_FS_ATTRIBUTE_INFORMATION.FILE_PERSISTENT_ACLS) == 0)
					{
						frmMain.gxTarget.OptionSet(EvviRix.FKTargets.TARGET_OPTIONS.NO_ACLS);
					}

					// The serial is shown as eight hex digits with a dash after the fourth, e.g.
					// 0x1A2B3C4D gives 1A2B-3C4D.
					string sDWORD = dwVolumeSerial.ToString("X8");
					frmMain.gxTarget.VolumeSerialNumber = sDWORD.Insert(4, "-");
				}
				else if (uri.IsUnc && sVolumePath.StartsWith(@"\\"))
				{
					// The share root must be the whole path. For \\host\share, AbsolutePath splits
					// to one component; \\host\share\sub gives two and is rejected with a message
					// naming a share on that host.
					string[] comps = uri.AbsolutePath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
					if (comps.Length != 1)
					{
						string sShareName = @"\\" + uri.Host + @"\" + EvviRix.Branding.SimpleProductName;
						MessageBox.Show(string.Format(Strings.MustBeRoot, sShareName, sVolumePath), Strings.MustBeRoot2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						this.txtPath.Focus();
						return false;
					}

					// UNC paths may not contain spaces or any character from
					// Path.GetInvalidPathChars.
					if (sVolumePath.IndexOf(' ') >= 0 || sVolumePath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
					{
						MessageBox.Show(Strings.NoSpaces, Strings.PanelDVSelect_164_85, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						txtPath.Focus();
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(Strings.PanelDVSelect_171_86 + ex.Message, Strings.PanelDVSelect_164_85, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				txtPath.Focus();
				return false;
			}

			// Reached only when every check passed; uri is assigned on every path that gets here.
			frmMain.gxTarget.Uri = uri;
			frmMain.gxTarget.UriString = EvviRix.FKTarget.LocalPath(uri);
			return true;
		}

		private void txtPath_TextChanged(object sender, EventArgs e)
		{
			string sTarget = this.txtPath.Text;
			// This runs on every text change, so the remote-drive message can appear repeatedly
			// while typing. Only text starting with a drive letter and colon is checked.
			if (sTarget.Length < 2 || !Char.IsLetter(sTarget[0]) || sTarget[1] != ':')
			{
				return;
			}

			string sDriveType, sRemoteUNC, sErr;
			bool bRemote;
			if (!EvviRix.FKIoControl.IsRemote(sTarget, out bRemote, out sDriveType, out sRemoteUNC, out sErr))
			{
				MessageBox.Show("Failed to check remote drive: " + sErr, "Internal error");
				return;
			}
			if (!bRemote)
			{
				return;
			}

			// A drive type ending in a colon is refused. Clearing the text fires this handler
			// again, which then returns at the length check.
			if (sDriveType.EndsWith(":"))
			{
				MessageBox.Show(Strings.PanelDVSelect_BadUNC, Strings.PanelDVSelect_220_91, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				this.txtPath.Text = "";
				return;
			}

			// Builds the UNC form by swapping the drive letter and colon for the remote share,
			// e.g. X:\docs becomes the share path followed by \docs. The message only informs and
			// leaves the text as typed.
			string sBaseUNC = sDriveType + sRemoteUNC + sTarget.Substring(2);

			string sUNCmsg = string.Format(Strings.PanelDVSelect_218_90, sTarget, sBaseUNC);
			MessageBox.Show(sUNCmsg, Strings.PanelDVSelect_220_91, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}

		private void btnBrowse_Click(object sender, EventArgs e)
		{
			DialogResult dgRes = this.folderBrowserDialog1.ShowDialog();
			if (dgRes == DialogResult.OK)
			{
				try
				{
					// Passing the selection through Uri and back to LocalPath gives the form
					// SaveFormData parses. The text change also runs the remote-drive check.
					Uri uri = new Uri(Uri.UnescapeDataString(folderBrowserDialog1.SelectedPath));
					txtPath.Text = uri.LocalPath;
				}
				catch (Exception ex)
				{
					MessageBox.Show(Strings.PanelDVSelect_171_86 + ex.Message, Strings.PanelDVSelect_164_85, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
			}
		}
	}
}
