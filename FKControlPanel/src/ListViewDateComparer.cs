/*
 * Holds the form's nested types for listing versions: a version entry and a ListView sorter. A
 * version entry looks up its target by name in the calling form's targets the first time it is
 * read, then keeps it. The sorter orders items by the modification time kept in each item's Tag
 * for column 0, or by sub-item text for other columns.
 */
using EvviRix;
using System;
using System.Collections;
using System.Windows.Forms;

namespace FKControlPanel
{
	public partial class frmRecoverVersion : Form
	{
		private class VersionElement
		{
			private frmRecoverVersion frmCaller;

			public string sTargetName = "";

			public DateTime dModifiedUtc = DateTime.MinValue;

			public bool bCannotSelect;

			private FKTarget m_Target;

			public FKTarget Target
			{
				get
				{
					// A target found earlier, or one given through the setter, is returned without
					// searching again.
					if (this.m_Target != null)
					{
						return this.m_Target;
					}
					// An empty name returns null instead of searching.
					if (this.sTargetName.Length == 0)
					{
						return null;
					}
					FKTarget[] axTargets = this.frmCaller.gxTargets;
					for (int i = 0; i < axTargets.Length; i++)
					{
						FKTarget fKTarget = axTargets[i];
						if (fKTarget.Name == this.sTargetName)
						{
							this.m_Target = fKTarget;
							break;
						}
					}
					// An unmatched name throws, so null comes only from an empty name.
					if (this.m_Target == null)
					{
						throw new Exception("INTERNAL ERROR -- could not find target " + this.sTargetName);
					}
					return this.m_Target;
				}
				set
				{
					this.m_Target = value;
				}
			}

			public string sPath
			{
				get
				{
					// Every entry reads the calling form's current gxElement path, so it is not
					// stored per entry.
					return this.frmCaller.gxElement.FullPath;
				}
			}

			public VersionElement(frmRecoverVersion frmCallerIn)
			{
				this.frmCaller = frmCallerIn;
			}
		}

		public class ListViewDateComparer : IComparer
		{
			public int Column;

			public bool Descending;

			public ListViewDateComparer()
			{
				this.Column = 0;
				// Sorting starts descending, so on column 0 the newest dates come first.
				this.Descending = true;
			}

			public int Compare(object x, object y)
			{
				ListViewItem listViewItem = (ListViewItem)x;
				ListViewItem listViewItem2 = (ListViewItem)y;
				int num;
				if (this.Column == 0)
				{
					// Column 0 needs each item's Tag to be a VersionElement, or the cast throws.
					frmRecoverVersion.VersionElement versionElement = (frmRecoverVersion.VersionElement)listViewItem.Tag;
					frmRecoverVersion.VersionElement versionElement2 = (frmRecoverVersion.VersionElement)listViewItem2.Tag;
					num = DateTime.Compare(versionElement.dModifiedUtc, versionElement2.dModifiedUtc);
				}
				else
				{
					num = string.Compare(listViewItem.SubItems[this.Column].Text, listViewItem2.SubItems[this.Column].Text);
				}
				if (!this.Descending)
				{
					return num;
				}
				// Negating flips the order, for example 1 becomes -1.
				return -num;
			}
		}
	}
}
