/*
 * Shows a caption and a multi-line text in a fixed-size dialog: read-only, in a monospaced font,
 * with a vertical scroll bar, and one OK button that closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using EvviRix;

namespace FKDeltaCheck
{
	/// <summary>
	/// Shows a usage text under its caption, read-only, until OK closes it.
	/// </summary>
	public class frmUsage : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox txtUsage;
		private System.Windows.Forms.Button btnOK;

		public frmUsage(string sCaption, string sText)
		{
			Text = sCaption;
			Icon = Branding.Logo;
			ClientSize = new Size(620, 300);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;

			txtUsage = new TextBox();
			txtUsage.Multiline = true;
			txtUsage.ReadOnly = true;
			txtUsage.ScrollBars = ScrollBars.Vertical;
			txtUsage.Font = new Font(FontFamily.GenericMonospace, 9);
			// sText must not be null, since Split is called on it; each '\n' starts a new line of
			// the box.
			txtUsage.Lines = sText.Split('\n');
			txtUsage.SetBounds(8, 8, 604, 250);

			btnOK = new Button();
			btnOK.Text = "OK";
			btnOK.DialogResult = DialogResult.OK;
			btnOK.SetBounds(537, 266, 75, 25);

			Controls.Add(txtUsage);
			Controls.Add(btnOK);
			// Enter and Esc both press btnOK, and its DialogResult of OK closes the dialog when it
			// is shown modally.
			AcceptButton = CancelButton = btnOK;
			ActiveControl = btnOK;
		}
	}
}
