// STAND-IN: a small working replacement for Microsoft SQL Server, which these machines can't have.
// It listens on 127.0.0.1 at the port given on its command line and speaks the part of TDS that
// Mono's System.Data.SqlClient uses (PRELOGIN, LOGIN7 with a SQL login, SQL batches, RPC
// sp_executesql with typed parameters, transaction manager requests, result sets, row counts and
// errors). Statements run in SQLite through Mono.Data.Sqlite, one database file per SQL Server
// database in the data folder given on its command line. It translates only the T-SQL that this
// project's code and its data libraries (LINQ to SQL, Entity Framework 6) send: see Translator.cs.
//
//   mono SqlServerStandIn.exe PORT DATA_FOLDER
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class Server : IDisposable
    {
        private readonly TcpListener listener;

        public string DataFolder { get; }

        public Server(int port, string dataFolder)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => new Session(client, DataFolder).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.WriteLine("Usage: mono SqlServerStandIn.exe PORT DATA_FOLDER");
                return;
            }
            using (var server = new Server(port, args[1]))
            {
                server.Start();
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {Path.GetFullPath(args[1])}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
