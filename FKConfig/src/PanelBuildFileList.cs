using System;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// The page before the file list is built; no page goes to it.
	/// </summary>
	public class PanelBuildFileList : ConfigPanel
	{
		public PanelBuildFileList(frmFKConfig frmCaller) : base(frmCaller)
		{
			this.Name = "PanelBuildFileList";
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.labTitle.Text = Strings.PanelBuildFileList_Title;
			frmMain.labSubtitle.Text = Strings.PanelBuildFileList_Subtitle;
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			return frmMain.PanelCopyProgress;
		}
	}
}
