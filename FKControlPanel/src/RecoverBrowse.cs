/*
 * Lets the user browse the files kept in the local version store or in a Data Vault target as they
 * stood at a chosen time, and restore, copy, open or delete them. Choosing a location sets the
 * current target, fills the computer list and calls UpdateDisplay. UpdateDisplay loads that
 * location's file list into a case-insensitive sorted dictionary and copies its keys and values
 * into parallel arrays. AddSubDirs binary-searches those arrays to fill one tree level at a time,
 * and expanding a folder fills the next level ahead. The action buttons turn the selected node
 * into a list of elements through BuildListToProcess, then either hand it to the progress dialog
 * or delete the files directly. Cancel raises gbAbort, which the long loops poll.
 */
#define UNICODE
#pragma warning disable 0168
#pragma warning disable 0219

using System;
using System.IO;               // path, directory
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using EvviRix;
using FKConfig;

namespace FKControlPanel
{
    public class RecoverBrowse : Form
    {
        private GroupBox groupDisplay;
        private Button btnClose;
        private Label labFile;
        private Label label2;
        public ComboBox comboComputers;
        private TreeView treeDataVault;
        private System.ComponentModel.IContainer components;
        private Button btnRestore;
        private Button btnCopy;
        private Button btnOpen;
        private Button btnDelete;
        private ToolTip toolTip1;
        private DateTimePicker dateAsOf;
        private ListBox listLocations;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        public ToolStripProgressBar progressBar1;
        private GroupBox groupSelection;
        private Label labFileListAsOf;
        private Button btnUpdateFileList;
        private Label label4;
        private frmControlPanel frmMain;
        private PanelRecover frmPanelRecover;
        /// <summary>
        /// Cut-off time for the tree, in local time. Versions after it are left out. InitDisplay
        /// sets it to now, and the picker handler never lets it pass the current time.
        /// </summary>
        private DateTime gdAsOf;
        /// <summary>
        /// True when no target is chosen, which is how the version store entry is represented.
        /// Every test against gxTarget depends on this.
        /// </summary>
        private bool gbIsVersionStore                // globals for display selections ...
        {
            get { return (gxTarget == null); }
        }
        /// <summary>
        /// The version store always counts as reachable. A Data Vault counts when its share is
        /// connected, or when it is not a remote share and its DELETED option is clear. The action
        /// buttons, Open, the rescan button and the list fetch in UpdateDisplay all follow this.
        /// </summary>
        private bool gbDVAvailable                      // can we access the files for this DV ...
        {
            get { return ( gbIsVersionStore || gxTarget.bShareConnected || 
                       ( !gxTarget.IsRemoteShare && gxTarget.IsOptionClear(FKTargets.TARGET_OPTIONS.DELETED) ) ); }
        }
        public string gsMyDocumentsDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public string gsMyDesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        public ArrayList gaMyComputerNodes = new ArrayList();
        public int giMyComputerTreePercentage = 50;
        /// <summary>
        /// Upper-cased so it can be matched against upper-cased computer entries. The list for this
        /// computer is stored under an empty computer name instead.
        /// </summary>
        private string gsThisComputer = FKEnterprise.GetDomainAndComputer().ToUpper();
        /// <summary>
        /// Null while the version store is shown; otherwise the Data Vault whose file list fills
        /// the tree.
        /// </summary>
        private FKTarget gxTarget;
        /// <summary>
        /// Sorted case-insensitively by key, so entries of one folder sit next to each other;
        /// AddSubDirs and the root loop in UpdateDisplay rely on that adjacency.
        /// </summary>
        private SortedDictionary<string, FileListElement> gxFileList;
        /// <summary>
        /// Copy of the dictionary keys taken in UpdateDisplay. A SortedDictionary lists keys and
        /// values in the same order, so the element at the same index in gxFileListElements belongs
        /// to each key.
        /// </summary>
        private string[] gxFileListKeys;
        private FileListElement[] gxFileListElements;
        /// <summary>
        /// Set while the computer list is filled or the tree is rebuilt for it, so that changing
        /// the computer selection does not start a second UpdateDisplay.
        /// </summary>
        public bool gbInitializingComputer;
        /// <summary>
        /// Set during InitDisplay so the location and layout handlers return at once while the form
        /// is being built.
        /// </summary>
        private bool bInitializing;
        /// <summary>
        /// Raised by Cancel or Close and polled by the long loops. EnableControls(true) lowers it
        /// again, so a cancel stops only the work under way.
        /// </summary>
        private bool gbAbort;
        public ArrayList gaFileList;            // complete vault file
        private Button btnCancel;
        /// <summary>
        /// Last location handled. It starts as null, so the first selection always loads, while
        /// picking the same item again does not reload the tree.
        /// </summary>
        private Object oPreviousSelection;

        /// <summary>
        /// Opens with the element's location chosen and its node selected. Setting SelectedIndex
        /// runs the location handler, which builds the whole tree, so the node search below can
        /// start from the root right after.
        /// </summary>
        public RecoverBrowse(PanelRecover frmCaller, frmControlPanel frmMain, FileListElement xElement)
        {
            InitDisplay(frmCaller, frmMain);

            gxTarget = xElement.Target;
            if (gbIsVersionStore)
                listLocations.SelectedIndex = 0;
            else
            {
                // Index 0 holds the version store string, so targets start at 1 and are matched by
                // TargetID.
                for (int i = 1; i < listLocations.Items.Count; i++)
                {
                    Object oTarget = listLocations.Items[i];
                    if (oTarget.GetType() != typeof(FKTarget)) continue;

                    FKTarget xTarget = (FKTarget)oTarget;
                    if (xTarget.TargetID != gxTarget.TargetID) continue;

                    listLocations.SelectedIndex = i;
                    break;
                }
            }

            // Only the Data Vault branch can leave the index at -1; with nothing selected there is
            // no tree to search, so the window closes.
            if (listLocations.SelectedIndex < 0)
            {
                MessageBox.Show("INTERNAL ERROR - could not find Data Vault " + gxTarget.Name);
                Close();
                return;
            }

            // Nodes[0] is the root SYSTEM node built by UpdateDisplay; FindNode loads folders as
            // it walks down toward the element.
            FKNode xNode = FindNode(xElement, (FKNode)treeDataVault.Nodes[0]);
            if (null == xNode)
            {
                MessageBox.Show("INTERNAL ERROR - could not find " + xElement.FullPath);
                Close();
                return;
            }

            // Selecting the node runs AfterSelect, which sets the status line and the buttons for
            // it.
            treeDataVault.SelectedNode = xNode;
        }

