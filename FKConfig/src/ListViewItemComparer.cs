/*
 * Orders ListView items by the text of one subitem column using String.Compare, negating the
 * result when Descending is set. The caller sets Column and Descending before sorting.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace FKConfig
{
	/// <summary>
	/// Summary description for ListViewItemComparer.
	/// </summary>
	public class ListViewItemComparer : IComparer
	{
		public int Column;
		public bool Descending;

		public ListViewItemComparer()
		{
			Column = 0;
			Descending = false;
		}

		public int Compare(object x, object y)
		{
			// Column must be a valid subitem index for both items, or SubItems throws.
			int nDefault = String.Compare(((ListViewItem)x).SubItems[Column].Text, ((ListViewItem)y).SubItems[Column].Text);
			if (Descending)
			{
				return -nDefault;
			}
			return nDefault;
		}
	}
}
