/*
 * Shows a checkbox tree of every file collected by PanelCopyProgress, grouped by drive and
 * directory, before the copy to the selected Data Vaults. It keeps a running count and byte total
 * of the checked files. PanelEnter turns the prefixed file list into gaCopyFiles once, then builds
 * directory nodes on a first pass and file nodes with sizes on a second. During the second pass it
 * yields to the message loop at most every 100 ms to update a progress bar. FindDir and AddDirNode
 * recursively create missing directory nodes beneath a drive node. Check events keep
 * giFilesSelected and giTotalSize in step with the tree. UpdateSelected shows both totals and
 * enables Next only when building has finished and at least one file is checked.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

using EvviRix;
using FKEncryption;
using Settings;

namespace FKConfig {
    public class PanelCopyConfirm : ConfigPanel {
        private System.Windows.Forms.Label labSelectedTotals;
        private System.Windows.Forms.Label labConfirmHeading;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.TreeView treeView1;

        // Required designer variable.
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Sum of the Size of every checked file node, changed together with giFilesSelected.
        /// </summary>
        private long giTotalSize;
        private int giFilesSelected;
        private int giNumTargets;
        /// <summary>
        /// True while PanelEnter builds the tree; UpdateSelected keeps Next disabled meanwhile.
        /// </summary>
        private bool gbStartup;
        /// <summary>
        /// One entry per collected file, indexed by the file node's Tag. Once filled, later visits
        /// to PanelEnter reuse it along with the existing tree.
        /// </summary>
        public CopyToTargetsFile[] gaCopyFiles = new CopyToTargetsFile[0];
        private Hashtable MappedDrives = new Hashtable();
        /// <summary>
        /// Time of the last progress refresh; starting at MinValue makes the first eligible file
        /// refresh at once.
        /// </summary>
        private DateTime dLastProgress = DateTime.MinValue;

        public PanelCopyConfirm(frmFKConfig frmCaller) : base(frmCaller) {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }
        public override Control PanelBack() {
            return frmMain.PanelAskCopy;
        }
        public override Control PanelNext() {
            // Resets PanelAskCopy's choice to background before moving on to the copy progress
            // panel.
            frmMain.PanelAskCopy.radCopyInBackground.Checked = true;
            base.PanelNext();

            return frmMain.PanelCopyProgress2;
        }
        public override void PanelEnter() {
            base.PanelEnter();

            frmMain.labTitle.Text = Strings.PanelCopyConfirm_Title;
            giNumTargets = 0;
            foreach (FKTarget targ in frmMain.axTargets) {
                if (targ.IsOptionSet(FKTargets.TARGET_OPTIONS.SELECTED)) {
                    giNumTargets++;
                }
            }
            if (giNumTargets == 0) {
                MessageBox.Show("No Data Vaults selected???", "Internal error");
                return;
            }
            // The second argument is the plural suffix: 1 target gives "", 3 targets give "s".
            labConfirmHeading.Text = string.Format(
                labConfirmHeading.Text, giNumTargets.ToString(), giNumTargets == 1 ? "" : "s");

            frmMain.labSubtitle.Text = string.Format(Strings.PanelCopyConfirm_116_109, giNumTargets.ToString(), giNumTargets == 1 ? "" : "s");

            // A non-empty gaCopyFiles means the tree was built on an earlier visit, so only the
            // headings above are refreshed.
            if (gaCopyFiles.Length > 0) {
                return;
            }
            int iFiles = frmMain.PanelCopyProgress.gaFiles.Count;
            progressBar1.Visible = true;
            progressBar1.Maximum = iFiles;
            progressBar1.Value = 0;
            giTotalSize = 0;
            giFilesSelected = 0;
            gaCopyFiles = new CopyToTargetsFile[iFiles];
            for (int i = 0; i < iFiles; i++) {
                gaCopyFiles[i].sFilename = frmMain.PanelCopyProgress.gaFiles[i];
                // Each entry carries a two-character marker: "O|" sets IsOFP and "C|" clears it.
                // Any other entry aborts with an exception.
                if (gaCopyFiles[i].sFilename.StartsWith("O|")) {
                    gaCopyFiles[i].sFilename = gaCopyFiles[i].sFilename.Replace("O|", "");
                    gaCopyFiles[i].IsOFP = true;
                } else if (gaCopyFiles[i].sFilename.StartsWith("C|")) {
                    gaCopyFiles[i].sFilename = gaCopyFiles[i].sFilename.Replace("C|", "");
                    gaCopyFiles[i].IsOFP = false;
                } else {
                    throw new ApplicationException("Not CFP or OFP??  " + gaCopyFiles[i].sFilename);
                }
            }
            treeView1.Nodes.Clear();
            FKNode nodeSystem = new FKNode(FKSync.FKLocalStringSubstitution("!My Computer!"), NODETYPE.SYSTEM);
            nodeSystem.Checked = true;
            treeView1.Nodes.Add(nodeSystem);

            // First build a FKNode by drive
            FKNode[] aDriveNodes = new FKNode[frmMain.PanelCopyProgress.gaDrives.Count];
            for (int i = 0; i < frmMain.PanelCopyProgress.gaDrives.Count; i++) {
                string sDrive = frmMain.PanelCopyProgress.gaDrives[i];
                aDriveNodes[i] = new FKNode(sDrive, NODETYPE.DIRECTORY);
                aDriveNodes[i].Checked = true;
                // A drive node's sTarget is the drive string, which is also the prefix files are
                // matched against below.
                aDriveNodes[i].sTarget = sDrive;
                nodeSystem.Nodes.Add(aDriveNodes[i]);
            }

            // Next stays disabled and the root shows a loading caption; DoEvents lets the panel
            // paint before the long loop.
            gbStartup = true;
            frmMain.btnNext.Enabled = false;
            string sOrigText = treeView1.Nodes[0].Text;

            // Add directories and files
            treeView1.Nodes[0].Text = Strings.PanelCopyConfirm_193_112;
            this.Visible = true;
            Application.DoEvents();

            // Add directories first with NO sub nodes, so they show up as collapsed
            for (int iDrv = 0; iDrv < aDriveNodes.Length; iDrv++) {
                FKNode nodeDriveBase = aDriveNodes[iDrv];
                string sDrive = nodeDriveBase.sTarget;
                string sFilename = "";
                string sDirectory = "";
                // The counter is only the pass number. Pass 0 creates directory nodes and pass 1
                // adds file nodes, so within a drive every directory exists before any file is
                // added.
                for (int cOFP = 0; cOFP < 2; cOFP++) {
                    for(int iFile = 0; iFile < gaCopyFiles.Length; iFile++) {
                        try {
                            sFilename = gaCopyFiles[iFile].sFilename;
                            // This prefix test is case-sensitive, while the drive comparison below
                            // ignores case.
                            if (!sFilename.StartsWith(sDrive)) {
                                continue;
                            }
                            sDirectory = Path.GetDirectoryName(sFilename);
                            // nodeDriveBase also caches the last directory. A file whose directory
                            // string equals the previous one reuses that node without calling
                            // FindDir, e.g. C:\a\x.txt then C:\a\y.txt.
                            if (String.Compare(sDirectory, sDrive, true) == 0) {
                                nodeDriveBase = aDriveNodes[iDrv];
                            } else if (sDirectory != nodeDriveBase.sTarget) {
                                nodeDriveBase = FindDir(sDirectory, sDrive, aDriveNodes[iDrv]);
                                Application.DoEvents();
                            }
                            // Only add nodes on the second pass
                            if (cOFP == 0) {
                                continue;
                            }
                            FKNode nodeFile = new FKNode(Path.GetFileName(sFilename), NODETYPE.FILE);
                            nodeFile.sExt = Path.GetExtension(sFilename).TrimStart(new char[] { '.' });
                            nodeFile.Checked = true;
                            nodeFile.sTarget = sFilename;
                            nodeDriveBase.Nodes.Add(nodeFile);
                            // Tag holds the index into gaCopyFiles; the check and select handlers
                            // use it to find the size.
                            nodeFile.Tag = iFile;
                            gaCopyFiles[iFile].nodeNode = nodeFile;
                            // This next block also tells us if the file exists or not
                            FileInfo FI = new FileInfo(sFilename);
                            // A missing file is still listed and counted, with size 0 and creation
                            // time MinValue.
                            if (FI.Exists) {
                                gaCopyFiles[iFile].Size = FI.Length;
                                gaCopyFiles[iFile].Created = FI.CreationTime;
                            } else {
                                gaCopyFiles[iFile].Size = 0;
                                gaCopyFiles[iFile].Created = DateTime.MinValue;
                            }
                            giFilesSelected++;
                            giTotalSize += gaCopyFiles[iFile].Size;
                        } catch {
                        }

                        // Files skipped by continue never reach this check, so refreshes happen on
                        // the second pass only. The bar, totals and message loop are refreshed at
                        // most once per 100 ms.
                        if (DateTime.Now >= dLastProgress.AddMilliseconds(100)) {
                            dLastProgress = DateTime.Now;
                            progressBar1.Value = giFilesSelected;
                            UpdateSelected();
                            Application.DoEvents();
                            // DoEvents can let the main form be disposed; building then stops at
                            // once.
                            if (frmMain.IsDisposed) {
                                // We crashed
                                return;
                            }
                        }
                    }
                }
            }

            treeView1.Nodes[0].Text = sOrigText;
            // Only the root is expanded, leaving drives and directories collapsed.
            nodeSystem.Expand();
            gbStartup = false;
            progressBar1.Visible = false;
            // gbStartup is cleared first so this call can enable Next when files are checked.
            UpdateSelected();
        }

        /// <summary>
        /// Finds or creates the parent's node through FindDir, then adds a checked node for sDir
        /// under it and returns the new node.
        /// </summary>
        private FKNode AddDirNode(string sDir, string sBaseDir, FKNode nodeBase) {
            string sParent = Path.GetDirectoryName(sDir);
            FKNode nodeDir = new FKNode(Path.GetFileName(sDir), NODETYPE.DIRECTORY);
            nodeDir.sTarget = sDir;
            nodeDir.Checked = true;
            FKNode parentNode = FindDir(sParent, sBaseDir, nodeBase);
            parentNode.Nodes.Add(nodeDir);
            return nodeDir;
        }
        /// <returns>FKNode of sDir</returns>
        private FKNode FindDir(string sDir, string sBaseDir, FKNode nodeBase) {
            // Resolves sDir by recursing up through Path.GetDirectoryName until it matches
            // sBaseDir, ignoring case, so sBaseDir must be an ancestor reached that way. For
            // C:\a\b under C:\ it resolves C:\, then finds or adds C:\a, then C:\a\b. Children are
            // matched on exact sTarget.
            if (String.Compare(sDir, sBaseDir, true) == 0) {
                return nodeBase;
            }
            string sParent = Path.GetDirectoryName(sDir);
            FKNode parentNode = FindDir(sParent, sBaseDir, nodeBase);
            foreach (FKNode node in parentNode.Nodes) {
                if (sDir == node.sTarget) {
                    return node;
                }
            }
            // Didn't find it!  Add it!
            return AddDirNode(sDir, sBaseDir, nodeBase);
        }
        private void UpdateSelected() {
            // The file count and the byte total are both shown with thousands separators; the
            // total is also shown in the form FormatSize returns.
            labSelectedTotals.Text = string.Format(Strings.PanelCopyConfirm_433_117,
                giFilesSelected.ToString("N0"), giFilesSelected == 1 ? Strings.PanelCopyConfirm_436_118 : Strings.PanelCopyConfirm_436_119,
                FKFilename.FormatSize(giTotalSize), giTotalSize.ToString("N0"));
            bool bEnabled = frmMain.btnNext.Enabled;
            frmMain.btnNext.Enabled = !gbStartup && giFilesSelected > 0;
            // Focus moves to Next only when this call is the one that enabled it, not on every
            // update.
            if (frmMain.btnNext.Enabled && !bEnabled) {
                frmMain.btnNext.Focus();
            }
        }
        /// <summary>
        /// Sets every descendant to nodeChecked and adjusts the totals only for file nodes whose
        /// state actually changes. Rechecking a partly checked directory therefore counts each file
        /// once.
        /// </summary>
        private void CheckAllChildNodes(TreeNode treeNode, bool nodeChecked) {
            foreach (FKNode node in treeNode.Nodes) {
                if (node.Checked != nodeChecked && !node.IsDirectory) {
                    int i = (int)node.Tag;
                    if (nodeChecked) {
                        giFilesSelected++;
                        giTotalSize += gaCopyFiles[i].Size;
                    } else {
                        giFilesSelected--;
                        giTotalSize -= gaCopyFiles[i].Size;
                    }
                }
                // Setting Checked here raises AfterCheck with Action Unknown, which the handler
                // ignores, so counting happens only in this method.
                node.Checked = nodeChecked;

                if (node.Nodes.Count > 0) {
                    CheckAllChildNodes(node, nodeChecked);
                }
            }
        }

        private void treeView1_AfterCheck(object sender, TreeViewEventArgs e) {
            FKNode node = ((FKNode)e.Node);

            // Programmatic changes arrive as Unknown and are ignored, so the totals are not
            // counted twice.
            if (e.Action == TreeViewAction.Unknown) {
                return;
            }
            if (node.IsDirectory || node.IsSystem) {
                if (e.Node.Nodes.Count > 0) {
                    CheckAllChildNodes(e.Node, e.Node.Checked);
                }
            } else {
                // Checking a 2,048-byte file adds 1 to the count and 2,048 to the total;
                // unchecking reverses both.
                int i = (int)node.Tag;
                if (node.Checked) {
                    giFilesSelected++;
                    giTotalSize += gaCopyFiles[i].Size;
                } else {
                    giFilesSelected--;
                    giTotalSize -= gaCopyFiles[i].Size;
                }
            }
            UpdateSelected();
        }

        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e) {
            FKNode node = ((FKNode)e.Node);

            // The default tooltip is a prefix plus the last path component; system, directory and
            // file nodes replace or extend it below.
            string sSelect = Strings.PanelCopyConfirm_516_120 + Path.GetFileName(node.sTarget);
            if (node.IsSystem) {
                sSelect = string.Format(Strings.PanelCopyConfirm_520_121, FKSync.FKLocalStringSubstitution("!My Computer!"));
            } else if (node.IsDirectory) {
                // If the directory cannot be read, the default text is kept.
                try {
                    DirectoryInfo DI = new DirectoryInfo(node.sTarget);
                    sSelect = string.Format(Strings.PanelCopyConfirm_526_122, node.sTarget, DI.CreationTime);
                } catch {
                }
            } else {
                int i = (int)node.Tag;
                // Details are added only for files with a nonzero size, which leaves out files
                // found missing while the tree was built.
                if(gaCopyFiles[i].Size > 0) {
                    sSelect += "\n" + string.Format(Strings.PanelCopyConfirm_533_123,
                        gaCopyFiles[i].Created, FKFilename.FormatSize(gaCopyFiles[i].Size), gaCopyFiles[i].Size.ToString("N0"));
                }
            }
            frmMain.toolTip1.SetToolTip(treeView1, sSelect);
        }

    #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CheckBoxes puts a box on every node; AfterCheck and AfterSelect are wired to the
        /// handlers above.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelCopyConfirm));
            this.labSelectedTotals = new System.Windows.Forms.Label();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.labConfirmHeading = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // labSelectedTotals
            // 
            resources.ApplyResources(this.labSelectedTotals, "labSelectedTotals");
            this.labSelectedTotals.Name = "labSelectedTotals";
            this.labSelectedTotals.Tag = "T";
            // 
            // treeView1
            // 
            resources.ApplyResources(this.treeView1, "treeView1");
            this.treeView1.CheckBoxes = true;
            this.treeView1.Name = "treeView1";
            this.treeView1.Tag = "HW";
            this.treeView1.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterCheck);
            this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
            // 
            // labConfirmHeading
            // 
            resources.ApplyResources(this.labConfirmHeading, "labConfirmHeading");
            this.labConfirmHeading.Name = "labConfirmHeading";
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // PanelCopyConfirm
            // 
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labSelectedTotals);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.labConfirmHeading);
            this.Name = "PanelCopyConfirm";
            this.ResumeLayout(false);

        }
    #endregion
    }
}
