/*
 * Fills three text boxes from the target, and on OK writes the trimmed values back into it, marks
 * it changed and saves it through FKTargets. A failed save shows the error and keeps the dialog
 * open; a good one flags the main form and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvviRix;

namespace FKControlPanel
{
	/// <summary>
	/// Edits a backup location's name, place and user name, and saves it to the targets.
	/// </summary>
	public class frmAddTarget : FKDialog
	{
		TextBox txtName = new TextBox();
		TextBox txtUri = new TextBox();
		TextBox txtUserName = new TextBox();
		frmControlPanel frmMain;
		FKTarget xTarget;

		public frmAddTarget(frmControlPanel frmMainForm, FKTarget xTargetIn)
			: base(xTargetIn.ToString(), 420, 140)
		{
			frmMain = frmMainForm;
			xTarget = xTargetIn;
			txtName.SetBounds(12, 12, 396, 22);
			txtName.Text = xTarget.Name;
			txtUri.SetBounds(12, 40, 396, 22);
			// A target without a parsed Uri shows its raw UriString, so text that never parsed is
			// not lost.
			txtUri.Text = xTarget.Uri == null ? xTarget.UriString : xTarget.Uri.OriginalString;
			txtUserName.SetBounds(12, 68, 396, 22);
			txtUserName.Text = xTarget.UserName;
			Controls.AddRange(new Control[] { txtName, txtUri, txtUserName });
			AddOKCancel(btnOK_Click);
		}

		void btnOK_Click(object sender, EventArgs e)
		{
			Uri xUri;
			// An empty name or a place that is not an absolute URI leaves the dialog open, with no
			// message.
			if (txtName.Text.Trim().Length == 0 || !Uri.TryCreate(txtUri.Text.Trim(), UriKind.Absolute, out xUri))
				return;
			xTarget.Name = txtName.Text.Trim();
			xTarget.Uri = xUri;
			xTarget.UserName = txtUserName.Text.Trim();
			xTarget.OptionSet(FKTargets.TARGET_OPTIONS.CHANGED);
			if (!FKTargets.SaveTarget(xTarget, false))
			{
				MessageBox.Show(this, FKTargets.gsErrorMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// Makes the main form's next FKCP_GetTargets read the targets again even if the
			// database's write time looks unchanged.
			frmMain.gbUpdateTargets = true;
			DialogResult = DialogResult.OK;
		}
	}
}
