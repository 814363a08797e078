/*
 * Searches saved file lists for files by name and lets the user restore, copy, open or view
 * versions of the matches. The first search rescans the repository once. It then builds a static
 * sorted dictionary from the repository's FileList.txt and from each target's compressed list.
 * Later searches filter that dictionary by substring or wildcard into a sortable list view. The
 * selection decides which action buttons are enabled. On load, a command-line argument can run a
 * search, and an "@path" argument also selects the matching entry and opens its versions dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using EvviRix;
using FKPanel;


using System.Data.SQLite;
using System.Data.Common;

namespace FKControlPanel
{
    /// <summary>
    /// Panel that hosts the recover controls; the owning control-panel form is kept so its cursor
    /// and Enabled state can be set while a search runs.
    /// </summary>
    public class PanelRecover : FKPanel.FKPanel
    {
        private IContainer components;

        public FolderBrowserDialog folderCopyTo;

        public SaveFileDialog saveCopyTo;

        private GroupBox groupBox4;

        private Label label5;

        private Button btnVersions;

        private ListView listView1;

        private ColumnHeader columnHeader1;

        private ColumnHeader columnHeader2;

        private Button btnOpen;

        private Button btnCopy;

        private Button btnRestore;

        private GroupBox groupBox3;

        private ColumnHeader columnHeader3;

        private LinkLabel linkDontSeeMyFile;

        private Label labFoundFiles;

        private Label label4;

        private Button btnSearch;

        private TextBox txtSearch;

        private Button btnExplore;

        private ProgressBar progressVersionStoreScan;

        private frmControlPanel frmMain;

        /// <summary>
        /// Shared by every PanelRecover instance and built lazily: null means "build on the next
        /// search", which is why the rescan link sets it back to null.
        /// </summary>
        public static SortedDictionary<string, FileListElement> gxFileLists;

        /// <summary>
        /// Set after the first search's vault rescan, so later searches by this instance skip the
        /// rescan.
        /// </summary>
        public bool gbVersionStoreRescanned;

        /// <summary>
        /// Targets read from the Policies database while building the file lists; passed to the
        /// versions dialog, and null until GetFileLists has run.
        /// </summary>
        private EvviRix.FKTarget[] gxTargets;

        public PanelRecover(frmControlPanel frmCtrlPanel)
        {
           // Designer setup must run first; the lines below use controls it creates.
           InitializeComponent();

            frmMain = frmCtrlPanel;
            // The comparer installed here is cast back by the column-click handler and saved and
            // restored around each search fill.
            listView1.ListViewItemSorter = new FileListViewItemComparer();

            // Drops the items the designer loaded from resources; every handler casts an item's
            // Tag to FileListElement.
            listView1.Items.Clear();
            labFoundFiles.Text = "";

			return;
		} // PanelRecover

        /// <summary>
        /// Standard designer dispose: releases the component container only when called from
        /// Dispose(), not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated layout and event wiring; toolTip1, labPanelTitle and helpProvider1
        /// are inherited from FKPanel.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FKControlPanel.PanelRecover));
            this.folderCopyTo = new System.Windows.Forms.FolderBrowserDialog();
            this.saveCopyTo = new System.Windows.Forms.SaveFileDialog();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.btnExplore = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.btnVersions = new System.Windows.Forms.Button();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.btnOpen = new System.Windows.Forms.Button();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnRestore = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.linkDontSeeMyFile = new System.Windows.Forms.LinkLabel();
            this.labFoundFiles = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.btnSearch = new System.Windows.Forms.Button();
            this.txtSearch = new System.Windows.Forms.TextBox();
            this.progressVersionStoreScan = new System.Windows.Forms.ProgressBar();
            this.groupBox4.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolTip1
            // 
            this.toolTip1.IsBalloon = true;
            // 
            // labPanelTitle
            // 
            resources.ApplyResources(this.labPanelTitle, "labPanelTitle");
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.btnExplore);
            this.groupBox4.Controls.Add(this.label5);
            this.groupBox4.Controls.Add(this.btnVersions);
            this.groupBox4.Controls.Add(this.listView1);
            this.groupBox4.Controls.Add(this.btnOpen);
            this.groupBox4.Controls.Add(this.btnCopy);
            this.groupBox4.Controls.Add(this.btnRestore);
            resources.ApplyResources(this.groupBox4, "groupBox4");
            this.groupBox4.Name = "groupBox4";
            this.helpProvider1.SetShowHelp(this.groupBox4, ((bool)(resources.GetObject("groupBox4.ShowHelp"))));
            this.groupBox4.TabStop = false;
            // 
            // btnExplore
            // 
            resources.ApplyResources(this.btnExplore, "btnExplore");
            this.btnExplore.Name = "btnExplore";
            this.btnExplore.UseVisualStyleBackColor = true;
            this.btnExplore.Click += new System.EventHandler(this.btnExplore_Click);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            this.helpProvider1.SetShowHelp(this.label5, ((bool)(resources.GetObject("label5.ShowHelp"))));
            // 
            // btnVersions
            // 
            resources.ApplyResources(this.btnVersions, "btnVersions");
            this.btnVersions.Name = "btnVersions";
            this.helpProvider1.SetShowHelp(this.btnVersions, ((bool)(resources.GetObject("btnVersions.ShowHelp"))));
            this.btnVersions.UseVisualStyleBackColor = true;
            this.btnVersions.Click += new System.EventHandler(this.btnVersions_Click);
            // 
            // listView1
            // 
            this.listView1.AllowColumnReorder = true;
            resources.ApplyResources(this.listView1, "listView1");
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.listView1.FullRowSelect = true;
            this.listView1.HideSelection = false;
            this.listView1.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("listView1.Items"))),
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("listView1.Items1")))});
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.helpProvider1.SetShowHelp(this.listView1, ((bool)(resources.GetObject("listView1.ShowHelp"))));
            this.listView1.ShowItemToolTips = true;
            this.listView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView1_ColumnClick);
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
            // btnOpen
            // 
            resources.ApplyResources(this.btnOpen, "btnOpen");
            this.btnOpen.Name = "btnOpen";
            this.helpProvider1.SetShowHelp(this.btnOpen, ((bool)(resources.GetObject("btnOpen.ShowHelp"))));
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // btnCopy
            // 
            resources.ApplyResources(this.btnCopy, "btnCopy");
            this.btnCopy.Name = "btnCopy";
            this.helpProvider1.SetShowHelp(this.btnCopy, ((bool)(resources.GetObject("btnCopy.ShowHelp"))));
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // btnRestore
            // 
            resources.ApplyResources(this.btnRestore, "btnRestore");
            this.btnRestore.Name = "btnRestore";
            this.helpProvider1.SetShowHelp(this.btnRestore, ((bool)(resources.GetObject("btnRestore.ShowHelp"))));
            this.btnRestore.UseVisualStyleBackColor = true;
            this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.linkDontSeeMyFile);
            this.groupBox3.Controls.Add(this.labFoundFiles);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.btnSearch);
            this.groupBox3.Controls.Add(this.txtSearch);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.helpProvider1.SetShowHelp(this.groupBox3, ((bool)(resources.GetObject("groupBox3.ShowHelp"))));
            this.groupBox3.TabStop = false;
            // 
            // linkDontSeeMyFile
            // 
            resources.ApplyResources(this.linkDontSeeMyFile, "linkDontSeeMyFile");
            this.linkDontSeeMyFile.Name = "linkDontSeeMyFile";
            this.helpProvider1.SetShowHelp(this.linkDontSeeMyFile, ((bool)(resources.GetObject("linkDontSeeMyFile.ShowHelp"))));
            this.linkDontSeeMyFile.TabStop = true;
            this.linkDontSeeMyFile.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkDontSeeMyFile_LinkClicked);
            // 
            // labFoundFiles
            // 
            resources.ApplyResources(this.labFoundFiles, "labFoundFiles");
            this.labFoundFiles.Name = "labFoundFiles";
            this.helpProvider1.SetShowHelp(this.labFoundFiles, ((bool)(resources.GetObject("labFoundFiles.ShowHelp"))));
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            this.helpProvider1.SetShowHelp(this.label4, ((bool)(resources.GetObject("label4.ShowHelp"))));
            // 
            // btnSearch
            // 
            resources.ApplyResources(this.btnSearch, "btnSearch");
            this.btnSearch.Name = "btnSearch";
            this.helpProvider1.SetShowHelp(this.btnSearch, ((bool)(resources.GetObject("btnSearch.ShowHelp"))));
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // txtSearch
            // 
            resources.ApplyResources(this.txtSearch, "txtSearch");
            this.txtSearch.Name = "txtSearch";
            this.helpProvider1.SetShowHelp(this.txtSearch, ((bool)(resources.GetObject("txtSearch.ShowHelp"))));
            this.txtSearch.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtSearch_KeyPress);
            // 
            // progressVersionStoreScan
            // 
            resources.ApplyResources(this.progressVersionStoreScan, "progressVersionStoreScan");
            this.progressVersionStoreScan.Name = "progressVersionStoreScan";
            this.progressVersionStoreScan.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // PanelRecover
            // 
            this.Controls.Add(this.progressVersionStoreScan);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Name = "PanelRecover";
            this.Load += new System.EventHandler(this.PanelRecover_Load);
            this.Controls.SetChildIndex(this.labPanelTitle, 0);
            this.Controls.SetChildIndex(this.groupBox3, 0);
            this.Controls.SetChildIndex(this.groupBox4, 0);
            this.Controls.SetChildIndex(this.progressVersionStoreScan, 0);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Enables the action buttons to fit the selection: Open and Versions act on the first
        /// selected item only, Copy and Restore on all of them.
        /// </summary>
        private void listView1_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // Nothing selected: nothing to copy, open, restore or list (Open and Versions read the first selection).
            if (listView1.SelectedItems.Count < 1)
            {
                btnCopy.Enabled = false;
                btnOpen.Enabled = false;
                btnVersions.Enabled = false;
                btnRestore.Enabled = false;
                return;
            }

            FileListElement e1 = null;
            bool b_IsOFP = false;
            // Stops at the first IsOFP entry; if there is none, e1 ends as the last selected
            // element, which the single-selection case reads.
            for (int i_sel = 0; i_sel < listView1.SelectedItems.Count; i_sel++)
            {
                ListViewItem lvi = listView1.SelectedItems[i_sel];
                e1 = (FileListElement)lvi.Tag;
                if (e1.IsOFP)
                {
                    b_IsOFP = true;
                    break;
                }
            }

            // A single IsOFP entry in the selection disables every action, even if other selected
            // entries would allow it.
            if (b_IsOFP)
            {
                btnCopy.Enabled = false;
                btnOpen.Enabled = false;
                btnVersions.Enabled = false;
                btnRestore.Enabled = false;
                return;
            }

            if (listView1.SelectedItems.Count == 1)
            {
                btnCopy.Enabled = true;
                btnOpen.Enabled = true;
                btnRestore.Enabled = true;
                // Versions is offered only when the parser attached at least one version line to
                // this entry.
                btnVersions.Enabled = (e1.asVersions.Count > 0);
                return;
            }

            {
                // With several items selected, Open and Versions stay off because they would act
                // on only the first one.
                btnCopy.Enabled = true;
                btnOpen.Enabled = false;
                btnVersions.Enabled = false;
                btnRestore.Enabled = true;
                return;
            }
        } // listView1_SelectedIndexChanged

		/// <summary>
		/// Runs a search over the shared file list and fills the list view; also called with null
		/// arguments from the Enter key, the rescan link and the Load handler.
		/// </summary>
		private void btnSearch_Click(object sender, EventArgs e)
		{
			// Upper-cased so the substring test can compare against upper-cased file names; a
			// blank box does nothing.
			string sPattern = txtSearch.Text.Trim().ToUpper();
			if (sPattern.Length == 0)
			{
			    return;
			}
            // Leading and trailing '*' are dropped so "*doc*" becomes a plain substring search for
            // "DOC"; a lone "*" is kept so it still matches everything, and so are they when other
            // wildcards stay, since the wildcard match takes the whole name.
            if (sPattern != "*" && sPattern.Trim('*').IndexOfAny(new char[] { '*', '?' }) < 0)
            {
                sPattern = sPattern.Trim('*');
            }
			// Wildcards are turned into '_' before the check, because '*' and '?' are themselves
			// invalid file-name characters; "a|b" is still rejected.
			if (sPattern.Replace('*', '_').Replace('?', '_').IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				MessageBox.Show(this, Strings.RecoverBrowse_BadSearchString, Strings.RecoverBrowse_NoSearchString, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
            // A pattern that still has a wildcard after trimming, such as "*.DOC", is matched as a
            // whole-name spec instead of a substring.
            bool b_MatchSpec = (sPattern.Contains("?") || sPattern.Contains("*"));

            // The main form is disabled and repainted through DoEvents so the user cannot start
            // another action while the list is rebuilt.
            frmMain.Cursor = Cursors.WaitCursor;
            frmMain.Enabled = false;
            Application.DoEvents();

            // The rescan gets the path of the FileList.txt that GetFileLists reads next, and
            // reports progress on progressVersionStoreScan.
            if (!gbVersionStoreRescanned)
            {
                string sRepository = FKPurge.GetFKRepository();
                string sFileList = Path.Combine(sRepository, "FileList.txt");
                bool bIncomplete = false;
                FKSync.RescanVault(sRepository, null, progressVersionStoreScan, sFileList, false, ref bIncomplete);
                gbVersionStoreRescanned = true;
            }

            // Builds the dictionary only when it is null, so later searches reuse it until the
            // rescan link clears it.
            if (gxFileLists == null)
            {
                labFoundFiles.Text = Strings.Restore_BuildingList;
                Application.DoEvents();
                GetFileLists(ref gxFileLists);
            }
			DateTime dTime1 = DateTime.Now;
			labFoundFiles.Text = string.Format(Strings.Restore_FoundFiles, 0);

            // The sorter is detached during the fill so items are not re-sorted on every Add; the
            // saved comparer is put back afterwards.
            FileListViewItemComparer cpSave = (FileListViewItemComparer)listView1.ListViewItemSorter;

            listView1.Sorting = SortOrder.None;
            listView1.ListViewItemSorter = null;
			listView1.BeginUpdate();
			listView1.Items.Clear();
			listView1.Refresh();
			Application.DoEvents();

            // Dictionary values come out in key order; each kept entry becomes a row of name,
            // local modified time and original folder.
            foreach (FileListElement e1 in PanelRecover.gxFileLists.Values)
            {
                // Wildcard patterns go through FKSync.PathMatchSpec against the whole name; plain
                // patterns need only appear somewhere in the upper-cased name.
                if (b_MatchSpec)
                {
                    if (!FKSync.PathMatchSpec(e1.Filename, sPattern))
                    {
                        continue;
                    }
                }
                else if (!e1.Filename.ToUpper().Contains(sPattern))
                {
                    continue;
                }
                string[] rgsItem = new string[3];

                rgsItem[0] = e1.Filename;
                // "g" gives the short date and short time in the current culture, after converting
                // the stored UTC time to local time.
                rgsItem[1] = e1.dModifiedUtc.ToLocalTime().ToString("g");
                rgsItem[2] = e1.DirectoryOnLocalComputer;

                ListViewItem lvi = new ListViewItem(rgsItem);
                // The element rides on the item so the button handlers can reach it from the
                // selection.
                lvi.Tag = e1;

				listView1.Items.Add(lvi);
                // The count label and message pump are refreshed at most about every 100 ms, which
                // keeps large fills from spending their time on repainting.
                if ((DateTime.Now - dTime1).TotalMilliseconds > 100)
                {
                    dTime1 = DateTime.Now;
					labFoundFiles.Text = string.Format(Strings.Restore_FoundFiles, listView1.Items.Count.ToString("N0"));
                    Application.DoEvents();
                }
            }

            // Putting the comparer back and setting Sorting sorts the filled list once.
            listView1.ListViewItemSorter = cpSave;
            listView1.Sorting = SortOrder.Descending;

            listView1.EndUpdate();
            listView1.Enabled = true;

			// Clearing the list dropped the selection, so every action starts disabled until the
			// user picks a row.
			btnCopy.Enabled = false;
			btnOpen.Enabled = false;
			btnRestore.Enabled = false;
			btnVersions.Enabled = false;
			labFoundFiles.Text = string.Format(Strings.Restore_FoundFiles, listView1.Items.Count.ToString("N0"));

			// Undoes the wait state set before the fill.
			frmMain.Cursor = Cursors.Default;
			frmMain.Enabled = true;
        } // btnSearch_Click

		/// <summary>
		/// Builds a new dictionary: the repository's plain FileList.txt first with no target, then
		/// each target's compressed list. The local list goes first, so on a shared key its element
		/// is kept and target version lines are appended to it.
		/// </summary>
		private void GetFileLists(ref SortedDictionary<string, FileListElement> xFileLists)
		{
            xFileLists = new SortedDictionary<string, FileListElement>();

			string         sRepository = FKPurge.GetFKRepository();
            string         sFileList = Path.Combine(sRepository, "FileList.txt");
			GetFileList(xFileLists, sFileList, null);

			SQLiteConnection xSQLiteConn = null;

			// Passed by reference to GetTargets, which may update the cached time.
			DateTime    dTargetsCached = DateTime.Now;
			gxTargets = null;

			try
			{
				xSQLiteConn = FKSQLite.FKOpen(FKSQLite.FKDB.Policies);
				FKTargets.GetTargets(out gxTargets, xSQLiteConn, false, ref dTargetsCached);

				// With no targets, the dictionary holds only the local list's entries.
				if (gxTargets != null && gxTargets.Length > 0)
				{
					foreach (FKTarget xTarget in gxTargets)
					{
						// Each target's list file name is derived from "FileList.txt.bz2" and the
						// target name, then resolved under the repository.
						string         sDataVault = FKTargets.FilenameForDataVault("FileList.txt.bz2", xTarget.Name);
						sDataVault = Path.Combine(sRepository, sDataVault);
						GetFileList(xFileLists, sDataVault, xTarget);
					}
				}
			}
			catch
			{
				return;
			}
			finally
			{
				if (xSQLiteConn != null)
				{
					xSQLiteConn.Close();
				}
			}
        } // GetFileLists

 
		/// <summary>
		/// Default overload: entries are keyed by their hashed directory.
		/// </summary>
		public static void GetFileList(SortedDictionary<string, FileListElement> xFileLists, string sFileList, FKTarget xTarget)
		{
			GetFileList(xFileLists, sFileList, xTarget, true);
		}

        /// <summary>
        /// Parses one tab-separated UTF-16 list. A line whose first field ends in '\\' starts a
        /// folder. A line of three or more fields with ':' in the second field is a file in that
        /// folder, and a two-field line after it is one of that file's versions. Other lines are
        /// ignored and any error is swallowed, keeping what was parsed.
        /// </summary>
        public static void GetFileList(SortedDictionary<string, FileListElement> xFileLists, string sFileList, FKTarget xTarget, bool bUseHashedDir)
        {
            bool   b_Compressed = false;
            string sFileTemp = "";
            try
            {
                FileInfo f_File = new FileInfo(sFileList);
                if (f_File.Exists == false)
                {
                    return;
                }
                string sTargetName = (xTarget == null) ? "" : xTarget.Name;
                // Only .bz2 (decompressed first) and .txt files are read; any other extension adds
                // nothing.
                if (f_File.Extension.TrimStart('.').ToLower() == "bz2")
                {
                    b_Compressed = true;
                }
                else if (f_File.Extension.TrimStart('.').ToLower() != "txt")
                {
                    return;
                }
                if (b_Compressed)
                {
                    // The temp name carries the source's last-write timestamp and target name, so
                    // an unchanged list reuses its earlier decompressed copy and a newer one gets
                    // a fresh name.
                    sFileTemp = FKTargets.FilenameForDataVault("fktFileList.tmp." + FKFilename.FilenameTimestamp(f_File.LastWriteTimeUtc) + ".txt", sTargetName);
                    sFileTemp = Path.Combine(System.IO.Path.GetTempPath(), sFileTemp);
                    FileInfo f_Temp = new FileInfo(sFileTemp);

                    if (!f_Temp.Exists)
                    {
                        int i_Status = FKTargets.rs_uncompress(sFileList, sFileTemp);
                        // A nonzero status from the decompressor means the list is skipped
                        // entirely.
                        if (i_Status != 0)
                        {
                            return;
                        }
                    }
                    sFileList = sFileTemp;
                }
                StreamReader sr = new StreamReader(sFileList, Encoding.Unicode);
                FileListElement e1 = null;
                string sDirectoryOnLocalComputer = "";
                string sHashedDir = "";
                while (!sr.EndOfStream)
                {
                    string sLine = sr.ReadLine().Trim();
                    if (sLine.Length == 0)
                    {
                        continue;
                    }
                    string[] rgs = sLine.Split('\t');
                    // A file line counts only once a folder header has been seen, so file lines
                    // before the first header are dropped.
                    if (rgs.Length >= 3 && rgs[1].IndexOf(":") >= 0 && rgs[0].Length > 0 && sDirectoryOnLocalComputer.Length > 0)
                    {
                        string sFilePath;
                        // With hashed dirs, hashed dir "h\" and file "a.txt" give key "H\A.TXT",
                        // matched case-insensitively; otherwise the key is "C:\Docs\|a.txt" with
                        // case kept.
                        if ( bUseHashedDir) {
                            sFilePath = sHashedDir.ToUpper() + rgs[0].ToUpper();
                        } else {
                            sFilePath = sDirectoryOnLocalComputer + "|" + rgs[0];
                        }
                        // On a repeated key the existing element is reused, keeping its flags and
                        // target, and the version lines that follow attach to it.
                        if (xFileLists.ContainsKey(sFilePath))
                        {
                            e1 = xFileLists[sFilePath];
                        }
                        else
                        {
                            e1 = new FileListElement();
                            // The optional fourth field holds flag letters: 'D' sets Deleted and
                            // 'O' sets IsOFP, in either case.
                            e1.Deleted = (rgs.Length > 3 && rgs[3].ToUpper().Contains("D"));
                            e1.IsOFP = (rgs.Length > 3 && rgs[3].ToUpper().Contains("O"));
                            e1.DirectoryOnLocalComputer = sDirectoryOnLocalComputer;
                            e1.HashedDir = sHashedDir;
                            e1.FilenameLine = sLine;
                            e1.Target = xTarget;
                            xFileLists.Add(sFilePath, e1);
                        }
                    }
                    else if (rgs.Length == 2 && !rgs[0].EndsWith("\\") && rgs[0].Contains(":") && e1 != null)
                    {
                        // A version is skipped when a stored version line starts with its first
                        // field, so the same version listed by two lists is kept once, with the
                        // first list's target name.
                        bool b_Dup = false;
                        foreach (string sKnownVersion in e1.asVersions)
                        {
                            if (sKnownVersion.StartsWith(rgs[0]))
                            {
                                b_Dup = true;
                                break;
                            }
                        }
                        if (!b_Dup)
                        {
                            // The target name ("" for the local list) is appended as an extra tab
                            // field so a version can be read from the right place.
                            e1.asVersions.Add(sLine + "\t" + sTargetName);
                        }
                    }
                    else if (rgs.Length >= 2 && rgs[0].EndsWith("\\"))
                    {
                        // A Linux folder ("/dir\\" in the list) ends in '/'.
                        sDirectoryOnLocalComputer = rgs[0].StartsWith("/") ? rgs[0].TrimEnd('\\') + "/" : rgs[0];
                        // The header's second field is the hashed dir used in keys; e1 is reset so
                        // version lines that follow before the next file line are ignored.
                        sHashedDir = rgs[1];
                        e1 = null;
                    }
                    else
                        continue;
                }
                sr.Close();
            }
            catch { }
        } // GetFileList

        /// <summary>
        /// Clicking the current sort column flips its direction; clicking another column sorts by
        /// it ascending.
        /// </summary>
        private void listView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            FileListViewItemComparer flv = (FileListViewItemComparer)listView1.ListViewItemSorter;

            if (e.Column == flv.Column)
            {
                flv.Descending = !flv.Descending;
            }
            else
            {
                flv.Column = e.Column;
                flv.Descending = false;
            }
            listView1.Sort();
        } // listView1_ColumnClick



        /// <summary>
        /// Writes each selected file back to its original full path and asks first only when a file
        /// already exists there.
        /// </summary>
        private void btnRestore_Click( object sender, EventArgs e)
		{
			if (listView1.SelectedItems.Count == 0)
			{
				return;
			}
			// With several files a Cancel button is added to stop the remaining restores; a single
			// file gets only Yes/No, with No as the default.
			MessageBoxButtons mbb = MessageBoxButtons.YesNoCancel;
			if (listView1.SelectedItems.Count == 1)
			{
				mbb = MessageBoxButtons.YesNo;
			}
			foreach (ListViewItem lvi in listView1.SelectedItems)
			{
				FileListElement e1 = (FileListElement)lvi.Tag;
				string sDestPath = e1.FullPath;
				if (File.Exists(sDestPath))
				{
					string sMessage = string.Format(Strings.Restore_Exists, sDestPath);
					DialogResult dr = MessageBox.Show(this, sMessage, Strings.Restore_Exists2, mbb, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
					if (dr == DialogResult.No)
					{
						continue;
					}
					if (dr == DialogResult.Cancel)
					{
						return;
					}
				}
				try
				{
					// Entries from a target connect its UNC share before copying and disconnect in
					// finally; a failed copy is reported and the loop goes on to the next file.
					if (e1.Target != null)
					{
						e1.Target.ConnectUNC(frmMain.Handle, true);
					}

					e1.CopyTo( sDestPath);
				}
				catch (Exception x)
				{
					MessageBox.Show(this, string.Format(Strings.Restore_Failed, sDestPath, x.Message), Strings.Restore_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				finally
				{
					if (e1.Target != null)
					{
						e1.Target.DisconnectUNC();
					}
				}
			}
		} // btnRestore_Click

		/// <summary>
		/// After the rescan dialog returns OK, the shared list is dropped and the search is re-run
		/// with the current text, which rebuilds it; blank text leaves the rebuild to the next
		/// search.
		/// </summary>
		private void linkDontSeeMyFile_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			frmRescanRepository f = new frmRescanRepository(frmMain);
			if (f.ShowDialog() != DialogResult.OK)
            {
				return;
			}
			PanelRecover.gxFileLists = null;
			btnSearch_Click(null, null);
		} // linkDontSeeMyFile_LinkClicked

		/// <summary>
		/// Copies the selection to a place the user picks, leaving the original paths untouched;
		/// the progress dialog copies to each element's DestFilename.
		/// </summary>
		private void btnCopy_Click(object sender, EventArgs e)
		{
			if (listView1.SelectedItems.Count == 0)
			{
				return;
			}
			if (listView1.SelectedItems.Count == 1)
			{
				ListViewItem lvi = listView1.SelectedItems[0];
				FileListElement e1 = (FileListElement)lvi.Tag;
                                // For "report.docx" the filter becomes "*.docx|*.docx|*.*|*.*",
                                // which offers the file's own extension first and all files
                                // second.
                                string sExtensionSuggestion = "*" + System.IO.Path.GetExtension(e1.Filename);

                                saveCopyTo.Filter = sExtensionSuggestion + "|"+sExtensionSuggestion+"|*.*|*.*";
				saveCopyTo.FileName = e1.Filename;
				saveCopyTo.InitialDirectory = e1.DirectoryOnLocalComputer;
				if (saveCopyTo.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				List<FileListElement> als = new List<FileListElement>();
				e1.DestFilename = saveCopyTo.FileName;
				als.Add(e1);
				frmRecoverProgress f = new frmRecoverProgress(frmMain, als);
				f.ShowDialog(this);
			}
			else
			{
#region -Check for duplicates in the list-
				// All files go into one folder, so two selected files with the same name, ignoring
				// case, would collide and the copy is refused.
				List<string> ls_FilenamesSelected = new List<string>();
				List<FileListElement> als = new List<FileListElement>();
				foreach (ListViewItem lvi in listView1.SelectedItems)
				{
					FileListElement e1 = (FileListElement)lvi.Tag;
					string sFilename = e1.Filename.ToUpper();
					if (ls_FilenamesSelected.Contains(sFilename))
					{
						MessageBox.Show(this, Strings.Restore_Duplicate, Strings.Restore_Duplicate2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						return;
					}
					ls_FilenamesSelected.Add(sFilename);
					als.Add(e1);
				}
#endregion -Check for duplicates in the list-
				// The folder dialog starts in the first file's original folder.
				folderCopyTo.SelectedPath = als[0].DirectoryOnLocalComputer;
				folderCopyTo.Description = Strings.Restore_CopyDescription;
				if (folderCopyTo.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				string sFolder = folderCopyTo.SelectedPath;
				// Holds the last answer: YesAll and NoAll stop further prompts, while Yes and No
				// prompt again on the next existing file.
				YESNOALL eSaveAll = YESNOALL.Unknown;
				foreach (FileListElement e1 in als)
				{
					string sFile = Path.Combine(sFolder, e1.Filename);
					try
					{
						if (File.Exists(sFile))
						{
							if (eSaveAll == YESNOALL.NoAll)
							{
								e1.SkipCopy = true;
								continue;
							}
							if (eSaveAll != YESNOALL.YesAll)
							{
								YesNoAll yn = new YesNoAll(Strings.DropDir_74, string.Format(Strings.Restore_CopyOverwrite, sFile));
								yn.TopLevel = true;
								// The dialog's result is cast straight to YESNOALL.
								eSaveAll = (YESNOALL)yn.ShowDialog();
							}
							switch (eSaveAll)
							{
							case YESNOALL.NoAll:
							case YESNOALL.No:
								e1.SkipCopy = true;
								continue;
							case YESNOALL.Cancel:
								// Cancel clears every skip mark and returns, so nothing is copied.
								als.ForEach(x => x.SkipCopy = false);
								return;
							}
						}
						// Only files not marked skipped get a destination.
						e1.DestFilename = sFile;
					}
					catch (Exception x)
					{
						MessageBox.Show(this, string.Format(Strings.Restore_CopyFailed, e1.Filename, sFile, x.Message), Strings.Restore_CopyFailed2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					}
				}
				frmRecoverProgress fProgCopy = new frmRecoverProgress(frmMain, als);
				fProgCopy.ShowDialog(this);
				// A skipped file is skipped by this copy only: its later restore, open or copy works.
				als.ForEach(x => x.SkipCopy = false);
			}
		} // btnCopy_Click

		/// <summary>
		/// Copies the first selected file to a temporary path from TempElementName and opens it;
		/// nothing is opened when CopyTo returns false.
		/// </summary>
		private void btnOpen_Click(object sender, EventArgs e)
		{
			ListViewItem lvi = listView1.SelectedItems[0];
			FileListElement e1 = (FileListElement)lvi.Tag;
            string sRecover = frmControlPanel.TempElementName(e1);
            try
            {
                if (!e1.CopyTo( sRecover))
                {
                    return;
                }
                frmControlPanel.OpenFile(sRecover);
            }
            catch (Exception x)
            {
                ErrorWrapper x2 = new ErrorWrapper(x);
                // ErrorWrapper supplies the exception's error code, shown in hexadecimal.
                MessageBox.Show(this, string.Format(Strings.Restore_OpenFailed, sRecover, x2.ErrorCode.ToString("X"), x.Message), Strings.RestoreBLFailed2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
		} // btnOpen_Click

		/// <summary>
		/// Opens the versions dialog for the first selected file with the targets loaded while
		/// building the lists.
		/// </summary>
		private void btnVersions_Click(object sender, EventArgs e)
		{
			ListViewItem lvi = listView1.SelectedItems[0];
			FileListElement e1 = (FileListElement)lvi.Tag;
            if ( e1.asVersions.Count < 1) {
                MessageBox.Show( "INTERNAL ERROR -- no versions???");
                return;
            }
			frmRecoverVersion f = new frmRecoverVersion(frmMain, gxTargets, e1);
			f.ShowDialog();
		} // btnVersions_Click

		/// <summary>
		/// Uses the first command-line argument as a search; arguments starting with '-' or '/' are
		/// treated as switches and just clear the search box.
		/// </summary>
		private void PanelRecover_Load(object sender, EventArgs e)
		{
			try
			{
				if (frmMain.gsArg1.Length > 0 && !frmMain.gsArg1.StartsWith("-") && !frmMain.gsArg1.StartsWith("/"))
				{
					// For "@C:\Docs\a.txt" the search text becomes "a.txt" and the folder to
					// select is "c:\docs"; a lone "@" falls to the plain branch.
					bool bAtPath = frmMain.gsArg1.Length > 1 && frmMain.gsArg1.StartsWith("@");
					string sFile;
					string sPath;
					if (bAtPath)
					{
						sFile = Path.GetFileName(frmMain.gsArg1.Substring(1));
						sPath = frmMain.gsArg1.Substring(1).ToLower();
					}
					else
					{
						sFile = Path.GetFileName(frmMain.gsArg1);
						sPath = frmMain.gsArg1.ToLower();
					}
					txtSearch.Text = sFile;
					// Runs the search synchronously, so listView1 is filled before the loop below
					// looks for the item.
					btnSearch_Click(null, null);
					string sDirFromLink = Path.GetDirectoryName(sPath);
					sDirFromLink = sDirFromLink.TrimEnd('\\');
					if (bAtPath && sDirFromLink.Length > 0)
					{
						foreach (ListViewItem lvi in listView1.Items)
						{
							FileListElement e1 = (FileListElement)lvi.Tag;
							if (e1.Filename.ToLower() == sFile.ToLower())
							{
								string sDir = e1.DirectoryOnLocalComputer.ToLower();
								// Stored folders are lower-cased with trailing '\\' or '/'
								// removed, so "C:\Docs\" matches "c:\docs"; every match is
								// selected and opens its versions when it has any.
								if (sDir.TrimEnd('\\', '/') == sDirFromLink)
								{
									lvi.Selected = true;
									lvi.EnsureVisible();
									if (e1.asVersions.Count > 0)
									{
										frmRecoverVersion f = new frmRecoverVersion(frmMain, gxTargets, e1);
										f.ShowDialog();
									}
								}
							}
						}
					}
				}
				else
				{
					txtSearch.Text = "";
				}
			}
			catch { }
		} // PanelRecover_Load

		/// <summary>
		/// Opens the browse dialog, seeded with the first selected file when there is one.
		/// </summary>
		private void btnExplore_Click(object sender, EventArgs e)
		{
			RecoverBrowse f;
			if (listView1.SelectedItems.Count > 0)
			{
				ListViewItem lvi = listView1.SelectedItems[0];
				FileListElement e1 = (FileListElement)lvi.Tag;
				f = new RecoverBrowse(this, frmMain, e1);
			}
			else
			{
				f = new RecoverBrowse(this, frmMain);
			}
			f.ShowDialog();
		} // btnExplore_Click

		private void txtSearch_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Enter in the search box runs the same search as the button.
			if (e.KeyChar == '\r')
			{
				btnSearch_Click(null, null);
			}
		} // txtSearch_KeyPress
	} // PanelRecover
} // FKControlPanel
