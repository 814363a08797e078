/*
 * Shows the file requests recorded in a SQLite database for one target and lets the user delete
 * selected ones. The constructor fills the target combo from the main panel's gaTargets array.
 * Picking an entry runs DisplayRequests, which shows the target's settings and loads up to numRows
 * rows of Transactions joined to Requests into listRequests, with a TransactionInfo in each item's
 * Tag. Selecting one item fills the detail group from that Tag, Delete removes the selected
 * transactions and reloads, and Refresh reloads and then reselects the item. The bClosing flag
 * links these: Close sets it, and the load loop, the load's cleanup and the constructor's result
 * all check it.
 */
namespace FKControlPanel
{
    using System;
    using System.ComponentModel;
    using System.Data.SQLite;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using EvviRix;

    public class frmTargetStatus : Form
    {
        private ComboBox comboTargets;
        private Label label1;
        private IContainer components;
        private Button btnClose;
        private Label label3;
        /// <summary>
        /// Set only by btnClose_Click and never cleared. Once true, a running load stops after its
        /// current row and skips list restoration, and the constructor reports failure.
        /// </summary>
        private bool bClosing;
        private TextBox txtPath;
        private ListView listRequests;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private GroupBox groupBox1;
        private Label label5;
        private Label label6;
        private Label label7;
        private GroupBox groupOperations;
        private TextBox txtCompleted;
        private TextBox txtSourceFile;
        private TextBox txtStatus;
        private Button btnDelete;
        private Label labTotalRequests;
        private Label labTotalSelected;
        private Label label2;
        private TextBox txtRetries;
        private TextBox txtNextRetry;
        private Label label4;
        private Button btnRefresh;
        private TextBox txtTargetFile;
        private Label label8;
        private ColumnHeader columnHeader3;
        private Label labTotalQueued;
        private ColumnHeader columnHeader4;
        /// <summary>
        /// The owning panel. Its gaTargets array is the single source of targets, and combo
        /// positions are used directly as indexes into it.
        /// </summary>
        private frmControlPanel frmMain;
        private CheckBox chkNeedsInitialCopy;
        private Label labOptions;
        private Label labLastGood;
        private Label labLastFailed;
        private Label labLastErrorMessage;
        private Label labCopyInfo;
        private ToolTip toolTip1;
        private Label labNumRows;
        private Label label16;
        /// <summary>
        /// Caps how many request rows one load reads. It goes straight into the query's LIMIT
        /// clause.
        /// </summary>
        private NumericUpDown numRows;
        private Label label9;
        private Label label10;
        private Label label11;
        private Label label12;

