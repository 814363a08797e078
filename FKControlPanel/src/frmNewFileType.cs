using System;
using System.Drawing;
using System.Windows.Forms;
using EvviRix;
using FortKnoxSTD;

namespace FKControlPanel
{
	/// <summary>
	/// Adds a file type (an extension) that is not yet known to the policy being edited.
	/// </summary>
	public class frmNewFileType : FKDialog
	{
		TextBox txtExt = new TextBox();
		TextBox txtDescription = new TextBox();
		frmControlPanel frmMain;
		FilePolicy xPolicy;

		public frmNewFileType(frmControlPanel frmMainForm, FilePolicy xPolicyIn)
			: base(Branding.ShortProductName, 320, 110)
		{
			frmMain = frmMainForm;
			xPolicy = xPolicyIn;
			txtExt.SetBounds(12, 12, 80, 22);
			txtDescription.SetBounds(100, 12, 208, 22);
			Controls.AddRange(new Control[] { txtExt, txtDescription });
			AddOKCancel(btnOK_Click);
		}

		void btnOK_Click(object sender, EventArgs e)
		{
			string sExt = txtExt.Text.Trim().TrimStart('*').TrimStart('.').ToLower();
			// An extension is one name part: no dot, separator or wildcard inside it.
			if (sExt.Length == 0 || sExt.IndexOfAny(new char[] { '.', '\\', '/', '*', '?', ' ' }) >= 0)
			{
				txtExt.Focus();
				return;
			}
			foreach (TypeInfo x in xPolicy.FileTypes)
				if (x.Ext == sExt)
				{
					DialogResult = DialogResult.Cancel;
					return;
				}
			TypeInfo xType = new TypeInfo();
			xType.Ext = sExt;
			xType.Description = txtDescription.Text.Trim().Length > 0 ? txtDescription.Text.Trim()
				: sExt.ToUpper() + " " + FKSync.FKLocalStringSubstitution("!File!");
			xType.Policy = xPolicy;
			xPolicy.FileTypes.Add(xType);
			frmMain.hashIcons[sExt] = xType;
			DialogResult = DialogResult.OK;
		}
	}
}
