/*
 * Table row backed by a plain object array; Values must be set before indexing or enumerating, and
 * column lookups use the column's Position as the array index.
 */
using System.Collections;

namespace LorraRex.Core.BasicTable
{
	public class BasicTableRow : ITableRow
	{
		public int RowNumber { get; set; }

		public object this[int i] { get { return Values[i]; } }

		public object this[ColumnInfo column] { get { return this[column.Position]; } }

		public IEnumerator GetEnumerator()
		{
			return Values.GetEnumerator();
		}

		public object[] Values { get; set; }
	}
}
