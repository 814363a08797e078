using System;
using System.Drawing;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// Base of the wizard's pages. A page sits in the form's own Controls over groupMain; entering it
	/// hides every other page, and Back returns to the page it was entered from with Next (a page
	/// entered otherwise has no Back).
	/// </summary>
	public class ConfigPanel : System.Windows.Forms.UserControl
	{
		public frmFKConfig frmMain;
		public Control BackPanel;

		public ConfigPanel()
		{
		}

		public ConfigPanel(frmFKConfig frmCaller)
		{
			this.frmMain = frmCaller;
			this.Visible = false;
		}

		/// <summary>
		/// Entered with Next: from is the page left, where Back goes again.
		/// </summary>
		public virtual void PanelEnter(Control from)
		{
			this.BackPanel = from;
			this.PanelEnter();
		}

		public virtual void PanelEnter()
		{
			foreach (Control ctl in frmMain.Controls)
			{
				if (ctl != this && ctl is ConfigPanel)
				{
					ctl.Visible = false;
				}
			}
			this.Bounds = this.PanelBounds();
			this.Visible = true;
			this.BringToFront();
			frmMain.btnNext.Enabled = true;
			frmMain.btnBack.Enabled = this.BackPanel != null;
		}

		/// <summary>
		/// The area the page covers: groupMain.
		/// </summary>
		protected virtual Rectangle PanelBounds()
		{
			return frmMain.groupMain.Bounds;
		}

		/// <summary>
		/// A page's Next returns the page to go to, null to stay, or the form to end the wizard.
		/// </summary>
		public virtual Control PanelNext()
		{
			this.Visible = false;
			return null;
		}

		public virtual Control PanelBack()
		{
			this.Visible = false;
			return this.BackPanel;
		}
	}
}
