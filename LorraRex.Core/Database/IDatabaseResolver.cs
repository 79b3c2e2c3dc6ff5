/*
 * Resolver contract: database name to key, key to connection string, key to connection.
 */
using System.Data.Common;

namespace LorraRex.Core.Database
{
	public interface IDatabaseResolver
	{
		string GetDatabaseKey(string database);
		string GetConnectionString(string databaseKey);
		DbConnection GetConnection(string databaseKey);
	}
}
