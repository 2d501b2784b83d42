using System;
using System.IO;
using AccessControlLibrary;
using SqlServerStandIn;
using Xunit;

namespace AccessControl.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free local port with an empty data folder and points
    /// the application's connection at it, as the Settings page's connection string does.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        private readonly Server server;

        public string ConnectionString { get; }
        public Global.Status FirstStatus { get; }

        public DatabaseFixture()
        {
            int port = AccessControlSocketTests.FreePort();
            server = new Server(port, Path.Combine(Path.GetTempPath(), "sqldata" + Guid.NewGuid().ToString("N")));
            server.Start();
            ConnectionString = $"Data Source=127.0.0.1,{port};User ID=sa;Password=stand-in;Connect Timeout=5";
            FirstStatus = Global.SetConnectionString(ConnectionString).Result;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
