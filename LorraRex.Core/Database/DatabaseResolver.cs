/*
 * Caches one connection string per database key and hands out provider connections that carry it;
 * subclasses decide how a name maps to a key and how a key becomes a connection string.
 * GetDatabaseKey registers a key with a null placeholder, and GetConnectionString builds and
 * stores the real string on its first request, so keys must come from GetDatabaseKey first. Reads
 * use the dictionary without a lock, while each write copies it, changes the copy and swaps the
 * reference under the lock, so a reader never sees a dictionary mid-change.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace LorraRex.Core.Database
{
	public abstract class DatabaseResolver : IDatabaseResolver
	{
		private Dictionary<string, string> connectionStrings = new Dictionary<string, string>();
		// StoreConnectionString swaps the dictionary, so writers lock this fixed object instead.
		private readonly object sync = new object();
		
		protected abstract string MakeDatabaseKey(string database);
		protected abstract string BuildConnectionString(string database);

        #region Constructors, fields and factories
        protected DatabaseResolver()
		{
            // Deliberately left blank
		}
        #endregion

        #region Implementation of methods
        public string GetDatabaseKey(string database)
        {
            string key = MakeDatabaseKey(database);
            // Unlocked check first; the second check inside the lock stops a late thread from
            // overwriting, with null, a string GetConnectionString has already built.
            if (!connectionStrings.ContainsKey(key))
            {
                lock (sync)
                {
                    if (!connectionStrings.ContainsKey(key))
                        StoreConnectionString(key, null);// Creates an entry of null for GetConnectionString to fill
                }
            }
            return key;
        }

        public string GetConnectionString(string databaseKey)
        {
            // The indexer throws KeyNotFoundException for a key never registered through
            // GetDatabaseKey; a null value means registered but not yet built.
            string result = connectionStrings[databaseKey];
            if (result == null)
            {
                lock (sync)
                {
                    result = connectionStrings[databaseKey];
                    if (result == null)
                    {
                        // BuildConnectionString receives the key, not the original database name,
                        // so MakeDatabaseKey has to keep whatever the build step needs.
                        result = BuildConnectionString(databaseKey);
                        StoreConnectionString(databaseKey, result);
                    }
                }
            }
            return result;
        }

        public DbConnection GetConnection(string databaseKey)
        {
            // The connection comes back unopened; opening and disposing it is left to the caller.
            var connection = ProviderFactory.CreateConnection();
            connection.ConnectionString = GetConnectionString(databaseKey);
            return connection;
        }

        protected virtual string ProviderFactoryName
        {
            get { return "System.Data.SqlClient"; }
        }

        protected virtual DbProviderFactory ProviderFactory
        {
            // Looked up through DbProviderFactories on every read, so each GetConnection call
            // resolves the provider by name again.
            get { return DbProviderFactories.GetFactory(ProviderFactoryName); }
        }

        private void StoreConnectionString(string key, string value)
        {
            // Copying instead of adding in place leaves unchanged the dictionary that unlocked
            // readers may still be holding.
            var newConnectionStrings = new Dictionary<string, string>(connectionStrings); // Copy all existing before adding this one
            newConnectionStrings[key] = value;

            connectionStrings = newConnectionStrings;
        }
        #endregion
	}
}
