using System;
using System.Windows.Forms;
using EvviRix;

namespace FKConfig
{
	/// <summary>
	/// Tests the connection to the new backup location through the service (frmWaitForTest) each
	/// time it is entered; Next is enabled only when the test passed.
	/// </summary>
	public class PanelDVTest : ConfigPanel
	{
		private System.Windows.Forms.Label labResult;

		public PanelDVTest(frmFKConfig frmCaller) : base(frmCaller)
		{
			InitializeComponent();
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.labTitle.Text = Strings.PanelDVTest_Title;
			frmMain.labSubtitle.Text = Strings.PanelDVTest_Subtitle;
			frmMain.Refresh();

			DialogResult iResult;
			do
			{
				using (frmWaitForTest frmTest = new frmWaitForTest(frmMain.gxTarget))
				{
					iResult = frmTest.ShowDialog(frmMain);
				}
			}
			while (iResult == DialogResult.Retry);
			frmMain.btnNext.Enabled = TestPassed(frmMain.gxTarget, iResult);
			labResult.Text = frmMain.btnNext.Enabled ? Strings.PanelDVTest_OK : Strings.PanelDVTest_Failed;
		}

		/// <summary>
		/// OK: the location works. Ignore: it works, but keeps no ACLs, which the target is told.
		/// Abort (an error) and Cancel (a critical failure) keep the wizard here.
		/// </summary>
		public static bool TestPassed(FKTarget xTarget, DialogResult iResult)
		{
			if (iResult == DialogResult.Ignore)
			{
				xTarget.OptionSet(FKTargets.TARGET_OPTIONS.NO_ACLS);
			}
			return iResult == DialogResult.OK || iResult == DialogResult.Ignore;
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			return frmMain.PanelDVOptions;
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelDVTest));
			this.labResult = new System.Windows.Forms.Label();
			this.SuspendLayout();
			resources.ApplyResources(this.labResult, "labResult");
			this.labResult.Name = "labResult";
			this.Controls.Add(this.labResult);
			this.Name = "PanelDVTest";
			this.ResumeLayout(false);
		}
	}
}
