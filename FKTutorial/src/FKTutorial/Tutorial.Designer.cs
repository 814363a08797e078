using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Resources;

namespace FKTutorial 
{
	partial class Tutorial : System.Windows.Forms.Form 
    {
		private IContainer components;
        private WebBrowser Browser;
        private Button SkipButton;
        private Button NextButton;
        private Button BackButton;
        private Button PlayButton;
        private Timer PlayTimer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		private void InitializeComponent() 
        {
			this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Tutorial));
			this.Browser = new System.Windows.Forms.WebBrowser();
			this.SkipButton = new System.Windows.Forms.Button();
			this.NextButton = new System.Windows.Forms.Button();
			this.BackButton = new System.Windows.Forms.Button();
			this.PlayButton = new System.Windows.Forms.Button();
			this.PlayTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			resources.ApplyResources(this.Browser, "Browser");
			this.Browser.MinimumSize = new System.Drawing.Size(20, 20);
			this.Browser.Name = "Browser";
			resources.ApplyResources(this.SkipButton, "SkipButton");
			this.SkipButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.SkipButton.Name = "SkipButton";
			this.SkipButton.UseVisualStyleBackColor = true;
			this.SkipButton.Click += new System.EventHandler(this.SkipButton_Click);
			resources.ApplyResources(this.NextButton, "NextButton");
			this.NextButton.Name = "NextButton";
			this.NextButton.UseVisualStyleBackColor = true;
            this.NextButton.Click += new System.EventHandler(this.NextButton_Click);
			resources.ApplyResources(this.BackButton, "BackButton");
			this.BackButton.Name = "BackButton";
			this.BackButton.UseVisualStyleBackColor = true;
			this.BackButton.Click += new System.EventHandler(this.BackButton_Click);
			resources.ApplyResources(this.PlayButton, "PlayButton");
			this.PlayButton.Name = "PlayButton";
			this.PlayButton.UseVisualStyleBackColor = true;
			this.PlayButton.Click += new System.EventHandler(this.PlayButton_Click);
			this.PlayTimer.Tick += new System.EventHandler(this.PlayTimer_Tick);
			this.AcceptButton = this.NextButton;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.SkipButton;
			this.Controls.Add(this.PlayButton);
			this.Controls.Add(this.BackButton);
			this.Controls.Add(this.NextButton);
			this.Controls.Add(this.SkipButton);
			this.Controls.Add(this.Browser);
			this.KeyPreview = true;
			this.Name = "Tutorial";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Tutorial_KeyDown);
			this.Load += new System.EventHandler(this.Tutorial_Load);
			this.ResumeLayout(false);
		}
    }
}
