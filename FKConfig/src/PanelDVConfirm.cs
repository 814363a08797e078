/*
 * Shows a read-only summary of the Data Vault in frmMain.gxTarget. On Next it saves the vault and
 * looks up its TargetID by name, so PanelAskCopy then preselects that vault. A failed save keeps
 * the wizard on this panel with the summary restored.
 */
using System.Data.SQLite;
using System.Windows.Forms;

using EvviRix;
using FKEncryption;
using Settings;

namespace FKConfig {
    public class PanelDVConfirm : ConfigPanel {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtSettings;

        // Required designer variable.
        private System.ComponentModel.IContainer components;

        public PanelDVConfirm(frmFKConfig frmCaller) : base(frmCaller) {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        public override void PanelEnter() {
            base.PanelEnter();
            frmMain.labTitle.Text = Strings.PanelDVConfirm_28_55;
            frmMain.labSubtitle.Text = Strings.PanelDVConfirm_29_56;

            FKTarget targ = frmMain.gxTarget;
            string sEnabled = frmMain.gxTarget.IsEnabled ? Strings.Yes : Strings.No;
            // Each label is left-aligned and padded to 16 characters so the values start in one
            // column; a 4-character label gets 12 trailing spaces.
            string sSettings = string.Format(
                "{0,-16}{1}\r\n{2,-16}{3}\r\n{4,-16}{5}\r\n",
                Strings.PC_1, targ.Name, Strings.PC_2, sEnabled, Strings.PC_3, targ.UriString);
            txtSettings.Text = sSettings;
        }
        public override Control PanelNext() {
            string sSettings = txtSettings.Text;
            // A status text is shown and the form repainted before the save; on failure the
            // earlier summary is put back.
            txtSettings.Text = Strings.PanelDVConfirm_78_69;
            frmMain.Refresh();
            if (FKTargets.SaveTarget(frmMain.gxTarget, true)) {
                MessageBox.Show(string.Format(Strings.PanelDVConfirm_84_70, frmMain.gxTarget.Name), Strings.PanelDVConfirm_85_71, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            } else {
                MessageBox.Show(Strings.PanelDVConfirm_90_72 + FKTargets.gsErrorMessage, Strings.PanelDVConfirm_91_73, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtSettings.Text = sSettings;
                return null;
            }

            // After a successful save, PanelAskDV's choice is reset to radNoDV.
            frmMain.PanelAskDV.radNoDV.Checked = true;

            SQLiteConnection conn = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
            // The saved vault is found by its Name, and the first TargetID returned is used.
            string sSQL = "SELECT TargetID FROM Targets WHERE Name=@name;";
            using (SQLiteCommand cmd = new SQLiteCommand(sSQL, conn)) {
                cmd.Parameters.AddWithValue("@name", frmMain.gxTarget.Name);
                // The scalar is unboxed as long and then narrowed to int, since a boxed value
                // unboxes only to its own type. The nonzero ID makes PanelAskCopy preselect just
                // this vault and the interactive option.
                frmMain.PanelAskCopy.giSelectedTargetID = (int)(long)FKSQLite.FKExecuteScalar(cmd);
            }
            conn.Close();

            base.PanelNext();
            return frmMain.PanelAskCopy;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelDVConfirm));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtSettings = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // txtSettings
            // 
            resources.ApplyResources(this.txtSettings, "txtSettings");
            this.txtSettings.Name = "txtSettings";
            this.txtSettings.ReadOnly = true;
            // 
            // PanelDVConfirm
            // 
            this.Controls.Add(this.txtSettings);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "PanelDVConfirm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    #endregion
    }
}
