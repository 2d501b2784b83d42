/*
 * Runs an SQL script embedded in the assembly against a database, one batch at a time.
 * InitDatabaseAndTables reads the named manifest resource on a thread-pool task and hands its text
 * and a new connection to ExecuteBatchNonQuery. It returns true unless an exception escapes, which
 * it logs before returning false. ExecuteBatchNonQuery owns the connection: it opens it, runs
 * every non-blank batch on one reused command and closes it in finally.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VelraVia;

namespace AccessControlLibrary
{
    public class LoadDefaultsOnStartup
    {
        public static async Task<bool> InitDatabaseAndTables(string connectionString, string resource)
        {
            return await Task.Run(() =>
            {
                try
                {
                    string script;

                    var currentAssembly = Assembly.GetExecutingAssembly();
                    using (Stream resourceStream = currentAssembly.GetManifestResourceStream(resource))
                    {
                        using (StreamReader sr = new StreamReader(resourceStream))
                        {
                            script = sr.ReadToEnd();
                        }
                    }

                    // The connection is opened and closed inside ExecuteBatchNonQuery, so it is
                    // passed in unopened.
                    ExecuteBatchNonQuery(script, new SqlConnection(connectionString));

                    return true;
                }
                catch (Exception ex)
                {
                    Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                    return false;
                }
            });
        }

        public static void ExecuteBatchNonQuery(string sql, SqlConnection conn)
        {
            SqlCommand cmd = new SqlCommand(string.Empty, conn);
            conn.Open();
            try
            {
                // Multiline makes ^ and $ match at each line, so only lines holding nothing but GO
                // (case-sensitive, surrounding whitespace allowed) split the script.
                string[] commandTextArray = Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline);

                foreach (string commandText in commandTextArray)
                {
                    // Blank pieces arise before a leading GO, after a trailing one, or between
                    // adjacent ones.
                    if (string.IsNullOrWhiteSpace(commandText))
                        continue;

                    // Errors are caught per batch, so a failing batch is logged and later batches
                    // still run.
                    try
                    {
                        cmd.CommandText = commandText;
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), e, null);
                        Debug.WriteLine(e.Message);
                    }
                }
            }
            finally
            {
                conn.Close();
            }
        }

    }
}
