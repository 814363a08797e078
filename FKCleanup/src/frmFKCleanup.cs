using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Data.SQLite;
using Microsoft.Win32;
using System.Timers;
using System.Resources;
using EvviRix;
using System.Data;
using System.Data.SqlClient;

#pragma warning disable 219 // the variable 'xx' is assigned but its value is never used

namespace FKCleanup {
    /// <summary>
    /// The form is also the cleanup engine. In scheduled runs it is built but never shown, and its
    /// list view holds the backup locations that CleanupDisks walks, so the list must be filled
    /// even when no window appears.
    /// </summary>
    public class frmFKCleanup : System.Windows.Forms.Form {
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label labDiskSpace;
        private System.Timers.Timer timer1;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labDirsChecked;
        private System.Windows.Forms.Label labCurrentDirectory;
        private System.Windows.Forms.HelpProvider helpProvider1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox chkKillAll;
        private System.Windows.Forms.Label labDiskSpaceLabel;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        public System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Label labDiskCleanup;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btnPause;

        /// <summary>
        /// Every loop in the walk tests this flag, so clearing it (Stop, Cancel or the end of
        /// CleanupDisks) ends the walk after the current directory instead of aborting it partway.
        /// </summary>
        public static bool gbRun;
        /// <summary>
        /// Only the wait loop in ProcessFKDir reads this, so a pause takes effect between two file
        /// directories.
        /// </summary>
        public static bool gbPause;
        /// <summary>
        /// Set by -t or -g. When true, ProcessTempFiles counts files without deleting them, and
        /// RemoveStaleVersions and RemoveEmptyDirectories return without changing anything. An
        /// interactive Start resets it to false.
        /// </summary>
        public static bool gbTestOnly;
        /// <summary>
        /// The three counters grow over the whole run. CleanTarget and CleanupDisks snapshot them
        /// before a store and report only the difference, while the timer shows the running totals.
        /// </summary>
        public static uint giDirsChecked;
        public static uint giFilesFreed;
        public static long giBytesFreed;
        /// <summary>
        /// Written by the walk and shown by the timer. CleanupClientDatabase also uses it as a
        /// buffer to build its summary text, which is why that text appears in the progress label.
        /// </summary>
        public static string gsCurrentDir;
        public static int giVerbose;
        public static bool gbFast;
        /// <summary>
        /// Catalog mode skips RemoveStaleVersions but still calls RememberCurrentFile, so the file
        /// lists are rebuilt without any purge.
        /// </summary>
        public static bool gbCatalog;
        public static bool gbKillAll;
        public static bool gbServerMode;
        /// <summary>
        /// Set only when ServerCleanupMode can open the Utility database. It enables the
        /// server-database cleanup and lets a target whose cleanup machine is "localhost" count as
        /// this machine.
        /// </summary>
        public static bool gbIsFKPS;
        /// <summary>
        /// With -n the constructor skips the wait for 15 minutes after boot.
        /// </summary>
        public static bool gbStartNow;
        /// <summary>
        /// Filled by LoadBackupLocations. Each target is also copied into the Tag of its list item,
        /// and the walk uses those copies.
        /// </summary>
        private FKTarget[] axTargets;

        public static ResourceManager rmStrings = new ResourceManager(@"FKCleanup.Strings", typeof(frmFKCleanup).Assembly);
        public static string gsMyComputer = Branding.Repository;

        /// <summary>
        /// Set in Main from the switches, and again by ServerCleanupMode after it appends the
        /// stored remote switches. The properties below all read it.
        /// </summary>
        public static FKPurge.enumCleanupMode gxMode = FKPurge.enumCleanupMode.UNDEFINED;
        public bool gbClient { get { return FKPurge.enumCleanupMode.CLIENT == gxMode; } }
        /// <summary>
        /// ALL_BLS makes both gbEnterprise and gbUserDefined true, so that mode covers enterprise
        /// and user-defined locations at the same time.
        /// </summary>
        public bool gbEnterprise { get { return FKPurge.enumCleanupMode.ENTERPRISE == gxMode || FKPurge.enumCleanupMode.ALL_BLS == gxMode; } }
        public bool gbInteractive { get { return FKPurge.enumCleanupMode.INTERACTIVE == gxMode; } }
        /// <summary>
        /// gbServerMode is captured before ServerCleanupMode can change gxMode, so this property
        /// stays true for a server run even after the mode is parsed again.
        /// </summary>
        public bool gbServer { get { return gbServerMode || (FKPurge.enumCleanupMode.SERVER == gxMode); } }
        public bool gbUndefined { get { return FKPurge.enumCleanupMode.UNDEFINED == gxMode; } }
        public bool gbUserDefined { get { return FKPurge.enumCleanupMode.USERDEFINED == gxMode || FKPurge.enumCleanupMode.ALL_BLS == gxMode; } }

        /// <summary>
        /// Collects one BackupLocation per cleaned target through SaveBLStatus. It is sent once at
        /// the end of CleanupDisks.
        /// </summary>
        FKEnterprise.BackupLocationStatus gxBLStatus = new FKEnterprise.BackupLocationStatus();
        FKEnterprise.ClientHealth gxClientHealth = new FKEnterprise.ClientHealth();
        /// <summary>
        /// Replaced with a fresh object at the start of each store in CleanFKDir1. Backup-location
        /// entries keep a reference to the object of their own store, so the next store does not
        /// overwrite them.
        /// </summary>
        public RepositoryStats xStats = new RepositoryStats();
        public PolicySettings gxPolicySettings = new PolicySettings();
        /// <summary>
        /// Maps the full path of each six-character hashed directory to the original directory text
        /// read from its desktop.ini. CleanFKDir3 fills it, BuildFileList uses it for header lines,
        /// and BuildDirIndex writes it out.
        /// </summary>
        public System.Collections.Hashtable hashDirIndex = new System.Collections.Hashtable();
        /// <summary>
        /// Catalog entries added by RememberCurrentFile in walk order, so entries for the same
        /// hashed directory sit next to each other. BuildFileList consumes the list and then
        /// replaces it.
        /// </summary>
        public List<CurrentFile> gaCurrentFiles = new List<CurrentFile>();

