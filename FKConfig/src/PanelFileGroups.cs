using System;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// The page after the licence, where the file groups the policies protect are named; an empty file list comes back here (PanelCopyProgress).
	/// </summary>
	public class PanelFileGroups : ConfigPanel
	{
		public PanelFileGroups(frmFKConfig frmCaller) : base(frmCaller)
		{
			this.Name = "PanelFileGroups";
		}

		public override void PanelEnter()
		{
			base.PanelEnter();
			frmMain.labTitle.Text = Strings.PanelFileGroups_Title;
			frmMain.labSubtitle.Text = Strings.PanelFileGroups_Subtitle;
		}

		public override Control PanelNext()
		{
			base.PanelNext();
			return frmMain.PanelSetRepository;
		}
	}
}
