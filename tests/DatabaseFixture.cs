using System;
using System.IO;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port that App.config and example/Web.config name,
    /// with the example's schema.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public readonly Server Server;

        public DatabaseFixture()
        {
            Server = new Server(14330, "Backend", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "schema.sql"));
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
