/*
 * Shows the wizard's closing page with the splash image and a product-named message; Next hands
 * back the main form itself instead of another page.
 */
using System;
using System.Windows.Forms;
using EvviRix;

namespace FKConfig
{
	/// <summary>
	/// The last page; its Next returns the form, which ends the wizard.
	/// </summary>
	public class FullDone : FullPanel
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label labDone;

		public FullDone(frmFKConfig frmCaller) : base(frmCaller)
		{
			InitializeComponent();
			this.pictureBox1.Image = Branding.Splash160x320;
			// The designer text loaded by InitializeComponent is used as a format string, so a
			// placeholder in it receives the short product name.
			this.labDone.Text = String.Format(this.labDone.Text, Branding.ShortProductName);
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			return frmMain;
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FullDone));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.labDone = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			resources.ApplyResources(this.labDone, "labDone");
			this.labDone.Name = "labDone";
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.labDone);
			this.Controls.Add(this.pictureBox1);
			this.Name = "FullDone";
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
