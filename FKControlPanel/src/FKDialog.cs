using System;
using System.Drawing;
using System.Windows.Forms;
using EvviRix;

namespace FKControlPanel
{
	/// <summary>
	/// The small fixed dialogs of the control panel: title, icon, size, and OK and Cancel at the
	/// bottom right.
	/// </summary>
	public class FKDialog : Form
	{
		public FKDialog(string sTitle, int iWidth, int iHeight)
		{
			Text = sTitle;
			Icon = Branding.Logo;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(iWidth, iHeight);
		}

		/// <summary>Adds OK, which runs xOK, and Cancel, which closes the dialog.</summary>
		protected Button AddOKCancel(EventHandler xOK)
		{
			Button btnOK = new Button();
			btnOK.Text = "OK";
			btnOK.SetBounds(ClientSize.Width - 178, ClientSize.Height - 36, 80, 26);
			btnOK.Click += xOK;
			Button btnCancel = new Button();
			btnCancel.Text = "Cancel";
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.SetBounds(ClientSize.Width - 92, ClientSize.Height - 36, 80, 26);
			Controls.Add(btnOK);
			Controls.Add(btnCancel);
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			return btnCancel;
		}
	}
}
