/*
 * Lists the backup targets held by the owning form and lets the user add, edit, remove or copy to
 * them, either through dialogs or by running FKConfig.exe beside the application. RefreshTargets
 * is the one path that reloads the owner's target array and rebuilds the list; each row's Tag
 * keeps its index into that array, so later handlers map a selected row back to its target even
 * after the list is sorted. The owner's gbUpdateTargets flag, set after a removal, makes the next
 * repaint of the panel title reload the list. DDS targets are shaded grey and cannot be edited or
 * removed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using EvviRix;

namespace FKControlPanel
{
	public class PanelTargets : FKPanel.FKPanel
	{
		private Label labDVs;
		private Button btnEdit;
		private Button btnAdd;
		private Button btnRemove;
		private ListView ListView1;
		private ColumnHeader columnHeader1;
		private ColumnHeader columnHeader2;
		private System.ComponentModel.IContainer components;
        private Button btnCopy;
		/// <summary>
		/// Owning form whose gaTargets array and flags this panel reads and updates; every row Tag
		/// indexes gaTargets.
		/// </summary>
		private frmControlPanel frmMain;
        private GroupBox groupBox1;
        private Button btnEncrypt;
        private bool bRefreshCopy = false;

		public PanelTargets( frmControlPanel frmCaller )
		{
			InitializeComponent();

			frmMain = frmCaller;

			// The label's resource text carries a format placeholder, which is filled with the
			// short product name.
			labDVs.Text = string.Format( labDVs.Text, Branding.ShortProductName );
			frmControlPanel.FixToolTipStrings( toolTip1, this );
			// This clears the two rows the designer loads from resources and puts in the real
			// targets.
			RefreshTargets();

		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// This method opens up the Add Target/Edit Target Dialog.
		/// </summary>
		private void AddTarget( FKTarget xTarget )
		{
			frmAddTarget frmAT = new frmAddTarget(frmMain, xTarget);
			// On Dialog Close, Refresh the Targets
			frmAT.ShowDialog();
			// Reload after the dialog closes, because it may have changed the target list.
			RefreshTargets();
		}

		private void btnAdd_Click(object sender, EventArgs e)
		{

            // Without the configuration tool nothing can be added, so warn and stop before
            // minimising the main window.
            if (!File.Exists(Path.Combine(Application.StartupPath, "FKConfig.exe")))
            {
                MessageBox.Show(this, Strings.PanelTargets_661, Strings.PanelTargets_662, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            frmMain.WindowState = FormWindowState.Minimized;

            Process proc = Process.Start(Path.Combine(Application.StartupPath, "FKConfig.exe"), "-New");
            // WaitForExit blocks the UI thread until the tool exits, so the panel does not repaint
            // in the meantime.
            proc.WaitForExit();

            frmMain.WindowState = FormWindowState.Normal;
            RefreshTargets();
		}

		private void btnEdit_Click(object sender, EventArgs e)
		{
            if (!btnEdit.Enabled)
                return;

            if (ListView1.SelectedIndices.Count == 0)
                return;

            // Tag holds the index into gaTargets, not the row position, since sorting reorders the
            // rows.
            int iIndex = (int)ListView1.Items[ListView1.SelectedIndices[0]].Tag;
            
            AddTarget(frmMain.gaTargets[iIndex]);
		}

        private void btnRemove_Click(object sender, EventArgs e)
        {
            if (!btnRemove.Enabled)
                return;

            if (ListView1.SelectedIndices.Count == 0)
                return;

            DialogResult dr;

            // Read before the box: its repaint of the title reloads the list, which drops the selection.
            int iIndex = (int)ListView1.Items[ListView1.SelectedIndices[0]].Tag;

            dr = MessageBox.Show(this, Strings.PanelTargets_663, Strings.PanelTargets_664, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

            if (dr != DialogResult.OK)
                return;

            if (!FKTargets.DeleteTarget(frmMain.gaTargets[iIndex]))
            {
                MessageBox.Show(this, Strings.PanelTargets_665 + FKTargets.gsErrorMessage, Strings.PanelTargets_666);
            }

            // Set even when the delete fails, so a later title repaint reloads the list again.
            frmMain.gbUpdateTargets = true;
			
            RefreshTargets();
        }

		private void ListView1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (ListView1.SelectedIndices.Count == 0)
				return;

            int iIndex = ListView1.SelectedIndices[0];
            // Disable both first, so a row that is not an int-tagged target or is a DDS target
            // leaves them off.
            btnRemove.Enabled = btnEdit.Enabled = false;

			// Normal Target (not Temporary)
			if( ListView1.Items[iIndex].Tag.GetType() == typeof( System.Int32 ) )
			{
				iIndex = (int)( ListView1.Items[iIndex].Tag );
				if( ( frmMain.gaTargets[iIndex].Options & FKTarget.FKT_OPTION.DDS ) == 0 )
				{
					// Edit and remove follow btnAdd, so a cleanup node or a policy that blocks
					// changes also blocks them.
					btnRemove.Enabled = btnAdd.Enabled;
					btnEdit.Enabled = btnAdd.Enabled;
				}
			}
			
		}

		/// <summary>
		/// This function gets the Targets and places them within the ListView.
		/// 
		/// It also grays out the removal of the DDS temporary target.
		/// </summary>
		private void RefreshTargets()
		{
			string[] sTarget = null;

			frmMain.FKCP_GetTargets();
            btnAdd.Enabled = !frmMain.gbIsServerCleanupNode && FKEnterprise.PolicyAllowsChanges("backuplocationpolicy");
            btnCopy.Enabled = (frmMain.gaTargets.Length > 0 && !frmMain.gbIsServerCleanupNode && FKEnterprise.PolicyAllowsChanges("copytobackuplocation"));

            // Sorting stays off while rows are added, and switching to Ascending afterwards sorts
            // the whole list once by its first column.
            ListView1.Sorting = SortOrder.None;
            ListView1.BeginUpdate();
            ListView1.Items.Clear();
            for (int i = 0; i < frmMain.gaTargets.Length; i++)
            {

                FKTarget gTarget = frmMain.gaTargets[i];
                sTarget = new string[]
                            {
                                gTarget.ToString(),
                                gTarget.PathToComputer,
                                gTarget.UserName
                            };
                ListViewItem liTemp = new ListViewItem(sTarget);
                // The index is stored before sorting, so it stays valid whatever position the row
                // ends up in.
                liTemp.Tag = i;

                if ((frmMain.gaTargets[i].Options & FKTarget.FKT_OPTION.DDS) != 0)
                    liTemp.BackColor = Color.Gainsboro;

                ListView1.Items.Add(liTemp);
            }

            ListView1.EndUpdate();
            ListView1.Sorting = SortOrder.Ascending;

            // Clearing the items dropped any selection, so nothing can be edited or removed until
            // a row is picked again.
            btnRemove.Enabled = false;
            btnEdit.Enabled = false;
            this.Refresh();
		}

		private void ListView1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Enter acts like a double-click and edits the selected target.
			if ( e.KeyChar == '\r' )
				btnEdit_Click( null, null );
		}

        private void btnCopy_Click(object sender, EventArgs e)
        {
            if (!File.Exists(Path.Combine(Application.StartupPath, "FKConfig.exe")))
            {
                MessageBox.Show(this, Strings.PanelTargets_661, Strings.PanelTargets_662, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            frmMain.WindowState = FormWindowState.Minimized;

            Process proc = new Process();
            proc.StartInfo.FileName = Path.Combine(Application.StartupPath, "FKConfig.exe");
            proc.StartInfo.Arguments = "-Copy";
            
            // A selected row names its target; with no selection and just one target, that target
            // is used; otherwise "-Copy" goes without an ID, e.g. three targets and none selected.
            if ( ListView1.SelectedIndices.Count > 0 )
            {
                ListViewItem item = ListView1.SelectedItems[0];
                if( item != null && item.Tag != null && item.Tag.GetType().Equals( typeof( System.Int32 ) ) )
                {
                    int index = (int)item.Tag;
                    if (index >= 0 && index < frmMain.gaTargets.Length)
                    {
                        FKTarget Target = frmMain.gaTargets[index];
                        proc.StartInfo.Arguments = "-Copy " + Target.TargetID;
                    }
                }
            }
            else if (frmMain.gaTargets.Length == 1)
            {
                proc.StartInfo.Arguments = "-Copy " + frmMain.gaTargets[0].TargetID;
            }
            proc.Start();

            // Polling with DoEvents keeps the panel painting while the tool runs, unlike the
            // WaitForExit in btnAdd_Click.
            while (!proc.HasExited)
            {
                Thread.Sleep(250);
                Application.DoEvents();
            }

            // Unlike add and remove, the list is not reloaded here after the tool exits.
            frmMain.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Wired to the title label's Paint event, so targets reload when the title repaints after
        /// something changed them (the only time RefreshTargets reads them again). The flag stops
        /// RefreshTargets' own Refresh call from re-entering here; under Mono that Refresh paints
        /// the title again afterwards, so an unconditional reload repainted without end.
        /// </summary>
        private void btnCopy_Paint(object sender, PaintEventArgs e)
        {
            if (bRefreshCopy || !frmMain.gbUpdateTargets)
                return;
            // Raised before RefreshTargets so its own Refresh, which paints the title again,
            // returns early here.
            bRefreshCopy = true;
            RefreshTargets();
            bRefreshCopy = false;
        }

        private void btnEncrypt_Click(object sender, EventArgs e)
        {
            frmEncryption dlg = new frmEncryption(frmMain);
            dlg.ShowDialog(this);

        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelTargets));
            this.labDVs = new System.Windows.Forms.Label();
            this.btnEdit = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.ListView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.btnCopy = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnEncrypt = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labPanelTitle
            // 
            resources.ApplyResources(this.labPanelTitle, "labPanelTitle");
            this.labPanelTitle.Paint += new System.Windows.Forms.PaintEventHandler(this.btnCopy_Paint);
            // 
            // labDVs
            // 
            resources.ApplyResources(this.labDVs, "labDVs");
            this.labDVs.Name = "labDVs";
            // 
            // btnEdit
            // 
            resources.ApplyResources(this.btnEdit, "btnEdit");
            this.btnEdit.Name = "btnEdit";
            this.helpProvider1.SetShowHelp(this.btnEdit, ((bool)(resources.GetObject("btnEdit.ShowHelp"))));
            this.btnEdit.Tag = "T";
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnAdd
            // 
            resources.ApplyResources(this.btnAdd, "btnAdd");
            this.btnAdd.Name = "btnAdd";
            this.helpProvider1.SetShowHelp(this.btnAdd, ((bool)(resources.GetObject("btnAdd.ShowHelp"))));
            this.btnAdd.Tag = "T";
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnRemove
            // 
            resources.ApplyResources(this.btnRemove, "btnRemove");
            this.btnRemove.Name = "btnRemove";
            this.helpProvider1.SetShowHelp(this.btnRemove, ((bool)(resources.GetObject("btnRemove.ShowHelp"))));
            this.btnRemove.Tag = "T";
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // ListView1
            // 
            this.ListView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                this.columnHeader1,
                                this.columnHeader2});
            this.ListView1.FullRowSelect = true;
            this.ListView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ListView1.HideSelection = false;
            this.ListView1.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
                                ((System.Windows.Forms.ListViewItem)(resources.GetObject("ListView1.Items"))),
                                ((System.Windows.Forms.ListViewItem)(resources.GetObject("ListView1.Items1")))});
            resources.ApplyResources(this.ListView1, "ListView1");
            this.ListView1.MultiSelect = false;
            this.ListView1.Name = "ListView1";
            this.ListView1.ShowItemToolTips = true;
            this.ListView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.ListView1.Tag = "WH";
            this.ListView1.UseCompatibleStateImageBehavior = false;
            this.ListView1.View = System.Windows.Forms.View.Details;
            this.ListView1.DoubleClick += new System.EventHandler(this.btnEdit_Click);
            this.ListView1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.ListView1_KeyPress);
            this.ListView1.SelectedIndexChanged += new System.EventHandler(this.ListView1_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // btnCopy
            // 
            resources.ApplyResources(this.btnCopy, "btnCopy");
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.ListView1);
            this.groupBox1.Controls.Add(this.btnRemove);
            this.groupBox1.Controls.Add(this.btnEdit);
            this.groupBox1.Controls.Add(this.btnAdd);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.helpProvider1.SetShowHelp(this.groupBox1, ((bool)(resources.GetObject("groupBox1.ShowHelp"))));
            this.groupBox1.TabStop = false;
            // 
            // btnEncrypt
            // 
            resources.ApplyResources(this.btnEncrypt, "btnEncrypt");
            this.btnEncrypt.Name = "btnEncrypt";
            this.btnEncrypt.UseVisualStyleBackColor = true;
            this.btnEncrypt.Click += new System.EventHandler(this.btnEncrypt_Click);
            // 
            // PanelTargets
            // 
            this.Controls.Add(this.btnEncrypt);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.labDVs);
            this.Controls.Add(this.groupBox1);
            this.Name = "PanelTargets";
            this.Controls.SetChildIndex(this.groupBox1, 0);
            this.Controls.SetChildIndex(this.labDVs, 0);
            this.Controls.SetChildIndex(this.btnCopy, 0);
            this.Controls.SetChildIndex(this.labPanelTitle, 0);
            this.Controls.SetChildIndex(this.btnEncrypt, 0);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

    }
}
