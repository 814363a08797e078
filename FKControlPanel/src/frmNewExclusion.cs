using System;
using System.Windows.Forms;
using EvviRix;

namespace FKControlPanel
{
	/// <summary>
	/// The exclusion dialog for a new exclusion: OK when the user saved a valid pattern into it.
	/// </summary>
	public class frmNewExclusion : frmAddExclusion
	{
		frmControlPanel frmMain;

		public frmNewExclusion(frmControlPanel frmMainForm, FKPattern xExclusion)
			: base(frmMainForm, xExclusion)
		{
			frmMain = frmMainForm;
		}

		public new DialogResult ShowDialog(IWin32Window owner)
		{
			// frmAddExclusion sets the flag only when it saved the pattern.
			frmMain.gbUpdateTargets = false;
			base.ShowDialog(owner);
			return frmMain.gbUpdateTargets ? DialogResult.OK : DialogResult.Cancel;
		}
	}
}
