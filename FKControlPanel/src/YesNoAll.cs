using System;
using System.Drawing;
using System.Windows.Forms;

namespace FKControlPanel
{
	/// <summary>
	/// The answers of YesNoAll; each is a DialogResult the dialog can return (Yes to all and No to all
	/// take two that no other answer uses), so that ShowDialog's result casts to them.
	/// </summary>
	public enum YESNOALL
	{
		Unknown = 0,
		Cancel = DialogResult.Cancel,
		Yes = DialogResult.Yes,
		No = DialogResult.No,
		YesAll = DialogResult.OK,
		NoAll = DialogResult.Ignore
	}

	/// <summary>
	/// Asks a question that may be answered for this one case or for all that follow.
	/// </summary>
	public class YesNoAll : Form
	{
		public YesNoAll(string sCaption, string sMessage)
		{
			Text = sCaption;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(480, 130);
			Label labMessage = new Label();
			labMessage.Text = sMessage;
			labMessage.SetBounds(12, 12, 456, 70);
			Controls.Add(labMessage);
			int x = 12;
			foreach (YESNOALL e in new YESNOALL[] { YESNOALL.Yes, YESNOALL.YesAll, YESNOALL.No, YESNOALL.NoAll, YESNOALL.Cancel })
			{
				Button btn = new Button();
				btn.Text = e.ToString();
				btn.DialogResult = (DialogResult)e;
				btn.SetBounds(x, 92, 85, 26);
				Controls.Add(btn);
				x += 92;
				if (e == YESNOALL.Cancel)
					CancelButton = btn;
			}
		}
	}
}
