// A stand-in for SQL Server, for tests of code that uses System.Data.SqlClient where no real server
// can be had: a small TDS 7.4 server on 127.0.0.1 over an in-memory catalog. It is no mock: what a
// query returns comes from what earlier statements stored, and errors carry SQL Server's numbers
// (102 syntax, 207 column, 208 object, 1801 database exists, 2714 object exists, 3701 cannot drop,
// 4060 cannot open database, ...). Statements are parsed with Microsoft.SqlServer.TransactSql.ScriptDom
// and evaluated node by node; any node outside the supported set answers error 40517 saying so.
//
// Protocol: PRELOGIN (no encryption), LOGIN7 with any SQL login, SQL_BATCH, RPC to sp_executesql,
// SqlBulkCopy (its metadata batch, INSERT BULK and the BULK_LOAD stream), ATTENTION, pooled
// connection reset. Each socket is served on its own thread; one lock covers the catalog.
// T-SQL: batches of statements with or without semicolons (no GO); DECLARE, SET @v =, SELECT @v = ..
// (row by row over FROM/WHERE), IF/ELSE, BEGIN..END, PRINT, EXECUTE (@sql), EXEC sp_tablecollations_100,
// SET FMTONLY/NOCOUNT (other SET x ON/OFF accepted); CREATE DATABASE [COLLATE], ALTER DATABASE
// SET SINGLE_USER/MULTI_USER | COLLATE; CREATE TABLE, ALTER TABLE ADD (IDENTITY, NULL/NOT NULL),
// DROP TABLE [IF EXISTS]; INSERT .. VALUES, DELETE .. WHERE; SELECT cols|*|COUNT FROM one table
// [alias] WHERE .. ORDER BY; [NOT] EXISTS; sys.sysdatabases (name, dbid) and INFORMATION_SCHEMA.TABLES;
// = <> != < <= > >=, LIKE [ESCAPE], AND/OR/NOT, IS [NOT] NULL, + - * / %; CHAR, QUOTENAME, OBJECT_ID,
// DATABASEPROPERTYEX(db, 'Collation' | 'UserAccess'), GETDATE, CONVERT (styles 0, 23, 112, 120, 121, 126), CAST,
// ISNULL, @@TRANCOUNT. Types: int, bigint, bit, decimal/numeric, float, datetime, [n]varchar(n|max),
// [n]char(n), binary(n). Names are case-insensitive and keep their case; only schema dbo. Databases
// master, tempdb, model, msdb exist at start; default collation SQL_Latin1_General_CP1_CI_AS.
//
// Usage: var s = new TdsServer(0); s.Start(); connect to "Data Source=127.0.0.1,{s.Port};User Id=sa;
// Password=x;Integrated Security=False"; or run "mono SqlServerStandIn.exe [port]" (default 1433),
// which serves until the process is killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        readonly int requestedPort;
        readonly Catalog cat = new Catalog();
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        volatile bool stopped;
        int nextSpid = 51;

        /// <summary>A server for 127.0.0.1:port; 0 picks a free port (read Port after Start).</summary>
        public TdsServer(int port) { requestedPort = port; }

        public int Port { get { return listener == null ? requestedPort : ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "TDS accept" }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            try { listener?.Stop(); } catch (SocketException) { }
            lock (clients) { foreach (var c in clients) try { c.Close(); } catch (Exception) { } clients.Clear(); }
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            var server = new TdsServer(port);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite); // until the process is killed
            return 0;
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                c.NoDelay = true;
                lock (clients) clients.Add(c);
                int spid = Interlocked.Increment(ref nextSpid);
                new Thread(() => Serve(c, spid)) { IsBackground = true, Name = "TDS spid " + spid }.Start();
            }
        }

        // ---- packets ---------------------------------------------------------------------------
        static bool ReadFull(Stream s, byte[] buf, int n)
        {
            for (int got = 0; got < n;) { int k = s.Read(buf, got, n - got); if (k <= 0) return false; got += k; }
            return true;
        }

        /// <summary>Reads one message (packets joined up to end-of-message); null at end of stream.</summary>
        static byte[] ReadMessage(Stream s, out byte type, out byte firstStatus)
        {
            var hdr = new byte[8]; var body = new MemoryStream();
            type = 0; firstStatus = 0; bool first = true;
            while (true)
            {
                if (!ReadFull(s, hdr, 8)) return null;
                int len = (hdr[2] << 8) | hdr[3];
                if (first) { type = hdr[0]; firstStatus = hdr[1]; first = false; }
                var data = new byte[Math.Max(0, len - 8)];
                if (!ReadFull(s, data, data.Length)) return null;
                body.Write(data, 0, data.Length);
                if ((hdr[1] & 1) != 0) return body.ToArray();
            }
        }

        static void Send(Stream s, byte type, byte[] data, int spid)
        {
            const int max = 4096 - 8;
            int off = 0; byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                var pkt = new byte[n + 8];
                pkt[0] = type; pkt[1] = (byte)(last ? 1 : 0); pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid; pkt[6] = id++; pkt[7] = 0;
                Buffer.BlockCopy(data, off, pkt, 8, n);
                s.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
            s.Flush();
        }

        // ---- a connection ----------------------------------------------------------------------
        void Serve(TcpClient client, int spid)
        {
            Session session = null;
            try
            {
                using (client)
                {
                    var s = client.GetStream();
                    while (!stopped)
                    {
                        byte type, status;
                        var msg = ReadMessage(s, out type, out status);
                        if (msg == null) return;
                        Output o;
                        switch (type)
                        {
                            case 0x12: Send(s, 4, PreloginReply(), spid); continue;
                            case 0x10:
                                o = new Output(false);
                                session = Login(msg, o);
                                Send(s, 4, o.Ms.ToArray(), spid);
                                if (session == null) return;
                                continue;
                            case 0x06: // attention: acknowledge with DONE_ATTN
                                if (session != null) lock (cat.Lock) session.Attention();
                                o = new Output(false);
                                o.W.Write((byte)0xFD); o.W.Write((ushort)0x20); o.W.Write((ushort)0); o.W.Write(0L);
                                Send(s, 4, o.Ms.ToArray(), spid);
                                continue;
                        }
                        if (session == null) return;
                        o = new Output(type == 0x03);
                        try
                        {
                            lock (cat.Lock)
                            {
                                if ((status & 0x18) != 0 && type != 0x07) session.Reset();
                                if (type == 0x01) session.Run(Encoding.Unicode.GetString(msg, HeadersLength(msg), msg.Length - HeadersLength(msg)), null, o);
                                else if (type == 0x03) Rpc(session, msg, o);
                                else if (type == 0x07) session.BulkLoad(msg, o);
                                else { o.Message(true, 40517, 16, "The SQL Server stand-in does not support TDS message type 0x" + type.ToString("X2") + "."); o.Finish(true); }
                            }
                        }
                        catch (Exception e) // a fault of the stand-in itself: report it, keep the connection
                        {
                            o = new Output(type == 0x03);
                            o.Message(true, 50000, 16, "SQL Server stand-in internal error: " + e);
                            o.Finish(true);
                        }
                        Send(s, 4, o.Ms.ToArray(), spid);
                    }
                }
            }
            catch (Exception) { } // the client went away, or the server is being disposed
            finally { lock (clients) clients.Remove(client); }
        }

        static int HeadersLength(byte[] msg) { return msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0; }

        static byte[] PreloginReply()
        {
            // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT, THREADID (empty), MARS off.
            var opts = new[] { new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var ms = new MemoryStream();
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++)
            {
                ms.WriteByte((byte)i); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off);
                ms.WriteByte((byte)(opts[i].Length >> 8)); ms.WriteByte((byte)opts[i].Length);
                off += opts[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (var o in opts) ms.Write(o, 0, o.Length);
            return ms.ToArray();
        }

        static string LoginString(byte[] m, int at)
        {
            int off = BitConverter.ToUInt16(m, at), len = BitConverter.ToUInt16(m, at + 2);
            return len == 0 || off + len * 2 > m.Length ? "" : Encoding.Unicode.GetString(m, off, len * 2);
        }

        Session Login(byte[] m, Output o)
        {
            string user = LoginString(m, 40), db = LoginString(m, 68);
            if (db == "") db = "master";
            var w = o.W;
            lock (cat.Lock)
            {
                var d = cat.Db(db);
                if (d == null)
                {
                    o.Message(true, 4060, 11, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
                    o.Finish(true);
                    return null;
                }
                EnvChange(w, 1, d.Name, "master");
                var coll = Conv.CollationBytes(d.Collation);
                w.Write((byte)0xE3); w.Write((ushort)(3 + coll.Length)); w.Write((byte)7); w.Write((byte)coll.Length); w.Write(coll); w.Write((byte)0);
                EnvChange(w, 2, "us_english", "");
                o.Message(false, 5701, 0, "Changed database context to '" + d.Name + "'.");
                var ack = new MemoryStream(); var a = new BinaryWriter(ack, Encoding.Unicode);
                a.Write((byte)1); a.Write(new byte[] { 0x74, 0, 0, 4 }); Output.BVarChar(a, "Microsoft SQL Server"); a.Write(new byte[] { 15, 0, 7, 0xD0 });
                w.Write((byte)0xAD); w.Write((ushort)ack.Length); w.Write(ack.ToArray());
                EnvChange(w, 4, "4096", "4096");
                o.Finish(false);
                return new Session(cat, d.Name);
            }
        }

        static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length))); w.Write(type);
            Output.BVarChar(w, newValue); Output.BVarChar(w, oldValue);
        }

        /// <summary>An RPC request: only sp_executesql (by id 10 or by name), its parameters becoming variables.</summary>
        static void Rpc(Session session, byte[] msg, Output o)
        {
            try
            {
                var r = new BinaryReader(new MemoryStream(msg, HeadersLength(msg), msg.Length - HeadersLength(msg)), Encoding.Unicode);
                int nameLen = r.ReadUInt16();
                string proc = nameLen == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "#proc") : new string(r.ReadChars(nameLen));
                r.ReadUInt16(); // option flags
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !proc.Equals("sys.sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(40517, "The SQL Server stand-in supports RPC to sp_executesql only, not " + proc + ".");
                var args = new List<KeyValuePair<string, Var>>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = new string(r.ReadChars(r.ReadByte()));
                    byte flags = r.ReadByte();
                    if ((flags & 1) != 0) throw new SqlError(40517, "The SQL Server stand-in does not support OUTPUT parameters.");
                    var t = Wire.ReadTypeInfo(r);
                    args.Add(new KeyValuePair<string, Var>(name, new Var { T = t.T, V = Wire.ReadValue(r, t) }));
                }
                if (args.Count == 0 || !(args[0].Value.V is string)) throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                var vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
                for (int i = 2; i < args.Count; i++) vars[args[i].Key] = args[i].Value;
                session.Run((string)args[0].Value.V, vars, o);
            }
            catch (SqlError e) { o.Message(true, e.Number, e.Class, e.Message); o.Finish(true); }
            catch (EndOfStreamException) { o.Message(true, 8009, 16, "The incoming RPC request is malformed."); o.Finish(true); }
        }
    }
}
