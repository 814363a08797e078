namespace FKControlPanel
{
    partial class frmCFPPolicy
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmCFPPolicy));
            this.label6 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.listCurrentFiletypes = new System.Windows.Forms.ListBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.btnNewFiletype = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.listAllFiletypes = new System.Windows.Forms.ListBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.btnNewExclusion = new System.Windows.Forms.Button();
            this.ListView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.btnRemoveExclusion = new System.Windows.Forms.Button();
            this.btnEditExclusion = new System.Windows.Forms.Button();
            this.label10 = new System.Windows.Forms.Label();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.groupVersions = new System.Windows.Forms.GroupBox();
            this.label8 = new System.Windows.Forms.Label();
            this.cmbVerTime = new System.Windows.Forms.ComboBox();
            this.numVerTime = new System.Windows.Forms.NumericUpDown();
            this.radVerTime = new System.Windows.Forms.RadioButton();
            this.numVerKeep = new System.Windows.Forms.NumericUpDown();
            this.radVerKeep = new System.Windows.Forms.RadioButton();
            this.radVerAll = new System.Windows.Forms.RadioButton();
            this.groupDeleted = new System.Windows.Forms.GroupBox();
            this.label9 = new System.Windows.Forms.Label();
            this.cmbResTime = new System.Windows.Forms.ComboBox();
            this.numResTime = new System.Windows.Forms.NumericUpDown();
            this.radResTime = new System.Windows.Forms.RadioButton();
            this.numResKeep = new System.Windows.Forms.NumericUpDown();
            this.radResKeep = new System.Windows.Forms.RadioButton();
            this.radResAll = new System.Windows.Forms.RadioButton();
            this.txtName = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.groupVersions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numVerTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numVerKeep)).BeginInit();
            this.groupDeleted.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numResTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numResKeep)).BeginInit();
            this.SuspendLayout();
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.BackColor = System.Drawing.SystemColors.Control;
            this.btnOK.Name = "btnOK";
            this.btnOK.Tag = "L F";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // tabControl1
            // 
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.tableLayoutPanel1);
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.listCurrentFiletypes, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.label2, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.groupBox3, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.listAllFiletypes, 0, 1);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // listCurrentFiletypes
            // 
            resources.ApplyResources(this.listCurrentFiletypes, "listCurrentFiletypes");
            this.listCurrentFiletypes.FormattingEnabled = true;
            this.listCurrentFiletypes.Name = "listCurrentFiletypes";
            this.listCurrentFiletypes.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.listCurrentFiletypes.DoubleClick += new System.EventHandler(this.listCurrentFiletypes_DoubleClick);
            this.listCurrentFiletypes.SelectedIndexChanged += new System.EventHandler(this.listCurrentFiletypes_SelectedIndexChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnNewFiletype);
            this.groupBox3.Controls.Add(this.btnRemove);
            this.groupBox3.Controls.Add(this.btnAdd);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // btnNewFiletype
            // 
            resources.ApplyResources(this.btnNewFiletype, "btnNewFiletype");
            this.btnNewFiletype.Name = "btnNewFiletype";
            this.toolTip1.SetToolTip(this.btnNewFiletype, resources.GetString("btnNewFiletype.ToolTip"));
            this.btnNewFiletype.UseVisualStyleBackColor = true;
            this.btnNewFiletype.Click += new System.EventHandler(this.btnNewFiletype_Click);
            // 
            // btnRemove
            // 
            resources.ApplyResources(this.btnRemove, "btnRemove");
            this.btnRemove.Name = "btnRemove";
            this.toolTip1.SetToolTip(this.btnRemove, resources.GetString("btnRemove.ToolTip"));
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnAdd
            // 
            resources.ApplyResources(this.btnAdd, "btnAdd");
            this.btnAdd.Name = "btnAdd";
            this.toolTip1.SetToolTip(this.btnAdd, resources.GetString("btnAdd.ToolTip"));
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // listAllFiletypes
            // 
            resources.ApplyResources(this.listAllFiletypes, "listAllFiletypes");
            this.listAllFiletypes.FormattingEnabled = true;
            this.listAllFiletypes.Name = "listAllFiletypes";
            this.listAllFiletypes.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.listAllFiletypes.DoubleClick += new System.EventHandler(this.listAllFiletypes_DoubleClick);
            this.listAllFiletypes.SelectedIndexChanged += new System.EventHandler(this.listAllFiletypes_SelectedIndexChanged);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.btnNewExclusion);
            this.tabPage2.Controls.Add(this.ListView1);
            this.tabPage2.Controls.Add(this.btnRemoveExclusion);
            this.tabPage2.Controls.Add(this.btnEditExclusion);
            this.tabPage2.Controls.Add(this.label10);
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // btnNewExclusion
            // 
            resources.ApplyResources(this.btnNewExclusion, "btnNewExclusion");
            this.btnNewExclusion.Name = "btnNewExclusion";
            this.btnNewExclusion.Tag = "T";
            this.toolTip1.SetToolTip(this.btnNewExclusion, resources.GetString("btnNewExclusion.ToolTip"));
            this.btnNewExclusion.Click += new System.EventHandler(this.btnNewExclusion_Click);
            // 
            // ListView1
            // 
            resources.ApplyResources(this.ListView1, "ListView1");
            this.ListView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.ListView1.FullRowSelect = true;
            this.ListView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ListView1.HideSelection = false;
            this.ListView1.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("ListView1.Items"))),
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("ListView1.Items1")))});
            this.ListView1.MultiSelect = false;
            this.ListView1.Name = "ListView1";
            this.ListView1.ShowItemToolTips = true;
            this.ListView1.Tag = "";
            this.ListView1.UseCompatibleStateImageBehavior = false;
            this.ListView1.View = System.Windows.Forms.View.Details;
            this.ListView1.DoubleClick += new System.EventHandler(this.ListView1_DoubleClick);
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
            // columnHeader3
            // 
            resources.ApplyResources(this.columnHeader3, "columnHeader3");
            // 
            // columnHeader4
            // 
            resources.ApplyResources(this.columnHeader4, "columnHeader4");
            // 
            // btnRemoveExclusion
            // 
            resources.ApplyResources(this.btnRemoveExclusion, "btnRemoveExclusion");
            this.btnRemoveExclusion.Name = "btnRemoveExclusion";
            this.btnRemoveExclusion.Tag = "T";
            this.toolTip1.SetToolTip(this.btnRemoveExclusion, resources.GetString("btnRemoveExclusion.ToolTip"));
            this.btnRemoveExclusion.Click += new System.EventHandler(this.btnRemoveExclusion_Click);
            // 
            // btnEditExclusion
            // 
            resources.ApplyResources(this.btnEditExclusion, "btnEditExclusion");
            this.btnEditExclusion.Name = "btnEditExclusion";
            this.btnEditExclusion.Tag = "T";
            this.toolTip1.SetToolTip(this.btnEditExclusion, resources.GetString("btnEditExclusion.ToolTip"));
            this.btnEditExclusion.Click += new System.EventHandler(this.btnEditExclusion_Click);
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label10.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label10.Name = "label10";
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.groupVersions);
            this.tabPage3.Controls.Add(this.groupDeleted);
            resources.ApplyResources(this.tabPage3, "tabPage3");
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // groupVersions
            // 
            resources.ApplyResources(this.groupVersions, "groupVersions");
            this.groupVersions.Controls.Add(this.label8);
            this.groupVersions.Controls.Add(this.cmbVerTime);
            this.groupVersions.Controls.Add(this.numVerTime);
            this.groupVersions.Controls.Add(this.radVerTime);
            this.groupVersions.Controls.Add(this.numVerKeep);
            this.groupVersions.Controls.Add(this.radVerKeep);
            this.groupVersions.Controls.Add(this.radVerAll);
            this.groupVersions.Name = "groupVersions";
            this.groupVersions.TabStop = false;
            this.groupVersions.Tag = "L F";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // cmbVerTime
            // 
            this.cmbVerTime.Items.AddRange(new object[] {
            resources.GetString("cmbVerTime.Items"),
            resources.GetString("cmbVerTime.Items1"),
            resources.GetString("cmbVerTime.Items2"),
            resources.GetString("cmbVerTime.Items3")});
            resources.ApplyResources(this.cmbVerTime, "cmbVerTime");
            this.cmbVerTime.Name = "cmbVerTime";
            // 
            // numVerTime
            // 
            resources.ApplyResources(this.numVerTime, "numVerTime");
            this.numVerTime.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.numVerTime.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numVerTime.Name = "numVerTime";
            this.numVerTime.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // radVerTime
            // 
            resources.ApplyResources(this.radVerTime, "radVerTime");
            this.radVerTime.Name = "radVerTime";
            // 
            // numVerKeep
            // 
            resources.ApplyResources(this.numVerKeep, "numVerKeep");
            this.numVerKeep.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.numVerKeep.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numVerKeep.Name = "numVerKeep";
            this.numVerKeep.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // radVerKeep
            // 
            resources.ApplyResources(this.radVerKeep, "radVerKeep");
            this.radVerKeep.Name = "radVerKeep";
            // 
            // radVerAll
            // 
            resources.ApplyResources(this.radVerAll, "radVerAll");
            this.radVerAll.Name = "radVerAll";
            // 
            // groupDeleted
            // 
            resources.ApplyResources(this.groupDeleted, "groupDeleted");
            this.groupDeleted.Controls.Add(this.label9);
            this.groupDeleted.Controls.Add(this.cmbResTime);
            this.groupDeleted.Controls.Add(this.numResTime);
            this.groupDeleted.Controls.Add(this.radResTime);
            this.groupDeleted.Controls.Add(this.numResKeep);
            this.groupDeleted.Controls.Add(this.radResKeep);
            this.groupDeleted.Controls.Add(this.radResAll);
            this.groupDeleted.Name = "groupDeleted";
            this.groupDeleted.TabStop = false;
            this.groupDeleted.Tag = "L F S";
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // cmbResTime
            // 
            this.cmbResTime.Items.AddRange(new object[] {
            resources.GetString("cmbResTime.Items"),
            resources.GetString("cmbResTime.Items1"),
            resources.GetString("cmbResTime.Items2"),
            resources.GetString("cmbResTime.Items3")});
            resources.ApplyResources(this.cmbResTime, "cmbResTime");
            this.cmbResTime.Name = "cmbResTime";
            // 
            // numResTime
            // 
            resources.ApplyResources(this.numResTime, "numResTime");
            this.numResTime.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.numResTime.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numResTime.Name = "numResTime";
            this.numResTime.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // radResTime
            // 
            resources.ApplyResources(this.radResTime, "radResTime");
            this.radResTime.Name = "radResTime";
            // 
            // numResKeep
            // 
            resources.ApplyResources(this.numResKeep, "numResKeep");
            this.numResKeep.Name = "numResKeep";
            this.numResKeep.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // radResKeep
            // 
            resources.ApplyResources(this.radResKeep, "radResKeep");
            this.radResKeep.Name = "radResKeep";
            // 
            // radResAll
            // 
            resources.ApplyResources(this.radResAll, "radResAll");
            this.radResAll.Name = "radResAll";
            // 
            // txtName
            // 
            resources.ApplyResources(this.txtName, "txtName");
            this.txtName.Name = "txtName";
            // 
            // toolTip1
            // 
            this.toolTip1.IsBalloon = true;
            // 
            // frmCFPPolicy
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCFPPolicy";
            this.Load += new System.EventHandler(this.frmCFPPolicy_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.groupVersions.ResumeLayout(false);
            this.groupVersions.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numVerTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numVerKeep)).EndInit();
            this.groupDeleted.ResumeLayout(false);
            this.groupDeleted.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numResTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numResKeep)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.GroupBox groupVersions;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.ComboBox cmbVerTime;
        private System.Windows.Forms.NumericUpDown numVerTime;
        private System.Windows.Forms.RadioButton radVerTime;
        private System.Windows.Forms.NumericUpDown numVerKeep;
        private System.Windows.Forms.RadioButton radVerKeep;
        private System.Windows.Forms.GroupBox groupDeleted;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ComboBox cmbResTime;
        private System.Windows.Forms.NumericUpDown numResTime;
        private System.Windows.Forms.RadioButton radResTime;
        private System.Windows.Forms.NumericUpDown numResKeep;
        private System.Windows.Forms.RadioButton radResKeep;
        private System.Windows.Forms.RadioButton radResAll;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.RadioButton radVerAll;
        private System.Windows.Forms.Button btnNewExclusion;
        private System.Windows.Forms.ListView ListView1;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.Button btnRemoveExclusion;
        private System.Windows.Forms.Button btnEditExclusion;
        private System.Windows.Forms.ListBox listAllFiletypes;
        private System.Windows.Forms.ListBox listCurrentFiletypes;
        private System.Windows.Forms.Button btnNewFiletype;
        private System.Windows.Forms.ToolTip toolTip1;
    }
}
