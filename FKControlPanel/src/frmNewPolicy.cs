using System;
using System.Drawing;
using System.Windows.Forms;

namespace FKControlPanel
{
	/// <summary>
	/// Asks which kind of policy to add: OK for a continuous policy, Yes for an open file policy.
	/// </summary>
	public class frmNewPolicy : FKDialog
	{
		RadioButton radContinuous = new RadioButton();
		RadioButton radOpenFile = new RadioButton();

		public frmNewPolicy(frmControlPanel frmMain)
			: base(EvviRix.Branding.ShortProductName, 300, 120)
		{
			radContinuous.Text = Strings.PanelPolicies_Continuous;
			radContinuous.SetBounds(16, 12, 270, 24);
			radContinuous.Checked = true;
			radOpenFile.Text = Strings.PanelPolicies_OpenFile;
			radOpenFile.SetBounds(16, 40, 270, 24);
			Controls.AddRange(new Control[] { radContinuous, radOpenFile });
			AddOKCancel((s, e) => DialogResult = radOpenFile.Checked ? DialogResult.Yes : DialogResult.OK);
		}
	}
}