        /// <summary>
        /// bOK is false when there are no targets or when Close was clicked during the first load.
        /// If sTargetName matches no target, nothing is selected or loaded, but bOK is still true.
        /// If several targets share the name, each match triggers a load and the last match stays
        /// selected.
        /// </summary>
        public frmTargetStatus(string sTargetName, frmControlPanel frmCtrlPanel, out bool bOK)
        {
            bOK = false;
            this.frmMain = frmCtrlPanel;
            this.InitializeComponent();
            this.Icon = Branding.Logo;
            // Removes the item that InitializeComponent adds from resources.
            this.listRequests.Items.Clear();
            this.groupOperations.Visible = false;
            this.btnDelete.Enabled = false;
            // Starts as a descending sort. listRequests_ColumnClick later flips the direction or
            // changes the column on this same instance, and DisplayRequests detaches and
            // reattaches it.
            var lvComparer = new ListViewItemComparer { Descending = true };
            this.listRequests.ListViewItemSorter = lvComparer;
            if (this.frmMain.gaTargets.Length == 0)
            {
                MessageBox.Show(this, Strings.TargetStatus_61, Strings.TargetStatus_62);
            }
            else
            {
                // The form is shown and painted first so it is visible while the selection below
                // loads the request list.
                this.Visible = true;
                Application.DoEvents();
                for (int i = 0; i < this.frmMain.gaTargets.Length; i++)
                {
                    this.comboTargets.Items.Add(this.frmMain.gaTargets[i].ToString());
                    if (this.frmMain.gaTargets[i].Name == sTargetName)
                    {
                        // Setting SelectedIndex raises comboTargets_SelectedIndexChanged, which
                        // loads the list. Combo positions must match gaTargets positions, because
                        // DisplayRequests indexes gaTargets by SelectedIndex.
                        this.comboTargets.SelectedIndex = i;
                    }
                }
                // bClosing is set if Close was clicked while the load pumped messages, so the
                // caller gets false.
                bOK = !this.bClosing;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout from the form's resources and wires the event handlers. numRows is
        /// limited to 1 to 10,000,000 with a default of 1000. Refresh is the AcceptButton, so Enter
        /// reloads the list. Close is the CancelButton, so Escape runs btnClose_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmTargetStatus));
            this.comboTargets = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.txtPath = new System.Windows.Forms.TextBox();
            this.listRequests = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labTotalQueued = new System.Windows.Forms.Label();
            this.labTotalSelected = new System.Windows.Forms.Label();
            this.labTotalRequests = new System.Windows.Forms.Label();
            this.btnDelete = new System.Windows.Forms.Button();
            this.groupOperations = new System.Windows.Forms.GroupBox();
            this.txtTargetFile = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.txtNextRetry = new System.Windows.Forms.TextBox();
            this.txtRetries = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.txtSourceFile = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.txtCompleted = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.chkNeedsInitialCopy = new System.Windows.Forms.CheckBox();
            this.labOptions = new System.Windows.Forms.Label();
            this.labLastGood = new System.Windows.Forms.Label();
            this.labLastFailed = new System.Windows.Forms.Label();
            this.labLastErrorMessage = new System.Windows.Forms.Label();
            this.labCopyInfo = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.labNumRows = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.numRows = new System.Windows.Forms.NumericUpDown();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupOperations.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numRows)).BeginInit();
            this.SuspendLayout();
            // 
            // comboTargets
            // 
            this.comboTargets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.comboTargets, "comboTargets");
            this.comboTargets.Name = "comboTargets";
            this.comboTargets.SelectedIndexChanged += new System.EventHandler(this.comboTargets_SelectedIndexChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Name = "btnClose";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // txtPath
            // 
            resources.ApplyResources(this.txtPath, "txtPath");
            this.txtPath.Name = "txtPath";
            this.txtPath.ReadOnly = true;
            this.txtPath.TabStop = false;
            // 
            // listRequests
            // 
            resources.ApplyResources(this.listRequests, "listRequests");
            this.listRequests.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.listRequests.FullRowSelect = true;
            this.listRequests.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("listRequests.Items")))});
            this.listRequests.Name = "listRequests";
            this.listRequests.UseCompatibleStateImageBehavior = false;
            this.listRequests.View = System.Windows.Forms.View.Details;
            this.listRequests.SelectedIndexChanged += new System.EventHandler(this.listRequests_SelectedIndexChanged);
            this.listRequests.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listRequests_ColumnClick);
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
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.labTotalQueued);
            this.groupBox1.Controls.Add(this.labTotalSelected);
            this.groupBox1.Controls.Add(this.labTotalRequests);
            this.groupBox1.Controls.Add(this.btnDelete);
            this.groupBox1.Controls.Add(this.listRequests);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // labTotalQueued
            // 
            resources.ApplyResources(this.labTotalQueued, "labTotalQueued");
            this.labTotalQueued.Name = "labTotalQueued";
            // 
            // labTotalSelected
            // 
            resources.ApplyResources(this.labTotalSelected, "labTotalSelected");
            this.labTotalSelected.Name = "labTotalSelected";
            // 
            // labTotalRequests
            // 
            resources.ApplyResources(this.labTotalRequests, "labTotalRequests");
            this.labTotalRequests.Name = "labTotalRequests";
            // 
            // btnDelete
            // 
            resources.ApplyResources(this.btnDelete, "btnDelete");
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // groupOperations
            // 
            resources.ApplyResources(this.groupOperations, "groupOperations");
            this.groupOperations.Controls.Add(this.txtTargetFile);
            this.groupOperations.Controls.Add(this.label8);
            this.groupOperations.Controls.Add(this.label4);
            this.groupOperations.Controls.Add(this.txtNextRetry);
            this.groupOperations.Controls.Add(this.txtRetries);
            this.groupOperations.Controls.Add(this.label2);
            this.groupOperations.Controls.Add(this.txtStatus);
            this.groupOperations.Controls.Add(this.label7);
            this.groupOperations.Controls.Add(this.txtSourceFile);
            this.groupOperations.Controls.Add(this.label6);
            this.groupOperations.Controls.Add(this.txtCompleted);
            this.groupOperations.Controls.Add(this.label5);
            this.groupOperations.Name = "groupOperations";
            this.groupOperations.TabStop = false;
            // 
            // txtTargetFile
            // 
            resources.ApplyResources(this.txtTargetFile, "txtTargetFile");
            this.txtTargetFile.Name = "txtTargetFile";
            this.txtTargetFile.ReadOnly = true;
            this.txtTargetFile.TabStop = false;
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // txtNextRetry
            // 
            resources.ApplyResources(this.txtNextRetry, "txtNextRetry");
            this.txtNextRetry.Name = "txtNextRetry";
            this.txtNextRetry.ReadOnly = true;
            this.txtNextRetry.TabStop = false;
            // 
            // txtRetries
            // 
            resources.ApplyResources(this.txtRetries, "txtRetries");
            this.txtRetries.Name = "txtRetries";
            this.txtRetries.ReadOnly = true;
            this.txtRetries.TabStop = false;
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // txtStatus
            // 
            resources.ApplyResources(this.txtStatus, "txtStatus");
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.ReadOnly = true;
            this.txtStatus.TabStop = false;
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // txtSourceFile
            // 
            resources.ApplyResources(this.txtSourceFile, "txtSourceFile");
            this.txtSourceFile.Name = "txtSourceFile";
            this.txtSourceFile.ReadOnly = true;
            this.txtSourceFile.TabStop = false;
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // txtCompleted
            // 
            resources.ApplyResources(this.txtCompleted, "txtCompleted");
            this.txtCompleted.Name = "txtCompleted";
            this.txtCompleted.ReadOnly = true;
            this.txtCompleted.TabStop = false;
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // btnRefresh
            // 
            resources.ApplyResources(this.btnRefresh, "btnRefresh");
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // chkNeedsInitialCopy
            // 
            this.chkNeedsInitialCopy.AutoCheck = false;
            resources.ApplyResources(this.chkNeedsInitialCopy, "chkNeedsInitialCopy");
            this.chkNeedsInitialCopy.Name = "chkNeedsInitialCopy";
            this.chkNeedsInitialCopy.UseVisualStyleBackColor = true;
            // 
            // labOptions
            // 
            resources.ApplyResources(this.labOptions, "labOptions");
            this.labOptions.AutoEllipsis = true;
            this.labOptions.Name = "labOptions";
            // 
            // labLastGood
            // 
            resources.ApplyResources(this.labLastGood, "labLastGood");
            this.labLastGood.AutoEllipsis = true;
            this.labLastGood.Name = "labLastGood";
            // 
            // labLastFailed
            // 
            resources.ApplyResources(this.labLastFailed, "labLastFailed");
            this.labLastFailed.AutoEllipsis = true;
            this.labLastFailed.Name = "labLastFailed";
            // 
            // labLastErrorMessage
            // 
            resources.ApplyResources(this.labLastErrorMessage, "labLastErrorMessage");
            this.labLastErrorMessage.AutoEllipsis = true;
            this.labLastErrorMessage.Name = "labLastErrorMessage";
            // 
            // labCopyInfo
            // 
            resources.ApplyResources(this.labCopyInfo, "labCopyInfo");
            this.labCopyInfo.AutoEllipsis = true;
            this.labCopyInfo.Name = "labCopyInfo";
            // 
            // labNumRows
            // 
            resources.ApplyResources(this.labNumRows, "labNumRows");
            this.labNumRows.Name = "labNumRows";
            // 
            // label16
            // 
            resources.ApplyResources(this.label16, "label16");
            this.label16.Name = "label16";
            // 
            // numRows
            // 
            resources.ApplyResources(this.numRows, "numRows");
            this.numRows.Maximum = new decimal(new int[] {
            10000000,
            0,
            0,
            0});
            this.numRows.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numRows.Name = "numRows";
            this.numRows.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Name = "label10";
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // label12
            // 
            resources.ApplyResources(this.label12, "label12");
            this.label12.Name = "label12";
            // 
            // frmTargetStatus
            // 
            this.AcceptButton = this.btnRefresh;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnClose;
            this.Controls.Add(this.label12);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.labNumRows);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.numRows);
            this.Controls.Add(this.labCopyInfo);
            this.Controls.Add(this.labLastErrorMessage);
            this.Controls.Add(this.labLastFailed);
            this.Controls.Add(this.labLastGood);
            this.Controls.Add(this.labOptions);
            this.Controls.Add(this.chkNeedsInitialCopy);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.groupOperations);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.txtPath);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboTargets);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmTargetStatus";
            this.groupBox1.ResumeLayout(false);
            this.groupOperations.ResumeLayout(false);
            this.groupOperations.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numRows)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Reloads everything shown for the target selected in comboTargets. It first fills the
        /// settings labels from the gaTargets entry, then runs three queries on one connection: the
        /// total row count, the target's retry wait, and the capped request list. Each result row
        /// becomes a ListViewItem. Callers rely on it resetting the selection count, hiding the
        /// detail group and disabling Delete.
        /// </summary>
        private void DisplayRequests()
        {
            int iIndex = this.comboTargets.SelectedIndex;
            var fkt = this.frmMain.gaTargets[iIndex];
            this.txtPath.Text = fkt.UriString;
            this.labTotalSelected.Text = Strings.TargetStatus_64 + "0";
            this.groupOperations.Visible = false;
            this.btnDelete.Enabled = false;
            // Any value other than NO shows as checked.
            this.chkNeedsInitialCopy.Checked = (fkt.NeedsInitialCopy != NEEDS_INITIAL_COPY.NO);
            this.labOptions.Text = fkt.Options.ToString();
            this.toolTip1.SetToolTip(this.labOptions, this.labOptions.Text);
            this.labLastErrorMessage.Text = fkt.LastErrorMessage;
            this.toolTip1.SetToolTip(this.labLastErrorMessage, fkt.LastErrorMessage);
            this.labLastFailed.Text = fkt.LastFailedFile;
            this.toolTip1.SetToolTip(this.labLastFailed, fkt.LastFailedFile);
            this.labLastGood.Text = fkt.LastGoodFile;
            this.toolTip1.SetToolTip(this.labLastGood, fkt.LastGoodFile);
            // Combines both times on one label, as the last copy time, four spaces, a caption
            // string, then the next copy time.
            this.labCopyInfo.Text = fkt.LastCopy.ToString() + "    " + Strings.TargetStatus_65 + fkt.NextCopy.ToString();
            SQLiteConnection conn = null;
            SQLiteCommand cmd = null;
            SQLiteDataReader reader = null;
            this.Cursor = Cursors.WaitCursor;
            // The connection is opened for both the Policies and Requests databases, because the
            // queries below read Targets, Transactions and Requests.
            conn = FKSQLite.FKOpen(FKSQLite.FKDB.Policies | FKSQLite.FKDB.Requests);
            // This cast assumes the sorter is the ListViewItemComparer that the constructor
            // attached. It is kept in a local so the finally can put it back.
            var LVComparer = (ListViewItemComparer)this.listRequests.ListViewItemSorter;
            // The sorter is detached while filling so each Add does not re-sort. It is put back,
            // with one sort, in the finally unless the form is closing.
            this.listRequests.Sorting = SortOrder.None;
            this.listRequests.ListViewItemSorter = null;
            this.listRequests.BeginUpdate();
            this.listRequests.Items.Clear();
            int iCount = 0;
            int iQueued = 0;
            try
            {
                // Counts every row in Requests, not only this target's rows. The count is shown
                // beside the row limit.
                string sql = "SELECT COUNT(*) FROM Requests";
                cmd = new SQLiteCommand(sql, conn);
                // SQLite returns COUNT(*) as a 64-bit integer, so the result is unboxed as long
                // and not as int.
                long iTotalRows = (long)FKSQLite.FKExecuteScalar(cmd);
                this.labNumRows.Text = "of " + iTotalRows.ToString("N0") + " rows";

                // The retry wait is the target's (Targets), not a request's.
                cmd = new SQLiteCommand("SELECT MinToNextRetry FROM Targets WHERE TargetID=@TargetID", conn);
                cmd.Parameters.AddWithValue("@TargetID", fkt.TargetID);
                int iMinToNextRetry = Convert.ToInt32(FKSQLite.FKExecuteScalar(cmd));

                // Newest requests first, capped by numRows (1 to 10,000,000, default 1000).
                sql = "SELECT * FROM Transactions, Requests WHERE Transactions.TargetID=" + fkt.TargetID + " AND Transactions.RequestID=Requests.RequestID " + " ORDER BY RequestTime DESC LIMIT " + numRows.Value.ToString();
                cmd = new SQLiteCommand(sql, conn);
                reader = cmd.ExecuteReader();
                // Read() here consumes the first row, which is why the loop below is a do/while.
                // On no rows the return still runs the finally, so the sorter is reattached and
                // the counts show zero.
                if (!reader.Read() || !reader.HasRows)
                {
                    return;
                }

                this.labTotalRequests.Text = Strings.TargetStatus_70;
                this.labTotalSelected.Text = Strings.TargetStatus_64;
                this.labTotalQueued.Text = Strings.TargetStatus_72;
                // Repaints the reset labels before the long loop starts.
                this.Refresh();

                // Column ordinals are looked up once, before the loop.
                int iCompletionTime = reader.GetOrdinal("CompletionTime");
                int iStartTime = reader.GetOrdinal("StartTime");
                int iIsComplete = reader.GetOrdinal("IsComplete");
                int iIsCurrent = reader.GetOrdinal("IsCurrent");
                int iIsSuccessful = reader.GetOrdinal("IsSuccessful");
                do
                {
                    var lvi = new TransactionInfo();
                    lvi.RequestTime = (string)reader["RequestTime"];
                    int iCtr = reader.GetInt32(reader.GetOrdinal("Retries"));
                    // Zero retries shows as blank. Other counts use N0, so 1234 shows as "1,234"
                    // under an en-US culture.
                    lvi.Retries = (iCtr == 0) ? "" : iCtr.ToString("N0");
                    lvi.TransactionID = reader.GetInt32(reader.GetOrdinal("TransactionID"));
                    lvi.RequestType = (string)reader["RequestType"];
                    lvi.SourceFile = (string)reader["SourceFile"];
                    lvi.TargetFile = (string)reader["TargetFile"];
                    // Records which combo index the row was loaded under.
                    lvi.TargetIndex = iIndex;

                    if (reader.GetBoolean(iIsComplete) == false)
                    {
                        lvi.Status = "Queued";
                        iQueued++;
                        // A NULL StartTime means the request never started. Otherwise the text is
                        // the disposition, the start time and any error message.
                        lvi.StatusMessage = reader.IsDBNull(iStartTime) ? "Not started." : (string)reader["Disposition"] + ".  Started " + (string)reader[iStartTime] + " " + ((string)reader["ErrorMessage"]);
                        // A queued row that has a CompletionTime was tried before and is waiting
                        // to retry. Its next retry is the target's LastFailedTime plus the retry
                        // wait: a failure at 10:00 with MinToNextRetry 15 shows 10:15. In this
                        // case CompletionTime stays null, which the detail TextBox shows as empty.
                        if (!reader.IsDBNull(iCompletionTime))
                        {
                            DateTime dtFailedTime = fkt.LastFailedTime;
                            lvi.NextRetry = "NextRetryTime " + FKFilename.PrettyTimestamp(dtFailedTime.AddMinutes(iMinToNextRetry));
                        }
                        else
                        {
                            lvi.CompletionTime = "";
                            lvi.NextRetry = "";
                        }
                    }
                    else
                    {
                        // Completed rows must have both StartTime and CompletionTime. A NULL fails
                        // the string cast, and the catch ends the whole load with a message.
                        lvi.CompletionTime = "Started " + FKFilename.PrettyTimestamp(FKSQLite.DateTimeParse((string)reader[iStartTime])) + ", Completed " + FKFilename.PrettyTimestamp(FKSQLite.DateTimeParse((string)reader[iCompletionTime]));
                        if (reader.GetBoolean(iIsSuccessful))
                        {
                            lvi.Status = "Success";
                            lvi.StatusMessage = "Completed successfully.  " + (string)reader["ErrorMessage"];
                        }
                        else
                        {
                            lvi.Status = "Failed";
                            lvi.StatusMessage = "Unsuccessful.  " + (string)reader["ErrorMessage"];
                        }
                        lvi.NextRetry = "";
                    }

                    // Without a version name, the displayed name is just the last path part, so
                    // "C:\docs\a.txt" shows as "a.txt".
                    string sFilename = Path.GetFileName(lvi.SourceFile);
                    var fkFilename = new FKFilename(lvi.SourceFile);
                    // Version names show the original name plus a kind and a local timestamp, as
                    // "name (delta <time>)". Deleted is checked first and wins over the other
                    // kinds.
                    if (fkFilename.IsVersionName)
                    {
                        sFilename = fkFilename.OriginalFilename + " (";
                        if (fkFilename.IsDeleted)
                        {
                            sFilename += "deleted ";
                        }
                        else if (fkFilename.IsOFPBaseline)
                        {
                            sFilename += "OFP baseline ";
                        }
                        else if (fkFilename.IsPatchFile)
                        {
                            sFilename += "OFP patch ";
                        }
                        else if (fkFilename.IsDelta)
                        {
                            sFilename += "delta ";
                        }
                        // A version name that matches none of the four kinds shows as "name
                        // (<time>)", with no kind word.
                        sFilename += fkFilename.PrettyTimestampLocal() + ")";
                    }
                    lvi.Filename = sFilename;

                    // Cell order must match columnHeader1..4. Tag carries the TransactionInfo used
                    // by the detail pane, Delete and Refresh.
                    var item = new ListViewItem(new[] { lvi.RequestTime, lvi.Filename, lvi.Status, lvi.Retries });
                    item.Tag = lvi;
                    this.listRequests.Items.Add(item);
                    iCount++;
                    // Update the status bar every 100 requests
                    if ((iCount % 100) == 0)
                    {
                        this.labTotalRequests.Text = Strings.TargetStatus_70 + iCount.ToString("N0");
                        // Pumping messages here is what lets a Close click set bClosing, which the
                        // loop condition then checks.
                        Application.DoEvents();
                    }
                } while ((reader.Read() == true) && !this.bClosing);
            }
            catch (Exception ex)
            {
                // Items added before the failure stay in the list. The finally still restores
                // sorting and shows their count.
                MessageBox.Show(this, "Failed to get the list of requests: " + ex.Message);
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                }
                if (conn != null)
                {
                    conn.Close();
                }
                // While closing, EndUpdate and the sorter restore are skipped.
                if (!this.bClosing)
                {
                    this.listRequests.EndUpdate();
                    this.listRequests.Sorting = SortOrder.Descending;
                    this.listRequests.ListViewItemSorter = LVComparer;
                    this.labTotalRequests.Text = Strings.TargetStatus_70 + this.listRequests.Items.Count.ToString("N0");
                    this.labTotalQueued.Text = Strings.TargetStatus_72 + iQueued.ToString("N0");
                }
                // The cursor is reset whether or not the form is closing.
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Refresh is enabled here because from now on a target is selected for DisplayRequests to
        /// read.
        /// </summary>
        private void comboTargets_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.btnRefresh.Enabled = true;
            this.DisplayRequests();
        }

        /// <summary>
        /// The detail group shows only for exactly one selected item. Its fields come from that
        /// item's Tag, with no database read.
        /// </summary>
        private void listRequests_SelectedIndexChanged(object sender, EventArgs e)
        {
            int iSelected = this.listRequests.SelectedItems.Count;
            if (iSelected == 1)
            {
                var ti = (TransactionInfo)this.listRequests.Items[this.listRequests.SelectedIndices[0]].Tag;
                this.txtSourceFile.Text = ti.SourceFile;
                this.txtTargetFile.Text = ti.TargetFile;
                this.txtCompleted.Text = ti.CompletionTime;
                this.txtStatus.Text = ti.StatusMessage;
                this.txtRetries.Text = ti.Retries;
                this.txtNextRetry.Text = ti.NextRetry;
                this.groupOperations.Visible = true;
            }
            else
            {
                this.groupOperations.Visible = false;
            }
            this.labTotalSelected.Text = Strings.TargetStatus_64 + iSelected.ToString("N0");
            // Delete becomes enabled on any selection change, including a change to zero selected.
            this.btnDelete.Enabled = true;
        }

        /// <summary>
        /// Deletes the Transactions rows of every selected item, using the Requests database only,
        /// then reloads the list so the counts come from the database again. The thread runs below
        /// normal priority while the deletes run.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            // Starts at the item count and drops by one per deleted ID, so the label shows the
            // rows left between batches.
            int iCtr = this.listRequests.Items.Count;
            SQLiteConnection conn = null;
            SQLiteCommand cmd = null;
            this.btnDelete.Enabled = false;
            this.Refresh();
            // Priority goes back to Normal in the finally, not to its previous value.
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            try
            {
                conn = FKSQLite.FKOpen(FKSQLite.FKDB.Requests);
                // All batches share one transaction. If a batch throws, COMMIT never runs and the
                // open transaction is discarded when the connection closes.
                string sql = "BEGIN TRANSACTION;";
                cmd = new SQLiteCommand(sql, conn);
                cmd.ExecuteNonQuery();
                int iDeleteCount = 0;
                sql = "DELETE FROM Transactions WHERE TransactionID IN (";
                // SelectedIndices are positions in Items. The list is not changed until
                // DisplayRequests runs after COMMIT, so the positions stay valid throughout the
                // loop.
                foreach (int i in this.listRequests.SelectedIndices)
                {
                    int iTransactionID = ((TransactionInfo)this.listRequests.Items[i].Tag).TransactionID;
                    sql += iTransactionID + ",";
                    iCtr--;
                    iDeleteCount++;
                    // IDs are deleted in batches of 100. For example, 250 selected gives 100, 100,
                    // then a final 50 sent together with COMMIT.
                    if (iDeleteCount >= 100)
                    {
                        // Removes the trailing comma, so "IN (5,7," becomes "IN (5,7);".
                        sql = sql.TrimEnd(new[] { ',' }) + ");";
                        cmd = new SQLiteCommand(sql, conn);
                        cmd.ExecuteNonQuery();
                        this.labTotalRequests.Text = Strings.TargetStatus_70 + iCtr.ToString("N0");
                        this.labTotalRequests.Refresh();
                        iDeleteCount = 0;
                        sql = "DELETE FROM Transactions WHERE TransactionID IN (";
                    }
                }
                if (iDeleteCount > 0)
                {
                    sql = sql.TrimEnd(new[] { ',' }) + "); COMMIT;";
                    cmd = new SQLiteCommand(sql, conn);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // When the count is an exact multiple of 100, or nothing was selected, COMMIT
                    // runs on its own.
                    cmd = new SQLiteCommand("COMMIT;", conn);
                    cmd.ExecuteNonQuery();
                }
                // The reload clears the selection and disables Delete again.
                this.DisplayRequests();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to delete requests: " + ex.Message);
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                }
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }
        }

        /// <summary>
        /// Clicking the sorted column again reverses its order. Clicking a new column sorts that
        /// column in ascending order first.
        /// </summary>
        private void listRequests_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            var LVComparer = (ListViewItemComparer)this.listRequests.ListViewItemSorter;
            // If clicked column is already the column that is being sorted, toggle the order
            if (e.Column == LVComparer.Column)
            {
                LVComparer.Descending = !LVComparer.Descending;
            }
            else
            {
                LVComparer.Column = e.Column;
                LVComparer.Descending = false;
            }
            this.listRequests.Sort();
        }

        /// <summary>
        /// Reloads the current target. The single selected item is kept if its transaction is still
        /// among the loaded rows.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Zero means no reselection. Reloading replaces every item, so a single selection is
            // found again by TransactionID.
            int iTransactionID = 0;
            if (this.listRequests.SelectedIndices.Count == 1)
            {
                iTransactionID = ((TransactionInfo)this.listRequests.SelectedItems[0].Tag).TransactionID;
            }
            this.DisplayRequests();
            if (iTransactionID != 0)
            {
                // This is a linear search. If the transaction was deleted or now falls beyond the
                // row limit, nothing is selected.
                for (int i = 0; i < this.listRequests.Items.Count; i++)
                {
                    if (iTransactionID == ((TransactionInfo)this.listRequests.Items[i].Tag).TransactionID)
                    {
                        // Selecting the item raises listRequests_SelectedIndexChanged, which fills
                        // the detail group again.
                        this.listRequests.Items[i].Selected = true;
                        this.listRequests.Items[i].EnsureVisible();
                        break;
                    }
                }
            }
            this.Refresh();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Set before Close so a load in progress stops and the constructor reports false.
            this.bClosing = true;
            this.Close();
        }

        /// <summary>
        /// Held boxed in each item's Tag. A cast gives a copy, so changing its fields does not
        /// update the item.
        /// </summary>
        private struct TransactionInfo
        {
            /// <summary>
            /// The key that Delete uses in its IN list and that Refresh uses to find the item
            /// again.
            /// </summary>
            public int TransactionID;
            public int TargetIndex;
            public string SourceFile;
            public string TargetFile;
            public string Filename;
            public string Status;
            public string StatusMessage;
            public string RequestTime;
            public string RequestType;
            /// <summary>
            /// The retry count as display text. It is blank for zero.
            /// </summary>
            public string Retries;
            /// <summary>
            /// Empty except for queued rows that have a completion time.
            /// </summary>
            public string NextRetry;
            public string CompletionTime;
        }
    }
}
