/*
 * Decides whether the copy to Data Vaults runs in the background or interactively, and marks which
 * vaults the copy will use. PanelEnter checks enterprise policy, loads the targets from the
 * Policies database and records the current user in PrimaryUsers. It then sets the SELECTED option
 * on targets and hands the array to the main form through frmMain.axTargets. giSelectedTargetID is
 * set by PanelDVConfirm before this panel is shown, and it narrows the selection to that one
 * target. PanelNext then goes to PanelCopySelectDVs for an interactive copy, or straight to
 * FullDone otherwise.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Data.SQLite;

using EvviRix;
using FKEncryption;
using Settings;

namespace FKConfig {
    public class PanelAskCopy : ConfigPanel {
        private System.Windows.Forms.Label labDescription;
        private System.Windows.Forms.Label labBackground;
        private System.Windows.Forms.Label labInteractive;
        /// <summary>
        /// Public so PanelCopyConfirm can reset the choice to background when it moves on.
        /// </summary>
        public System.Windows.Forms.RadioButton radCopyInBackground;
        public System.Windows.Forms.RadioButton radCopyInteractively;
        private System.Windows.Forms.PictureBox pictureBox1;

        // Required designer variable.
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Target ID stored by PanelDVConfirm after it saves a vault. Zero means none, and any
        /// nonzero value preselects the interactive option.
        /// </summary>
        public int giSelectedTargetID;

        public PanelAskCopy(frmFKConfig frmCaller) : base(frmCaller) {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }
        public override void PanelEnter() {
            base.PanelEnter();

            frmMain.btnBack.Enabled = false;
            labBackground.Text = string.Format(labBackground.Text, Branding.ShortProductName);
            labDescription.Text = string.Format(labDescription.Text, Branding.ShortProductName);
            frmMain.labTitle.Text = Strings.PanelAskCopy_34_48;
            frmMain.labSubtitle.Text = Strings.PanelAskCopy_35_49;
            frmMain.Refresh();

            // When policy forbids changing this setting, background is forced and the wizard
            // advances at once, so the user never chooses here; frmMain.axTargets is not updated
            // on this path.
            if (!FKEnterprise.PolicyAllowsChanges("copytobackuplocation")) {
                MessageBox.Show(Strings.PanelAskCopy_54_51, Strings.PanelAskCopy_55_52, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                radCopyInBackground.Checked = true;
                frmMain.btnNext_Click(null, null);
                return;
            }
            radCopyInteractively.Checked = giSelectedTargetID != 0;

            FKTarget[] axTargets;
            // The list is split at its first comma below into the user SID and the group SIDs;
            // UserInfo parses it for the group check in the marking loop.
            string sUserSIDs = FKTargets.BuildSIDList();

            UserInfo UserSIDs = new UserInfo(sUserSIDs);
            SQLiteConnection mySQLconnection = null;
            try {
                // An open failure ends PanelEnter with a message, leaving the radio buttons as set
                // above and axTargets unchanged.
                mySQLconnection = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
            } catch (Exception ex) {
                MessageBox.Show("Failed to connect to the database: " + ex.Message, "Database failed");
                return;
            }
            try {
                DateTime dTargetLastChange = DateTime.Now;
                // A failed read goes back one panel; the return inside the try still runs the
                // finally that closes the connection.
                if (!FKTargets.GetTargets(out axTargets, mySQLconnection, false, ref dTargetLastChange)) {
                    MessageBox.Show(Strings.PanelAskCopy_47_50 + FKTargets.gsErrorMessage);
                    frmMain.btnBack_Click(null, null);
                    return;
                }
                // With no targets there is nothing to pick interactively, so background is chosen
                // and the wizard moves on.
                if (axTargets.Length == 0) {
                    radCopyInBackground.Checked = true;
                    frmMain.btnNext_Click(null, null);
                    return;
                }

                int iDelim = sUserSIDs.IndexOf(',');
                // The row is written only when the first comma is at index 1 to 254. For example,
                // "A,B,C" stores usersid "A" and groupsids ",B,C", comma included.
                if (iDelim > 0 && iDelim < 255) {
                    string sLastLogon = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    string sSQL = "REPLACE INTO PrimaryUsers VALUES (@lastlogon,@usersid,@groupsids)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sSQL, mySQLconnection)) {
                        cmd.Parameters.AddWithValue("@lastlogon", sLastLogon);
                        cmd.Parameters.AddWithValue("@usersid", sUserSIDs.Substring(0, iDelim));
                        cmd.Parameters.AddWithValue("@groupsids", sUserSIDs.Substring(iDelim));
                        // A failure writing this row is swallowed so it never stops the wizard.
                        try {
                            FKSQLite.FKExecuteNonQuery(cmd);
                        } catch {
                        }
                    }
                }
            } finally {
                mySQLconnection.Close();
            }

            // Mark all to be copied if not disallowed
            for (int i = 0; i < axTargets.Length; i++) {
                FKTarget targ = axTargets[i];
                // With a preselected ID, only the matching target gets SELECTED, with no enabled,
                // removed or group checks, and the loop stops there; other targets keep the
                // options they were loaded with.
                if (giSelectedTargetID > 0) {
                    if (giSelectedTargetID != targ.TargetID) {
                        continue;
                    }
                    targ.OptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
                    break;
                }
                // Disabled or removed targets are skipped without touching SELECTED.
                if (!(targ.IsEnabled && !targ.IsOptionSet(FKTargets.TARGET_OPTIONS.REMOVED))) {
                    continue;
                }
                // Without USER_UNAVAIL a target is selected for every user.
                if (targ.IsOptionClear(FKTargets.TARGET_OPTIONS.USER_UNAVAIL)) {
                    targ.OptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
                    continue;
                }
                targ.OptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
                // With USER_UNAVAIL set, a target stays selected unless USER_GROUPS restricts it.
                // With USER_GROUPS it is selected only if one of its group SIDs is among the
                // user's groups, e.g. target {G1,G2} and user {G2} selects it.
                if (targ.IsOptionClear(FKTargets.TARGET_OPTIONS.USER_GROUPS)) {
                    continue;
                }
                if (targ.GroupSIDs.Count == 0) {
                    // USER_GROUPS with an empty group list aborts the panel with an exception.
                    throw new Exception("Internal error - Data Vault with USER_GROUPS but no groups");
                }
                targ.OptionClear(FKTargets.TARGET_OPTIONS.SELECTED);
                foreach (string sGroupSID in targ.GroupSIDs) {
                    if (UserSIDs.GroupSIDs.Contains(sGroupSID)) {
                        targ.OptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
                    }
                }
            }
            // PanelCopySelectDVs and PanelCopyConfirm read the SELECTED marks from this array.
            frmMain.axTargets = axTargets;
        }
        public override Control PanelNext() {
            base.PanelNext();
            // A background copy skips vault selection and confirmation and ends the wizard.
            if (radCopyInBackground.Checked) {
                return frmMain.FullDone;
            }
            return frmMain.PanelCopySelectDVs;

        }
    #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelAskCopy));
            this.labDescription = new System.Windows.Forms.Label();
            this.labBackground = new System.Windows.Forms.Label();
            this.labInteractive = new System.Windows.Forms.Label();
            this.radCopyInBackground = new System.Windows.Forms.RadioButton();
            this.radCopyInteractively = new System.Windows.Forms.RadioButton();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // labDescription
            // 
            resources.ApplyResources(this.labDescription, "labDescription");
            this.labDescription.Name = "labDescription";
            // 
            // labBackground
            // 
            resources.ApplyResources(this.labBackground, "labBackground");
            this.labBackground.Name = "labBackground";
            // 
            // labInteractive
            // 
            resources.ApplyResources(this.labInteractive, "labInteractive");
            this.labInteractive.Name = "labInteractive";
            // 
            // radCopyInBackground
            // 
            this.radCopyInBackground.Checked = true;
            resources.ApplyResources(this.radCopyInBackground, "radCopyInBackground");
            this.radCopyInBackground.Name = "radCopyInBackground";
            this.radCopyInBackground.TabStop = true;
            // 
            // radCopyInteractively
            // 
            resources.ApplyResources(this.radCopyInteractively, "radCopyInteractively");
            this.radCopyInteractively.Name = "radCopyInteractively";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // PanelAskCopy
            // 
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.labDescription);
            this.Controls.Add(this.labBackground);
            this.Controls.Add(this.labInteractive);
            this.Controls.Add(this.radCopyInBackground);
            this.Controls.Add(this.radCopyInteractively);
            this.Name = "PanelAskCopy";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    #endregion
    }
}
