/*
 * A dialog that rebuilds file lists, either for the local repository or for one data vault target
 * chosen from a list. The constructor shows when the repository's FileList.txt was last written.
 * It then reads targets from the Policies database and lists each one with the time stamp of its
 * compressed list file. Both rescan buttons go through the local RescanVault helper, which
 * disables the buttons, calls FKSync.RescanVault with bAbort passed by reference, and stores the
 * result in bRescanned. Closing sets bAbort and returns DialogResult.OK when bRescanned is true. A
 * vault rescan connects the target's UNC share first and always disconnects it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data.SQLite;
using System.Windows.Forms;
using System.IO;
using EvviRix;

namespace FKControlPanel
{
    public class frmRescanRepository : Form
    {
        /// <summary>
        /// Holds the result of the most recent FKSync.RescanVault call only; each later rescan
        /// overwrites it.
        /// </summary>
        private bool              bRescanned;
        /// <summary>
        /// Passed by reference into FKSync.RescanVault; btnClose_Click sets it to true.
        /// </summary>
        private bool              bAbort;
        /// <summary>
        /// Filled once in the constructor; UpdateDVFileLists builds the list view from it.
        /// </summary>
        private FKTarget[]        axTargets;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnRescan;
        private System.Windows.Forms.ProgressBar progressRepository;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label labRepositoryTime;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ListView listTargets;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ProgressBar progressDVScan;
        private System.Windows.Forms.Button btnRescanDV;
        private System.Windows.Forms.Label label4;

        #region "Initialization"

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmRescanRepository));
            this.btnClose = new System.Windows.Forms.Button();
            this.btnRescan = new System.Windows.Forms.Button();
            this.progressRepository = new System.Windows.Forms.ProgressBar();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labRepositoryTime = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.btnRescanDV = new System.Windows.Forms.Button();
            this.progressDVScan = new System.Windows.Forms.ProgressBar();
            this.listTargets = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnRescan
            // 
            resources.ApplyResources(this.btnRescan, "btnRescan");
            this.btnRescan.Name = "btnRescan";
            this.btnRescan.UseVisualStyleBackColor = true;
            this.btnRescan.Click += new System.EventHandler(this.btnRescan_Click);
            // 
            // progressRepository
            // 
            resources.ApplyResources(this.progressRepository, "progressRepository");
            this.progressRepository.Name = "progressRepository";
            this.progressRepository.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.labRepositoryTime);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.progressRepository);
            this.groupBox1.Controls.Add(this.btnRescan);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // labRepositoryTime
            // 
            resources.ApplyResources(this.labRepositoryTime, "labRepositoryTime");
            this.labRepositoryTime.Name = "labRepositoryTime";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.btnRescanDV);
            this.groupBox2.Controls.Add(this.progressDVScan);
            this.groupBox2.Controls.Add(this.listTargets);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // btnRescanDV
            // 
            resources.ApplyResources(this.btnRescanDV, "btnRescanDV");
            this.btnRescanDV.Name = "btnRescanDV";
            this.btnRescanDV.UseVisualStyleBackColor = true;
            this.btnRescanDV.Click += new System.EventHandler(this.btnRescanExternal_Click);
            // 
            // progressDVScan
            // 
            resources.ApplyResources(this.progressDVScan, "progressDVScan");
            this.progressDVScan.Name = "progressDVScan";
            this.progressDVScan.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // listTargets
            // 
            this.listTargets.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listTargets.FullRowSelect = true;
            this.listTargets.HideSelection = false;
            resources.ApplyResources(this.listTargets, "listTargets");
            this.listTargets.MultiSelect = false;
            this.listTargets.Name = "listTargets";
            this.listTargets.UseCompatibleStateImageBehavior = false;
            this.listTargets.View = System.Windows.Forms.View.Details;
            this.listTargets.SelectedIndexChanged += new System.EventHandler(this.listTargets_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label3);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // frmRescanRepository
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmRescanRepository";
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #region "Constructors / Destructors"

        public frmRescanRepository(frmControlPanel frmCtrlPanel)
        {
            InitializeComponent();
            Icon = Branding.Logo;

            /// Update repository scan time
            string               sRepositoryPath;
            string               sBackup;
            FileInfo             info;

            sRepositoryPath = FKPurge.GetFKRepository();
            sBackup = Path.Combine(sRepositoryPath, "FileList.txt");
            info = new FileInfo(sBackup);
            if (info.Exists)
            {
                labRepositoryTime.Text = string.Format(Strings.Rescan_RepositoryTime, info.LastWriteTime.ToString("g"));
            }
            else
            {
                labRepositoryTime.Text = Strings.Restore_NotAvailable;
            }

            /// Update Data Vaults file list
            SQLiteConnection     xConn;
            // Passed by reference to GetTargets, starting at the current time; its value after the
            // call is not used here.
            DateTime             dLower = DateTime.Now;

            xConn = null;
            try
            {
                xConn = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
                FKTargets.GetTargets(out axTargets, xConn, false, ref dLower);
                UpdateDVFileLists();
            }
            catch (Exception)
            {
                // If opening the database or reading targets fails, the dialog still opens, with
                // an empty target list.
                return;
            }
            finally
            {
                // Closed in every case because the connection is only needed to load the targets.
                if (xConn != null)
                    xConn.Close();
            }           
            return;

        }

        #endregion

        #region "Window Events"

        private void btnClose_Click(object sender, EventArgs e)
        {
            bAbort = true;

            // The Close button's DialogResult is Cancel, so the caller sees OK only when the last
            // rescan returned true.
            if (bRescanned)
            {
                DialogResult = DialogResult.OK;
            }

            Close();
        }

        #endregion

        #region "Helpers (local)"

        private void btnRescan_Click(object sender, EventArgs e)
        {
            string sRepositoryPath = FKPurge.GetFKRepository();
            if (!Directory.Exists(sRepositoryPath))
            {
                MessageBox.Show(Strings.Restore_NotAvailable, "",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // A repository rescan passes no target and false for bIncludeOFP, unlike the vault
                // rescan.
                RescanVault(sRepositoryPath, null, progressRepository, "FileList.txt", false);
                string sBackup = Path.Combine(sRepositoryPath, "FileList.txt");
                FileInfo info = new FileInfo(sBackup);
                // The time stamp is read again from FileList.txt so the label shows the result of
                // this rescan.
                labRepositoryTime.Text = string.Format(Strings.Rescan_RepositoryTime, info.LastWriteTime.ToString("g"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("INTERNAL ERROR - Unhandled exception: " + ex.ToString());
            }
            finally
            {
                btnClose.Enabled = true;
                Cursor = Cursors.Default;
            }
            return;
        }

        /// <summary>
        /// Wraps FKSync.RescanVault. The buttons are disabled and a wait cursor is shown for the
        /// length of the call, and everything is turned back on afterwards. If the call throws, the
        /// caller's finally block restores btnClose and the cursor.
        /// </summary>
        private void RescanVault(
            string               sPathToComputer,
            FKTarget             xTarget,
            ProgressBar          xProgress,
            string               sFilelistName,
            bool                 bIncludeOFP)
        {
            btnRescanDV.Enabled = false;
            btnRescan.Enabled = false;
            Cursor = Cursors.WaitCursor;
            bRescanned = FKSync.RescanVault(sPathToComputer, xTarget, xProgress,
                sFilelistName, bIncludeOFP, ref bAbort);
            btnRescanDV.Enabled = true;
            btnRescan.Enabled = true;
            btnClose.Enabled = true;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Rebuilds listTargets with one row per target: its name and the last write time of its
        /// FileList.txt.bz2 in the repository, or a blank time if the file is missing. Each row's
        /// Tag holds its FKTarget. With no targets, the method returns without clearing the list.
        /// </summary>
        private void UpdateDVFileLists()
        {
            ListViewItem          xItem;
            FileInfo              info;
            string                sFile;
            string                sRepositoryPath;

            if (axTargets == null ||
                axTargets.Length == 0)
            {
                return;
            }

            sRepositoryPath = FKPurge.GetFKRepository();
            listTargets.Items.Clear();
            foreach (FKTarget t in axTargets)
            {
                sFile = FKTargets.FilenameForDataVault("FileList.txt.bz2", t.Name);
                sFile = Path.Combine(sRepositoryPath, sFile);

                info = new FileInfo(sFile);
                if (info.Exists)
                {
                    xItem = new ListViewItem(new string[] { t.Name,
                        info.LastWriteTime.ToString("g") });
                    xItem.Tag = t;
                    listTargets.Items.Add(xItem);
                }
                else
                {
                    ListViewItem xNewItem;
                    xNewItem = new ListViewItem(new string[] { t.Name, "" });
                    xNewItem.Tag = t;
                    listTargets.Items.Add(xNewItem);
                }
            }

            // Selecting the only row raises SelectedIndexChanged, which enables btnRescanDV
            // without a click from the user.
            if (listTargets.Items.Count == 1)
                listTargets.Items[0].Selected = true;
            return;
        }

        private void listTargets_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnRescanDV.Enabled = listTargets.SelectedItems.Count > 0;
            return;
        }

        private void btnRescanExternal_Click(object sender, EventArgs e)
        {
            int                   iIndex;
            ListViewItem          xItem;
            FKTarget              xTarget;

            if (listTargets.SelectedItems.Count != 1)
                return;

            // The stored index is used after the list is rebuilt below, so it relies on axTargets
            // keeping its order.
            iIndex = listTargets.SelectedIndices[0];
            xItem = listTargets.Items[iIndex];
            xTarget = (FKTarget) xItem.Tag;

            try
            {
                /// Connect to target drive
                try
                {
                    xTarget.ConnectUNC(Handle, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, String.Format(Strings.Rescan_DVUnavailable, ex.Message),
                        Strings.StatusFailed, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // A failed connection closes the whole dialog. The return runs inside the
                    // outer try, so its finally still calls DisconnectUNC.
                    Close();
                    return;
                }

                /// Start scan
                string               sBackupPath;
                string               sFilelist;

                sBackupPath = Path.Combine(xTarget.PathToComputer, Branding.DirectoryName);
                // The scan writes the uncompressed FileList.txt name for this vault, while
                // UpdateDVFileLists reads the time stamp of the .bz2 name.
                sFilelist = FKTargets.FilenameForDataVault("FileList.txt", xTarget.Name);
                RescanVault(sBackupPath, xTarget, progressDVScan, sFilelist, true);
                UpdateDVFileLists();
                // Restores the selection cleared by rebuilding the list, which also keeps
                // btnRescanDV enabled.
                listTargets.Items[iIndex].Selected = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("INTERNAL ERROR - Unhandled exception: " + ex.ToString());
            }
            finally
            {
                // Disconnects whether or not the share was connected before this click, including
                // after a failed connect.
                xTarget.DisconnectUNC();
                progressDVScan.Visible = false;
                btnClose.Enabled = true;
                Cursor = Cursors.Default;
            }
            return;
        }

        #endregion
    }
}
