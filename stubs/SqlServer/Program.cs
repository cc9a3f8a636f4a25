// Stand-in for SQL Server: see TdsServer.cs.
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the port on 127.0.0.1 (14330 by default) and the data folder (run/sqlserver).
        /// A database "Sample" is made there from sample.sql when it is missing. Runs until killed.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            var dataDirectory = Directory.CreateDirectory(args.Length > 1 ? args[1] : Path.Combine("run", "sqlserver")).FullName;
            CreateSampleDatabase(Path.Combine(dataDirectory, "Sample.db"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.sql"));
            using (var server = new TdsServer(IPAddress.Loopback, port, dataDirectory))
            {
                server.Start();
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}, databases in {dataDirectory}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static void CreateSampleDatabase(string file, string script)
        {
            if (File.Exists(file)) return;
            using (var connection = new SQLiteConnection("Data Source=" + file + ";Version=3;"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = File.ReadAllText(script);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
