using System;
using System.Drawing;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// Base of the wizard's first and last pages, which cover the title band as well as groupMain.
	/// </summary>
	public class FullPanel : ConfigPanel
	{
		public FullPanel()
		{
		}

		public FullPanel(frmFKConfig frmCaller) : base(frmCaller)
		{
		}

		protected override Rectangle PanelBounds()
		{
			return Rectangle.Union(frmMain.groupTop.Bounds, frmMain.groupMain.Bounds);
		}
	}
}
