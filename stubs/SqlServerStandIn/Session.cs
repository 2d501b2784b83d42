// Part of the SQL Server stand-in (see Program.cs): a small working replacement for SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One client connection: TDS messages in, SQLite work, TDS tokens out.</summary>
    public class Session
    {
        /// <summary>
        /// The packet size is fixed at 4096 and returned at login whatever the client asks for; SQL
        /// Server accepts the size the client requests.
        /// </summary>
        private const int PacketSize = 4096;
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string dataFolder;
        private readonly Dictionary<string, SqliteConnection> connections = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        private string loginDatabase = "master";
        private string database = "master";
        private bool inTransaction;
        private long transactionId;

        public Session(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.dataFolder = dataFolder;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type, status;
                    byte[] message = ReadMessage(out type, out status);
                    if (message == null)
                        break;
                    var output = new TokenWriter();
                    if ((status & 0x18) != 0)
                        ResetSession(output, (status & 0x08) != 0);
                    switch (type)
                    {
                        case 0x12: PreLogin(output); break;
                        case 0x10: Login(message, output); break;
                        case 0x01: Batch(message, output); break;
                        case 0x03: Rpc(message, output); break;
                        case 0x0E: TransactionRequest(message, output); break;
                        case 0x06: output.Done(0xFD, 0x20, 0, 0); break;
                        default: output.Error("Unsupported TDS message type " + type); output.Done(0xFD, 0x02, 0, 0); break;
                    }
                    Send(output.ToArray());
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Session ended: " + ex);
            }
            finally
            {
                foreach (SqliteConnection connection in connections.Values)
                    connection.Dispose();
                client.Close();
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = 0;
            status = 0;
            byte firstStatus = 0;
            bool first = true;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null)
                    return null;
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(length - 8);
                if (body == null)
                    return null;
                if (first)
                {
                    type = header[0];
                    firstStatus = header[1];
                    first = false;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    break;
            }
            status = firstStatus;
            return message.ToArray();
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size >= payload.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < payload.Length);
        }

        private void PreLogin(TokenWriter output)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).
            byte[][] options = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                output.Byte((byte)i);
                output.UShortBE(offset);
                output.UShortBE(options[i].Length);
                offset += options[i].Length;
            }
            output.Byte(0xFF);
            foreach (byte[] option in options)
                output.Bytes(option);
        }

        /// <summary>
        /// The login's user name and password are never read, so any credentials are accepted; SQL
        /// Server checks them.
        /// </summary>
        private void Login(byte[] login, TokenWriter output)
        {
            int databaseOffset = BitConverter.ToUInt16(login, 68);
            int databaseLength = BitConverter.ToUInt16(login, 70);
            if (databaseLength > 0)
                loginDatabase = Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
            database = loginDatabase;
            Open(database);

            output.EnvChange(1, database, "master");
            output.Byte(0xE3);
            output.UShort(1 + 1 + Collation.Length + 1);
            output.Byte(7);
            output.Byte((byte)Collation.Length);
            output.Bytes(Collation);
            output.Byte(0);
            output.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());

            var ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
            byte[] ackBytes = ack.ToArray();
            output.Byte(0xAD);
            output.UShort(ackBytes.Length);
            output.Bytes(ackBytes);
            output.Done(0xFD, 0, 0, 0);
        }

        private void ResetSession(TokenWriter output, bool rollback)
        {
            if (rollback && inTransaction)
                EndTransaction(false);
            output.Byte(0xE3);
            output.UShort(3);
            output.Byte(18);
            output.Byte(0);
            output.Byte(0);
            if (!string.Equals(database, loginDatabase, StringComparison.OrdinalIgnoreCase))
            {
                output.EnvChange(1, loginDatabase, database);
                database = loginDatabase;
            }
        }

        private SqliteConnection Open(string name)
        {
            if (!connections.TryGetValue(name, out SqliteConnection connection))
            {
                // Each database is one SQLite file named after it in dataFolder, opened on first
                // use and kept open for the rest of the session.
                connection = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, name + ".db") + ";Version=3");
                connection.Open();
                using (var pragma = connection.CreateCommand())
                {
                    pragma.CommandText = "PRAGMA busy_timeout=10000;";
                    pragma.ExecuteNonQuery();
                }
                connections[name] = connection;
            }
            return connection;
        }

        private static int SkipAllHeaders(byte[] message)
        {
            return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
        }

        private void Batch(byte[] message, TokenWriter output)
        {
            int start = SkipAllHeaders(message);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            Execute(sql, new Dictionary<string, object>(), output, false);
        }

        private void Rpc(byte[] message, TokenWriter output)
        {
            var reader = new TdsReader(message, SkipAllHeaders(message));
            int nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Unicode(nameLength);
            reader.UShort();
            if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                output.Error("Only sp_executesql is supported, not " + procedure);
                output.Done(0xFE, 0x02, 0, 0);
                return;
            }
            var values = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd)
            {
                string name = reader.BVarChar();
                reader.Byte();
                values.Add(new KeyValuePair<string, object>(name, reader.TypedValue()));
            }
            string sql = (string)values[0].Value;
            var parameters = values.Skip(2).ToDictionary(v => v.Key, v => v.Value);
            Execute(sql, parameters, output, true);
            output.Byte(0x79);
            output.Int(0);
            output.Done(0xFE, 0, 0, 0);
        }

        private void TransactionRequest(byte[] message, TokenWriter output)
        {
            int start = SkipAllHeaders(message);
            int request = BitConverter.ToUInt16(message, start);
            byte[] descriptor = BitConverter.GetBytes(transactionId);
            switch (request)
            {
                case 5:
                    Open(database);
                    // This is a SQLite transaction on the current database's file only, where a
                    // SQL Server transaction covers work in any database of the session.
                    Run("BEGIN IMMEDIATE");
                    inTransaction = true;
                    descriptor = BitConverter.GetBytes(++transactionId);
                    output.EnvChangeBytes(8, descriptor, new byte[0]);
                    break;
                case 7:
                case 8:
                    EndTransaction(request == 7);
                    output.EnvChangeBytes(request == 7 ? (byte)9 : (byte)10, new byte[0], descriptor);
                    break;
                default:
                    output.Error("Unsupported transaction request " + request);
                    output.Done(0xFD, 0x02, 0, 0);
                    return;
            }
            output.Done(0xFD, 0, 0, 0);
        }

        private void EndTransaction(bool commit)
        {
            if (inTransaction)
            {
                inTransaction = false;
                Run(commit ? "COMMIT" : "ROLLBACK");
            }
        }

        private void Run(string sql)
        {
            using (SqliteCommand command = Open(database).CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private void Execute(string tsql, Dictionary<string, object> parameters, TokenWriter output, bool inProcedure)
        {
            byte doneToken = inProcedure ? (byte)0xFF : (byte)0xFD;
            List<Statement> statements;
            try
            {
                statements = Translator.Translate(tsql);
            }
            catch (Exception ex)
            {
                output.Error(ex.Message);
                output.Done(doneToken, 0x02, 0, 0);
                return;
            }
            if (statements.Count == 0)
                output.Done(doneToken, 0, 0, 0);
            for (int s = 0; s < statements.Count; s++)
            {
                Statement statement = statements[s];
                ushort more = (ushort)(s < statements.Count - 1 ? 0x01 : 0x00);
                try
                {
                    switch (statement.Kind)
                    {
                        case StatementKind.Use:
                        // CREATE DATABASE only creates and opens the file; unlike USE, it does not
                        // switch to it.
                        case StatementKind.CreateDatabase:
                            Open(statement.Database);
                            if (statement.Kind == StatementKind.Use && !string.Equals(database, statement.Database, StringComparison.OrdinalIgnoreCase))
                            {
                                output.EnvChange(1, statement.Database, database);
                                database = statement.Database;
                            }
                            output.Done(doneToken, more, 0, 0);
                            break;
                        case StatementKind.NoOp:
                            output.Done(doneToken, more, 0, 0);
                            break;
                        default:
                            // A statement's tokens go out only once it has run to the end.
                            var part = new TokenWriter();
                            RunStatement(statement.Text, parameters, part, doneToken, more);
                            output.Bytes(part.ToArray());
                            break;
                    }
                }
                catch (Exception ex)
                {
                    output.Error(ex.Message);
                    output.Done(doneToken, 0x02, 0, 0);
                    return;
                }
            }
        }

        private void RunStatement(string sql, Dictionary<string, object> parameters, TokenWriter output, byte doneToken, ushort more)
        {
            using (SqliteCommand command = Open(database).CreateCommand())
            {
                command.CommandText = sql;
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    if (Regex.IsMatch(sql, Regex.Escape(parameter.Key) + @"(?![\w@$#])"))
                        command.Parameters.AddWithValue(parameter.Key, Values.ToSqlite(parameter.Value));
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        int affected = Math.Max(0, reader.RecordsAffected);
                        string verb = sql.TrimStart().Split(' ', '\r', '\n', '\t')[0].ToUpperInvariant();
                        // Only statements starting with INSERT, DELETE or UPDATE report a row
                        // count; every other statement ends with no count.
                        ushort command2 = verb == "INSERT" ? (ushort)0xC3 : verb == "DELETE" ? (ushort)0xC4 : verb == "UPDATE" ? (ushort)0xC5 : (ushort)0;
                        output.Done(doneToken, (ushort)(more | (command2 != 0 ? 0x10 : 0)), command2, affected);
                        return;
                    }
                    var columns = new List<Column>();
                    for (int i = 0; i < reader.FieldCount; i++)
                        columns.Add(new Column { Name = reader.GetName(i), DeclaredType = reader.GetDataTypeName(i) });
                    // All rows are read into memory before the metadata is written, because column
                    // types are chosen from the values; SQL Server streams rows as they are
                    // produced.
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    for (int i = 0; i < columns.Count; i++)
                        columns[i].Type = Values.ColumnType(columns[i].DeclaredType, rows.Select(r => r[i]));
                    output.ColumnMetadata(columns);
                    foreach (object[] row in rows)
                        output.Row(columns, row);
                    output.Done(doneToken, (ushort)(more | 0x10), 0xC1, rows.Count);
                }
            }
        }
    }
}
