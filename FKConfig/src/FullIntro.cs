/*
 * Shows the welcome page with the splash image and the product name, turns Back off on entry, and
 * sends Next to the licence page.
 */
using System;
using System.Windows.Forms;
using EvviRix;

namespace FKConfig
{
	/// <summary>
	/// The welcome page, where the full wizard begins; Next goes to the licence page.
	/// </summary>
	public class FullIntro : FullPanel
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label labWelcome;

		public FullIntro(frmFKConfig frmCaller) : base(frmCaller)
		{
			InitializeComponent();
			this.pictureBox1.Image = Branding.Splash160x320;
			this.labWelcome.Text = String.Format(this.labWelcome.Text, Branding.ShortProductName);
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			// This runs after base.PanelEnter, so Back ends up disabled whatever the base step did
			// to the buttons.
			frmMain.btnBack.Enabled = false;
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			return frmMain.PanelLicense;
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FullIntro));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.labWelcome = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			resources.ApplyResources(this.labWelcome, "labWelcome");
			this.labWelcome.Name = "labWelcome";
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.labWelcome);
			this.Controls.Add(this.pictureBox1);
			this.Name = "FullIntro";
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
