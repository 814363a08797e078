/*
 * Builds the list of files and fixed drives used by the copy confirmation panel. It either reuses
 * a list saved earlier in the SyncFiles table or starts a fresh background build. On entry the
 * panel first offers the saved list; if the user accepts, Next is pressed at once, otherwise
 * BuildFileList starts FKBuildFileList and enables timer1. Each tick reads the shared parameters
 * object for the current file and count and passes the abort flag back. Once gbListComplete is
 * set, the tick calls BuildFileListDone, which stores gaFiles and gaDrives, may write the list to
 * the database and moves to the next panel.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;
using EvviRix;

namespace FKConfig
  {
  public class PanelCopyProgress : ConfigPanel
    {
    private System.Windows.Forms.GroupBox grpProgress;
    private System.Windows.Forms.Label labCurrentFile;
    private System.Windows.Forms.Label labProgress;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Timer timer1;
    /// <summary>
    /// Filled either from the SyncFiles table or from the background build; it stays null until one
    /// of those succeeds.
    /// </summary>
    public List<string> gaFiles = null;
    public List<string> gaDrives = null;
    /// <summary>
    /// Set by Back, by a failing tick and by BuildFileListDone itself; once it is true, later ticks
    /// ask the build to abort and BuildFileListDone returns early.
    /// </summary>
    private bool gbAborted;
    /// <summary>
    /// Object shared with the background build: it reports the current file, the growing file list
    /// and completion, and it takes the abort request through gbAbort.
    /// </summary>
    private FKBuildFileListParameters xFKBuildFileListParameters = null;
    private FKBuildFileList gxBuildFileList;
    /// <summary>
    /// Captured when the build starts, so the completion step writes to the database only for the
    /// same choice the build used.
    /// </summary>
    private bool gbIncludeOFP;

    public PanelCopyProgress(frmFKConfig frmCaller) : base(frmCaller)
      {
      InitializeComponent();
      }

    public override void PanelEnter()
    {
      base.PanelEnter();

      // Next stays disabled during the build; the panel advances itself by calling btnNext_Click
      // once a list is ready.
      frmMain.btnNext.Enabled = false;
      this.frmMain.labTitle.Text = Strings.PanelCopyProgress_47_124;
      this.frmMain.labSubtitle.Text = Strings.PanelCopyProgress_48_125;

      labCurrentFile.Text = "";
      labProgress.Text = "";

      // Offers the saved list; a yes goes straight to the next panel and no build is started.
      if (this.GetFileListFromDatabase(true) == true)
        {
        frmMain.btnNext_Click(null, null);
        }
      else
        {
        BuildFileList();
        }
    }

    public override Control PanelBack()
    {
      // With the timer off, no tick can call BuildFileListDone after the user has gone back, and
      // gbAborted makes that method return early anyway.
      timer1.Enabled = false;

      gbAborted = true;

      return base.PanelBack();
    }

    public override Control PanelNext()
    {
      timer1.Enabled = false;

      // Resets the confirm panel's copy list to empty before moving on, so no list from an earlier
      // visit remains there.
      frmMain.PanelCopyConfirm.gaCopyFiles = new CopyToTargetsFile[0];
      base.PanelNext();
      return frmMain.PanelCopyConfirm;
    }

    protected override void Dispose(bool disposing)
      {
      if (disposing)
        {
        if (xFKBuildFileListParameters != null)
          {
          // Asks a background build that is still running to stop when the panel goes away.
          xFKBuildFileListParameters.gbAbort = true;
          }

        if (components != null)
          {
          components.Dispose();
          }
        }
      base.Dispose(disposing);
      }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelCopyProgress));
      this.grpProgress = new System.Windows.Forms.GroupBox();
      this.labCurrentFile = new System.Windows.Forms.Label();
      this.labProgress = new System.Windows.Forms.Label();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.timer1 = new System.Windows.Forms.Timer(this.components);
      this.grpProgress.SuspendLayout();
      this.groupBox1.SuspendLayout();
      this.SuspendLayout();
      // 
      // grpProgress
      // 
      this.grpProgress.Controls.Add(this.labCurrentFile);
      resources.ApplyResources(this.grpProgress, "grpProgress");
      this.grpProgress.Name = "grpProgress";
      this.grpProgress.TabStop = false;
      // 
      // labCurrentFile
      // 
      resources.ApplyResources(this.labCurrentFile, "labCurrentFile");
      this.labCurrentFile.Name = "labCurrentFile";
      // 
      // labProgress
      // 
      resources.ApplyResources(this.labProgress, "labProgress");
      this.labProgress.Name = "labProgress";
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.labProgress);
      resources.ApplyResources(this.groupBox1, "groupBox1");
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.TabStop = false;
      // 
      // timer1
      // 
      this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
      // 
      // PanelCopyProgress
      // 
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.grpProgress);
      this.Name = "PanelCopyProgress";
      this.grpProgress.ResumeLayout(false);
      this.groupBox1.ResumeLayout(false);
      this.ResumeLayout(false);

      }

    private void BuildFileList()
      {
      gbAborted = false;

      // Online files are included when the option's checkbox is disabled or ticked;
      // GetFileListFromDatabase applies the same test when reading the saved list.
      gbIncludeOFP = (frmMain.PanelCopySelectDVs.chkIncludeOFP.Enabled == false) || (frmMain.PanelCopySelectDVs.chkIncludeOFP.Checked == true);

      try
        {
        gxBuildFileList = new FKBuildFileList();
        System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
        // Start returns the parameters object that the timer polls; the timer is enabled only
        // after this, so every tick has an object to read.
        xFKBuildFileListParameters = gxBuildFileList.Start(gbIncludeOFP, true);
        timer1.Enabled = true;
        }
      catch (Exception exc)
        {
        MessageBox.Show("Exception: " + exc.ToString());
        }
      }

    private void BuildFileListDone()
      {
      // Returns when the user went back, when the build never started, or when this method has
      // already run, since it sets gbAborted below.
      if (gbAborted || xFKBuildFileListParameters == null)
        {
        return;
        }

      timer1.Enabled = false;

      try
        {
        // Marking the run finished stops any tick still queued from completing it a second time,
        // and it also stops the build.
        gbAborted = true;
        xFKBuildFileListParameters.gbAbort = true;
        }
      catch
        {
        }

      // An empty result shows a message and returns the user to the file groups panel instead of
      // going on.
      if (xFKBuildFileListParameters.gaFiles.Count == 0)
        {
        MessageBox.Show(Strings.PanelCopyProgress_189_127, Strings.PanelCopyProgress_189_128);
        BackPanel = frmMain.PanelFileGroups;
        frmMain.btnBack_Click(null, null);
        return;
        }

      gaFiles = xFKBuildFileListParameters.gaFiles;

      //The FreeKeep Online Viewer only picks up files when the service runs both UI and Update - which it doesn't when this runs
      if (gbIncludeOFP)
        {
        SQLiteConnection myConnection = null;
        string sMessage = "";
        int iError = 0;

        try
          {
          myConnection = FKSQLite.FKOpen(FKSQLite.FKDB.All);

          // A failure here is only logged; the wizard still moves on with the list held in memory.
          FKSync.WriteSyncListToDB(xFKBuildFileListParameters.gaFiles, myConnection, ref iError, ref sMessage);
          }
        catch (Exception exc)
          {
          EvviRix.FKLogging.FKLog("Failed to WriteSyncListToDB: Error " + iError + " " + sMessage + " " + exc.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy);
          }
        finally
          {
          if (myConnection != null)
            {
            myConnection.Close();
            }
          }
        }

      gaDrives = xFKBuildFileListParameters.gaDrives;

      frmMain.btnNext_Click(null, null);
      }

    /// <summary>
    /// Returns true only when SyncFiles has rows, the user accepts them if asked, and the paths and
    /// drives were read; gaFiles and gaDrives are set on that path.
    /// </summary>
    public bool GetFileListFromDatabase(bool bAsk)
      {
      SQLiteDataReader reader = null;
      SQLiteCommand myCommand = null;
      SQLiteConnection myConnection = null;

      try
        {
        myConnection = FKSQLite.FKOpen(FKSQLite.FKDB.All);
        }
      catch (Exception exc)
        {
        MessageBox.Show("Failed to connect to the database: " + exc.Message, "Database failed");
        return false;
        }

      try
        {
        // Stays MinValue when no timestamp row exists, and that value is then what the prompt
        // shows.
        DateTime dt = DateTime.MinValue;

        string sTmp;

        sTmp = "SELECT Value FROM Parameters WHERE Keyword='SyncFilesTimestamp'";
        myCommand = new SQLiteCommand(sTmp, myConnection);

        object dbobjValue = FKSQLite.FKExecuteScalar(myCommand);
        if (dbobjValue != null)
          {
          dt = FKSQLite.DateTimeParse(dbobjValue.ToString());
          }

        sTmp = "SELECT COUNT(*) FROM SyncFiles";
        myCommand = new SQLiteCommand(sTmp, myConnection);
        long count = 0;
        try
          {
          // Any exception while counting leaves count at 0, so the caller falls back to a fresh
          // build.
          count = (Int64)FKSQLite.FKExecuteScalar(myCommand);
          }
        catch
          {
          }

        if (count == 0) //Exists but empty
          {
          return false;
          }

        if (bAsk)
          {
          string sTimestamp = EvviRix.FKFilename.PrettyTimestamp(dt);

          // The count is shown with group separators, e.g. 12345 rows appear as 12,345 under an
          // English culture.
          string smessage = string.Format(Strings.PanelCopyProgress_264_133, sTimestamp, count.ToString("N0"));
          DialogResult r = MessageBox.Show(smessage, Strings.PanelCopyProgress_267_134, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
          if (r == DialogResult.No)
            {
            return false;
            }
          }

        gaFiles = new List<string>();

        sTmp = "SELECT Path FROM SyncFiles";
        myCommand.CommandText = sTmp;
        reader = myCommand.ExecuteReader();

        while (reader.Read())
          {
          string sPath = reader[0].ToString();

          // Paths starting with "O|" are online files. They are skipped unless that option is
          // ticked or its checkbox is disabled.
          if (this.frmMain.PanelCopySelectDVs.chkIncludeOFP.Enabled == false || this.frmMain.PanelCopySelectDVs.chkIncludeOFP.Checked || !sPath.StartsWith("O|"))
            {
            gaFiles.Add(sPath);
            }
          }

        reader.Close();

        string[] adrives = System.Environment.GetLogicalDrives();
        gaDrives = new List<string>();
        foreach (string adrive in adrives)
          {
          // Skips roots whose first letter sorts before C, such as A:\ and B:\, while a "/" root
          // still goes on to the type check.
          if (adrive[0] < 'C' && adrive != "/") //Not required - should always be going fwds from C: - but just being safe
            {
            continue;
            }

          FKIoControl.DRIVETYPE type = FKIoControl.GetDriveType(adrive);
          // Only fixed drives are kept; removable, network and optical roots are dropped.
          if (type == FKIoControl.DRIVETYPE.DRIVE_FIXED)
            {
            gaDrives.Add(adrive);
            }
          }

        return true;
        }
      catch (Exception exc)
        {
        // When the user was being asked, the error is not shown and the caller simply builds a new
        // list.
        if (!bAsk)
          {
          MessageBox.Show("Failed to build the list of files: " + exc.ToString());
          }
        return false;
        }
      finally
        {
        if (reader != null && !reader.IsClosed)
          {
          reader.Close();
          }
        if (myCommand != null)
          {
          myCommand.Dispose();
          }
        if (myConnection != null)
          {
          myConnection.Close();
          }
        }

      }

    private bool ShowProgress()
    {
      string s = xFKBuildFileListParameters.gsCurrentFile;

      int i = xFKBuildFileListParameters.gaFiles.Count;

      labProgress.Text = String.Format(Strings.PanelCopyProgress_357_136, i.ToString("N0"));
      labCurrentFile.Text = s;

      // Each tick passes the abort request to the build, including when the main form has been
      // disposed.
      xFKBuildFileListParameters.gbAbort = this.gbAborted || frmMain.IsDisposed;

      // Completion is acted on only from the timer, which runs on the UI thread, so the labels and
      // the panel switch are touched from that thread.
      if (xFKBuildFileListParameters.gbListComplete)
      {
        BuildFileListDone();
      }
      return xFKBuildFileListParameters.gbAbort;
    }

    private void timer1_Tick(object sender, EventArgs e)
      {
      try
        {
        ShowProgress();
        }
      catch (Exception exc)
        {
        EvviRix.FKLogging.FKLog("PanelCopyProgress Timer - " + exc.ToString(), FKLogging.SEVERITY.Error, FKLogging.CATEGORY.Copy);
        // On any error the timer stops and the build is told to abort; the inner try covers a
        // parameters object that is null.
        timer1.Enabled = false;
        gbAborted = true;
        try
          {
          xFKBuildFileListParameters.gbAbort = true;
          }
        catch { }
        }
      }
    }
  }
