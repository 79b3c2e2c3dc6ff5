/*
 * Names a table column and fixes its zero-based position at construction; only the name can change
 * afterwards.
 */
namespace LorraRex.Core.BasicTable
{
	public class ColumnInfo
	{
		public string Name { get; set; }
		public int Position { get; private set; }

		public ColumnInfo(string name, int position)
		{
			Name = name;
			Position = position;
		}
	}
}
