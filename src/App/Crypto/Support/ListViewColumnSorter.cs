/*
 * Click-to-sort for ListView columns. SortByColumn installs a sorter on the list or reuses the one
 * there, sets or toggles its column and direction, and sorts once. It then sets the order to None,
 * so later comparisons return 0 until the next click. Comparison uses each item's subitem text for
 * the chosen column.
 */
using System.Collections;
using System.Windows.Forms;
using System;

namespace App.Crypto.Support
{
	public class ListViewColumnSorter : IComparer
	{
		int _column = -1;
		/// <summary>
		/// _lastOrder keeps the direction last applied, because _order is reset to None after every
		/// sort and cannot be used for toggling.
		/// </summary>
		SortOrder _lastOrder, _order;

		public static void SortByColumn(ListView listView, int idx)
		{
			ListViewColumnSorter sorter = null;

			if (listView.ListViewItemSorter == null)
			{
				sorter = new ListViewColumnSorter();

				sorter._column = idx;

				sorter._order = SortOrder.Ascending;

				listView.ListViewItemSorter = sorter;
			}
			else
			{
				// The cast throws if the list already has a different IComparer.
				sorter = (ListViewColumnSorter) listView.ListViewItemSorter;

				if (idx == sorter._column)
				{
					// Clicking the same column again flips the last direction; a new column starts
					// ascending.
					sorter._order = sorter._lastOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
				}
				else
				{
					sorter._column = idx;

					sorter._order = SortOrder.Ascending;
				}
			}

			sorter._lastOrder = sorter._order;

			listView.Sort();
			
			//many members reported that list will have wrong order once they restarted app.
			//so let's not support remember order between restart.
			sorter._order = SortOrder.None;
		}

		public int Compare(object x, object y)
		{
			if (_column < 0 || _order == SortOrder.None)
			{
				return 0;
			}

			string s1 = ((ListViewItem) x).SubItems[_column].Text;
			
			string s2 = ((ListViewItem) y).SubItems[_column].Text;
			// Text comparison with string.CompareTo, so numbers sort as text: "10" comes before
			// "9". The result is negated for descending; a column index past an item's subitems
			// throws.
			int rc = s1.CompareTo(s2);

			return _order != SortOrder.Ascending ? -rc : rc;
		}
	}
}
