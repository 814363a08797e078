using System;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// The page where the version store (the repository) is named, before the backup locations.
	/// </summary>
	public class PanelSetRepository : ConfigPanel
	{
		public PanelSetRepository(frmFKConfig frmCaller) : base(frmCaller)
		{
			this.Name = "PanelSetRepository";
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.labTitle.Text = Strings.PanelSetRepository_Title;
			frmMain.labSubtitle.Text = Strings.PanelSetRepository_Subtitle;
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			return frmMain.PanelAskDV;
		}
	}
}
