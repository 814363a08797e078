using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using EvviRix;

namespace FKControlPanel
{
	/// <summary>
	/// Asks for the policy server's address and, when bGetLicense, takes this machine's licence
	/// from it: OK when a licence came, Cancel when the user gave up.
	/// </summary>
	public class AskForFKEA : FKDialog
	{
		TextBox txtFKEA = new TextBox();
		bool gbGetLicense;
		bool gbRequired;

		public AskForFKEA(bool bGetLicense, bool bRequired)
			: base(Strings.AskForFKEA_49, 360, 90)
		{
			gbGetLicense = bGetLicense;
			gbRequired = bRequired;
			txtFKEA.SetBounds(12, 12, 336, 22);
			txtFKEA.Text = ((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "FKEA", "")) ?? "";
			Controls.Add(txtFKEA);
			AddOKCancel(btnOK_Click).Enabled = !gbRequired;
		}

		void btnOK_Click(object sender, EventArgs e)
		{
			string sMsg = "";
			Cursor = Cursors.WaitCursor;
			bool bOK = gbGetLicense ? FKEnterprise.GetLicenseKeyFromFKEA(txtFKEA.Text, out sMsg) : FKEnterprise.InitFKEA(true);
			Cursor = Cursors.Default;
			if (!bOK)
			{
				MessageBox.Show(this, Strings.AskForFKEA_50 + "\n" + sMsg, Strings.AskForFKEA_51, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
