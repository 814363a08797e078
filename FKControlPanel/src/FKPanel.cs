using System;
using System.Windows.Forms;
using EvviRix;

namespace FKPanel
{
	/// <summary>
	/// The base of the control panel's panels: the title label, the tool tips and the help that each
	/// panel's InitializeComponent fills.
	/// </summary>
	public class FKPanel : UserControl
	{
		protected ToolTip toolTip1;
		protected HelpProvider helpProvider1;
		protected Label labPanelTitle;

		public FKPanel()
		{
			toolTip1 = new ToolTip();
			helpProvider1 = new HelpProvider();
			helpProvider1.HelpNamespace = FKEnterprise.GetAgentHelp();
			labPanelTitle = new Label();
			labPanelTitle.Name = "labPanelTitle";
			labPanelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
			labPanelTitle.Location = new System.Drawing.Point(8, 8);
			labPanelTitle.Size = new System.Drawing.Size(500, 24);
			Controls.Add(labPanelTitle);
		}

		/// <summary>
		/// A panel whose window was made before it had a parent (the owner of a message box of its
		/// constructor) makes it anew inside its parent; Mono leaves the first one outside.
		/// </summary>
		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			if (IsHandleCreated && Parent != null)
				DestroyHandle();
		}
	}
}
