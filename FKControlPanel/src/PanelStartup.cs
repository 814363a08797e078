/*
 * A start page that shows one icon button with a caption for each control-panel entry that has a
 * registered panel, using the fixed slots btnNormal0–6 and labNormal0–6. InitDisplay fills these
 * slots from the caller form's icon list and panel table. Clicking a filled button shows the
 * caller's list view, selects the matching item and hides this panel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EvviRix;
using FKPanel;

namespace FKControlPanel
{
    public class PanelStartup : FKPanel.FKPanel
    {
        private System.Windows.Forms.Label labNormal0;
        private System.Windows.Forms.Label labNormal1;
        private System.Windows.Forms.Label labNormal2;
        private System.Windows.Forms.Label labNormal3;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnNormal0;
        private System.Windows.Forms.Button btnNormal1;
        private System.Windows.Forms.Button btnNormal2;
        private System.Windows.Forms.Button btnNormal3;
        private System.Windows.Forms.Button btnNormal4;
        private System.Windows.Forms.Label labNormal4;
        private System.Windows.Forms.Label labNormal5;
        private System.Windows.Forms.Label labNormal6;
        private System.Windows.Forms.Button btnNormal5;
        private System.Windows.Forms.Button btnNormal6;
        private frmControlPanel frmMain;

        public PanelStartup(frmControlPanel frmCaller)
        {
            InitializeComponent();
            // frmMain must be assigned before InitDisplay runs, because InitDisplay reads its icon
            // array and panel table.
            frmMain = frmCaller;
            labPanelTitle.Text = Branding.ShortProductName + " " + Strings.PanelSplash_654.Trim();
            InitDisplay();
        }

        public void InitDisplay()
        {
            foreach (Control ctl in Controls)
            {
                // Hiding every slot first means a repeated call leaves no stale buttons from an
                // earlier fill.
                if (ctl.Name.StartsWith("btnNormal") || ctl.Name.StartsWith("labNormal")) ctl.Visible = false;
            }
            int items = frmMain.gaIcons.Length;
            // The slot number is the icon's position in gaIcons, so skipped icons leave gaps, and
            // with nine icons the entries at positions 7 and 8 find no controls and are not shown.
            for(int is1=0; is1 < items; is1++)
            {
                ListViewItem lvi = frmMain.gaIcons[is1];
                string sTag = (string)lvi.Tag;
                if (frmMain.hashPanels.ContainsKey(sTag))
                {
                    FKPanel.FKPanel panel = (FKPanel.FKPanel)frmMain.hashPanels[sTag];
                    string sButtonName = "btnNormal" + is1.ToString();
                    string sLabelName = "labNormal" + is1.ToString();
                    Button btn = (Button)FindControl(sButtonName);
                    Label lab = (Label)FindControl(sLabelName);
                    if (btn != null && lab != null)
                    {
                        btn.Image = lvi.ImageList.Images[lvi.ImageIndex];
                        btn.Visible = true;
                        lab.Text = lvi.Text;
                        lab.TabIndex = btn.TabIndex;
                        lab.Visible = true;
                        // The Tag holds the item's index in its ListView rather than the slot
                        // number, and Button_Click uses it to choose the list item.
                        btn.Tag = lvi.Index;
                    }
                }
            }
        }

        /// <summary>
        /// Searches only the panel's direct child controls and returns null when no name matches.
        /// </summary>
        private Control FindControl(string sName)
        {
            foreach (Control ctrl in Controls)
            {
                if (ctrl.Name == sName) return ctrl;
            }
            return null;
        }
        #region Component Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Owned components are released only on an explicit Dispose, not when disposing is
            // false.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelStartup));
            this.labNormal0 = new System.Windows.Forms.Label();
            this.labNormal1 = new System.Windows.Forms.Label();
            this.labNormal2 = new System.Windows.Forms.Label();
            this.labNormal3 = new System.Windows.Forms.Label();
            this.labNormal5 = new System.Windows.Forms.Label();
            this.labNormal6 = new System.Windows.Forms.Label();
            this.btnNormal0 = new System.Windows.Forms.Button();
            this.btnNormal1 = new System.Windows.Forms.Button();
            this.btnNormal2 = new System.Windows.Forms.Button();
            this.btnNormal3 = new System.Windows.Forms.Button();
            this.btnNormal5 = new System.Windows.Forms.Button();
            this.btnNormal6 = new System.Windows.Forms.Button();
            this.btnNormal4 = new System.Windows.Forms.Button();
            this.labNormal4 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labPanelTitle
            // 
            resources.ApplyResources(this.labPanelTitle, "labPanelTitle");
            // 
            // labNormal0
            // 
            resources.ApplyResources(this.labNormal0, "labNormal0");
            this.labNormal0.Name = "labNormal0";
            // 
            // labNormal1
            // 
            resources.ApplyResources(this.labNormal1, "labNormal1");
            this.labNormal1.Name = "labNormal1";
            // 
            // labNormal2
            // 
            resources.ApplyResources(this.labNormal2, "labNormal2");
            this.labNormal2.Name = "labNormal2";
            // 
            // labNormal3
            // 
            resources.ApplyResources(this.labNormal3, "labNormal3");
            this.labNormal3.Name = "labNormal3";
            // 
            // labNormal5
            // 
            resources.ApplyResources(this.labNormal5, "labNormal5");
            this.labNormal5.Name = "labNormal5";
            // 
            // labNormal6
            // 
            resources.ApplyResources(this.labNormal6, "labNormal6");
            this.labNormal6.Name = "labNormal6";
            // 
            // btnNormal0
            // 
            resources.ApplyResources(this.btnNormal0, "btnNormal0");
            this.btnNormal0.ForeColor = System.Drawing.SystemColors.Control;
            this.btnNormal0.Name = "btnNormal0";
            this.btnNormal0.Click += new System.EventHandler(Button_Click);
            // 
            // btnNormal1
            // 
            resources.ApplyResources(this.btnNormal1, "btnNormal1");
            this.btnNormal1.ForeColor = System.Drawing.SystemColors.Control;
            this.btnNormal1.Name = "btnNormal1";
            this.btnNormal1.Click += new System.EventHandler(Button_Click);
            // 
            // btnNormal2
            // 
            resources.ApplyResources(this.btnNormal2, "btnNormal2");
            this.btnNormal2.ForeColor = System.Drawing.SystemColors.Control;
            this.btnNormal2.Name = "btnNormal2";
            this.btnNormal2.Click += new System.EventHandler(Button_Click);
            // 
            // btnNormal3
            // 
            resources.ApplyResources(this.btnNormal3, "btnNormal3");
            this.btnNormal3.ForeColor = System.Drawing.SystemColors.Control;
            this.btnNormal3.Name = "btnNormal3";
            this.btnNormal3.Click += new System.EventHandler(Button_Click);
            // 
            // btnNormal5
            // 
            resources.ApplyResources(this.btnNormal5, "btnNormal5");
            this.btnNormal5.ForeColor = System.Drawing.SystemColors.Control;
            this.btnNormal5.Name = "btnNormal5";
            this.btnNormal5.Click += new System.EventHandler(Button_Click);
            // 
            // btnNormal6
            // 
            resources.ApplyResources(this.btnNormal6, "btnNormal6");
            this.btnNormal6.ForeColor = System.Drawing.SystemColors.Control;
            this.btnNormal6.Name = "btnNormal6";
            this.btnNormal6.Click += new System.EventHandler(Button_Click);
            // 
            // btnNormal4
            // 
            resources.ApplyResources(this.btnNormal4, "btnNormal4");
            this.btnNormal4.ForeColor = System.Drawing.SystemColors.Control;
            this.btnNormal4.Name = "btnNormal4";
            this.btnNormal4.Click += new System.EventHandler(Button_Click);
            // 
            // labNormal4
            // 
            resources.ApplyResources(this.labNormal4, "labNormal4");
            this.labNormal4.Name = "labNormal4";
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.labNormal4);
            this.Controls.Add(this.btnNormal4);
            this.Controls.Add(this.btnNormal6);
            this.Controls.Add(this.btnNormal5);
            this.Controls.Add(this.btnNormal3);
            this.Controls.Add(this.btnNormal2);
            this.Controls.Add(this.btnNormal1);
            this.Controls.Add(this.btnNormal0);
            this.Controls.Add(this.labNormal6);
            this.Controls.Add(this.labNormal5);
            this.Controls.Add(this.labNormal3);
            this.Controls.Add(this.labNormal2);
            this.Controls.Add(this.labNormal1);
            this.Controls.Add(this.labNormal0);
            this.Name = "PanelStartup";
            this.Controls.SetChildIndex(this.labPanelTitle, 0);
            this.Controls.SetChildIndex(this.labNormal0, 0);
            this.Controls.SetChildIndex(this.labNormal1, 0);
            this.Controls.SetChildIndex(this.labNormal2, 0);
            this.Controls.SetChildIndex(this.labNormal3, 0);
            this.Controls.SetChildIndex(this.labNormal5, 0);
            this.Controls.SetChildIndex(this.labNormal6, 0);
            this.Controls.SetChildIndex(this.btnNormal0, 0);
            this.Controls.SetChildIndex(this.btnNormal1, 0);
            this.Controls.SetChildIndex(this.btnNormal2, 0);
            this.Controls.SetChildIndex(this.btnNormal3, 0);
            this.Controls.SetChildIndex(this.btnNormal5, 0);
            this.Controls.SetChildIndex(this.btnNormal6, 0);
            this.Controls.SetChildIndex(this.btnNormal4, 0);
            this.Controls.SetChildIndex(this.labNormal4, 0);
            this.ResumeLayout(false);
        }

        #endregion
        private void Button_Click(object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            // The list view is made visible before its item is selected, and this panel is hidden
            // afterwards.
            frmMain.listView1.Visible = true;
            frmMain.listView1.Items[(int)btn.Tag].Selected = true; // Set and Navigate
            this.Visible = false;
        }
    }
}
