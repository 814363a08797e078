using System.Collections;
using System.Windows.Forms;

namespace FKControlPanel
{
	/// <summary>
	/// An implementation of IComparer for ListViews that allow sorting by columns
	/// </summary>
	public class ListViewItemComparer : IComparer
	{
		public int Column;
		public bool Descending;

		public ListViewItemComparer()
		{
			//initialize to sorting on the 1st column
			Column = 0;
			Descending = false;
		}

		public int Compare( object x, object y )
		{
			int retVal = string.Compare( ((ListViewItem)x).SubItems[Column].Text, ((ListViewItem)y).SubItems[Column].Text );	
			//invert sign if sorting descending
			if (Descending==true ) retVal = -retVal;
			return retVal;
		}
		
	}
}
