/*
 * Shows a dialog that lists the current backed-up copy of one file and its stored versions, so the
 * user can open, copy or restore the selected one. The constructor fills the info labels from the
 * file on disk. It then builds one list row per version from the element's tab-separated version
 * strings, and stores a VersionElement in each row's Tag for the button handlers to read back.
 * Open, Copy and Restore share one sequence: take the selected row's VersionElement, connect to
 * its target's share when it has one, call gxElement.CopyTo with that version's date, and
 * disconnect in a finally block. In the reduced edition, rows past the fourth newest are greyed
 * and flagged, and the selection handler turns the buttons off for them.
 */
using EvviRix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FKControlPanel
{
	public partial class frmRecoverVersion : Form
	{
		private IContainer components;
		private GroupBox groupBox4;
		private ListView listView1;
		private ColumnHeader columnHeader2;
		private ColumnHeader columnHeader3;
		private Button btnOpen;
		private Button btnCopy;
		private Button btnRestore;
		private ColumnHeader columnHeader4;
		private Button btnClose;
		private GroupBox groupBox1;
		private Label label1;
		private Label label4;
		private Label label3;
		private Label label2;
		private Label labSize;
		private Label labDateModified;
		private Label labOriginalPath;
		private Label labName;
		private FolderBrowserDialog folderBrowserDialog1;
		private SaveFileDialog saveFileDialog1;
		private Label labVersions;
		private Label label6;
		public FKTarget[] gxTargets;
		/// <summary>
		/// The file whose versions are listed. Every action copies from it by version date, and the
		/// handlers also take its name and folder from it.
		/// </summary>
		public FileListElement gxElement;
		/// <summary>
		/// Supplies the window handle passed to ConnectUNC and the flag that marks the reduced
		/// edition.
		/// </summary>
		public frmControlPanel frmMain;
		/// <summary>
		/// Set once the reduced-edition warning has been shown in this dialog instance.
		/// </summary>
		private bool bLiteWarning;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Text, positions and sizes come from resources through ApplyResources, while the code
		/// wires events and sets list behaviour. The list is single-select with full-row selection,
		/// so handlers only ever read SelectedItems[0]. btnClose is also the CancelButton, so
		/// Escape closes the dialog.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(FKControlPanel.frmRecoverVersion));
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.listView1 = new System.Windows.Forms.ListView();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.btnOpen = new System.Windows.Forms.Button();
			this.btnCopy = new System.Windows.Forms.Button();
			this.btnRestore = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.labVersions = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.labSize = new System.Windows.Forms.Label();
			this.labDateModified = new System.Windows.Forms.Label();
			this.labOriginalPath = new System.Windows.Forms.Label();
			this.labName = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.groupBox4.SuspendLayout();
			this.groupBox1.SuspendLayout();
			base.SuspendLayout();
			componentResourceManager.ApplyResources(this.groupBox4, "groupBox4");
			this.groupBox4.Controls.Add(this.listView1);
			this.groupBox4.Controls.Add(this.btnOpen);
			this.groupBox4.Controls.Add(this.btnCopy);
			this.groupBox4.Controls.Add(this.btnRestore);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.TabStop = false;
			this.listView1.AllowColumnReorder = true;
			componentResourceManager.ApplyResources(this.listView1, "listView1");
			System.Windows.Forms.ListView.ColumnHeaderCollection columns = this.listView1.Columns;
			ColumnHeader[] columnHeaders = new ColumnHeader[3];
			columnHeaders[0] = this.columnHeader2;
			columnHeaders[1] = this.columnHeader4;
			columnHeaders[2] = this.columnHeader3;
			columns.AddRange(columnHeaders);
			this.listView1.FullRowSelect = true;
			this.listView1.HideSelection = false;
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.ShowItemToolTips = true;
			this.listView1.Sorting = System.Windows.Forms.SortOrder.Descending;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
			this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView1_ColumnClick);
			componentResourceManager.ApplyResources(this.columnHeader2, "columnHeader2");
			componentResourceManager.ApplyResources(this.columnHeader4, "columnHeader4");
			componentResourceManager.ApplyResources(this.columnHeader3, "columnHeader3");
			componentResourceManager.ApplyResources(this.btnOpen, "btnOpen");
			this.btnOpen.Name = "btnOpen";
			this.btnOpen.UseVisualStyleBackColor = true;
			this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
			componentResourceManager.ApplyResources(this.btnCopy, "btnCopy");
			this.btnCopy.Name = "btnCopy";
			this.btnCopy.UseVisualStyleBackColor = true;
			this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
			componentResourceManager.ApplyResources(this.btnRestore, "btnRestore");
			this.btnRestore.Name = "btnRestore";
			this.btnRestore.UseVisualStyleBackColor = true;
			this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
			componentResourceManager.ApplyResources(this.btnClose, "btnClose");
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.Name = "btnClose";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			componentResourceManager.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Controls.Add(this.labVersions);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.labSize);
			this.groupBox1.Controls.Add(this.labDateModified);
			this.groupBox1.Controls.Add(this.labOriginalPath);
			this.groupBox1.Controls.Add(this.labName);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			componentResourceManager.ApplyResources(this.labVersions, "labVersions");
			this.labVersions.Name = "labVersions";
			componentResourceManager.ApplyResources(this.label6, "label6");
			this.label6.Name = "label6";
			componentResourceManager.ApplyResources(this.labSize, "labSize");
			this.labSize.Name = "labSize";
			componentResourceManager.ApplyResources(this.labDateModified, "labDateModified");
			this.labDateModified.Name = "labDateModified";
			componentResourceManager.ApplyResources(this.labOriginalPath, "labOriginalPath");
			this.labOriginalPath.Name = "labOriginalPath";
			componentResourceManager.ApplyResources(this.labName, "labName");
			this.labName.Name = "labName";
			componentResourceManager.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			componentResourceManager.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			componentResourceManager.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			componentResourceManager.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			componentResourceManager.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.CancelButton = this.btnClose;
			base.Controls.Add(this.groupBox1);
			base.Controls.Add(this.btnClose);
			base.Controls.Add(this.groupBox4);
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "frmRecoverVersion";
			base.Load += new System.EventHandler(this.frmRecoverVersion_Load);
			this.groupBox4.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			base.ResumeLayout(false);
		}

		/// <summary>
		/// Builds one row for the current file, then one per stored version, skipping a stored
		/// version with the same date as the current one.
		/// </summary>
		public frmRecoverVersion(frmControlPanel frmCtrlPanel, FKTarget[] axTargets, FileListElement xElement)
		{
			this.InitializeComponent();
			base.Icon = Branding.Logo;
			this.labName.Text = xElement.Filename;
			this.labOriginalPath.Text = xElement.DirectoryOnLocalComputer;
			this.frmMain = frmCtrlPanel;
			this.gxTargets = axTargets;
			this.gxElement = xElement;
			// The size and date labels describe the file as it is on disk now, which can differ
			// from the backed-up version in the first row.
			FileInfo xFileInfo = new FileInfo(xElement.FullPath);
			string sLocation;
			if (xFileInfo.Exists)
			{
				this.labSize.Text = string.Format(FKControlPanel.Strings.RecoverVersion_Size, FKFilename.FormatSize(xFileInfo.Length, false), xFileInfo.Length.ToString("N0"));
				this.labDateModified.Text = xFileInfo.LastWriteTime.ToString("g");
			}
			else
			{
				this.labDateModified.Text = FKControlPanel.Strings.RecoverVersion_NoSuchFile;
				this.labSize.Text = "";
			}
			// A null Target on the element means its latest backup is in the repository.
			if (xElement.Target == null)
			{
				sLocation = Branding.Repository;
			}
			else
			{
				sLocation = xElement.Target.Name;
			}
			string sDate = xElement.dModifiedUtc.ToLocalTime().ToString("g");
			// The first row stands for the version recorded on the element itself, tagged with its
			// date and target so the buttons can copy it.
			frmRecoverVersion.VersionElement versionElement = new frmRecoverVersion.VersionElement(this);
			string sSize = "";
			versionElement.dModifiedUtc = xElement.dModifiedUtc;
			versionElement.Target = xElement.Target;
			// A negative iSize means no size is known, and the column stays blank. For a size of
			// 1234567, the second argument is "1,234,567" in a culture that groups digits with
			// commas.
			if (xElement.iSize >= 0L)
			{
				sSize = string.Format(FKControlPanel.Strings.RecoverVersion_Size, FKFilename.FormatSize(xElement.iSize, false), xElement.iSize.ToString("N0"));
			}
			else
			{
				sSize = "";
			}
			ListViewItem listViewItem = new ListViewItem(new string[]
			{
				sDate,
				sSize,
				sLocation
			});
			listViewItem.Tag = versionElement;
			this.listView1.Items.Clear();
			this.listView1.Items.Add(listViewItem);
			// Stored entries are strings whose first field is the date, so sorting and walking
			// backwards adds them newest first. The comparer set below re-sorts all rows anyway.
			this.gxElement.asVersions.Sort();
			for (int i = xElement.asVersions.Count - 1; i >= 0; i--)
			{
				string sVersion = xElement.asVersions[i];
				versionElement = new frmRecoverVersion.VersionElement(this);
				string[] asFields = sVersion.Split(new char[]
				{
					'\t'
				});
				// Each entry is "date<TAB>size<TAB>target name". An entry with a different field
				// count adds no row.
				if (asFields.Length == 3)
				{
					// Neither this parse nor the size parse below is guarded, so a malformed date
					// or size throws out of the constructor.
					DateTime d = DateTime.Parse(asFields[0]);
					// The current version is already the first row, so a matching date would list
					// it twice.
					if (d != xElement.dModifiedUtc)
					{
						// The stored date is compared with the UTC time and shown through
						// ToLocalTime, so it is treated as UTC.
						versionElement.dModifiedUtc = d;
						sDate = d.ToLocalTime().ToString("g");
						// An empty target name means the version is held in the repository, and
						// Target then resolves to null.
						bool bInRepository = asFields[2].Length == 0;
						versionElement.sTargetName = asFields[2];
						if (bInRepository)
						{
							sLocation = Branding.Repository;
						}
						else
						{
							sLocation = asFields[2];
						}
						long lSize = long.Parse(asFields[1]);
						// A negative size means the size was not recorded. It is only worked out
						// for repository versions, and any failure leaves the size blank.
						if (lSize >= 0L)
						{
							sSize = string.Format(FKControlPanel.Strings.RecoverVersion_Size, FKFilename.FormatSize(lSize, false), lSize.ToString("N0"));
						}
						else
						{
							sSize = "";
							if (bInRepository)
							{
								try
								{
									// SourceFile gives the stored copy for date d. For a delta
									// file the full size comes from ExpandedSize instead of the
									// delta's own length.
									string sSourceFile = xElement.SourceFile(d, null);
									FKFilename xVersionName = new FKFilename(sSourceFile, xElement.Target);
									if (xVersionName.IsDelta)
									{
										xVersionName.BaseName();
										lSize = xVersionName.ExpandedSize;
									}
									else
									{
										FileInfo xVersionInfo = new FileInfo(sSourceFile);
										lSize = xVersionInfo.Length;
									}
									sSize = string.Format(FKControlPanel.Strings.RecoverVersion_Size, FKFilename.FormatSize(lSize, false), lSize.ToString("N0"));
								}
								catch
								{
								}
							}
						}
						listViewItem = new ListViewItem(new string[]
						{
							sDate,
							sSize,
							sLocation
						});
						listViewItem.Tag = versionElement;
						this.listView1.Items.Add(listViewItem);
					}
				}
			}
			// Assigning the sorter also sorts the rows (date, newest first), so indexes 0 to 3
			// below are the four newest versions.
			this.listView1.ListViewItemSorter = new frmRecoverVersion.ListViewDateComparer();
			// The limit of 4 here must match the count shown in the warning in
			// listView1_SelectedIndexChanged.
			if (this.frmMain.gbIsFKLite && this.listView1.Items.Count > 4)
			{
				// Flagged rows stay in the list and still count toward labVersions. Only the
				// selection handler checks the flag.
				for (int j = 4; j < this.listView1.Items.Count; j++)
				{
					listViewItem = this.listView1.Items[j];
					listViewItem.ForeColor = Color.Gray;
					versionElement = (frmRecoverVersion.VersionElement)listViewItem.Tag;
					versionElement.bCannotSelect = true;
				}
			}
			// The count includes the current version and any greyed rows.
			this.labVersions.Text = this.listView1.Items.Count.ToString("N0");
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Works on the comparer set by the constructor, and the cast requires it to still be the
		/// sorter. Changing its Column or Descending does not reorder the rows by itself, so Sort
		/// is called afterwards.
		/// </summary>
		private void listView1_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			frmRecoverVersion.ListViewDateComparer listViewDateComparer = (frmRecoverVersion.ListViewDateComparer)this.listView1.ListViewItemSorter;
			if (e.Column == listViewDateComparer.Column)
			{
				listViewDateComparer.Descending = !listViewDateComparer.Descending;
			}
			else
			{
				listViewDateComparer.Column = e.Column;
				// A newly chosen column starts ascending. Clicking it again flips the direction.
				listViewDateComparer.Descending = false;
			}
			this.listView1.Sort();
		}

		/// <summary>
		/// Writes the selected version over the original file. If the original still exists the
		/// user must confirm, and if it is missing the restore goes ahead without asking.
		/// </summary>
		private void btnRestore_Click(object sender, EventArgs e)
		{
			if (this.listView1.SelectedItems.Count == 0)
			{
				return;
			}
			ListViewItem listViewItem = this.listView1.SelectedItems[0];
			frmRecoverVersion.VersionElement versionElement = (frmRecoverVersion.VersionElement)listViewItem.Tag;
			// sPath is always the original file's path, so a restore overwrites the original. The
			// default button is No.
			string sPath = versionElement.sPath;
			if (File.Exists(sPath) && MessageBox.Show(this, string.Format(FKControlPanel.Strings.Restore_Exists, sPath), FKControlPanel.Strings.Restore_Exists2, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
			{
				return;
			}
			try
			{
				// Connect before copying. The finally block disconnects even when the copy fails.
				if (versionElement.Target != null)
				{
					// Only versions held on a target need a share connection. Repository versions,
					// whose Target is null, are copied directly.
					versionElement.Target.ConnectUNC(this.frmMain.Handle, true);
				}
				this.gxElement.CopyTo(versionElement.dModifiedUtc, sPath, versionElement.Target);
			}
			catch (Exception ex)
			{
				// A failed restore is reported and the dialog stays open, so the user can try
				// another version.
				MessageBox.Show(this, string.Format(FKControlPanel.Strings.Restore_Failed, sPath, ex.Message), FKControlPanel.Strings.Restore_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			finally
			{
				if (versionElement.Target != null)
				{
					versionElement.Target.DisconnectUNC();
				}
			}
		}

		/// <summary>
		/// Does the same copy as a restore, but to a path the user picks, starting from the
		/// original name and folder.
		/// </summary>
		private void btnCopy_Click(object sender, EventArgs e)
		{
			if (this.listView1.SelectedItems.Count == 0)
			{
				return;
			}
			ListViewItem listViewItem = this.listView1.SelectedItems[0];
			frmRecoverVersion.VersionElement versionElement = (frmRecoverVersion.VersionElement)listViewItem.Tag;
			// The original extension is offered first, then all files. For example, ".txt" gives
			// "*.txt|*.txt|*.*|*.*".
			string sPattern = "*" + Path.GetExtension(this.gxElement.Filename);
			this.saveFileDialog1.Filter = sPattern + "|" + sPattern + "|*.*|*.*";
			this.saveFileDialog1.FileName = this.gxElement.Filename;
			this.saveFileDialog1.InitialDirectory = this.gxElement.DirectoryOnLocalComputer;
			// Cancelling the save dialog copies nothing and opens no connection.
			if (DialogResult.OK == this.saveFileDialog1.ShowDialog(this))
			{
				string fileName = this.saveFileDialog1.FileName;
				try
				{
					if (versionElement.Target != null)
					{
						versionElement.Target.ConnectUNC(this.frmMain.Handle, true);
					}
					this.gxElement.CopyTo(versionElement.dModifiedUtc, fileName, versionElement.Target);
				}
				catch (Exception ex)
				{
					// The message names the source file, the chosen destination and the exception
					// text.
					MessageBox.Show(this, string.Format(FKControlPanel.Strings.Restore_CopyFailed, this.gxElement.Filename, fileName, ex.Message), FKControlPanel.Strings.Restore_CopyFailed2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				finally
				{
					if (versionElement.Target != null)
					{
						versionElement.Target.DisconnectUNC();
					}
				}
			}
		}

		/// <summary>
		/// Lets the user view a version without choosing where to save it.
		/// </summary>
		private void btnOpen_Click(object sender, EventArgs e)
		{
			if (this.listView1.SelectedItems.Count == 0)
			{
				return;
			}
			ListViewItem listViewItem = this.listView1.SelectedItems[0];
			frmRecoverVersion.VersionElement versionElement = (frmRecoverVersion.VersionElement)listViewItem.Tag;
			// The version is copied to a temporary name and opened from there, leaving the
			// original untouched.
			string sTempFile = frmControlPanel.TempElementName(this.gxElement);
			try
			{
				if (versionElement.Target != null)
				{
					versionElement.Target.ConnectUNC(this.frmMain.Handle, true);
				}
				this.gxElement.CopyTo(versionElement.dModifiedUtc, sTempFile, versionElement.Target);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, string.Format(FKControlPanel.Strings.Restore_CopyFailed, this.gxElement.Filename, sTempFile, ex.Message), FKControlPanel.Strings.Restore_CopyFailed2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				// Returning here skips opening a file that was not written. The finally block
				// still disconnects before the method leaves.
				return;
			}
			finally
			{
				if (versionElement.Target != null)
				{
					versionElement.Target.DisconnectUNC();
				}
			}
			// The file is opened only after the copy has succeeded and the share has been
			// disconnected.
			frmControlPanel.OpenFile(sTempFile);
		}

		private void frmRecoverVersion_Load(object sender, EventArgs e)
		{
			// After the date sort the top row is the newest version, and the constructor always
			// adds at least one row.
			this.listView1.TopItem.Selected = true;
		}

		/// <summary>
		/// Keeps the three action buttons in step with whether the selected row is locked. Clearing
		/// the selection leaves them as they were.
		/// </summary>
		private void listView1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Outside the reduced edition every row is selectable, and the buttons keep their
			// state.
			if (!this.frmMain.gbIsFKLite || this.listView1.SelectedItems.Count == 0)
			{
				return;
			}
			ListViewItem listViewItem = this.listView1.SelectedItems[0];
			frmRecoverVersion.VersionElement versionElement = (frmRecoverVersion.VersionElement)listViewItem.Tag;
			if (versionElement.bCannotSelect)
			{
				// The warning appears at most once per dialog. Later locked rows only disable the
				// buttons.
				if (!this.bLiteWarning)
				{
					this.bLiteWarning = true;
					string text = string.Format(FKControlPanel.Strings.LiteWarning, new object[]
					{
						4,
						Branding.LiteProductName,
						Branding.ProductURL,
						Branding.ProfessionalProductName
					});
					MessageBox.Show(this, text, FKControlPanel.Strings.LiteWarning2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				// The buttons stay disabled until an unlocked row is selected, which turns them
				// back on below.
				this.btnCopy.Enabled = false;
				this.btnOpen.Enabled = false;
				this.btnRestore.Enabled = false;
			}
			else
			{
				this.btnCopy.Enabled = true;
				this.btnOpen.Enabled = true;
				this.btnRestore.Enabled = true;
			}
		}
	}
}
