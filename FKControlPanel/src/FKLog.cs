/*
 * Shows rows from the Log SQLite database in a sortable list, filtered by two severity checkboxes
 * and include/exclude message text and capped by a row count. The constructor restores the row
 * count and both checkbox states from the current user's registry key while bInitializing is set,
 * so the change handlers neither write them back nor query during startup; later edits are saved
 * to the same key. Loading the form, the refresh button, F5/F9 and toggling either checkbox all
 * run RefreshFromDatabase, which rebuilds the list. Selection, double-click, Enter and Ctrl-C
 * expose row details, and saving to text is handed to the owning control panel form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;
using Microsoft.Win32;
using EvviRix;

namespace FKControlPanel {
    public class FKLog : Form {
        private System.Windows.Forms.ColumnHeader colDate;
        private System.Windows.Forms.ColumnHeader colApplication;
        private System.Windows.Forms.ColumnHeader colSeverity;
        private System.Windows.Forms.ColumnHeader colCategory;
        private System.Windows.Forms.ColumnHeader colMessage;
        private System.Windows.Forms.Label labNumRows;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.NumericUpDown numRows;
        private System.Windows.Forms.Button btnSaveToText;
        private System.Windows.Forms.Button btnRefresh;
        Label labMessage;
        private ListView listView1;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private Button btnClose;
        private SaveFileDialog saveFileDialog1;
        private bool bInitializing;
        private Label label1;
        private CheckBox chkWarningsOnly;
        private CheckBox chkSuppressDebug;
        private TextBox txtInclude;
        private TextBox txtExclude;
        private Label label2;
        private Label label3;

        /// <summary>
        /// Set only by the count step of RefreshFromDatabase: true when at least one Debug-severity
        /// row exists, which also decides whether chkSuppressDebug is shown.
        /// </summary>
        bool gbAnyDebugMessages;
        /// <summary>
        /// Listview width at which listView1_Layout last resized the columns; starting at 0 means
        /// the first layout pass with a nonzero width resizes them.
        /// </summary>
        int giListViewWidth;
        /// <summary>
        /// Total row count from the last COUNT query; once it reaches 1000 the count is no longer
        /// refreshed and the label shows this old figure in the "plus" format.
        /// </summary>
        long giNumRecords;
        frmControlPanel frmMain;

        public FKLog(frmControlPanel frmCtrlPanel) {

            //Establish the code language to use for the panel.
            Branding.SetCulture();

            InitializeComponent();

            frmMain = frmCtrlPanel;

            this.Icon = Branding.Logo;
            // With no owner form there is nothing for btnSaveToText_Click to call GenerateLog on,
            // so the button is hidden.
            if (frmMain == null) {
                btnSaveToText.Visible = false;
            }

            // Must be set before numRows.Value and the checkboxes change, otherwise their handlers
            // would write to the registry and run a database query before the form has loaded.
            bInitializing = true;
            numRows.Value = 100;  //The default.
            try  //To get the number of rows from the registry.
            {
                // A missing key, a non-numeric value or a count outside the 1 to 10,000,000 range
                // throws into the empty catch; the values not yet read keep 100 and the designer
                // states (suppress debug on, warnings only off).
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(FKSync.REGISTRY_FILEKEEPER_KEY);
                string sNumRows = (string)regKey.GetValue("LogRecords", "100");
                numRows.Value = int.Parse(sNumRows);
                // The flags are stored as bool.ToString text ("True"/"False"); any value starting
                // with "t" in any case counts as checked.
                sNumRows = ((string)regKey.GetValue("LogSuppressDebug", "True")).ToLower();
                chkSuppressDebug.Checked = sNumRows.StartsWith("t");
                sNumRows = ((string)regKey.GetValue("LogWarningsOnly", "False")).ToLower();
                chkWarningsOnly.Checked = sNumRows.StartsWith("t");

                regKey.Close();
            }
            catch  //Ignore errors.
            { }

            //Enable sorting for the listview.
            listView1.ListViewItemSorter = new ListViewItemComparer();
            ((ListViewItemComparer)listView1.ListViewItemSorter).Descending = true;

            this.bInitializing = false;
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FKLog));
            this.colDate = new System.Windows.Forms.ColumnHeader();
            this.colApplication = new System.Windows.Forms.ColumnHeader();
            this.colSeverity = new System.Windows.Forms.ColumnHeader();
            this.colCategory = new System.Windows.Forms.ColumnHeader();
            this.colMessage = new System.Windows.Forms.ColumnHeader();
            this.labNumRows = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.numRows = new System.Windows.Forms.NumericUpDown();
            this.btnSaveToText = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.labMessage = new System.Windows.Forms.Label();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.btnClose = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.label1 = new System.Windows.Forms.Label();
            this.chkWarningsOnly = new System.Windows.Forms.CheckBox();
            this.chkSuppressDebug = new System.Windows.Forms.CheckBox();
            this.txtInclude = new System.Windows.Forms.TextBox();
            this.txtExclude = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.numRows)).BeginInit();
            this.SuspendLayout();
            // 
            // colDate
            // 
            resources.ApplyResources(this.colDate, "colDate");
            // 
            // colApplication
            // 
            resources.ApplyResources(this.colApplication, "colApplication");
            // 
            // colSeverity
            // 
            resources.ApplyResources(this.colSeverity, "colSeverity");
            // 
            // colCategory
            // 
            resources.ApplyResources(this.colCategory, "colCategory");
            // 
            // colMessage
            // 
            resources.ApplyResources(this.colMessage, "colMessage");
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
            1,
            0,
            0,
            0});
            this.numRows.ValueChanged += new System.EventHandler(this.numRows_ValueChanged);
            // 
            // btnSaveToText
            // 
            resources.ApplyResources(this.btnSaveToText, "btnSaveToText");
            this.btnSaveToText.Name = "btnSaveToText";
            this.btnSaveToText.Click += new System.EventHandler(this.btnSaveToText_Click);
            // 
            // btnRefresh
            // 
            resources.ApplyResources(this.btnRefresh, "btnRefresh");
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // labMessage
            // 
            resources.ApplyResources(this.labMessage, "labMessage");
            this.labMessage.Name = "labMessage";
            // 
            // listView1
            // 
            resources.ApplyResources(this.listView1, "listView1");
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5});
            this.listView1.FullRowSelect = true;
            this.listView1.Name = "listView1";
            this.listView1.ShowItemToolTips = true;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
            this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            this.listView1.Layout += new System.Windows.Forms.LayoutEventHandler(this.listView1_Layout);
            this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListView1_ColumnClick);
            this.listView1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.listView1_KeyPress);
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
            // columnHeader5
            // 
            resources.ApplyResources(this.columnHeader5, "columnHeader5");
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Name = "btnClose";
            this.btnClose.Click += new System.EventHandler(this.button1_Click);
            // 
            // saveFileDialog1
            // 
            resources.ApplyResources(this.saveFileDialog1, "saveFileDialog1");
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // chkWarningsOnly
            // 
            resources.ApplyResources(this.chkWarningsOnly, "chkWarningsOnly");
            this.chkWarningsOnly.Name = "chkWarningsOnly";
            this.chkWarningsOnly.CheckedChanged += new System.EventHandler(this.chkWarningsOnly_CheckedChanged);
            // 
            // chkSuppressDebug
            // 
            resources.ApplyResources(this.chkSuppressDebug, "chkSuppressDebug");
            this.chkSuppressDebug.Checked = true;
            this.chkSuppressDebug.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkSuppressDebug.Name = "chkSuppressDebug";
            this.chkSuppressDebug.CheckedChanged += new System.EventHandler(this.chkWarningsOnly_CheckedChanged);
            // 
            // txtInclude
            // 
            resources.ApplyResources(this.txtInclude, "txtInclude");
            this.txtInclude.Name = "txtInclude";
            // 
            // txtExclude
            // 
            resources.ApplyResources(this.txtExclude, "txtExclude");
            this.txtExclude.Name = "txtExclude";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // FKLog
            // 
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnClose;
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtExclude);
            this.Controls.Add(this.txtInclude);
            this.Controls.Add(this.chkSuppressDebug);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.chkWarningsOnly);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labMessage);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.labNumRows);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.numRows);
            this.Controls.Add(this.btnSaveToText);
            this.Controls.Add(this.btnRefresh);
            this.KeyPreview = true;
            this.Name = "FKLog";
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FKLog_KeyUp);
            this.Load += new System.EventHandler(this.FKLog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.numRows)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }  //InitializeComponent()

        void RefreshFromDatabase() {
            //Open the Log database.
            SQLiteConnection conn = null;
            SQLiteDataReader reader = null;

            try  //To open the Log database.
            {
                conn = FKSQLite.FKOpen(FKSQLite.FKDB.Log);
            }
            catch (Exception ex) {
                MessageBox.Show(this, Strings.PanelHealth_540 + ex.Message, Strings.PanelHealth_512);
                return;
            }

            // The sorter is detached during the bulk load so adding rows does not trigger sorting;
            // both exits below reattach it, since the count failure returns before the later
            // finally is reached.
            IComparer icSave = listView1.ListViewItemSorter;
            listView1.Sorting = SortOrder.None;
            listView1.ListViewItemSorter = null;
            listView1.BeginUpdate();

            listView1.Items.Clear();
            listView1.Refresh();

            this.Cursor = Cursors.WaitCursor;
            // Lets the cleared list and wait cursor paint before the queries block the UI thread.
            Application.DoEvents();

            // Counting runs only while fewer than 1000 rows were seen: a first count of 250 is
            // repeated next time, a count of 5000 makes later refreshes skip both the count and
            // the Debug check.
            if(giNumRecords < 1000 )
            {
                try  //To get the number of records in the Log database.
                {
                    string sQuery = "SELECT COUNT(*) FROM Log";
                    SQLiteCommand cmd = new SQLiteCommand(sQuery, conn);
                    giNumRecords = (long)FKSQLite.FKExecuteScalar(cmd);
                    labNumRows.Text = string.Format(Strings.FKLog_OfNRecords, giNumRecords.ToString("N0"));

                    //Check for the existence of DEBUG messages.
                    sQuery = "SELECT * FROM Log WHERE Severity = '" + FKLogging.SEVERITY.Debug.ToString() + "' LIMIT 1;";
                    cmd = new SQLiteCommand(sQuery, conn);
                    reader = cmd.ExecuteReader();
                    // LIMIT 1 makes this a cheap existence test: Read returns true only if one
                    // Debug row was found.
                    gbAnyDebugMessages = reader.Read();
                    chkSuppressDebug.Visible = gbAnyDebugMessages;
                }
                catch (Exception ex)  //Can't get the count of rows.
                {
                    // This path returns on its own, so it closes the connection, restores sorting,
                    // ends the update and resets the cursor itself; the inner finally closes the
                    // reader.
                    conn.Close();
                    listView1.Sorting = SortOrder.Descending;
                    listView1.ListViewItemSorter = icSave;
                    listView1.EndUpdate();
                    this.Cursor = Cursors.Default;
                    MessageBox.Show(this, "Failed to get the number of records in the Log database: " + ex.Message, Strings.PanelHealth_549);
                    return;
                }
                finally {
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                }
            }
            else
            {
                labNumRows.Text = string.Format(Strings.FKLog_OfNPlusRecords, giNumRecords.ToString("N0"));
            }

            try  //To get Log rows.
            {
                bool bWhere = false;
                string sQuery = "SELECT * FROM Log ";
                // Warnings-only takes precedence because Warning/Error rows already exclude Debug,
                // so suppress-debug adds nothing in that case.
                if (chkWarningsOnly.Checked)
                {
                    sQuery += "WHERE Severity IN ('" + FKLogging.SEVERITY.Warning.ToString() + "','" + FKLogging.SEVERITY.Error.ToString() + "') ";
                    bWhere = true;
                }
                else if (chkSuppressDebug.Checked)
                {
                    sQuery += "WHERE Severity != '" + FKLogging.SEVERITY.Debug.ToString() + "' ";
                    bWhere = true;
                }

                String sInclude = txtInclude.Text;
                String sExclude = txtExclude.Text;
                // bWhere decides between WHERE and AND. Example: warnings only plus include text
                // gives "SELECT * FROM Log WHERE Severity IN (...) AND Message LIKE '%' ||
                // @Include || '%' ORDER BY LogTime DESC LIMIT 100".
                if (sInclude.Trim().Length > 0)
                {
                    if (bWhere)
                        sQuery = sQuery + "AND Message LIKE '%' || @Include || '%' ";
                    else
                        sQuery = sQuery + "WHERE Message LIKE '%' || @Include || '%' ";
                    bWhere = true;
                }

                if(sExclude.Trim().Length > 0)
                {
                    if(bWhere)
                        sQuery = sQuery + "AND Message NOT LIKE '%' || @Exclude || '%' ";
                    else
                        sQuery = sQuery + "WHERE Message NOT LIKE '%' || @Exclude || '%' ";
                    bWhere = true;
                }


                // Newest rows first, cut at the chosen count, so the list holds the most recent
                // matches before the client-side sorter reorders them.
                sQuery = sQuery + "ORDER BY LogTime DESC " +
                         "LIMIT " + numRows.Value;

                SQLiteCommand cmd = new SQLiteCommand(sQuery, conn);
                // Parameters are added under the same tests as the SQL fragments so every
                // placeholder has a value; only the emptiness test trims, so surrounding spaces in
                // the text remain part of the match.
                if (sInclude.Trim().Length > 0)
                    cmd.Parameters.AddWithValue("@Include", sInclude);
                if (sExclude.Trim().Length > 0)
                    cmd.Parameters.AddWithValue("@Exclude", sExclude);
                reader = cmd.ExecuteReader();

                // 23 characters; a stored time with seven fractional digits, 27 characters long,
                // is cut to 23, keeping milliseconds, while shorter values are kept as they are.
                int iDate_Length = "yyyy-MM-dd HH:mm:ss.fff".Length;

                while (reader.Read()) {
                    //Trim the stored timestamp to millisecond precision.
                    string sTimestamp = (string)reader["LogTime"];
                    if (sTimestamp.Length > iDate_Length) {
                        sTimestamp = sTimestamp.Substring(0, iDate_Length);
                    }

                    // Flattens a multi-line message onto one row: "a\r\nb" becomes "a\n\nb", then
                    // "a\nb", then "a; b"; doubled spaces are collapsed once.
                    string sMessage = ((string)reader["Message"]).Replace("\r", "\n").Replace("\n\n", "\n").Replace("\n", "; ").Replace("  ", " ");

                    ListViewItem lvi = new ListViewItem(new string[] {
                        sTimestamp,
                        (string) reader["Application"],
                        (string) reader["Severity"],
                        (string) reader["Category"],
                        sMessage
                    });

                    listView1.Items.Add(lvi);
                }

                reader.Close();
            }
            catch (Exception ex) {
                // After an error the finally still runs, closing the connection and restoring the
                // list; rows read before the failure stay in the list.
                if (reader != null && !reader.IsClosed)
                    reader.Close();
                MessageBox.Show(this, Strings.PanelHealth_548 + ex.Message, Strings.PanelHealth_549);
                return;
            }
            finally {
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                conn.Close();

                listView1.Sorting = SortOrder.Descending;
                listView1.ListViewItemSorter = (ListViewItemComparer) icSave;

                listView1.EndUpdate();
                listView1.Focus();
                this.Cursor = Cursors.Default;
            }

        }  //RefreshFromDatabase()

        private void ListView1_ColumnClick(object sender, ColumnClickEventArgs e) {
            //Determine if the clicked column is already the column that is being sorted.
            ListViewItemComparer ic = (ListViewItemComparer) listView1.ListViewItemSorter;
            // Clicking the sorted column flips its direction; a new column starts ascending, while
            // the constructor starts the comparer descending.
            if (e.Column == ic.Column) {
                //Reverse the current sort direction for this column.
                ic.Descending = !ic.Descending;
            }
            else {
                //Set the column number that is to be sorted; default to ascending.
                ic.Column = e.Column;
                ic.Descending = false;
            }

            //Perform the sort with these new sort options.
            this.listView1.Sort();
        }  //ListView1_ColumnClick()

        /// <summary>
        /// Of a multi-row selection, the last item supplies the five subitems, in column order, to
        /// the FKLog_Detail format.
        /// </summary>
        private void listView1_DoubleClick(object sender, EventArgs e) {
            if (listView1.SelectedItems.Count < 1)
                return;

            //I'll show info for whatever was last selected.
            ListViewItem lviSelected = listView1.SelectedItems[listView1.SelectedItems.Count - 1];

            //Now build a bigger detail message.
            string sMessage = string.Format(
                Strings.FKLog_Detail,
                lviSelected.SubItems[0].Text,
                lviSelected.SubItems[1].Text,
                lviSelected.SubItems[2].Text,
                lviSelected.SubItems[3].Text,
                lviSelected.SubItems[4].Text
            );

            MessageBox.Show(this, sMessage, "Log Message Detail");
        }  //listView1_DoubleClick()

        /// <summary>
        /// KeyChar values are control characters: 13 is Enter, 1 is Ctrl-A, 3 is Ctrl-C; Enter
        /// reuses the double-click handler, which ignores its arguments.
        /// </summary>
        private void listView1_KeyPress(object sender, KeyPressEventArgs e) {
            //Enter key.
            if (e.KeyChar == 13) {
                listView1_DoubleClick(null, null);
                return;
            }
            //Ctrl-A key--select all.
            if (e.KeyChar == 1) {
                foreach (ListViewItem lvi in listView1.Items)
                    lvi.Selected = true;
                return;
            }
            //Ctrl-C key--copy the selected records to the clipboard.
            if (e.KeyChar == 3) {
                char[] cTrim = new char[] { 'F', 'K' };
                this.Cursor = Cursors.WaitCursor;
                string sMessages = "";
                foreach (ListViewItem lvi in listView1.SelectedItems) {
                    // TrimStart removes every leading 'F' and 'K' in any order before the
                    // 7-character cut, e.g. "FKControlPanel" becomes "ControlPanel" and then
                    // "Control".
                    string sApp = lvi.SubItems[1].Text.TrimStart(cTrim);
                    // Each selected row becomes one tab-separated line ending in CRLF, in
                    // selection order rather than a fresh query.
                    sMessages += @"" +
                        lvi.SubItems[0].Text + "\t" +
                        sApp.Substring(0, Math.Min(sApp.Length, 7)) + "\t" +  //Maximum length is 7 characters.
                        lvi.SubItems[2].Text + "\t" +
                        lvi.SubItems[3].Text + "\t" +
                        lvi.SubItems[4].Text +
                        "\r\n";
                }

                Clipboard.SetDataObject(sMessages);
                this.Cursor = Cursors.Default;
                return;
            }
        }

        private void button1_Click(object sender, EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Only saves the count as text, e.g. "250", which the constructor parses back; the list is
        /// not reloaded, so the new limit applies at the next refresh.
        /// </summary>
        private void numRows_ValueChanged(object sender, EventArgs e) {

            if (bInitializing)
                return;

            try  //To write the new value to the registry.
            {
                // CreateSubKey opens the key, or creates it if absent, with write access, which
                // OpenSubKey in the constructor does not request.
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(FKSync.REGISTRY_FILEKEEPER_KEY);
                regKey.SetValue("LogRecords", numRows.Value.ToString());
                regKey.Close();
            }
            catch  //Ignore errors.
            { }
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e) {
            if (listView1.SelectedIndices.Count == 0)
                return;

            //Show the Message column in its own Message box below the listview.
            labMessage.Text = string.Format(Strings.FKLog_Message, listView1.SelectedItems[0].SubItems[4].Text);
        }

        private void btnRefresh_Click(object sender, EventArgs e) {
            RefreshFromDatabase();
        }

        private void btnSaveToText_Click(object sender, EventArgs e) {
            SaveFileDialog sfdlg = saveFileDialog1;
            DialogResult dres = sfdlg.ShowDialog();
            if (dres != DialogResult.OK)
                return;

            try
            {
                string sFilePath = sfdlg.FileName;
                // The chosen path is passed by reference to the owner form, which writes the file;
                // any exception it throws is shown here.
                frmMain.GenerateLog(ref sFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save the file: " + ex.Message, "Failed to Save Log");
                return;
            }
        }

        private void listView1_Layout(object sender, LayoutEventArgs e) {
            //Widen the last column to the window width.
            if (this.giListViewWidth != listView1.Width) {
                for (int f = 0; f < listView1.Columns.Count - 2; f++) {
                    listView1.Columns[f].Width = -1;
                }
                listView1.Columns[listView1.Columns.Count - 1].Width = -2;  //Widest last column so it fills the listview.
                this.giListViewWidth = listView1.Width;
            }
        }  //listView1_Layout()

        /// <summary>
        /// Shared by both checkboxes: both flags are saved together as "True"/"False", then the
        /// list is reloaded with the new severity filter.
        /// </summary>
        private void chkWarningsOnly_CheckedChanged(object sender, EventArgs e) {
            if(bInitializing)
                return;

            try  //To write the new values to the registry.
            {
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(FKSync.REGISTRY_FILEKEEPER_KEY);
                regKey.SetValue("LogSuppressDebug", chkSuppressDebug.Checked.ToString());
                regKey.SetValue("LogWarningsOnly", chkWarningsOnly.Checked.ToString());
                regKey.Close();
            }
            catch  //Ignore errors.
            { }

            RefreshFromDatabase();
        }

        private void FKLog_KeyUp(object sender, KeyEventArgs e) {
            // KeyPreview is on, so these keys refresh even while the listview has focus.
            if(e.KeyCode == Keys.F5 || e.KeyCode == Keys.F9) {
                RefreshFromDatabase();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the form disabled under a wait cursor and paints it before the first query, so the
        /// window appears while the rows load.
        /// </summary>
        private void FKLog_Load(object sender, EventArgs e) {
            this.Cursor = Cursors.WaitCursor;
            this.Enabled = false;
            this.Visible = true;
            Application.DoEvents();
            RefreshFromDatabase();
            this.Enabled = true;
            this.Cursor = Cursors.Default;
        }
    }  //public class FKLog : Form
}  //namespace FKControlPanel
