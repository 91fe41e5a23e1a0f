using System.Collections;
using System.Windows.Forms;

namespace ZalveNor
{
	/// <summary>
	/// Sorts the document list by the text of one column, ascending or descending.
	/// </summary>
	public class ListViewColumnSorter : IComparer
	{
		public int SortColumn = 0;
		public SortOrder Order = SortOrder.None;

		public int Compare(object x, object y)
		{
			ListViewItem first = (ListViewItem)x;
			ListViewItem second = (ListViewItem)y;
			int result = string.Compare(first.SubItems[SortColumn].Text, second.SubItems[SortColumn].Text, true);
			if (Order == SortOrder.Descending)
			{
				return -result;
			}
			return Order == SortOrder.Ascending ? result : 0;
		}
	}
}
