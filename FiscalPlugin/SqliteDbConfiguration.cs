/*
 * Registers SQLite with Entity Framework 6 through code-based configuration: the constructor maps
 * two invariant names to their ADO.NET factories, attaches the SQLite provider services under
 * "System.Data.SQLite", and installs a resolver that EF uses to find the factory for a live
 * connection.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace FiscalPlugin
{
    /// <summary>
    /// Реєстрація SQLite для Entity Framework (Database_Fiscal, Database_ExciseStumps) без app.config.
    /// </summary>
    public class SqliteDbConfiguration : DbConfiguration
    {
        public SqliteDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(new SqliteProviderFactoryResolver());
        }

        private class SqliteProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                // A SQLiteConnection gets SQLiteFactory directly; any other connection falls back
                // to DbProviderFactories, which finds only providers registered in machine or
                // application config.
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }
    }
}
