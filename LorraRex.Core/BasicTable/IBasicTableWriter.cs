/*
 * Writer contract: set the columns, write rows one at a time, then close; it is also disposable.
 */
using System;
using System.Collections.Generic;

namespace LorraRex.Core.BasicTable
{
	public interface IBasicTableWriter : IDisposable
	{
		void SetColumns(IEnumerable<ColumnInfo> columns);
		void Write(ITableRow row);
		void Close();
	}
}
