/*
 * Presents one entity as a table row: subclasses supply the column list, and each column computes
 * its cell by running its value function on CurrentValue. Setting CurrentValue again lets one row
 * object show many entities in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LorraRex.Core.BasicTable
{
	public abstract class EntityTableRow<TEntity> : ITableRow
	{
		public int RowNumber { get; set; }

		/// <summary>
		/// Indexes the Columns list directly, while the column indexer goes through Position, so
		/// the two agree only when Columns[i].Position equals i.
		/// </summary>
		public object this[int i] { get { return Columns[i].GetValue(CurrentValue); } }

		public object this[ColumnInfo column] { get { return this[column.Position]; } }

		public IEnumerator GetEnumerator()
		{
			// Lazy: cell values are computed during enumeration, against whatever CurrentValue
			// holds at that moment.
			return Columns.Select(column => column.GetValue(CurrentValue)).GetEnumerator();
		}

		public TEntity CurrentValue { get; set; }

		public abstract IList<EntityColumnInfo> Columns { get; }
		
		public class EntityColumnInfo : ColumnInfo
		{
			public Func<TEntity, object> ValueGenerator { get; private set; }
			public object GetValue(TEntity entity) { return ValueGenerator(entity); }

			public EntityColumnInfo(string name, int position, Func<TEntity, object> valueGenerator) : base(name, position)
			{
				this.ValueGenerator = valueGenerator;
			}
		}
	}
}
