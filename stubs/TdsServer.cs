// Stand-in for SQL Server: a small TDS server on this machine that the real System.Data.SqlClient
// talks to without TLS. It answers logins, SQL batches, procedure calls and sp_executesql,
// transactions and SqlBulkCopy from ErpDatabase, one connection per thread, one request at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Column = Beltaro.Erp.Stubs.ErpDatabase.Column;

namespace Beltaro.Erp.Stubs
{
    public class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static long transactionIds;

        readonly ErpDatabase db;
        readonly NetworkStream stream;
        List<Action>? undo;
        long transactionId;
        string? bulkTable;

        TdsServer(ErpDatabase db_, NetworkStream stream_)
        {
            db = db_;
            stream = stream_;
        }

        public static void Start(ErpDatabase db, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new TdsServer(db, client.GetStream()).Serve()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    byte[] message = Receive(out int type);
                    var w = new BinaryWriter(new MemoryStream());
                    // Every request runs under one lock on the whole database, and uncommitted
                    // changes sit directly in the tables, so other connections read them at once;
                    // SQL Server under its default READ COMMITTED level does not return another
                    // session's uncommitted rows.
                    lock (db)
                    {
                        try
                        {
                            Answer(type, new BinaryReader(new MemoryStream(message)), w);
                        }
                        catch (Exception e)
                        {
                            w = new BinaryWriter(new MemoryStream());
                            Token(w, 0xAA, b =>
                            {
                                // Every error is sent with state 1 and severity 16, whatever it
                                // is; SQL Server sets severity and state for each error.
                                b.Write(e is ErpDatabase.SqlError error ? error.Number : 50000);
                                b.Write((byte)1);
                                b.Write((byte)16);
                                b.Write((ushort)e.Message.Length);
                                b.Write(Encoding.Unicode.GetBytes(e.Message));
                                BVarChar(b, "ERP");
                                BVarChar(b, "");
                                b.Write(1);
                            });
                            Done(w, type == 3 ? 0xFE : 0xFD, 2, 0, 0);
                        }
                    }
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException)
            {
                // The client went away; a transaction it left open is rolled back.
                lock (db) Rollback(undo);
                stream.Dispose();
            }
        }

        byte[] Receive(out int type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        void Send(byte[] payload)
        {
            const int size = 8000 - 8;
            for (int offset = 0, id = 1; ; offset += size, id++)
            {
                int n = Math.Min(size, payload.Length - offset);
                bool last = offset + n >= payload.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                stream.Write(payload, offset, n);
                if (last) break;
            }
        }

        void Answer(int type, BinaryReader r, BinaryWriter w)
        {
            if (type == 0x01 || type == 0x03 || type == 0x0E) r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            switch (type)
            {
                case 0x12: // PRELOGIN: VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS
                    w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2, 0, 0 });
                    break;
                // The login packet is not read, so any user name and password are accepted and the
                // requested database is ignored, the session always reporting ERP; SQL Server
                // checks the credentials and switches to the requested database or fails the
                // login.
                case 0x10: // LOGIN7
                    EnvChange(w, 1, B("ERP"), B("master"));
                    EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
                    EnvChange(w, 4, B("8000"), B("4096"));
                    Token(w, 0xAD, b =>
                    {
                        b.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                        BVarChar(b, "ERP stand-in");
                        b.Write(new byte[] { 15, 0, 0, 0 });
                    });
                    Done(w, 0xFD, 0, 0, 0);
                    break;
                case 0x01:
                    Batch(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))), w);
                    break;
                case 0x03:
                    Rpc(r, w);
                    break;
                case 0x0E:
                    int request = r.ReadUInt16();
                    byte[] Descriptor() => new byte[] { 8 }.Concat(BitConverter.GetBytes(transactionId)).ToArray();
                    // Only begin (5), commit (7) and rollback (8) are handled, and the isolation
                    // level in a begin request is not read; SQL Server also handles save points
                    // and applies the requested isolation level.
                    if (request == 5)
                    {
                        undo = new List<Action>();
                        transactionId = Interlocked.Increment(ref transactionIds);
                        EnvChange(w, 8, Descriptor(), new byte[] { 0 });
                    }
                    else if (request == 7 || request == 8)
                    {
                        if (request == 8) Rollback(undo);
                        undo = null;
                        EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[] { 0 }, Descriptor());
                    }
                    else throw ErpDatabase.Error(50000, $"Transaction request {request} is not supported.");
                    Done(w, 0xFD, 0, 0, 0);
                    break;
                case 0x07:
                    BulkLoad(r, w);
                    break;
                case 0x06: // attention
                    Done(w, 0xFD, 0x20, 0, 0);
                    break;
                default:
                    throw ErpDatabase.Error(50000, $"Message type {type} is not supported.");
            }
        }

        void Batch(string text, BinaryWriter w)
        {
            // SqlBulkCopy first asks for @@trancount, the destination's columns and their collations.
            Match bulkInfo = Regex.Match(text, @"FMTONLY ON\s+select \* from (\S+)", RegexOptions.IgnoreCase);
            Match insertBulk = Regex.Match(text, @"^\s*insert bulk (\S+)", RegexOptions.IgnoreCase);
            if (bulkInfo.Success)
            {
                ErpDatabase.Table table = db.GetTable(bulkInfo.Groups[1].Value);
                var trancount = new[] { new Column { Type = "int" } };
                ColMetadata(w, trancount);
                Row(w, trancount, new object?[] { undo == null ? 0 : 1 });
                Done(w, 0xFD, 0x11, 0xC1, 1);
                ColMetadata(w, table.Columns);
                Done(w, 0xFD, 0x01, 0, 0);
                var collations = new[] { "colid", "name", "tds_collation", "collation_name" }.Select(n => new Column { Name = n }).ToArray();
                ColMetadata(w, collations);
                // Collation details come back null for every column, nvarchar ones included, where
                // SQL Server gives each character column's actual collation.
                foreach (Column column in table.Columns) Row(w, collations, new object?[] { null, column.Name, null, null });
                Done(w, 0xFD, 0x10, 0xC1, table.Columns.Count);
            }
            else if (insertBulk.Success)
            {
                // Only the table name is taken from INSERT BULK and its options are dropped; every
                // row then passes through ErpDatabase.Insert, which always checks foreign keys,
                // whereas SQL Server's bulk load skips constraint checks unless CHECK_CONSTRAINTS
                // is given.
                bulkTable = insertBulk.Groups[1].Value;
                Done(w, 0xFD, 0, 0, 0);
            }
            else Results(w, db.Execute(text, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase), undo), false);
        }

        void Rpc(BinaryReader r, BinaryWriter w)
        {
            int nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Utf16(r, nameLength);
            r.ReadUInt16(); // option flags
            var parameters = new List<(string Name, byte Status, string Type, object? Value)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Utf16(r, r.ReadByte());
                byte status = r.ReadByte();
                var (type, plp) = ReadType(r);
                parameters.Add((name, status, type, ReadValue(r, type, plp)));
            }

            var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            string? body;
            if (procedure == "#10") // sp_executesql @stmt, @params, values
            {
                body = (string?)parameters[0].Value ?? "";
                foreach (var p in parameters.Skip(2))
                {
                    if ((p.Status & 2) != 0) throw ErpDatabase.Error(8178, $"The parameterized query '({parameters[1].Value}){body}' expects the parameter '{p.Name}', which was not supplied.");
                    args[p.Name] = p.Value;
                }
            }
            else
            {
                if (!db.Procedures.TryGetValue(procedure.Split('.').Last().Trim('[', ']'), out body)) throw ErpDatabase.Error(2812, $"Could not find stored procedure '{procedure}'.");
                var declared = Regex.Matches(body, @"@\w+").Select(m => m.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parameters)
                {
                    if (!declared.Contains(p.Name)) throw ErpDatabase.Error(8145, $"{p.Name} is not a parameter for procedure {procedure}.");
                    args[p.Name] = p.Value;
                }
                // SQL Server instead gives error 201 for an omitted parameter that has no declared
                // default.
                foreach (string name in declared) args.TryAdd(name, null); // every parameter defaults to NULL
            }

            Results(w, db.Execute(body, args, undo), true);
            // The return status is always 0 here; SQL Server sends the procedure's RETURN value.
            w.Write((byte)0x79); // RETURNSTATUS
            w.Write(0);
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = parameters[i];
                if ((p.Status & 1) == 0) continue;
                w.Write((byte)0xAC); // RETURNVALUE
                w.Write((ushort)i);
                BVarChar(w, p.Name);
                w.Write((byte)1);
                w.Write(0);
                w.Write((ushort)0);
                TypeInfo(w, p.Type);
                Value(w, p.Type, args[p.Name]);
            }
            Done(w, 0xFE, 0, 0, 0);
        }

        void BulkLoad(BinaryReader r, BinaryWriter w)
        {
            if (r.ReadByte() != 0x81 || bulkTable == null) throw ErpDatabase.Error(4804, "Bulk load data was expected after INSERT BULK.");
            var columns = new List<(string Name, string Type, bool Plp)>();
            for (int count = r.ReadUInt16(); count > 0; count--)
            {
                r.ReadBytes(6); // user type, flags
                var (type, plp) = ReadType(r);
                columns.Add((Utf16(r, r.ReadByte()), type, plp));
            }
            ErpDatabase.Table table = db.GetTable(bulkTable);
            bulkTable = null;
            var inserted = new List<Action>();
            int rows = 0;
            try
            {
                // One batch: a refused row leaves none of the others.
                for (; r.ReadByte() == 0xD1; rows++)
                    db.Insert(table, columns.Select(c => c.Name).ToList(), columns.Select(c => ReadValue(r, c.Type, c.Plp)).ToList(), inserted);
            }
            catch
            {
                Rollback(inserted);
                throw;
            }
            undo?.AddRange(inserted);
            Done(w, 0xFD, 0x10, 0, rows);
        }

        static void Rollback(List<Action>? steps)
        {
            if (steps == null) return;
            for (int i = steps.Count - 1; i >= 0; i--) steps[i]();
            steps.Clear();
        }

        void Results(BinaryWriter w, List<object> results, bool inProcedure)
        {
            int token = inProcedure ? 0xFF : 0xFD;
            for (int i = 0; i < results.Count; i++)
            {
                int more = inProcedure || i < results.Count - 1 ? 1 : 0;
                if (results[i] is ValueTuple<Column[], List<object?[]>> set)
                {
                    ColMetadata(w, set.Item1);
                    foreach (object?[] row in set.Item2) Row(w, set.Item1, row);
                    Done(w, token, 0x10 | more, 0xC1, set.Item2.Count);
                }
                else Done(w, token, 0x10 | more, 0xC3, (int)results[i]);
            }
            if (results.Count == 0 && !inProcedure) Done(w, 0xFD, 0, 0, 0);
        }

        static void ColMetadata(BinaryWriter w, IList<Column> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                w.Write(0);
                // All columns, identity ones included, are reported as nullable; SQL Server never
                // reports an identity column as nullable.
                w.Write((ushort)(column.Identity ? 0x11 : 0x01)); // nullable, identity
                TypeInfo(w, column.Type);
                BVarChar(w, column.Name);
            }
        }

        static void Row(BinaryWriter w, IList<Column> columns, object?[] values)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++) Value(w, columns[i].Type, values[i]);
        }

        static int IntSize(string type) => type == "bigint" ? 8 : type == "int" ? 4 : type == "smallint" ? 2 : 1;

        static void TypeInfo(BinaryWriter w, string type)
        {
            if (type == "bit") w.Write(new byte[] { 0x68, 1 });
            else if (type == "datetime") w.Write(new byte[] { 0x6F, 8 });
            else if (type == "nvarchar")
            {
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else w.Write(new byte[] { 0x26, (byte)IntSize(type) });
        }

        static (string Type, bool Plp) ReadType(BinaryReader r)
        {
            byte code = r.ReadByte();
            switch (code)
            {
                case 0x26: return (r.ReadByte() switch { 8 => "bigint", 4 => "int", 2 => "smallint", _ => "tinyint" }, false);
                case 0x68: r.ReadByte(); return ("bit", false);
                case 0x6F: r.ReadByte(); return ("datetime", false);
                case 0xE7:
                    int maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    return ("nvarchar", maxLength == 0xFFFF);
                default: throw ErpDatabase.Error(50000, $"TDS type 0x{code:X2} is not supported by this stand-in.");
            }
        }

        static void Value(BinaryWriter w, string type, object? value)
        {
            if (type == "nvarchar")
            {
                byte[]? text = value == null ? null : Encoding.Unicode.GetBytes((string)value);
                w.Write((ushort)(text?.Length ?? 0xFFFF));
                if (text != null) w.Write(text);
            }
            else if (value == null) w.Write((byte)0);
            else if (type == "bit") w.Write(new byte[] { 1, (byte)((bool)value ? 1 : 0) });
            else if (type == "datetime")
            {
                var date = (DateTime)value;
                w.Write((byte)8);
                w.Write((date.Date - Epoch).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else
            {
                w.Write((byte)IntSize(type));
                w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, IntSize(type));
            }
        }

        static object? ReadValue(BinaryReader r, string type, bool plp)
        {
            if (plp)
            {
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                var text = new MemoryStream();
                for (uint n; (n = r.ReadUInt32()) != 0;) text.Write(r.ReadBytes((int)n));
                return Encoding.Unicode.GetString(text.ToArray());
            }
            if (type == "nvarchar")
            {
                int length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            int size = r.ReadByte();
            if (size == 0) return null;
            byte[] b = r.ReadBytes(size);
            if (type == "bit") return b[0] != 0;
            if (type == "datetime") return Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
            return size == 1 ? b[0] : size == 2 ? BitConverter.ToInt16(b) : size == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var content = new MemoryStream();
            body(new BinaryWriter(content));
            w.Write(token);
            w.Write((ushort)content.Length);
            w.Write(content.ToArray());
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue) => Token(w, 0xE3, b =>
        {
            b.Write(type);
            b.Write(newValue);
            b.Write(oldValue);
        });

        static void Done(BinaryWriter w, int token, int status, int command, long count)
        {
            w.Write((byte)token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        static byte[] B(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

        static void BVarChar(BinaryWriter w, string text) => w.Write(B(text));

        static string Utf16(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
    }
}
