/*
 * Starts a copy of the files checked on the confirm page to the selected targets, then polls its
 * progress on a timer. PanelEnter builds the file list and target IDs, starts the copy and enables
 * timer1. Each tick reads the shared xCopy object into the bar and labels until it reports
 * completion, then enables Next. Back and Next stay off while copying. A start failure or a tick
 * exception re-enables Next so the wizard can move on, and Dispose raises the abort flag on any
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EvviRix;

namespace FKConfig
{
	/// <summary>
	/// Copies the files checked on the confirm page to the selected backup locations, through the
	/// service's FKSyncIpc, and shows its progress; Next, once it ended, goes to the last page.
	/// </summary>
	public class PanelCopyProgress2 : ConfigPanel
	{
		private System.Windows.Forms.Label labCurrentFile;
		private System.Windows.Forms.Label labProgress;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;
		private FKSyncIpcProgress xCopy;

		public PanelCopyProgress2(frmFKConfig frmCaller) : base(frmCaller)
		{
			InitializeComponent();
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.btnNext.Enabled = false;
			frmMain.btnBack.Enabled = false;
			frmMain.labTitle.Text = Strings.PanelCopyProgress2_Title;
			frmMain.labSubtitle.Text = Strings.PanelCopyProgress2_Subtitle;
			labCurrentFile.Text = "";
			labProgress.Text = "";
			try
			{
				// Any exception here, including one from building the lists, reaches the catch,
				// which shows the message and leaves the timer off.
				xCopy = new FKSyncIpc().Start(CopyList(frmMain.PanelCopyConfirm.gaCopyFiles), SelectedTargets(frmMain.axTargets));
				timer1.Enabled = true;
			}
			catch (Exception exc)
			{
				labProgress.Text = exc.Message;
				MessageBox.Show(Strings.PanelCopyProgress2_Failed + exc.Message, Strings.PanelCopyProgress2_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
				frmMain.btnNext.Enabled = true;
			}
		}

		/// <summary>
		/// The checked files, each as an entry of a file list: "O|" for an open file, else "C|".
		/// </summary>
		public static List<string> CopyList(CopyToTargetsFile[] aFiles)
		{
			List<string> asFiles = new List<string>();
			foreach (CopyToTargetsFile xFile in aFiles)
			{
				if (xFile.nodeNode != null && xFile.nodeNode.Checked)
				{
					// Files whose tree node is null are skipped. For example, a file named x with
					// IsOFP true becomes "O|x".
					asFiles.Add((xFile.IsOFP ? "O|" : "C|") + xFile.sFilename);
				}
			}
			return asFiles;
		}

		public static int[] SelectedTargets(FKTarget[] axTargets)
		{
			List<int> aiTargets = new List<int>();
			foreach (FKTarget targ in axTargets)
			{
				if (targ.IsOptionSet(FKTargets.TARGET_OPTIONS.SELECTED))
				{
					aiTargets.Add(targ.TargetID);
				}
			}
			return aiTargets.ToArray();
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			try
			{
				// Asks the copy to abort once the main form has been disposed.
				xCopy.gbAbort = frmMain.IsDisposed;
				// Maximum is at least 1, so a zero-file copy still gives a valid bar, and Value is
				// clamped: 7 done of 5 total shows 5.
				progressBar1.Maximum = (int)Math.Max(1, xCopy.iTotalFiles);
				progressBar1.Value = (int)Math.Min(xCopy.iFilesDone, progressBar1.Maximum);
				labCurrentFile.Text = xCopy.gsCurrentFile;
				if (!xCopy.gbComplete)
				{
					return;
				}
				timer1.Enabled = false;
				progressBar1.Value = progressBar1.Maximum;
				labProgress.Text = xCopy.gsResult;
				// A warning appears when the copy failed or reported any error text.
				if (!xCopy.gbResult || xCopy.gsErrors.Length > 0)
				{
					MessageBox.Show(xCopy.gsResult + "\n\n" + xCopy.gsErrors, Strings.PanelCopyProgress2_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			catch (Exception exc)
			{
				timer1.Enabled = false;
				labProgress.Text = exc.Message;
			}
			frmMain.btnNext.Enabled = true;
		}

		public override Control PanelNext()
		{
			// Polling stops before leaving, so no tick runs against this page after the move.
			timer1.Enabled = false;
			base.PanelNext();
			return frmMain.FullDone;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (xCopy != null)
				{
					try
					{
						xCopy.gbAbort = true;
					}
					catch
					{
					}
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelCopyProgress2));
			this.labCurrentFile = new System.Windows.Forms.Label();
			this.labProgress = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			resources.ApplyResources(this.labCurrentFile, "labCurrentFile");
			this.labCurrentFile.Name = "labCurrentFile";
			resources.ApplyResources(this.labProgress, "labProgress");
			this.labProgress.Name = "labProgress";
			resources.ApplyResources(this.progressBar1, "progressBar1");
			this.progressBar1.Name = "progressBar1";
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.labProgress);
			this.Controls.Add(this.labCurrentFile);
			this.Name = "PanelCopyProgress2";
			this.ResumeLayout(false);
		}
	}
}
