namespace FKControlPanel
{
	partial class frmFilesQueued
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
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmFilesQueued));
			this.listRequests = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.btnClose = new System.Windows.Forms.Button();
			this.labTime = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.label2 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.labTotalWaiting = new System.Windows.Forms.Label();
			this.chkInitialCopy = new System.Windows.Forms.CheckBox();
			this.chkOFP = new System.Windows.Forms.CheckBox();
			this.chkCFP = new System.Windows.Forms.CheckBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.chkAutoRefresh = new System.Windows.Forms.CheckBox();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.btnDetails = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// listRequests
			// 
			resources.ApplyResources(this.listRequests, "listRequests");
			this.listRequests.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
			this.listRequests.FullRowSelect = true;
			this.listRequests.HideSelection = false;
			this.listRequests.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("listRequests.Items")))});
			this.listRequests.MultiSelect = false;
			this.listRequests.Name = "listRequests";
			this.listRequests.ShowItemToolTips = true;
			this.listRequests.UseCompatibleStateImageBehavior = false;
			this.listRequests.View = System.Windows.Forms.View.Details;
			this.listRequests.DoubleClick += new System.EventHandler(this.btnDetails_Click);
			this.listRequests.SelectedIndexChanged += new System.EventHandler(this.listRequests_SelectedIndexChanged);
			this.listRequests.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listRequests_ColumnClick);
			this.listRequests.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.listRequests_KeyPress);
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
			// btnClose
			// 
			resources.ApplyResources(this.btnClose, "btnClose");
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.Name = "btnClose";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// labTime
			// 
			resources.ApplyResources(this.labTime, "labTime");
			this.labTime.Name = "labTime";
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// groupBox1
			// 
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Controls.Add(this.labTotalWaiting);
			this.groupBox1.Controls.Add(this.chkInitialCopy);
			this.groupBox1.Controls.Add(this.chkOFP);
			this.groupBox1.Controls.Add(this.chkCFP);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// 
			// labTotalWaiting
			// 
			resources.ApplyResources(this.labTotalWaiting, "labTotalWaiting");
			this.labTotalWaiting.Name = "labTotalWaiting";
			// 
			// chkInitialCopy
			// 
			resources.ApplyResources(this.chkInitialCopy, "chkInitialCopy");
			this.chkInitialCopy.Checked = true;
			this.chkInitialCopy.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkInitialCopy.Name = "chkInitialCopy";
			this.chkInitialCopy.UseVisualStyleBackColor = true;
			this.chkInitialCopy.CheckedChanged += new System.EventHandler(this.chkInitialCopy_CheckedChanged);
			// 
			// chkOFP
			// 
			resources.ApplyResources(this.chkOFP, "chkOFP");
			this.chkOFP.Checked = true;
			this.chkOFP.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkOFP.Name = "chkOFP";
			this.chkOFP.UseVisualStyleBackColor = true;
			this.chkOFP.CheckedChanged += new System.EventHandler(this.chkInitialCopy_CheckedChanged);
			// 
			// chkCFP
			// 
			resources.ApplyResources(this.chkCFP, "chkCFP");
			this.chkCFP.Checked = true;
			this.chkCFP.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkCFP.Name = "chkCFP";
			this.chkCFP.UseVisualStyleBackColor = true;
			this.chkCFP.CheckedChanged += new System.EventHandler(this.chkInitialCopy_CheckedChanged);
			// 
			// groupBox2
			// 
			resources.ApplyResources(this.groupBox2, "groupBox2");
			this.groupBox2.Controls.Add(this.chkAutoRefresh);
			this.groupBox2.Controls.Add(this.btnRefresh);
			this.groupBox2.Controls.Add(this.btnDetails);
			this.groupBox2.Controls.Add(this.listRequests);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.TabStop = false;
			// 
			// chkAutoRefresh
			// 
			resources.ApplyResources(this.chkAutoRefresh, "chkAutoRefresh");
			this.chkAutoRefresh.Checked = true;
			this.chkAutoRefresh.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAutoRefresh.Name = "chkAutoRefresh";
			this.chkAutoRefresh.UseVisualStyleBackColor = true;
			// 
			// btnRefresh
			// 
			resources.ApplyResources(this.btnRefresh, "btnRefresh");
			this.btnRefresh.Name = "btnRefresh";
			this.btnRefresh.UseVisualStyleBackColor = true;
			this.btnRefresh.Click += new System.EventHandler(this.button2_Click);
			// 
			// btnDetails
			// 
			resources.ApplyResources(this.btnDetails, "btnDetails");
			this.btnDetails.Name = "btnDetails";
			this.btnDetails.UseVisualStyleBackColor = true;
			this.btnDetails.Click += new System.EventHandler(this.btnDetails_Click);
			// 
			// frmFilesQueued
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnClose;
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.labTime);
			this.Controls.Add(this.btnClose);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmFilesQueued";
			this.ResizeEnd += new System.EventHandler(this.frmFilesQueued_ResizeEnd);
			this.Load += new System.EventHandler(this.frmFilesQueued_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.ListView listRequests;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.Label labTime;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox chkInitialCopy;
		private System.Windows.Forms.CheckBox chkOFP;
		private System.Windows.Forms.CheckBox chkCFP;
		private System.Windows.Forms.Label labTotalWaiting;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.CheckBox chkAutoRefresh;
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Button btnDetails;
	}
}