        public frmFKCleanup(out bool bDisplayForm) {
            // Required for Windows Form Designer support
            //
            rmStrings.IgnoreCase = true;
            Branding.SetCulture();
            InitializeComponent();
            helpProvider1.HelpNamespace = FKEnterprise.GetAgentHelp();
            Icon = Branding.Logo;
            bDisplayForm = true;

            // Backup, restore, security and take-ownership privileges let the process read and
            // delete store files whatever their ACLs say. They are enabled before any file is
            // touched.
            Privilege.FKEnableProcessPrivilege("SeBackupPrivilege");
            Privilege.FKEnableProcessPrivilege("SeRestorePrivilege");
            Privilege.FKEnableProcessPrivilege("SeSecurityPrivilege");
            Privilege.FKEnableProcessPrivilege("SeTakeOwnershipPrivilege");

            // Policies are loaded before the walk because RemoveStaleVersions reads the OFP
            // policies and extension policies from this object.
            gxPolicySettings = new PolicySettings(gbInteractive);
            // The list is filled in every mode, because CleanupDisks decides what to clean from
            // the checked items even when the form is never displayed.
            LoadBackupLocations();

            if (!gbInteractive) {
                if (!gbStartNow) {
                    // cleanup jobs really hammer the machine... don't run during
                    // the boot rush...
                    FKSync.RebootedSinceInstallation();
                    // Example: if the system booted at 9:00 and it is now 9:05, the wait is 10
                    // minutes. Once 15 minutes have passed, no wait happens.
                    TimeSpan wait;
                    // give it 15 minutes...
                    if (FKSync.SystemBootTime.AddMinutes(15) > DateTime.Now) {
                        wait = (FKSync.SystemBootTime.AddMinutes(15) - DateTime.Now);
                        FKLogging.FKLog(Strings.FKCleanup_25 + wait, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                        Thread.Sleep(wait);
                    }
                }
                // The whole cleanup runs here, on the thread that called the constructor, and the
                // constructor returns only when it is done. bDisplayForm is false so Main skips
                // Application.Run.
                bDisplayForm = false;
                gbRun = true;
                CleanupDisks();
                return;
            }

            labDiskCleanup.Text = Branding.ShortProductName + "\n" + Strings.Disk_Cleanup;
            // Interactive runs default to fast mode, which skips every IdleCheck throttle during
            // the walk.
            gbFast = true;
            btnStart.Select();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmFKCleanup));
            this.btnStart = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labDiskSpace = new System.Windows.Forms.Label();
            this.labDiskSpaceLabel = new System.Windows.Forms.Label();
            this.labCurrentDirectory = new System.Windows.Forms.Label();
            this.labDirsChecked = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.timer1 = new System.Timers.Timer();
            this.btnPause = new System.Windows.Forms.Button();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.chkKillAll = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.labDiskCleanup = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnStart
            // 
            resources.ApplyResources(this.btnStart, "btnStart");
            this.helpProvider1.SetHelpString(this.btnStart, resources.GetString("btnStart.HelpString"));
            this.btnStart.Name = "btnStart";
            this.helpProvider1.SetShowHelp(this.btnStart, ((bool)(resources.GetObject("btnStart.ShowHelp"))));
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.helpProvider1.SetHelpString(this.btnCancel, resources.GetString("btnCancel.HelpString"));
            this.btnCancel.Name = "btnCancel";
            this.helpProvider1.SetShowHelp(this.btnCancel, ((bool)(resources.GetObject("btnCancel.ShowHelp"))));
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.progressBar1);
            this.groupBox1.Controls.Add(this.labDiskSpace);
            this.groupBox1.Controls.Add(this.labDiskSpaceLabel);
            this.groupBox1.Controls.Add(this.labCurrentDirectory);
            this.groupBox1.Controls.Add(this.labDirsChecked);
            this.groupBox1.Controls.Add(this.label3);
            this.helpProvider1.SetHelpString(this.groupBox1, resources.GetString("groupBox1.HelpString"));
            this.groupBox1.Name = "groupBox1";
            this.helpProvider1.SetShowHelp(this.groupBox1, ((bool)(resources.GetObject("groupBox1.ShowHelp"))));
            this.groupBox1.TabStop = false;
            // 
            // labDiskSpace
            // 
            resources.ApplyResources(this.labDiskSpace, "labDiskSpace");
            this.labDiskSpace.Name = "labDiskSpace";
            // 
            // labDiskSpaceLabel
            // 
            resources.ApplyResources(this.labDiskSpaceLabel, "labDiskSpaceLabel");
            this.labDiskSpaceLabel.Name = "labDiskSpaceLabel";
            // 
            // labCurrentDirectory
            // 
            resources.ApplyResources(this.labCurrentDirectory, "labCurrentDirectory");
            this.labCurrentDirectory.BackColor = System.Drawing.SystemColors.Control;
            this.labCurrentDirectory.Name = "labCurrentDirectory";
            // 
            // labDirsChecked
            // 
            resources.ApplyResources(this.labDirsChecked, "labDirsChecked");
            this.labDirsChecked.Name = "labDirsChecked";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // timer1
            // 
            this.timer1.SynchronizingObject = this;
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
            // 
            // btnPause
            // 
            resources.ApplyResources(this.btnPause, "btnPause");
            this.helpProvider1.SetHelpString(this.btnPause, resources.GetString("btnPause.HelpString"));
            this.btnPause.Name = "btnPause";
            this.helpProvider1.SetShowHelp(this.btnPause, ((bool)(resources.GetObject("btnPause.ShowHelp"))));
            this.btnPause.Click += new System.EventHandler(this.btnPause_Click);
            // 
            // helpProvider1
            // 
            resources.ApplyResources(this.helpProvider1, "helpProvider1");
            // 
            // chkKillAll
            // 
            resources.ApplyResources(this.chkKillAll, "chkKillAll");
            this.helpProvider1.SetHelpString(this.chkKillAll, resources.GetString("chkKillAll.HelpString"));
            this.chkKillAll.Name = "chkKillAll";
            this.helpProvider1.SetShowHelp(this.chkKillAll, ((bool)(resources.GetObject("chkKillAll.ShowHelp"))));
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.listView1);
            this.helpProvider1.SetHelpString(this.groupBox2, resources.GetString("groupBox2.HelpString"));
            this.groupBox2.Name = "groupBox2";
            this.helpProvider1.SetShowHelp(this.groupBox2, ((bool)(resources.GetObject("groupBox2.ShowHelp"))));
            this.groupBox2.TabStop = false;
            // 
            // listView1
            // 
            resources.ApplyResources(this.listView1, "listView1");
            this.listView1.CheckBoxes = true;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listView1.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("listView1.Items")))});
            this.listView1.Name = "listView1";
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listView1_ItemChecked);
            this.listView1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.listView1_ItemCheck);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // labDiskCleanup
            // 
            resources.ApplyResources(this.labDiskCleanup, "labDiskCleanup");
            this.labDiskCleanup.Name = "labDiskCleanup";
            this.helpProvider1.SetShowHelp(this.labDiskCleanup, ((bool)(resources.GetObject("labDiskCleanup.ShowHelp"))));
            // 
            // groupBox3
            // 
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Controls.Add(this.chkKillAll);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // frmFKCleanup
            // 
            this.AcceptButton = this.btnStart;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.labDiskCleanup);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnPause);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnStart);
            this.HelpButton = true;
            this.helpProvider1.SetHelpKeyword(this, resources.GetString("$this.HelpKeyword"));
            this.helpProvider1.SetHelpNavigator(this, ((System.Windows.Forms.HelpNavigator)(resources.GetObject("$this.HelpNavigator"))));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmFKCleanup";
            this.helpProvider1.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion Windows Form Designer generated code

        #region new disk space calculations...
        /// <summary>
        /// Used by CleanFKDir1 to read the cluster geometry of the volume that holds a store. The
        /// results are 32-bit, so they are widened to long before any multiplication.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern bool GetDiskFreeSpace(string lpRootPathName, out Int32 lpSectorsPerCluster, out Int32 lpBytesPerSector,
                   out Int32 lpNumberOfFreeClusters, out Int32 lpTotalNumberOfClusters);
        #endregion


        /// <summary>
        /// Returns 0 on success or on a scheduled skip, and 1 on bad switches, a held mutex or a
        /// failure. The completion record and the mutex release in the finally block run on every
        /// path that reached the form.
        /// </summary>
        [STAThread]
        private static int Main(string[] aArgs) {
            frmFKCleanup form = null;
            bool bDisplayForm = false;
            Mutex mutex = null;
            int iExit = 0;

            FKLogging.FKLog("Starting cleanup with arguments " + String.Join(" ", aArgs) + " " + FKLogging.FKApplicationAndVersion(), FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
            try {
                string sKeyHash = "1234567890";
                // generate and throw away a bogus key to warm up the code for later...
                FKTargets.DecryptString("ABCDEFGH", ref sKeyHash);

                // The argument array is passed by reference, so the parser can replace it.
                // ParseCleanupArguments then reads whatever array comes back.
                gxMode = FKPurge.ParseCleanupMode(ref aArgs);
                gbServerMode = (FKPurge.enumCleanupMode.SERVER == gxMode);

                // Server mode needs the Enterprise setup. ServerCleanupMode uses bDisplayForm to
                // mean "run today", and a false value ends the process here with its exit code.
                if (gbServerMode) {
                    if (!FKEnterprise.InitFKEA(true))
                        throw new ApplicationException("Running with -s without Enterprise setup.");
                    iExit = ServerCleanupMode(ref aArgs, out bDisplayForm);
                    if (!bDisplayForm)
                        return iExit;
                }

                try {
                    // If -t or -g switched on test mode, the Enterprise connection must
                    // initialise. If it does not, the run ends quietly with exit code 0.
                    bool biOldTestOnly = gbTestOnly;
                    ParseCleanupArguments(aArgs);
                    if (gbTestOnly != biOldTestOnly)
                        if (!FKEnterprise.InitFKEA())
                            return 0;
                } catch (ArgumentException) {
                    iExit = 1;
                    return iExit;
                }
            } catch (Exception ex) {
                if (ex.Message.Length > 0)
                    FKLogging.FKLog(Strings.FKCleanup_29 + ex.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                iExit = 1;
                return iExit;
            }

            // There is one mutex per mode, for example "FKCleanupMutex" followed by the mode name.
            // A client run and an enterprise run can therefore overlap, but a second run of the
            // same mode exits with 1. Interactive runs never take it.
            if (FKPurge.enumCleanupMode.INTERACTIVE != gxMode) {
                mutex = new Mutex(true, "FKCleanupMutex" + gxMode.ToString(), out bool createdNew);
                if (!createdNew) {
                    FKLogging.FKLog(string.Format(Strings.FKCleanup_31, gxMode.ToString()), FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    iExit = 1;
                    return iExit;
                }
            }

            // A true result means an agent update was started, so the process exits before any
            // cleanup.
            if (CheckForAgentUpdates())
                return 0;

            try {
                // For scheduled modes this call does all the cleaning. For interactive mode it
                // only prepares the window, and Application.Run shows it.
                form = new frmFKCleanup(out bDisplayForm);
                if (bDisplayForm) {
                    Application.Run(form);
                }
                iExit = 0;
            } catch {
                iExit = 1;
            } finally {
                // Clearing gbRun here stops any loop still testing it, including on the exception
                // path.
                gbRun = false;
                
                // Outside server mode the license is refreshed when a key is invalid or expiring.
                // Outside test mode, offline changes, settings and profile values are then pushed.
                if (!gbServerMode) {
                    var lic = new FKLicenses();
                    if (!lic.keyLicKey.gbValid || !lic.keyAcKey.gbValid || lic.keyLicKey.gbLicenseExpires) {
                        if (FKEnterprise.InitFKEA())
                            FKEnterprise.GetLicenseFromService("", out _);
                    }
                    if (!gbTestOnly) {
                        // Push offline specific changes to the FKEA service (policy,license)...
                        FKSync.SyncReport(out _, out _);

                        // sync up the config k/v in the registry to the settings table for activity...
                        FKSync.CopyOperation("Check", out _);

                        // sync values for quota, log level and log role
                        FKTokens.UserProfilesUpdate();
                    }
                }

                // Non-interactive runs record completion in the Cleanup table of the Policies
                // database. In client mode the file-list file of each target is first fetched.
                if (form != null && !form.gbInteractive) {
                    SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
                    // pull FAB up for remote agents...
                    if (form.gbClient) {
                        FKTargets.GetTargets(out FKTarget[] axTargets, dbLite);
                        foreach (FKTarget updateTarget in axTargets) {
                            FKLogging.FKLog("FKCleanup", "GetFileListFile: " + updateTarget.Name, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup, dbLite);
                            FKTargets.GetFileListFile(updateTarget);
                        }
                    }
                    // The column prefix picks the enterprise or local pair. For a client run that
                    // succeeded, the statement is "UPDATE Cleanup SET LocalDoneUtc='<utc>',
                    // LocalStatus=0".
                    String sPrefix = (form.gbEnterprise ? "Remote" : "Local");
                    string sUpdate = "UPDATE Cleanup SET " + sPrefix + "DoneUtc='" +
                        FKSQLite.DateTimeString(DateTime.UtcNow, 3) +
                        "', " + sPrefix + "Status=" + iExit;
                    var dbCmd = new SQLiteCommand(sUpdate, dbLite);
                    try { FKSQLite.FKExecuteNonQuery(dbCmd); }
                    finally { if (dbCmd != null) dbCmd.Dispose(); }
                    FKLogging.FKLog("FKCleanup", "Done: " + sUpdate, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup, dbLite);
                    dbLite.Close();
                }

                // Only the thread that created the mutex with initial ownership releases it, and
                // only when a mutex was taken.
                if (null != mutex) {
                    mutex.ReleaseMutex();
                }
            }
            return iExit;
        }
        /// <summary>
        /// Runs an agent self-update at most once per day, only in client mode and not in test
        /// mode. A true return tells Main to exit without cleaning.
        /// </summary>
        private static bool CheckForAgentUpdates() {
            if (gbTestOnly || FKPurge.enumCleanupMode.CLIENT != gxMode)
                return false;

            // UpdateCleanupValid holds the date of the last attempt that counts. If that date is
            // today or later, the check is skipped. Registry.GetValue returns the "" default when
            // the value is missing and null when the key is missing, and both cases go on to the
            // next check.
            string sValid = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, "UpdateCleanupValid", "");
            if (null != sValid &&
                sValid.Length > 0) {
                var dt  = FKSQLite.DateTimeParse(sValid);
                if (dt.Date >= DateTime.Now.Date)
                    return false;
            }

            string sUpdate = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, "Updates", "");
            if (null == sUpdate || sUpdate.Length == 0)
                return false;

            // Only the first letter of Updates matters. With "A" the install runs only for SYSTEM
            // or an administrator; with "N" the install runs with its first flag false. Any other
            // letter means no update.
            var cStart = Char.ToUpper(sUpdate[0]);
            switch (cStart) {
                case 'A':
                case 'N':
                    // Only Lite or Pro licenses take part in the update.
                    var lic = new FKLicenses();
                    if (!lic.keyLicKey.gbFKLite && !lic.keyLicKey.gbFKPro)
                        return false;

                    FKEnterprise.AgentUpdateCodes x = FKEnterprise.AgentUpdateCodes.Undefined;
                    string sError = "";
                    // With A, the install call is made only for SYSTEM or an administrator;
                    // otherwise x stays Undefined.
                    if (cStart == 'A') {
                        var actIdentity = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                        if (WindowsIdentity.GetCurrent().IsSystem ||
                            actIdentity.IsInRole(WindowsBuiltInRole.Administrator)) { 
                            x = FKEnterprise.InstallAgentForProOrLite(Branding.WebServiceURL, null, "", "",
                                                                  true, true, out sError);
                        }
                    } else if (cStart == 'N') {
                        x = FKEnterprise.InstallAgentForProOrLite(Branding.WebServiceURL, null, "", "",
                                                                  false, true, out sError);
                    }

                    // The attempt and its result are always recorded. The valid date is stamped
                    // only when the result is not Throttled, so a throttled attempt is retried on
                    // the next run the same day. Registry errors, including a missing key (which
                    // makes rkLocal null), are swallowed.
                    RegistryKey rkLocal = null;
                    try {
                        rkLocal = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true);
                        string now = FKSQLite.DateTimeString(DateTime.Now);
                        rkLocal.SetValue("UpdateCleanupChecked", now);
                        rkLocal.SetValue("UpdateCleanupResult", x.ToString());
                        if (x != FKEnterprise.AgentUpdateCodes.Throttled)
                            rkLocal.SetValue("UpdateCleanupValid", now); // if we're at work today, that's enough...
                    } catch { } 
                    finally { if (rkLocal != null) rkLocal.Close(); }

                    // Only InitiatedUpdate stops the cleanup. Failure and UnsupportedOS log their
                    // error text at debug level, and UpToDate or Throttled log the version found
                    // in UpdateVersion.
                    switch (x) {
                        case FKEnterprise.AgentUpdateCodes.InitiatedUpdate:
                            FKLogging.FKLog(Strings.FKCleanup_UpdateStarted, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Cleanup);
                            return true;
                        case FKEnterprise.AgentUpdateCodes.UnsupportedOS:
                        case FKEnterprise.AgentUpdateCodes.Failure:
                            FKLogging.FKLog(sError, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                            break;
                        case FKEnterprise.AgentUpdateCodes.UpToDate:
                        case FKEnterprise.AgentUpdateCodes.Throttled:
                            string sMsgVer = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, "UpdateVersion", "");
                            if (null != sMsgVer) {
                                string sFmt = (x == FKEnterprise.AgentUpdateCodes.UpToDate) ? Strings.FKCleanup_UpdateDetected : Strings.FKCleanup_UpdateThrottled;
                                FKLogging.FKLog(string.Format(sFmt, sMsgVer), FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Cleanup);
                            }
                            break;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// gbRun is cleared before Close so that a walk still pumping messages stops at its next
        /// check.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e) {
            gbRun = false;
            Close();
        }
        /// <summary>
        /// Toggles the pause flag and swaps the button caption. The walk waits in ProcessFKDir
        /// while the flag is set.
        /// </summary>
        private void btnPause_Click(object sender, EventArgs e) {
            if (gbPause) {
                btnPause.Text = Strings.FKCleanup_40;
                gbPause = false;
            } else {
                btnPause.Text = Strings.FKCleanup_41;
                gbPause = true;
            }
        }
        /// <summary>
        /// The Start button is also Stop: while a run is active, a click only clears gbRun and
        /// restores the idle state of the buttons, and the walk notices the flag and ends.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e) {
            if (gbRun) {
                gbRun = false;
                btnPause.Enabled = false;
                btnCancel.Enabled = true;
                btnStart.Text = Strings.FKCleanup_42;
                btnStart.Select();
                progressBar1.Visible = false;
            } else {
                btnStart.Text = Strings.FKCleanup_43;
                btnPause.Enabled = true;
                btnCancel.Enabled = false;
                // An interactive Start always deletes for real, whatever switches were given.
                gbTestOnly = false;
                gbKillAll = this.chkKillAll.Checked;

                giDirsChecked = 0;
                giBytesFreed = 0;
                giFilesFreed = 0;
                labDiskSpace.Text = Strings.FKCleanup_44;
                if (gbTestOnly)
                    labDiskSpaceLabel.Text = Strings.FKCleanup_45;
                else
                    labDiskSpaceLabel.Text = Strings.FKCleanup_46;
                int iMax = 0;

                // Interactive runs size the progress bar in two passes. First, each checked
                // location gets a placeholder span of 25,600 steps while its directories are
                // counted. Then the maximum is set to the number of six-character directories, one
                // step each. Example: two checked items give a first maximum of 51,201; a store
                // with 40 two-character directories gets a step of 640, so counting them fills its
                // 25,600-step span.
                if (gbInteractive) {
                    // currently interactive mode... set up progress bar...
                    int iInc = 256 * 100;
                    int iMaxPlaceHolder = iInc * this.listView1.CheckedItems.Count;

                    string sFKRepository = FKPurge.GetFKRepository();

                    progressBar1.Maximum = iMaxPlaceHolder+1;
                    progressBar1.Step = 1;
                    progressBar1.Value = 0;
                    progressBar1.Visible = true;

                    gbRun = true;
                    // Item 0 is always the local repository, because LoadBackupLocations adds it
                    // first.
                    if (listView1.Items[0].Checked && Directory.Exists(sFKRepository)) {
                        List<string> asTUs = new List<string>();
                        string[] asDirs = Directory.GetDirectories(sFKRepository);
                        foreach (string s in asDirs) {
                            // The "??" and "??????" patterns match the two levels that CleanFKDir2
                            // and CleanFKDir2a descend. CleanFKDir2a steps the bar once per
                            // six-character directory, so iMax matches the number of steps that
                            // will be taken.
                            asTUs.AddRange(Directory.GetDirectories(s, "??"));
                        }
                        if (asTUs.Count > 0)
                            progressBar1.Step = iInc / asTUs.Count;
                        
                        foreach (string s in asTUs) {
                            asDirs = Directory.GetDirectories(s, "??????");
                            iMax += asDirs.Length;
                            progressBar1.PerformStep();
                            Application.DoEvents();
                        }
                    }

                    // Index 1 onward are backup locations. Each is connected only for counting,
                    // errors are ignored so counting cannot stop the run, and the connection is
                    // always dropped again.
                    for (int i = 1; i < listView1.Items.Count && gbRun; ++i) {
                        if (listView1.Items[i].Checked) {
                            FKTarget xTarget = ((CleanupTarget)listView1.Items[i].Tag).xTarget;
                            List<string> asComps = new List<string>();
                            try {
                                xTarget.ConnectUNC();
                                string sPath = Path.Combine(xTarget.PathToComputer, Branding.DirectoryName);
                                string[] asDirs = Directory.GetDirectories(sPath);
                                foreach (string s in asDirs)
                                    asComps.AddRange(Directory.GetDirectories(s, "??"));

                                if (asComps.Count > 0)
                                    progressBar1.Step = iInc / asComps.Count;

                                foreach (string s in asComps) {
                                    asDirs = Directory.GetDirectories(s, "??????");
                                    iMax += asDirs.Length;
                                    progressBar1.PerformStep();
                                    Application.DoEvents();
                                }
                            } catch {
                            } finally {
                                xTarget.DisconnectUNC();
                            }
                        }
                    }

                    // The +1 keeps the maximum above zero when nothing was counted.
                    progressBar1.Maximum = iMax + 1;
                    progressBar1.Step = 1;
                    progressBar1.Value = 0;
                }

                // CleanupDisks runs on the UI thread. The timer refreshes the labels, and DoEvents
                // calls inside the walk keep the window responsive.
                gbRun = true;
                gbPause = false;
                timer1.Enabled = true;
                CleanupDisks();
            }
        }

        // Remove any empty directories... add them to the directory index ...
        //
        void BuildDirIndex(string sRepository) {
            sRepository += Path.DirectorySeparatorChar;
            Hashtable hashIndex = new Hashtable();
            foreach (string sPath in hashDirIndex.Keys) {
                if (sPath.StartsWith(sRepository)) {
                    string[] asElements = sPath.Substring(sRepository.Length).Split('\\', '/');
                    if (asElements.Length >= 3) {
                        string sUnder = string.Join("\\", asElements, 1, asElements.Length - 1);
                        if (hashIndex.ContainsKey(asElements[0])) {
                            Hashtable hashTUUnder = (Hashtable)hashIndex[asElements[0]];
                            hashTUUnder.Add(sUnder, hashDirIndex[sPath]);
                            hashIndex[asElements[0]] = hashTUUnder;
                        } else {
                            Hashtable hashTUUnder = new Hashtable();
                            hashTUUnder.Add(sUnder, hashDirIndex[sPath]);
                            hashIndex.Add(asElements[0], hashTUUnder);
                        }
                    }
                }
            }

            foreach (string sHashedTU in hashIndex.Keys) {
                try {
                    StreamWriter sw = new StreamWriter(sRepository + sHashedTU + "\\DirIndex.txt", false, System.Text.Encoding.Unicode);
                    sw.WriteLine("Hashed Name\t Full Directory Path");
                    sw.WriteLine("-----------\t---------------------");
                    string sRepoPath;
                    // The element name gives the source root. "X@" becomes "X:\" (the letter in
                    // upper case), "@" becomes "/", and any other name becomes a UNC prefix
                    // "\\name\".
                    if (sHashedTU.Length == 2 && sHashedTU[1] == '@') {
                        sRepoPath = Char.ToUpper(sHashedTU[0]) + @":\";
                    } else if (sHashedTU == "@") { // Linux: the folders under the root
                        sRepoPath = "/";
                    } else {
                        sRepoPath = @"\\" + sHashedTU + @"\";
                    }
                    Hashtable hashTU = (Hashtable)hashIndex[sHashedTU];
                    string[] asKeys = new string[hashTU.Count];
                    hashTU.Keys.CopyTo(asKeys, 0);
                    string[] asVals = new string[hashTU.Count];
                    hashTU.Values.CopyTo(asVals, 0);
                    // Array.Sort with two arrays orders the original paths and carries the hashed
                    // keys along, so the index lists directories in order of their original path.
                    Array.Sort(asVals, asKeys, 0, asVals.Length); 
                    foreach (string key in asKeys) {
                        // A stored value of "\" means the root of the source itself, so only the
                        // root prefix is written.
                        if ((string)hashTU[key] == "\\") {
                            sw.WriteLine(" " + key + "\t" + sRepoPath);
                        } else {
                            sw.WriteLine(" " + key + "\t" + sRepoPath + (string)hashTU[key]);
                        }
                    }
                    sw.Close();
                } catch { ; }
                hashDirIndex = new Hashtable();
            }
        }

        /// <summary>
        /// Writes FileList.txt and its bz2 copy in the store from gaCurrentFiles. An empty list
        /// deletes both catalogs. The text is written under a temporary name and moved in only
        /// after it is closed, so an error while writing leaves the previous catalog in place.
        /// </summary>
        void BuildFileList(string sRepository) {
            try {
                if (!Directory.Exists(sRepository))
                    return;
                string sHashedTU = "";
                string sTempTxt = Path.Combine(sRepository, "FileList.tmp.txt");
                string sCatalog = Path.Combine(sRepository, "FileList.txt");
                string sTempBz2 = Path.Combine(sRepository, "FileList.tmp.bz2");
                string sCatalogBz2 = Path.Combine(sRepository, "FileList.txt.bz2");
                if (0 == gaCurrentFiles.Count) {
                    File.Delete(sCatalogBz2);
                    File.Delete(sCatalog);
                    return;
                }

                StreamWriter sw = new StreamWriter(sTempTxt, false, System.Text.Encoding.Unicode);
                foreach (CurrentFile x in gaCurrentFiles) {
                    // A header line is written whenever the hashed directory changes. This relies
                    // on entries of the same directory being consecutive, which holds because
                    // RememberCurrentFile appends them during one directory's walk.
                    if (x.sHashedDir != sHashedTU) {
                        // Entries that do not belong to this repository, or that have no separator
                        // after the source element, are skipped without a header.
                        if (!x.sHashedDir.StartsWith(sRepository + Path.DirectorySeparatorChar))
                            continue;
                        string sOurStart = x.sHashedDir.Substring((sRepository + Path.DirectorySeparatorChar).Length);
                        int iSep = sOurStart.IndexOfAny(new char[] { '\\', '/' });
                        if (iSep < 0)
                            continue;
                        string sOur = sOurStart.Substring(0, iSep);
                        string sHostTU = "";
                        if (sOur.Length == 2 && sOur[1] == '@') {
                            sHostTU = Char.ToUpper(sOur[0]) + @":\";
                        } else if (sOur == "@") { // Linux: the folders under the root
                            sHostTU = "/";
                        } else {
                            sHostTU = @"\\" + sOur + @"\";
                        }
                        // Header example: for the hashed directory "R\C@\ab\abcdef" with index
                        // value "Users\x", the line is "C:\Users\x\", a tab, then "C@\ab\abcdef\".
                        // A "\" index value leaves only the root "C:\".
                        string s = sHostTU;
                        if ((string)hashDirIndex[x.sHashedDir] != "\\") {
                            s += ((string)hashDirIndex[x.sHashedDir]) + "\\";
                        }
                        s += "\t" + sOurStart + "\\";
                        sw.WriteLine(s);
                        sHashedTU = x.sHashedDir;
                    }
                    // A file line holds name, timestamp and uncompressed size, separated by tabs.
                    // A fourth field appears only when flagged: "D" for deleted, "O" for
                    // open-file, or "DO" for both. The lines for older versions follow.
                    string w = x.sFilename + "\t" + FKSQLite.DateTimeString(x.dtTimestampUtc, 3) + "\t" + x.iUncompressedSize.ToString();
                    if (x.bIsDeleted || x.bIsOFP) {
                        w += "\t";
                        if (x.bIsDeleted)
                            w += "D";
                        if (x.bIsOFP)
                            w += "O";
                    }
                    sw.WriteLine(w);
                    foreach (string s in x.asVersions)
                        sw.WriteLine(s);
                }
                sw.Close();
                File.Delete(sCatalog);
                File.Move(sTempTxt, sCatalog);
                // rs_compress returns 0 on success. Any other code is turned into text by
                // rs_strerror, thrown, and logged by the catch below, which leaves the old bz2
                // file in place.
                int iReturn = FKTargets.rs_compress(sCatalog, sTempBz2);
                if (0 != iReturn) {
                    string sError = new string(FKTargets.rs_strerror(iReturn));
                    throw new System.Exception(Strings.FKCleanup_53 + sError);
                }
                File.Delete(sCatalogBz2);
                File.Move(sTempBz2, sCatalogBz2);
            } catch (System.Exception ex) {
                string sLog = string.Format("Building file list for \"{0}\" Error {1}", sRepository, ex.Message);
                FKLogging.FKLog(sLog, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
            }
            // The list is cleared on every path, including errors, so the next store starts empty.
            gaCurrentFiles = new List<CurrentFile>();
        }
        /// <summary>
        /// Cleans one store. It removes old temp files, starts fresh statistics, measures the
        /// volume, reads the stored quota, walks the first level of subdirectories, totals the
        /// space used, and writes the quota record back. For a backup location it also queues a
        /// status report. The path must end in the store folder name, or the call throws.
        /// </summary>
        void CleanFKDir1(string sDir, CleanupTarget xCleanup) {
            FKTarget xTarget = xCleanup.xTarget;
            RepositoryStats xOldStats = null;
            bool bIsQuota = null != xTarget && xTarget.Quota > 0;

            if (!sDir.EndsWith(Branding.DirectoryName))
                throw new Exception("Must end in " + Branding.DirectoryName + ": " + sDir);

            if (!Directory.Exists(sDir))
                return;

            ProcessTempFiles(sDir, "FK*.tmp*");
            CleanupTempDirs(sDir);
            xStats = new RepositoryStats();
            string sRoot = "";
            // The root passed to GetDiskFreeSpace is "C:\" for a drive-letter path, the store path
            // itself for a path starting with '/', and the share name for a remote share. The
            // local repository, which has no target, falls through with an empty root when neither
            // pattern fits.
            if (@":\" == sDir.Substring(1, 2))
                sRoot = sDir.Substring(0, 3);
            else if ('/' == sDir[0]) // Linux: the file system that holds the store
                sRoot = sDir;
            else if (null != xTarget) {
                if (xTarget.IsRemoteShare)
                    sRoot = xTarget.ShareName;
                else
                    throw new Exception("Not disk and not remote??? " + xTarget.UriString);
            }

            // Example: 8 sectors of 512 bytes give a 4,096-byte cluster, and 1,000,000 total
            // clusters give a volume of 4,096,000,000 bytes. The casts to long come before the
            // multiplication so large volumes do not overflow int.
            if (GetDiskFreeSpace(sRoot,
                    out int iSectorsPerCluster, out int iBytesPerSector,
                    out int iFreeClusters, out int iTotalClusters)) {
                xStats.iBytesPerCluster = iBytesPerSector * iSectorsPerCluster;
                xStats.lVolumeSize = (long)iTotalClusters * xStats.iBytesPerCluster;
                xStats.lFreeSpace = (long)iFreeClusters * xStats.iBytesPerCluster;
            }

            // The previous required-quota figure is read only for targets with a positive quota,
            // and it is carried over only when the read succeeds.
            bool getQuotaPerformed = bIsQuota && FKPurge.FKGetQuota(sDir, out xOldStats);
            if (getQuotaPerformed)
                xStats.lRequiredQuota = xOldStats.lRequiredQuota;

            string[] asSubDirs = Directory.GetDirectories(sDir);
            for (int i = 0; i < asSubDirs.Length && gbRun; ++i) {
                CleanFKDir2(asSubDirs[i], xTarget);
            }

            ComputeFileSpace(sDir);

            // Once the used space falls below the quota, the required figure is cleared.
            if (bIsQuota && xStats.lQuotaUsed < xTarget.Quota)
                xStats.lRequiredQuota = 0;

            FKPurge.FKSetQuota(sDir, xStats, xTarget);

            // The local repository passes a CleanupTarget whose xTarget is null, so it never
            // produces a backup-location report.
            if (null != xTarget)
                SaveBLStatus(sDir, xCleanup);
        }
        /// <summary>
        /// First level below a store. Each subdirectory goes to CleanFKDir2a and then the space is
        /// totalled. A directory with no subdirectories is deleted recursively, and delete errors
        /// are ignored.
        /// </summary>
        void CleanFKDir2(string sDir, FKTarget xTarget) {
            if (!gbFast) {
                FKSync.IdleCheck();
            }
            string[] asSubDirs = Directory.GetDirectories(sDir);
            if (asSubDirs.Length > 0) {
                for (int i = 0; i < asSubDirs.Length && gbRun; ++i) {
                    gsCurrentDir = asSubDirs[i];
                    if (gbInteractive)
                        Application.DoEvents();
                    CleanFKDir2a(asSubDirs[i], xTarget);
                }
                ComputeFileSpace(sDir);
            } else {
                try {
                    Directory.Delete(sDir, true);
                } catch { }
            }
        }
        /// <summary>
        /// Second level. Only six-character subdirectories are processed, and each one advances the
        /// interactive progress bar by one step. If none exist, the directory is deleted
        /// recursively even when it still holds other entries.
        /// </summary>
        void CleanFKDir2a(string sDir, FKTarget xTarget) {
            if (!gbFast) {
                FKSync.IdleCheck();
            }
            string[] asSubDirs = Directory.GetDirectories(sDir, "??????");
            if (asSubDirs.Length > 0) {
                for (int i = 0; i < asSubDirs.Length && gbRun; ++i) {
                    gsCurrentDir = asSubDirs[i];
                    if (gbInteractive)
                        Application.DoEvents();
                    CleanFKDir3(asSubDirs[i], xTarget);
                    if (gbInteractive) {
                        progressBar1.PerformStep();
                        Application.DoEvents();
                    }
                    // RemoveEmptyDirectories in ProcessFKDir can delete a six-character directory
                    // and then its now-empty parent, which is this directory, so the loop stops
                    // once it is gone.
                    if (!Directory.Exists(sDir))
                        return;
                }
                ComputeFileSpace(sDir);
            } else {
                try {
                    Directory.Delete(sDir, true);
                } catch { }
            }
        }
        /// <summary>
        /// Third level. The desktop.ini of the directory gives the original path it mirrors.
        /// Without that path the directory is reported and skipped; for the local repository (null
        /// target) it is also deleted once it is more than 60 minutes old, so a directory still
        /// being created is left alone.
        /// </summary>
        void CleanFKDir3(string sDir, FKTarget xTarget) {
            if (!gbFast) {
                FKSync.IdleCheck();
            }
            string sHashedDir = FKPurge.HashedDirFromDesktop(Path.Combine(sDir, "desktop.ini"));
            if (sHashedDir == "") {
                if (gbInteractive)
                    MessageBox.Show(Strings.FKCleanup_61 + sDir);
                else
                    FKLogging.FKLog(Strings.FKCleanup_61 + sDir, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                if (null == xTarget) {
                    DirectoryInfo di = new DirectoryInfo(sDir);
                    if (di.CreationTime.AddMinutes(60) < DateTime.Now) {
                        try {
                            di.Delete(true);
                        } catch { }
                    }
                }
                return;
            }
            // The first sighting of a path is recorded for the catalogs; a later duplicate is
            // ignored instead of throwing.
            if (!hashDirIndex.ContainsKey(sDir))
                hashDirIndex.Add(sDir, sHashedDir);
            ++giDirsChecked;

            // Any error in one directory is logged and the walk goes on with the next.
            try {
                ProcessFKDir(sDir, sHashedDir, xTarget);
                ComputeFileSpace(sDir);
            } catch (Exception ex) {
                FKLogging.FKLog("Error while cleaning " + sDir + " (continuing): " + ex.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                // continue with next...
            }
        }
        /// <summary>
        /// Cleans one checked backup location and logs how much was found or freed, computed as the
        /// change in the global counters during this call.
        /// </summary>
        void CleanTarget(CleanupTarget xCleanup) {
            long lBytesFreed = giBytesFreed;
            uint iFilesFreed = giFilesFreed;
            uint iDirsChecked = giDirsChecked;
            DateTime start = DateTime.Now;

            FKTarget xTarget = xCleanup.xTarget;

            CleanupUNCTarget(xCleanup);

            TimeSpan delta = DateTime.Now - start;
            iFilesFreed = giFilesFreed - iFilesFreed;
            // Adding 511 before dividing by 1024 rounds to the nearest kilobyte, with an exact
            // half rounding down. Example: 1,537 bytes give 2 kB and 1,536 bytes give 1 kB.
            lBytesFreed = (long)((giBytesFreed - lBytesFreed + 511) / 1024);
            iDirsChecked = giDirsChecked - iDirsChecked;
            string sLog = string.Format(Strings.FKCleanup_62, gbTestOnly ? Strings.FKCleanup_63 : Strings.FKCleanup_64, xTarget.Name, // label
                        delta.ToString().Substring(0, 8), // time
                        gbTestOnly ? Strings.FKCleanup_65 : Strings.FKCleanup_66, // things found or deleted
                        lBytesFreed.ToString("N0"), // kB found or freed
                        iFilesFreed.ToString("N0"), FKLogging.FKApplicationAndVersion());
            FKLogging.FKLog(sLog, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Cleanup);
        }
        /// <summary>
        /// Database housekeeping. It finishes or aborts pending transactions, deletes backup
        /// records older than 30 days, deletes logs older than 30 days and debug logs older than 7
        /// days, and drops OFP chunk rows whose target no longer exists. A VACUUM pass follows at
        /// most once per day. The summary built in gsCurrentDir is logged only when something
        /// changed.
        /// </summary>
        void CleanupClientDatabase() {
            DateTime timeStart = DateTime.Now;
            SQLiteConnection dbLite = null;
            string sSQL = "";
            int iVacFiles = 0;
            long iVacBegin = 0, iVacEnd = 0;
            try {
                // The first ten characters of today's midnight string. The ordinal compare below
                // treats a stored last-vacuum prefix that sorts lower as an earlier day.
                string sYesterday = FKSQLite.DateTimeString(DateTime.Now.Date).Substring(0, 10);
                string sLastVacuum = "2000-01-01";

                int iDeletes = 0;
                int iTransOK = 0;
                int iTransAbort = 0;
                int iLogsDeleted = 0;
                bool bRedoVacuum = false;
                int iDays = 30;

                dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.All);
                gsCurrentDir = Strings.FKCleanup_67 + FKLogging.FKApplicationAndVersion();
                if (gbInteractive)
                    Application.DoEvents();

                FKSQLite.FKCleanTransactions(dbLite, out iTransOK, out iTransAbort);
                gsCurrentDir += Strings.FKCleanup_68 + iTransOK.ToString("N0");
                gsCurrentDir += Strings.FKCleanup_69 + iTransAbort.ToString("N0");

                SQLiteCommand dbCmd = dbLite.CreateCommand();
                try { // delete backup records
                    string sOldestRecord = FKSQLite.DateTimeString(DateTime.UtcNow.AddDays(-iDays));
                    dbCmd.CommandText = "DELETE FROM BackupOperations WHERE TimeUtc < '" + sOldestRecord + "';";
                    iDeletes = FKSQLite.FKExecuteNonQuery(dbCmd);
                    gsCurrentDir += Strings.BackupRecordsDeleted + iDeletes.ToString("N0");
                } finally { if (dbCmd != null) dbCmd.Dispose(); }

                SQLiteTransaction dbTransaction = dbLite.BeginTransaction();
                try {
                    SQLiteCommand dbDelCmd = dbLite.CreateCommand();
                    try {
                        DateTime timeMonthAgo = DateTime.Now;
                        string sMonthAgoLocal = FKSQLite.DateTimeString(timeMonthAgo.AddDays(-iDays));
                        DateTime timeWeekAgo = DateTime.Now;
                        string sWeekAgoLocal = FKSQLite.DateTimeString(timeWeekAgo.AddDays(-7));
                        dbDelCmd.CommandText = "DELETE FROM Log WHERE LogTime < '" + sMonthAgoLocal + "' OR (LogTime < '" + sWeekAgoLocal + "' AND Severity='Debug');";
                        iLogsDeleted = FKSQLite.FKExecuteNonQuery(dbDelCmd);
                        gsCurrentDir += Strings.FKCleanup_73 + iLogsDeleted.ToString("N0");

                        dbDelCmd.CommandText = "DELETE FROM OFPChunks WHERE TargetID NOT IN (SELECT TargetID FROM Targets);";
                        iDeletes = FKSQLite.FKExecuteNonQuery(dbDelCmd);
                        gsCurrentDir += Strings.FKCleanup_75 + iDeletes.ToString("N0");

                        dbDelCmd.CommandText = "SELECT Value FROM Parameters WHERE Keyword='LastVacuum'";
                        object o = FKSQLite.FKExecuteScalar(dbDelCmd);
                        // A LastVacuum row exists, so it is deleted before the new one is
                        // inserted.
                        if (null != o && DBNull.Value != o) {
                            sLastVacuum = o.ToString();
                            if (sLastVacuum.Length > 10)
                                sLastVacuum = sLastVacuum.Substring(0, 10);
                            bRedoVacuum = true;
                        }
                    } finally { if (dbDelCmd != null) dbDelCmd.Dispose(); }
                    dbTransaction.Commit();
                } finally { if (dbTransaction != null) dbTransaction.Dispose(); }

                dbLite.Close();

                // The vacuum runs only when the last one was on an earlier day and the system has
                // been up for at least 60 minutes.
                if (String.CompareOrdinal(sLastVacuum, sYesterday) < 0) {
                    FKSync.RebootedSinceInstallation();
                    if (FKSync.SystemBootTime.AddMinutes(60) < DateTime.Now) {
                        string sVacs = "", sVacEx = "";
                        sSQL = "";
                        // Visits the FKDB values as powers of two from Log up to, but not
                        // including, All. Numbers not defined in the enum are skipped.
                        for (int iDB = (int)FKSQLite.FKDB.Log; iDB < (int)FKSQLite.FKDB.All; iDB *= 2) {
                            if (Enum.IsDefined(typeof(FKSQLite.FKDB), (FKSQLite.FKDB)iDB)) {
                                var fkdb = (FKSQLite.FKDB)iDB;
                                // File sizes are summed before and after each VACUUM. Example:
                                // three files of 10, 5 and 2 MB that shrink to 15 MB in total give
                                // the "changed" message with 17 MB and 15 MB; equal totals give
                                // the "no change" message.
                                var fi = new FileInfo(FKSQLite.LiteFile(fkdb));
                                iVacBegin += fi.Length;
                                ++iVacFiles;
                                dbLite = FKSQLite.FKOpen(fkdb);
                                dbCmd = dbLite.CreateCommand();
                                try {
                                    dbCmd.CommandText = "VACUUM;";
                                    FKSQLite.FKExecuteNonQuery(dbCmd);
                                } finally { if (dbCmd != null) dbCmd.Dispose(); }

                                dbLite.Close();
                                fi.Refresh();
                                iVacEnd += fi.Length;
                                sVacs += ' ' + fkdb.ToString() + " = " + fi.Length.ToString("N0") + " bytes;";
                                if (!gbInteractive) {
                                    // Scheduled runs throttle through IdleCheck between databases;
                                    // interactive runs do not.
                                    FKSync.IdleCheck(250, 5000);
                                }
                            }
                        }
                        
                        // The delete of the old row and the insert of the new row are sent as one
                        // command text. The new value holds the time, the summary and the size of
                        // each file.
                        dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
                        if (bRedoVacuum)
                            sSQL += "DELETE FROM Parameters WHERE Keyword='LastVacuum';";
                        if (iVacEnd != iVacBegin) {
                            sVacEx = String.Format(Strings.FKCleanup_DBChanged, iVacBegin.ToString("N0"), iVacEnd.ToString("N0"), iVacFiles.ToString());
                        } else {
                            sVacEx = String.Format(Strings.FKCleanup_DBNoChange, iVacBegin.ToString("N0"), iVacFiles.ToString());
                        }
                        gsCurrentDir += "\n    " + sVacEx;
                        sSQL += "INSERT INTO Parameters VALUES ( 'LastVacuum', '" + FKSQLite.DateTimeString(DateTime.Now) + " " + sVacEx + sVacs + "');";
                        dbCmd = dbLite.CreateCommand();
                        try {
                            dbCmd.CommandText = sSQL;
                            FKSQLite.FKExecuteNonQuery(dbCmd);
                        } finally { if (dbCmd != null) dbCmd.Dispose(); }

                        dbLite.Close();
                        dbLite = null;
                    }
                }

                TimeSpan delta = DateTime.Now - timeStart;
                gsCurrentDir += Strings.FKCleanup_90 + delta.ToString().Substring(0, 8);

                // Logging only when work was done keeps a quiet daily run out of the log.
                if (iTransOK > 0 || iTransAbort > 0 || iLogsDeleted > 0 || (iVacEnd != iVacBegin)) {
                    FKLogging.FKLog(gsCurrentDir, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Cleanup);
                }

                if (gbInteractive) {
                    labCurrentDirectory.Text = gsCurrentDir;
                    this.Refresh();
                    Application.DoEvents();
                    // In interactive runs the summary stays on screen for three seconds before the
                    // walk starts.
                    Thread.Sleep(3000);
                }
            } catch (Exception ex) {
                // The SQL being built is appended to the error text, which shows the failing
                // statement when the vacuum phase throws.
                gsCurrentDir += Strings.FKCleanup_91 + ex.Message + "\n\n" + sSQL;
                FKLogging.FKLog(gsCurrentDir, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
            } finally {
                if (null != dbLite) {
                    dbLite.Close();
                }
            }
        }
        /// <summary>
        /// Runs at BelowNormal thread priority. Database housekeeping, policy download,
        /// server-database cleanup and temp cleanup are skipped in test mode. The local repository
        /// is cleaned next, then each checked location, and finally the controls are reset and any
        /// backup-location status is sent.
        /// </summary>
        void CleanupDisks() {
            Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
            if (!gbTestOnly) {
                CleanupClientDatabase();

                if (!gbServerMode && !gbTestOnly)
                    FKEnterprise.GetPoliciesFromFKEA(out _);

                if (gbIsFKPS) {
                    FKECleanup.CleanupServerDatabase();
                    FKECleanup.RefreshEnterpriseDirectoryObjects();
                }
                CleanupTemp();
            }
            string sRepository = FKPurge.GetFKRepository();
            if (Directory.Exists(sRepository)) {
                // The local repository is cleaned in client mode, or in interactive mode when its
                // row is checked.
                if (gbClient || (gbInteractive && ((ListViewItem)listView1.Items[0]).Checked)) {
                    // Don't clean my computer if we're in interactive mode and the agent is not checked...
                    long lBytesFreed = giBytesFreed;
                    uint iFilesFreed = giFilesFreed;
                    uint iDirsChecked = giDirsChecked;
                    DateTime start = DateTime.Now;
                    gxClientHealth.VersionStore.Path = sRepository;
                    // Loose temp files at the repository root are removed here once they are more
                    // than 60 minutes old. CleanFKDir1 then removes its own temp files and
                    // folders.
                    ProcessTempFiles(sRepository, "FKt*.tmp*");
                    // A CleanupTarget without a target object means no quota handling, no status
                    // report, and deletion of old directories that lack a desktop.ini.
                    CleanFKDir1(sRepository, new CleanupTarget());

                    if (!gbFast) {
                        FKSync.IdleCheck();
                    }
                    // The catalog and the health report both read the state left by CleanFKDir1,
                    // the file entries and xStats, so they must run before the next store starts.
                    BuildFileList(sRepository);
                    ReportClientHealth();

                    // Kill-all removes the whole repository. Otherwise the directory index is
                    // written from the entries gathered during the walk.
                    if (gbKillAll) {
                        try {
                            Directory.Delete(sRepository, true);
                        } catch { };
                    } else
                        BuildDirIndex(sRepository);

                    lBytesFreed = (long)((giBytesFreed - lBytesFreed + 511) / 1024);
                    TimeSpan delta = DateTime.Now - start;
                    iFilesFreed = giFilesFreed - iFilesFreed;
                    iDirsChecked = giDirsChecked - iDirsChecked;
                    string sLog = string.Format(Strings.FKCleanup_93, gbTestOnly ? Strings.FKCleanup_63 : Strings.FKCleanup_64, sRepository, // label
                        delta.ToString().Substring(0, 8), // time
                        gbTestOnly ? Strings.FKCleanup_65 : Strings.FKCleanup_66, // things found or deleted
                        lBytesFreed.ToString("N0"), // kB found or freed
                        iFilesFreed.ToString("N0"), FKLogging.FKApplicationAndVersion());
                    FKLogging.FKLog(sLog, FKLogging.SEVERITY.Information, FKLogging.CATEGORY.Cleanup);
                }
            }
            // Locations start at index 1. Clearing gbRun stops before the next location.
            for (int i = 1; i < listView1.Items.Count && gbRun; ++i) {
                if (listView1.Items[i].Checked)
                    CleanTarget((CleanupTarget)listView1.Items[i].Tag);
            }
            gbRun = false;
            timer1.Enabled = false;
            // A final direct call refreshes the labels with the closing totals after the timer has
            // stopped.
            timer1_Elapsed(null, null);
            btnPause.Enabled = false;
            btnCancel.Enabled = true;
            btnStart.Text = Strings.FKCleanup_42;
            btnStart.Select();
            labCurrentDirectory.Text = "";
            progressBar1.Visible = false;

            // if we have any BL status to report, let's send them out...
            if (gxBLStatus.BackupLocations.Count > 0) {
                if (!FKEnterprise.SendBLStatusToFKEA(gxBLStatus, out string sReply, out _, false))
                    FKLogging.FKLog(sReply, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
            }
        }

        /// <summary>
        /// Maintains the chunk series of one open-file directory. Series are the ChunkInfo groups
        /// built from the sorted version names. The method removes broken or superseded series,
        /// merges chained patch markers, replaces stale incomplete series with marker files, then
        /// checks the live file and creates a new baseline or patches when needed. The result is
        /// false only when a required step fails.
        /// </summary>
        bool CleanupOFP(string sFile, CleanupSettings xCleanupSettings, string[] asFiles, EvviRix.CleanupPolicy xSetting) {
            bool bChanged = false;
            string sRepository = xCleanupSettings.sVerDirectory;
            string sFullDirVersion = sRepository.TrimEnd(new char[] { '\\' });
            ArrayList chunkInfo;
            gsCurrentDir = sFullDirVersion;
            if (gbInteractive)
                Application.DoEvents();

            // In kill-all mode, delete mode removes every file and then the directory; test mode
            // only counts the files and bytes that would go. Either way the method returns here.
            if (gbKillAll) {
                // delete everything then delete the directory...
                try {
                    DirectoryInfo di = new DirectoryInfo(xCleanupSettings.sVerDirectory);
                    FileInfo[] afi = di.GetFiles("*", SearchOption.AllDirectories);
                    foreach (FileInfo f in afi) {
                        if (f.Exists) {
                            if (xCleanupSettings.bDelete) {
                                CleanRepository.DeleteVersion(f, xCleanupSettings);
                                Directory.Delete(xCleanupSettings.sVerDirectory, true);
                            } else {
                                ++xCleanupSettings.iDeleted;
                                xCleanupSettings.iBytesDeleted += f.Length;
                            }
                        }
                    }
                    return true;
                } catch (Exception e) {
                    xCleanupSettings.sErrorMessage = e.Message;
                    return false;
                }
            }

            // Without delete permission nothing below applies.
            if (!xCleanupSettings.bDelete)
                return true;

            if (!gbFast) {
                FKSync.IdleCheck();
            }

            chunkInfo = CopyOFPFile.GetChunks(asFiles);

            // Get rid of broken chunks...
            for (int i = 0; i < chunkInfo.Count - 1; i++) {
                ChunkInfo xChunk = (ChunkInfo)chunkInfo[i];
                bool bDelete = !xChunk.bIsComplete;
                if (0 == i && xChunk.afkChunks[0].IsEncrypted) {
                    string sChunk = xChunk.asChunks[0];
                    FileInfo fi = new FileInfo(sChunk);
                    if (xChunk.afkChunks.Length > 1 || fi.Length > (128 * 1024)) {
                        if (fi.CreationTimeUtc < new DateTime(2007, 11, 1, 0, 0, 0)) {
                            FKLogging.FKLog("CleanupOFP", "Possible corrupt chunk series deleted: " + sChunk, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                            bDelete = true;
                        }
                    }
                }
                if (!bDelete && xChunk.bIsOFPBaselineMarker && (xChunk.dTimestampUtc == ((ChunkInfo)(chunkInfo[i + 1])).dTimestampUtc)) {
                    bDelete = true;
                }
                if (bDelete) {
                    foreach (String sFromChunk in xChunk.asChunks) {
                        FileInfo fromChunk = new FileInfo(sFromChunk);
                        if (fromChunk.Exists) {
                            if (!gbFast) {
                                FKSync.IdleCheck();
                            }
                            CleanRepository.DeleteVersion(fromChunk, xCleanupSettings);
                        }
                    }
                    bChanged = true;
                }
            }

            // if we deleted the last one, redo the ASArray...
            if (bChanged) {
                if (!gbFast) {
                    FKSync.IdleCheck();
                }
                // The list is rebuilt from disk after deletions so later steps see only surviving
                // files.
                asFiles = Directory.GetFiles(sFullDirVersion, @"????-??-??_??.??.??.???*");
                bChanged = false;
            }

            // Remote targets follow their own retention and rebase rules.
            if (xCleanupSettings.xTarget != null) {
                return CleanupRemoteOFP(asFiles, gbFast, xCleanupSettings, xSetting);
            }

            // Without a usable latest baseline: if a latest name exists, the method fails with the
            // message. Otherwise a real baseline written in the last two hours keeps everything,
            // and in any other case every version file is deleted.
            bool bBaseline = CopyOFPFile.LatestBaseline(asFiles, out FKFilename fnLatest, out _, out string sMsg);
            if (!bBaseline) {
                xCleanupSettings.sErrorMessage = sMsg;
                if (null != fnLatest)
                    return false;
                // no baselines and no latest patch marker
                // there may be a patch series with predictable name.
                for (int i = chunkInfo.Count - 1; i >= 0; i--) {
                    ChunkInfo xChunk = (ChunkInfo)chunkInfo[i];
                    if (xChunk.bIsOFPBaseline && !xChunk.bIsOFPBaselineMarker
                        && xChunk.dWrittenUtc >= DateTime.UtcNow.AddHours(-2)) {
                        return true; // just created?
                    }
                }
                foreach (string sFromChunk in asFiles) {
                    if (!gbFast) {
                        FKSync.IdleCheck();
                    }
                    FileInfo fromChunk = new FileInfo(sFromChunk);
                    CleanRepository.DeleteVersion(fromChunk, xCleanupSettings);
                }
                asFiles = new string[0];
                bChanged = true;
            }

            // Version files before the latest baseline are deleted. The scan stops at the first
            // baseline at or after that baseline's time, so it and everything later stay. Files
            // already gone only mark the list as changed.
            foreach (string sFromChunk in asFiles) {
                if (!gbFast) {
                    FKSync.IdleCheck();
                }
                FileInfo fromChunk = new FileInfo(sFromChunk);
                if (!fromChunk.Exists) {
                    bChanged = true;
                    continue;
                }
                FKFilename fnChunk = new FKFilename(sFromChunk);
                if (fnChunk.IsVersionName) {
                    // we create patches to the last baseline *before* we change that last
                    // baseline to previous baseline; we need to keep the previous baseline
                    // around so that we can resume copying patches after the bump in
                    // baseline version (i.e., the save before the save after this one)...
                    if (fnLatest.TimestampUtc <= fnChunk.TimestampUtc && fnChunk.IsOFPBaseline) {
                        break;
                    }
                    CleanRepository.DeleteVersion(fromChunk, xCleanupSettings);
                    bChanged = true;
                }
            }
            if (bChanged) {
                if (!gbFast) {
                    FKSync.IdleCheck();
                }
                asFiles = Directory.GetFiles(sFullDirVersion, @"????-??-??_??.??.??.???*");
                bChanged = false;
            }

            // handle baselines first...
            chunkInfo = CopyOFPFile.GetChunks(asFiles);

            // Repeats until no chain is found. A chain starts at the first patch marker; each
            // later marker whose recorded baseline time is within 1 ms of the patch time held so
            // far extends the chain, and both markers are flagged. After the first link, a
            // non-marker or a non-matching marker ends the chain.
            for (; ; ) {
                DateTime baselineTimeUtc = DateTime.MinValue;
                DateTime patchTimeUtc = DateTime.MinValue;
                ChunkInfo prevChunk = null;
                ChunkInfo thisChunk = null;
                bool bFoundDupPatch = false;
                for (int i = 0; i < chunkInfo.Count; i++) {
                    thisChunk = (ChunkInfo)chunkInfo[i];
                    if (!thisChunk.bIsPatchMarker) {
                        if (!bFoundDupPatch)
                            continue;
                        break;
                    }
                    if (baselineTimeUtc == DateTime.MinValue) {
                        CopyOFPFile.PatchHeader(thisChunk.afkChunks[0], out baselineTimeUtc, out patchTimeUtc, out xCleanupSettings.sErrorMessage);
                        prevChunk = thisChunk;
                    } else {
                        CopyOFPFile.PatchHeader(thisChunk.afkChunks[0], out DateTime newBaselineTimeUtc, out DateTime newPatchTimeUtc, out xCleanupSettings.sErrorMessage);
                        TimeSpan delta = newBaselineTimeUtc - patchTimeUtc;
                        if (delta.TotalMilliseconds > 1) {
                            if (!bFoundDupPatch) {
                                continue;
                            }
                            break;
                        }
                        thisChunk.bDeleteSeries = true;
                        prevChunk.bDeleteSeries = true;
                        patchTimeUtc = newPatchTimeUtc;
                        prevChunk = thisChunk;
                        bFoundDupPatch = true;
                    }
                }
                if (!bFoundDupPatch) {
                    break;
                }

                // One empty marker replaces the chain. Its name comes from the prefix of the last
                // chained series plus the span in milliseconds from the first baseline time to the
                // last patch time. Example: markers (t0,t1) and (t1,t2) give a span of t2 minus
                // t0.
                TimeSpan diff = patchTimeUtc - baselineTimeUtc;
                string sFirstPatchChunk = prevChunk.sPrefix + @"_0_0_C00000000000000000000000000000000_S" + diff.TotalMilliseconds.ToString() + "." + prevChunk.afkChunks[0].Extension;
                FileStream fs;
                fs = File.Create(sFirstPatchChunk);
                fs.Close();
                FKSync.FKSetSecurity(new FileInfo(sFirstPatchChunk));


                // The flagged series are deleted and the list is rebuilt, so the next pass looks
                // for further chains among what is left.
                for (int i = 0; i < chunkInfo.Count; ++i) {
                    thisChunk = (ChunkInfo)chunkInfo[i];
                    if (thisChunk.bDeleteSeries) {
                        foreach (string sChunk in thisChunk.asChunks) {
                            FileInfo fiChunk = new FileInfo(sChunk);
                            if (fiChunk.Exists) {
                                if (!gbFast) {
                                    FKSync.IdleCheck();
                                }
                                CleanRepository.DeleteVersion(fiChunk, xCleanupSettings);
                            }
                        }
                    }
                }
                asFiles = Directory.GetFiles(sFullDirVersion, @"????-??-??_??.??.??.???*");
                chunkInfo = CopyOFPFile.GetChunks(asFiles);
            }
            // Boot time decides staleness. Series created before boot that are still incomplete
            // are flagged at once. Other non-marker series over two hours old are flagged only
            // when no OFPChunks row has their prefix.
            FKSync.RebootedSinceInstallation();
            var exSystemStartup = FKSync.SystemBootTime;
            DateTime timeStartupUtc = exSystemStartup.ToUniversalTime();
            SQLiteConnection dbOFP = null;
            try {
                if (chunkInfo.Count > 0) {
                    dbOFP = FKSQLite.FKOpen(FKSQLite.FKDB.OFP);
                }
                for (int i = 0; i < chunkInfo.Count; ++i) {
                    var thisChunk = (ChunkInfo)chunkInfo[i];
                    var iFile = thisChunk.afkChunks[0];
                    // just in case we have a large # of transactions, it
                    // is too time-consuming to always go to the database (last3);
                    // so we first get rid of chunks that are clearly not worth
                    // saving because they are from partial transactions and the
                    // system has been rebooted...
                    if (iFile.IsOFPPatchMarker || iFile.IsOFPBaselineMarker)
                        continue;
                    if (thisChunk.dCreatedUtc < timeStartupUtc && !thisChunk.bIsComplete) {
                        thisChunk.bDeleteSeries = true;
                    } else if (thisChunk.dCreatedUtc < DateTime.UtcNow.AddHours(-2)) {
                        // make sure it is all finished before we remove it;
                        // this is used during the OFP "Check" to insure...
                        string slast3 = "SELECT COUNT(*) FROM OFPChunks WHERE SourceChunk LIKE '" + thisChunk.sPrefix.Replace("'", "''") + "%'";
                        SQLiteCommand dbCmd = new SQLiteCommand(slast3, dbOFP);
                        try {
                            // SQLite returns COUNT as a 64-bit value, so it is unboxed as Int64
                            // before narrowing to int.
                            thisChunk.iPendingTransactions = (int)(Int64)FKSQLite.FKExecuteScalar(dbCmd);
                        } finally { if (dbCmd != null) dbCmd.Dispose(); }

                        if (0 == thisChunk.iPendingTransactions)
                            thisChunk.bDeleteSeries = true;
                    }
                }
            } catch (System.Exception e) {
                // A database error is logged and leaves the remaining series unflagged; the flags
                // already set are still acted on below.
                FKLogging.FKLog(Strings.FKCleanup_104 + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
            } finally {
                if (dbOFP != null) {
                    dbOFP.Close();
                    dbOFP = null;
                }
            }
            // Each flagged series loses its files and its pending incomplete rows. A non-marker
            // series is replaced by an empty marker file carrying the same prefix: a baseline gets
            // a size of 0 and a patch gets its uncompressed size, so the chain of series stays
            // unbroken.
            for (int i = 0; i < chunkInfo.Count; ++i) {
                ChunkInfo thisChunk = (ChunkInfo)chunkInfo[i];
                if (thisChunk.bDeleteSeries) {
                    foreach (string sChunk in thisChunk.asChunks) {
                        if (!gbFast) {
                            FKSync.IdleCheck();
                        }
                        FileInfo fiChunk = new FileInfo(sChunk);
                        if (fiChunk.Exists) {
                            CleanRepository.DeleteVersion(fiChunk, xCleanupSettings);
                            bChanged = true;
                        }
                    }
                    // delete pending transactions for the missing chunk...
                    if (thisChunk.iPendingTransactions > 0) {
                        dbOFP = null;
                        try {
                            dbOFP = FKSQLite.FKOpen(FKSQLite.FKDB.OFP);
                            string sDelPending = "DELETE FROM OFPChunks WHERE IsComplete=0 AND SourceChunk LIKE '" +
                                thisChunk.sPrefix.Replace("'", "''") + "%'";
                            SQLiteCommand dbCmd = new SQLiteCommand(sDelPending, dbOFP);
                            try {
                                FKSQLite.FKExecuteNonQuery(dbCmd);
                            } finally { if (dbCmd != null) dbCmd.Dispose(); }
                        } catch (System.Exception e) {
                            FKLogging.FKLog(Strings.FKCleanup_104 + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                        } finally {
                            if (dbOFP != null) {
                                dbOFP.Close();
                                dbOFP = null;
                            }
                        }
                    }

                    FKFilename iLast = thisChunk.afkChunks[0];
                    if (!iLast.IsOFPBaselineMarker && !iLast.IsOFPPatchMarker) {
                        try {
                            string newMarker = thisChunk.sPrefix + @"_0_0_";
                            if (iLast.IsOFPBaseline)
                                newMarker += @"B00000000000000000000000000000000_S0";
                            else
                                newMarker += @"C00000000000000000000000000000000_S" + iLast.UncompressedSize.ToString();
                            newMarker = newMarker + "." + iLast.Extension;
                            FileStream fs;
                            fs = File.Create(newMarker);
                            fs.Close();
                            FKSync.FKSetSecurity(new FileInfo(newMarker));
                            bChanged = true;
                        } catch { }
                    }
                }
            }
            // Interactive runs, and runs with no reboot since installation, stop after the chunk
            // cleanup.
            if (gbInteractive) {
                return true;
            }

            if (!FKSync.RebootedSinceInstallation()) {
                return true;
            }

            // Fix the WriteRecords file if needed... purge if stale...
            string sWrites = Path.Combine(sFullDirVersion, "WriteRecords");
            FileInfo fiWrites = new FileInfo(sWrites);
            // A WriteRecords file last written before boot is read again. If no records are left,
            // it is deleted.
            if (fiWrites.Exists && fiWrites.LastWriteTimeUtc < timeStartupUtc) {
                ArrayList asWrites = CopyOFPFile.BuildWriteRecs(sWrites, true, out _, out _, out _);
                if (0 == asWrites.Count) {
                    FKLogging.FKLog("Deleting empty WriteRecords file: " + sWrites, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    CleanRepository.DeleteVersion(fiWrites, xCleanupSettings);
                    fiWrites.Refresh();
                }
            }

            // Without write records, a directory whose only series left is a baseline marker has
            // no data, so the marker is removed and the method ends.
            if (!fiWrites.Exists) {
                if (bChanged) {
                    // If we deleted something, redo the file list...
                    if (!gbFast) {
                        FKSync.IdleCheck();
                    }
                    asFiles = Directory.GetFiles(sFullDirVersion, @"????-??-??_??.??.??.???*");
                    bChanged = false;
                    chunkInfo = CopyOFPFile.GetChunks(asFiles);
                }

                if (1 == chunkInfo.Count) {
                    var ci = (ChunkInfo)chunkInfo[0];
                    if (ci.bIsOFPBaselineMarker) {
                        // No data left in this TU! Delete it...
                        CleanRepository.DeleteVersion(new FileInfo(ci.asChunks[0]), xCleanupSettings);
                        return true;
                    }
                }
            }

            // sFile is the original file on disk. If it is missing, there is nothing to baseline
            // or patch.
            FileInfo fileOFP = new FileInfo(sFile);
            if (!fileOFP.Exists) {
                return true;
            }

            // When the stored chunks no longer match the live file, a new baseline is created and
            // its transactions are queued. A "too busy" failure is logged at debug level and
            // STATUS_ALREADY_COMMITTED counts as success; any other failure returns false.
            if (!CopyOFPFile.CheckFile(sFile, FKLogging.DebugMessages() ? 1 : 0, fileOFP.LastWriteTimeUtc, sFullDirVersion, out string sError)) {
                CopyOFPFile copyOFPFile = new CopyOFPFile();
                FKLogging.FKLog("...continuity failed: " + sError, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                try {
                    if (!copyOFPFile.BaselineFile(sFile, out asFiles, out sError)) {
                        throw new Exception(sError);
                    }
                    CopyOFPFile.CreateTransactions(true, sFile, "", asFiles);
                    FKLogging.FKLog(@"Created " + asFiles.Length + " OFP baseline chunks " +
                        Path.GetFileName(asFiles[0]).Substring(0, FKFilename.TIMESTAMP_LENGTH) + " for " + sFile,
                        FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                } catch (System.Exception e) {
                    if (copyOFPFile.gbTooBusy) {
                        FKLogging.FKLog("Failed to create baseline (too busy): " + e.Message, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    } else {
                        if (!e.Message.Contains("STATUS_ALREADY_COMMITTED")) {
                            FKLogging.FKLog("Failed to create baseline: " + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                            return false;
                        }
                        // else it is fine -- just baselined...
                    }
                } finally {
                    try { copyOFPFile.Close(); } catch { }
                }
                return true;
            }
            if (!fiWrites.Exists) {
                return true;
            }

            // With a latest baseline and write records that need it, patches are generated: the
            // file is opened, GenPatch builds the patch chunks, Truncate runs with the write time
            // seen at open, and the transactions are queued. Each step must succeed before the
            // next runs. Failures are logged but still return true.
            if (null != fnLatest && CopyOFPFile.NeedsPatch(sWrites)) {
                CopyOFPFile copyOFPFile = new CopyOFPFile();
                try {
                    if (!copyOFPFile.InitOFPFile(sFile, out sError)) {
                        throw new Exception(sError);
                    }
                    FKLogging.FKLog("InitOFPFile " + sFile + " LastWriteTime " + FKSQLite.DateTimeString(copyOFPFile.LastWriteTimeAtOpenUtc, 3) + " UTC", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    if (!copyOFPFile.GenPatch(sWrites, "", out asFiles, out sError)) {
                        throw new Exception(sError);
                    }
                    FKLogging.FKLog("GenPatch " + sFile + ", " + sError + " LastWriteTime " + FKSQLite.DateTimeString(copyOFPFile.LastWriteTimeAtOpenUtc, 3) + " UTC", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    if (!copyOFPFile.Truncate(copyOFPFile.LastWriteTimeAtOpenUtc, out sError)) {
                        throw new Exception(sError);
                    }
                    FKLogging.FKLog("Truncate " + sFile + ", " + sError + " LastWriteTime " + FKSQLite.DateTimeString(copyOFPFile.LastWriteTimeAtOpenUtc, 3) + " UTC", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    CopyOFPFile.CreateTransactions(false, sFile, "", asFiles);
                    FKLogging.FKLog(@"Created " + asFiles.Length + " OFP patches " + FKSQLite.DateTimeString(copyOFPFile.LastWriteTimeAtOpenUtc, 3) + " UTC for " + sFile, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                } catch (System.Exception e) {
                    if (copyOFPFile.gbTooBusy) {
                        FKLogging.FKLog("Failed to create patches (too busy): " + e.Message, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    } else {
                        if (!e.Message.Contains("STATUS_ALREADY_COMMITTED")) {
                            FKLogging.FKLog("Failed to create patches: " + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                        }
                        // else it is fine -- did a baseline already...
                    }
                } finally {
                    try { copyOFPFile.Close(); } catch { }
                }
            }
            return true;
        }

        /// <summary>
        /// Open-file cleanup for remote targets. It marks and removes unusable series, checks that
        /// each patch continues its baseline, picks the series to drop by the version or age
        /// policy, rebases kept patches onto their baseline with PatchChunks, and deletes the rest.
        /// Exceptions become a false result with the text in sErrorMessage.
        /// </summary>
        bool CleanupRemoteOFP(string[] asFiles, bool bFast, CleanupSettings xCleanupSettings, EvviRix.CleanupPolicy xSetting) {
            string sRepository = xCleanupSettings.sVerDirectory;
            string sSubDir = sRepository.TrimEnd(new char[] { '\\' });
            DateTime baseline = DateTime.MinValue;
            FKTarget xTarget = xCleanupSettings.xTarget;
            DateTime latestDeleted = DateTime.MinValue;
            bool bResult = false;
            xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.RepairOFPOperations);
            try {
                // Files whose names contain this literal placeholder text are deleted first, and
                // the list is re-read if any went.
                foreach (String sFile in asFiles) {
                    if (Path.GetFileNameWithoutExtension(sFile).Contains("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX_S")) {
                        try {
                            File.Delete(sFile);
                            bResult = true;
                        } catch { }
                    }
                }
                if (bResult) {
                    if (!gbFast) {
                        FKSync.IdleCheck();
                    }
                    asFiles = Directory.GetFiles(sSubDir, @"????-??-??_??.??.??.???*");
                    bResult = false;
                }

                ArrayList asChunks = CopyOFPFile.GetChunks(asFiles);
                ChunkInfo ciPrevBaseline = null;
                ChunkInfo ciFirstBaseline = null;
                ChunkInfo ciLastBaseline = null;

                // Set up chains for patch info, etc...
                for (int i = 0; i < asChunks.Count; ++i) {
                    var ci = (ChunkInfo)asChunks[i];
                    if (!ci.bIsComplete) {
                        if (i < asChunks.Count - 1) {
                            ci.bDeleteSeries = true;
                        } else {
                            // ok if it's the last one...
                            asChunks.RemoveAt(i);
                            break;
                        }
                    } else if (ci.bIsOFPBaselineMarker || ci.bIsPatchMarker) {
                        ci.bDeleteSeries = true;
                    } else if (ci.bIsPatch) {
                        if (null == ciPrevBaseline) {
                            // This might be OK if we are faced with the latest series with no baseline for
                            // the series. The baseline-less series may be in the works...
                            ci.bDeleteSeries = true;
                        } else {
                            ci.xBaselineChunk = ciLastBaseline;
                        }
                    } else if (ci.bIsOFPBaseline) {
                        if (null == ciPrevBaseline) {
                            ciPrevBaseline = ci;
                        }
                        ciLastBaseline = ci;
                    }
                }

                // handle duplicate patches (when raw names are different...
                for (int i = 0; i < asChunks.Count; ++i) {
                    var ci = (ChunkInfo)asChunks[i];
                    if (ci.bDeleteSeries)
                        continue;
                    if (ci.bIsOFPBaseline) {
                        baseline = ci.dTimestampUtc;
                        ciFirstBaseline = ci;
                        continue;
                    }
                    string sPatch = ci.asChunks[0];
                    if (!ci.bIsPatch || !ci.xBaselineChunk.Equals(ciFirstBaseline)) {
                        throw new ApplicationException("INTERNAL ERROR - not patch or wrong baseline: " + sPatch);
                    }
                    // look for duplicate patch markers...
                    if (!CopyOFPFile.PatchHeader(sPatch, out DateTime time, out DateTime patch, out xCleanupSettings.sErrorMessage)) {
                        ci.bDeleteSeries = true;
                    } else {
                        TimeSpan delta = time - baseline;
                        if (delta.TotalMilliseconds > 1) {
                            ci.bDeleteSeries = true;
                        } else {
                            baseline = patch;
                        }
                    }
                }
                bResult = true;
                // remove flagged series before attempting continuity fix...
                while (bResult) {
                    bResult = false;
                    for (int i = 0; i < asChunks.Count; ++i) {
                        var ci = (ChunkInfo)asChunks[i];
                        if (ci.bDeleteSeries) {
                            if (!gbFast) {
                                FKSync.IdleCheck();
                            }
                            foreach (String sFile in ci.asChunks) {
                                CleanRepository.DeleteVersion(new FileInfo(sFile), xCleanupSettings);
                                bResult = true;
                            }
                            asChunks.RemoveAt(i);
                            break; // continue outer loop...
                        }
                    }
                }
                if (0 == asChunks.Count)
                    return true;

                // After the removals, the first entry must be the first baseline and the last
                // baseline entry must be the one found earlier; otherwise an internal error is
                // thrown.
                ciFirstBaseline = (ChunkInfo)asChunks[0];
                if (!ciFirstBaseline.Equals(ciPrevBaseline))
                    throw new ApplicationException("INTERNAL ERROR - didn't detect first baseline correctly.");

                for (int i = asChunks.Count - 1; i >= 0; --i) {
                    ciFirstBaseline = (ChunkInfo)asChunks[i];
                    if (ciFirstBaseline.bIsOFPBaseline) {
                        if (ciFirstBaseline.Equals(ciLastBaseline))
                            break;
                        throw new ApplicationException("INTERNAL ERROR - didn't detect last baseline correctly.");
                    }
                }

                // A "_DELETED" file that sorts at or after the last baseline's prefix marks the
                // file as deleted, and its timestamp is kept.
                foreach (string sFile in asFiles) {
                    if (0 >= ciLastBaseline.sPrefix.CompareTo(sFile) && Path.GetFileNameWithoutExtension(sFile).Contains("_DELETED")) {
                        var fnChunk = new FKFilename(sFile);
                        if (fnChunk.IsDeleted)
                            latestDeleted = fnChunk.TimestampUtc;
                    }
                }

                // Deleted files use the retention (Res) settings and existing files use the
                // version (Ver) settings. An age setting gives a cutoff time; a count setting
                // gives the number of series to keep.
                DateTime timeKeepAfter = DateTime.MinValue;
                int iKeepVersions = -1;
                if (latestDeleted > DateTime.MinValue) { // never keep_current for deleted files...
                    if (((EvviRix.FilePolicy)xSetting).ResIsAge)
                        timeKeepAfter = xSetting.ResAgeUtc;
                    else
                        iKeepVersions = xSetting.ResKeep;
                } else {
                    if (((EvviRix.FilePolicy)xSetting).VerIsAge)
                        timeKeepAfter = xSetting.VerAgeUtc;
                    else
                        iKeepVersions = xSetting.VerKeep;
                }

                // Int32.MaxValue keeps everything, and a count at or above the number of series
                // keeps all of them. Otherwise the newest N-1 entries leave the list, and the
                // closing loop deletes every remaining entry except the last. Example: 6 series
                // with a keep count of 3 leave 4 entries, of which 3 are deleted, so 3 series
                // survive.
                if (iKeepVersions >= 0) {
                    if (int.MaxValue == iKeepVersions) // forever...
                        return true;
                    if (0 == iKeepVersions) {
                        // purge all...
                    } else {
                        if (iKeepVersions >= asChunks.Count)
                            return true;
                        int iBackup = asChunks.Count;
                        iBackup = iKeepVersions - 1; // skip the last N...
                        asChunks.RemoveRange(asChunks.Count - iBackup, iBackup);
                    }
                } else {
                    // delete all files older than the purge date...
                    if (latestDeleted > DateTime.MinValue) {
                        ChunkInfo ciLast = (ChunkInfo)asChunks[asChunks.Count - 1];
                        if (ciLast.dTimestampUtc < timeKeepAfter) {
                            foreach (String sFile in asFiles) {
                                CleanRepository.DeleteVersion(new FileInfo(sFile), xCleanupSettings);
                            }
                            try {
                                Directory.Delete(sSubDir, true);
                            } catch { }
                            return true;
                        }
                    }

                    // Entries after the first series newer than the cutoff leave the list.
                    // Example: 5 series with the first newer one at index 2 remove indices 3 and
                    // 4, so series 0 and 1 are deleted and 2 to 4 stay. If none is newer, nothing
                    // is deleted.
                    bool bFoundSome = false;
                    int i = 0;
                    for (; i < asChunks.Count; ++i) {
                        ChunkInfo ci = (ChunkInfo)asChunks[i];
                        if (ci.dTimestampUtc > timeKeepAfter) {
                            bFoundSome = true;
                            break;
                        }
                    }
                    if (!bFoundSome)
                        return true;

                    int iRemove = asChunks.Count - i - 1;
                    asChunks.RemoveRange(asChunks.Count - iRemove, iRemove);
                }

                if (0 == asChunks.Count)
                    return true;

                // When the newest kept entry is a patch, the entries after its baseline are passed
                // to PatchChunks against that baseline. Those entries and the baseline are then
                // dropped from the list, so the closing loop does not delete them.
                ciLastBaseline = (ChunkInfo)asChunks[asChunks.Count - 1];
                if (!ciLastBaseline.bIsOFPBaseline) {
                    // we are keeping some chunks that are patches-to-latest...
                    // Do the rebase and remove the obsolete series...
                    ciLastBaseline = ciLastBaseline.xBaselineChunk;
                    int iLastSeries = -1;
                    for (int iPatch = 0; iPatch < asChunks.Count; iPatch++) {
                        if (ciLastBaseline.Equals(asChunks[iPatch])) {
                            iLastSeries = iPatch;
                            break;
                        }
                    }
                    if (-1 == iLastSeries)
                        throw new ApplicationException("INTERNAL ERROR - could not find " + ciLastBaseline.asChunks[0]);
                    ChunkInfo[] asRebase = new ChunkInfo[asChunks.Count - iLastSeries - 1];
                    for (int iMove = iLastSeries + 1, iMoveDest = 0; iMove < asChunks.Count; ++iMove)
                        asRebase[iMoveDest++] = (ChunkInfo)asChunks[iMove];

                    if (!CopyOFPFile.PatchChunks(asRebase, ciLastBaseline, xTarget, ref sSubDir, true, out xCleanupSettings.sErrorMessage)) {
                        return false;
                    }
                    asChunks.RemoveRange(iLastSeries, asChunks.Count - iLastSeries);
                }

                // Every entry except the last still in the list is deleted.
                for (int i = 0; i < asChunks.Count - 1; ++i) {
                    ChunkInfo ciLastVersion = (ChunkInfo)asChunks[i];
                    if (!gbFast) {
                        FKSync.IdleCheck();
                    }
                    foreach (string sFile in ciLastVersion.asChunks) {
                        CleanRepository.DeleteVersion(new FileInfo(sFile), xCleanupSettings);
                    }
                }
                bResult = true;
            } catch (System.Exception ex) {
                xCleanupSettings.sErrorMessage = ex.ToString();
                if (giVerbose > 0)
                    FKLogging.FKLog("Rebase failed: " + xCleanupSettings.sErrorMessage, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Miscellaneous);
                bResult = false;
            }
            return bResult;
        }
        /// <summary>
        /// Sweeps the TEMP and TMP folders of each profile listed in the registry (TMP only when it
        /// differs from TEMP), then the Windows Temp folder and this process's temp path when that
        /// is a different folder. All errors are swallowed.
        /// </summary>
        void CleanupTemp() {
            try {
                RegistryKey rkProfiles = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PROFILES_KEY);
                string[] asProfiles = rkProfiles.GetSubKeyNames();
                foreach (string s in asProfiles) {
                    var rk = rkProfiles.OpenSubKey(s + "\\Environment");
                    if (rk != null) {
                        if (!gbFast) {
                            FKSync.IdleCheck();
                        }
                        string sTemp = (string)rk.GetValue("TEMP", "");
                        if ((null != sTemp) && sTemp.Length > 0) {
                            try { CleanupTempDirs(sTemp); } catch { }
                        }
                        string sTmp = (string)rk.GetValue("TMP", "");
                        if ((null != sTmp) && sTmp.Length > 0 && sTmp != sTemp) {
                            try { CleanupTempDirs(sTmp); } catch { }
                        }
                        rk.Close();
                    }
                }
                var sb = new System.Text.StringBuilder(256);
                // A return above zero means the Windows directory was written to the buffer;
                // otherwise its Temp folder is not swept.
                bool bWindows = FKTargets.GetSystemWindowsDirectory(sb, 256) > 0;
                string sWindows = Path.Combine(sb.ToString(), "Temp");
                if (bWindows) {
                    CleanupTempDirs(sWindows);
                }
                if (Path.GetTempPath() != sWindows) {
                    CleanupTempDirs(Path.GetTempPath());
                }
            } catch { }
        }
        /// <summary>
        /// Deletes temp folders and files matching "fk*.tmp*", and files with version-style
        /// timestamp names, once they are more than 24 hours old. Files go through DeleteVersion
        /// with no settings. A folder that fails to delete is skipped.
        /// </summary>
        static void CleanupTempDirs(string sTempDir) {
            DirectoryInfo di = new DirectoryInfo(sTempDir);
            if (!di.Exists)
                return;
            DirectoryInfo[] adi = di.GetDirectories("fk*.tmp*");
            foreach (var diTemp in adi) {
                DateTime dtCreated = diTemp.CreationTime;
                if (dtCreated.AddHours(24) < DateTime.Now) {
                    try { 
                        var afi = diTemp.GetFiles();
                        foreach (var fi in afi)
                            CleanRepository.DeleteVersion(fi, null);
                        diTemp.Delete(true);
                    } catch { }
                }
            }
            FileInfo[] afiTemp = di.GetFiles("fk*.tmp*");
            foreach (FileInfo fi in afiTemp) {
                DateTime dtCreated = fi.CreationTime;
                if (dtCreated.AddHours(24) < DateTime.Now) {
                    CleanRepository.DeleteVersion(fi, null);
                }
            }
            afiTemp = di.GetFiles("????-??-??_??.??.??.???*");
            foreach (FileInfo fi in afiTemp) {
                DateTime dtCreated = fi.CreationTime;
                if (dtCreated.AddHours(24) < DateTime.Now) {
                    CleanRepository.DeleteVersion(fi, null);
                }
            }
        }

        /// <summary>
        /// Connects to one backup location, passing the window handle in interactive runs. A
        /// connection failure is shown or logged and ends the call. Each machine folder found below
        /// the path is then cleaned, catalogued, and indexed (or deleted under kill-all), and the
        /// connection is always dropped at the end.
        /// </summary>
        void CleanupUNCTarget(CleanupTarget xCleanup) {
            FKTarget xTarget = xCleanup.xTarget;
            try {
                if (gbInteractive) {
                    xTarget.ConnectUNC(this.Handle, true);
                } else {
                    xTarget.ConnectUNC();
                }
            } catch (System.Exception e) {
                if (gbInteractive)
                    MessageBox.Show(Strings.FKCleanup_145 + ((object)xTarget).ToString() + "\n" + e.ToString());
                else
                    FKLogging.FKLog(Strings.FKCleanup_145 + ((object)xTarget).ToString() + "\n" + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                return;
            }
            try {
                try {
                    ArrayList asPaths = FindUNCPaths(xTarget, xCleanup.sPath);
                    xCleanup.iMachineTotal = asPaths.Count;
                    xCleanup.iMachineNumber = 0;
                    foreach (string sPath in asPaths) {
                        string sFKDir = Path.Combine(sPath, Branding.DirectoryName);
                        ++xCleanup.iMachineNumber;
                        CleanFKDir1(sFKDir, xCleanup);
                        BuildFileList(sFKDir);
                        if (gbKillAll) {
                            try {
                                Directory.Delete(sPath, true);
                            } catch { };
                        } else
                            BuildDirIndex(sFKDir);
                    }
                } catch (System.Exception e) {
                    if (gbInteractive)
                        MessageBox.Show(Strings.FKCleanup_146 + ((object)xTarget).ToString() + "\n" + e.ToString());
                    else
                        FKLogging.FKLog(Strings.FKCleanup_146 + ((object)xTarget).ToString() + "\n" + e.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                }
            } finally {
                xTarget.DisconnectUNC();
            }
        }
        void ComputeFileSpace(string sDir) {
            if (gbInteractive)
                Application.DoEvents();
            FKPurge.ComputeFileSpace(sDir, xStats);
        }

        /// <summary>
        /// Lists the folders below a location that hold a store, including the location itself. For
        /// targets without the IsUNC option, only folders whose upper-case path contains this
        /// machine's "\DOMAIN\COMPUTER\" are kept. Example: "\DOM\PC1\" matches
        /// "X:\Backups\DOM\PC1" because its upper-cased form with a trailing "\" contains it.
        /// </summary>
        ArrayList FindUNCPaths(FKTarget xTarget, string sRawPath) {
            string[] asDir = Directory.GetDirectories(sRawPath);
            ArrayList asClean = new ArrayList();
            string comp2 = "";
            if (xTarget.IsOptionClear(FKTargets.TARGET_OPTIONS.IsUNC)) {
                comp2 = "\\" + FKEnterprise.GetDomainAndComputer().ToUpper() + "\\";
            }

            if (Array.IndexOf(asDir, Path.Combine(sRawPath, Branding.DirectoryName)) >= 0) {
                asClean.Add(sRawPath);
            }
            foreach (string s in asDir) {
                if (comp2.Length > 0) {
                    string comp1 = s.ToUpper().Replace('/', '\\') + "\\";
                    if (!comp1.Contains(comp2)) {
                        continue;
                    }
                }

                if (Directory.Exists(s + "\\" + Branding.DirectoryName))
                    asClean.Add(s);
            }

            return asClean;
        }

        /// <summary>
        /// Builds one activity record per target for the health report. The period starts at the
        /// last reported time, and only operations since then are counted. A target with no earlier
        /// report uses Int32.MaxValue seconds, which means no time limit. Server-mode, interactive
        /// and non-Enterprise runs return at once.
        /// </summary>
        void GetBackupActivity(FKEnterprise.ClientHealth xClientHealth) {
            if (gbServerMode || !FKEnterprise.InitFKEA() || gbInteractive)
                return;

            SQLiteConnection dbLite = null;
            SQLiteDataReader dr = null;
            string sql = "";

            try {
                dbLite = FKSQLite.FKOpen();
            } catch (System.Exception ex) {
                string sError = Strings.FKCleanup_186 + ": " + ex.Message;
                if (gbInteractive)
                    MessageBox.Show(sError, Strings.FKCleanup_186);
                else
                    FKLogging.FKLog(sError, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                return;
            }

            try {
                DateTime timeOfToday = DateTime.Now;
                // A false result, such as no targets, ends the method; the finally block still
                // closes the database.
                if (!FKTargets.GetTargets(out FKTarget[] axTargets, dbLite, true, ref timeOfToday))
                    return;

                foreach (FKTarget xTarget in axTargets) {
                    FKEnterprise.BackupLocationActivity xActivity = new FKEnterprise.BackupLocationActivity();
                    xActivity.Name = xTarget.Name;
                    xActivity.TargetID = xTarget.TargetID;
                    xActivity.IsUserDefined = xTarget.IsOptionClear(FKTargets.TARGET_OPTIONS.IsUNC);
                    xActivity.PeriodEnd = DateTime.Now;
                    int iLastAttempt = Int32.MaxValue;
                    try {
                        sql = "SELECT max(WhenReportedUtc) FROM BackupActivity WHERE TargetID=" + xTarget.TargetID; 
                        SQLiteCommand dbCmd = new SQLiteCommand(sql, dbLite);
                        try {
                            var o = dbCmd.ExecuteScalar();
                            if (o != null && o != DBNull.Value) {
                                DateTime lastDay = FKSQLite.DateTimeParse((string)o);
                                xActivity.PeriodStart = lastDay.ToLocalTime();
                                TimeSpan delta = DateTime.UtcNow- lastDay;
                                iLastAttempt = (int)delta.TotalSeconds;
                            }
                        } finally { if (dbCmd != null) dbCmd.Dispose(); }
                    } catch (System.Exception ex) {
                        FKLogging.FKLog(Strings.FKCleanup_186 + ": " + ex.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                        continue;
                    } finally {
                        if (dr != null && !dr.IsClosed) {
                            dr.Close();
                            dr = null;
                        }
                    }

                    xTarget.RefreshFilesQueued(dbLite);
                    xActivity.CFPFilesQueued = xTarget.CFPFilesQueued;
                    xActivity.OFPFilesQueued = xTarget.OFPFilesQueued;

                    GetFilesCopiedSince(dbLite, iLastAttempt, xActivity);

                    xClientHealth.BackupActivity.Add(xActivity);

                    // With debug logging on, a summary line is written only when some count or
                    // byte total is non-zero.
                    if (FKLogging.DebugMessages()) {
                        long sum = xActivity.CFPBaselineBytes + xActivity.CFPBaselinesCopied +
                            xActivity.CFPVersionBytes + xActivity.CFPVersionsCopied +
                            xActivity.OFPBaselineBytes + xActivity.OFPBaselinesCopied +
                            xActivity.OFPVersionBytes + xActivity.OFPVersionsCopied +
                            xActivity.ErrorCount;
                        if (sum > 0) {
                            string sReport = string.Format("BackupActivity: CFP Copied {0} files ({1}) + {2} versions ({3}), CFP Queued {4}, OFP Copied {5} files ({6}) + {7} versions ({8}), OFP Queued {9}, {10} errors", xActivity.CFPBaselinesCopied,
                                FKFilename.FormatSize(xActivity.CFPBaselineBytes), xActivity.CFPVersionsCopied,
                                FKFilename.FormatSize(xActivity.CFPVersionBytes), xActivity.CFPFilesQueued,
                                xActivity.OFPBaselinesCopied, FKFilename.FormatSize(xActivity.OFPBaselineBytes),
                                xActivity.OFPVersionsCopied,
                                FKFilename.FormatSize(xActivity.OFPVersionBytes), xActivity.OFPFilesQueued,
                                xActivity.ErrorCount);
                            FKLogging.FKLog(FKLogging.FKApplication(), sReport, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup, dbLite);
                        }
                    }
                }

            } catch (System.Exception e) {
                if (dr != null && !dr.IsClosed) {
                    dr.Close();
                    dr = null;
                }
                string sLog = "INTERNAL ERROR in GetBackupActivity: " + e.Message;
                FKLogging.FKLog(sLog, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                if (gbInteractive)
                    MessageBox.Show(sLog);
            } finally {
                if (dr != null && !dr.IsClosed) {
                    dr.Close();
                    dr = null;
                }
                dbLite.Close();
            }
        }
        /// <summary>
        /// Reads the backup operations of one target in time order. Each row counts under the first
        /// flag that matches: CFP baseline, CFP version, OFP baseline, then OFP version. OFP bytes
        /// always count, but OFP copies count only for key series. An error row overwrites the
        /// last-error fields, so the latest error wins.
        /// </summary>
        void GetFilesCopiedSince(SQLiteConnection dbLite, int iSeconds, FKEnterprise.BackupLocationActivity xActivity) {

            SQLiteDataReader dr = null;
            bool bBadFlags = false;
            string sWhere = "";
            if (iSeconds < Int32.MaxValue) {
                DateTime timeNow = DateTime.UtcNow;
                String sCutOff = FKSQLite.DateTimeString(timeNow.AddSeconds(-iSeconds));
                sWhere = " TimeUtc >= '" + sCutOff + "' AND ";
            }
            string sQuery = "SELECT Flags, BytesSent, ErrorCode, TimeUtc, ErrorMessage FROM BackupOperations WHERE " + sWhere + " TargetID=" + xActivity.TargetID + " ORDER BY TimeUtc;";
            var dbCmd = new SQLiteCommand(sQuery, dbLite);
            try {
                dr = dbCmd.ExecuteReader();
                while (dr.Read()) {
                    var eFlags = (FKEnterprise.BackupOperationFlags)dr.GetInt32(0);
                    Int64 iSize = dr.GetInt64(1);
                    int iError = dr.GetInt32(2);
                    if ((0 != (eFlags & FKEnterprise.BackupOperationFlags.CFPBaseline))) {
                        ++xActivity.CFPBaselinesCopied;
                        xActivity.CFPBaselineBytes += iSize;
                    } else if ((0 != (eFlags & FKEnterprise.BackupOperationFlags.CFPVersion))) {
                        ++xActivity.CFPVersionsCopied;
                        xActivity.CFPVersionBytes += iSize;
                    } else if ((0 != (eFlags & FKEnterprise.BackupOperationFlags.OFPBaseline))) {
                        xActivity.OFPBaselineBytes += iSize; // count chunks and markers in bytes copied too...
                        if ((0 != (eFlags & FKEnterprise.BackupOperationFlags.OFPKeySeries))) {
                            ++xActivity.OFPBaselinesCopied;
                        }
                    } else if ((0 != (eFlags & FKEnterprise.BackupOperationFlags.OFPVersion))) {
                        xActivity.OFPVersionBytes += iSize;
                        if ((0 != (eFlags & FKEnterprise.BackupOperationFlags.OFPKeySeries))) {
                            ++xActivity.OFPVersionsCopied;
                        }
                    } else {
                        // Rows that match no flag are logged and skipped; only rows whose Flags
                        // value is exactly 0 are deleted afterwards.
                        FKLogging.FKLog("INTERNAL ERROR in GetFilesCopiedSince: BackupOperation file type indeterminate: " + eFlags.ToString()
                            + " at " + dr.GetString(3) + " UTC", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                        bBadFlags = true;
                        continue;
                    }

                    if (iError != 0) {
                        xActivity.LastErrorTime = FKSQLite.DateTimeParse(dr.GetString(3)).ToLocalTime();
                        xActivity.LastErrorMessage = dr.GetString(4);
                        xActivity.LastErrorCode = iError;
                        ++xActivity.ErrorCount;
                    }
                }
                dr.Close();

                if (bBadFlags) {
                    sQuery = "DELETE FROM BackupOperations WHERE TargetID=" + xActivity.TargetID + " AND Flags=0;";
                    dbCmd.CommandText = sQuery;
                    dbCmd.ExecuteNonQuery();
                }
            } finally { if (dbCmd != null) dbCmd.Dispose(); }
        }
        /// <summary>
        /// Row 0 is the local repository, checked by default outside server mode when the folder
        /// exists. Enterprise (IsUNC) targets are skipped in client mode. Those of this machine are
        /// preselected when enabled; those of other machines appear only in interactive mode and
        /// need confirmation to check. Other targets are preselected in interactive or user-defined
        /// mode when enabled and not flagged IsUserDefinedAIC.
        /// </summary>
        void LoadBackupLocations() {
            CleanupTarget xMine = new CleanupTarget();

            listView1.Items.Clear();
            xMine.sPath = FKPurge.GetFKRepository();
            xMine.bIsMyComputer = true;
            ListViewItem item = new ListViewItem(new string[] { gsMyComputer, xMine.sPath });
            // Default operation -- if not in FE mode, select the backup folder automatically...
            item.Checked = !gbServer && Directory.Exists(xMine.sPath);
            item.Tag = xMine;
            listView1.Items.Add(item);

            if (gbInteractive) {
                DateTime timeInQuestion = DateTime.Now;
                FKTargets.GetTargets(FKTargets.BuildSIDList(), out axTargets, ref timeInQuestion);
            } else {
                FKTargets.GetTargets(out axTargets);
            }

            for (int i = 0; i < axTargets.Length; ++i) {
                FKTarget xTarget = axTargets[i];
                xMine = new CleanupTarget();
                FKTargets.IsLocalShare(xTarget);
                xMine.sPath = xTarget.UriString;
                xMine.bIsFKEA = xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.IsUNC); // either UNC or disk...
                if (xMine.bIsFKEA) {
                    if (gbClient) // don't even deal with remote shares...
                        continue;
                    string sTargetMachine = xTarget.CleanupMachine.ToLower();
                    bool bIsMe = (sTargetMachine == Environment.MachineName.ToLower() || (gbIsFKPS && sTargetMachine == "localhost"));
                    if (bIsMe) {
                        // by default, select the targets defined on the target machine,
                        // but only if active...
                        if (xTarget.IsEnabled)
                            xMine.bSelect = true;
                    } else {
                        // do not allow to select targets for a different machine without FKEA support...
                        if (!gbInteractive)
                            continue;
                        xMine.bDisallowSelection = true;
                    }
                } else {
                    if (gbInteractive || gbUserDefined) {
                        if (xTarget.IsEnabled && xTarget.IsOptionClear(FKTargets.TARGET_OPTIONS.IsUserDefinedAIC)) {
                            xMine.bSelect = true;
                        }
                    }
                }


                item = new ListViewItem(new string[] { xTarget.ToString(), xMine.sPath });
                item.Checked = xMine.bSelect;
                xMine.xTarget = xTarget;
                item.Tag = xMine;
                listView1.Items.Add(item);
            }
        }
        /// <summary>
        /// Only two-character switches starting with '-' or '/' are examined; any other argument is
        /// ignored. -v is blanked in the array after counting. Help or an unknown letter shows the
        /// usage text and throws ArgumentException, which Main turns into exit code 1.
        /// </summary>
        public static void ParseCleanupArguments(string[] aArgs) {
            for (int i = 0; i < aArgs.Length; i++) {
                string sArg = aArgs[i];
                if (sArg.Length == 2 && (('-' == sArg[0]) || ('/' == sArg[0]))) {
                    switch (Char.ToLower(sArg[1])) {
                        case 'f': // fast
                            gbFast = true;
                            break;
                        case 'g': // cataloG
                            gbTestOnly = true;
                            gbCatalog = true;
                            gbFast = true;
                            break;
                        case 'k': // kill
                            gbKillAll = true;
                            break;
                        case 'n': // now
                            gbStartNow = true;
                            break;
                        case 't': // test
                            gbTestOnly = true;
                            break;
                        case 'v': // verbose -- FKLibrary arg...
                            ++giVerbose;
                            aArgs[i] = "";
                            break;
                        case '?':
                        case 'h':
                            Usage();
                            throw new ArgumentException();
                        default:
                            Usage();
                            throw new ArgumentException();
                    }
                }
            }
        }
        /// <summary>
        /// sFKDir is a six-character hashed directory. Each of its subdirectories holds the
        /// versions of one original file. sTargetPath is the matching original directory, and its
        /// file paths are used for policy matching and existence checks.
        /// </summary>
        void ProcessFKDir(string sFKDir, string sHashedDir, FKTarget xTarget) {
            string sTargetPath = FKPurge.FKPathToDiskPath(sFKDir, sHashedDir);
            if (!gbFast) {
                FKSync.IdleCheck();
            }
            string[] asTargetDirs = Directory.GetDirectories(sFKDir);
            for (int i = 0; i < asTargetDirs.Length && gbRun; ++i) {
                try {
                    gsCurrentDir = asTargetDirs[i];
                    if (gbInteractive)
                        Application.DoEvents();
                    // Pause holds the walk here until Resume or Stop is clicked.
                    while (gbPause && gbRun) {
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }
                    if (!gbFast) {
                        FKSync.IdleCheck();
                    }
                    string sSubDir = gsCurrentDir.TrimEnd(new char[] { '\\' });
                    // Version names begin with a timestamp, so the ordinal sort puts the versions
                    // oldest first. A folder with only a WriteRecords file is processed too.
                    string[] asVersions = Directory.GetFiles(sSubDir, @"????-??-??_??.??.??.???*");
                    if (asVersions.Length > 0 || File.Exists(Path.Combine(sSubDir, "WriteRecords"))) {
                        Array.Sort(asVersions);
                        if (!gbCatalog) {
                            RemoveStaleVersions(sTargetPath, ref asVersions, gsCurrentDir, xTarget);
                        }
                        RememberCurrentFile(sTargetPath, sFKDir, asVersions, gsCurrentDir, xTarget);
                    }
                } catch { } finally {
                    RemoveEmptyDirectories(gsCurrentDir);
                }
            }
            RemoveEmptyDirectories(sFKDir);
        }
        /// <summary>
        /// Files matching the pattern are counted and deleted once they are more than 60 minutes
        /// old; in test mode they are only counted. A folder that cannot be listed is skipped.
        /// </summary>
        void ProcessTempFiles(string sFKDir, string sPattern) {
            FileInfo[] afiTempFks;
            try {
                DirectoryInfo di = new DirectoryInfo(sFKDir);
                afiTempFks = di.GetFiles(sPattern);
            } catch {
                return;
            }
            foreach (FileInfo fi in afiTempFks) {
                try {
                    if (fi.CreationTime.AddMinutes(60) > DateTime.Now) {
                        continue;
                    }
                    giBytesFreed += fi.Length;
                    ++giFilesFreed;
                    if (!gbTestOnly) {
                        fi.Attributes = FileAttributes.Normal;
                        fi.Delete();
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Adds one catalog entry for a file folder. The newest non-deleted version gives the name,
        /// timestamp and size, and older versions are listed after it. If the newest version is a
        /// deletion marker, the entry is flagged deleted and the search steps back to the newest
        /// real version. Test runs add entries only in catalog mode.
        /// </summary>
        private unsafe void RememberCurrentFile(string sBaseDir, string sFKDir, string[] asVersions, string sSubDir, FKTarget xTarget) {
            if (gbTestOnly && !gbCatalog) // no new backups anyway...
                return;
            try {
                string sFullDir = sSubDir.TrimEnd(new char[] { '/', '\\' });
                string sExt = Path.GetExtension(sFullDir).TrimStart(new char[] { '.' }).ToLower();
                if (0 == sExt.Length)
                    return;
                if (!Directory.Exists(sFullDir) || 0 == asVersions.Length)
                    return;
                int i = asVersions.Length - 1;
                FKFilename flast = new FKFilename(asVersions[i--]);
                if (!flast.IsVersionName)
                    return;
                CurrentFile xItem = new CurrentFile();
                if (flast.IsDeleted) {
                    xItem.bIsDeleted = true;
                    flast = null;
                    while (i >= 0) {
                        flast = new FKFilename(asVersions[i--]);
                        if (!flast.IsDeleted)
                            break;
                        flast = null;
                    }
                }

                if (null == flast)
                    return;
                // Full paths so easy to recover targets...
                xItem.sHashedDir = sFKDir;
                xItem.sFilename = flast.OriginalFilename;
                xItem.dtTimestampUtc = flast.TimestampUtc;
                xItem.bIsOFP = flast.IsOFP;
                ArrayList chunks = null;
                if (xItem.bIsOFP) {
                    string sParent = flast.ParentDir;
                    // Open-file versions whose parent is inside the local repository get no entry.
                    if (sParent.StartsWith(FKPurge.GetFKRepository())) {
                        return;
                    }

                    chunks = CopyOFPFile.GetChunks(asVersions);
                }

                // adjust the size estimate for the AddIns...
                if (flast.IsPatchFile && !flast.IsOFPPatchMarker) {
                    var ci = (ChunkInfo)chunks[chunks.Count - 1];
                    FKFilename fn = ci.afkChunks[0];
                    // Only calculate the size for the last chunk of the last patch in a series...
                    if (fn.ChunkNumber != 1)
                        return;
                    // The patch header is decompressed, and decrypted with the target secret when
                    // encrypted, into a pinned 2 MB (2,097,152-byte) buffer. rs_uncompress_buff
                    // sets iLen to the bytes written. Those bytes are parsed for the file size;
                    // any failure logs and drops the entry.
                    byte[] abOut = new byte[2 * 1024 * 1024];
                    int iLen;
                    try {
                        fixed (byte* abk = abOut) {
                            IntPtr vData;
                            vData = new IntPtr((void*)abk);
                            iLen = (int)abOut.Length;
                            int iReturn;
                            if (fn.IsEncrypted) {
                                iReturn = FKTargets.rs_uncompress_buff(fn.FullPath, vData, ref iLen, xTarget.SecretName);
                            } else {
                                iReturn = FKTargets.rs_uncompress_buff(fn.FullPath, vData, ref iLen, null);
                            }
                            if (0 != iReturn) {
                                string sError = new string(FKTargets.rs_strerror(iReturn));
                                throw new Exception("Failed to uncompress/decrypt " + fn.FullPath + " - " + sError);
                            }
                            string sPatch = new string((sbyte*)vData, 0, (int)iLen, System.Text.Encoding.Default);
                            CopyOFPFile.ParsePatchInfo(fn, sPatch, out xItem.iUncompressedSize, out long lPatchInfoSize);
                        }
                    } catch (System.Exception e) {
                        string sLog = "Failed to get patch information: " + flast.FullPath + " - " + e.ToString();
                        FKLogging.FKLog(sLog, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                        return;
                    }
                } else {
                    xItem.iUncompressedSize = flast.UncompressedSize;
                    // some add-ins cannot calculate the uncompressed size correctly...
                    if (xItem.iUncompressedSize < 0) {
                        if (flast.IsDelta) {
                            flast.BaseName(); // force the expanded size calculation
                            xItem.iUncompressedSize = flast.ExpandedSize;
                        } else {
                            FileInfo fi = new FileInfo(flast.FullPath);
                            if (fi.Exists)
                                xItem.iUncompressedSize = fi.Length;
                        }
                    }
                }

                // Extra version lines hold timestamp and size. For ordinary files, only
                // non-deleted, non-chunked versions other than the chosen one appear. For OFP
                // outside the local repository, complete non-marker series appear, with a size of
                // -1 for patches.
                if (null == chunks) {
                    foreach (String sVersion in asVersions) {
                        var f = new FKFilename(sVersion);
                        if (f.IsVersionName && !f.IsDeleted && !f.IsChunked && !(f.TimestampLocal == flast.TimestampLocal)) {
                            var iSize = f.UncompressedSize;
                            xItem.asVersions.Add(FKSQLite.DateTimeString(f.TimestampUtc, 3) + "\t" + iSize);
                        }
                    }
                } else {
                    if (!sBaseDir.StartsWith(FKPurge.GetFKRepository())) {
                        foreach (ChunkInfo ci in chunks) {
                            if (ci.bIsComplete && (!ci.bIsOFPBaselineMarker) && (!ci.bIsPatchMarker)) {
                                if (!(ci.afkChunks[0].TimestampUtc == flast.TimestampUtc)) {
                                    Int64 iSize = -1;
                                    if (ci.bIsOFPBaseline)
                                        iSize = ci.afkChunks[0].UncompressedSize;

                                    xItem.asVersions.Add(FKSQLite.DateTimeString(ci.afkChunks[0].TimestampUtc, 3) + "\t" + iSize);
                                }
                            }
                        }
                    }
                }
                gaCurrentFiles.Add(xItem);
            } catch (System.Exception e) {
                if (null != xTarget) {
                    string sLog = "Collecting file list for \"" + xTarget.Name + "\" Error " + e.Message;
                    FKLogging.FKLog(sLog, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                }
            }
        }

        /// <summary>
        /// For non-OFP versions that share a timestamp, delta files are deleted. Otherwise, when
        /// the vault key hash is known, the copy whose key hash matches it is kept and the other
        /// copy is deleted. Example: two baselines with the same time, one with the vault hash,
        /// keep only that one. After any deletion the list is re-read and sorted.
        /// </summary>
        void RemoveDuplicateBaselines(ref string[] asVersions, FKTarget xTarget) {
            if (asVersions.Length < 2)
                return;

            FKFilename flast = new FKFilename(asVersions[0], xTarget);
            if (flast.IsOFP || !flast.IsVersionName)
                return;

            bool bResort = false;
            string sKeyHash = flast.DataVaultKeyHash;
            for (int i = 1; i < asVersions.Length; ++i) {
                FKFilename fn = new FKFilename(asVersions[i]);
                if (!fn.IsVersionName)
                    continue;
                if (fn.TimestampUtc != flast.TimestampUtc) {
                    flast = fn;
                    continue;
                }

                if (fn.IsDelta) { // toss out deltas under new names
                    try {
                        File.Delete(asVersions[i]);
                        bResort = true;
                    } catch { }
                    continue;
                }
                if (0 == sKeyHash.Length)
                    continue;
                // keep the one whose key hash matches the data vault key...
                if (flast.KeyHash != sKeyHash && fn.KeyHash == sKeyHash) {
                    try {
                        File.Delete(flast.FullPath);
                        bResort = true;
                        flast = fn;
                    } catch { }
                } else if (flast.KeyHash == sKeyHash && fn.KeyHash != sKeyHash) {
                    try {
                        File.Delete(fn.FullPath);
                        bResort = true;
                    } catch { }
                }
            }
            if (bResort) {
                asVersions = Directory.GetFiles(flast.ParentDirTrimmed(), @"????-??-??_??.??.??.???*");
                Array.Sort(asVersions);
            }
        }
        /// <summary>
        /// Deletes a folder that is empty or holds only desktop.ini or a "_DELETED" entry, then
        /// removes its parent if that becomes empty. Test runs change nothing, and errors are
        /// ignored.
        /// </summary>
        void RemoveEmptyDirectories(string sFKDir) {
            if (gbTestOnly)
                return;
            try {
                string[] asEntries = Directory.GetFileSystemEntries(sFKDir);
                if (asEntries.Length > 1)
                    return;
                if (0 == asEntries.Length || Path.GetFileName(asEntries[0]).ToLower() == "desktop.ini"
                    || Path.GetFileName(asEntries[0]).Contains("_DELETED")) {
                    string sParent = Path.GetDirectoryName(sFKDir);
                    Directory.Delete(sFKDir, true);
                    if (0 == Directory.GetFileSystemEntries(sParent).Length) {
                        Directory.Delete(sParent);
                    }
                }
            } catch { }
            return;
        }
        /// <summary>
        /// Applies the cleanup policy to one file folder and adds its remaining versions to xStats.
        /// bClean is true for the local repository, which has no target. Test runs return at once.
        /// </summary>
        void RemoveStaleVersions(string sBaseDir, ref string[] asVersions, string sSubDir, FKTarget xTarget) {
            bool bClean = (null == xTarget);
            string sMachine = (bClean ? gsMyComputer : xTarget.Name);
            if (gbTestOnly)
                return;
            if (!gbFast) {
                FKSync.IdleCheck();
            }
            try {
                string sFullDir = sSubDir.TrimEnd(new char[] { '\\' });
                string sLastEntry = Path.GetFileName(sFullDir);
                string sPrefixDir = Path.Combine(sBaseDir, sLastEntry);
                string sExt = Path.GetExtension(sFullDir).TrimStart(new char[] { '.' }).ToLower();
                bool bResult = false;
                gsCurrentDir = sFullDir;
                if (gbInteractive) {
                    Application.DoEvents();
                }

                ProcessTempFiles(sFullDir, "fk*.tmp*");

                if (0 == sExt.Length) // no extension implies special non-version file (e.g., Desktop.ini, WriteRecords, VersionHist.txt)
                    return;
                // look for duplicate baselines with different key hashes...
                if (!bClean) {
                    RemoveDuplicateBaselines(ref asVersions, xTarget);
                }

                CleanupSettings xCleanupSettings = new CleanupSettings();
                CleanupPolicy xSetting = null;
                xCleanupSettings.sVerDirectory = sFullDir;
                xCleanupSettings.bDelete = !gbTestOnly;
                xCleanupSettings.xTarget = xTarget;

                // read in OFP policies (with ExtensionArray)...
                FKPattern patMatch = new FKPattern(sPrefixDir, EvviRix.FKSOURCE.Unknown);
                foreach (FKEnterprise.FKEA_OpenFilePolicy ftz in gxPolicySettings.gaOFPPolicies) {
                    foreach (FKPattern ext in ftz.FileSpecs) {
                        if (ext.MatchPattern(patMatch)) {
                            xCleanupSettings.bIsOFP = true;
                            foreach (FKPattern x in ftz.Exclusions) {
                                if (x.MatchPattern(patMatch)) {
                                    xCleanupSettings.bIsOFP = false;
                                    break;
                                }
                            }
                            if (xCleanupSettings.bIsOFP) {
                                if (ftz.IsCFP) {
                                    xCleanupSettings.bIsOFP = false; // continue looking for the best match...
                                    // override the built-in CFP match...
                                    xSetting = new EvviRix.CleanupPolicy(ftz.PolicyName, ftz.Source, ftz.Policy.SettingsToString(), false);
                                } else {
                                    xSetting = new EvviRix.CleanupPolicy(ftz, false);
                                }
                            }
                        }
                        if (null != xSetting)
                            break;
                    }
                    if (xCleanupSettings.bIsOFP)
                        break;
                }

                if (xCleanupSettings.bIsOFP) {
                    bResult = CleanupOFP(sPrefixDir, xCleanupSettings, asVersions, xSetting);
                } else {
                    // .Client policies override built-in display defaults only
                    // Don't use user policies if KillAll or Enterprise, though...
                    if (gbKillAll) {
                        xSetting = new EvviRix.CleanupPolicy("Dummy", EvviRix.FKSOURCE.HardCoded, "Keep,0,Keep,0", false);
                        xCleanupSettings.bKeepCurrent = false;
                    } else if (null == xSetting) {
                        // fallback to extension only with wildcards...
                        xSetting = gxPolicySettings.FindPolicy(sExt);
                    }

                    // A deletion marker time of DateTime.MinValue means no marker was found.
                    xCleanupSettings.dDeleted = FKPurge.FKDeletedFileMarker(sFullDir);
                    xCleanupSettings.bExists = false;
                    // For a drive-letter path like C:\dir\file.txt (on Linux, a local store's
                    // /dir/file.txt), outside kill-all and
                    // enterprise modes, the original file is checked. A missing file without a
                    // deletion marker is treated as deleted at the time of its newest version. A
                    // directory with no versions is removed if empty.
                    if (!gbKillAll && !gbEnterprise && sPrefixDir.Length > 3 && ((':' == sPrefixDir[1] && '\\' == sPrefixDir[2]) || (bClean && '/' == sPrefixDir[0]))) {
                        xCleanupSettings.bExists = File.Exists(sPrefixDir);
                        if (!xCleanupSettings.bExists && DateTime.MinValue == xCleanupSettings.dDeleted) {
                            if (0 == asVersions.Length) {
                                // Empty dir...
                                try {
                                    string[] asDirEntries = Directory.GetFileSystemEntries(sFullDir);
                                    if (0 == asDirEntries.Length)
                                        Directory.Delete(sFullDir, true);
                                } catch { };
                                return;
                            }
                            FKFilename fnMarker = new FKFilename(asVersions[asVersions.Length - 1]);
                            if (!fnMarker.IsVersionName)
                                return;
                            xCleanupSettings.dDeleted = fnMarker.TimestampLocal;
                        }
                    }
                    // When the file was not checked, or was missing but a marker was found, it
                    // counts as existing only when no deletion marker exists. Example: in
                    // enterprise mode File.Exists is never called, so the marker alone decides.
                    if (!xCleanupSettings.bExists)
                        xCleanupSettings.bExists = DateTime.MinValue == xCleanupSettings.dDeleted;
                    if (xCleanupSettings.bExists) {
                        // KEEP_CURRENT overrides any "Resource" settings...
                        if (EvviRix.FKTYPE.All == xSetting.VerType) {
                            bResult = true;
                        } else if (xSetting.VerIsAge) {
                            xCleanupSettings.bKeepCurrent = !bClean;
                            xCleanupSettings.dAgeUtc = xSetting.VerAgeUtc;
                            bResult = CleanRepository.FKPurgeAge(xCleanupSettings);
                        } else {
                            xCleanupSettings.iKeep = xSetting.VerValue;
                            bResult = CleanRepository.FKPurgeKeep(xCleanupSettings); // always keep the last version
                        }
                    } else {
                        // For deleted files, All (keep every version) leaves the directory untouched and returns.
                        if (EvviRix.FKTYPE.All == xSetting.ResType) {
                            return;
                        } else if (xSetting.ResIsAge) {
                            xCleanupSettings.bKeepCurrent = false;
                            xCleanupSettings.dAgeUtc = xSetting.ResAgeUtc;
                            bResult = CleanRepository.FKPurgeAge(xCleanupSettings);
                        } else {
                            xCleanupSettings.iKeep = xSetting.ResValue;
                            bResult = CleanRepository.FKPurgeKeep(xCleanupSettings); // no keep current...
                        }
                    }
                }
                // The purge reports its own deleted counts, which feed the global totals shown on
                // screen.
                giBytesFreed += xCleanupSettings.iBytesDeleted;
                giFilesFreed += xCleanupSettings.iDeleted;
                if (gbInteractive)
                    Application.DoEvents();
                // "No baseline found" failures are not logged.
                if (!bResult && xCleanupSettings.sErrorMessage.IndexOf("No baseline found") < 0) {
                    string sLog = "Purge failed: " + sFullDir + "\n" + xCleanupSettings.sErrorMessage;
                    FKLogging.FKLog(sLog, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                }
                // refresh after moving files up...
                string[] asEntries;
                // After the purge the folder is re-read. An empty folder is deleted. Only names
                // whose first characters parse as a "yyyy-MM-dd_HH.mm.ss.fff" timestamp are kept
                // for the statistics.
                try {
                    asEntries = Directory.GetFileSystemEntries(sFullDir);
                    if (0 == asEntries.Length) {
                        Directory.Delete(sFullDir, true);
                        return;
                    }
                    List<string> asFiles = new List<string>(asEntries.Length);
                    foreach (string s in asEntries) { // strip out laggards...
                        var sFilename = Path.GetFileName(s);
                        if (sFilename.Length > FKFilename.TIMESTAMP_LENGTH) {
                            try {
                                var sDateTime = sFilename.Substring(0, FKFilename.TIMESTAMP_LENGTH);
                                DateTime.ParseExact(sDateTime, "yyyy\\-MM\\-dd\\_HH\\.mm\\.ss\\.fff", CultureInfo.InvariantCulture, DateTimeStyles.None);
                                asFiles.Add(s);
                            } catch { }
                        }
                    }
                    if (0 == asFiles.Count)
                        return;
                    asFiles.Sort();
                    asVersions = new string[asFiles.Count];
                    asFiles.CopyTo(asVersions);
                } catch { };
                try {
                    if (!gbFast) {
                        FKSync.IdleCheck();
                    }
                    // Sizes are rounded up to whole clusters: with 4,096-byte clusters, a
                    // 5,000-byte file counts as 8,192. A size equal to uint.MaxValue means the
                    // size query failed, and the statistics for this folder stop.
                    bool bIsBaseline = false;
                    bool bRealBaseline = false;
                    // Each OFP baseline series counts as a file and a version, and the first real
                    // baseline adds one to the baseline total. Each patch series counts as a
                    // version. The first patch series adds a baseline-with-patches only when a
                    // real baseline came before it.
                    if (xCleanupSettings.bIsOFP) {
                        ArrayList chunks = CopyOFPFile.GetChunks(asVersions);
                        foreach (ChunkInfo ofp in chunks) {
                            if (ofp.bIsOFPBaselineMarker || ofp.bIsPatchMarker || ofp.afkChunks[0].IsDeleted)
                                continue;
                            if (ofp.bIsOFPBaseline) {
                                xStats.iNumFiles++;
                                xStats.iNumVersions++;
                                if (!bRealBaseline) {
                                    bRealBaseline = true;
                                    xStats.iOFPBaselines++;
                                }
                                foreach (FKFilename chunk in ofp.afkChunks) {
                                    if (!chunk.IsOFPBaseline)
                                        throw new ApplicationException("Expected Baseline chunk: " + chunk.FullPath);
                                    long iLen = FKPurge.GetCompressedFileSize(chunk.FullPath, IntPtr.Zero);
                                    if (uint.MaxValue == iLen) {
                                        throw new ApplicationException("Bad file size: " + chunk.FullPath);
                                    }
                                    iLen = ((iLen + xStats.iBytesPerCluster - 1) / xStats.iBytesPerCluster) * xStats.iBytesPerCluster;
                                    ++xStats.iOFPBaselineChunks;
                                    xStats.lOFPBaselineSpace += iLen;
                                    xStats.lOFPQuotaUsed += iLen;
                                    xStats.lQuotaUsed += iLen;
                                }
                                continue;
                            }
                            ++xStats.iOFPPatches;
                            ++xStats.iNumVersions;
                            ++xStats.iNumFiles;
                            if (!bIsBaseline) {
                                bIsBaseline = true;
                                if (bRealBaseline)
                                    ++xStats.iOFPBaselinesWithPatches;
                            }
                            foreach (FKFilename chunk in ofp.afkChunks) {
                                if (!chunk.IsPatchFile)
                                    throw new ApplicationException("Expected Patch chunk: " + chunk.FullPath);
                                long iLen = FKPurge.GetCompressedFileSize(chunk.FullPath, IntPtr.Zero);
                                if (uint.MaxValue == iLen) {
                                    throw new ApplicationException("Bad file size: " + chunk.FullPath);
                                }
                                iLen = ((iLen + xStats.iBytesPerCluster - 1) / xStats.iBytesPerCluster) * xStats.iBytesPerCluster;
                                ++xStats.iOFPPatchChunks;
                                xStats.lOFPPatchSpace += iLen;
                                xStats.lOFPQuotaUsed += iLen;
                                xStats.lQuotaUsed += iLen;
                                xStats.lSpaceUsedByVersions += iLen;
                            }
                        }
                    } else {
                        // The oldest non-deleted version counts as the file itself and any later
                        // ones as versions. The file counts as having versions when the folder
                        // lists more than one entry, deletion markers included.
                        foreach (string sFile in asVersions) {
                            FKFilename f = new FKFilename(sFile);
                            if (!f.IsDeleted) {
                                long iLen = FKPurge.GetCompressedFileSize(sFile, IntPtr.Zero);
                                if (uint.MaxValue == iLen) {
                                    throw new ApplicationException("Bad file size: " + sFile);
                                }
                                iLen = ((iLen + xStats.iBytesPerCluster - 1) / xStats.iBytesPerCluster) * xStats.iBytesPerCluster;
                                ++xStats.iNumVersions;
                                xStats.lCFPQuotaUsed += iLen;
                                xStats.lQuotaUsed += iLen;
                                if (!bIsBaseline) {
                                    bIsBaseline = true;
                                    ++xStats.iCFPFiles;
                                    xStats.lCFPFileSpace += iLen;
                                    ++xStats.iNumFiles;
                                    if (asVersions.Length > 1) {
                                        ++xStats.iCFPFilesWithVersions;
                                    }
                                } else {
                                    ++xStats.iCFPVersions;
                                    xStats.lCFPVersionSpace += iLen;
                                    xStats.lSpaceUsedByVersions += iLen;
                                }
                            }
                        }
                    } // all others...
                } catch { };
            } catch (System.Exception e) {
                // The log line names the machine: the local computer label for the repository, or
                // the target name.
                string sLog = (gbTestOnly ? "Examine \"" : "Cleanup \"") + sMachine + "\" Error " + e.ToString();
                FKLogging.FKLog(sLog, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
            }
        }

        /// <summary>
        /// Sends the version-store statistics and the backup activity when there is something to
        /// report. After a successful send, each activity row is stored and older rows of that
        /// target from before the reported period are deleted. The insert and the delete run as one
        /// command.
        /// </summary>
        void ReportClientHealth() {
            if (!FKEnterprise.InitFKEA()) {
                return;
            }

            GetBackupActivity(gxClientHealth);
            if (xStats.iNumVersions == 0 && 0 == xStats.lSpaceUsedByVersions && gxClientHealth.BackupActivity.Count == 0) {
                return; // nothing to report...
            }
            gxClientHealth.VersionStore.xStats = xStats;
            if (!FKEnterprise.SendHealthToFKEA(gxClientHealth, out string sReply, out _)) {
                FKLogging.FKLog(sReply, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                return;
            }

            SQLiteConnection dbLite = null;
            string sql = "";
            try {
                dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Backup);
                foreach (FKEnterprise.BackupLocationActivity xTarget in gxClientHealth.BackupActivity) {
                    sql = "INSERT INTO BackupActivity ( TargetID, WhenReportedUtc, " +
                        "cfpfilesqueued, ofpfilesqueued, cfpbaselinescopied, cfpbaselinebytes, " +
                        "cfpversionscopied, cfpversionbytes, ofpbaselinescopied, ofpbaselinebytes, " +
                        "ofpversionscopied, ofpversionbytes, errorcount, lasterrorcode, " +
                        "lasterrortime, lasterrormessage " +
                        ") VALUES (" +
                        xTarget.TargetID + ",'" + FKSQLite.DateTimeString(DateTime.UtcNow) + "'," +
                        xTarget.CFPFilesQueued + "," + xTarget.OFPFilesQueued + "," +
                        xTarget.CFPBaselinesCopied + "," + xTarget.CFPBaselineBytes + "," +
                        xTarget.CFPVersionsCopied + "," + xTarget.CFPVersionBytes + "," +
                        xTarget.OFPBaselinesCopied + "," + xTarget.OFPBaselineBytes + "," +
                        xTarget.OFPVersionsCopied + "," + xTarget.OFPVersionBytes + "," +
                        xTarget.ErrorCount + "," + xTarget.LastErrorCode + ",'" +
                        FKSQLite.DateTimeString(xTarget.LastErrorTime, 0) +
                        "','" + xTarget.LastErrorMessage.Replace("'", "''") + "');";
                    sql += "DELETE FROM BackupActivity WHERE WhenReportedUtc < '" +
                        FKSQLite.DateTimeString(xTarget.PeriodStart.ToUniversalTime()) + "' " +
                        "AND TargetID=" + xTarget.TargetID + ";";
                    SQLiteCommand dbCmd = new SQLiteCommand(sql, dbLite);
                    try { FKSQLite.FKExecuteNonQuery(dbCmd); }
                    finally { if (dbCmd != null) dbCmd.Dispose(); }
                }
            } catch (System.Exception ex) {
                if (gbInteractive)
                    MessageBox.Show(Strings.FKCleanup_186 + ": " + ex.Message, Strings.FKCleanup_186);
                else
                    FKLogging.FKLog(Strings.FKCleanup_186 + ": " + ex.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
            } finally {
                if (dbLite != null) {
                    dbLite.Close();
                }
            }
        }
        /// <summary>
        /// Queues the statistics of one location for the end-of-run report. Stores left with no
        /// versions or space are skipped. A mapped drive path is shown in its UNC form, and the
        /// store folder name and trailing separators are removed from the path.
        /// </summary>
        void SaveBLStatus(string sDir, CleanupTarget xCleanup) {
            FKTarget xTarget = xCleanup.xTarget;
            if (!FKEnterprise.InitFKEA()) {
                return;
            }

            // If only indexes were left, no point in reporting...
            if (0 == xStats.iNumVersions && 0 == xStats.lSpaceUsedByVersions && 0 == xStats.lCFPFileSpace
                    && 0 == xStats.lOFPBaselineSpace && 0 == xStats.lOFPPatchSpace) {
                return;
            }

            if (xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.IsMappedDrive) && xTarget.UriUNCString.Length > 0) {
                sDir = sDir.Replace(xTarget.UriString, xTarget.UriUNCString);
            }

            if (sDir.EndsWith(Branding.DirectoryName)) {
                sDir = sDir.Substring(0, sDir.Length - Branding.DirectoryName.Length);
            }
            sDir = sDir.TrimEnd(new char[2] { '\\', '/' });

            FKEnterprise.BackupLocation xLoc = new FKEnterprise.BackupLocation();
            xLoc.Name = xTarget.Name;
            xLoc.Path = sDir;
            xLoc.xStats = xStats;
            gxBLStatus.BackupLocations.Add(xLoc);
        }
        /// <summary>
        /// Schedule gate for server mode. It returns 0 without running when today is not a run day,
        /// when the time of day is before the cleanup time, or when RemoteStartUtc falls on today's
        /// day-of-year number. Otherwise it appends the stored RemoteSwitches, parses the mode
        /// again, stamps the start time, sets bRun, and returns 0. Errors return 1.
        /// </summary>
        static int ServerCleanupMode(ref string[] aArgs, out bool bRun) {
            bRun = false;

            // are we still "Proud"? This allows the remote agent to get in the game quickly...
            SqlConnection dbCfgSql = null;
            // Opening the Utility database only tests that it is reachable; success marks this
            // machine as the server.
            try {
                dbCfgSql = Utility.OpenDatabase();
                gbIsFKPS = true;
            } catch { } finally {
                if (dbCfgSql != null)
                    dbCfgSql.Close();
            }

            WindowsPrincipal actIdentity = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!gbTestOnly) {
                // SYSTEM now doesn't need Proud Mode to get the latest set of policies prior to the update...
                if (WindowsIdentity.GetCurrent().IsSystem ||
                    actIdentity.IsInRole(WindowsBuiltInRole.Administrator)) {
                    try {
                        if (!FKEnterprise.GetPoliciesFromFKEA(out string sPReply)) {
                            FKLogging.FKLog(Strings.FKCleanup_194 + sPReply, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup); // this can happen when the agent is being updated...
                        }
                    } catch { }
                }
            }

            SQLiteConnection dbLite = null;
            try {
                TimeSpan tsCleanupTime = TimeSpan.MinValue;
                var abLocalRunDays = new bool[7];
                DateTime dtNow = DateTime.Now;
                string sConfigure = "";
                dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
                FKEnterprise.GetRemoteCleanupSchedule(dbLite, ref abLocalRunDays, ref tsCleanupTime);
                // The flags are indexed by DayOfWeek, where Sunday is 0. Example: a cleanup time
                // of 02:00 and a clock of 01:30 mean no run yet.
                if (!abLocalRunDays[(int)dtNow.DayOfWeek]) {
                    FKLogging.FKLog("Don't run -- not scheduled for today.", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    return 0;
                }
                var tsSinceMidnight = new TimeSpan(dtNow.Hour, dtNow.Minute, dtNow.Second);
                if (tsSinceMidnight < tsCleanupTime) {
                    FKLogging.FKLog("Don't run -- not time yet today.", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                    return 0;
                }

                DateTime dtRemoteStart = DateTime.MinValue;
                var dbCmd = new SQLiteCommand(dbLite);
                try {
                    dbCmd.CommandText = "SELECT RemoteStartUtc FROM Cleanup";
                    dtRemoteStart = FKSQLite.DateTimeParse((string)FKSQLite.FKExecuteScalar(dbCmd));
                    if (dtRemoteStart.ToLocalTime().DayOfYear == DateTime.Now.DayOfYear) {
                        FKLogging.FKLog("Don't run -- already run today.", FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                        return 0;
                    }

                    dbCmd.CommandText = "SELECT RemoteSwitches FROM Cleanup";
                    sConfigure = (string)FKSQLite.FKExecuteScalar(dbCmd);
                } finally { if (dbCmd != null) dbCmd.Dispose(); }
                string[] asSwitches = sConfigure.Split(' ');

                // add remote switches...
                ArrayList asArgs = new ArrayList(aArgs.Length + asSwitches.Length);
                asArgs.AddRange(aArgs);
                asArgs.AddRange(asSwitches);
                aArgs = new string[asArgs.Count];

                asArgs.CopyTo(aArgs);
                gxMode = FKPurge.ParseCleanupMode(ref aArgs);

                string sCmdSQL = "UPDATE Cleanup SET RemoteStartUtc='" + FKSQLite.DateTimeString(DateTime.UtcNow, 3) + "';";
                dbCmd = new SQLiteCommand(sCmdSQL, dbLite);
                try { FKSQLite.FKExecuteNonQuery(dbCmd); } finally { if (dbCmd != null) dbCmd.Dispose(); }

                bRun = true;
                FKLogging.FKLog("Run with arguments " + sConfigure, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Cleanup);
                return 0;
            } catch (System.Exception e) {
                FKLogging.FKLog(Strings.FKCleanup_202 + e.Message, FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Cleanup);
                return 1;
            } finally {
                if (dbLite != null) dbLite.Close();
            }
        }
        /// <summary>
        /// Refreshes the labels. The current directory is shown only while running. Totals above
        /// 2,048 KB are shown in MB: 3,145,728 bytes are 3,072 KB, shown as 3.0 MB.
        /// </summary>
        void timer1_Elapsed(object sender, ElapsedEventArgs e) {
            if (gbRun)
                labCurrentDirectory.Text = gsCurrentDir;
            labDirsChecked.Text = giDirsChecked.ToString("N0");
            float fKiloBytes = (float)giBytesFreed / 1024;
            if (fKiloBytes > 2048) {
                fKiloBytes /= (float)1024;
                labDiskSpace.Text = string.Format(Strings.FKCleanup_203, fKiloBytes.ToString("N1"), giFilesFreed.ToString("N0"));
            } else {
                labDiskSpace.Text = string.Format(Strings.FKCleanup_204, fKiloBytes.ToString("N1"), giFilesFreed.ToString("N0"));
            }
        }
        /// <summary>
        /// Checking a row for another machine asks for confirmation. Checking a user-defined volume
        /// first checks that the volume is still there, and the check is refused if it is gone. A
        /// refused check is undone again after the event through BeginInvoke.
        /// </summary>
        private void listView1_ItemCheck(object sender, ItemCheckEventArgs e) {
            if (CheckState.Checked == e.NewValue) {
                CleanupTarget cu = (CleanupTarget)listView1.Items[e.Index].Tag;
                if (cu.bDisallowSelection) {
                    DialogResult dr = MessageBox.Show(string.Format(Strings.FKCleanup_206, cu.xTarget.Name, cu.xTarget.CleanupMachine.ToUpper(CultureInfo.InvariantCulture),Branding.Target), Strings.FKCleanup_207, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (DialogResult.Yes != dr) {
                        e.NewValue = CheckState.Unchecked;
                    }
                } else if ((null != cu.xTarget) && cu.xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.IsUserDefinedAIC)) {
                    cu.xTarget.FixVolume(); // is it still there???
                    if (cu.xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.IsUserDefinedAIC)) {
                        MessageBox.Show(this, Strings.VolumeRemoved, Strings.VolumeRemoved2, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        e.NewValue = CheckState.Unchecked;
                    }
                }
                // Mono checks the row whatever NewValue says: a refused check is undone after the click.
                if (CheckState.Unchecked == e.NewValue) {
                    int iIndex = e.Index;
                    BeginInvoke(new MethodInvoker(delegate { listView1.Items[iIndex].Checked = false; }));
                }
            }
        }

        /// <summary>
        /// Start is enabled only while at least one row is checked.
        /// </summary>
        private void listView1_ItemChecked(object sender, ItemCheckedEventArgs e) {
            bool bEnable = false;
            foreach (ListViewItem item in this.listView1.Items) {
                if (null != item && true == item.Checked) {
                    bEnable = true;
                    break;
                }
            }
            btnStart.Enabled = bEnable;
        }

        /// <summary>
        /// Shows the switch help in a message box. The placeholders take the application name,
        /// product version, repository label and targets label.
        /// </summary>
        static void Usage() {
            string aName = FKLogging.FKApplication();
            string sUse = @"
{0}
 Version {1} - Disk Cleanup Utility

Usage:

  {0}
 -h | -? | [-c | -g | -s | -e ] [-f] [-u] [-k] [-n] [-t] [-v] 

  -c = client cleanup -- {2} and the local database
  -e = enterprise cleanup -- clean up policy-defined {3}
  -g = catalog -- just create the file catalog list for each machine (implies -f -t)
  -f = fast -- don't check for idle disk activity while cleaning up
  -h or -? = display this help text
  -k = kill *all* files (i.e., PURGE /KEEP=0)
  -n = start now -- ignore the fact that the system hasn't been up for at least 15 minutes
  -s = server-based cleanup -- -s is replaced by standard switches (usually -e -f -u)
  -t = test only -- do not actually delete files, but report client health
  -u = user-defined cleanup -- any user-defined {3}
  -v = increase verbosity

Client (-c), Enterprise (-e) and Server (-s) cleanup operations are mutually exclusive.

To view output on the console: ""{0} | more"".

";
            MessageBox.Show(string.Format(sUse, aName, Application.ProductVersion, Branding.Repository, Branding.Targets), aName + " Usage");
            return;
        }
        /// <summary>
        /// Per-row data kept in each list item's Tag. xTarget is null for the local repository. The
        /// machine counters track progress through the folders that FindUNCPaths returns.
        /// </summary>
        class CleanupTarget {
            public FKTarget xTarget;
            public string sPath = "";
            public bool bSelect;
            public bool bIsMyComputer;
            public bool bIsFKEA;
            public bool bDisallowSelection;
            public int iMachineTotal;
            public int iMachineNumber;
        }
        /// <summary>
        /// One catalog entry written by BuildFileList. asVersions holds ready-made lines of
        /// timestamp and size for the older versions.
        /// </summary>
        public class CurrentFile {
            public string sHashedDir;
            public string sFilename;
            public DateTime dtTimestampUtc = DateTime.MinValue;
            public bool bIsDeleted;
            public bool bIsOFP;
            public Int64 iUncompressedSize;
            public List<string> asVersions = new List<string>();
        }
    }
}