        /// <summary>
        /// Opens on the version store; setting index 0 runs the location handler, which builds the
        /// tree.
        /// </summary>
        public RecoverBrowse(PanelRecover frmCaller, frmControlPanel frmMain)
        {
            InitDisplay(frmCaller, frmMain);
            listLocations.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds a node for one element under xNode, unless none of it existed by gdAsOf. An element
        /// with stored versions gets one VERSION child for the current copy and one for each listed
        /// version not after gdAsOf, with duplicate times dropped. A single surviving child
        /// collapses back into a plain FILE node that carries that child's element. An element
        /// without versions appears only if it was modified before gdAsOf.
        /// </summary>
        private void AddFileToNode(FileListElement xElement, FKNode xNode)
        {
            FKNode xFileNode = new FKNode(xElement.Filename, NODETYPE.FILE);
            xFileNode.FileListElement = xElement;
            frmMain.GetIconAndFileInfo(ref xFileNode);
            xFileNode.SelectedImageIndex = xFileNode.ImageIndex;

            if (xElement.asVersions.Count > 0)
            {
                xFileNode.nodeType = NODETYPE.FILEKEEPER;
                FKNode xNode2;
                List<DateTime> xTimes = new List<DateTime>();

                DateTime dtLocal = xElement.dModifiedUtc.ToLocalTime();
                if (dtLocal <= gdAsOf)
                {
                    xTimes.Add(dtLocal);

                    xNode2 = new FKNode(xFileNode, NODETYPE.VERSION);
                    xNode2.Text = FKFilename.PrettyTimestamp(dtLocal);
                    xNode2.nodeType = NODETYPE.VERSION;
                    xFileNode.Nodes.Add(xNode2);
                }

                // The list is walked from its last entry back, so its children follow the current
                // copy in reverse of the stored order. Each line is tab-separated with the UTC
                // time first; a line with a single field is skipped.
                for (int i = xElement.asVersions.Count - 1; i >= 0; i--)
                {
                    string sLine = xElement.asVersions[i];
                    string[] sInfo = sLine.Split('\t');
                    if (sInfo.Length <= 1) continue;

                    DateTime dtUTC  = FKSQLite.DateTimeParse(sInfo[0]);
                    DateTime dtLocalVersion = dtUTC.ToLocalTime();
                    // A time already added, or one after the cut-off, adds nothing. Example: with
                    // the cut-off on day 10, a current copy from day 12 is left out, and versions
                    // from days 5 and 8 become two children, giving an underlined FILEKEEPER node.
                    if ((xTimes.Contains(dtLocalVersion)) || (dtLocalVersion > gdAsOf)) continue;

                    xTimes.Add(dtLocalVersion);

                    xNode2 = new FKNode(xFileNode, NODETYPE.VERSION);
                    xNode2.Text = FKFilename.PrettyTimestamp(dtLocalVersion);
                    xNode2.FileListElement.dModifiedUtc = dtUTC;
                    xFileNode.Nodes.Add(xNode2);
                }
                
                // No version existed by gdAsOf, so the file is not shown at all.
                if (xFileNode.Nodes.Count == 0) 
                    return;

                // With one child left, the node becomes a plain file carrying that version's
                // element, so every action uses that version.
                if (xFileNode.Nodes.Count == 1)
                {
                    xFileNode.FileListElement = ((FKNode)xFileNode.Nodes[0]).FileListElement;
                    xFileNode.nodeType = NODETYPE.FILE;
                    xFileNode.Nodes.Clear();
                }
                else
                {
                    // When gbIsFKLite is set, versions from the fifth child on get a false Tag and
                    // gray text; AfterSelect disables the action buttons for such nodes.
                    if (frmMain.gbIsFKLite)
                    {
                        for (int i = 4; i < xFileNode.Nodes.Count; i++)            // nodes in filekeeper lite that aren't available
                        {
                            xFileNode.Nodes[i].Tag = false;
                            xFileNode.Nodes[i].ForeColor = Color.Gray;
                        }
                    }
                    // Underlining marks files that have several versions to choose from.
                    xFileNode.NodeFont = new Font(xNode.TreeView.Font, FontStyle.Underline);
                }
            }
            else if(xElement.dModifiedUtc.ToLocalTime() >= gdAsOf)
                return;

            xNode.Nodes.Add(xFileNode);
        }


        /// <summary>
        /// Fills one level under xNode from the sorted arrays. Files lying directly in the node's
        /// folder get file nodes, and each distinct next-level folder name gets one empty DIRECTORY
        /// node, filled only when needed. Example: for C:\Data the prefix is C:\Data\ with two
        /// parts. An element in C:\Data\ becomes a file, while elements in C:\Data\Sub\ and
        /// C:\Data\Sub\Deep\ add a single Sub node, because their third directory part is the same.
        /// </summary>
        private void AddSubDirs(FKNode xNode)
        {
            // An empty list adds nothing and leaves SubDirsAdded false, so the level is tried
            // again later.
            if (gxFileListKeys.Length == 0) return;

            string sStarting = xNode.PathFromNode;
            // Paths starting with '/' are Linux paths; all others use '\'.
            char cSep = sStarting.StartsWith("/") ? '/' : '\\';
            string sDir = sStarting.TrimEnd(cSep) + cSep;
            string sLastDir = "";
            string[] sDirElements = sDir.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (sDirElements.Length > 0) sDirElements[0] = sDirElements[0].ToUpper();
            // Keys are file paths, so a folder path ending in a separator is not expected as a
            // key, and a hit is treated as an internal error. The complement of a miss is the
            // first key that sorts after the prefix.
            int iIndex = Array.BinarySearch(gxFileListKeys, sDir, StringComparer.OrdinalIgnoreCase);
            if (iIndex >= 0) throw new Exception("INTERNAL ERROR - positive BinarySearch??");
            iIndex = ~iIndex;           // this is the nearest match

            // The prefix sorts after every key, so nothing lies under it.
            if (iIndex >= gxFileList.Count) return;

            for (int i = iIndex; i < gxFileListElements.Length; i++)
            {
                FileListElement xElement = gxFileListElements[i];
                // Sorted order keeps everything under the prefix together, so the first element
                // outside it ends the scan.
                if (!xElement.DirectoryOnLocalComputer.StartsWith(sDir, StringComparison.OrdinalIgnoreCase)) break;

                if (xElement.DirectoryElements.Length == sDirElements.Length)
                    AddFileToNode(xElement, xNode);
                else if (!sLastDir.Equals(xElement.DirectoryElements[sDirElements.Length], StringComparison.OrdinalIgnoreCase))
                {
                    // Because entries of one subfolder are adjacent, comparing with the previous
                    // subfolder name is enough to add each name once.
                    sLastDir = xElement.DirectoryElements[sDirElements.Length];
                    FKNode xNodeDir = new FKNode(sLastDir, NODETYPE.DIRECTORY);
                    xNode.Nodes.Add(xNodeDir);
                }
            }

            // Marks the level as filled, so BeforeExpand and BuildListToProcess do not load it
            // again.
            xNode.SubDirsAdded = true;
        }

        /// <summary>
        /// Collects the elements an action works on, recursing through folders and loading any
        /// level not yet filled. With bIncludeAllVersions set, a FILEKEEPER node gives the element
        /// of each version child, as Delete needs; otherwise it gives its own element. A SYSTEM
        /// node is rejected.
        /// </summary>
        private List<FileListElement> BuildListToProcess(FKNode xStartingNode, bool bIncludeAllVersions)
        {
            List<FileListElement> xList = new List<FileListElement>();

            switch (xStartingNode.nodeType)
            {
                case NODETYPE.SYSTEM:
                    throw new ArgumentException("INTERNAL ERROR - System in BuildListToProcess");

                case NODETYPE.DIRECTORY:
                    if (!xStartingNode.SubDirsAdded) AddSubDirs(xStartingNode);
                    foreach (FKNode xNode in xStartingNode.Nodes) xList.AddRange(BuildListToProcess(xNode, bIncludeAllVersions));
                    return xList;

                case NODETYPE.FILE:
                case NODETYPE.VERSION:
                    // ChunksRequiredToReconstruct is run on an OFP element only when a single copy
                    // is wanted; listing all versions skips it.
                    if (xStartingNode.FileListElement.IsOFP && !bIncludeAllVersions) 
                        xStartingNode.FileListElement.ChunksRequiredToReconstruct();

                    xList.Add(xStartingNode.FileListElement);
                    return xList;

                case NODETYPE.FILEKEEPER:
                    if (bIncludeAllVersions)
                    {
                        foreach (FKNode xNode in xStartingNode.Nodes) xList.Add(xNode.FileListElement);
                    }
                    else
                    {
                        if(xStartingNode.FileListElement.IsOFP)
                            xStartingNode.FileListElement.ChunksRequiredToReconstruct();

                        xList.Add(xStartingNode.FileListElement);
                    }
                    return xList;
            }

            throw new ArgumentException("INTERNAL ERROR - Unhandled NodeType in BuildListToProcess: " + xStartingNode.nodeType.ToString());
        }
        
        /// <summary>
        /// Copies everything under a folder node to sDestination, keeping each file's path below
        /// sStartingDir. Each existing target is asked about in turn until Yes to All or No to All
        /// fixes the answer. Example: starting at C:\Data with destination D:\Out maps
        /// C:\Data\Proj\a.doc to D:\Out\Proj\a.doc. Restore passes the same folder twice, so files
        /// go back where they were.
        /// </summary>
        private void CopyFilesTo(FKNode xSelected, string sStartingDir, string sDestination)
        {
            if (xSelected.nodeType != NODETYPE.DIRECTORY)
                throw new Exception("INTERNAL ERROR - not directory in CopyFilesTo" + xSelected.PathFromNode);

            char cSep = sStartingDir.StartsWith("/") ? '/' : '\\';
            // The trailing separator makes the prefix test and the Substring below cut on a whole
            // folder name.
            sStartingDir = sStartingDir.TrimEnd(cSep) + cSep;
            gbAbort = false;
            EnableControls(false);

            try
            {
                // False here means a FILEKEEPER node contributes only its own element, not every
                // version.
                List<FileListElement> xList = BuildListToProcess(xSelected, false);
                if (gbAbort) return;

                if (0 == xList.Count)
                {
                    MessageBox.Show(this, Strings.DropDir_123, Strings.DropDir_124, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                YESNOALL yDefault = YESNOALL.Unknown;
                foreach (FileListElement xElement in xList)
                {
                    // An element outside the starting folder is treated as an internal error and
                    // ends the whole copy through the outer catch.
                    if (!xElement.FullPath.StartsWith(sStartingDir, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("INTERNAL ERROR - path doesn't start with " + sStartingDir + " -- " + xElement.FullPath);

                    string sAfterStarting = xElement.FullPath.Substring(sStartingDir.Length);
                    string sNewPath = Path.Combine(sDestination, sAfterStarting);
                    try
                    {
                        if (File.Exists(sNewPath))
                        {
                            // An earlier No to All skips this file without asking.
                            if(YESNOALL.NoAll == yDefault)
                            {
                                xElement.SkipCopy = true;
                                continue;
                            }
                            // Yes to All keeps overwriting without asking; a plain Yes or No is
                            // asked again for the next existing file.
                            if (yDefault != YESNOALL.YesAll)
                            {
                                YesNoAll frmDlg = new YesNoAll(Strings.DropDir_74,    // "Already Exists"
                                        string.Format(Strings.Restore_CopyOverwrite, sNewPath));
                                frmDlg.TopLevel = true;
                                yDefault = (YESNOALL)frmDlg.ShowDialog();
                            }

                            switch (yDefault)
                            {
                                case YESNOALL.NoAll:
                                case YESNOALL.No:
                                    xElement.SkipCopy = true;
                                    continue;

                                case YESNOALL.Cancel:
                                    // Cancel clears every skip flag and returns before the
                                    // progress dialog runs, so nothing is copied.
                                    xList.ForEach(x => x.SkipCopy = false);
                                    return;
                            }
                        }
                        else
                        {
                            // A new target needs its folder created first.
                            string sDir = Path.GetDirectoryName(sNewPath);
                            if (!Directory.Exists(sDir)) Directory.CreateDirectory(sDir);
                        }

                        xElement.DestFilename = sNewPath;
                    }
                    catch (Exception x)
                    {
                        // The failure is reported and the loop moves on; this element keeps
                        // whatever DestFilename it already had.
                        MessageBox.Show(this, string.Format(Strings.Restore_CopyFailed, xElement.Filename, sNewPath, x.Message),
                                Strings.Restore_CopyFailed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // All prompting is finished before the dialog opens with the whole list.
                frmRecoverProgress frm = new frmRecoverProgress(frmMain, xList);
                frm.ShowDialog(this);
                // A skipped file is skipped by this copy only: its later restore, open or copy works.
                xList.ForEach(x => x.SkipCopy = false);
            }
            catch (Exception x)
            {
                MessageBox.Show("INTERNAL ERROR -- " + x.ToString());
            }
            finally
            {
                // Runs on every return, including Cancel and an empty list, so the controls always
                // come back.
                EnableControls(true);
            }
        }
        /// <summary>
        /// Deletes from the store every file behind the selected node, all versions included, after
        /// showing the count and total size and asking to confirm. An element with chunks
        /// contributes each chunk file instead of its source file. Deletion failures are counted
        /// and reported. If anything was deleted, the file list is rescanned.
        /// </summary>
        private void DeleteNode(FKNode node)
        {
            RepositoryStats xStats = new RepositoryStats();
            RepositoryStats xStatsBefore = null;
            string sRepairedFileStoreFolder = "";

            if (!gbIsVersionStore)
            {
                sRepairedFileStoreFolder = Path.Combine(gxTarget.PathToComputer, Branding.DirectoryName);
                if (!FKPurge.FKGetQuota(sRepairedFileStoreFolder, out xStatsBefore))
                    xStatsBefore = null;
            }

            gbAbort = false;
            EnableControls(false);
            try
            {
                List<FileListElement> xList = BuildListToProcess(node, true);
                if (gbAbort || 0 == xList.Count)
                    return;

                // For a lone element, its stored copies are counted. An OFP file counts its chunks
                // less one, a non-delta file counts stored files whose name lacks _DELETED, and a
                // delta file counts none. Example: three stored files, one named with _DELETED,
                // give two, so the delete is refused.
                if (1 == xList.Count)       // extra protection
                {
                    FKFilename xFName = new FKFilename(xList[0].SourceFile());
                    int iExists = 0;

                    if (xFName.IsOFP)
                    {
                        ArrayList xChunks = CopyOFPFile.GetChunks(xList[0].FilesOnDV());
                        if (xChunks.Count > 0) iExists = (xChunks.Count - 1);
                    }
                    else if(!xFName.IsDelta)
                    {
                        foreach (string s in xList[0].FilesOnDV())
                            if (!Path.GetFileNameWithoutExtension(s).Contains("_DELETED")) iExists++;
                    }

                    if (iExists > 1)
                    {
                        string sMessage = Strings.RecoverBrowse_11;
                        MessageBox.Show(this, sMessage, Strings.RecoverBrowse_12, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                List<FileInfo> xFiles = new List<FileInfo>();
                long iTotalSize = 0;
                int iActualFiles = 0;
                // The first pass only gathers files and sizes; the bar counts elements, with one
                // step to spare.
                progressBar1.Maximum = xList.Count + 1;
                progressBar1.Value = 0;
                progressBar1.Step = 1;
                this.progressBar1.Visible = true;

                foreach (FileListElement xElement in xList)
                {
                    if (gbAbort) return;

                    try
                    {
                        FileInfo fi = xElement.SourceFileInfo();
                        // An element whose source file is gone is left out of the delete, but it
                        // still counts in the confirmation text, which uses the list size.
                        if (!fi.Exists) continue;

                        iActualFiles++;
                        // A chunked element is removed chunk by chunk, and its source FileInfo is
                        // not added in that case.
                        if (xElement.ChunksInFile().Count > 0)
                        {
                            foreach (FKFilename xChunk in xElement.ChunksInFile())
                            {
                                fi = new FileInfo(xChunk.FullPath);
                                xFiles.Add(fi);
                                iTotalSize += fi.Length;
                            }
                        }
                        else
                        {
                            xFiles.Add(fi);
                            iTotalSize += fi.Length;
                        }
                    }
                    catch { }

                    progressBar1.PerformStep();
                    // DoEvents lets Cancel be clicked while the loop runs.
                    Application.DoEvents();
                }

                progressBar1.Visible = false;
                string sWarning = string.Format(Strings.RecoverBrowse_131, xList.Count.ToString("N0"), FKFilename.FormatSize(iTotalSize));
                
                DialogResult iYes = MessageBox.Show(this, sWarning, Strings.RecoverBrowse_12, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (DialogResult.OK != iYes) return;

                toolStripStatusLabel1.Text = Strings.DeletingFile;

                int iCount = 0, iBad = 0;
                progressBar1.Maximum = xFiles.Count + 1;
                progressBar1.Value = 0;
                progressBar1.Step = 1;
                this.progressBar1.Visible = true;

                foreach (FileInfo fi in xFiles)
                {
                    try
                    {
                        // Cancel stops between files; files already deleted stay deleted.
                        if (gbAbort) return;
                        // FileInfo.Delete fails on a read-only file, so the flag is cleared first.
                        fi.IsReadOnly = false;
                        fi.Delete();
                        iCount++;
                    }
                    catch
                    {
                        iBad++;
                    }
                    progressBar1.PerformStep();
                    Application.DoEvents();
                }
                
                if (iBad > 0)
                {
                    sWarning = string.Format(Strings.RecoverBrowse_15, iCount, iBad);
                    MessageBox.Show(this, sWarning, Strings.RecoverBrowse_16, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                // The rescan keeps the saved file list in step with the store after a successful
                // delete; the next line rebuilds the tree even when nothing was deleted.
                if (iCount > 0) btnUpdateFileList_Click(null, null);   // also calls UpdateDisplay !!!
                UpdateDisplay();
                
            }
            catch (Exception x)
            {
                MessageBox.Show("INTERNAL ERROR -- " + x.ToString());
            }
            finally
            {
                EnableControls(true);
            }
        }
        /// <summary>
        /// Switches the form between busy and idle. When busy, it shows a wait cursor, disables
        /// both groups and the action buttons, and turns Close off and Cancel on. When idle, it
        /// does the reverse, hides the progress bar and clears gbAbort, and turns the action
        /// buttons on unless a system node is selected.
        /// </summary>
        private void EnableControls(bool bEnable)
        {
            Cursor = (bEnable ? Cursors.Default : Cursors.WaitCursor);
            this.groupDisplay.Enabled = bEnable;
            this.groupSelection.Enabled = bEnable;
            if (bEnable)
            {
                this.btnClose.Enabled = true;
                this.btnCancel.Enabled = false;
            }
            else
            {
                this.btnClose.Enabled = false;
                this.btnCancel.Enabled = true;
            }
            
            if (bEnable)
            {
                FKNode node = (FKNode)this.treeDataVault.SelectedNode;
                if (null != node && node.IsSystem) bEnable = false;
                
                this.progressBar1.Visible = false;
                gbAbort = false;
            }
            this.btnCopy.Enabled = bEnable;
            this.btnDelete.Enabled = bEnable;
            this.btnRestore.Enabled = bEnable;
            EnableOpenButton(bEnable);
            // DoEvents repaints the changes before the caller starts its long work.
            Application.DoEvents();
        }

        /// <summary>
        /// Open is offered only for a file, FILEKEEPER or version node at a reachable location
        /// whose element is not OFP. Passing false always turns it off.
        /// </summary>
        private void EnableOpenButton(bool bEnable)
        {
            if (bEnable)
            {
                FKNode xNode = (FKNode)this.treeDataVault.SelectedNode;
                bEnable = (null != xNode && gbDVAvailable);
                if (bEnable) bEnable = (xNode.nodeType == NODETYPE.FILE || xNode.nodeType == NODETYPE.FILEKEEPER || xNode.nodeType == NODETYPE.VERSION);
                if (bEnable && null != xNode.FileListElement) bEnable = !xNode.FileListElement.IsOFP;
            }

            btnOpen.Enabled = bEnable;
        }

        /// <summary>
        /// Whether sDirectory is sFolder or lies below it, compared whole name by whole name (C:\DATA2
        /// is not in C:\DATA); Linux paths separate with '/', the others with '\'.
        /// </summary>
        private static bool IsInFolder(string sDirectory, string sFolder)
        {
            char cSep = sFolder.StartsWith("/") ? '/' : '\\';
            // Example: C:\DATA\SUB becomes C:\DATA\SUB\ and starts with C:\DATA\, so it is inside.
            // A drive given as C: becomes C:\ and so contains every folder on that drive.
            return (sDirectory.TrimEnd(cSep) + cSep).StartsWith(sFolder.TrimEnd(cSep) + cSep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks down from xBase to the node for xElement. It enters the first folder child that
        /// contains the element's folder, or returns a file child whose path equals the element's.
        /// When no child matches, the level is loaded with AddSubDirs and the search is tried
        /// again, so folders are filled only along the path taken.
        /// </summary>
        private FKNode FindNode(FileListElement xElement, FKNode xBase)
        {
            foreach (FKNode xNode in xBase.Nodes)
            {
                string sPath = xNode.PathFromNode;
                if (xNode.IsDirectory)
                {
                    // The whole-name test keeps C:\DATA2 from being entered while looking for a
                    // file in C:\DATA.
                    if (!IsInFolder(xElement.DirectoryOnLocalComputer, sPath)) continue;
                    return FindNode(xElement, xNode);
                }

                if (xElement.FullPath.Equals(sPath, StringComparison.OrdinalIgnoreCase)) return xNode;
            }

            // Only a folder can be loaded; reaching here on any other node means the element has
            // no place in the tree.
            if (!xBase.IsDirectory) throw new Exception("INTERNAL ERROR - expected directory in FindNode: " + xBase.PathFromNode);

            AddSubDirs(xBase);
            return FindNode(xElement, xBase);
        }
        /// <summary>
        /// Setup shared by both constructors. It builds the controls, puts the version store entry
        /// first in the location list with the targets after it, and sets the date picker to now.
        /// It then restores the saved window position. It must run before any selection is made,
        /// since the handlers use frmMain and frmPanelRecover.
        /// </summary>
        private void InitDisplay(PanelRecover frmCaller, frmControlPanel frmMainCaller)
        {
            bInitializing = true;                       // prevent event handler recursion
            InitializeComponent();
            frmMain = frmMainCaller;
            frmPanelRecover = frmCaller;
            this.Icon = Branding.Logo;

            frmMain.FKCP_GetTargets();

            listLocations.Items.Clear();
            listLocations.Items.Add(Branding.Repository);
            listLocations.Items.AddRange(frmMain.gaTargets);

            string sDateFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            string sTimeFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortTimePattern;
            dateAsOf.Format = DateTimePickerFormat.Custom;
            // The weekday abbreviation leads the user's short date and short time patterns.
            dateAsOf.CustomFormat = "ddd " + sDateFormat + " " + sTimeFormat;

            gdAsOf = DateTime.Now;
            dateAsOf.Value = gdAsOf;
            labFileListAsOf.Text = "";

            treeDataVault.ImageList = frmMain.imageIcons;
            treeDataVault.SelectedImageIndex = 1;

            comboComputers.Items.Clear();
            comboComputers.Enabled = false;

            SuspendLayout();
            try
            {
                // OpenSubKey gives null when the key is missing; the resulting exception is
                // swallowed and the designer size is kept.
                RegistryKey xKey = Registry.CurrentUser.OpenSubKey(FKSync.REGISTRY_FILEKEEPER_KEY);
                // These are the same values RecoverBrowse_Layout writes.
                if (1 == (int)xKey.GetValue("IsMaximized", 0))
                    this.WindowState = FormWindowState.Maximized;
                else
                {
                    Left    = (int)xKey.GetValue("MainX", Left);
                    Top     = (int)xKey.GetValue("MainY", Top);
                    Height  = (int)xKey.GetValue("MainHeight", Height);
                    Width   = (int)xKey.GetValue("MainWidth", Width);
                }
                xKey.Close();
            }
            catch { }
            ResumeLayout();       
            
            bInitializing = false;              // prevent event handler recursion
        }
        /// <summary>
        /// Designer layout: texts, positions and sizes come from the resource file through
        /// ApplyResources.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RecoverBrowse));
            this.groupDisplay = new System.Windows.Forms.GroupBox();
            this.btnUpdateFileList = new System.Windows.Forms.Button();
            this.labFileListAsOf = new System.Windows.Forms.Label();
            this.treeDataVault = new System.Windows.Forms.TreeView();
            this.btnClose = new System.Windows.Forms.Button();
            this.labFile = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboComputers = new System.Windows.Forms.ComboBox();
            this.btnRestore = new System.Windows.Forms.Button();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnOpen = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.dateAsOf = new System.Windows.Forms.DateTimePicker();
            this.listLocations = new System.Windows.Forms.ListBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.groupSelection = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupDisplay.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.groupSelection.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupDisplay
            // 
            resources.ApplyResources(this.groupDisplay, "groupDisplay");
            this.groupDisplay.Controls.Add(this.btnUpdateFileList);
            this.groupDisplay.Controls.Add(this.labFileListAsOf);
            this.groupDisplay.Controls.Add(this.treeDataVault);
            this.groupDisplay.Name = "groupDisplay";
            this.groupDisplay.TabStop = false;
            // 
            // btnUpdateFileList
            // 
            resources.ApplyResources(this.btnUpdateFileList, "btnUpdateFileList");
            this.btnUpdateFileList.Name = "btnUpdateFileList";
            this.btnUpdateFileList.UseVisualStyleBackColor = true;
            this.btnUpdateFileList.Click += new System.EventHandler(this.btnUpdateFileList_Click);
            // 
            // labFileListAsOf
            // 
            resources.ApplyResources(this.labFileListAsOf, "labFileListAsOf");
            this.labFileListAsOf.Name = "labFileListAsOf";
            // 
            // treeDataVault
            // 
            resources.ApplyResources(this.treeDataVault, "treeDataVault");
            this.treeDataVault.FullRowSelect = true;
            this.treeDataVault.HideSelection = false;
            this.treeDataVault.Name = "treeDataVault";
            this.treeDataVault.ShowNodeToolTips = true;
            this.treeDataVault.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeDataVault_BeforeExpand);
            this.treeDataVault.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeDataVault_AfterSelect);
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Name = "btnClose";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // labFile
            // 
            resources.ApplyResources(this.labFile, "labFile");
            this.labFile.Name = "labFile";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // comboComputers
            // 
            resources.ApplyResources(this.comboComputers, "comboComputers");
            this.comboComputers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboComputers.Items.AddRange(new object[] {
            resources.GetString("comboComputers.Items")});
            this.comboComputers.Name = "comboComputers";
            this.comboComputers.Sorted = true;
            this.comboComputers.SelectedIndexChanged += new System.EventHandler(this.comboComputers_SelectedIndexChanged);
            // 
            // btnRestore
            // 
            resources.ApplyResources(this.btnRestore, "btnRestore");
            this.btnRestore.Name = "btnRestore";
            this.toolTip1.SetToolTip(this.btnRestore, resources.GetString("btnRestore.ToolTip"));
            this.btnRestore.UseVisualStyleBackColor = true;
            this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
            // 
            // btnCopy
            // 
            resources.ApplyResources(this.btnCopy, "btnCopy");
            this.btnCopy.Name = "btnCopy";
            this.toolTip1.SetToolTip(this.btnCopy, resources.GetString("btnCopy.ToolTip"));
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // btnOpen
            // 
            resources.ApplyResources(this.btnOpen, "btnOpen");
            this.btnOpen.Name = "btnOpen";
            this.toolTip1.SetToolTip(this.btnOpen, resources.GetString("btnOpen.ToolTip"));
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // btnDelete
            // 
            resources.ApplyResources(this.btnDelete, "btnDelete");
            this.btnDelete.Name = "btnDelete";
            this.toolTip1.SetToolTip(this.btnDelete, resources.GetString("btnDelete.ToolTip"));
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // toolTip1
            // 
            this.toolTip1.IsBalloon = true;
            // 
            // dateAsOf
            // 
            resources.ApplyResources(this.dateAsOf, "dateAsOf");
            this.dateAsOf.Name = "dateAsOf";
            this.dateAsOf.ShowUpDown = true;
            this.dateAsOf.Value = new System.DateTime(2000, 1, 1, 0, 0, 0, 0);
            this.dateAsOf.ValueChanged += new System.EventHandler(this.dateAsOf_ValueChanged);
            // 
            // listLocations
            // 
            resources.ApplyResources(this.listLocations, "listLocations");
            this.listLocations.FormattingEnabled = true;
            this.listLocations.Items.AddRange(new object[] {
            resources.GetString("listLocations.Items"),
            resources.GetString("listLocations.Items1"),
            resources.GetString("listLocations.Items2")});
            this.listLocations.Name = "listLocations";
            this.listLocations.SelectedIndexChanged += new System.EventHandler(this.listLocations_SelectedIndexChanged);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.progressBar1});
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Name = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            resources.ApplyResources(this.toolStripStatusLabel1, "toolStripStatusLabel1");
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Spring = true;
            // 
            // progressBar1
            // 
            this.progressBar1.Name = "progressBar1";
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // groupSelection
            // 
            resources.ApplyResources(this.groupSelection, "groupSelection");
            this.groupSelection.Controls.Add(this.label4);
            this.groupSelection.Controls.Add(this.label2);
            this.groupSelection.Controls.Add(this.labFile);
            this.groupSelection.Controls.Add(this.listLocations);
            this.groupSelection.Controls.Add(this.comboComputers);
            this.groupSelection.Controls.Add(this.dateAsOf);
            this.groupSelection.Name = "groupSelection";
            this.groupSelection.TabStop = false;
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnClose;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.groupSelection);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.btnRestore);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.groupDisplay);
            this.KeyPreview = true;
            this.MinimizeBox = false;
            this.Name = "RecoverBrowse";
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.RecoverBrowse_Layout);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.RecoverBrowse_KeyUp);
            this.Load += new System.EventHandler(this.RecoverBrowse_Load);
            this.groupDisplay.ResumeLayout(false);
            this.groupDisplay.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupSelection.ResumeLayout(false);
            this.groupSelection.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Only raises the flag; the running loop or rescan notices it at its next check.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e) { gbAbort = true; }
        /// <summary>
        /// gbAbort is raised first so that a running loop stops as the form closes.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            gbAbort = true;
            Close();
        }
        /// <summary>
        /// A file-type node is copied to one path chosen in the caller's SaveFileDialog, while a
        /// folder goes through CopyFilesTo. Passing the folder's parent as the start keeps the
        /// folder's own name under the destination.
        /// </summary>
        private void btnCopy_Click(object sender, EventArgs e)
        {
            FKNode xSelected = (FKNode)this.treeDataVault.SelectedNode;
            if (null == xSelected) return;
            if (xSelected.IsSystem) return;

            bool bFile = (null != xSelected.FileListElement && (xSelected.nodeType == NODETYPE.FILE || xSelected.nodeType == NODETYPE.FILEKEEPER || xSelected.nodeType == NODETYPE.VERSION));
            if (bFile)
            {
                SaveFileDialog xSaveDialog = frmPanelRecover.saveCopyTo;
                FileListElement xElement = xSelected.FileListElement;
                // The element is tied to the location currently shown before it is copied.
                xElement.Target = gxTarget;

                string sFilter = "*" + Path.GetExtension(xElement.Filename);
                // The file's own extension is offered first, then all files; for report.docx this
                // gives *.docx|*.docx|*.*|*.*.
                xSaveDialog.Filter = sFilter + "|" + sFilter + "|*.*|*.*";
                xSaveDialog.FileName = xElement.Filename;
                xSaveDialog.InitialDirectory = xElement.DirectoryOnLocalComputer;

                if (DialogResult.OK != xSaveDialog.ShowDialog(this)) return;

                List<FileListElement> xList = new List<FileListElement>();
                xElement.DestFilename = xSaveDialog.FileName;
                xList.Add(xElement);

                frmRecoverProgress frm = new frmRecoverProgress(frmMain, xList);
                frm.ShowDialog(this);

                return;
            }

            FolderBrowserDialog xFolderDialog = frmPanelRecover.folderCopyTo;
            xFolderDialog.Description = Strings.Restore_CopyDescription;
            if (DialogResult.OK != xFolderDialog.ShowDialog(this)) return;

            string sDestination = xFolderDialog.SelectedPath;
            string sStarting = xSelected.PathFromNode;
            string sParent = Path.GetDirectoryName(sStarting);
            // Path.GetDirectoryName returns null for a root such as C:\, so the root itself
            // becomes the start and the paths below it are kept.
            if (null == sParent) sParent = sStarting;       // could be root

            CopyFilesTo(xSelected, sParent, sDestination);
        }
        /// <summary>
        /// The Delete key reaches this handler too, so both guards apply there as well.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            FKNode xSelected = (FKNode)this.treeDataVault.SelectedNode;
            if (null == xSelected) return;
            if (xSelected.IsSystem) return;

            DeleteNode(xSelected);
        }

        /// <summary>
        /// Puts files back at their original paths. A single file asks before overwriting, with No
        /// as the default. A folder uses CopyFilesTo with the same start and destination, so each
        /// relative path lands where it came from.
        /// </summary>
        private void btnRestore_Click(object sender, EventArgs e)
        {
            FKNode xSelected = (FKNode)this.treeDataVault.SelectedNode;
            if (null == xSelected) return;
            if (xSelected.IsSystem) return;

            bool bFile = (null != xSelected.FileListElement && (xSelected.nodeType == NODETYPE.FILE || xSelected.nodeType == NODETYPE.FILEKEEPER || xSelected.nodeType == NODETYPE.VERSION));
            if (bFile)
            {
                FileListElement xElement = xSelected.FileListElement;
                string sRestorePath = xElement.FullPath;
                try
                {
                    if (File.Exists(sRestorePath))
                    {
                        DialogResult iYes = MessageBox.Show(this, string.Format(Strings.Restore_Exists, sRestorePath),
                                Strings.Restore_Exists2, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                        if (iYes != DialogResult.Yes) return;
                    }
                    else
                    {
                        // The original folder may be gone, so it is recreated first.
                        string sDir = Path.GetDirectoryName(sRestorePath);
                        if (!Directory.Exists(sDir)) Directory.CreateDirectory(sDir);
                    }

                    List<FileListElement> xList = new List<FileListElement>();
                    xElement.DestFilename = sRestorePath;
                    xList.Add(xElement);

                    frmRecoverProgress frm = new frmRecoverProgress(frmMain, xList);
                    frm.ShowDialog(this);
                }
                catch (Exception x)
                {
                    MessageBox.Show(this, string.Format(Strings.Restore_Failed, sRestorePath, x.Message),
                            Strings.Restore_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            string sStarting = xSelected.PathFromNode;      // restore where it came from ...
            CopyFilesTo(xSelected, sStarting, sStarting);
        }

        /// <summary>
        /// Copies the selected version to a temporary name and opens it with its associated
        /// program. If the copy returns false, nothing is opened. On failure the error code is
        /// shown in hex along with the message.
        /// </summary>
        private void btnOpen_Click(object sender, EventArgs e)
        {
            FKNode xSelected = (FKNode)this.treeDataVault.SelectedNode;
            if (null == xSelected) return;
            if (xSelected.IsSystem) return;

            // The button is enabled only for file-type nodes, so an element is expected here.
            FileListElement xElement = xSelected.FileListElement;
            String sTempFile = frmControlPanel.TempElementName(xElement);
            try
            {
                if (false == xElement.CopyTo(sTempFile)) return;
                frmControlPanel.OpenFile(sTempFile);
            }
            catch (Exception x)
            {
                ErrorWrapper er = new ErrorWrapper(x);
                string sError = er.ErrorCode.ToString("X");
                MessageBox.Show(this, string.Format(Strings.Restore_OpenFailed, sTempFile, sError, x.Message), Strings.RestoreBLFailed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        /// <summary>
        /// Rescans the current location and rebuilds the tree only if the scan reports an update.
        /// The version store writes FileList.txt in the repository. A Data Vault writes the list
        /// named for the target and the selected computer, with this computer using an empty name.
        /// The scan takes gbAbort by reference, so Cancel reaches it.
        /// </summary>
        private void btnUpdateFileList_Click(object sender, EventArgs e)
        {
            bool bUpdated = false;
            toolStripStatusLabel1.Text = Strings.UpdatingFileList;
            EnableControls(false);

            try
            {
                if (gbIsVersionStore)
                {
                    string sRepairedFileStoreFolder = FKPurge.GetFKRepository();
                    if(Directory.Exists(sRepairedFileStoreFolder))
                    {
                        bUpdated = FKSync.RescanVault(sRepairedFileStoreFolder, null, progressBar1.ProgressBar, "FileList.txt", false, ref gbAbort);
                    }
                }
                else
                {
                    try
                    {
                        string sRepairedFileStoreFolder = Path.Combine(gxTarget.PathToComputer, Branding.DirectoryName);
                        // With no computer selected this throws, and the inner catch shows the
                        // error.
                        string sComputer = comboComputers.SelectedItem.ToString();
                        if (sComputer == gsThisComputer) sComputer = "";
                        string sFileList = FKTargets.FilenameForDataVault("FileList.txt", gxTarget.Name, sComputer);
                        bUpdated = FKSync.RescanVault(sRepairedFileStoreFolder, gxTarget, progressBar1.ProgressBar, sFileList, true, ref gbAbort);
                    }
                    catch(Exception x)
                    {
                        MessageBox.Show("INTERNAL ERROR - Unhandled exception: " + x.ToString());
                    }
                }

                if (gbAbort) return;
                if (bUpdated) UpdateDisplay();
            }
            finally
            {
                // Runs after an abort too, and re-enabling also clears gbAbort.
                EnableControls(true);
                toolStripStatusLabel1.Text = "";
            }
        }

        /// <summary>
        /// Reloads the tree for the newly chosen computer; the flag blocks re-entry while
        /// UpdateDisplay runs.
        /// </summary>
        public void comboComputers_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (gbInitializingComputer) return;

            gbInitializingComputer = true;                      // prevent recursion from UpdateDisplay
            EnableControls(false);
            UpdateDisplay();
            gbInitializingComputer = false;
            EnableControls(true);
        }

        /// <summary>
        /// Switches between the version store, which is the string entry, and a Data Vault. For a
        /// Data Vault it connects the share and fills the computer list. When policy allows other
        /// computers, the list holds each folder on the target that contains the store directory;
        /// otherwise it holds this computer only. UpdateDisplay then builds the tree.
        /// </summary>
        private void listLocations_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (bInitializing) return;

            Object oSelection = this.listLocations.SelectedItem;
            if (oSelection.Equals(oPreviousSelection)) return;

            oPreviousSelection = oSelection;            // prevent double-fire of this event
            // The previous Data Vault's share is released before another is connected.
            if (null != gxTarget) gxTarget.DisconnectUNC();
            EnableControls(false);

            try
            {
                if (oSelection.GetType().Equals(typeof(string)))
                    gxTarget = null;                // no target file store, Filekeeper version store
                else if (oSelection.GetType().Equals(typeof(FKTarget)))
                    gxTarget = (FKTarget)oSelection;
                else
                    throw new Exception("Internal error - cannot determine selection: " + oSelection.ToString());

                comboComputers.Items.Clear();
                comboComputers.Enabled = false;
                comboComputers.SelectedIndex = -1;

                if (!gbIsVersionStore)                                // Data Vault ...
                {
                    // Connection failures are ignored; gbDVAvailable below decides what follows.
                    try { gxTarget.ConnectUNC(this.Handle, true); } catch { }

                    if (gbDVAvailable)
                    {
                        string sComputer = gsThisComputer;
                        try
                        {
                            bool bPolicy = FKEnterprise.PolicyAllowsRecoverFromOtherComputers();
                            string sTest = Path.Combine(Path.Combine(gxTarget.UriString, sComputer), Branding.DirectoryName);
                            // When this computer has no folder on the target, a warning is shown
                            // and the name is cleared, so when policy allows, the first listed
                            // computer is chosen instead.
                            if (!Directory.Exists(sTest))
                            {
                                MessageBox.Show(this, Strings.TargetTree_118, Strings.TargetTree_119, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                sComputer = "";
                            }

                            gbInitializingComputer = true;      // prevent recursion from setting selected index, UpdateDisplay
                            if (bPolicy)
                            {
                                string[] sDirs = Directory.GetDirectories(gxTarget.UriString);
                                foreach (string sDir in sDirs)
                                {
                                    if (Directory.Exists(Path.Combine(sDir, Branding.DirectoryName)))
                                        comboComputers.Items.Add(Path.GetFileName(sDir));
                                }

                                // gsThisComputer is upper case, so each entry is upper-cased
                                // before the comparison.
                                if (sComputer.Length > 0)
                                {
                                    for (int i = 0; i < comboComputers.Items.Count; i++)
                                    {
                                        string sItem = (string)comboComputers.Items[i];
                                        if (sItem.ToUpper() != sComputer) continue;
                                        comboComputers.SelectedIndex = i;
                                        break;
                                    }
                                }

                                if (comboComputers.SelectedIndex == -1)
                                    if (comboComputers.Items.Count > 0) comboComputers.SelectedIndex = 0;
                            }
                            else
                            {
                                comboComputers.Items.Add(sComputer);
                                comboComputers.SelectedIndex = 0;
                            }

                            // Other computers can be picked only when policy allows it.
                            comboComputers.Enabled = bPolicy;
                            gbInitializingComputer = false;
                        }
                        catch { }
                    }
                    else
                        MessageBox.Show(this, Strings.RecoverBrowse_NoDV, Strings.RecoverBrowse_NoDV2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                if (gbAbort) return;
                UpdateDisplay();            // HERE'S WHERE WE ACTUALLY DO THE WORK
            }
            finally
            {
                EnableControls(true);
            }
        }

        /// <summary>
        /// Rebuilds the tree for the new cut-off. A time in the future is clamped to now. Assigning
        /// the clamped value raises this event again, and that nested call, finding a time not
        /// after now, does the rebuild.
        /// </summary>
        private void dateAsOf_ValueChanged(object sender, EventArgs e)
        {
            EnableControls(false);
            gdAsOf = dateAsOf.Value;
            if (gdAsOf > DateTime.Now)
            {
                gdAsOf = DateTime.Now;
                dateAsOf.Value = gdAsOf;
            }
            else UpdateDisplay();

            EnableControls(true);
        }

        /// <summary>
        /// KeyPreview lets the form see keys first. Delete and F5 act only while their buttons are
        /// enabled, so busy states and system nodes block them.
        /// </summary>
        private void RecoverBrowse_KeyUp(object sender, KeyEventArgs e)
        {
            if (Keys.Delete == e.KeyCode && btnDelete.Enabled) btnDelete_Click(null, null);
            if (Keys.F5 == e.KeyCode && btnUpdateFileList.Enabled) btnUpdateFileList_Click(null, null);
        }

        /// <summary>
        /// Saves the window state for InitDisplay to restore. It is skipped while building and
        /// while minimized. When maximized, only the flag is written, so the last normal bounds are
        /// kept.
        /// </summary>
        private void RecoverBrowse_Layout(object sender, LayoutEventArgs e)
        {
            if (bInitializing || FormWindowState.Minimized == this.WindowState) return;
            try
            {
                RegistryKey xKey = Registry.CurrentUser.CreateSubKey(FKSync.REGISTRY_FILEKEEPER_KEY);
                if (FormWindowState.Maximized == this.WindowState)
                    xKey.SetValue("IsMaximized", 1);
                else
                {
                    xKey.SetValue("MainX", Left);
                    xKey.SetValue("MainY", Top);
                    xKey.SetValue("MainHeight", Height);
                    xKey.SetValue("MainWidth", Width);
                    xKey.SetValue("IsMaximized", 0);
                }
                xKey.Close();
            }
            catch { }
        }

        /// <summary>
        /// Shows the node's path, name or file details in the status line with its icon, and sets
        /// the buttons. The action buttons need a non-system node at a reachable location whose Tag
        /// is not false.
        /// </summary>
        private void treeDataVault_AfterSelect(object sender, TreeViewEventArgs e)
        {
            FKNode xNode = (FKNode)e.Node;
            if (null == xNode) return;

            if (xNode.nodeType == NODETYPE.DIRECTORY)
                toolStripStatusLabel1.Text = xNode.PathFromNode;
            else if (xNode.nodeType == NODETYPE.SYSTEM)
                toolStripStatusLabel1.Text = xNode.Text;
            else if (null != xNode.FileListElement)
            {
                FileListElement xElement = xNode.FileListElement;
                string sInfo = "";
                // The size is shown only when it is above zero; the time is shown in local time.
                if (xElement.iSize > 0)
                {
                    sInfo = string.Format(Strings.FileStatusDisplayWithSize, xElement.Filename,
                        FKFilename.FormatSize(xElement.iSize),
                        xElement.iSize.ToString("N0"),
                        FKFilename.PrettyTimestamp(xElement.dModifiedUtc.ToLocalTime()));
                }
                else
                    sInfo = string.Format(Strings.FileStatusDisplayWithoutSize, xElement.Filename, 
                        FKFilename.PrettyTimestamp(xElement.dModifiedUtc.ToLocalTime()));
                toolStripStatusLabel1.Text = sInfo;
            }

            // A node with no image index shows the first image of the list.
            if(xNode.ImageIndex >= 0)
                toolStripStatusLabel1.Image = treeDataVault.ImageList.Images[xNode.ImageIndex];
            else
                toolStripStatusLabel1.Image = treeDataVault.ImageList.Images[0];


            bool bEnable = (!xNode.IsSystem && gbDVAvailable);
            if (null != xNode.Tag)
            {
                if (xNode.Tag.GetType() == typeof(bool) && !((bool)xNode.Tag)) bEnable = false;
            }

            this.btnCopy.Enabled = bEnable;
            this.btnDelete.Enabled = bEnable;
            this.btnRestore.Enabled = bEnable;
            EnableOpenButton(bEnable);
            // Rescanning needs only a reachable location, not any particular selection.
            this.btnUpdateFileList.Enabled = gbDVAvailable;
        }

        /// <summary>
        /// Loads the children of each subfolder about to be shown, one level ahead, so that folders
        /// with entries get an expand mark before they are opened.
        /// </summary>
        private void treeDataVault_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            FKNode xNode = (FKNode)e.Node;
            if (null == xNode || !xNode.IsDirectory) return;

            Cursor = Cursors.WaitCursor;
            treeDataVault.BeginUpdate();

            for (int i = 0; i < xNode.Nodes.Count; i++)
            {
                FKNode xNodeChild = (FKNode)xNode.Nodes[i];
                if (xNodeChild.IsDirectory && !xNodeChild.SubDirsAdded)
                    AddSubDirs(xNodeChild);
            }

            treeDataVault.EndUpdate();
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Rebuilds the tree from the file list of the current location and computer. For a
        /// reachable Data Vault, the local copy of the list is refreshed from the vault first. An
        /// empty version store list triggers one rescan. The root SYSTEM node then gets Desktop and
        /// Documents, followed by one node per drive, Linux root or share found in the list, each
        /// filled one level deep.
        /// </summary>
        private void UpdateDisplay()
        {
            gxFileList = new SortedDictionary<string, FileListElement>(StringComparer.OrdinalIgnoreCase);

            // Load the file list for this selection
            string sFileList = "";
            treeDataVault.Nodes.Clear();
            Application.DoEvents();

            if (gbIsVersionStore)                       // Just running Filekeeper in this folder.
            {
                sFileList = Path.Combine(FKPurge.GetFKRepository(), "FileList.txt");
            }
            else
            {
                string sComputer = "";
                if (null != comboComputers.SelectedItem) sComputer = comboComputers.SelectedItem.ToString();
                // This computer's own list is stored under an empty computer name. The
                // target's path is pointed at the selected computer.
                gxTarget.PathToComputer = sComputer;
                if (sComputer == gsThisComputer)
                    sComputer = "";

                sFileList = FKTargets.FilenameForDataVault("FileList.txt.bz2", gxTarget.Name, sComputer);      // local copy on repository of DataVault
                sFileList = Path.Combine(FKPurge.GetFKRepository(), sFileList);

                if (gbDVAvailable)
                {
                    // A failed fetch is ignored, leaving whatever copy is already in the
                    // repository to be read.
                    try { FKTargets.GetFileListFile(gxTarget, "FileList.txt.bz2", sComputer); } catch { }
                }
            }

            PanelRecover.GetFileList(gxFileList, sFileList, gxTarget, false);

            // An empty version store list is rescanned once and read again.
            if (0 == gxFileList.Count && gbIsVersionStore)
            {
                string sRepairedFileStoreFolder = FKPurge.GetFKRepository();
                if(Directory.Exists(sRepairedFileStoreFolder))
                {
                    if (FKSync.RescanVault(sRepairedFileStoreFolder, gxTarget, progressBar1.ProgressBar, "FileList.txt", false, ref gbAbort))
                        PanelRecover.GetFileList(gxFileList, sFileList, gxTarget, false);
                }
            }

            FileInfo fi = new FileInfo(sFileList);
            // The label shows the list file's time, or a no-list message when the list is empty or
            // the file is absent.
            if (0 == gxFileList.Count || !fi.Exists)
            {
                if(gbIsVersionStore)
                    this.labFileListAsOf.Text = Strings.RestoreNoVSList;
                else
                    this.labFileListAsOf.Text = string.Format(Strings.RestoreNoDVList, gxTarget.Name);
            }
            else
                this.labFileListAsOf.Text = string.Format(Strings.RestoreDVList, fi.LastWriteTime);

            // These are parallel arrays of keys and elements: AddSubDirs searches the first and
            // reads the second at the same index.
            gxFileListKeys = new string[gxFileList.Keys.Count];
            gxFileList.Keys.CopyTo(gxFileListKeys, 0);
            gxFileListElements = new FileListElement[gxFileList.Values.Count];
            gxFileList.Values.CopyTo(gxFileListElements, 0);

            Application.DoEvents();
            if (gbAbort) return;

            treeDataVault.BeginUpdate();

            FKNode xLocal;
            FKNode xFilekeeperNode;
            if(gbIsVersionStore)
            {
                xFilekeeperNode = new FKNode(Branding.Repository + " - " + Strings.TargetTree_126, NODETYPE.SYSTEM);    // Local Repository
                xFilekeeperNode.ImageIndex = 2;
            }
            else
            {
                xFilekeeperNode = new FKNode(comboComputers.SelectedItem + " on " + gxTarget.Name, NODETYPE.SYSTEM);     // DV Repository
                xFilekeeperNode.ImageIndex = 5;
            }
            xFilekeeperNode.SelectedImageIndex = xFilekeeperNode.ImageIndex;
            xFilekeeperNode.sName = "";                                        // this should never trigger an online fetch
            treeDataVault.Nodes.Add(xFilekeeperNode);

            string sDesktop;
            // Desktop and Documents come first as shortcuts; the separator is added only to the
            // node name, while PathFromNode keeps the plain folder path.
            if (this.gsMyDesktopDir.Length > 0)
            {
                sDesktop = this.gsMyDesktopDir;
                if (!sDesktop.EndsWith("\\")) sDesktop = sDesktop + "\\";

                xLocal = new FKNode(sDesktop, NODETYPE.DIRECTORY);
                xLocal.ImageIndex = 0;
                xLocal.SelectedImageIndex = 1;
                xLocal.Text = frmMain.gsDesktop;
                xLocal.PathFromNode = this.gsMyDesktopDir;
                xFilekeeperNode.Nodes.Add(xLocal);
                AddSubDirs(xLocal);
            }
            string sDocs;
            if (this.gsMyDocumentsDir.Length > 0)
            {
                sDocs = this.gsMyDocumentsDir;
                if (!sDocs.EndsWith("\\")) sDocs = sDocs + "\\";

                xLocal = new FKNode(sDocs, NODETYPE.DIRECTORY);          // local dirs
                xLocal.ImageIndex = 0;
                xLocal.SelectedImageIndex = 1;
                xLocal.Text = frmMain.gsMyDocuments;
                xLocal.PathFromNode = gsMyDocumentsDir;
                xFilekeeperNode.Nodes.Add(xLocal);
                AddSubDirs(xLocal);
            }

            // Starts with a value that no path lies under, so the first element opens a root.
            // Afterwards it holds the last root added, and elements under that root are skipped,
            // because sorted order keeps each root's entries together. Example: C:\a\x, C:\b\y and
            // D:\z give two nodes, C:\ and D:\.
            string sUNCPortion = "|Disk or Share|";
            foreach (FileListElement xElement in gxFileListElements)
            {
                if (gbAbort) return;
                if (IsInFolder(xElement.DirectoryOnLocalComputer, sUNCPortion)) continue;

                sUNCPortion = xElement.Root == "/" ? "/" : xElement.DirectoryElements[0];
                // A two-character first part ending in a colon is a drive letter; its display name
                // is taken from the shell when the call succeeds.
                if (sUNCPortion == "/" || sUNCPortion.Length == 2 && sUNCPortion[1] == ':')     // local drives, or Linux's root
                {
                    sDocs = sUNCPortion == "/" ? "/" : sUNCPortion + "\\";
                    xLocal = new FKNode(sDocs, NODETYPE.DIRECTORY);          // local dirs
                    xLocal.ImageIndex = 3;
                    xLocal.SelectedImageIndex = xLocal.ImageIndex;
                    SHFILEINFO shinfo = new SHFILEINFO();
                    if (IntPtr.Zero != frmControlPanel.SHGetFileInfo(sDocs, FILE_ATTRIBUTE.NORMAL, ref shinfo,
                        (uint)Marshal.SizeOf(shinfo), SHGFI.DISPLAYNAME))
                    {
                        xLocal.Text = shinfo.szDisplayName;
                    }
                }
                else
                {
                    xLocal = new FKNode(sUNCPortion, NODETYPE.DIRECTORY);          // shares
                    xLocal.ImageIndex = 6;
                    xLocal.SelectedImageIndex = xLocal.ImageIndex;
                    // The share node keeps the bare name, while the tracked root gains a leading
                    // double backslash so that later elements under the same share are recognized.
                    sUNCPortion = "\\\\" + sUNCPortion;
                }

                xFilekeeperNode.Nodes.Add(xLocal);
                AddSubDirs(xLocal);
            }  

            // The root is expanded and selected, which runs AfterSelect to reset the status line
            // and the buttons.
            xFilekeeperNode.Expand();
            treeDataVault.EndUpdate();
            treeDataVault.SelectedNode = xFilekeeperNode;
        }
        /// <summary>
        /// For the first browse window of this PanelRecover, the form shows itself and rescans the
        /// selected location. The flag on the caller keeps later windows from rescanning again.
        /// </summary>
        private void RecoverBrowse_Load(object sender, EventArgs e)
        {
            if (frmPanelRecover.gbVersionStoreRescanned) return;

            this.Visible = true;                // so far all these images are getting brought up "behind" the control panel.

            btnUpdateFileList_Click(null, null);
            frmPanelRecover.gbVersionStoreRescanned = true;
        }
    }
}
