/*
 * Scans versioned-file repositories, on this computer and on network targets, and offers to delete
 * files that fail checks of their structure. The user picks either items in a checked list (the
 * local repository and target machines) or one typed directory. Start calls CleanupDisks, which
 * goes down through CheckFKDir or the CleanFKDir1/2/2a/3 levels to ProcessFKDir, where each
 * version is checked by its name, deleted-marker rules, compression, delta base, expanded size and
 * chunk MD5. Every deletion offer goes through ConditionalDelete, which may ask first and can end
 * the run. The scan runs on the UI thread: static flags gbRun and gbPause, tested in every loop
 * and in CurrentDir's message pump, carry Stop, Pause and Cancel, while static counters feed the
 * labels.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

using EvviRix;
using static EvviRix.FKEnterprise;
using System.Runtime.InteropServices;

#endregion

namespace FKDeltaCheck
{
	/// <summary>
	/// Form and program entry point in one class; Main reads the options into the static fields
	/// before it builds the form.
	/// </summary>
	public class frmDeltaCheck : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label labCurrentDirectory;
		private System.Windows.Forms.Button btnPause;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.CheckBox chkAsk;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label labFilesDeleted;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label labFilesChecked;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label labNonDeltaFilesChecked;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.CheckedListBox listDrives;
		private System.Windows.Forms.Label labChunksValidated;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label labTotChunksValidated;
		private System.Windows.Forms.Label labTotDirsChecked;
		private System.Windows.Forms.Label labTotNonDeltaFilesChecked;
		private System.Windows.Forms.Label labTotFilesChecked;
		private System.Windows.Forms.Label labTotFilesDeleted;
		private System.Windows.Forms.Label label11;

		/// <summary>
		/// Cleared by Stop, by Cancel, by a Cancel answer to any prompt and at the end of
		/// CleanupDisks. Every directory and file loop tests it, so clearing it unwinds the whole
		/// descent at the next loop test.
		/// </summary>
		private static bool gbRun;
		/// <summary>
		/// While set, CurrentDir keeps pumping messages and does not return, which holds the scan
		/// where it is until Resume or Stop.
		/// </summary>
		private static bool gbPause;
		/// <summary>
		/// Counters without Tot are reset by CleanupDisks before each checked list target; counters
		/// with Tot are reset only when Start begins a run. CurrentDir copies both sets to the
		/// labels.
		/// </summary>
		private static uint giDirsChecked;
		private static uint giFilesChecked;
		/// <summary>
		/// Shown in the non-delta labels; it counts deleted markers, uncompressed non-delta
		/// versions and compressed versions that no check applied to.
		/// </summary>
		private static uint giFilesSkipped;
		private static uint giFilesDeleted;
		private static uint giCompressedChecked;
		private static uint giChunksFound;
		private static uint giChunksValidated;
		private static uint giTotDirsChecked;
		private static uint giTotFilesChecked;
		private static uint giTotFilesSkipped;
		private static uint giTotFilesDeleted;
		private static uint giTotCompressedChecked;
		private static uint giTotChunksFound;
		private static uint giTotChunksValidated;
		public static bool gbNoWarn;
		public static bool gbNoLog;
		public static int giVerbose;
		/// <summary>
		/// Local repository path, shown as list item 0 and scanned by CheckFKDir.
		/// </summary>
		private string gsRepository;
		/// <summary>
		/// Built once in the constructor; ProcessFKDir matches each version directory's disk path
		/// against these policies to decide OFP status.
		/// </summary>
		public List<FKEA_OpenFilePolicy> gaOFPPolicies;
		/// <summary>
		/// Last path passed to CurrentDir; a directory is counted only when the path differs from
		/// this one.
		/// </summary>
		private static string gsLastDir;

		private System.Windows.Forms.Label labVersion;
		private System.Windows.Forms.Label labDirsChecked;
		private System.Windows.Forms.CheckBox chkValidateMD5;
		/// <summary>
		/// True for the local repository, or for a typed directory marked local. ProcessFKDir then
		/// flags compressed unchunked versions; when false it flags uncompressed versions that are
		/// not EFS.
		/// </summary>
		private bool gbIsMyComputer;
		private System.Windows.Forms.Label labTotChunksFound;
		private System.Windows.Forms.Label labChunksFound;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Button btnSelectAll;
		private System.Windows.Forms.Button btnUnselectAll;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.CheckBox chkCompressed;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.TextBox txtDirectory;
		private System.Windows.Forms.RadioButton radRepositoriesInList;
		private System.Windows.Forms.RadioButton radDirectory;
		private System.Windows.Forms.CheckBox chkDirectoryIsLocal;
		private System.Windows.Forms.Label labTotCompressedChecked;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label labCompressedChecked;
		private System.Windows.Forms.CheckBox chkCheckDelta;
		private System.Windows.Forms.HelpProvider helpProvider1;
		private System.Windows.Forms.Button btnDirectory;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.CheckBox chkNonDelta;

        /// <summary>
        /// Replaced through FKTargets.GetTargets in the constructor; CleanupTarget looks targets up
        /// here by Name.
        /// </summary>
        private FKTarget[] axTargets = new FKTarget[0];
        /// <summary>
        /// One hasher reused for every chunk; its Hash is read straight after each ComputeHash.
        /// </summary>
        private MD5 xMD5 = new MD5CryptoServiceProvider();

        /// <summary>
        /// Fills listDrives with item 0 as the checked local repository, then one unchecked "target
        /// - machine" item for each machine directory FindUNCPaths finds. CleanupDisks relies on
        /// item 0 being local, and CleanupTarget relies on the " - " form. Throws when targets
        /// cannot be read, and Main reports that exception.
        /// </summary>
        public frmDeltaCheck()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			Icon = Branding.Logo;

			// Get the repository.
			gsRepository = FKPurge.GetFKRepository();

			// Present it in the drives list.
			listDrives.Items.Clear();
			listDrives.Items.Add(gsRepository, CheckState.Checked);

			// Get the defined policies.
			if ( FKTargets.GetTargets(out axTargets) )
				FKSync.BuildOFPPolicies(out gaOFPPolicies, true);
			else
				throw new Exception("Could not get policies from database - giving up.");

			// Build a list of the network target repositories.
			if ( axTargets.Length > 0 )
			{
				for ( int i = 0; i < axTargets.Length; i++ )
				{
					string sTargetName = axTargets[i].ToString();

					// Look into possible target locations.
					ArrayList alFKDirs = FindUNCPaths(axTargets[i], axTargets[i].UriString);

					// Look into each possible location.
					foreach ( string s in alFKDirs )
					{
						// The last path component becomes the machine label; CleanupUNCTarget
						// later rebuilds UriString, machine and DirectoryName from it.
						string sMachine = Path.GetFileName(s);
						listDrives.Items.Add(sTargetName+" - "+sMachine, CheckState.Unchecked);
					}
				}
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDeltaCheck));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labCompressedChecked = new System.Windows.Forms.Label();
            this.labTotCompressedChecked = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.labTotChunksFound = new System.Windows.Forms.Label();
            this.labChunksFound = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.labTotChunksValidated = new System.Windows.Forms.Label();
            this.labTotDirsChecked = new System.Windows.Forms.Label();
            this.labTotNonDeltaFilesChecked = new System.Windows.Forms.Label();
            this.labTotFilesChecked = new System.Windows.Forms.Label();
            this.labTotFilesDeleted = new System.Windows.Forms.Label();
            this.labChunksValidated = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.labDirsChecked = new System.Windows.Forms.Label();
            this.labNonDeltaFilesChecked = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.labFilesChecked = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.labFilesDeleted = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.labCurrentDirectory = new System.Windows.Forms.Label();
            this.labVersion = new System.Windows.Forms.Label();
            this.btnPause = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnStart = new System.Windows.Forms.Button();
            this.chkAsk = new System.Windows.Forms.CheckBox();
            this.listDrives = new System.Windows.Forms.CheckedListBox();
            this.chkValidateMD5 = new System.Windows.Forms.CheckBox();
            this.btnSelectAll = new System.Windows.Forms.Button();
            this.btnUnselectAll = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.chkCheckDelta = new System.Windows.Forms.CheckBox();
            this.chkCompressed = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.btnDirectory = new System.Windows.Forms.Button();
            this.chkDirectoryIsLocal = new System.Windows.Forms.CheckBox();
            this.txtDirectory = new System.Windows.Forms.TextBox();
            this.radRepositoriesInList = new System.Windows.Forms.RadioButton();
            this.radDirectory = new System.Windows.Forms.RadioButton();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.chkNonDelta = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.labCompressedChecked);
            this.groupBox1.Controls.Add(this.labTotCompressedChecked);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.labTotChunksFound);
            this.groupBox1.Controls.Add(this.labChunksFound);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.labTotChunksValidated);
            this.groupBox1.Controls.Add(this.labTotDirsChecked);
            this.groupBox1.Controls.Add(this.labTotNonDeltaFilesChecked);
            this.groupBox1.Controls.Add(this.labTotFilesChecked);
            this.groupBox1.Controls.Add(this.labTotFilesDeleted);
            this.groupBox1.Controls.Add(this.labChunksValidated);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.labDirsChecked);
            this.groupBox1.Controls.Add(this.labNonDeltaFilesChecked);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.labFilesChecked);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.labFilesDeleted);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.labCurrentDirectory);
            this.groupBox1.Controls.Add(this.labVersion);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // labCompressedChecked
            // 
            resources.ApplyResources(this.labCompressedChecked, "labCompressedChecked");
            this.labCompressedChecked.Name = "labCompressedChecked";
            // 
            // labTotCompressedChecked
            // 
            resources.ApplyResources(this.labTotCompressedChecked, "labTotCompressedChecked");
            this.labTotCompressedChecked.Name = "labTotCompressedChecked";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // labTotChunksFound
            // 
            resources.ApplyResources(this.labTotChunksFound, "labTotChunksFound");
            this.labTotChunksFound.Name = "labTotChunksFound";
            // 
            // labChunksFound
            // 
            resources.ApplyResources(this.labChunksFound, "labChunksFound");
            this.labChunksFound.Name = "labChunksFound";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // labTotChunksValidated
            // 
            resources.ApplyResources(this.labTotChunksValidated, "labTotChunksValidated");
            this.labTotChunksValidated.Name = "labTotChunksValidated";
            // 
            // labTotDirsChecked
            // 
            resources.ApplyResources(this.labTotDirsChecked, "labTotDirsChecked");
            this.labTotDirsChecked.Name = "labTotDirsChecked";
            // 
            // labTotNonDeltaFilesChecked
            // 
            resources.ApplyResources(this.labTotNonDeltaFilesChecked, "labTotNonDeltaFilesChecked");
            this.labTotNonDeltaFilesChecked.Name = "labTotNonDeltaFilesChecked";
            // 
            // labTotFilesChecked
            // 
            resources.ApplyResources(this.labTotFilesChecked, "labTotFilesChecked");
            this.labTotFilesChecked.Name = "labTotFilesChecked";
            // 
            // labTotFilesDeleted
            // 
            resources.ApplyResources(this.labTotFilesDeleted, "labTotFilesDeleted");
            this.labTotFilesDeleted.Name = "labTotFilesDeleted";
            // 
            // labChunksValidated
            // 
            resources.ApplyResources(this.labChunksValidated, "labChunksValidated");
            this.labChunksValidated.Name = "labChunksValidated";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // labDirsChecked
            // 
            resources.ApplyResources(this.labDirsChecked, "labDirsChecked");
            this.labDirsChecked.Name = "labDirsChecked";
            // 
            // labNonDeltaFilesChecked
            // 
            resources.ApplyResources(this.labNonDeltaFilesChecked, "labNonDeltaFilesChecked");
            this.labNonDeltaFilesChecked.Name = "labNonDeltaFilesChecked";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // labFilesChecked
            // 
            resources.ApplyResources(this.labFilesChecked, "labFilesChecked");
            this.labFilesChecked.Name = "labFilesChecked";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // labFilesDeleted
            // 
            resources.ApplyResources(this.labFilesDeleted, "labFilesDeleted");
            this.labFilesDeleted.Name = "labFilesDeleted";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // labCurrentDirectory
            // 
            resources.ApplyResources(this.labCurrentDirectory, "labCurrentDirectory");
            this.labCurrentDirectory.Name = "labCurrentDirectory";
            // 
            // labVersion
            // 
            resources.ApplyResources(this.labVersion, "labVersion");
            this.labVersion.Name = "labVersion";
            // 
            // btnPause
            // 
            resources.ApplyResources(this.btnPause, "btnPause");
            this.btnPause.Name = "btnPause";
            this.btnPause.Click += new System.EventHandler(this.btnPause_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnStart
            // 
            resources.ApplyResources(this.btnStart, "btnStart");
            this.btnStart.Name = "btnStart";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // chkAsk
            // 
            this.chkAsk.Checked = true;
            this.chkAsk.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.chkAsk, "chkAsk");
            this.chkAsk.Name = "chkAsk";
            // 
            // listDrives
            // 
            resources.ApplyResources(this.listDrives, "listDrives");
            this.listDrives.Name = "listDrives";
            // 
            // chkValidateMD5
            // 
            resources.ApplyResources(this.chkValidateMD5, "chkValidateMD5");
            this.chkValidateMD5.Name = "chkValidateMD5";
            // 
            // btnSelectAll
            // 
            resources.ApplyResources(this.btnSelectAll, "btnSelectAll");
            this.btnSelectAll.Name = "btnSelectAll";
            this.btnSelectAll.UseVisualStyleBackColor = true;
            this.btnSelectAll.Click += new System.EventHandler(this.btnSelectAll_Click);
            // 
            // btnUnselectAll
            // 
            resources.ApplyResources(this.btnUnselectAll, "btnUnselectAll");
            this.btnUnselectAll.Name = "btnUnselectAll";
            this.btnUnselectAll.UseVisualStyleBackColor = true;
            this.btnUnselectAll.Click += new System.EventHandler(this.btnUnselectAll_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.chkNonDelta);
            this.groupBox2.Controls.Add(this.chkCheckDelta);
            this.groupBox2.Controls.Add(this.chkCompressed);
            this.groupBox2.Controls.Add(this.chkAsk);
            this.groupBox2.Controls.Add(this.chkValidateMD5);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // chkCheckDelta
            // 
            this.chkCheckDelta.Checked = true;
            this.chkCheckDelta.CheckState = System.Windows.Forms.CheckState.Checked;
            this.helpProvider1.SetHelpString(this.chkCheckDelta, resources.GetString("chkCheckDelta.HelpString"));
            resources.ApplyResources(this.chkCheckDelta, "chkCheckDelta");
            this.chkCheckDelta.Name = "chkCheckDelta";
            this.helpProvider1.SetShowHelp(this.chkCheckDelta, ((bool)(resources.GetObject("chkCheckDelta.ShowHelp"))));
            this.chkCheckDelta.UseVisualStyleBackColor = true;
            // 
            // chkCompressed
            // 
            resources.ApplyResources(this.chkCompressed, "chkCompressed");
            this.chkCompressed.Checked = true;
            this.chkCompressed.CheckState = System.Windows.Forms.CheckState.Checked;
            this.helpProvider1.SetHelpString(this.chkCompressed, resources.GetString("chkCompressed.HelpString"));
            this.chkCompressed.Name = "chkCompressed";
            this.helpProvider1.SetShowHelp(this.chkCompressed, ((bool)(resources.GetObject("chkCompressed.ShowHelp"))));
            this.chkCompressed.UseVisualStyleBackColor = true;
            this.chkCompressed.CheckedChanged += new System.EventHandler(this.chkCompressed_CheckedChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnDirectory);
            this.groupBox3.Controls.Add(this.chkDirectoryIsLocal);
            this.groupBox3.Controls.Add(this.txtDirectory);
            this.groupBox3.Controls.Add(this.radRepositoriesInList);
            this.groupBox3.Controls.Add(this.radDirectory);
            this.groupBox3.Controls.Add(this.btnSelectAll);
            this.groupBox3.Controls.Add(this.listDrives);
            this.groupBox3.Controls.Add(this.btnUnselectAll);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // btnDirectory
            // 
            resources.ApplyResources(this.btnDirectory, "btnDirectory");
            this.btnDirectory.Name = "btnDirectory";
            this.btnDirectory.UseVisualStyleBackColor = true;
            this.btnDirectory.Click += new System.EventHandler(this.btnDirectory_Click);
            // 
            // chkDirectoryIsLocal
            // 
            resources.ApplyResources(this.chkDirectoryIsLocal, "chkDirectoryIsLocal");
            this.chkDirectoryIsLocal.Name = "chkDirectoryIsLocal";
            this.chkDirectoryIsLocal.UseVisualStyleBackColor = true;
            // 
            // txtDirectory
            // 
            resources.ApplyResources(this.txtDirectory, "txtDirectory");
            this.txtDirectory.Name = "txtDirectory";
            // 
            // radRepositoriesInList
            // 
            resources.ApplyResources(this.radRepositoriesInList, "radRepositoriesInList");
            this.radRepositoriesInList.Checked = true;
            this.radRepositoriesInList.Name = "radRepositoriesInList";
            this.radRepositoriesInList.TabStop = true;
            this.radRepositoriesInList.UseVisualStyleBackColor = true;
            this.radRepositoriesInList.CheckedChanged += new System.EventHandler(this.radDirectory_CheckedChanged);
            // 
            // radDirectory
            // 
            resources.ApplyResources(this.radDirectory, "radDirectory");
            this.radDirectory.Name = "radDirectory";
            this.radDirectory.UseVisualStyleBackColor = true;
            this.radDirectory.CheckedChanged += new System.EventHandler(this.radDirectory_CheckedChanged);
            // 
            // folderBrowserDialog1
            // 
            resources.ApplyResources(this.folderBrowserDialog1, "folderBrowserDialog1");
            this.folderBrowserDialog1.ShowNewFolderButton = false;
            // 
            // chkNonDelta
            // 
            this.helpProvider1.SetHelpString(this.chkNonDelta, resources.GetString("chkNonDelta.HelpString"));
            resources.ApplyResources(this.chkNonDelta, "chkNonDelta");
            this.chkNonDelta.Name = "chkNonDelta";
            this.helpProvider1.SetShowHelp(this.chkNonDelta, ((bool)(resources.GetObject("chkNonDelta.ShowHelp"))));
            this.chkNonDelta.UseVisualStyleBackColor = true;
            // 
            // frmDeltaCheck
            // 
            this.AcceptButton = this.btnStart;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnPause);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmDeltaCheck";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// Options take a leading - or /; other arguments are ignored.
				for ( int i = 0; i < args.Length; i++ )
				{
					string s = args[i];
					if ( s[0] == '-' || s[0] == '/' )
					{
						// Lower-casing makes options case-insensitive, so -NoLog and /nolog match
						// alike.
						string sOpt = s.Substring(1).ToLower();
						switch ( sOpt )
						{
							case "nolog":
								gbNoLog = true;
								break;
							case "nowarn":
								gbNoWarn = true;
								break;
							case "v":
								// -v and -V share the lowercase key, but s keeps its case: -V (or
								// /V) shows the version and exits, while -v raises giVerbose.
								if ( s[1] == 'V' )
								{
									s = FKLogging.FKApplicationAndVersion();
									try
									{
										Version xVersion = new Version(Application.ProductVersion);
										// Build counts days after the base date and Revision
										// counts two-second steps. For example, Build 100 and
										// Revision 3600 add 100 days and 7200 seconds, which is
										// two hours. One hour is then added when that moment falls
										// in daylight saving time.
										DateTime xDateTime = new DateTime(2000, 1, 1).AddDays(xVersion.Build).AddSeconds(xVersion.Revision*2);
										TimeZone xTimeZone = TimeZone.CurrentTimeZone;
										if ( xTimeZone.IsDaylightSavingTime(xDateTime) )
											xDateTime = xDateTime.AddHours(1);
										s = s + "\r\n" + xVersion.Build + "."
												+ xVersion.Revision + " = "
												+ FKFilename.PrettyTimestamp(xDateTime);
									} catch {}
									MessageBox.Show(s, FKLogging.FKApplicationAndVersion(),
										MessageBoxButtons.OK,
										MessageBoxIcon.Asterisk);
									// Exit
									return;
								}
								++giVerbose;
								break;
							default:
								// Any unknown option shows the usage dialog, and the form never
								// opens.
								Usage();
								// Exit
								return;
						}
					}
				}
			} catch ( Exception e ) {
				MessageBox.Show("Unexpected exception: "+e);
				// Exit
				return;
			}
			// -NoWarn skips this prompt; Cancel exits before any repository access.
			if ( gbNoWarn == false )
			{
				string msg = "This is a diagnostic utility.  It should only\nbe used as directed by Technical Support.\n\nClick OK to proceed or Cancel to exit.";
				if ( DialogResult.Cancel == MessageBox.Show(msg, "Diagnostic Warning",
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Exclamation,
					MessageBoxDefaultButton.Button1) )
				{
					// Exit
					return;
				}
			}
			try
			{
				// Exceptions from the constructor, such as failing to read targets, surface here.
				Application.Run(new frmDeltaCheck());
			}
			catch ( Exception xe )
			{
				gbRun = false;
				MessageBox.Show("An unexpected exception was encountered:\n\n"+xe,
					"Unexpected Exception",
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Exclamation,
					MessageBoxDefaultButton.Button1);
			}
			finally
			{
				gbRun = false;
			}
		}

		/// <summary>
		/// Clearing gbRun before Close lets a scan that is in progress inside CurrentDir's DoEvents
		/// unwind at its next loop test.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Stop if currently running.
			gbRun = false;

			// Close this form.
			Close();
		}

		/// <summary>
		/// Toggles gbPause; the ampersand in the caption marks the keyboard mnemonic.
		/// </summary>
		private void btnPause_Click(object sender, System.EventArgs e)
		{
			if ( gbPause )
			{
				// Resume
				btnPause.Text = "Pa&use";
				gbPause = false;
			}
			else
			{
				// Pause
				btnPause.Text = "Res&ume";
				gbPause = true;
			}
		}

		/// <summary>
		/// One button both starts and stops. The scan runs inside this handler, so a second click
		/// arrives through CurrentDir's DoEvents and takes the Stop branch. That branch only clears
		/// gbRun; the first call's loops then exit, and CleanupDisks restores the buttons.
		/// </summary>
		private void btnStart_Click(object sender, System.EventArgs e)
		{
			// If already running, stop.
			if ( gbRun )
			{
				// Stop
				gbRun = false;

				// Clean up
				btnPause.Enabled = false;
				btnStart.Text = "&Start";
				btnStart.Select();
			}
			else
			{
				// Start
				btnStart.Text = "&Stop";
				btnPause.Enabled = true;
				// Both counter sets start from zero for a new run.
				giDirsChecked = giFilesSkipped = giFilesChecked
					= giFilesDeleted = giChunksValidated = giChunksFound
					= giCompressedChecked = 0;
				giTotDirsChecked = giTotFilesSkipped = giTotFilesChecked
					= giTotFilesDeleted = giTotChunksValidated = giTotChunksFound
					= giTotCompressedChecked = 0;
				gbRun = true;
				gbPause = false;

				// Clean up the disk(s).
				CleanupDisks();
			}
		}

		/// <summary>
		/// Scans the local repository root. The name check is done in upper case, so case is
		/// ignored. Files at this level are offered for deletion, except desktop.ini and names
		/// starting with filelist or repositorystats.
		/// </summary>
		private void CheckFKDir(string sDir, string sTargetName)
		{
			if ( sDir.ToUpper().EndsWith(Branding.DirectoryName.ToUpper()) == false )
				throw new Exception("Must end in "+Branding.DirectoryName+": "+sDir);
			if ( Directory.Exists(sDir) == false )
				return;
			int nLeftovers = 0;
			string[] aFiles = Directory.GetFiles(sDir);
			for ( int i = 0; i < aFiles.Length && gbRun; i++ )
			{
				string cmp = Path.GetFileName(aFiles[i]).ToLower();
				if (cmp == "desktop.ini" || cmp.StartsWith("filelist") || cmp.StartsWith("repositorystats"))
					continue;
				// IndexOf > 0 rather than >= 0, so a name that starts with .tmp. is offered for
				// deletion instead of being counted; counted leftovers are reported in one note
				// after the loop.
				if ( cmp.IndexOf(".tmp.") > 0 )
				{
					++nLeftovers;
					continue;
				}
				ConditionalDelete(aFiles[i], "File in top-level directory "+sDir);
			}
			if ( nLeftovers > 0 )
				MessageBox.Show("Note -- "+nLeftovers+" temporary files found in "+sDir);
			string[] aDirs = Directory.GetDirectories(sDir);
			for ( int i = 0; i < aDirs.Length && gbRun; i++ )
			{
				CurrentDir(aDirs[i]);
				// This is really FKDir2 except
				//		Directory1 was originally defined in S.A.N.
				//			It had the FK_* directories here.
				//		Directory2 was what we now call a DataDir.
				//			It held a series of FKDir's under it.
				//		Directory3 was the FKDir to scan.
				CleanFKDir2(aDirs[i], sTargetName);
			}
		}

		/// <summary>
		/// Picks the scan source. A typed directory is routed by how many components lie below
		/// DirectoryName; otherwise the checked list items are scanned one after another.
		/// </summary>
		private void CleanupDisks()
		{
			// Start off at the repository.
			if ( radDirectory.Checked )
			{
				// Clean the directory specified.
				string s = txtDirectory.Text.Trim().TrimEnd('\\');
				if ( s.Length == 0 )
				{
					MessageBox.Show("You must specify a directory to check.");
					txtDirectory.Focus();
					return;
				}
				gbIsMyComputer = chkDirectoryIsLocal.Checked;
				// Figure out what depth we're being asked to scan.
				string[] asDir = s.Split(new char[]{Path.DirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries);
				int nDepth = -1;
                for (int i = 0; i < asDir.Length; i++)
                {
                    if (asDir[i] == Branding.DirectoryName)
                    {
                        nDepth = i;
                        break;
                    }
                }
				if ( nDepth < 0 )
				{
					MessageBox.Show("The directory must include "+Branding.DirectoryName+" somewhere in the path.");
					txtDirectory.Focus();
					return;
				}
				int nElements = asDir.Length;
				// No component below the name gives CleanFKDir1; one gives CleanFKDir2; two give
				// CleanFKDir2a; three give CleanFKDir3. Four or more are rejected.
				if ( nDepth == nElements-1 )
				{
					CleanFKDir1(s, "");
				}
				else if ( nDepth == nElements-2 )
				{
					CleanFKDir2(s, "");
				}
				else if ( nDepth == nElements-3 )
				{
					CleanFKDir2a(s, "");
				}
				else if ( nDepth == nElements-4 )
				{
					CleanFKDir3(s, "");
				}
				else
				{
					MessageBox.Show("Invalid repository path: "+s);
					txtDirectory.Focus();
					return;
				}
			}
			else
			{
				if ( listDrives.GetItemCheckState(0) == CheckState.Checked )
				{
					// Item 0 is the local repository and is handled here with gbIsMyComputer set;
					// the loop below starts at 1.
					gbIsMyComputer = true;
					CheckFKDir(gsRepository, "My Computer");
				}
				// Start at 1 to avoid double-checking my computer
				gbIsMyComputer = false;
				for ( int i = 1; i < listDrives.Items.Count && gbRun; i++ )
				{
					if ( listDrives.GetItemCheckState(i) == CheckState.Checked )
					{
						// Per-target counters restart for each checked target, while the Tot
						// counters keep adding up.
						giDirsChecked = giFilesSkipped = giFilesChecked
							= giFilesDeleted = giCompressedChecked
							= giChunksValidated = giChunksFound
							= 0;
						CleanupTarget(listDrives.Items[i].ToString());
					}
				}
			}

			// When we get back, everything is clean enough, quickly clean up.
			gbRun = false;
			// Runs whether the scan finished, was stopped or was cancelled. CurrentDir("")
			// refreshes the labels one last time and resets gsLastDir.
			btnPause.Enabled = false;
			btnStart.Text = "&Start";
			btnStart.Select();
			CurrentDir("");
		}

		/// <summary>
		/// EndsWith is case-sensitive here, unlike in CheckFKDir. Each child goes to CleanFKDir2
		/// without a CurrentDir call; the levels below report their own directories.
		/// </summary>
		private void CleanFKDir1(string sDir, string sTargetName)
		{
			if ( sDir.EndsWith(Branding.DirectoryName) == false )
				throw new Exception("Must end in "+Branding.DirectoryName+": "+sDir);
			if ( Directory.Exists(sDir) == false )
				return;
			string[] aDirs = Directory.GetDirectories(sDir);
			for ( int i = 0; i < aDirs.Length && gbRun; i++ )
			{
				CleanFKDir2(aDirs[i], sTargetName);
			}
		}

		/// <summary>
		/// Each child directory is reported to CurrentDir and then handed to CleanFKDir2a.
		/// </summary>
		private void CleanFKDir2(string sDir, string sTargetName)
		{
			string[] aDirs = Directory.GetDirectories(sDir);
			for ( int i = 0; i < aDirs.Length && gbRun; i++ )
			{
				CurrentDir(aDirs[i]);
				CleanFKDir2a(aDirs[i], sTargetName);
			}
		}

		/// <summary>
		/// Each child here is expected to be the six-hex-character level that CleanFKDir3 checks.
		/// </summary>
		private void CleanFKDir2a(string sDir, string sTargetName)
		{
			string[] aDirs = Directory.GetDirectories(sDir);
			for ( int i = 0; i < aDirs.Length && gbRun; i++ )
			{
				CurrentDir(aDirs[i]);
				CleanFKDir3(aDirs[i], sTargetName);
			}
		}

		/// <summary>
		/// Example: a path ending in AB\0012CD has AB\0012CD as its last nine characters, and those
		/// match. Hex letters must be upper case, and paths shorter than 12 characters are rejected
		/// with a message. Each subdirectory is a version directory for ProcessFKDir.
		/// </summary>
		private void CleanFKDir3(string sDir, string sTargetName)
		{
			// The last two levels are 2 + 6 hex characters, after a \ (Windows) or / (Linux).
			if ( sDir.Length < 12 || Regex.IsMatch(sDir.Substring(sDir.Length-9), @"[0-9A-F]{2}[\\/][0-9A-F]{6}") == false )
			{
				MessageBox.Show("Directory name is not 2+6 or is invalid: "+sDir);
				return;
			}
			// Read before the desktop.ini test so that the prompt can show how many entries and
			// which names are present.
			string[] aDirs = Directory.GetDirectories(sDir);

			string sDesktopIni = Path.Combine(sDir, "desktop.ini");
			if ( File.Exists(sDesktopIni) )
			{
                // gsRealDir is static and shared with ProcessFKDir. It must be set here before the
                // version directories below are processed, because it decides whether OFP policy
                // matching happens. It is the folder on disk, with its drive (or /), which the
                // policies' patterns need to match.
                gsRealDir = FKPurge.FKPathToDiskPath(sDir, FKPurge.HashedDirFromDesktop(sDesktopIni));
			}
			else
			{
				// An empty gsRealDir turns off OFP matching in ProcessFKDir. That matters only
				// when the answer is No, because Yes and Cancel return.
				gsRealDir = "";
				DialogResult xYesNo;
				if ( chkAsk.Checked )
				{
					string message = "There is no desktop.ini file in\n\n    "+sDir+"\n\n";
					if ( aDirs.Length > 0 )
					{
						message = message+"There are versions, " + aDirs.Length
							+ " files, including:\n\n    ";
						for ( int j = 0; j < aDirs.Length && j < 4; j++ )
							message = message + Path.GetFileName(aDirs[j]) + " ";
						message = message+"\n\n";
					}
					message = message+"Delete this directory with all versions?  (Cancel to abort processing.)";
					xYesNo = MessageBox.Show(message, "No desktop.ini file found",
						MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
				}
				else
					xYesNo = DialogResult.Yes;
				// Yes deletes everything; Cancel stops the run; No falls through and processes the
				// versions with matching off, so any chunks there are treated as non-OFP.
				switch ( xYesNo )
				{
					case DialogResult.Cancel:
						gbRun = false;
						return;
					case DialogResult.Yes:
						try
						{
							// Files go through DeleteFile first so that read-only flags are
							// cleared and the deleted counters rise, before the recursive
							// Directory.Delete removes the tree.
							foreach ( string s in aDirs )
							{
								string[] aFiles = Directory.GetFiles(s);
								foreach ( string f in aFiles )
									DeleteFile(f);
							}
							Directory.Delete(sDir, true);
						}
						catch ( Exception e )
						{
							MessageBox.Show(e.Message);
						}
						return;
				}
			}

			// An exception from one version directory is shown, and the loop goes on to the next
			// one.
			for ( int i = 0; i < aDirs.Length && gbRun; i++ )
			{
				CurrentDir(aDirs[i]);
				try
				{
					ProcessFKDir(aDirs[i], sTargetName);
				}
				catch ( Exception e )
				{
					MessageBox.Show(e.ToString());
				}
			}
		}

		/// <summary>
		/// Turns a list caption back into a target and a machine. Example: "T1 - HOST" splits into
		/// T1 and HOST; a caption without exactly one " - " is rejected.
		/// </summary>
		private void CleanupTarget(string sSelection)
		{
			// Expected forms of targets:
			//		Target adds: My Computer - MACHINE, where - is a SPACE DASH SPACE
			//		Target adds: XXYYY - MACHINE, where - is a SPACE DASH SPACE
			//		Target adds: XXYYY.disabled - MACHINE, where - is a SPACE DASH SPACE
			string[] asTarget = sSelection.Split(new string[]{" - "},
				StringSplitOptions.RemoveEmptyEntries);
			if ( asTarget.Length != 2 )
			{
				MessageBox.Show("INTERNAL ERROR - bad target name: "+sSelection);
				return;
			}
			// My Computer already handled in CleanupDisks() because I didn't
			// create an FKTarget for it.
			string sTargetName = asTarget[0];
			// The disabled marker is removed so that the name can match FKTarget.Name.
			sTargetName = sTargetName.Replace(FKTarget.DISABLED_STRING, "");
			FKTarget xTarget = null;
			for ( int i = 0; i < axTargets.Length; i++ )
				if ( axTargets[i].Name == sTargetName )
				{
					xTarget = axTargets[i];
					break;
				}
			// No matching target means the item is skipped silently.
			if ( xTarget == null )
			{
				// Disabled.
				return;
			}
			// Only one type now -- using UNC's.
			CleanupUNCTarget(xTarget, asTarget[1]);
		}

		/// <summary>
		/// If connecting fails, the target is skipped silently. Errors during the scan are
		/// absorbed, and the finally block disconnects in every case once the connection has been
		/// made.
		/// </summary>
		private void CleanupUNCTarget(FKTarget xTarget, string sMachine)
		{
			// Establish this connection
			try
			{
				xTarget.ConnectUNC();
			}
			catch
			{
				// Disabled.
				return;
			}
			try
			{
				// Rebuilds the path that FindUNCPaths found: the target's UriString, then the
				// machine folder, then DirectoryName.
				string s = Path.Combine(xTarget.UriString, sMachine, Branding.DirectoryName);
				CleanFKDir1(s, xTarget.Name);
			}
			catch
			{
				// Disabled.
			}
			finally
			{
				xTarget.DisconnectUNC();
			}
		}

		/// <summary>
		/// Asks Yes/No/Cancel only when chkAsk is checked; otherwise it answers Yes. Cancel clears
		/// gbRun, and No returns false. It returns true once Yes has been chosen and DeleteFile has
		/// returned; DeleteFile shows and absorbs its own errors. Callers use the result in "check
		/// &amp;&amp; ConditionalDelete(...)" to skip the remaining checks only after a deletion.
		/// </summary>
		private bool	ConditionalDelete(string sFile, string sMsgIntro)
		{
			DialogResult xYesNo;
			if ( chkAsk.Checked )
			{
				string sMessage = String.Format("{0}\n\n{1}\n\nDelete it?  (Cancel to abort processing.)", sMsgIntro, sFile);
				xYesNo = MessageBox.Show(sMessage, sMsgIntro,
								MessageBoxButtons.YesNoCancel,
								MessageBoxIcon.Question);
			}
			else
				xYesNo = DialogResult.Yes;
			switch ( xYesNo )
			{
				case DialogResult.Cancel:
					gbRun = false;
					return false;
				case DialogResult.Yes:
					try
					{
						DeleteFile(sFile);
						// Each deletion is logged under the Cleanup category unless -NoLog was
						// given.
						if ( gbNoLog == false )
							FKLogging.FKLog("DELTACHECK "+sMsgIntro+" "+sFile, FKLogging.CATEGORY.Cleanup);
						return true;
					}
					catch ( Exception e )
					{
						MessageBox.Show("Failed to delete "+sFile+"\n\n"+e.Message);
					}
					break;
			}
			return false;
		}

		/// <summary>
		/// Updates the labels and pumps messages, which is the only way Stop, Pause and repainting
		/// reach a scan that runs on the UI thread. "N0" adds group separators; for example, 12345
		/// shows as 12,345 in an English culture.
		/// </summary>
		private void CurrentDir(string sCurrentDir)
		{
			labCurrentDirectory.Text = sCurrentDir;
			if ( sCurrentDir != gsLastDir )
			{
				giDirsChecked++;
				giTotDirsChecked++;
				gsLastDir = sCurrentDir;
				labDirsChecked.Text = giDirsChecked.ToString("N0");
				labTotDirsChecked.Text = giTotDirsChecked.ToString("N0");
			}
			labFilesChecked.Text = giFilesChecked.ToString("N0");
			labNonDeltaFilesChecked.Text = giFilesSkipped.ToString("N0");
			labFilesDeleted.Text = giFilesDeleted.ToString("N0");
			labChunksFound.Text = giChunksFound.ToString("N0");
			labChunksValidated.Text = giChunksValidated.ToString("N0");
			labCompressedChecked.Text = giCompressedChecked.ToString("N0");

			labTotFilesChecked.Text = giTotFilesChecked.ToString("N0");
			labTotNonDeltaFilesChecked.Text = giTotFilesSkipped.ToString("N0");
			labTotFilesDeleted.Text = giTotFilesDeleted.ToString("N0");
			labTotChunksFound.Text = giTotChunksFound.ToString("N0");
			labTotChunksValidated.Text = giTotChunksValidated.ToString("N0");
			labTotCompressedChecked.Text = giTotCompressedChecked.ToString("N0");

			// Allow paused operation and UI repaint.
			do
			{
				// The do-while runs DoEvents at least once and then repeats it while paused,
				// unless Stop clears gbRun.
				Application.DoEvents();
			} while ( gbPause && gbRun );
		}

		/// <summary>
		/// The read-only flag must be cleared first, because FileInfo.Delete refuses read-only
		/// files. Counters rise only when Delete returns, and errors are shown in a message box,
		/// not thrown.
		/// </summary>
		private void DeleteFile(string sFile)
		{
			try
			{
				System.IO.FileInfo xFI = new FileInfo(sFile);
				// Clear read-only if set.
				if ( (xFI.Attributes & FileAttributes.ReadOnly) != 0 )
					xFI.Attributes &= ~FileAttributes.ReadOnly;
				xFI.Delete();
				giFilesDeleted++;
				giTotFilesDeleted++;
			}
			catch ( Exception e )
			{
				MessageBox.Show(e.Message);
			}
		}

		/// <summary>
		/// Returns the target path itself when it directly holds DirectoryName, plus each child
		/// directory that holds one. Connection and listing errors are absorbed, so an unreachable
		/// target yields an empty list.
		/// </summary>
		private ArrayList FindUNCPaths(FKTarget xTarget, string sRawPath)
		{
			ArrayList axReturn = new ArrayList();

			// Establish this connection
			try
			{
				xTarget.ConnectUNC();
			}
			catch
			{
			}

			try
			{
				string[] xDriveDirectories = Directory.GetDirectories(sRawPath);
				// Array.IndexOf is an exact string match against the combined path as
				// Directory.GetDirectories spells it.
				if ( Array.IndexOf(xDriveDirectories, Path.Combine(sRawPath, Branding.DirectoryName)) >= 0 )
				    axReturn.Add(sRawPath);
				foreach ( string xPossibility in xDriveDirectories )
				    if ( Directory.Exists(Path.Combine(xPossibility, Branding.DirectoryName)) )
					   axReturn.Add(xPossibility);
			}
			catch {}

			// Release this connection
			try
			{
				xTarget.DisconnectUNC();
			}
			catch
			{
			}

			return axReturn;
		}

		/// <summary>
		/// Return codes that the rs_ calls' results are compared against.
		/// </summary>
		private const int FKDELTA_OK = 0;
		private const int FKDELTA_NOT_SUPPORTED_ERROR = 536936450;
		/// <summary>
		/// Set by CleanFKDir3 from desktop.ini; it holds the real folder that matches this hashed
		/// directory.
		/// </summary>
		private static string gsRealDir = "";
		/// <summary>
		/// Disk path built in ProcessFKDir for policy matching; empty when no matching was
		/// possible.
		/// </summary>
		private static string gsRealFilename = "";
		/// <summary>
		/// Checks one version directory. Chunk series are settled first, the listing is read again,
		/// and then each version is checked in sorted order. unsafe is needed for the fixed buffer
		/// that receives decompressed chunks.
		/// </summary>
		private unsafe void ProcessFKDir(string sFKDir, string sTargetName)
		{
			// Receives the base filename from rs_fkdeltainfo; its capacity is passed as the buffer
			// size.
			StringBuilder sb = new StringBuilder(4096);
			// Retrieve adds the temporary files it creates here; all of them are deleted after the
			// loop.
			ArrayList aCacheFiles = new ArrayList();
			long iExpandedSize = 0;
			int iRetCode = 0;
			labVersion.Text = "Reading file list...";
			CurrentDir(sFKDir);
			string[] aDirs = null;
			try
			{
				aDirs = Directory.GetDirectories(sFKDir);
			}
			catch ( Exception e )
			{
				MessageBox.Show("Error reading directory "+sFKDir+" - "+e.Message);
			}
			// Subdirectories are not expected here and are only reported.
			for ( int i = 0; i < aDirs.Length && gbRun; i++ )
			{
				MessageBox.Show("Directory in FK directory: "+aDirs[i]);
			}
			string[] aFiles = Directory.GetFiles(sFKDir);
			Array.Sort(aFiles);
			labVersion.Text = "";

			/************************************************************************/
			// Get delta chunk file arrays
			ArrayList chunkinfoArr = CopyOFPFile.GetChunks(aFiles);

            // --------------------------------------------------
            // -- Generate simpler array without chunk info --) --
            // --------------------------------------------------
            // Generate a single unsorted list of the above chunk files.
            ArrayList allFiles = new ArrayList();
            foreach (ChunkInfo chunkinfoCurr in chunkinfoArr)
            {
                allFiles.AddRange(chunkinfoCurr.asChunks);
            }
			giChunksFound += (uint)allFiles.Count;
			giTotChunksFound += (uint)allFiles.Count;
			/************************************************************************/


			// Walk through the list of files.
			bool bIsOFPFile = false;
			{
				FKPattern pattern;
				// A file counts as OFP when some policy's file spec matches and none of that
				// policy's exclusions do.
				if ( gsRealDir.Length > 0 )
				{
					// Create a glob of the original filename for a match attempt.
					gsRealFilename = Path.Combine(gsRealDir, Path.GetFileName(sFKDir));
					pattern = new FKPattern(gsRealFilename, FKSOURCE.Unknown);

					// Which platform is this file from?
					foreach ( FKEA_OpenFilePolicy policy in gaOFPPolicies )
					{
						// The first policy that has a matching file spec and no matching exclusion
						// makes the file OFP. A spec cancelled by an exclusion lets the search go
						// on through the remaining specs and policies.
						foreach ( FKPattern filespec in policy.FileSpecs )
						{
							if ( filespec.MatchPattern(pattern) )
							{
								bIsOFPFile = true;
								foreach ( FKPattern exclusion in policy.Exclusions )
								{
									if ( exclusion.MatchPattern(pattern) )
									{
										bIsOFPFile = false;
										break;
									}
								}
								if ( bIsOFPFile )
									break;
							}
						}
						if ( bIsOFPFile )
							break;
					}

					if ( bIsOFPFile )
                    {
                        foreach (ChunkInfo chunkinfoCurr in chunkinfoArr)
                        {
					        // Process the chunks at the end of the array
					        if ( chunkinfoCurr.bIsComplete == false )
					        {
						        DialogResult xDeleteChunks;
						        if ( chkAsk.Checked )
						        {
							        // The message quotes the last chunk's ChunkNumber against its
							        // Chunks total, for example 3 of 5.
							        int last = chunkinfoCurr.afkChunks.Length-1;
							        string message = "There is an OFP chunk series like\n\n"
								        + chunkinfoCurr.asChunks[last]+"\n\n"
								        + "that only contains "
								        + chunkinfoCurr.afkChunks[last].ChunkNumber
								        + " of "
								        + chunkinfoCurr.afkChunks[last].Chunks
								        + " chunks.\nDelete all these OFP chunks?  (Cancel to abort processing).";
							        xDeleteChunks = MessageBox.Show(message, "Incomplete OFP chunk series",
								        MessageBoxButtons.YesNoCancel,
								        MessageBoxIcon.Question);
						        }
						        else
							        xDeleteChunks = DialogResult.Yes;

						        // Only Yes deletes here; No and Cancel both keep the chunks and
						        // let processing continue.
						        if ( xDeleteChunks == DialogResult.Yes )
							        foreach ( string s in chunkinfoCurr.asChunks )
								        DeleteFile(s);
					        }
                        }
					}
					else if ( chunkinfoArr.Count > 0 )
					{
						DialogResult xDeleteChunks;
						if ( chkAsk.Checked )
						{
							string message = "There are "
								+ allFiles.Count
								+ " OFP chunks in "
								+ sFKDir
								+ "\n\nDelete all these OFP chunks?  (Cancel to abort processing).";
							xDeleteChunks = MessageBox.Show(message, "OFP chunks files found",
								MessageBoxButtons.YesNoCancel,
								MessageBoxIcon.Question);
						}
						else
							xDeleteChunks = DialogResult.Yes;

						if ( xDeleteChunks == DialogResult.Yes )
							foreach ( string s in allFiles )
								DeleteFile(s);
					}
				}
				else
					gsRealFilename = "";

				// Files were deleted, so re-read sFKDir to find out what's left.
				aFiles = Directory.GetFiles(sFKDir);
				Array.Sort(aFiles);

				for ( int i = 0; i < aFiles.Length; i++ )
				{
					StreamReader xTest = null;
					string sFirstLine = "";
					if ( gbRun == false )
						break;

					string sFilename = aFiles[i];
					FKFilename xFile = new FKFilename(sFilename);

					// Handle internal housekeeping names.
					if ( xFile.Name == "WriteRecords" )
						continue;

					// Any name that FKFilename does not recognise as a version is offered for
					// deletion.
					if ( xFile.IsVersionName == false )
					{
						ConditionalDelete(sFilename, "Non-version file found:");
						continue;
					}

					labVersion.Text = "Version: "+xFile.PrettyTimestampLocal();
					CurrentDir(sFKDir);
					// A deleted marker must be the last of several files and zero length. Example:
					// with three sorted files, a marker at index 0 or 1 is offered as not last; at
					// index 2 it stays unless it has content.
					if ( xFile.IsDeleted )
					{
						giFilesSkipped++;
						giTotFilesSkipped++;
						if ( (aFiles.Length == 1
								&& ConditionalDelete(sFilename, "Deleted file marker is the only file in the directory:"))
							|| (i != (aFiles.Length-1)
								&& ConditionalDelete(sFilename, "Deleted file marker not the last in the directory:")) )
						    continue;
						System.IO.FileInfo xFI = new FileInfo(sFilename);
						if ( xFI.Length != 0
							&& ConditionalDelete(sFilename, "Deleted file marker not zero length:") )
						    continue;
						continue;
					}

					/***********************************************************************/
					// Is a compressed file
					if ( xFile.IsCompressed )
					{
						// If My Computer is checked, compressed delta files are a problem.
						// NOTE: Uncompressed delta files are also a problem.
						if ( gbIsMyComputer && xFile.IsChunked == false && ConditionalDelete(sFilename, "Compressed version found on My Computer:") )
							continue;

						// Read it a little bit to see if it's compressed.
						if ( chkCompressed.Checked && xFile.IsOFPBaselineMarker == false && xFile.IsOFPPatchMarker == false )
						{
							xTest = new StreamReader(sFilename);
							sFirstLine = xTest.ReadLine();
							xTest.Close();
							giCompressedChecked++;
							giTotCompressedChecked++;
							if ( sFirstLine == null )
							{
								ConditionalDelete(sFilename, "Empty version detected");
							}
							else if ( xFile.IsEncrypted == false && sFirstLine.StartsWith("BZh") == false )
							{
								ConditionalDelete(sFilename, "Compressed file doesn't start with magic value.");
								continue;
							}
						}
						
						// Validate the compressed delta file with its parent.
						if ( xFile.IsDelta )
						{
							giFilesChecked++;
							giTotFilesChecked++;
							// Locate the base file by wildcards.
							DirectoryInfo xDI = new DirectoryInfo(xFile.ParentDir);
							// Example: a BaseName of doc.txt searches for doc.S*.txt and then for
							// doc_?.S*.txt. Exactly one candidate is required; zero or several are
							// offered for deletion.
							string baseName = xFile.BaseName();
							string baseWild = Path.GetFileNameWithoutExtension(baseName) + ".S*" + Path.GetExtension(baseName);
							FileInfo[] abaseFIs = xDI.GetFiles(baseWild);
							if ( abaseFIs.Length == 0 )
							{
							    baseWild = Path.GetFileNameWithoutExtension(baseName) + "_?.S*" + Path.GetExtension(baseName);
							    abaseFIs = xDI.GetFiles(baseWild);
							}
							if ( abaseFIs.Length > 1 )
                            {
							    ConditionalDelete(sFilename, "Base file "+baseWild+" indeterminate ("+abaseFIs.Length+" candidates):");
							    continue;
                            }
							else if ( abaseFIs.Length != 1 )
                            {
								ConditionalDelete(sFilename, "Base file "+baseWild+" does not exist for:");
								continue;
                            }
							else
							    baseName = abaseFIs[0].FullName;
							FKFilename xBaseFile = new FKFilename(baseName);
							// A base that is as new as the delta or newer is offered for deletion.
							if ( xBaseFile.TimestampUtc >= xFile.TimestampUtc
								&& ConditionalDelete(sFilename, "Base file "+baseName+" same or newer:") )
							    continue;

							// Try to retrieve it
							if ( chkCheckDelta.Checked )
							{
								string sUncompress = "";
								try
								{
									// Retrieve expands the delta against its base into a cache
									// file; its length must equal ExpandedSize.
									sUncompress = xFile.Retrieve(ref aCacheFiles);
                                    
									iExpandedSize = xFile.ExpandedSize;
									System.IO.FileInfo xDeltaFI = new FileInfo(sUncompress);
									if ( iExpandedSize != xDeltaFI.Length )
										ConditionalDelete(sFilename, "Expanded delta size wrong -- expected "
											+ iExpandedSize
											+ ", got " + xDeltaFI.Length);
								}
								catch ( Exception e )
								{
									ConditionalDelete(sFilename, "Failed to retrieve delta file - "
										+ e.Message);
									continue;
								}
							}
						}
						else if ( xFile.IsChunked && xFile.IsOFPBaselineMarker == false && xFile.IsOFPPatchMarker == false )
						{
							// Chunks belong only to OFP files; elsewhere they are offered for
							// deletion.
							if ( bIsOFPFile == false )
							{
								ConditionalDelete(sFilename, "OFP chunk found in non-OFP file:");
								continue;
							}
							else if ( chkValidateMD5.Checked )
                            {
                                // Each chunk is decompressed into a 2 MB buffer. cchOriginal goes
                                // in as the buffer size and comes back as the decompressed length,
                                // so only that many bytes are hashed.
                                byte[] chunkbuffer = new byte[2 * 1024 * 1024];
                                fixed (byte* pch = chunkbuffer)
								{
                                    IntPtr ptrChunk = new IntPtr(pch);
                                    int cchOriginal = chunkbuffer.Length;
                                    iRetCode = (int)FKTargets.rs_uncompress_buff(sFilename, ptrChunk, ref cchOriginal, (String)null);
                                    xMD5.ComputeHash(chunkbuffer, 0, cchOriginal);
                                    String sChunkMD5 = "";
                                    // "X02" gives two uppercase hex digits per byte; for example,
                                    // 0x0A becomes "0A". The resulting string is compared with the
                                    // MD5 carried in the file name.
                                    foreach (byte x in xMD5.Hash) sChunkMD5 += x.ToString("X02");
                                    if (iRetCode != 0 || sChunkMD5 != xFile.MD5String)
                                    {
                                        if (ConditionalDelete(sFilename, "OFP chunk " + sFilename + " fails the MD5 checksum:")) continue;
                                    }
									// Counted as validated unless the chunk was deleted, even when
									// the MD5 differed and the user kept it.
									giChunksValidated++;
									giTotChunksValidated++;
								}
							}
						}
						else if ( chkNonDelta.Checked ) // Non-delta compressed file (chkCompressed must be checked, or check never happens)
						{
							Int64 uiExpandedSize = 0;
							string sUncompress = "";
							try
							{
								// The expanded baseline must match UncompressedSize.
								sUncompress = xFile.Retrieve(ref aCacheFiles);
								// Was the one-line file size line in the original?
								iExpandedSize = xFile.UncompressedSize;
								System.IO.FileInfo xDeltaFI = new FileInfo(sUncompress);
								if ( iExpandedSize != xDeltaFI.Length
									&& ConditionalDelete(sFilename, "Expanded CFP baseline size wrong -- expected "
										+ iExpandedSize
										+ ", got " + xDeltaFI.Length) )
								    continue;
								// Make sure it's really not a delta...
                                iRetCode = (int)FKTargets.rs_fkdeltainfo(sUncompress, ref uiExpandedSize, sb, sb.Capacity);
                                if (iRetCode != FKDELTA_NOT_SUPPORTED_ERROR)
									ConditionalDelete(sFilename, "A CFP baseline file is actually a delta file.");
							}
							catch ( Exception e )
							{
								ConditionalDelete(sFilename, "Failed to retrieve CFP baseline file - "
									+ e.Message);
							}
						}
						else
						{
							// Compressed versions that no enabled check covers are counted as
							// skipped.
							giFilesSkipped++;
							giTotFilesSkipped++;
						}
						continue;
					} /* Compressed files */
					/************************************************************************/

					// Uncompressed, 
					if ( gbIsMyComputer == false && xFile.IsEFS == false )
					{
						// Uncompressed file on other computer -- bad
						ConditionalDelete(sFilename, "Uncompressed version found on " + sTargetName + ": ");
						continue;
					}
					// Uncompressed file found on server -- check for possible bad delta files.
					else if ( xFile.IsDelta )
					{
						// A fresh 1024-character builder receives the base name for this delta.
						sb = new StringBuilder(1024);
                        String sUncompress = sFilename;
						// An encrypted delta is decrypted to a temporary copy before it is
						// inspected; that copy is deleted below.
						if (xFile.IsEncrypted) sUncompress = xFile.Retrieve(ref aCacheFiles);
                        iRetCode = (int)FKTargets.rs_fkdeltainfo(sUncompress, ref iExpandedSize, sb, sb.Capacity);
						giFilesChecked++;
						giTotFilesChecked++;
						if ( iRetCode != FKDELTA_OK ) // Bad when NOT OK
						{
							// rs_strerror returns characters that are turned into the message
							// text.
							String sError = new string(FKTargets.rs_strerror(iRetCode));
							ConditionalDelete(sFilename, "Bad delta file detected: " + sError);
					    }
						else // Good when OK
						{
							// get base filename
							String sBase = sb.ToString();
							// sb contains the expected parent filename.
							if ( File.Exists(sBase) == false )
								ConditionalDelete(sFilename, "Base file "+Path.GetFileName(sBase)+" does not exist for:");
							FKFilename xBaseFile = new FKFilename(sBase);
							if ( xBaseFile.TimestampUtc >= xFile.TimestampUtc
								&& ConditionalDelete(sFilename, "Base file "+sBase+" same or newer:") )
							    continue;
							if ( chkCheckDelta.Checked )
							{
								// Try to determine if the delta is really good.
								string sTempFilename = Path.GetTempFileName();
                                // The delta is expanded against its base into a temporary file;
                                // the expanded length must equal the size that rs_fkdeltainfo
                                // reported.
                                iRetCode = (int)FKTargets.rs_expand_internal(sUncompress, sTempFilename, sBase);
								if ( iRetCode == FKDELTA_OK )
								{
									System.IO.FileInfo xDeltaFI = new FileInfo(sTempFilename);
									if ( iExpandedSize != xDeltaFI.Length )
										ConditionalDelete(sFilename, "Expanded delta size wrong -- expected "
											+ iExpandedSize
											+ ", got " + xDeltaFI.Length);
								}
								else
								{
									String sError = new string(FKTargets.rs_strerror(iRetCode));
									ConditionalDelete(sFilename, "Bad delta file detected: " + sError);
								}
								File.Delete(sTempFilename);
							}
						}
						if ( sUncompress != sFilename )
							File.Delete(sUncompress);
						continue;
					}
					else
					{
						// Non-delta uncompressed versions are only suspect when their content
						// looks compressed or looks like a delta.
						string sUncompress = sFilename;
						if (xFile.IsEncrypted)
						{
							try
							{
								sUncompress = xFile.Retrieve(ref aCacheFiles);
							}
							catch ( Exception e )
							{
								MessageBox.Show("Failed to decrypt "+sFilename+" - "+e.ToString());
								continue;
							}
						}

						// Read it to see if we should be compressing it.
						try
						{
							xTest = new StreamReader(sUncompress);
							sFirstLine = xTest.ReadLine();
							xTest.Close();
						}
						catch ( Exception e )
						{
							MessageBox.Show("Failed to read "+sFilename+" - "+e.ToString());
							continue;
						}
						giFilesSkipped++;
						giTotFilesSkipped++;
						// Example: an empty file is offered for deletion; a first line starting
						// "BZh" means compressed data; a first line starting "base: " is tested
						// with rs_fkdeltainfo; any other text is accepted.
						if ( sFirstLine == null )
						{
							ConditionalDelete(sFilename, "Empty version detected");
						}
						else if ( sFirstLine.StartsWith("BZh") == false && sFirstLine.StartsWith("base: ") == false )
						{
							continue;
						}
						// Possibly bad...
						else
						{
							// Delta version starts with base: filename-of-base
							// This more precisely matches the way the
							// FKDeltaFile writer worked.
							if ( sFirstLine.StartsWith("BZh") )
								ConditionalDelete(sFilename, "Corrupt version detected - appears to contain compressed data");
							else
							{
                                // This call reads the stored file, not a decrypted copy; only an
                                // OK result flags it.
                                iRetCode = (int)FKTargets.rs_fkdeltainfo(sFilename, ref iExpandedSize, sb, sb.Capacity);
								// Warning only if treat as regular file.
								if ( iRetCode == FKDELTA_OK )
									ConditionalDelete(sFilename, "Corrupt version detected - appears to be a delta file");
							}
						}
						if ( sUncompress != sFilename )
							File.Delete(sUncompress);
						continue;
					}
				} /* for each file in aFiles */
				// Clears the cache that Retrieve filled for this directory.
				foreach ( string s in aCacheFiles )
					File.Delete(s);
				labVersion.Text = "";
			}
		}

		/// <summary>
		/// An Indeterminate item stays Indeterminate when clicked, after an explanatory message.
		/// </summary>
		private void listDrives_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			if ( e.CurrentValue == CheckState.Indeterminate )
			{
				MessageBox.Show("This drive cannot be selected because the driver is not available.", "Cannot Select",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				e.NewValue = CheckState.Indeterminate;
			}
		}

		/// <summary>
		/// Also changes item 0, the local repository.
		/// </summary>
		private void SelectAll(bool bSelect)
		{
			for ( int i = 0; i < listDrives.Items.Count; i++ )
				listDrives.SetItemChecked(i, bSelect);
		}

		private void btnSelectAll_Click(object sender, System.EventArgs e)
		{
			SelectAll(true);
		}

		private void btnUnselectAll_Click(object sender, System.EventArgs e)
		{
			SelectAll(false);
		}

		/// <summary>
		/// Both radio buttons share this handler. The directory controls and the list controls are
		/// enabled only while their own source is selected.
		/// </summary>
		private void radDirectory_CheckedChanged(object sender, System.EventArgs e)
		{
			txtDirectory.Enabled = radDirectory.Checked;
			btnDirectory.Enabled = radDirectory.Checked;
			chkDirectoryIsLocal.Enabled = radDirectory.Checked;
			if ( radDirectory.Checked )
				txtDirectory.Focus();
			listDrives.Enabled = btnSelectAll.Enabled = btnUnselectAll.Enabled = !radDirectory.Checked;
		}

		private void btnDirectory_Click(object sender, System.EventArgs e)
		{
			DialogResult dr = folderBrowserDialog1.ShowDialog(this);
			if ( dr != DialogResult.OK )
				return;
			txtDirectory.Text = folderBrowserDialog1.SelectedPath;
		}

		/// <summary>
		/// Disabling the box does not change chkNonDelta.Checked, which ProcessFKDir reads
		/// directly.
		/// </summary>
		private void chkCompressed_CheckedChanged(object sender, System.EventArgs e)
		{
			if ( chkCompressed.Checked )
				chkNonDelta.Enabled = true;
			else
				chkNonDelta.Enabled = false;
		}

		/// <summary>
		/// Appends the build timestamp, computed as in Main, to the application name, and shows the
		/// option summary in an frmUsage dialog.
		/// </summary>
		private static void Usage()
		{
			// Display the version name as well as the file name.
			string build = FKLogging.FKApplicationAndVersion();
			try
			{
				Version xVersion = new Version(Application.ProductVersion);
				DateTime xDateTime = new DateTime(2000, 1, 1).AddDays(xVersion.Build).AddSeconds(xVersion.Revision*2);
				TimeZone xTimeZone = TimeZone.CurrentTimeZone;
				if ( xTimeZone.IsDaylightSavingTime(xDateTime) )
					xDateTime = xDateTime.AddHours(1);
				build = build + " (" + FKFilename.PrettyTimestamp(xDateTime) + ")";
			} catch {}

			string sUsage = String.Format("{1}  - {2} Utility.  Usage:\n\n"
						+ "  {0} [-v] -Option [argument] [-Option [argument]...]\n\n"
						+ "  -NoLog = don't log deleted files in the FileKeeper log\n"
						+ "  -NoWarn = suppress initial warning message\n"
						+ "  -v = increase verbosity (display message boxes as operation progresses)\n"
						+ "  -V = display version and exit\n\n"
						+ "  If no options are specified but a single file with .bz2 extension is specified,\n"
						+ "  then it is assumed to be a log file and has an implied -view option.\n\n"
						+ "  Command options are not case sensitive and are performed in the order\n"
						+ "  encountered on the command line (so put -v first).",
						FKLogging.FKApplication(), build,
						Branding.ShortProductName);
			frmUsage xUsage = new frmUsage(FKLogging.FKApplication()+" Usage", sUsage);
			xUsage.ShowDialog();
		}
	}
}
