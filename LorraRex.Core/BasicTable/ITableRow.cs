/*
 * Row contract: a row number, cells by index or by column, and enumeration over the cells.
 */
using System.Collections;

namespace LorraRex.Core.BasicTable
{
	public interface ITableRow : IEnumerable
	{
		int RowNumber { get; }
		object this[int i] { get; }
		object this[ColumnInfo column] { get; }
	}
}
