/*
 * A WinForms dialog that measures the disk space taken by the folder from FKPurge.GetFKRepository,
 * shows it beside the volume's size and free space, and then lets the user delete the stored files
 * or keep them. On load, RefreshRepository reads the volume figures, and RepositorySpace walks the
 * folder tree, collecting FileInfo objects into gaxFiles and adding cluster-rounded sizes to
 * gxStats. RepositoryDisplay updates the labels at a limited rate and pumps messages, so a Cancel
 * click can set bClosing during either pass. The delete handler goes through the same gaxFiles
 * list, then removes the remaining subfolders and the root folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvviRix;

namespace FKUtility
{
	public class DeleteRepository : Form
	{

		/// <summary>
		/// Returns the space allocated on disk, which for compressed or sparse files can be smaller
		/// than the file's length.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="GetCompressedFileSize")]
		static extern uint GetCompressedFileSize(string lpFileName, IntPtr lpFileSizeHigh);

		/// <summary>
		/// The call returns a uint, but RepositorySpace stores it in a long before comparing; the
		/// widened value still equals this constant, so the test holds.
		/// </summary>
		const uint INVALID_FILE_SIZE = 0xFFFFFFFF;

		/// <summary>
		/// The results are in clusters and sectors; RefreshRepository multiplies them out to get
		/// bytes.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		static extern bool GetDiskFreeSpace(string lpRootPathName,out uint lpSectorsPerCluster,
		  out uint lpBytesPerSector,out uint lpNumberOfFreeClusters,out uint lpTotalNumberOfClusters);


		/// <summary>
		/// Both fields are replaced on every RefreshRepository call and then shared by the scan,
		/// the summary text and the delete loop.
		/// </summary>
		RepositoryStats gxStats = new RepositoryStats();
		List<FileInfo> gaxFiles = new List<FileInfo>();

		IContainer components;
		Label label1;
		Label labRepository;
		ProgressBar progressRepository;
		Label labFreeSpace;
		Label labFKSpaceUsed;
		Label labDiskSize;
		Label label27;
		Label label26;
		Label label25;
		Button btnCancel;
		GroupBox groupBox1;
		Label labSummary;
		Button btnDeleteFiles;
		Button btnKeepFiles;
		Label labOperation;


		public DeleteRepository()
		{
			InitializeComponent();
			Icon = Branding.Logo;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Must run before the delete handler, because it fills gaxFiles, which the delete loop
		/// walks. Each early return leaves the list and totals empty.
		/// </summary>
		private void RefreshRepository()
		{
			gxStats = new RepositoryStats();
			gaxFiles = new List<FileInfo>();

			String sRepository = FKPurge.GetFKRepository();
			labRepository.Text = sRepository;
			this.labOperation.Text = Form1.rmStrings.GetString("ComputingSize");

			// Only a drive-letter path (or on Linux an absolute path) works here, since its root is
			// passed to GetDiskFreeSpace.
			if ((sRepository.Length < 3 || sRepository[1] != ':' || sRepository[2] != '\\') && !sRepository.StartsWith("/"))
			{
				MessageBox.Show("Internal error on repository: " + sRepository);
				return;
			}

			uint iSectorsPerCluster;
			uint iBytesPerSector;
			uint iFreeClusters;
			uint iTotalClusters;

			if (!GetDiskFreeSpace(Path.GetPathRoot(sRepository), out iSectorsPerCluster, out iBytesPerSector,
				out iFreeClusters, out iTotalClusters))
			{
				MessageBox.Show("GetDiskFreeSpace failed: " + sRepository);
				return;
			}

			// A cluster size of 8 sectors at 512 bytes gives 4096 bytes.
			gxStats.iBytesPerCluster = (int)(iSectorsPerCluster * iBytesPerSector);
			// uint times int widens to long, so large volumes do not wrap: 1,000,000 clusters at
			// 4096 bytes is 4,096,000,000.
			gxStats.lVolumeSize = iTotalClusters * gxStats.iBytesPerCluster;
			gxStats.lFreeSpace = iFreeClusters * gxStats.iBytesPerCluster;

			labDiskSize.Text = FKFilename.FormatSize( gxStats.lVolumeSize );
			// With 250,000,000,000 bytes free of 1,000,000,000,000, this gives 25.0.
			double dPct = (double) gxStats.lFreeSpace / (double) gxStats.lVolumeSize * 100;
			labFreeSpace.Text = FKFilename.FormatSize( gxStats.lFreeSpace ) +
				" (" + dPct.ToString("N1") + "%)";

			// If the folder does not exist there is nothing to measure, so zero is shown and the
			// dialog closes.
			if (!Directory.Exists(sRepository))
			{
				labFKSpaceUsed.Text = "0 KB (0.00%)";
				Close();
				return;
			}

			progressRepository.Value = 0;
			// Starts at 1 so the extra step from the final display below still fits.
			progressRepository.Maximum = 1;
			try
			{
				string[] asLevel0 = Directory.GetDirectories(sRepository);
				foreach (string sDirLevel0 in asLevel0)
				{
					string[] asLevel1 = Directory.GetDirectories(sDirLevel0, "??");
					progressRepository.Maximum += asLevel1.Length;
				}
			}
			catch
			{
				// ignore any error
			}
			progressRepository.Visible = true;

			// MinValue makes the first RepositoryDisplay call redraw at once.
			DateTime dLast = DateTime.MinValue;
			int iLevel = 1;

			RepositorySpace(sRepository, gxStats, ref dLast, iLevel);
			// MinValue forces a redraw past the throttle so the last total always shows.
			RepositoryDisplay(gxStats, DateTime.MinValue, 3);

			// With nothing stored there is nothing to offer, so the dialog closes.
			if (gaxFiles.Count == 0 && gxStats.lSpaceUsedByVersions == 0)
			{
				Close();
			}

			progressRepository.Value = 0;
		}

		/// <summary>
		/// Depth-first walk. An exception in a folder silently skips the rest of that folder and
		/// its subfolders, but totals added so far stay. Files are listed before their sizes are
		/// read, so a later failure does not drop them from gaxFiles.
		/// </summary>
		private void RepositorySpace(String sDir, RepositoryStats xStats, ref DateTime dLast, int iLevel)
		{
			if (bClosing)
			{
				return;
			}
			try
			{
				DirectoryInfo xDir = new DirectoryInfo(sDir);
				FileInfo[] asFIs = xDir.GetFiles();
				gaxFiles.AddRange(asFIs);

				foreach (FileInfo xFileInfo in asFIs)
				{
					// With no high-word pointer only the low 32 bits of the on-disk size come
					// back, and 0xFFFFFFFF marks a failed call; such files add nothing to the
					// total.
					long lStorageSize = GetCompressedFileSize(xFileInfo.FullName, System.IntPtr.Zero);

					if (lStorageSize != INVALID_FILE_SIZE)
					{
						// round up to whole clusters
						lStorageSize = (lStorageSize + xStats.iBytesPerCluster - 1) /
							xStats.iBytesPerCluster * xStats.iBytesPerCluster;
						xStats.lSpaceUsedByVersions += lStorageSize;
					}
				}
				// The level is passed on, so only folders at the counted depth move the bar.
				dLast = RepositoryDisplay(xStats, dLast, iLevel);

				string[] asSubDirs = Directory.GetDirectories(sDir);
				foreach (string sSubDir in asSubDirs)
				{
					RepositorySpace(sSubDir, xStats, ref dLast, iLevel + 1);
				}
			}
			catch
			{
				// ignore
			}
		}

		private DateTime RepositoryDisplay(RepositoryStats xStats, DateTime dLast, int iLevel)
		{
			// The root is level 1, so level 3 covers the two-character folders counted for
			// Maximum; the bar moves once per such folder.
			if (iLevel == 3 && progressRepository.Value < progressRepository.Maximum)
			{
				progressRepository.Value++;
			}
			return RepositoryDisplay(xStats, dLast);
		}

		/// <summary>
		/// Returns the time of the last redraw, and callers pass it back in, which lets the
		/// throttle work across calls.
		/// </summary>
		private DateTime RepositoryDisplay(RepositoryStats xStats, DateTime dLast)
		{
			// Redraws at most every 100 ms. DoEvents lets a Cancel click run between files, which
			// sets bClosing and stops both the scan and the delete loop.
			if (DateTime.Now < dLast.AddMilliseconds(100))
			{
				return dLast;
			}
			dLast = DateTime.Now;
			double dPctFK = (double) xStats.lSpaceUsedByVersions / (double) xStats.lVolumeSize * 100;
			labFKSpaceUsed.Text = String.Format("{0} ({1} %)", FKFilename.FormatSize(xStats.lSpaceUsedByVersions),
				dPctFK.ToString("N2"));
			Application.DoEvents();
			return dLast;
		}

		/// <summary>
		/// Sets the flag before closing, so a scan or delete loop still running under DoEvents
		/// stops at its next check.
		/// </summary>
		void btnCancel_Click(object sender, EventArgs e)
		{
			bClosing = true;
			Close();
		}

		/// <summary>
		/// The form is made visible before the synchronous scan, so the progress bar and labels can
		/// be seen while it runs. The summary takes the path, the size, the file count and the
		/// product name as format arguments.
		/// </summary>
		private void DeleteRepository_Load(object sender, EventArgs e)
		{
			Visible = true;
			Focus();
			RefreshRepository();
			string sMessage = String.Format(Form1.rmStrings.GetString("DeleteRepository"), labRepository.Text, 
				FKFilename.FormatSize(gxStats.lSpaceUsedByVersions), gaxFiles.Count.ToString("N0"),
				Branding.ShortProductName);

			labSummary.Text = sMessage;
			btnCancel.Enabled = false;
			btnDeleteFiles.Enabled = true;
			btnKeepFiles.Enabled = true;
			labOperation.Visible = false;
		}

		/// <summary>
		/// Read at the start of RepositorySpace and on every pass of the delete loop.
		/// </summary>
		bool bClosing = false;

		private void btnDeleteFiles_Click(object sender, EventArgs e)
		{
			btnDeleteFiles.Enabled = false;
			btnKeepFiles.Enabled = false;
			btnCancel.Enabled = true;
			labOperation.Text = Form1.rmStrings.GetString("DeletingFiles");
			labOperation.Visible = true;
			DateTime dLast = DateTime.MinValue;

			// A mirrored bar with swapped colors shows the store draining.
			progressRepository.RightToLeft = RightToLeft.Yes;
			progressRepository.RightToLeftLayout = true;
			Color clrSaved = progressRepository.BackColor;
			progressRepository.BackColor = progressRepository.ForeColor;
			progressRepository.ForeColor = clrSaved;
			// The extra step leaves room for the bar to reach its end once every listed file has
			// been visited.
			progressRepository.Maximum = gaxFiles.Count + 1;
			progressRepository.Value = 0;

			foreach (FileInfo xFileInfo in gaxFiles)
			{
				if (bClosing)
				{
					break;
				}
				try
				{
					// Moves before the existence check, so files already gone still count.
					progressRepository.Value++;
					if (!xFileInfo.Exists)
					{
						continue;
					}
					uint uiStorageSize = GetCompressedFileSize(xFileInfo.FullName, System.IntPtr.Zero);
					// Subtracts the raw size rather than the cluster-rounded one, which is why the
					// total is set to 0 once the loop finishes.
					gxStats.lSpaceUsedByVersions -= uiStorageSize;
					xFileInfo.IsReadOnly = false;
					xFileInfo.Delete();
					// A folder is removed once its last file is gone.
					if (xFileInfo.Directory.GetFileSystemInfos().Length == 0)
					{
						xFileInfo.Directory.Delete();
					}
					dLast = RepositoryDisplay(gxStats, dLast);
				}
				catch
				{
					// ignore
				}
			}

			// After a cancel, the remaining files and folders are left in place.
			if (!bClosing)
			{
				btnCancel.Enabled = false;
				gxStats.lSpaceUsedByVersions = 0;
				dLast = DateTime.MinValue;
				RepositoryDisplay(gxStats, dLast);
				try
				{
					// The path comes from the label that RefreshRepository set.
					DirectoryInfo xRepository = new DirectoryInfo(labRepository.Text);
					// Each subfolder is deleted on its own so that one failure does not stop the
					// rest.
					DirectoryInfo[] axSubDirs = xRepository.GetDirectories("*", SearchOption.AllDirectories);
					foreach (DirectoryInfo xSubDir in axSubDirs)
					{
						try
						{
							if (xSubDir.Exists)
							{
								xSubDir.Delete(true);
							}
						}
						catch
						{
							// ignore individual failures
						}
					}
					// The root is removed last, together with anything left inside it.
					xRepository.Delete(true);
				}
				catch
				{
					// ignore any errors
				}
			}
			Close();
		}

		/// <summary>
		/// Closes without changing any files.
		/// </summary>
		private void btnKeepFiles_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Sets up the controls. Text and layout are loaded from the form's resources, and the
		/// three button handlers and the Load handler are wired here.
		/// </summary>
		void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeleteRepository));
			this.label1 = new System.Windows.Forms.Label();
			this.labRepository = new System.Windows.Forms.Label();
			this.progressRepository = new System.Windows.Forms.ProgressBar();
			this.labFreeSpace = new System.Windows.Forms.Label();
			this.labFKSpaceUsed = new System.Windows.Forms.Label();
			this.labDiskSize = new System.Windows.Forms.Label();
			this.label27 = new System.Windows.Forms.Label();
			this.label26 = new System.Windows.Forms.Label();
			this.label25 = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.labOperation = new System.Windows.Forms.Label();
			this.labSummary = new System.Windows.Forms.Label();
			this.btnDeleteFiles = new System.Windows.Forms.Button();
			this.btnKeepFiles = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// labRepository
			// 
			resources.ApplyResources(this.labRepository, "labRepository");
			this.labRepository.Name = "labRepository";
			// 
			// progressRepository
			// 
			resources.ApplyResources(this.progressRepository, "progressRepository");
			this.progressRepository.Name = "progressRepository";
			this.progressRepository.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			// 
			// labFreeSpace
			// 
			resources.ApplyResources(this.labFreeSpace, "labFreeSpace");
			this.labFreeSpace.Name = "labFreeSpace";
			// 
			// labFKSpaceUsed
			// 
			resources.ApplyResources(this.labFKSpaceUsed, "labFKSpaceUsed");
			this.labFKSpaceUsed.Name = "labFKSpaceUsed";
			// 
			// labDiskSize
			// 
			resources.ApplyResources(this.labDiskSize, "labDiskSize");
			this.labDiskSize.Name = "labDiskSize";
			// 
			// label27
			// 
			resources.ApplyResources(this.label27, "label27");
			this.label27.Name = "label27";
			// 
			// label26
			// 
			resources.ApplyResources(this.label26, "label26");
			this.label26.Name = "label26";
			// 
			// label25
			// 
			resources.ApplyResources(this.label25, "label25");
			this.label25.Name = "label25";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.labOperation);
			this.groupBox1.Controls.Add(this.labSummary);
			this.groupBox1.Controls.Add(this.label25);
			this.groupBox1.Controls.Add(this.label26);
			this.groupBox1.Controls.Add(this.label27);
			this.groupBox1.Controls.Add(this.progressRepository);
			this.groupBox1.Controls.Add(this.labFreeSpace);
			this.groupBox1.Controls.Add(this.labDiskSize);
			this.groupBox1.Controls.Add(this.labFKSpaceUsed);
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// 
			// labOperation
			// 
			resources.ApplyResources(this.labOperation, "labOperation");
			this.labOperation.Name = "labOperation";
			// 
			// labSummary
			// 
			resources.ApplyResources(this.labSummary, "labSummary");
			this.labSummary.Name = "labSummary";
			// 
			// btnDeleteFiles
			// 
			resources.ApplyResources(this.btnDeleteFiles, "btnDeleteFiles");
			this.btnDeleteFiles.Name = "btnDeleteFiles";
			this.btnDeleteFiles.UseVisualStyleBackColor = true;
			this.btnDeleteFiles.Click += new System.EventHandler(this.btnDeleteFiles_Click);
			// 
			// btnKeepFiles
			// 
			resources.ApplyResources(this.btnKeepFiles, "btnKeepFiles");
			this.btnKeepFiles.Name = "btnKeepFiles";
			this.btnKeepFiles.UseVisualStyleBackColor = true;
			this.btnKeepFiles.Click += new System.EventHandler(this.btnKeepFiles_Click);
			// 
			// DeleteRepository
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.btnKeepFiles);
			this.Controls.Add(this.btnDeleteFiles);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.labRepository);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DeleteRepository";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.DeleteRepository_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
