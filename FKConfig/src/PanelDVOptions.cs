using System;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// The storage options page of a new backup location, after its connection test.
	/// </summary>
	public class PanelDVOptions : ConfigPanel
	{
		public PanelDVOptions(frmFKConfig frmCaller) : base(frmCaller)
		{
			this.Name = "PanelDVOptions";
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.labTitle.Text = Strings.PanelDVOptions_Title;
			frmMain.labSubtitle.Text = Strings.PanelDVOptions_Subtitle;
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			return frmMain.PanelDVConfirm;
		}
	}
}
