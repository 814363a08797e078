/*
 * Copies a list of FileListElement entries to their destinations and shows per-file progress,
 * overall progress and elapsed time. The constructor checks that the list is non-empty and that
 * every element shares one target, or that none has a target. It also keeps the designer label
 * texts as format strings. All copying runs inside the Load handler on the UI thread.
 * UpdateProgress calls Application.DoEvents, which lets Cancel clicks and the 200 ms timer ticks
 * run between steps. When the loop ends, a finally block stops the timer, disconnects the share
 * only if Load connected it, and relabels Cancel as Close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using EvviRix;

namespace FKControlPanel
{
    /// <summary>
    /// Dialog window that reports File Recovery progress
    /// </summary>
    public class frmRecoverProgress : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar progressFile;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label labCurrentFile;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label txtAllFiles;
        private System.Windows.Forms.ProgressBar progressOverall;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label labElapsedTime;
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Kept from the caller but not read anywhere in this class.
        /// </summary>
        private frmControlPanel         frmMain;
        private List<FileListElement>   gaxElements;
        private FileListElement         gxCurrentElement;
        private DateTime                gdStartTime;
        private FKTarget                gxTarget;
        private bool                    gbAbort;
        private string                  gsAllFilesFormat;
        private string                  gsElapsedFormat;

        #region "Initialization"

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmRecoverProgress));
            this.progressFile = new System.Windows.Forms.ProgressBar();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labCurrentFile = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.txtAllFiles = new System.Windows.Forms.Label();
            this.progressOverall = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.labElapsedTime = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressFile
            // 
            resources.ApplyResources(this.progressFile, "progressFile");
            this.progressFile.Name = "progressFile";
            this.progressFile.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labCurrentFile);
            this.groupBox1.Controls.Add(this.progressFile);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // labCurrentFile
            // 
            resources.ApplyResources(this.labCurrentFile, "labCurrentFile");
            this.labCurrentFile.Name = "labCurrentFile";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.txtAllFiles);
            this.groupBox2.Controls.Add(this.progressOverall);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // txtAllFiles
            // 
            resources.ApplyResources(this.txtAllFiles, "txtAllFiles");
            this.txtAllFiles.Name = "txtAllFiles";
            // 
            // progressOverall
            // 
            resources.ApplyResources(this.progressOverall, "progressOverall");
            this.progressOverall.Name = "progressOverall";
            this.progressOverall.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // labElapsedTime
            // 
            resources.ApplyResources(this.labElapsedTime, "labElapsedTime");
            this.labElapsedTime.Name = "labElapsedTime";
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // frmRecoverProgress
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.labElapsedTime);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmRecoverProgress";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmRecoverProgress_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        public frmRecoverProgress(frmControlPanel frmMainCaller,
            List<FileListElement> axElements)
        {
            InitializeComponent();
            frmMain = frmMainCaller;
            Icon = Branding.Logo;
            
            /// NOTE: All elements in axElements must share the same target
            ///       object (or all have none).

            if (axElements.Count == 0)
            {
                throw new ArgumentException(
                    "INTERNAL ERROR -- Empty list of elements in frmRecoverProgress");
            }
            // The list is held by reference, not copied; progressOverall.Maximum is sized from its
            // count on the next lines.
            gaxElements = axElements;

            progressFile.Value = 0;
            progressFile.Maximum = 1;
            progressOverall.Value = 0;
            progressOverall.Step = 1;
            progressOverall.Maximum = gaxElements.Count;
            // The first element's target becomes the reference value that every other element is
            // compared against.
            gxTarget = axElements[0].Target;

            // Both targets null is accepted and skipped. Exactly one null throws. Otherwise the
            // targets are compared with Equals, so the null checks above keep Equals from being
            // called on a null.
            foreach (FileListElement el in gaxElements)
            {
                if (el.Target != null || gxTarget != null)
                {
                    if ((el.Target == null && gxTarget != null) ||
                        (el.Target != null && gxTarget == null))
                    {
                        throw new ArgumentException(
                            "INTERNAL ERROR -- Inconsistent elements in frmRecoverProgress");
                    }
                    if (!el.Target.Equals(gxTarget))
                    {
                        throw new ArgumentException(
                            "INTERNAL ERROR -- Inconsistent elements in frmRecoverProgress");
                    }
                }
            }

            // These must be read before the first UpdateProgress call overwrites the label texts.
            // The all-files text is used with three placeholders (done, total, percent) and the
            // elapsed text with one.
            gsAllFilesFormat = txtAllFiles.Text;
            gsElapsedFormat = labElapsedTime.Text;

            gxCurrentElement = null;
            // Set here only so the constructor's first UpdateProgress has a start time; Load sets
            // it again once copying really starts.
            gdStartTime = DateTime.Now;
            UpdateProgress();
        }

        #endregion

        #region Helpers (local)

        /// <summary>
        /// Refreshes all three labels from the progress bars, the start time and the current
        /// element, then pumps pending window messages.
        /// </summary>
        private void UpdateProgress()
        {
            TimeSpan           span;
            double             fPercent;

            span = (DateTime.Now - gdStartTime);
            // For a span under one day, TimeSpan.ToString gives hh:mm:ss followed by fractions, so
            // the first 8 characters keep only the whole seconds; for example 00:01:05.1234567
            // becomes 00:01:05.
            labElapsedTime.Text = string.Format(gsElapsedFormat,
                span.ToString().Substring(0, 8));

            // Maximum is the element count, which the constructor guarantees is at least 1, so
            // this never divides by zero; with Value 3 and Maximum 8 the percentage is 37.5.
            fPercent = ((double) progressOverall.Value * 100d / (double) progressOverall.Maximum);
            txtAllFiles.Text = string.Format(gsAllFilesFormat,
                progressOverall.Value.ToString("N0"),
                gaxElements.Count.ToString("N0"), fPercent.ToString("N1"));

            if (gxCurrentElement == null)
            {
                labCurrentFile.Text = "";
            }
            else
            {
                labCurrentFile.Text = gxCurrentElement.DestFilename;
            }
            // Without this call, the Cancel button and timer1 would get no messages while Load's
            // copy loop holds the UI thread.
            Application.DoEvents();
            return;
        }

        #endregion

        #region "Window Events"

        /// <summary>
        /// Sets the flag checked at the top of each loop pass and also flags the element being
        /// copied, so both the loop and that element's copy are asked to stop.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            gbAbort = true;
            if (gxCurrentElement != null)
            {
                gxCurrentElement.AbortOFPCopy = true;
            }
            Close();
        }

        private void frmRecoverProgress_Load(object sender, EventArgs e)
        {
            btnCancel.Text = Strings.RecoverProgress_Cancel;
            
            // Load runs before the form is shown, so the form is made visible here so the user can
            // watch the long loop below.
            Visible = true;
            gdStartTime = DateTime.Now;
            gbAbort = false;
            bool bAlreadyConnected = false;

            if (gxTarget != null)
            {
                // Records whether the share was already connected, so the finally block
                // disconnects only a connection made here.
                bAlreadyConnected = gxTarget.bShareConnected;
                try
                {
                    gxTarget.ConnectUNC(Handle, true);
                }
                catch (Exception ex)
                {
                    // The error message names the first element because all elements share the
                    // same target.
                    string sFilename = gaxElements[0].Filename;
                    MessageBox.Show(this, string.Format(
                        Strings.Restore_Failed, sFilename, ex.Message),
                        Strings.Restore_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }
            }

            timer1.Interval = 200;
            timer1.Enabled = true;

            try
            {
                /// For each backup file to recover...
                foreach (FileListElement el in gaxElements)
                {
                    // The abort flag is checked only between elements; an element already in
                    // progress relies on its own AbortOFPCopy flag.
                    if (gbAbort)
                        break;

                    gxCurrentElement = el;
                    // The element is given the per-file bar, which is reset to 0 of 1 for each new
                    // element.
                    el.OFPProgressBar = progressFile;
                    progressFile.Value = 0;
                    progressFile.Maximum = 1;

                    /// Files that do not need to be physically restored
                    if (el.SkipCopy)
                    {
                        // Skipped elements still advance the overall bar, so the count reaches
                        // Maximum even when nothing is copied.
                        UpdateProgress();
                        progressOverall.PerformStep();
                        continue;
                    }

                    /// Make sure destination is available...
                    try
                    {
                        // Errors while deleting are ignored, so any problem with the destination
                        // shows up as a CopyTo failure instead.
                        if (File.Exists(el.DestFilename))
                            File.Delete(el.DestFilename);
                    }
                    catch { }

                    UpdateProgress();
                    
                    /// Copy from source to end destination path
                    try
                    {
                        el.CopyTo();
                    }
                    catch (Exception ex)
                    {
                        // The user is asked whether to continue only if more elements follow. With
                        // Maximum 5 and Value 3, 3+1 < 5, so the user is asked. With Value 4 (the
                        // last element), the user only sees an OK message.
                        if (progressOverall.Value + progressOverall.Step <
                            progressOverall.Maximum)
                        {
                            string sWarning = string.Format(Strings.RecoverProgress_Failed_Ask,
                                el.DestFilename, ex.Message);

                            DialogResult res = MessageBox.Show(this, sWarning,
                                Strings.RecoverProgress_Failed2, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                            if (res != DialogResult.Yes)
                            {
                                // Answering anything but Yes leaves the loop without counting this
                                // element in the overall bar.
                                break;
                            }
                        }
                        else
                        {
                            string sWarning = string.Format(Strings.RecoverProgress_Failed,
                                el.DestFilename, ex.Message);

                            MessageBox.Show(this, sWarning,
                                Strings.RecoverProgress_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    // A failed element that the user chose to continue past is still counted as
                    // done.
                    progressOverall.PerformStep();
                }
            }
            finally
            {
                timer1.Enabled = false;
                if (gxTarget != null &&
                    !bAlreadyConnected)
                {
                    gxTarget.DisconnectUNC();
                }
                btnCancel.Text = Strings.RecoverProgress_Close;
                // Clearing the current element makes the final UpdateProgress blank the file
                // label.
                gxCurrentElement = null;
                UpdateProgress();
            }
            return;
        }

        #endregion

        /// <summary>
        /// Fires every 200 ms while the loop runs, but only when messages are pumped, such as
        /// inside UpdateProgress.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            UpdateProgress();
        }
    }

}
