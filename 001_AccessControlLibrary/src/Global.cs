using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AccessControlLibrary.AccessController;
using VelraVia;

namespace AccessControlLibrary
{
    /// <summary>
    /// The application's way in to its databases: the connection string it runs on, the creation
    /// of the databases, and the scripts behind backup, restore and clearing.
    /// </summary>
    public static class Global
    {
        public enum Status
        {
            [Description("Success")]
            Success = 0,
            [Description("Connection Established")]
            ConnectionEstablished = Success,
            [Description("Could not connect to the SQL Server")]
            ConnectionFailed = 1,
            [Description("Could not create the databases")]
            DatabaseNotCreated = 2,
            [Description("Configuration Missing")]
            ConfigMissing = 3,
            [Description("Error - Time to Stop")]
            Error_TimeToStop = 4
        }

        /// <summary>The schema script of each database, embedded in this assembly.</summary>
        private static readonly Dictionary<string, string> Schemas = new Dictionary<string, string>
        {
            { "AccessController", "AccessControlLibrary.Scripts.AccessController.sql" },
            { "LiftController", "AccessControlLibrary.Scripts.LiftController.sql" }
        };

        /// <summary>Tables whose rows are events, left out of a backup unless asked for.</summary>
        private static readonly string[] EventTables = { "CardSwipeEvent", "AlarmEvent", "EventRecord" };

        private const string GoSeparator = @"^\s*GO\s*$";

        public static SqlConnectionStringBuilder ConnectionString { get; private set; } = new SqlConnectionStringBuilder();

        /// <summary>
        /// Tests the connection string and, when it works, keeps it for both databases and creates
        /// whatever of their schemas is missing. A string that doesn't connect leaves the previous
        /// one in place.
        /// </summary>
        public static async Task<Status> SetConnectionString(string connectionString)
        {
            if (!await AccessControlManager.SetConnectionString(connectionString))
                return Status.ConnectionFailed;

            ConnectionString = new SqlConnectionStringBuilder(connectionString);

            // The scripts create the databases, so they run from master.
            var master = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master" };
            foreach (string script in Schemas.Values)
            {
                if (!await LoadDefaultsOnStartup.InitDatabaseAndTables(master.ConnectionString, script))
                    return Status.DatabaseNotCreated;
            }
            return Status.Success;
        }

        /// <summary>
        /// Runs a script batch by batch (split on GO lines; USE lines switch the database).
        /// Returns false as soon as a batch fails.
        /// </summary>
        public static async Task<bool> ExecuteSqlCommand(string connectionString, string sql)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    foreach (string batch in Regex.Split(sql, GoSeparator, RegexOptions.Multiline))
                    {
                        if (string.IsNullOrWhiteSpace(batch))
                            continue;
                        using (var command = new SqlCommand(batch, connection))
                        {
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                return false;
            }
        }

        /// <summary>
        /// One entry per table of the database (event tables only when includeEvents), holding,
        /// when scriptData is set, the INSERT lines that put its rows back; tables with an identity
        /// key have them between SET IDENTITY_INSERT ON and OFF.
        /// </summary>
        public static async Task<Dictionary<string, List<string>>> ScriptFromDatabase(string connectionString, string databaseName, bool includeEvents, bool scriptData)
        {
            return await Task.Run(() =>
            {
                var scripts = new Dictionary<string, List<string>>();
                var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = databaseName };
                using (var connection = new SqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    foreach (KeyValuePair<string, string> table in Tables(databaseName))
                    {
                        if (!includeEvents && EventTables.Contains(table.Key))
                            continue;

                        var lines = new List<string>();
                        if (scriptData)
                            lines.AddRange(ScriptRows(connection, table.Key, table.Value != null));
                        scripts[table.Key] = lines;
                    }
                }
                return scripts;
            });
        }

        /// <summary>The tables that a database's schema script creates, with their identity column.</summary>
        private static IEnumerable<KeyValuePair<string, string>> Tables(string databaseName)
        {
            string script;
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(Schemas[databaseName])))
            {
                script = reader.ReadToEnd();
            }
            foreach (string batch in Regex.Split(script, GoSeparator, RegexOptions.Multiline))
            {
                Match table = Regex.Match(batch, @"CREATE TABLE \[dbo\]\.\[(\w+)\]");
                if (table.Success)
                {
                    Match identity = Regex.Match(batch, @"\[(\w+)\]\s+INT\s+IDENTITY");
                    yield return new KeyValuePair<string, string>(table.Groups[1].Value, identity.Success ? identity.Groups[1].Value : null);
                }
            }
        }

        private static IEnumerable<string> ScriptRows(SqlConnection connection, string table, bool hasIdentity)
        {
            var lines = new List<string>();
            using (var command = new SqlCommand($"SELECT * FROM [dbo].[{table}]", connection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                string columns = string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => $"[{reader.GetName(i)}]"));
                while (reader.Read())
                {
                    string values = string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => Literal(reader.GetValue(i))));
                    lines.Add($"INSERT INTO [dbo].[{table}] ({columns}) VALUES ({values})");
                }
            }
            if (hasIdentity)
            {
                lines.Insert(0, $"SET IDENTITY_INSERT [dbo].[{table}] ON");
                lines.Add($"SET IDENTITY_INSERT [dbo].[{table}] OFF");
            }
            return lines;
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case DBNull _: return "NULL";
                case string text: return "N'" + text.Replace("'", "''") + "'";
                case bool flag: return flag ? "1" : "0";
                case DateTime time: return "CONVERT(datetime, '" + time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "', 121)";
                case TimeSpan span: return "'" + span.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture) + "'";
                case byte[] bytes: return "0x" + BitConverter.ToString(bytes).Replace("-", "");
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
