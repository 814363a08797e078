/*
 * Asks whether to configure a new backup location, setting the form's title and subtitle on entry;
 * Next branches on the two radio buttons.
 */
using System;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// Asks whether to configure a new backup location now; radNoDV goes on to the copy question.
	/// </summary>
	public class PanelAskDV : ConfigPanel
	{
		public System.Windows.Forms.RadioButton radNewDV;
		public System.Windows.Forms.RadioButton radNoDV;

		public PanelAskDV(frmFKConfig frmCaller) : base(frmCaller)
		{
			InitializeComponent();
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.labTitle.Text = Strings.PanelAskDV_Title;
			frmMain.labSubtitle.Text = Strings.PanelAskDV_Subtitle;
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			// radNewDV starts checked, so Next goes to PanelDVName unless the user picks radNoDV,
			// which skips straight to PanelAskCopy.
			if (radNoDV.Checked)
			{
				return frmMain.PanelAskCopy;
			}
			return frmMain.PanelDVName;
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelAskDV));
			this.radNewDV = new System.Windows.Forms.RadioButton();
			this.radNoDV = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			this.radNewDV.Checked = true;
			resources.ApplyResources(this.radNewDV, "radNewDV");
			this.radNewDV.Name = "radNewDV";
			this.radNewDV.TabStop = true;
			resources.ApplyResources(this.radNoDV, "radNoDV");
			this.radNoDV.Name = "radNoDV";
			this.Controls.Add(this.radNewDV);
			this.Controls.Add(this.radNoDV);
			this.Name = "PanelAskDV";
			this.ResumeLayout(false);
		}
	}
}
