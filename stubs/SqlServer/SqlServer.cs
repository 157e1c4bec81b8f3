// SQL Server stand-in for DALUtil's tests and example: speaks the TDS that System.Data.SqlClient sends, on
// 127.0.0.1, and runs each statement in SQLite ("Mono.Data.Sqlite"), one in-memory database for all
// connections. Any login is taken; no TLS.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class SqlServer
{
    const string QueryNotification = "http://schemas.microsoft.com/SQL/Notifications/QueryNotification";
    static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0x34 };
    static DbConnection db;
    static Dictionary<string, List<string>> subscriptions = new Dictionary<string, List<string>>();
    static BlockingCollection<string> messages = new BlockingCollection<string>();
    Stream s;
    int size = 4096;
    MemoryStream buf = new MemoryStream();
    BinaryWriter w;

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? int.Parse(args[0]) : 1433).Join();
    }

    public static Thread Start(int port)
    {
        db = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
        db.ConnectionString = "Data Source=:memory:";
        db.Open();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var t = new Thread(() =>
        {
            while (true) new Thread(new SqlServer(listener.AcceptTcpClient().GetStream()).Serve) { IsBackground = true }.Start();
        }) { IsBackground = true };
        t.Start();
        return t;
    }

    SqlServer(Stream s)
    {
        this.s = s;
        w = new BinaryWriter(buf);
    }

    void Serve()
    {
        var net = new BinaryReader(s);
        try
        {
            while (true)
            {
                var m = new MemoryStream();
                byte[] h;
                do
                {
                    h = net.ReadBytes(8);
                    m.Write(net.ReadBytes((h[2] << 8 | h[3]) - 8), 0, (h[2] << 8 | h[3]) - 8);
                } while ((h[1] & 1) == 0);
                var r = new BinaryReader(m);
                m.Position = 0;
                // Any request type not handled below, such as transaction manager requests, gets
                // only an empty DONE in this stub and begins or commits nothing, unlike SQL
                // Server.
                if (h[0] == 0x12) w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                else if (h[0] == 0x10)
                {
                    r.ReadBytes(8);
                    size = r.ReadInt32();
                    Token(0xAD, () => { w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BStr("SqlServer"); w.Write(new byte[] { 11, 0, 0, 0 }); });
                    Token(0xE3, () => { w.Write(new byte[] { 7, 5 }); w.Write(Collation); w.Write((byte)0); });
                    Done(0, 0);
                }
                else if (h[0] == 1) Execute(Headers(r), Encoding.Unicode.GetString(r.ReadBytes((int)m.Length)), new Dictionary<string, object>());
                else if (h[0] == 3)
                {
                    string notify = Headers(r);
                    // The procedure in an RPC request is never looked at: this stub runs every RPC
                    // as sp_executesql with its first parameter as the statement, while SQL Server
                    // runs the procedure the request names.
                    r.ReadBytes(6); // procedure id of sp_executesql, option flags
                    var ps = new Dictionary<string, object>();
                    while (m.Position < m.Length)
                    {
                        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                        r.ReadByte();
                        ps[name == "" ? ps.Count.ToString() : name] = Value(r);
                    }
                    Execute(notify, (string)ps["0"], ps);
                }
                else Done(0, 0); // transaction manager requests
                byte[] d = buf.ToArray();
                for (int p = 0, n; p < d.Length; p += n)
                {
                    n = Math.Min(size - 8, d.Length - p);
                    s.Write(new byte[] { 4, (byte)(p + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 }, 0, 8);
                    s.Write(d, p, n);
                }
                buf.SetLength(0);
            }
        }
        catch (Exception) { } // connection closed
    }

    // Reads ALL_HEADERS and gives the query notification id, if any.
    string Headers(BinaryReader r)
    {
        string notify = null;
        long end = r.ReadInt32();
        while (r.BaseStream.Position < end)
        {
            long next = r.BaseStream.Position + r.ReadInt32();
            if (r.ReadUInt16() == 1) notify = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
            r.BaseStream.Position = next;
        }
        return notify;
    }

    object Value(BinaryReader r)
    {
        byte t = r.ReadByte();
        if (t == 0xE7)
        {
            r.ReadBytes(7);
            int n = r.ReadUInt16();
            return n == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(r.ReadBytes(n));
        }
        r.ReadByte();
        byte[] b = r.ReadBytes(r.ReadByte());
        if (b.Length == 0) return DBNull.Value;
        if (t == 0x6D) return b.Length == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0);
        if (t == 0x24) return new Guid(b);
        return b.Length == 8 ? BitConverter.ToInt64(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b[0];
    }

    // Answers SqlDependency's queue, service and dialog statements, and its RECEIVE with a queued message.
    void Broker(string sql, Dictionary<string, object> ps)
    {
        if (sql.Contains("BEGIN DIALOG"))
        {
            w.Write(new byte[] { 0xAC, 0, 0 });
            BStr("@dialog_handle");
            w.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0 }); // output, user type, flags
            TypeInfo(0x24);
            Write(0x24, Guid.NewGuid());
        }
        if (sql.Contains("WAITFOR(RECEIVE"))
        {
            string message;
            var rows = new List<object[]>();
            if (messages.TryTake(out message, Convert.ToInt32(ps["@p2"]))) rows.Add(new object[] { QueryNotification, Guid.NewGuid(), message });
            Result(new[] { "message_type_name", "conversation_handle", "message_body" }, new byte[] { 0xE7, 0x24, 0xF1 }, rows, null, null);
        }
    }

    void Execute(string notify, string sql, Dictionary<string, object> ps)
    {
        bool schemaOnly = sql.Contains("FMTONLY ON"), browse = sql.Contains("NO_BROWSETABLE ON");
        sql = Regex.Replace(sql, @"SET \w+ O(N|FF);", "");
        int affected = -1;
        Match change = Regex.Match(sql, @"^\s*(insert|update|delete)\s+(into\s+|from\s+)?\[?(\w+)", RegexOptions.IgnoreCase);
        // In this stub is_broker_enabled always reads true, unlike SQL Server, which reports the
        // database's setting. Dialog and RECEIVE statements are answered from an in-process queue,
        // which is filled only by this stub's own checks after insert, update and delete.
        if (sql.Contains("SqlQueryNotificationService-")) Broker(sql, ps);
        else if (sql.Contains("is_broker_enabled")) Result(new[] { "is_broker_enabled" }, new byte[] { 0x68 }, new List<object[]> { new object[] { true } }, null, null);
        else try
        {
            lock (db)
            {
                DbCommand c = db.CreateCommand();
                c.CommandText = sql;
                foreach (var p in ps.Skip(2))
                {
                    DbParameter q = c.CreateParameter();
                    q.ParameterName = p.Key;
                    q.Value = p.Value;
                    c.Parameters.Add(q);
                }
                using (DbDataReader r = c.ExecuteReader(browse ? CommandBehavior.KeyInfo : CommandBehavior.Default))
                {
                    do
                    {
                        if (r.FieldCount == 0) continue;
                        var rows = new List<object[]>();
                        while (!schemaOnly && r.Read())
                        {
                            rows.Add(new object[r.VisibleFieldCount]);
                            r.GetValues(rows.Last());
                        }
                        string[] names = Enumerable.Range(0, r.VisibleFieldCount).Select(r.GetName).ToArray();
                        byte[] types = names.Select((n, i) =>
                        {
                            TypeCode tc = Type.GetTypeCode(rows.Select(x => x[i]).FirstOrDefault(x => !(x is DBNull))?.GetType() ?? r.GetFieldType(i));
                            // Column types are not the declared ones that SQL Server sends. They
                            // are taken from the first non-null value's .NET type, or else from
                            // the reader's field type. SByte to UInt64 go as an 8-byte integer,
                            // Single to Decimal as a double, and all else, Boolean and DateTime
                            // included, as Unicode text.
                            return (byte)(tc < TypeCode.SByte || tc > TypeCode.Decimal ? 0xE7 : tc < TypeCode.Single ? 0x26 : 0x6D);
                        }).ToArray();
                        DataTable schema = r.GetSchemaTable();
                        List<string> tables = schema.Rows.Cast<DataRow>().Select(x => x["BaseTableName"] as string).Where(x => x != null).Distinct().ToList();
                        if (notify != null) subscriptions[notify] = tables;
                        Result(names, types, rows, browse ? schema : null, tables);
                    } while (r.NextResult());
                    affected = r.RecordsAffected;
                }
                if (change.Success && affected > 0) foreach (var sub in subscriptions.Where(x => x.Value.Contains(change.Groups[3].Value, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    subscriptions.Remove(sub.Key);
                    messages.Add("<QueryNotification xmlns=\"" + QueryNotification + "\" type=\"change\" source=\"data\" info=\"" + change.Groups[1].Value.ToLower()
                        + "\"><Message>" + sub.Key + "</Message></QueryNotification>");
                }
            }
        }
        catch (Exception e)
        {
            // This stub sends every failure, SQLite's own errors included, as error number 50000
            // with the exception's message, where SQL Server sends its own error numbers and
            // texts.
            Token(0xAA, () => { w.Write(50000); w.Write(new byte[] { 1, 16 }); UStr(e.Message); BStr(""); BStr(""); w.Write(1); });
            Done(2, 0);
            return;
        }
        Done(change.Success ? 0x10 : 0, affected); // a row count for INSERT, UPDATE and DELETE only
    }

    void Result(string[] names, byte[] types, List<object[]> rows, DataTable schema, List<string> tables)
    {
        w.Write((byte)0x81);
        w.Write((short)names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            w.Write(0);
            w.Write((short)9); // nullable, updatability unknown (not read-only)
            TypeInfo(types[i]);
            BStr(names[i]);
        }
        if (schema != null)
        {
            Token(0xA4, () => tables.ForEach(t => { w.Write((byte)1); UStr(t); }));
            Token(0xA5, () =>
            {
                for (int i = 0; i < names.Length; i++)
                {
                    DataRow x = schema.Rows[i];
                    w.Write(new byte[] { (byte)(i + 1), (byte)(tables.IndexOf(x["BaseTableName"] as string) + 1), (byte)(true.Equals(x["IsKey"]) ? 8 : 0) });
                }
            });
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < names.Length; i++) Write(types[i], row[i]);
        }
        Done(0x11, rows.Count);
    }

    void TypeInfo(byte t)
    {
        w.Write(t);
        if (t == 0xE7) w.Write((short)8000);
        w.Write(t == 0xE7 ? Collation : new[] { (byte)(t == 0x68 ? 1 : t == 0x24 ? 16 : t == 0xF1 ? 0 : 8) });
    }

    void Write(byte t, object v)
    {
        byte[] b = v is DBNull ? null : t == 0x26 ? BitConverter.GetBytes(Convert.ToInt64(v)) : t == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(v))
            : t == 0x68 ? BitConverter.GetBytes((bool)v) : t == 0x24 ? ((Guid)v).ToByteArray() : Encoding.Unicode.GetBytes(v.ToString());
        if (t == 0xE7) w.Write((short)(b == null ? -1 : b.Length));
        else if (t == 0xF1) w.Write(b == null ? -1L : b.Length);
        else w.Write((byte)(b == null ? 0 : b.Length));
        if (b == null) return;
        if (t == 0xF1) w.Write(b.Length);
        w.Write(b);
        if (t == 0xF1) w.Write(0);
    }

    void Done(int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((short)status);
        w.Write((short)0);
        w.Write(count);
    }

    void Token(byte token, Action body)
    {
        w.Write(token);
        long at = buf.Position;
        w.Write((short)0);
        body();
        long end = buf.Position;
        buf.Position = at;
        w.Write((short)(end - at - 2));
        buf.Position = end;
    }

    void BStr(string v)
    {
        w.Write((byte)v.Length);
        w.Write(Encoding.Unicode.GetBytes(v));
    }

    void UStr(string v)
    {
        w.Write((short)v.Length);
        w.Write(Encoding.Unicode.GetBytes(v));
    }
}
