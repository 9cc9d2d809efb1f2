// SQL Server stand-in (stands in for Microsoft SQL Server, which cannot run here): the TDS server.
// It listens on a loopback port and speaks the Tabular Data Stream protocol that System.Data.SqlClient
// uses: PRELOGIN (no encryption), LOGIN7 with a SQL login, SQL batches, RPC calls (stored procedures
// and sp_executesql), transaction manager requests and attention, answering with COLMETADATA/ROW,
// RETURNSTATUS/RETURNVALUE, DONE/DONEPROC/DONEINPROC, ENVCHANGE and ERROR/INFO tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>The SQL Server stand-in: a TDS listener on 127.0.0.1 over SQLite files in a data folder.</summary>
	public class Server
	{
		readonly Engine engine;
		readonly List<Session> sessions = new List<Session>();
		TcpListener listener;
		Thread accept;

		/// <summary>Creates the server over a data folder (one SQLite file per database; created if missing).</summary>
		public Server(string dataFolder) { this.engine = new Engine(dataFolder); }

		/// <summary>Starts listening on 127.0.0.1; port 0 picks a free port. Returns the bound port.</summary>
		public int Start(int port)
		{
			this.listener = new TcpListener(IPAddress.Loopback, port);
			this.listener.Start();
			this.accept = new Thread(this.AcceptLoop) { IsBackground = true, Name = "SqlServerStandIn accept" };
			this.accept.Start();
			return ((IPEndPoint)this.listener.LocalEndpoint).Port;
		}

		/// <summary>Stops listening, closes every connection and the database files.</summary>
		public void Stop()
		{
			if (this.listener != null) this.listener.Stop();
			List<Session> all;
			lock (this.sessions) all = this.sessions.ToList();
			foreach (var s in all) s.Close();
			if (this.accept != null) this.accept.Join(2000);
			foreach (var s in all) s.Join();
			this.engine.Close();
		}

		void AcceptLoop()
		{
			while (true)
			{
				Socket sock;
				try { sock = this.listener.AcceptSocket(); }
				catch (Exception) { return; }
				sock.NoDelay = true;
				var s = new Session(this.engine, sock);
				lock (this.sessions) this.sessions.Add(s);
				s.Start(() => { lock (this.sessions) this.sessions.Remove(s); });
			}
		}
	}

	/// <summary>One client connection: the TDS protocol and the session state (database, transaction, options).</summary>
	class Session
	{
		static int ids;
		internal readonly Engine E;
		readonly Socket sock;
		Stream ns;
		Thread thread;
		int packetSize = 4096;
		internal int Id;
		internal Database Db, TranDb;
		internal string LoginDb, User = "sa";
		internal bool NoCount;
		internal int TranCount, LastError, TryDepth;
		internal long TranId, RowCount;
		internal object Identity;
		internal TdsOut Out;

		internal Session(Engine e, Socket s) { this.E = e; this.sock = s; this.Id = Interlocked.Increment(ref ids) + 50; }

		internal void UseDb(Database d)
		{
			var old = this.Db; this.Db = d;
			if (this.Out != null && old != d) this.Out.EnvStr(1, d.Name, old == null ? "master" : old.Name);
		}

		internal void Start(Action ended)
		{
			this.thread = new Thread(() => { try { this.Run(); } finally { ended(); } }) { IsBackground = true, Name = "SqlServerStandIn session " + this.Id };
			this.thread.Start();
		}

		internal bool Cancelled;

		/// <summary>True when the client has sent an attention (cancel) packet during the current request.</summary>
		internal bool AttentionPending()
		{
			if (this.Cancelled) return true;
			try
			{
				var b = new byte[1];
				if (this.sock == null || this.sock.Available < 8 || this.sock.Receive(b, 1, SocketFlags.Peek) != 1 || b[0] != 6) return false;
			}
			catch (Exception) { return false; }
			return this.Cancelled = true;
		}

		internal void Close() { try { this.sock.Close(); } catch (Exception) { } }
		internal void Join() { if (this.thread != null) this.thread.Join(2000); }

		void Run()
		{
			try
			{
				this.ns = new NetworkStream(this.sock, true);
				while (true)
				{
					byte type, status;
					var msg = this.Read(out type, out status);
					if (msg == null) break;
					this.Out = new TdsOut();
					if (this.Db != null && (status & 0x18) != 0) this.Reset((status & 0x10) != 0);
					bool close = false;
					switch (type)
					{
						case 0x12: this.PreLogin(); break;
						case 0x10: close = !this.Login(msg); break;
						case 0x01: this.E.Batch(this, Encoding.Unicode.GetString(msg, Headers(msg), msg.Length - Headers(msg))); break;
						case 0x03: this.Rpc(msg); break;
						case 0x0E: this.Tm(msg); break;
						case 0x06: this.Out.Done(0xFD, 0x20, 0, 0); break;
						default: this.Out.Error(new SqlError(4002, 16, "The incoming tabular data stream (TDS) protocol stream is incorrect.")); this.Out.Done(0xFD, 0x02, 0, 0); break;
					}
					if (this.Cancelled)
					{
						this.Cancelled = false;
						if (this.Read(out type, out status) == null) break;
						this.Out.Done(0xFD, 0x20, 0, 0);
					}
					this.Send(this.Out.ToArray());
					if (close) break;
				}
			}
			catch (IOException) { }
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
			finally
			{
				try { this.E.EndSession(this); } catch (Exception) { }
				this.Close();
			}
		}

		static int Headers(byte[] m) { return m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0; }

		byte[] Read(out byte type, out byte status)
		{
			var buf = new MemoryStream(); var h = new byte[8]; type = status = 0; bool first = true;
			while (true)
			{
				if (!this.ReadFull(h, 8)) return null;
				if (first) { type = h[0]; status = h[1]; first = false; }
				int len = (h[2] << 8) | h[3];
				var body = new byte[len - 8];
				if (!this.ReadFull(body, body.Length)) return null;
				buf.Write(body, 0, body.Length);
				if ((h[1] & 0x01) != 0) return buf.ToArray();
			}
		}

		bool ReadFull(byte[] b, int n)
		{
			int o = 0;
			while (o < n) { int k = this.ns.Read(b, o, n - o); if (k <= 0) return false; o += k; }
			return true;
		}

		void Send(byte[] data)
		{
			int max = this.packetSize - 8, off = 0; byte pid = 1;
			do
			{
				int n = Math.Min(max, data.Length - off);
				var p = new byte[n + 8];
				p[0] = 4; p[1] = (byte)(off + n >= data.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
				p[4] = (byte)(this.Id >> 8); p[5] = (byte)this.Id; p[6] = pid++;
				Buffer.BlockCopy(data, off, p, 8, n);
				this.ns.Write(p, 0, p.Length);
				off += n;
			} while (off < data.Length);
			this.ns.Flush();
		}

		void Reset(bool keepTran)
		{
			this.E.EndSession(this, keepTran);
			lock (this.E.Lock)
			{
				var d = this.E.Open(this.LoginDb) ?? this.E.Open("master");
				this.UseDb(d);
			}
			this.NoCount = false; this.LastError = 0; this.Identity = null;
			this.Out.EnvChange(18, new byte[0], new byte[0]);
		}

		void PreLogin()
		{
			// VERSION 11.0, ENCRYPTION = NOT_SUP (2), INSTOPT = 0, MARS = 0
			var o = this.Out;
			// Answering ENCRYPTION as not supported (2) makes the client send LOGIN7 and all later
			// traffic without TLS, whereas SQL Server offers TLS and encrypts at least the login
			// packet.
			byte[][] opts = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
			byte[] ids = { 0, 1, 2, 4 };
			int off = ids.Length * 5 + 1;
			for (int i = 0; i < ids.Length; i++) { o.B(ids[i]); o.B((byte)(off >> 8)); o.B((byte)off); o.B(0); o.B((byte)opts[i].Length); off += opts[i].Length; }
			o.B(0xFF);
			foreach (var x in opts) o.Bytes(x);
		}

		static string LStr(byte[] m, int at) { int off = BitConverter.ToUInt16(m, at), n = BitConverter.ToUInt16(m, at + 2); return Encoding.Unicode.GetString(m, off, n * 2); }

		bool Login(byte[] m)
		{
			this.packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
			string user = LStr(m, 40), db = LStr(m, 68);
			int poff = BitConverter.ToUInt16(m, 44), pn = BitConverter.ToUInt16(m, 46);
			var pw = new byte[pn * 2];
			for (int i = 0; i < pw.Length; i++) { int b = m[poff + i] ^ 0xA5; pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
			string pass = Encoding.Unicode.GetString(pw);
			// When no expected user is set in the environment, any non-empty user name is accepted
			// with any password, whereas SQL Server checks every SQL login against its own logins
			// and passwords.
			string wu = Environment.GetEnvironmentVariable("ZENVERA_SQL_USER"), wp = Environment.GetEnvironmentVariable("ZENVERA_SQL_PASSWORD");
			if (user.Length == 0 || (!string.IsNullOrEmpty(wu) && (user != wu || (wp ?? "") != pass)))
			{
				this.Out.Error(new SqlError(18456, 14, "Login failed for user '" + user + "'."));
				this.Out.Done(0xFD, 0x02, 0, 0);
				return false;
			}
			this.User = user;
			if (db.Length == 0) db = "master";
			Database d;
			lock (this.E.Lock) d = this.E.Open(db);
			if (d == null)
			{
				this.Out.Error(new SqlError(4060, 11, "Cannot open database \"" + db + "\" requested by the login. The login failed."));
				this.Out.Error(new SqlError(18456, 14, "Login failed for user '" + user + "'."));
				this.Out.Done(0xFD, 0x02, 0, 0);
				return false;
			}
			this.LoginDb = d.Name;
			this.UseDb(d);
			this.Out.EnvChange(7, TdsOut.Collation, new byte[0]);
			this.Out.EnvStr(4, this.packetSize.ToString(), "4096");
			var la = new TdsOut();
			la.B(1); la.B(0x74); la.B(0); la.B(0); la.B(4); la.BVar("Microsoft SQL Server"); la.B(11); la.B(0); la.B(0x0C); la.B(0x38);
			var body = la.ToArray();
			this.Out.B(0xAD); this.Out.U16(body.Length); this.Out.Bytes(body);
			this.Out.Done(0xFD, 0, 0, 0);
			return true;
		}

		void Tm(byte[] m)
		{
			int pos = Headers(m); int req = BitConverter.ToUInt16(m, pos);
			lock (this.E.Lock)
			{
				try
				{
					// Only begin, commit and rollback act here. A save request (9) is accepted and
					// does nothing, and the transaction name in a commit or rollback request is
					// read only to skip to the flags. SQL Server, by contrast, creates savepoints
					// and can roll back to a named one.
					if (req == 5) this.E.Begin(this);
					else if (req == 7 || req == 8)
					{
						if (req == 7) this.E.Commit(this); else this.E.Rollback(this);
						int nl = m[pos + 2]; int fl = pos + 3 + nl * 2 < m.Length ? m[pos + 3 + nl * 2] : 0;
						if ((fl & 1) != 0) this.E.Begin(this);
					}
					else if (req == 9) { }
					else throw new SqlError(8525, 16, "Distributed transactions are not supported by the SQL Server stand-in.");
				}
				catch (SqlError e) { this.Out.Error(e); this.Out.Done(0xFD, 0x02, 0, 0); return; }
			}
			this.Out.Done(0xFD, 0, 0, 0);
		}

		// ---------------- RPC ----------------
		void Rpc(byte[] m)
		{
			int pos = Headers(m);
			while (pos < m.Length)
			{
				string name; int nl = BitConverter.ToUInt16(m, pos); pos += 2;
				if (nl == 0xFFFF)
				{
					int id = BitConverter.ToUInt16(m, pos); pos += 2;
					name = id == 10 ? "sp_executesql" : "sp_procid_" + id;
				}
				else { name = Encoding.Unicode.GetString(m, pos, nl * 2); pos += nl * 2; }
				pos += 2; // option flags
				var args = new List<Arg>();
				while (pos < m.Length && m[pos] != 0x80 && m[pos] != 0xFF)
				{
					int n = m[pos++]; string pn = Encoding.Unicode.GetString(m, pos, n * 2); pos += n * 2;
					byte st = m[pos++];
					var a = new Arg { Name = pn.Length == 0 ? null : pn, Out = (st & 1) != 0, Default = (st & 2) != 0 };
					a.V = ReadValue(m, ref pos, out a.T);
					args.Add(a);
				}
				this.E.Rpc(this, name, args);
				if (pos < m.Length) pos++;
			}
		}

		static long LE(byte[] m, int pos, int n) { long v = 0; for (int i = n - 1; i >= 0; i--) v = (v << 8) | m[pos + i]; return v; }

		static object ReadValue(byte[] m, ref int pos, out TType t)
		{
			byte ty = m[pos++]; int len;
			switch (ty)
			{
				case 0x1F: t = TType.Int; return null;
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
					{
						len = m[pos++]; int vl = m[pos++];
						t = ty == 0x26 ? TType.Parse(len == 1 ? "tinyint" : len == 2 ? "smallint" : len == 4 ? "int" : "bigint", 0, 0) : ty == 0x68 ? TType.Bit : ty == 0x6D ? (len == 4 ? TType.Parse("real", 0, 0) : TType.Float)
							: ty == 0x6F ? TType.DateTime : TType.Guid;
						pos += vl;
						if (vl == 0) return null;
						int at = pos - vl;
						switch (ty)
						{
							case 0x26: return vl == 1 ? (long)m[at] : vl == 2 ? (long)(short)LE(m, at, 2) : vl == 4 ? (long)(int)LE(m, at, 4) : LE(m, at, 8);
							case 0x68: return m[at] != 0 ? 1L : 0L;
							case 0x6D: return vl == 4 ? (double)BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
							case 0x6F: return DateTimeValue(m, at, vl);
							default: var g = new byte[16]; Buffer.BlockCopy(m, at, g, 0, 16); return new Guid(g).ToString("D").ToUpperInvariant();
						}
					}
				case 0x6A: case 0x6C: case 0x37: case 0x3F:
					{
						pos++; int prec = m[pos++], scale = m[pos++]; int vl = m[pos++];
						t = TType.Parse("decimal", prec, scale); pos += vl;
						if (vl == 0) return null;
						int at = pos - vl; var bits = new int[4];
						for (int i = 0; i < 3 && 1 + i * 4 < vl; i++) bits[i] = BitConverter.ToInt32(m, at + 1 + i * 4);
						// The decimal parameter is handed on as a double, so digits beyond double
						// precision are lost, whereas SQL Server keeps decimal parameters exact up
						// to 38 digits.
						return (double)new decimal(bits[0], bits[1], bits[2], m[at] == 0, (byte)scale);
					}
				case 0x28: case 0x2A:
					{
						int scale = ty == 0x28 ? 0 : m[pos++]; int vl = m[pos++];
						t = ty == 0x28 ? TType.Parse("date", 0, 0) : TType.DateTime;
						pos += vl;
						if (vl == 0) return null;
						int at = pos - vl, tl = ty == 0x28 ? 0 : scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
						long ticks = ty == 0x28 ? 0 : LE(m, at, tl); for (int i = scale; i < 7; i++) ticks *= 10;
						var d = new DateTime(1, 1, 1).AddDays(LE(m, at + tl, 3)).AddTicks(ticks);
						return Conv.Coerce(d, t);
					}
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
					{
						len = BitConverter.ToUInt16(m, pos); pos += 2;
						bool chars = ty != 0xA5 && ty != 0xAD, uni = ty == 0xE7 || ty == 0xEF;
						if (chars) pos += 5;
						t = TType.Parse(uni ? "nvarchar" : chars ? "varchar" : "varbinary", len == 0xFFFF ? -1 : uni ? len / 2 : len, 0);
						byte[] data;
						if (len == 0xFFFF) data = Plp(m, ref pos);
						else { int vl = BitConverter.ToUInt16(m, pos); pos += 2; if (vl == 0xFFFF) data = null; else { data = new byte[vl]; Buffer.BlockCopy(m, pos, data, 0, vl); pos += vl; } }
						if (data == null) return null;
						// Non-Unicode text is always decoded as ISO-8859-1, whatever collation the
						// client sent, whereas SQL Server uses the code page of that collation.
						return !chars ? (object)data : uni ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(28591).GetString(data);
					}
				case 0x63: case 0x23: case 0x22:
					{
						pos += 4; if (ty != 0x22) pos += 5;
						t = TType.Parse(ty == 0x63 ? "nvarchar" : ty == 0x23 ? "varchar" : "varbinary", -1, 0);
						int vl = BitConverter.ToInt32(m, pos); pos += 4;
						if (vl < 0) return null;
						pos += vl;
						return ty == 0x22 ? (object)m.Skip(pos - vl).Take(vl).ToArray() : ty == 0x63 ? Encoding.Unicode.GetString(m, pos - vl, vl) : Encoding.GetEncoding(28591).GetString(m, pos - vl, vl);
					}
				case 0xF1:
					{
						if (m[pos++] != 0) throw new SqlError(40000, 16, "Typed xml parameters are not supported by the SQL Server stand-in.");
						t = TType.Xml; var data = Plp(m, ref pos);
						return data == null ? null : Encoding.Unicode.GetString(data);
					}
			}
			throw new SqlError(40000, 16, "Parameter type 0x" + ty.ToString("X2") + " is not supported by the SQL Server stand-in.");
		}

		static byte[] Plp(byte[] m, ref int pos)
		{
			long total = BitConverter.ToInt64(m, pos); pos += 8;
			if (total == -1) return null;
			var ms = new MemoryStream();
			while (true) { int n = BitConverter.ToInt32(m, pos); pos += 4; if (n == 0) break; ms.Write(m, pos, n); pos += n; }
			return ms.ToArray();
		}

		static object DateTimeValue(byte[] m, int at, int n)
		{
			DateTime d = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0));
			return d.ToString(Conv.DtFmt, System.Globalization.CultureInfo.InvariantCulture);
		}

	}

	/// <summary>The tokens of one response, written as TDS.</summary>
	class TdsOut
	{
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		readonly MemoryStream m = new MemoryStream();

		public void B(byte b) { this.m.WriteByte(b); }
		public void Bytes(byte[] b) { this.m.Write(b, 0, b.Length); }
		public void U16(int v) { this.B((byte)v); this.B((byte)(v >> 8)); }
		public void I32(int v) { this.Bytes(BitConverter.GetBytes(v)); }
		public void I64(long v) { this.Bytes(BitConverter.GetBytes(v)); }
		public void BVar(string s) { s = s ?? ""; this.B((byte)s.Length); this.Bytes(Encoding.Unicode.GetBytes(s)); }
		public void UsVar(string s) { s = s ?? ""; this.U16(s.Length); this.Bytes(Encoding.Unicode.GetBytes(s)); }
		public byte[] ToArray() { return this.m.ToArray(); }

		public void Done(byte tok, ushort status, ushort cmd, long count) { this.B(tok); this.U16(status); this.U16(cmd); this.I64(count); }
		public void Error(SqlError e) { this.Msg(0xAA, e.Number, e.State, e.Severity, e.Message, e.Proc, e.Line); }
		public void Info(int num, string msg, string proc) { this.Msg(0xAB, num, 1, 0, msg, proc, 1); }

		void Msg(byte tok, int num, int state, int cls, string text, string proc, int line)
		{
			var o = new TdsOut();
			// The server name in every error and info message is fixed as localhost, where SQL
			// Server sends its own instance name.
			o.I32(num); o.B((byte)state); o.B((byte)cls); o.UsVar(text); o.BVar("localhost"); o.BVar(proc); o.I32(line);
			var b = o.ToArray(); this.B(tok); this.U16(b.Length); this.Bytes(b);
		}

		public void EnvChange(byte type, byte[] nv, byte[] ov)
		{
			this.B(0xE3); this.U16(3 + nv.Length + ov.Length); this.B(type);
			this.B((byte)nv.Length); this.Bytes(nv); this.B((byte)ov.Length); this.Bytes(ov);
		}

		public void EnvStr(byte type, string nv, string ov)
		{
			var a = Encoding.Unicode.GetBytes(nv); var b = Encoding.Unicode.GetBytes(ov);
			this.B(0xE3); this.U16(3 + a.Length + b.Length); this.B(type);
			this.B((byte)nv.Length); this.Bytes(a); this.B((byte)ov.Length); this.Bytes(b);
		}

		public void EnvTran(byte type, long id)
		{
			var d = BitConverter.GetBytes(id);
			if (type == 8) this.EnvChange(type, d, new byte[0]); else this.EnvChange(type, new byte[0], d);
		}

		public void ReturnStatus(int v) { this.B(0x79); this.I32(v); }

		public void ReturnValue(int ord, string name, TType t, object v)
		{
			this.B(0xAC); this.U16(ord); this.BVar(name); this.B(1); this.I32(0); this.U16(1);
			this.TypeInfo(t); this.Value(t, v);
		}

		/// <summary>Writes a result set (COLMETADATA and ROW tokens); a value that cannot be converted fails before anything is written.</summary>
		public void Result(List<Col> cols, List<object[]> rows)
		{
			var o = new TdsOut();
			o.B(0x81); o.U16(cols.Count);
			foreach (var c in cols) { o.I32(0); o.U16(1); o.TypeInfo(c.T); o.BVar(c.Name); }
			foreach (var r in rows) { o.B(0xD1); for (int i = 0; i < cols.Count; i++) o.Value(cols[i].T, r[i]); }
			this.Bytes(o.ToArray());
		}

		static bool Max(TType t) { return t.Len < 0 || t.Len > (t.N == "varbinary" ? 8000 : 4000) || t.N == "xml"; }

		void TypeInfo(TType t)
		{
			switch (t.N)
			{
				case "tinyint": this.B(0x26); this.B(1); return;
				case "smallint": this.B(0x26); this.B(2); return;
				case "int": this.B(0x26); this.B(4); return;
				case "bigint": this.B(0x26); this.B(8); return;
				case "bit": this.B(0x68); this.B(1); return;
				case "float": this.B(0x6D); this.B(8); return;
				case "real": this.B(0x6D); this.B(4); return;
				case "decimal": this.B(0x6A); this.B(17); this.B((byte)t.P); this.B((byte)t.S); return;
				case "uniqueidentifier": this.B(0x24); this.B(16); return;
				case "datetime": this.B(0x6F); this.B(8); return;
				case "date": this.B(0x28); return;
				case "varbinary": this.B(0xA5); this.U16(Max(t) ? 0xFFFF : Math.Max(1, t.Len)); return;
				default:
					bool fixedLen = (t.N == "nchar" || t.N == "char") && !Max(t);
					this.B((byte)(fixedLen ? 0xEF : 0xE7)); this.U16(Max(t) ? 0xFFFF : Math.Max(1, t.Len) * 2); this.Bytes(Collation); return;
			}
		}

		void Value(TType t, object v)
		{
			bool max = Max(t), var = t.IsStr || t.N == "varbinary";
			if (v == null)
			{
				if (!var) this.B(0); else if (max) this.I64(-1); else this.U16(0xFFFF);
				return;
			}
			if (t.N != "decimal" && t.N != "date") v = Conv.Coerce(v, t);
			switch (t.N)
			{
				case "tinyint": this.B(1); this.B((byte)(long)v); return;
				case "smallint": this.B(2); this.U16((int)(long)v); return;
				case "int": this.B(4); this.I32((int)(long)v); return;
				case "bigint": this.B(8); this.I64((long)v); return;
				case "bit": this.B(1); this.B((byte)(long)v); return;
				case "float": this.B(8); this.Bytes(BitConverter.GetBytes((double)v)); return;
				case "real": this.B(4); this.Bytes(BitConverter.GetBytes((float)(double)v)); return;
				case "decimal":
					{
						// Decimal results also pass through double, so values with more than about
						// 15 significant digits come back rounded, unlike SQL Server's exact
						// decimal.
						decimal d = v is long ? (long)v : (decimal)Conv.ToDouble(v);
						decimal sc = decimal.Round(Math.Abs(d) * (decimal)Math.Pow(10, t.S), 0);
						var bits = decimal.GetBits(sc);
						this.B(17); this.B((byte)(d < 0 ? 0 : 1)); this.I32(bits[0]); this.I32(bits[1]); this.I32(bits[2]); this.I32(0);
						return;
					}
				case "uniqueidentifier": this.B(16); this.Bytes(Guid.Parse((string)v).ToByteArray()); return;
				case "datetime":
					{
						var d = Conv.ToDate(v, t);
						int days = (d.Date - new DateTime(1900, 1, 1)).Days; long ticks = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
						if (ticks >= 25920000) { days++; ticks = 0; }
						this.B(8); this.I32(days); this.I32((int)ticks);
						return;
					}
				case "date":
					{
						int days = (Conv.ToDate(v, t).Date - new DateTime(1, 1, 1)).Days;
						this.B(3); this.B((byte)days); this.B((byte)(days >> 8)); this.B((byte)(days >> 16));
						return;
					}
			}
			byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
			if (max) { this.I64(data.Length); if (data.Length > 0) { this.I32(data.Length); this.Bytes(data); } this.I32(0); }
			else { this.U16(data.Length); this.Bytes(data); }
		}
	}
}
