/*
 * Lets the user choose which Data Vaults receive the copy. Each target in frmMain.axTargets is
 * shown as a checkable list item, and each check is mirrored into the target's SELECTED option.
 * PanelEnter rebuilds the list and sets up chkIncludeOFP: the box is hidden when the license's
 * gbFKLite flag is set, and otherwise enabled only when an open file policy is enabled. PanelNext
 * moves on to PanelCopyProgress only when some target is selected.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Data.SQLite;

using EvviRix;
using FKEncryption;
using Settings;

namespace FKConfig {
    public class PanelCopySelectDVs : ConfigPanel {
        private System.Windows.Forms.ListView ListView1;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        public System.Windows.Forms.CheckBox chkIncludeOFP;

        // Required designer variable.
        private System.ComponentModel.IContainer components;

        public PanelCopySelectDVs(frmFKConfig frmCaller) : base(frmCaller) {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }
        public override void PanelEnter() {
            base.PanelEnter();

            RefreshTargets();
            frmMain.labTitle.Text = Strings.PanelCopySelectDVs_45_161;
            frmMain.labSubtitle.Text = Strings.PanelCopySelectDVs_46_162;

            // With gbFKLite set, the box is hidden and unchecked, and the policy lookup is
            // skipped.
            if (frmMain.gxLicenses.keyLicKey.gbFKLite) {
                chkIncludeOFP.Enabled = false;
                chkIncludeOFP.Checked = false;
                chkIncludeOFP.Visible = false;
                return;
            }

            List<FKEnterprise.FKEA_OpenFilePolicy> aPolicies;
            FKSync.BuildOFPPolicies(out aPolicies, true);
            // Otherwise the box is enabled only if at least one built policy is enabled; its
            // checked state is left as it was.
            chkIncludeOFP.Enabled = false;
            foreach (FKEnterprise.FKEA_OpenFilePolicy pol in aPolicies) {
                if (pol.Enabled) {
                    chkIncludeOFP.Enabled = true;
                    break;
                }
            }
        }

        public override Control PanelNext() {
            bool anyChecked = false;

            // SELECTED is read from the targets rather than the list, since ItemCheck keeps the
            // two in step.
            for (int idx = 0; idx < frmMain.axTargets.Length; idx++) {
                FKTarget targ = frmMain.axTargets[idx];
                if (targ.IsOptionSet(FKTargets.TARGET_OPTIONS.SELECTED)) {
                    anyChecked = true;
                    break;
                }
            }
            if (!anyChecked) {
                MessageBox.Show(Strings.PanelCopySelectDVs_71_163, Strings.PanelCopySelectDVs_72_164, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning null keeps the wizard on this panel, and base.PanelNext is not called.
                return null;
            }
            base.PanelNext();
            return frmMain.PanelCopyProgress;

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
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelCopySelectDVs));
            this.ListView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.chkIncludeOFP = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // ListView1
            // 
            this.ListView1.CheckBoxes = true;
            this.ListView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.ListView1.HideSelection = false;
            resources.ApplyResources(this.ListView1, "ListView1");
            this.ListView1.Name = "ListView1";
            this.ListView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.ListView1.Tag = "WH";
            this.ListView1.UseCompatibleStateImageBehavior = false;
            this.ListView1.View = System.Windows.Forms.View.Details;
            this.ListView1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.ListView1_ItemCheck);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // chkIncludeOFP
            // 
            resources.ApplyResources(this.chkIncludeOFP, "chkIncludeOFP");
            this.chkIncludeOFP.Checked = true;
            this.chkIncludeOFP.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkIncludeOFP.Name = "chkIncludeOFP";
            this.chkIncludeOFP.UseVisualStyleBackColor = true;
            // 
            // PanelCopySelectDVs
            // 
            this.Controls.Add(this.chkIncludeOFP);
            this.Controls.Add(this.ListView1);
            this.Name = "PanelCopySelectDVs";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    #endregion

        /// <summary>
        /// The sorted list can order items differently from axTargets, so the item's Tag holds its
        /// index there.
        /// </summary>
        private void ListView1_ItemCheck(object sender, ItemCheckEventArgs e) {
            FKTarget targ = frmMain.axTargets[(int)ListView1.Items[e.Index].Tag];

            // NewValue is the state about to be applied; assigning CurrentValue back cancels the
            // check.
            if (e.NewValue == CheckState.Checked) {
                if (!targ.IsEnabled) {
                    e.NewValue = e.CurrentValue;
                    MessageBox.Show(frmMain, Strings.DVDisabled, Strings.DVDisabled2, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (targ.IsOptionSet(FKTargets.TARGET_OPTIONS.REMOVED)) {
                    e.NewValue = e.CurrentValue;
                    MessageBox.Show(frmMain, Strings.DVRemoved, Strings.DVRemoved2, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                targ.OptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
            } else {
                // Unchecking always clears SELECTED, whatever the target's state.
                targ.OptionClear(FKTargets.TARGET_OPTIONS.SELECTED);
            }
        }
        /// <summary>
        /// Adds one item per target, checked from its SELECTED option, with Tag set to the target's
        /// index in axTargets.
        /// </summary>
        private void RefreshTargets() {
            ListView1.Items.Clear();
            for (int i = 0; i < frmMain.axTargets.Length; i++) {
                FKTarget targ = frmMain.axTargets[i];
                ListViewItem li = new ListViewItem(targ.ToString());
                li.Checked = targ.IsOptionSet(FKTargets.TARGET_OPTIONS.SELECTED);
                li.Tag = i;
                ListView1.Items.Add(li);
            }
            // Ascending sort orders items by text, which is why the Tag, not the list position,
            // identifies the target.
            ListView1.Sorting = SortOrder.Ascending;
        }
    }
}
