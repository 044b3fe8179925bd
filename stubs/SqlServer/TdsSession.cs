// Part of the SQL Server stand-in (see Program.cs): one client's TDS 7.4
// conversation, PRELOGIN and LOGIN7 to SQL batches, RPCs and transactions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Stubs.SqlServer {
    /// <summary>
    /// Serves one TDS connection.
    /// </summary>
    internal sealed class TdsSession : IDisposable {

        #region Constructors

        public TdsSession(Stream stream, string folder, string user, string password) {
            _stream = stream;
            _user = user;
            _password = password;
            _database = new Database(folder);
        }

        #endregion

        #region Fields

        /// <summary>Latin1_General, case-insensitive (LCID 0x0409).</summary>
        private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Stream _stream;

        private readonly string _user, _password;

        private readonly Database _database;

        private readonly MemoryStream _out = new MemoryStream();

        private BinaryWriter _w => new BinaryWriter(_out, Encoding.Unicode, true);

        private int _packetSize = 4096;

        private string _loginDatabase, _loginFile;

        private long _transaction;

        #endregion

        #region Methods

        public void Dispose() => _database.Dispose();

        /// <summary>
        /// Answers the client's messages until it leaves.
        /// </summary>
        public void Run() {
            while (true) {
                (byte type, byte status, byte[] data) = _read();
                if ((status & 0x08) != 0 && _loginDatabase != null)
                    _database.Open(_loginDatabase, _loginFile);
                switch (type) {
                    case 0x12: _preLogin(); break;
                    case 0x10: if (!_login(data)) return; break;
                    case 0x01: _batch(data); break;
                    case 0x03: _rpc(data); break;
                    case 0x0E: _transactionManager(data); break;
                    // An attention is answered at once because each request runs to its end before
                    // the next packet is read, so nothing is cancelled; SQL Server stops the
                    // running request.
                    case 0x06: _done(0xFD, 0x20, 0, 0); _send(); break;
                }
            }
        }

        #region Packets

        private (byte, byte, byte[]) _read() {
            var data = new MemoryStream();
            var header = new byte[8];
            byte type, status, first = 0xFF;
            do {
                _stream.ReadExactly(header);
                type = header[0];
                status = header[1];
                if (first == 0xFF) first = status;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                _stream.ReadExactly(body);
                data.Write(body);
            } while ((status & 0x01) == 0);
            return (type, first, data.ToArray());
        }

        /// <summary>
        /// Sends the tokens written so far as one tabular result.
        /// </summary>
        private void _send() {
            byte[] data = _out.ToArray();
            _out.SetLength(0);
            int chunk = _packetSize - 8, offset = 0;
            byte id = 1;
            do {
                int n = Math.Min(chunk, data.Length - offset);
                bool last = offset + n >= data.Length;
                _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0),
                    (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
                _stream.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
            _stream.Flush();
        }

        #endregion

        #region Login

        private void _preLogin() {
            // VERSION, ENCRYPTION (not supported: no TLS follows), INSTOPT,
            // THREADID, MARS, then their data after the 26 bytes of options.
            byte[] options = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1,
                0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 };
            _out.Write(options);
            _packetSize = 4096;
            _send();
        }

        private static string _text(byte[] data, int offsetAt) {
            int offset = BitConverter.ToUInt16(data, offsetAt);
            int length = BitConverter.ToUInt16(data, offsetAt + 2);
            return Encoding.Unicode.GetString(data, offset, length * 2);
        }

        private bool _login(byte[] data) {
            int size = BitConverter.ToInt32(data, 8);
            string user = _text(data, 40);
            int offset = BitConverter.ToUInt16(data, 44);
            var password = new byte[BitConverter.ToUInt16(data, 46) * 2];
            for (int i = 0; i < password.Length; i++) {
                int b = data[offset + i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            if (user != _user || Encoding.Unicode.GetString(password) != _password) {
                _error(18456, 14, "Login failed for user '" + user + "'.");
                _done(0xFD, 0x02, 0, 0);
                _send();
                return false;
            }
            _loginDatabase = _text(data, 68);
            _loginFile = _text(data, 82);
            if (_loginDatabase.Length == 0) _loginDatabase = "master";
            if (_loginFile.Length == 0) _loginFile = null;
            // Because the SQLite file is created when missing, a login naming an unknown database
            // succeeds with an empty one, where SQL Server fails with error 4060.
            try { _database.Open(_loginDatabase, _loginFile); }
            catch (Exception e) {
                _error(4060, 11, "Cannot open database \"" + _loginDatabase +
                    "\" requested by the login. " + e.Message);
                _done(0xFD, 0x02, 0, 0);
                _send();
                return false;
            }
            _envChange(1, _database.Name, "master");
            _token(0xE3, w => {
                w.Write((byte)7);
                w.Write((byte)_collation.Length);
                w.Write(_collation);
                w.Write((byte)0);
            });
            if (size >= 512 && size <= 32767) _packetSize = size;
            _envChange(4, _packetSize.ToString(), "4096");
            _token(0xAD, w => {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                _bVarChar(w, "SQL Server stand-in");
                w.Write(new byte[] { 15, 0, 0, 1 });
            });
            _done(0xFD, 0, 0, 0);
            _send();
            return true;
        }

        #endregion

        #region Requests

        private static int _skipHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

        private void _batch(byte[] data) {
            int start = _skipHeaders(data);
            _results(_database.Run(Encoding.Unicode.GetString(data, start,
                data.Length - start), null), false);
        }

        private void _rpc(byte[] data) {
            var r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            r.BaseStream.Position = _skipHeaders(data);
            ushort nameLength = r.ReadUInt16();
            string name = nameLength == 0xFFFF
                ? (r.ReadUInt16() == 10 ? "sp_executesql" : "")
                : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            var values = new List<(string Name, object Value, bool Default)>();
            while (r.BaseStream.Position < data.Length) {
                string parameter = new string(r.ReadChars(r.ReadByte()));
                byte status = r.ReadByte();
                values.Add((parameter, _value(r), (status & 0x02) != 0));
            }
            IEnumerable<Result> results;
            try {
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) {
                    string declared = values.Count > 1 ? values[1].Value as string : null;
                    foreach (var v in values.Skip(2))
                        if (!v.Default) parameters[v.Name] = v.Value;
                    foreach (string p in Database.Declared(declared))
                        if (!parameters.ContainsKey(p))
                            throw new SqlError(8178, "The parameterized query '(" +
                                declared + ")" + values[0].Value + "' expects the " +
                                "parameter '" + p + "', which was not supplied.");
                    results = _database.Run((string)values[0].Value, parameters);
                } else {
                    foreach (var v in values)
                        if (!v.Default) parameters[v.Name] = v.Value;
                    results = _database.RunProcedure(name, parameters);
                }
            } catch (SqlError e) {
                results = new Result[0];
                _error(e.Number, 16, e.Message);
            }
            _results(results, true);
        }

        private void _transactionManager(byte[] data) {
            switch (BitConverter.ToUInt16(data, _skipHeaders(data))) {
                case 5:
                    _database.Begin();
                    _token(0xE3, w => {
                        w.Write((byte)8);
                        w.Write((byte)8);
                        w.Write(++_transaction);
                        w.Write((byte)0);
                    });
                    break;
                case 7:
                case 8:
                    bool commit = BitConverter.ToUInt16(data, _skipHeaders(data)) == 7;
                    if (commit) _database.Commit(); else _database.Rollback();
                    _token(0xE3, w => {
                        w.Write((byte)(commit ? 9 : 10));
                        w.Write((byte)0);
                        w.Write((byte)8);
                        w.Write(_transaction);
                    });
                    break;
            }
            _done(0xFD, 0, 0, 0);
            _send();
        }

        /// <summary>
        /// Sends the results of a batch or an RPC, and an error where one
        /// stops it.
        /// </summary>
        private void _results(IEnumerable<Result> results, bool rpc) {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            bool failed = false;
            try {
                foreach (Result result in results) {
                    // The old database name is sent empty here, where SQL Server sends the name of
                    // the database being left.
                    if (result.ChangedDatabase) _envChange(1, _database.Name, "");
                    if (result.Columns != null) _resultSet(result);
                    _done(done, (ushort)(0x01 | (result.Count >= 0 ? 0x10 : 0)),
                        result.Command, result.Count);
                }
            } catch (SqlError e) {
                // Any error ends the rest of the batch here, while SQL Server goes on to the next
                // statement after many statement-level errors, such as a constraint violation.
                _error(e.Number, 16, e.Message);
                failed = true;
            }
            if (rpc) {
                _token(0x79, null, 0);
                _done(0xFE, (ushort)(failed ? 0x02 : 0), 0, 0);
            } else _done(0xFD, (ushort)(failed ? 0x02 : 0), 0, 0);
            _send();
        }

        #endregion

        #region Tokens

        private void _token(byte token, Action<BinaryWriter> body, int? fixedValue = null) {
            BinaryWriter w = _w;
            w.Write(token);
            if (fixedValue != null) {
                w.Write(fixedValue.Value);
                return;
            }
            var content = new MemoryStream();
            body(new BinaryWriter(content, Encoding.Unicode));
            w.Write((ushort)content.Length);
            w.Write(content.ToArray());
        }

        private static void _bVarChar(BinaryWriter w, string text) {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void _usVarChar(BinaryWriter w, string text) {
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private void _envChange(byte type, string value, string old) =>
            _token(0xE3, w => {
                w.Write(type);
                _bVarChar(w, value);
                _bVarChar(w, old);
            });

        private void _error(int number, byte severity, string message) =>
            _token(0xAA, w => {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                _usVarChar(w, message);
                _bVarChar(w, "stand-in");
                _bVarChar(w, "");
                w.Write(1);
            });

        private void _done(byte token, ushort status, ushort command, long count) {
            if (_database.InTransaction) status |= 0x04;
            BinaryWriter w = _w;
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(Math.Max(count, 0));
        }

        /// <summary>
        /// Writes COLMETADATA, TABNAME and COLINFO where browsing, then ROWs.
        /// </summary>
        private void _resultSet(Result result) {
            BinaryWriter w = _w;
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            foreach (Column c in result.Columns) {
                w.Write(0);
                w.Write((ushort)(0x0001 | 0x0004));
                _typeInfo(w, c);
                _bVarChar(w, c.Name);
            }
            if (_database.BrowseTable) {
                List<string> tables = result.Columns.Where(c => c.BaseTable != null)
                    .Select(c => c.BaseTable).Distinct().ToList();
                _token(0xA4, t => {
                    foreach (string table in tables) {
                        t.Write((byte)1);
                        _usVarChar(t, table);
                    }
                });
                _token(0xA5, t => {
                    for (int i = 0; i < result.Columns.Count; i++) {
                        Column c = result.Columns[i];
                        bool renamed = c.BaseColumn != null && c.BaseColumn != c.Name;
                        t.Write((byte)(i + 1));
                        t.Write((byte)(c.BaseTable == null ? 0 : tables.IndexOf(c.BaseTable) + 1));
                        t.Write((byte)((c.BaseTable == null ? 0x04 : 0) |
                            (c.IsKey ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                        if (renamed) _bVarChar(t, c.BaseColumn);
                    }
                });
            }
            foreach (object[] row in result.Rows) {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    _valueOut(w, result.Columns[i], row[i]);
            }
        }

        private static void _typeInfo(BinaryWriter w, Column c) {
            switch (c.Kind) {
                case Kind.Int: w.Write((byte)0x26); w.Write((byte)c.Size); break;
                case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case Kind.Float: w.Write((byte)0x6D); w.Write((byte)c.Size); break;
                case Kind.Decimal:
                    // Precision is always sent as 38, the largest allowed, where SQL Server sends
                    // the column's declared precision.
                    w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write(c.Scale);
                    break;
                case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case Kind.DateTime2: w.Write((byte)0x2A); w.Write((byte)7); break;
                case Kind.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
                case Kind.NVarChar:
                    w.Write((byte)0xE7);
                    w.Write((ushort)(c.Size < 0 ? 0xFFFF : c.Size * 2));
                    w.Write(_collation);
                    break;
                case Kind.VarBinary:
                    w.Write((byte)0xA5);
                    w.Write((ushort)(c.Size < 0 ? 0xFFFF : c.Size));
                    break;
            }
        }

        /// <summary>
        /// Writes a value of a ROW, turned from SQLite's into the column's kind.
        /// </summary>
        private static void _valueOut(BinaryWriter w, Column c, object value) {
            bool isNull = value is DBNull || value == null;
            bool variable = c.Kind == Kind.NVarChar || c.Kind == Kind.VarBinary;
            if (isNull) {
                if (!variable) w.Write((byte)0);
                else if (c.Size < 0) w.Write(ulong.MaxValue);
                else w.Write((ushort)0xFFFF);
                return;
            }
            byte[] bytes;
            switch (c.Kind) {
                case Kind.Int:
                    bytes = BitConverter.GetBytes(Convert.ToInt64(value)).Take(c.Size).ToArray();
                    break;
                case Kind.Bit: bytes = new[] { (byte)(Convert.ToInt64(value) != 0 ? 1 : 0) }; break;
                case Kind.Float:
                    bytes = c.Size == 4 ? BitConverter.GetBytes(Convert.ToSingle(value))
                        : BitConverter.GetBytes(Convert.ToDouble(value));
                    break;
                case Kind.Decimal:
                    var scaled = new BigInteger(Math.Round(Convert.ToDecimal(value) *
                        (decimal)Math.Pow(10, c.Scale)));
                    bytes = new byte[17];
                    bytes[0] = (byte)(scaled.Sign < 0 ? 0 : 1);
                    BigInteger.Abs(scaled).ToByteArray(true).CopyTo(bytes, 1);
                    break;
                case Kind.DateTime:
                case Kind.DateTime2:
                    DateTime date = value is string text ? DateTime.Parse(text,
                        System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDateTime(value);
                    if (c.Kind == Kind.DateTime) {
                        TimeSpan time = date.TimeOfDay;
                        bytes = BitConverter.GetBytes((date.Date - new DateTime(1900, 1, 1)).Days)
                            .Concat(BitConverter.GetBytes((uint)Math.Round(time.Ticks * 300.0 /
                                TimeSpan.TicksPerSecond))).ToArray();
                    } else
                        bytes = BitConverter.GetBytes(date.TimeOfDay.Ticks).Take(5)
                            .Concat(BitConverter.GetBytes(date.Date.Ticks / TimeSpan.TicksPerDay)
                                .Take(3)).ToArray();
                    break;
                case Kind.Guid:
                    bytes = (value is byte[] raw ? new Guid(raw) : Guid.Parse(value.ToString()))
                        .ToByteArray();
                    break;
                case Kind.NVarChar:
                    bytes = Encoding.Unicode.GetBytes(value is byte[] blob
                        ? Convert.ToHexString(blob)
                        : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                default:
                    bytes = value as byte[] ?? Encoding.UTF8.GetBytes(value.ToString());
                    break;
            }
            if (!variable) w.Write((byte)bytes.Length);
            else if (c.Size >= 0) w.Write((ushort)bytes.Length);
            else {
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) w.Write(bytes.Length);
                w.Write(bytes);
                w.Write(0);
                return;
            }
            w.Write(bytes);
        }

        /// <summary>
        /// Reads the TYPE_INFO and value of an RPC parameter.
        /// </summary>
        private static object _value(BinaryReader r) {
            byte type = r.ReadByte();
            int length = 0;
            byte scale = 0;
            switch (type) {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    length = r.ReadByte(); break;
                case 0x2A: scale = r.ReadByte(); break;
                case 0x6A: case 0x6C: length = r.ReadByte(); r.ReadByte(); scale = r.ReadByte(); break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    length = r.ReadUInt16(); r.ReadBytes(5); break;
                case 0xA5: case 0xAD: length = r.ReadUInt16(); break;
                // Types such as date, time, datetimeoffset, sql_variant and table-valued
                // parameters are refused with error 8009 here, though SQL Server accepts them.
                default: throw new SqlError(8009, "Unsupported parameter type 0x" + type.ToString("X2") + ".");
            }
            byte[] data;
            if (length == 0xFFFF) {
                ulong total = r.ReadUInt64();
                if (total == ulong.MaxValue) return null;
                var plp = new MemoryStream();
                for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                    plp.Write(r.ReadBytes(chunk));
                data = plp.ToArray();
            } else {
                int n = type >= 0xA5 ? r.ReadUInt16() : r.ReadByte();
                if (n == 0xFFFF || n == 0 && type < 0xA5) return null;
                data = r.ReadBytes(n);
            }
            switch (type) {
                case 0x26:
                    return data.Length switch { 1 => data[0], 2 => BitConverter.ToInt16(data),
                        4 => BitConverter.ToInt32(data), _ => (object)BitConverter.ToInt64(data) };
                case 0x68: return data[0] != 0;
                case 0x6D: return data.Length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
                case 0x6A: case 0x6C:
                    var magnitude = (decimal)new BigInteger(data.AsSpan(1), true);
                    return (data[0] == 0 ? -magnitude : magnitude) / (decimal)Math.Pow(10, scale);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(data, 4) *
                            (double)TimeSpan.TicksPerSecond / 300));
                case 0x24: return new Guid(data);
                case 0x2A:
                    int timeBytes = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    return new DateTime(_int(data, timeBytes, 3) * TimeSpan.TicksPerDay +
                        _int(data, 0, timeBytes) * (long)Math.Pow(10, 7 - scale));
                case 0xE7: case 0xEF: return Encoding.Unicode.GetString(data);
                // Varchar parameters are decoded as Latin1 whatever their collation, where SQL
                // Server uses the code page that the collation names.
                case 0xA7: case 0xAF: return Encoding.Latin1.GetString(data);
                default: return data;
            }
        }

        private static long _int(byte[] data, int offset, int count) {
            long value = 0;
            for (int i = count - 1; i >= 0; i--) value = value << 8 | data[offset + i];
            return value;
        }

        #endregion

        #endregion
    }
}
