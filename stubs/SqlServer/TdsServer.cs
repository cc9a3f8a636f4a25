// Stand-in for SQL Server (a host this machine lacks, served by no package): speaks the TDS protocol
// that SqlClient uses (prelogin without encryption, login, SQL batches, sp_executesql calls, errors as
// SQL Server error tokens) and keeps each database as a SQLite file DIRECTORY/<database>.db whose
// columns carry SQL Server type names. It answers SqlConnection.GetSchema("COLUMNS") (sp_columns_managed
// or INFORMATION_SCHEMA.COLUMNS) and the query on
// sys.indexes from the SQLite tables and indexes, and runs other statements on SQLite after the few
// rewrites T-SQL needs (TOP n, N'' strings), returning each value in its SQL Server type.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Listens on a TCP port and accepts clients on one background thread, then serves each client
    /// on its own thread. There, Serve loops: it reads one TDS message (joining packets until the
    /// end-of-message bit is set), dispatches on the packet type, builds the whole reply in a
    /// Writer, and sends it in packets of at most 4096 bytes. Login must come first, because it
    /// opens the per-client SQLite connection that later batches and RPC calls run on. Execute
    /// routes each statement to SchemaColumns, Indexes or Query, and each of these returns a Result
    /// of typed columns and rows. WriteColumns and WriteRow encode every value by its column's type
    /// name, and a failure becomes an error token followed by a DONE with the error bit.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string dataDirectory;

        public TdsServer(IPAddress address, int port, string dataDirectory)
        {
            listener = new TcpListener(address, port);
            this.dataDirectory = dataDirectory;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();

        private class Column
        {
            public string Name;
            public string Type;
            public int Scale;
        }

        private class Result
        {
            public List<Column> Columns = new List<Column>();
            public List<object[]> Rows = new List<object[]>();
        }

        private class SqlError : Exception
        {
            public int Number { get; }
            public SqlError(int number, string message) : base(message) { Number = number; }
        }

        private void Serve(TcpClient client)
        {
            SQLiteConnection database = null;
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    while (true)
                    {
                        var (type, payload) = ReadMessage(stream);
                        if (payload == null) return;
                        var response = new Writer();
                        switch (type)
                        {
                            case 0x12:
                                // The client's prelogin options are never read, so every client
                                // gets the same fixed reply, whereas SQL Server answers according
                                // to the options the client sent.
                                WritePrelogin(response);
                                break;
                            case 0x10:
                                // No user name or password is checked: any login succeeds when the
                                // named database file exists, unlike SQL Server, which
                                // authenticates the login first.
                                var name = Login7Database(payload);
                                var file = Path.Combine(dataDirectory, (string.IsNullOrEmpty(name) ? "master" : name) + ".db");
                                if (!File.Exists(file))
                                {
                                    WriteError(response, 4060, $"Cannot open database \"{name}\" requested by the login. The login failed.");
                                    WriteDone(response, 0xFD, 0x02, 0);
                                    break;
                                }
                                database = new SQLiteConnection("Data Source=" + file + ";Version=3;");
                                database.Open();
                                WriteLoginAck(response, name);
                                break;
                            case 0x01:
                                Execute(database, BatchText(payload), new Dictionary<string, object>(), response, false);
                                break;
                            case 0x03:
                                var (statement, parameters) = ParseRpc(payload);
                                Execute(database, statement, parameters, response, true);
                                break;
                            case 0x06:
                                WriteDone(response, 0xFD, 0x20, 0);
                                break;
                            default:
                                WriteDone(response, 0xFD, 0, 0);
                                break;
                        }
                        WriteMessage(stream, response.ToArray());
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                database?.Dispose();
            }
        }

        private void Execute(SQLiteConnection database, string sql, Dictionary<string, object> parameters, Writer response, bool isRpc)
        {
            try
            {
                Result result;
                // A statement that merely mentions these names gets the fixed seven-column COLUMNS
                // result, whatever its select list or other clauses, where SQL Server would run
                // the statement as written.
                if (Regex.IsMatch(sql, @"INFORMATION_SCHEMA\s*\.\s*COLUMNS|\bsp_columns_managed\b", RegexOptions.IgnoreCase)) result = SchemaColumns(database, parameters);
                else if (Regex.IsMatch(sql, @"\bsys\s*\.\s*indexes\b", RegexOptions.IgnoreCase)) result = Indexes(database, parameters);
                else result = Query(database, Rewrite(sql), parameters);

                if (result.Columns.Count > 0)
                {
                    WriteColumns(response, result.Columns);
                    foreach (var row in result.Rows) WriteRow(response, result.Columns, row);
                }
                // The DONE row count is the number of rows returned, so INSERT, UPDATE and DELETE
                // report 0 rows affected to ExecuteNonQuery, unlike SQL Server, which counts the
                // rows changed.
                if (isRpc)
                {
                    WriteDone(response, 0xFF, 0x10, result.Rows.Count);
                    response.Byte(0x79).Int(0);
                    WriteDone(response, 0xFE, 0, 0);
                }
                else WriteDone(response, 0xFD, 0x10, result.Rows.Count);
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                // Apart from missing tables (208) and columns (207), every failure, including an
                // unsupported RPC procedure, gets number 50000 rather than the specific number SQL
                // Server would raise.
                int number = ex is SqlError sqlError ? sqlError.Number
                    : message.Contains("no such table") ? 208
                    : message.Contains("no such column") ? 207
                    : 50000;
                if (number == 208) message = "Invalid object name '" + Regex.Match(message, @"no such table: (\S+)").Groups[1].Value + "'.";
                if (number == 207) message = "Invalid column name '" + Regex.Match(message, @"no such column: (?:\S+\.)?(\S+)").Groups[1].Value + "'.";
                WriteError(response, number, message);
                WriteDone(response, isRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            }
        }

        /// <summary>
        /// TOP n becomes LIMIT n, N'..' strings plain '..' strings.
        /// </summary>
        private static string Rewrite(string sql)
        {
            var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);
            if (top.Success) sql = "SELECT " + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return Regex.Replace(sql, @"(?<![\w'])N'", "'");
        }

        private static Result Query(SQLiteConnection database, string sql, Dictionary<string, object> parameters)
        {
            var result = new Result();
            using (var command = database.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    var declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i)).ToArray();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        result.Rows.Add(row);
                    }
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var column = Declared(reader.GetName(i), declared[i]);
                        if (column.Type == null)
                        {
                            var sample = result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                            column.Type = sample is long || sample is int ? "bigint" : sample is double ? "float" : sample is byte[] ? "varbinary" : "nvarchar";
                        }
                        result.Columns.Add(column);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The SQL Server type of a declared SQLite column type such as "decimal(18,2)"; null when
        /// the column has no declared type.
        /// </summary>
        private static Column Declared(string name, string declaredType)
        {
            var match = Regex.Match(declaredType ?? "", @"^\s*(\w+)\s*(?:\(\s*(\d+|max)\s*(?:,\s*(\d+))?\s*\))?", RegexOptions.IgnoreCase);
            var type = match.Success ? match.Groups[1].Value.ToLowerInvariant() : null;
            int scale = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
            switch (type)
            {
                case "int": case "integer": case "bigint": case "smallint": case "tinyint": case "bit": case "float": case "real": case "date": case "uniqueidentifier":
                    break;
                case "decimal": case "numeric": break;
                // Money types reach the client as decimal with scale 4, and datetime2 and
                // smalldatetime as datetime, whereas SQL Server sends each in its own TDS type;
                // unknown type names become nvarchar.
                case "money": case "smallmoney": type = "decimal"; scale = 4; break;
                case "datetime": case "datetime2": case "smalldatetime": type = "datetime"; break;
                case "varbinary": case "binary": case "image": case "blob": type = "varbinary"; break;
                case null: case "": type = null; break;
                default: type = "nvarchar"; break;
            }
            // SQLite names the type of an expression by its value: INTEGER is 64 bits, REAL 8 bytes.
            if (type == "integer") type = "bigint";
            if (type == "real" && declaredType == "REAL") type = "float";
            return new Column { Name = name, Type = type, Scale = scale };
        }

        private static List<(string Table, string Column, string Type, bool NotNull, int Ordinal, int PrimaryKey)> TableColumns(SQLiteConnection database, string table)
        {
            var columns = new List<(string, string, string, bool, int, int)>();
            using (var command = database.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND (@table IS NULL OR name = @table COLLATE NOCASE) ORDER BY name";
                command.Parameters.AddWithValue("@table", (object)table ?? DBNull.Value);
                var tables = new List<string>();
                using (var reader = command.ExecuteReader()) while (reader.Read()) tables.Add(reader.GetString(0));
                foreach (var name in tables)
                {
                    command.Parameters.Clear();
                    command.CommandText = "SELECT name, type, \"notnull\", cid, pk FROM pragma_table_info(@table)";
                    command.Parameters.AddWithValue("@table", name);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            columns.Add((name, reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0, (int)reader.GetInt64(3) + 1, (int)reader.GetInt64(4)));
                }
            }
            return columns;
        }

        private static string Parameter(Dictionary<string, object> parameters, string pattern) =>
            parameters.FirstOrDefault(p => Regex.IsMatch(p.Key, pattern, RegexOptions.IgnoreCase)).Value as string;

        private static Result SchemaColumns(SQLiteConnection database, Dictionary<string, object> parameters)
        {
            var result = new Result();
            foreach (var name in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "IS_NULLABLE", "DATA_TYPE" })
                result.Columns.Add(new Column { Name = name, Type = name == "ORDINAL_POSITION" ? "int" : "nvarchar" });
            var column = Parameter(parameters, "column");
            foreach (var c in TableColumns(database, Parameter(parameters, "table")).Where(c => column == null || c.Column == column))
                result.Rows.Add(new object[] { Path.GetFileNameWithoutExtension(database.FileName), "dbo", c.Table, c.Column, c.Ordinal, c.NotNull ? "NO" : "YES", Regex.Match(c.Type, @"^\w+").Value.ToLowerInvariant() });
            return result;
        }

        private static Result Indexes(SQLiteConnection database, Dictionary<string, object> parameters)
        {
            var result = new Result();
            var bits = new HashSet<string> { "IS_UNIQUE", "IGNORE_DUP_KEY", "IS_PRIMARY_KEY", "IS_UNIQUE_CONSTRAINT", "IS_PADDED", "IS_DISABLED", "ALLOW_ROW_LOCKS", "ALLOW_PAGE_LOCKS", "IS_DESCENDING_KEY", "IS_INCLUDED_COLUMN" };
            foreach (var name in new[] { "INDEX_NAME", "TYPE_DESC", "IS_UNIQUE", "FILEGROUP_OR_PARTITION_SCHEME", "FILEGROUP_OR_PARTITION_SCHEME_NAME", "IGNORE_DUP_KEY", "IS_PRIMARY_KEY", "IS_UNIQUE_CONSTRAINT", "FILL_FACTOR", "IS_PADDED", "IS_DISABLED", "ALLOW_ROW_LOCKS", "ALLOW_PAGE_LOCKS", "COLUMN_NAME", "INDEX_COLUMN", "IS_DESCENDING_KEY", "KEY_ORDINAL", "IS_INCLUDED_COLUMN" })
                result.Columns.Add(new Column { Name = name, Type = bits.Contains(name) ? "bit" : name == "FILL_FACTOR" || name == "KEY_ORDINAL" ? "tinyint" : name == "INDEX_COLUMN" ? "int" : "nvarchar" });

            var table = Parameter(parameters, "table");
            if (table == null) return result;
            var columns = TableColumns(database, table);
            if (columns.Count == 0) return result;
            var tableName = columns[0].Table;
            var indexes = new List<(string Name, bool Unique, bool Primary, List<string> Columns)>();
            var primaryKey = columns.Where(c => c.PrimaryKey > 0).OrderBy(c => c.PrimaryKey).Select(c => c.Column).ToList();
            // The primary key is reported as a clustered index named PK_ plus the table name, not
            // under its constraint's own name as in SQL Server, and FILL_FACTOR and the flags
            // below are fixed values.
            if (primaryKey.Count > 0) indexes.Add(("PK_" + tableName, true, true, primaryKey));
            using (var command = database.CreateCommand())
            {
                command.CommandText = "SELECT name, \"unique\", origin FROM pragma_index_list(@table)";
                command.Parameters.AddWithValue("@table", tableName);
                var list = new List<(string, bool, string)>();
                using (var reader = command.ExecuteReader()) while (reader.Read()) list.Add((reader.GetString(0), reader.GetInt64(1) != 0, reader.GetString(2)));
                foreach (var (name, unique, origin) in list.Where(i => i.Item3 != "pk"))
                {
                    command.Parameters.Clear();
                    command.CommandText = "SELECT name FROM pragma_index_info(@index) ORDER BY seqno";
                    command.Parameters.AddWithValue("@index", name);
                    var indexColumns = new List<string>();
                    using (var reader = command.ExecuteReader()) while (reader.Read()) indexColumns.Add(reader.GetString(0));
                    indexes.Add((name, unique, false, indexColumns));
                }
            }
            foreach (var index in indexes.OrderBy(i => i.Name, StringComparer.Ordinal))
                for (int i = 0; i < index.Columns.Count; i++)
                    result.Rows.Add(new object[] { index.Name, index.Primary ? "CLUSTERED" : "NONCLUSTERED", index.Unique, "ROWS_FILEGROUP", "PRIMARY", false, index.Primary, false, 0, false, false, true, true, index.Columns[i], i + 1, false, i + 1, false });
            return result;
        }

        // ---- TDS messages ----

        private static (int Type, byte[] Payload) ReadMessage(Stream stream)
        {
            var payload = new MemoryStream();
            int type = -1;
            while (true)
            {
                var header = ReadExactly(stream, 8);
                if (header == null) return (type, null);
                type = header[0];
                int length = (header[2] << 8) | header[3];
                payload.Write(ReadExactly(stream, length - 8) ?? throw new IOException("connection closed"), 0, length - 8);
                if ((header[1] & 0x01) != 0) return (type, payload.ToArray());
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private static void WriteMessage(Stream stream, byte[] payload)
        {
            const int MAX_DATA = 4096 - 8;
            byte packetId = 1;
            for (int offset = 0; offset < payload.Length || offset == 0; offset += MAX_DATA)
            {
                int length = Math.Min(MAX_DATA, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(payload, offset, length);
                if (last) break;
            }
            stream.Flush();
        }

        private static string Login7Database(byte[] login)
        {
            int offset = login[68] | (login[69] << 8), length = login[70] | (login[71] << 8);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        private static string BatchText(byte[] payload)
        {
            int headers = BitConverter.ToInt32(payload, 0);
            return Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
        }

        private static (string Statement, Dictionary<string, object> Parameters) ParseRpc(byte[] payload)
        {
            var reader = new Reader(payload, BitConverter.ToInt32(payload, 0));
            int nameLength = reader.UShort();
            // Only sp_executesql is run; any other procedure name fails with
            // NotSupportedException, reported as error 50000, where SQL Server would execute that
            // procedure.
            string procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Chars(nameLength);
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only sp_executesql is served");
            reader.UShort();
            var values = new List<(string, object)>();
            while (!reader.End)
            {
                var name = reader.Chars(reader.Byte());
                // The parameter status flags are skipped, so output parameters are never sent
                // back, unlike SQL Server, which returns them in RETURNVALUE tokens.
                reader.Byte();
                values.Add((name, reader.Value()));
            }
            var parameters = values.Skip(2).ToDictionary(v => v.Item1, v => v.Item2);
            return ((string)values[0].Item2, parameters);
        }

        private static void WritePrelogin(Writer w)
        {
            var options = new (byte Token, byte[] Data)[]
            {
                (0x00, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }), (0x03, new byte[4]), (0x04, new byte[] { 0 })
            };
            int offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                w.Byte(option.Token).Byte((byte)(offset >> 8)).Byte((byte)offset).Byte(0).Byte((byte)option.Data.Length);
                offset += option.Data.Length;
            }
            w.Byte(0xFF);
            foreach (var option in options) w.Bytes(option.Data);
        }

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static void WriteLoginAck(Writer w, string database)
        {
            WriteEnvChange(w, 1, BVarchar(database), BVarchar("master"));
            WriteEnvChange(w, 2, BVarchar("us_english"), BVarchar(""));
            // The packet size is reported as 4096 whatever the client asked for, and WriteMessage
            // splits replies by that size, where SQL Server can accept the requested size.
            WriteEnvChange(w, 4, BVarchar("4096"), BVarchar("4096"));
            WriteEnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            var program = "Microsoft SQL Server";
            w.Byte(0xAD).UShort((ushort)(1 + 4 + 1 + program.Length * 2 + 4)).Byte(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 }).BVarchar(program).Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
            WriteDone(w, 0xFD, 0, 0);
        }

        private static byte[] BVarchar(string value) => new Writer().BVarchar(value).ToArray();

        private static void WriteEnvChange(Writer w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Byte(0xE3).UShort((ushort)(1 + newValue.Length + oldValue.Length)).Byte(type).Bytes(newValue).Bytes(oldValue);
        }

        private static void WriteDone(Writer w, byte token, ushort status, long rowCount)
        {
            w.Byte(token).UShort(status).UShort(0xC1).Long(rowCount);
        }

        private static void WriteError(Writer w, int number, string message)
        {
            var body = new Writer().Int(number).Byte(1).Byte(16).UShort((ushort)message.Length).Bytes(Encoding.Unicode.GetBytes(message)).BVarchar("SqlServerStandIn").BVarchar("").Int(1).ToArray();
            w.Byte(0xAA).UShort((ushort)body.Length).Bytes(body);
        }

        private static void WriteColumns(Writer w, List<Column> columns)
        {
            w.Byte(0x81).UShort((ushort)columns.Count);
            foreach (var column in columns)
            {
                // Every column is flagged nullable with user type 0, whatever its NOT NULL
                // constraint in SQLite says, unlike SQL Server, which reports each column's real
                // nullability.
                w.UInt(0).UShort(0x0001);
                switch (column.Type)
                {
                    case "bit": w.Byte(0x68).Byte(1); break;
                    case "tinyint": w.Byte(0x26).Byte(1); break;
                    case "smallint": w.Byte(0x26).Byte(2); break;
                    case "int": w.Byte(0x26).Byte(4); break;
                    case "bigint": w.Byte(0x26).Byte(8); break;
                    case "real": w.Byte(0x6D).Byte(4); break;
                    case "float": w.Byte(0x6D).Byte(8); break;
                    case "decimal": case "numeric": w.Byte(0x6A).Byte(17).Byte(38).Byte((byte)column.Scale); break;
                    case "datetime": w.Byte(0x6F).Byte(8); break;
                    case "date": w.Byte(0x28); break;
                    case "uniqueidentifier": w.Byte(0x24).Byte(16); break;
                    // Binary and character columns are all sent as max-length PLP types, so
                    // clients see varbinary(max) and nvarchar(max) rather than the declared length
                    // SQL Server would report.
                    case "varbinary": w.Byte(0xA5).UShort(0xFFFF); break;
                    default: w.Byte(0xE7).UShort(0xFFFF).Bytes(Collation); break;
                }
                w.BVarchar(column.Name);
            }
        }

        private static void WriteRow(Writer w, List<Column> columns, object[] row)
        {
            w.Byte(0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                var value = row[i];
                var type = columns[i].Type;
                if (value == null)
                {
                    if (type == "nvarchar" || type == "varbinary") w.Long(-1);
                    else w.Byte(0);
                    continue;
                }
                var invariant = CultureInfo.InvariantCulture;
                switch (type)
                {
                    case "bit": w.Byte(1).Byte((byte)(Convert.ToBoolean(value is string s ? (object)(s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) : value, invariant) ? 1 : 0)); break;
                    case "tinyint": w.Byte(1).Byte(Convert.ToByte(value, invariant)); break;
                    case "smallint": w.Byte(2).Bytes(BitConverter.GetBytes(Convert.ToInt16(value, invariant))); break;
                    case "int": w.Byte(4).Int(Convert.ToInt32(value, invariant)); break;
                    case "bigint": w.Byte(8).Long(Convert.ToInt64(value, invariant)); break;
                    case "real": w.Byte(4).Bytes(BitConverter.GetBytes(Convert.ToSingle(value, invariant))); break;
                    case "float": w.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value, invariant))); break;
                    case "decimal":
                    case "numeric":
                        var scaled = BigInteger.Parse(Math.Round(Convert.ToDecimal(value, invariant), columns[i].Scale).ToString("F" + columns[i].Scale, invariant).Replace(".", ""), invariant);
                        var magnitude = BigInteger.Abs(scaled).ToByteArray();
                        var bytes = new byte[16];
                        Array.Copy(magnitude, bytes, Math.Min(16, magnitude.Length));
                        w.Byte(17).Byte((byte)(scaled.Sign < 0 ? 0 : 1)).Bytes(bytes);
                        break;
                    case "datetime":
                        var dateTime = value is DateTime d ? d : DateTime.Parse(value.ToString(), invariant);
                        w.Byte(8).Int((dateTime.Date - new DateTime(1900, 1, 1)).Days).UInt((uint)Math.Round(dateTime.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    case "date":
                        int days = ((value is DateTime dd ? dd : DateTime.Parse(value.ToString(), invariant)).Date - DateTime.MinValue).Days;
                        w.Byte(3).Byte((byte)days).Byte((byte)(days >> 8)).Byte((byte)(days >> 16));
                        break;
                    case "uniqueidentifier": w.Byte(16).Bytes((value is Guid g ? g : Guid.Parse(value.ToString())).ToByteArray()); break;
                    case "varbinary": Plp(w, value as byte[] ?? Encoding.UTF8.GetBytes(value.ToString())); break;
                    default: Plp(w, Encoding.Unicode.GetBytes(value is DateTime t ? t.ToString("yyyy-MM-ddTHH:mm:ss.fff", invariant) : Convert.ToString(value, invariant))); break;
                }
            }
        }

        private static void Plp(Writer w, byte[] data)
        {
            w.Long(data.Length);
            if (data.Length > 0) w.UInt((uint)data.Length).Bytes(data);
            w.UInt(0);
        }

        private class Writer
        {
            private readonly MemoryStream stream = new MemoryStream();
            public Writer Byte(byte value) { stream.WriteByte(value); return this; }
            public Writer Bytes(byte[] value) { stream.Write(value, 0, value.Length); return this; }
            public Writer UShort(ushort value) => Bytes(BitConverter.GetBytes(value));
            public Writer Int(int value) => Bytes(BitConverter.GetBytes(value));
            public Writer UInt(uint value) => Bytes(BitConverter.GetBytes(value));
            public Writer Long(long value) => Bytes(BitConverter.GetBytes(value));
            public Writer BVarchar(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
            public byte[] ToArray() => stream.ToArray();
        }

        private class Reader
        {
            private readonly byte[] data;
            private int position;
            public Reader(byte[] data, int position) { this.data = data; this.position = position; }
            public bool End => position >= data.Length;
            public byte Byte() => data[position++];
            public ushort UShort() { var v = BitConverter.ToUInt16(data, position); position += 2; return v; }
            public byte[] Bytes(int count) { var v = new byte[count]; Array.Copy(data, position, v, 0, count); position += count; return v; }
            public string Chars(int count) => Encoding.Unicode.GetString(Bytes(count * 2));

            /// <summary>
            /// A parameter's TYPE_INFO and value: character, integer, bit, float and decimal types.
            /// </summary>
            public object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0xE7: case 0xA7: case 0xEF: case 0xAF:
                        int maxLength = UShort();
                        Bytes(5);
                        var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.UTF8;
                        if (maxLength == 0xFFFF)
                        {
                            long total = BitConverter.ToInt64(Bytes(8), 0);
                            if (total == -1) return null;
                            var text = new MemoryStream();
                            for (int chunk; (chunk = BitConverter.ToInt32(Bytes(4), 0)) != 0;) text.Write(Bytes(chunk), 0, chunk);
                            return encoding.GetString(text.ToArray());
                        }
                        int length = UShort();
                        return length == 0xFFFF ? null : encoding.GetString(Bytes(length));
                    case 0x26: case 0x68: case 0x6D:
                        Byte();
                        int size = Byte();
                        if (size == 0) return null;
                        var bytes = Bytes(size);
                        if (type == 0x68) return bytes[0] != 0;
                        if (type == 0x6D) return size == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                        return size == 1 ? bytes[0] : size == 2 ? BitConverter.ToInt16(bytes, 0) : size == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                    case 0x6A: case 0x6C:
                        Byte();
                        Byte();
                        int scale = Byte();
                        int decimalSize = Byte();
                        if (decimalSize == 0) return null;
                        var sign = Byte();
                        var magnitude = new BigInteger(Bytes(decimalSize - 1).Concat(new byte[] { 0 }).ToArray());
                        return (decimal)magnitude / (decimal)Math.Pow(10, scale) * (sign == 0 ? -1 : 1);
                    default:
                        // Date, time, binary and GUID parameters fail here with error 8016,
                        // although SQL Server accepts them.
                        throw new SqlError(8016, $"The parameter type 0x{type:X2} is not supported by this server.");
                }
            }
        }
    }
}
