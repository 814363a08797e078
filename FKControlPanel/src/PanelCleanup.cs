/*
 * Shows and edits two cleanup schedules: a local interval picked in hours, and a weekly remote run
 * on chosen weekdays at a chosen hour. LoadSchedules reads one status record through CleanupStatus
 * from the Policies SQLite database and fills the controls while gbInitializing is set, so those
 * writes don't trigger a save. Every day checkbox and both combos share one change handler that
 * calls SaveSchedules. SaveSchedules passes the interval in minutes, plus a weekday list and an
 * HHMM time, to FKEnterprise. Loading runs on the panel's Load event and again on every paint of
 * the cleanup button, which launches a separate executable.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SQLite;
using System.IO;

using EvviRix;
using FKPanel;


namespace FKControlPanel
{
    /// <summary>
    /// labPanelTitle and toolTip1 are used here but not declared in this class, so they come from
    /// the FKPanel.FKPanel base.
    /// </summary>
    public class PanelCleanup : FKPanel.FKPanel
    {
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button btnPolicyCleanup;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label labCleanupBLAt;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ComboBox comboLocal;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Guard flag: while it is true, SaveSchedules returns at once, so setting controls from
        /// code in the constructor or LoadSchedules never writes the schedule back.
        /// </summary>
        private bool gbInitializing;
        private System.Windows.Forms.ComboBox comboTime;
        private System.Windows.Forms.CheckBox chkSun;
        private System.Windows.Forms.CheckBox chkSat;
        private System.Windows.Forms.CheckBox chkFri;
        private System.Windows.Forms.CheckBox chkThu;
        private System.Windows.Forms.CheckBox chkWed;
        private System.Windows.Forms.CheckBox chkTue;
        private System.Windows.Forms.CheckBox chkMon;
        private GroupBox groupBox3;
        private Label labOnTheseDays;
        private Label labNextCleanup;
        private Label labLastCleanup;
        /// <summary>
        /// Owning form; the constructor reads its gbIsFKLite flag to hide controls, and
        /// LoadSchedules reads its gbIsFKPro flag to enable them.
        /// </summary>
        private frmControlPanel frmMain;
        //--------------------------------------------------------------------------------------------------


        public PanelCleanup(frmControlPanel frmCaller)
        {
            // Must run first, because it creates every control the rest of the constructor
            // touches.
            InitializeComponent();

            frmMain = frmCaller;

            // some languages require really long tooltips -- better wrap the lines than adjust tooltip width
            frmControlPanel.FixToolTipStrings(toolTip1, this);

            // disable events while we load up schedule
            gbInitializing = true;
            // Defaults shown until LoadSchedules runs; comboTime's index is the hour itself, the
            // same mapping LoadSchedules and SaveSchedules use.
            comboLocal.SelectedIndex = 1;
            comboTime.SelectedIndex = 3;            // this will default to 3am
            labLastCleanup.Text = "";
            labNextCleanup.Text = "";
            // FKLite doesn't run weekly compactions so change the UI to reflect that
            if (frmMain.gbIsFKLite)
            {
                // Only the weekly controls are hidden; the local interval combo stays visible.
                labCleanupBLAt.Visible = false;
                labOnTheseDays.Visible = false;
                comboTime.Visible = false;
                chkSun.Visible = false;
                chkMon.Visible = false;
                chkTue.Visible = false;
                chkWed.Visible = false;
                chkThu.Visible = false;
                chkFri.Visible = false;
                chkSat.Visible = false;
            }
            else
            {
                // set self-explanatory day of week labels from .NET DateStrings
                chkSun.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[0];
                // AbbreviatedDayNames runs from Sunday at index 0 to Saturday at index 6, so each
                // checkbox gets its own culture's day name.
                chkMon.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[1];
                chkTue.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[2];
                chkWed.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[3];
                chkThu.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[4];
                chkFri.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[5];
                chkSat.Text = System.Globalization.DateTimeFormatInfo.CurrentInfo.AbbreviatedDayNames[6];
            }

            gbInitializing = false;
        }



        /// <summary>
        /// Disposes the designer's component container before handing off to the base panel.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }



        #region Load/Save Schedules
        //--------------------------------------------------------------------------------------------------


        private void LoadSchedules()
        {
            // Declared outside the try so the finally block can close it whether or not reading
            // succeeds.
            SQLiteConnection db = null;

            gbInitializing = true;

            try
            {
                // retrieve the single configuration record
                db = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
                // Any exception from here on, including a day key missing from dicRemoteDays, is
                // swallowed by the empty catch. The controls not yet set keep their earlier
                // values, and the enabling code below still runs.
                CleanupStatus compact = new CleanupStatus(db);

                // check which days of week remote is scheduled to compact
                chkSun.Checked = compact.dicRemoteDays["sun"];
                chkMon.Checked = compact.dicRemoteDays["mon"];
                chkTue.Checked = compact.dicRemoteDays["tue"];
                chkWed.Checked = compact.dicRemoteDays["wed"];
                chkThu.Checked = compact.dicRemoteDays["thu"];
                chkFri.Checked = compact.dicRemoteDays["fri"];
                chkSat.Checked = compact.dicRemoteDays["sat"];

                // status info about the local compactions
                if (compact.bLocalIsRunning)
                {
                    // While a local run is in progress, the "last" line shows its start time and
                    // the "next" line shows the interval in minutes.
                    labLastCleanup.Text = Strings.PanelCleanup_470 + " " + FKFilename.PrettyTimestamp(compact.dLocalStart);
                    labNextCleanup.Text = string.Format(Strings.PanelCleanup_NextStart, compact.iLocalIntervalMinutes);
                }
                else if (!compact.bLocalHasRun)
                {
                    // Only the "last" label is set here; the "next" label keeps whatever text it
                    // already had.
                    labLastCleanup.Text = Strings.PanelCleanup_471;     // haven't run for this session
                }
                else
                {
                    // build status line from Compaction table values
                    string strStatus = string.Format(Strings.PanelCleanup_467, FKFilename.PrettyTimestamp(compact.dLocalStart),
                                                    compact.tLocalRuntime.ToString().Substring(0, 8),
                                                    (compact.iLocalStatus == 0 ? Strings.PanelCleanup_468 : Strings.PanelCleanup_469));      // succeeded / failed

                    labLastCleanup.Text = strStatus;
                    labNextCleanup.Text = Strings.PanelCleanup_472 + " " + FKFilename.PrettyTimestamp(compact.dNextLocalStart);
                }

                // minutes heartbeat, convert to hourly to select in combo
                var hours = compact.iLocalIntervalMinutes / 60;

                // find this value in the combo. Don't want to accidentally select some other weird item just by picking matching index
                bool gbIsEqual = false;
                // Matches by item text, not by index: 240 minutes selects the item whose text is
                // exactly "4", wherever it sits in the list.
                for (int i = 0; i < comboLocal.Items.Count; ++i)
                {
                    if (hours.ToString() == comboLocal.Items[i].ToString())
                    {
                        comboLocal.SelectedIndex = i;
                        gbIsEqual = true;
                        break;
                    }
                }
                // if not found, select first item
                if (!gbIsEqual)
                {
                    // No item text equals the hour count, so the first entry is shown instead.
                    comboLocal.SelectedIndex = 0;
                }

                // remote time of day
                comboTime.SelectedIndex = compact.tRemoteTimeOfDay.Hours;
            }
            catch (Exception) { }
            finally
            {
                if (db != null)
                {
                    db.Close();
                    db = null;
                }
            }

            // disable controls for FKLite
            bool gbEnabled = frmMain.gbIsFKPro;
            comboLocal.Enabled = gbEnabled;
            comboTime.Enabled = gbEnabled;
            chkMon.Enabled = gbEnabled;
            chkTue.Enabled = gbEnabled;
            chkWed.Enabled = gbEnabled;
            chkThu.Enabled = gbEnabled;
            chkFri.Enabled = gbEnabled;
            chkSat.Enabled = gbEnabled;
            chkSun.Enabled = gbEnabled;

            // disable Cleanup button if maintenance policy messes it up
            gbEnabled = !FKEnterprise.gbEnterpriseEnabled || FKEnterprise.PolicyAllowsChanges("cleanuppolicy");
            btnPolicyCleanup.Enabled = gbEnabled;

            // Cleared only after the enabling code too, so nothing above can trigger a save.
            gbInitializing = false;
        }


        //--------------------------------------------------------------------------------------------------
        // Save to Config and reset timer interval if needed
        private void SaveSchedules()
        {
            // Skips saving while controls are being filled from code.
            if (gbInitializing)
                return;

            try
            {
                //--------------------------------------------
                // save local agent schedule
                int iHours = int.Parse((string) comboLocal.Items[comboLocal.SelectedIndex]);

                // The selected hour count is stored as minutes, e.g. "4" becomes 240.
                FKEnterprise.SetAgentDailyCleanupSchedule(iHours * 60);        // hourly to minutes

                //--------------------------------------------
                // save remote schedule
                string strWeekdays = "";
                if (chkMon.Checked)
                    strWeekdays += ",mon";
                if (chkTue.Checked)
                    strWeekdays += ",tue";
                if (chkWed.Checked)
                    strWeekdays += ",wed";
                if (chkThu.Checked)
                    strWeekdays += ",thu";
                if (chkFri.Checked)
                    strWeekdays += ",fri";
                if (chkSat.Checked)
                    strWeekdays += ",sat";
                if (chkSun.Checked)
                    strWeekdays += ",sun";

                // Checking Mon and Fri gives ",mon,fri", which becomes "mon,fri"; with no days
                // checked, an empty string is passed on.
                strWeekdays = strWeekdays.TrimStart(',');

                // Index 3 becomes "0300" and index 14 becomes "1400".
                string strTime = comboTime.SelectedIndex.ToString("D2") + "00";  // hour to time string w/leading zero

                FKEnterprise.SetAgentWeeklyCleanupSchedule(strWeekdays, strTime);
            }
            catch (Exception Ex)
            {
                // The localized prefix is followed by the exception's own message.
                MessageBox.Show(this, Strings.PanelCleanup_480 + Ex.Message);     // unable to save cleanup schedule
            }
        }
        #endregion



        #region Component Designer generated code
        //--------------------------------------------------------------------------------------------------
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelCleanup));
            this.label8 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.btnPolicyCleanup = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.labCleanupBLAt = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labLastCleanup = new System.Windows.Forms.Label();
            this.labNextCleanup = new System.Windows.Forms.Label();
            this.labOnTheseDays = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.chkSun = new System.Windows.Forms.CheckBox();
            this.chkSat = new System.Windows.Forms.CheckBox();
            this.chkFri = new System.Windows.Forms.CheckBox();
            this.chkThu = new System.Windows.Forms.CheckBox();
            this.chkWed = new System.Windows.Forms.CheckBox();
            this.chkTue = new System.Windows.Forms.CheckBox();
            this.chkMon = new System.Windows.Forms.CheckBox();
            this.comboTime = new System.Windows.Forms.ComboBox();
            this.comboLocal = new System.Windows.Forms.ComboBox();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labPanelTitle
            // 
            resources.ApplyResources(this.labPanelTitle, "labPanelTitle");
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.btnPolicyCleanup);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // btnPolicyCleanup
            // 
            resources.ApplyResources(this.btnPolicyCleanup, "btnPolicyCleanup");
            this.btnPolicyCleanup.Name = "btnPolicyCleanup";
            this.btnPolicyCleanup.Click += new System.EventHandler(this.btnPolicyCleanup_Click);
            this.btnPolicyCleanup.Paint += new System.Windows.Forms.PaintEventHandler(this.btnManualCleanup_Paint);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // labCleanupBLAt
            // 
            resources.ApplyResources(this.labCleanupBLAt, "labCleanupBLAt");
            this.labCleanupBLAt.Name = "labCleanupBLAt";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labLastCleanup);
            this.groupBox1.Controls.Add(this.labNextCleanup);
            this.groupBox1.Controls.Add(this.labOnTheseDays);
            this.groupBox1.Controls.Add(this.groupBox3);
            this.groupBox1.Controls.Add(this.chkSun);
            this.groupBox1.Controls.Add(this.chkSat);
            this.groupBox1.Controls.Add(this.chkFri);
            this.groupBox1.Controls.Add(this.chkThu);
            this.groupBox1.Controls.Add(this.chkWed);
            this.groupBox1.Controls.Add(this.chkTue);
            this.groupBox1.Controls.Add(this.chkMon);
            this.groupBox1.Controls.Add(this.comboTime);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.comboLocal);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.labCleanupBLAt);
            this.groupBox1.Controls.Add(this.label3);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // labLastCleanup
            // 
            resources.ApplyResources(this.labLastCleanup, "labLastCleanup");
            this.labLastCleanup.Name = "labLastCleanup";
            // 
            // labNextCleanup
            // 
            resources.ApplyResources(this.labNextCleanup, "labNextCleanup");
            this.labNextCleanup.Name = "labNextCleanup";
            // 
            // labOnTheseDays
            // 
            resources.ApplyResources(this.labOnTheseDays, "labOnTheseDays");
            this.labOnTheseDays.Name = "labOnTheseDays";
            // 
            // groupBox3
            // 
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // chkSun
            // 
            resources.ApplyResources(this.chkSun, "chkSun");
            this.chkSun.Name = "chkSun";
            this.chkSun.UseVisualStyleBackColor = true;
            this.chkSun.CheckedChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // chkSat
            // 
            resources.ApplyResources(this.chkSat, "chkSat");
            this.chkSat.Name = "chkSat";
            this.chkSat.UseVisualStyleBackColor = true;
            this.chkSat.CheckedChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // chkFri
            // 
            resources.ApplyResources(this.chkFri, "chkFri");
            this.chkFri.Name = "chkFri";
            this.chkFri.UseVisualStyleBackColor = true;
            this.chkFri.CheckedChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // chkThu
            // 
            resources.ApplyResources(this.chkThu, "chkThu");
            this.chkThu.Name = "chkThu";
            this.chkThu.UseVisualStyleBackColor = true;
            this.chkThu.CheckedChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // chkWed
            // 
            resources.ApplyResources(this.chkWed, "chkWed");
            this.chkWed.Name = "chkWed";
            this.chkWed.UseVisualStyleBackColor = true;
            this.chkWed.CheckedChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // chkTue
            // 
            resources.ApplyResources(this.chkTue, "chkTue");
            this.chkTue.Name = "chkTue";
            this.chkTue.UseVisualStyleBackColor = true;
            this.chkTue.CheckedChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // chkMon
            // 
            resources.ApplyResources(this.chkMon, "chkMon");
            this.chkMon.Name = "chkMon";
            this.chkMon.UseVisualStyleBackColor = true;
            this.chkMon.CheckedChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // comboTime
            // 
            this.comboTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboTime.FormattingEnabled = true;
            this.comboTime.Items.AddRange(new object[] {
            resources.GetString("comboTime.Items"),
            resources.GetString("comboTime.Items1"),
            resources.GetString("comboTime.Items2"),
            resources.GetString("comboTime.Items3"),
            resources.GetString("comboTime.Items4"),
            resources.GetString("comboTime.Items5"),
            resources.GetString("comboTime.Items6"),
            resources.GetString("comboTime.Items7"),
            resources.GetString("comboTime.Items8"),
            resources.GetString("comboTime.Items9"),
            resources.GetString("comboTime.Items10"),
            resources.GetString("comboTime.Items11"),
            resources.GetString("comboTime.Items12"),
            resources.GetString("comboTime.Items13"),
            resources.GetString("comboTime.Items14"),
            resources.GetString("comboTime.Items15"),
            resources.GetString("comboTime.Items16"),
            resources.GetString("comboTime.Items17"),
            resources.GetString("comboTime.Items18"),
            resources.GetString("comboTime.Items19"),
            resources.GetString("comboTime.Items20"),
            resources.GetString("comboTime.Items21"),
            resources.GetString("comboTime.Items22"),
            resources.GetString("comboTime.Items23")});
            resources.ApplyResources(this.comboTime, "comboTime");
            this.comboTime.Name = "comboTime";
            this.comboTime.SelectedIndexChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // comboLocal
            // 
            this.comboLocal.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboLocal.Items.AddRange(new object[] {
            resources.GetString("comboLocal.Items"),
            resources.GetString("comboLocal.Items1"),
            resources.GetString("comboLocal.Items2"),
            resources.GetString("comboLocal.Items3")});
            resources.ApplyResources(this.comboLocal, "comboLocal");
            this.comboLocal.Name = "comboLocal";
            this.toolTip1.SetToolTip(this.comboLocal, resources.GetString("comboLocal.ToolTip"));
            this.comboLocal.SelectedIndexChanged += new System.EventHandler(this.comboLocal_SelectedIndexChanged);
            // 
            // PanelCleanup
            // 
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Name = "PanelCleanup";
            this.Load += new System.EventHandler(this.PanelCleanup_Load);
            this.Controls.SetChildIndex(this.labPanelTitle, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.Controls.SetChildIndex(this.groupBox1, 0);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        #region Misc events
        //--------------------------------------------------------------------------------------------------
        private void PanelCleanup_Load(object sender, EventArgs e)
        {
            // Fills the controls once the panel has loaded.
            LoadSchedules();
        }


        private void btnPolicyCleanup_Click(object sender, EventArgs e)
        {
            // The cleanup tool is looked for in the application's startup folder.
            string strExe = Path.Combine(Application.StartupPath, "FKCleanup.exe");
            if (!File.Exists(strExe))
            {
                // If the tool is missing, a warning is shown and nothing is started.
                MessageBox.Show(this, Strings.PanelCleanup_482, Strings.PanelCleanup_483, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Process.Start(strExe);
        }


        /// <summary>
        /// Shared by all seven day checkboxes and both combos, so any change saves the whole
        /// schedule.
        /// </summary>
        private void comboLocal_SelectedIndexChanged(object sender, EventArgs e)
        {
            SaveSchedules();
        }


        private void btnManualCleanup_Paint(object sender, PaintEventArgs e)
        {
            // Reloads the schedule every time the button repaints. LoadSchedules sets the guard
            // flag, so these reloads do not trigger saves.
            LoadSchedules();
        }
        #endregion
    }
}
