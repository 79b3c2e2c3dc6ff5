/*
 * Reader contract with header, sheet and empty-row options, exposing the resulting columns and the
 * sequence of rows.
 */
using System.Collections;
using System.Collections.Generic;

namespace LorraRex.Core.BasicTable
{
	public interface IBasicTableReader
	{
		bool FirstRowContainsHeader { get; set; }
		string SheetName { get; set; }
		bool RemoveEmptyRows { get; set; }
		IList<ColumnInfo> Columns { get; }
		IEnumerable<ITableRow> RowValues { get; }
	}
}
