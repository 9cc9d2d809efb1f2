// SQL Server stand-in (stands in for Microsoft SQL Server, which cannot run here): the databases (one
// SQLite file each, opened through Mono.Data.Sqlite on Debian's libsqlite3), their catalog of SQL Server
// column types, views and procedures, and the interpreter of T-SQL batches, procedures, variables,
// control flow, errors and transactions. Expressions, queries and DML are run by SQLite after translation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	class Var { public TType T; public object V; public string Table; public List<Col> Cols; }

	/// <summary>The variables and state of one batch, procedure or sp_executesql call.</summary>
	class Scope
	{
		public Dictionary<string, Var> Vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
		public int Depth; public string Proc; public object ScopeIdentity; public int? Ret; public SqlError Catch;
		public List<string> Temps = new List<string>();

		public Var Get(string name) { Var v; return this.Vars.TryGetValue(name, out v) ? v : null; }

		public object Value(string name, Session s)
		{
			if (name.StartsWith("@@"))
			{
				switch (name.ToUpperInvariant())
				{
					case "@@ROWCOUNT": return s.RowCount;
					case "@@IDENTITY": return s.Identity;
					case "@@TRANCOUNT": return (long)s.TranCount;
					case "@@ERROR": return (long)s.LastError;
					case "@@SPID": return (long)s.Id;
					// @@VERSION always gives this fixed text in this stub; SQL Server reports its
					// own build and platform.
					case "@@VERSION": return "Microsoft SQL Server 2012 (SQL Server stand-in on SQLite)";
				}
				throw new SqlError(137, 15, "Must declare the scalar variable \"" + name + "\".");
			}
			var v = this.Get(name);
			if (v == null) throw new SqlError(137, 15, "Must declare the scalar variable \"" + name + "\".");
			return v.V;
		}

		public TType TypeOf(string name)
		{
			if (name.StartsWith("@@")) return name.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase) ? TType.Ident : name.Equals("@@VERSION", StringComparison.OrdinalIgnoreCase) ? TType.Name : TType.Int;
			var v = this.Get(name); return v == null ? null : v.T;
		}
	}

	/// <summary>One database: an SQLite file and the SQL Server catalog kept in it.</summary>
	class Database
	{
		public string Name, Path; internal SqliteConnection C;
		Dictionary<string, List<Col>> cols = new Dictionary<string, List<Col>>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, CreateProcStmt> procs = new Dictionary<string, CreateProcStmt>(StringComparer.OrdinalIgnoreCase);

		internal Database(string name, string path)
		{
			this.Name = name; this.Path = path;
			this.C = new SqliteConnection("Data Source=" + path + ";Version=3;");
			this.C.Open();
			this.Exec("PRAGMA foreign_keys = ON", null);
			this.Exec("CREATE TABLE IF NOT EXISTS __tsql_cols(tbl TEXT COLLATE NOCASE, ord INTEGER, col TEXT, type TEXT, ident INTEGER)", null);
			this.Exec("CREATE TABLE IF NOT EXISTS __tsql_objs(name TEXT COLLATE NOCASE PRIMARY KEY, kind TEXT, text TEXT)", null);
		}

		internal void Invalidate() { this.cols.Clear(); this.procs.Clear(); }

		static SqlError Map(SqliteException e)
		{
			string m = e.Message; int i = m.LastIndexOf('\n'); if (i >= 0) m = m.Substring(i + 1);
			Func<string, string> rest = pre => m.Substring(pre.Length);
			if (m.StartsWith("no such table: ")) { var n = rest("no such table: "); return new SqlError(208, 16, "Invalid object name '" + n.Substring(n.IndexOf('.') + 1) + "'."); }
			if (m.StartsWith("no such column: ")) return new SqlError(207, 16, "Invalid column name '" + rest("no such column: ") + "'.");
			if (m.StartsWith("ambiguous column name: ")) return new SqlError(209, 16, "Ambiguous column name '" + rest("ambiguous column name: ") + "'.");
			if (m.StartsWith("UNIQUE constraint failed: ")) { var n = rest("UNIQUE constraint failed: "); return new SqlError(2627, 14, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo." + n.Split('.')[0] + "' (" + n + ")."); }
			if (m.StartsWith("NOT NULL constraint failed: ")) { var n = rest("NOT NULL constraint failed: ").Split('.'); return new SqlError(515, 16, "Cannot insert the value NULL into column '" + n[n.Length - 1] + "', table 'dbo." + n[0] + "'; column does not allow nulls. INSERT fails."); }
			if (m.StartsWith("FOREIGN KEY constraint failed")) return new SqlError(547, 16, "The statement conflicted with a FOREIGN KEY constraint.");
			// Any SQLite error not matched above surfaces as error 50000 carrying SQLite's own
			// message text, where SQL Server would raise a specific system error number.
			return new SqlError(50000, 16, m);
		}

		SqliteCommand Cmd(string sql, List<KeyValuePair<string, object>> ps)
		{
			var c = new SqliteCommand(sql, this.C);
			if (ps != null) foreach (var p in ps) c.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
			TsqlFunction.Pending = null;
			return c;
		}

		static void Check() { var e = TsqlFunction.Pending; if (e != null) { TsqlFunction.Pending = null; throw e; } }

		internal int Exec(string sql, List<KeyValuePair<string, object>> ps)
		{
			try { using (var c = this.Cmd(sql, ps)) { int n = c.ExecuteNonQuery(); Check(); return n; } }
			catch (SqliteException e) { var p = TsqlFunction.Pending; TsqlFunction.Pending = null; throw p ?? Map(e); }
		}

		internal List<object[]> Query(string sql, List<KeyValuePair<string, object>> ps, out string[] names)
		{
			var rows = new List<object[]>();
			try
			{
				using (var c = this.Cmd(sql, ps))
				using (var r = c.ExecuteReader())
				{
					names = new string[r.FieldCount];
					for (int i = 0; i < names.Length; i++) names[i] = r.GetName(i);
					while (r.Read())
					{
						var row = new object[names.Length];
						for (int i = 0; i < row.Length; i++) { var v = r.GetValue(i); row[i] = v is DBNull ? null : v is int ? (long)(int)v : v is float ? (double)(float)v : v; }
						rows.Add(row);
					}
				}
				Check();
			}
			catch (SqliteException e) { var p = TsqlFunction.Pending; TsqlFunction.Pending = null; throw p ?? Map(e); }
			return rows;
		}

		internal object Scalar(string sql, List<KeyValuePair<string, object>> ps = null) { string[] n; var r = this.Query(sql, ps, out n); return r.Count > 0 ? r[0][0] : null; }

		static List<KeyValuePair<string, object>> P(params object[] kv)
		{
			var r = new List<KeyValuePair<string, object>>();
			for (int i = 0; i < kv.Length; i += 2) r.Add(new KeyValuePair<string, object>((string)kv[i], kv[i + 1]));
			return r;
		}

		internal string ObjKind(string name)
		{
			var k = this.Scalar("SELECT kind FROM __tsql_objs WHERE name = @n", P("@n", name)) as string;
			if (k != null) return k;
			var t = this.Scalar("SELECT type FROM sqlite_master WHERE name = @n COLLATE NOCASE AND type IN ('table','view')", P("@n", name)) as string;
			return t == "table" && !name.StartsWith("__tsql") ? "U" : t == "view" ? "V" : null;
		}

		/// <summary>The columns of a table or view, or null when there is none.</summary>
		internal List<Col> Columns(string name, Engine e)
		{
			List<Col> r;
			if (this.cols.TryGetValue(name, out r)) return r;
			string[] n;
			var rows = this.Query("SELECT col, type, ident FROM __tsql_cols WHERE tbl = @t ORDER BY ord", P("@t", name), out n);
			if (rows.Count > 0) r = rows.Select(x => new Col { Name = (string)x[0], T = new Parser((string)x[1]).ParseType(), Ident = (long)x[2] != 0 }).ToList();
			else
			{
				var text = this.Scalar("SELECT text FROM __tsql_objs WHERE name = @n AND kind = 'V'", P("@n", name)) as string;
				if (text == null) return null;
				this.cols[name] = null;
				var q = new Parser(text).ParseQuery();
				r = e.ViewCols(this, q);
			}
			this.cols[name] = r;
			return r;
		}

		internal CreateProcStmt Proc(string name)
		{
			CreateProcStmt p;
			if (this.procs.TryGetValue(name, out p)) return p;
			var text = this.Scalar("SELECT text FROM __tsql_objs WHERE name = @n AND kind = 'P'", P("@n", name)) as string;
			if (text == null) return null;
			p = (CreateProcStmt)new Parser(text).ParseBatch()[0];
			this.procs[name] = p;
			return p;
		}

		internal void SaveObj(string name, string kind, string text)
		{
			this.Exec("INSERT OR REPLACE INTO __tsql_objs(name, kind, text) VALUES (@n, @k, @t)", P("@n", name, "@k", kind, "@t", text));
			this.Invalidate();
		}

		internal void SaveCols(string table, List<Col> cols)
		{
			this.Exec("DELETE FROM __tsql_cols WHERE tbl = @t", P("@t", table));
			for (int i = 0; i < cols.Count; i++)
				this.Exec("INSERT INTO __tsql_cols VALUES (@t, @o, @c, @y, @i)", P("@t", table, "@o", (long)i, "@c", cols[i].Name, "@y", cols[i].T.ToString(), "@i", cols[i].Ident ? 1L : 0L));
			this.Invalidate();
		}

		internal void DropObj(string name) { this.Exec("DELETE FROM __tsql_objs WHERE name = @n", P("@n", name)); this.Exec("DELETE FROM __tsql_cols WHERE tbl = @n", P("@n", name)); this.Invalidate(); }
	}

	/// <summary>A value passed to a procedure: by the client (RPC) or by EXEC.</summary>
	class Arg { public string Name; public TType T; public object V; public bool Out, Default; public Expr E; }
	class OutVal { public Arg A; public TType T; public object V; }
	enum Flow { Next, Break, Continue, Return }
	class Abort : Exception { }

	/// <summary>The SQL Server engine: databases in a data folder and the T-SQL interpreter.</summary>
	class Engine
	{
		public readonly string Folder;
		public readonly object Lock = new object();
		readonly Dictionary<string, Database> dbs = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
		static int tempNo;
		const byte TokDone = 0xFD, TokDoneInProc = 0xFF;

		static Engine() { SqliteFunction.RegisterFunction(typeof(TsqlFunction)); }

		/// <summary>Opens the data folder (created if missing) with its master database.</summary>
		public Engine(string folder)
		{
			this.Folder = System.IO.Path.GetFullPath(folder);
			Directory.CreateDirectory(this.Folder);
			this.Open("master", true);
		}

		string[] Files() { return Directory.GetFiles(this.Folder, "*.sqlite"); }

		/// <summary>The names of the databases.</summary>
		public List<string> DbNames() { return this.Files().Select(f => System.IO.Path.GetFileNameWithoutExtension(f)).OrderBy(n => n.Equals("master", StringComparison.OrdinalIgnoreCase) ? "" : n.ToLowerInvariant()).ToList(); }

		internal Database Open(string name, bool create = false)
		{
			Database d;
			if (this.dbs.TryGetValue(name, out d)) return d;
			var file = this.Files().FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
			if (file == null && !create) return null;
			if (file == null && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) throw new SqlError(1801, 16, "Invalid database name '" + name + "'.");
			d = new Database(file == null ? name : System.IO.Path.GetFileNameWithoutExtension(file), file ?? System.IO.Path.Combine(this.Folder, name + ".sqlite"));
			this.dbs[name] = d;
			return d;
		}

		/// <summary>Closes every database file.</summary>
		public void Close() { lock (this.Lock) { foreach (var d in this.dbs.Values) d.C.Dispose(); this.dbs.Clear(); } }

		/// <summary>
		/// Database ids here are positions in the name list sorted with master first, so creating
		/// or dropping a database can shift the ids of others; SQL Server assigns database_id when
		/// a database is created and keeps it.
		/// </summary>
		internal object DbId(string name) { int i = name == null ? -1 : this.DbNames().FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)); return i < 0 ? null : (object)(long)(i + 1); }

		static long Hash(string s) { long h = 17; foreach (char c in s.ToLowerInvariant()) h = (h * 31 + c) % 1000000007; return h + 1000; }

		internal object ObjectId(Session s, string name, string type)
		{
			if (name == null) return null;
			var parts = Parser.ParseName(name); string n = parts[parts.Length - 1];
			var db = parts.Length >= 3 ? this.Open(parts[parts.Length - 3]) : s.Db;
			string k = db == null ? null : db.ObjKind(n);
			if (k == null || (type != null && !type.Trim().Equals(k, StringComparison.OrdinalIgnoreCase))) return null;
			// The id is computed from the lower-cased name alone, so objects of the same name in
			// different databases share an id and two different names can collide; SQL Server
			// assigns each object its own object_id.
			return Hash(n);
		}

		/// <summary>Fills the temporary table that stands for sys.databases; returns its name.</summary>
		internal string SysDatabases(Session s, out List<Col> cols)
		{
			cols = new List<Col> { new Col { Name = "name", T = TType.Name }, new Col { Name = "database_id", T = TType.Int } };
			s.Db.Exec("DROP TABLE IF EXISTS temp.sys_databases", null);
			s.Db.Exec("CREATE TEMP TABLE sys_databases(name TEXT COLLATE NOCASE, database_id INTEGER)", null);
			var names = this.DbNames();
			for (int i = 0; i < names.Count; i++)
				s.Db.Exec("INSERT INTO temp.sys_databases VALUES (@n, @i)", new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("@n", names[i]), new KeyValuePair<string, object>("@i", (long)(i + 1)) });
			return "sys_databases";
		}

		internal List<Col> ViewCols(Database db, Query q)
		{
			var s = new Session(this, null) { Db = db };
			var tr = new Translator(this, s, new Scope());
			List<Col> cols; tr.Query(q, null, out cols);
			this.DropTemps(db, tr.Temps);
			return cols;
		}

		void DropTemps(Database db, List<string> temps)
		{
			foreach (var t in temps) db.Exec("DROP TABLE IF EXISTS temp." + Translator.Q(t), null);
			temps.Clear();
		}

		// ---------------- requests ----------------
		static SqlError AsSql(Exception e)
		{
			return e as SqlError ?? new SqlError(50000, 16, "SQL Server stand-in: " + e.GetType().Name + ": " + e.Message);
		}

		/// <summary>Runs a SQL batch and writes its results.</summary>
		internal void Batch(Session s, string text)
		{
			lock (this.Lock)
			{
				List<Stmt> stmts;
				try { stmts = new Parser(text).ParseBatch(); }
				catch (Exception e) { s.Out.Error(AsSql(e)); s.Out.Done(TokDone, 0x02, 0, 0); return; }
				var sc = new Scope();
				try { this.RunList(stmts, s, sc); }
				catch (Exception e) { if (!(e is Abort)) s.Out.Error(AsSql(e)); }
				finally { this.EndScope(s, sc); }
				s.Out.Done(TokDone, 0, 0, 0);
			}
		}

		/// <summary>Runs an RPC request: a stored procedure or sp_executesql.</summary>
		internal void Rpc(Session s, string name, List<Arg> args)
		{
			lock (this.Lock)
			{
				var caller = new Scope(); bool err = false;
				try
				{
					List<OutVal> outs;
					int ret = this.Call(s, caller, Parser.ParseName(name), args, out outs);
					s.Out.ReturnStatus(ret);
					foreach (var o in outs) s.Out.ReturnValue(args.IndexOf(o.A), o.A.Name, o.T, o.V);
				}
				catch (Exception e) { if (!(e is Abort)) s.Out.Error(AsSql(e)); err = true; }
				s.Out.Done(0xFE, (ushort)(err ? 0x02 : 0), 0xE0, 0);
			}
		}

		void EndScope(Session s, Scope sc)
		{
			foreach (var t in sc.Temps) { try { s.Db.Exec("DROP TABLE IF EXISTS temp." + Translator.Q(t), null); } catch (SqlError) { } }
			sc.Temps.Clear();
		}

		// ---------------- transactions ----------------
		static string Sp(Session s) { return "`tran_s" + s.Id + "`"; }

		internal void Begin(Session s)
		{
			// The savepoint is opened only in the database current at BEGIN, and COMMIT and
			// ROLLBACK act on that one, so after USE another database's changes are outside the
			// transaction, unlike SQL Server, whose transaction covers every database it touches.
			if (s.TranCount == 0) { s.Db.Exec("SAVEPOINT " + Sp(s), null); s.TranDb = s.Db; s.TranId = ++tempNo; s.Out.EnvTran(8, s.TranId); }
			s.TranCount++;
		}

		internal void Commit(Session s)
		{
			if (s.TranCount == 0) throw new SqlError(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			if (--s.TranCount > 0) return;
			try { s.TranDb.Exec("RELEASE " + Sp(s), null); } catch (SqlError) { }
			if (s.Out != null) s.Out.EnvTran(9, s.TranId);
		}

		internal void Rollback(Session s)
		{
			if (s.TranCount == 0) throw new SqlError(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			s.TranCount = 0;
			try { s.TranDb.Exec("ROLLBACK TO " + Sp(s), null); s.TranDb.Exec("RELEASE " + Sp(s), null); } catch (SqlError) { }
			if (s.Out != null) s.Out.EnvTran(10, s.TranId);
		}

		/// <summary>Ends a session (or resets a pooled one): rolls back its open transaction.</summary>
		internal void EndSession(Session s, bool keepTran = false)
		{
			lock (this.Lock)
			{
				if (s.Db == null) return;
				if (s.TranCount > 0 && !keepTran) { var o = s.Out; s.Out = null; this.Rollback(s); s.Out = o; }
			}
		}

		// ---------------- interpreter ----------------
		void Done(Session s, Scope sc, ushort cmd, long count, bool hasCount, bool error = false)
		{
			ushort st = (ushort)(0x01 | (hasCount && !s.NoCount ? 0x10 : 0) | (error ? 0x02 : 0));
			s.Out.Done(sc.Depth > 0 ? TokDoneInProc : TokDone, st, cmd, hasCount && !s.NoCount ? count : 0);
		}

		Flow RunList(List<Stmt> list, Session s, Scope sc)
		{
			foreach (var st in list)
			{
				if (s.AttentionPending()) throw new Abort();
				Flow f;
				try { f = this.Run(st, s, sc); }
				catch (Exception ex)
				{
					var e = AsSql(ex);
					if (e.Line == 0) e.Line = st.Line;
					if (e.Proc == null) e.Proc = sc.Proc;
					if (ex is Abort || s.TryDepth > 0) throw;
					s.Out.Error(e); s.LastError = e.Number;
					this.Done(s, sc, 0, 0, false, true);
					// Only errors with state 255 end the batch here; every other error is reported
					// and the batch goes on with the next statement, whereas SQL Server ends the
					// batch for several kinds of error, such as conversion failures, or for all of
					// them under SET XACT_ABORT ON.
					if (e.State == 255) throw new Abort();
					continue;
				}
				if (f != Flow.Next) return f;
			}
			return Flow.Next;
		}

		internal object Eval(Expr e, Session s, Scope sc, out TType t)
		{
			var tr = new Translator(this, s, sc);
			t = tr.TypeOf(e, null);
			var l = e as Lit; if (l != null) return l.V;
			var v = e as VarRef; if (v != null) return sc.Value(v.Name, s);
			string sql = "SELECT " + tr.Tr(e, new SrcScope());
			try { return s.Db.Scalar(sql, tr.Ps); }
			finally { this.DropTemps(s.Db, tr.Temps); }
		}

		bool True(Expr e, Session s, Scope sc)
		{
			var tr = new Translator(this, s, sc);
			string sql = "SELECT CASE WHEN " + tr.Tr(e, new SrcScope()) + " THEN 1 ELSE 0 END";
			try { return (long)s.Db.Scalar(sql, tr.Ps) == 1; }
			finally { this.DropTemps(s.Db, tr.Temps); }
		}

		void Assign(Scope sc, string name, object v, TType src)
		{
			var x = sc.Get(name);
			if (x == null || x.Table != null) throw new SqlError(137, 15, "Must declare the scalar variable \"" + name + "\".");
			x.V = Conv.Coerce(v, x.T, src);
		}

		List<object[]> Query(Session s, Translator tr, string sql, out string[] names)
		{
			try { return s.Db.Query(sql, tr.Ps, out names); }
			finally { this.DropTemps(s.Db, tr.Temps); }
		}

		int Dml(Session s, Translator tr, string sql)
		{
			s.Db.Exec("SAVEPOINT __st", null);
			try { int n = s.Db.Exec(sql, tr.Ps); s.Db.Exec("RELEASE __st", null); return n; }
			catch { s.Db.Exec("ROLLBACK TO __st", null); s.Db.Exec("RELEASE __st", null); throw; }
			finally { this.DropTemps(s.Db, tr.Temps); }
		}

		static List<Col> Meta(List<Col> cols, string[] names, List<object[]> rows)
		{
			bool ok = cols != null && cols.Count == names.Length;
			var r = new List<Col>();
			for (int i = 0; i < names.Length; i++)
			{
				var t = ok ? cols[i].T : null;
				if (t == null) t = Conv.TypeOfValues(rows.Select(x => x[i]));
				if (t.IsStr && t.Len > 0 && rows.Any(x => x[i] is string && ((string)x[i]).Length > t.Len)) t = TType.Parse(t.N, -1, 0);
				r.Add(new Col { Name = ok ? cols[i].Name : names[i], T = t });
			}
			return r;
		}

		static bool NeedsCast(TType t) { return t != null && (t.N == "uniqueidentifier" || t.IsDate || t.N == "bit"); }

		Flow Run(Stmt st, Session s, Scope sc)
		{
			if (st is SelectStmt) { this.Select((SelectStmt)st, s, sc); return Flow.Next; }
			if (st is InsertStmt) { this.Insert((InsertStmt)st, s, sc); return Flow.Next; }
			if (st is UpdateStmt || st is DeleteStmt) { this.UpdateDelete(st, s, sc); return Flow.Next; }
			var dc = st as DeclareStmt;
			if (dc != null)
			{
				foreach (var v in dc.Vars)
				{
					var x = sc.Get(v.Name);
					if (x == null)
					{
						x = new Var { T = v.T }; sc.Vars[v.Name] = x;
						if (x.T != null && x.T.IsStr && x.T.Len == 0) x.T = TType.Parse(x.T.N, 1, 0);
						if (v.Table != null)
						{
							x.Table = "__tv" + (++tempNo); sc.Temps.Add(x.Table);
							x.Cols = this.CreateTable(s, new Translator(this, s, sc), "temp." + Translator.Q(x.Table), x.Table, v.Table, null, new List<string>());
						}
					}
					if (v.Init != null) { TType t; var val = this.Eval(v.Init, s, sc, out t); x.V = Conv.Coerce(val, x.T, t); }
				}
				return Flow.Next;
			}
			var sv = st as SetVarStmt;
			if (sv != null)
			{
				Expr e = sv.Op == "=" ? sv.E : new Binary { Op = sv.Op.Substring(0, 1), L = new VarRef { Name = sv.Name }, R = sv.E };
				TType t; var val = this.Eval(e, s, sc, out t); this.Assign(sc, sv.Name, val, t); s.RowCount = 1;
				return Flow.Next;
			}
			var so = st as SetOptStmt;
			// Only SET NOCOUNT changes anything in this stub; other options such as XACT_ABORT or
			// ANSI_NULLS are accepted and ignored, while SQL Server applies them.
			if (so != null) { if (so.Opt == "NOCOUNT") s.NoCount = so.On; return Flow.Next; }
			var ifs = st as IfStmt;
			if (ifs != null) return this.True(ifs.Cond, s, sc) ? this.Run(ifs.Then, s, sc) : ifs.Else != null ? this.Run(ifs.Else, s, sc) : Flow.Next;
			var ws = st as WhileStmt;
			if (ws != null)
			{
				while (this.True(ws.Cond, s, sc))
				{
					if (s.AttentionPending()) throw new Abort();
					var f = this.Run(ws.Body, s, sc);
					if (f == Flow.Break) break;
					if (f == Flow.Return) return f;
				}
				return Flow.Next;
			}
			var bs = st as BlockStmt; if (bs != null) return this.RunList(bs.Body, s, sc);
			var ts = st as TryStmt;
			if (ts != null)
			{
				s.TryDepth++;
				try { return this.RunList(ts.Try, s, sc); }
				catch (Exception ex) when (!(ex is Abort))
				{
					var e = AsSql(ex);
					s.TryDepth--; var saved = sc.Catch; sc.Catch = e; s.LastError = e.Number;
					try { return this.RunList(ts.Catch, s, sc); }
					finally { sc.Catch = saved; s.TryDepth++; }
				}
				finally { s.TryDepth--; }
			}
			var fs = st as FlowStmt;
			if (fs != null)
			{
				if (fs.Kind == "BREAK") return Flow.Break;
				if (fs.Kind == "CONTINUE") return Flow.Continue;
				if (fs.E != null) { TType t; sc.Ret = (int)Conv.ToLong(this.Eval(fs.E, s, sc, out t) ?? 0L, TType.Int); }
				return Flow.Return;
			}
			var ex2 = st as ExecStmt; if (ex2 != null) { this.Exec(ex2, s, sc); return Flow.Next; }
			var rs = st as RaiseStmt; if (rs != null) { this.Raise(rs, s, sc); return Flow.Next; }
			var ps = st as PrintStmt;
			if (ps != null) { TType t; s.Out.Info(0, Conv.ToStr(this.Eval(ps.E, s, sc, out t) ?? "", t, -1), sc.Proc); return Flow.Next; }
			var tr = st as TranStmt;
			if (tr != null)
			{
				if (tr.Kind == "BEGIN") this.Begin(s); else if (tr.Kind == "COMMIT") this.Commit(s); else if (tr.Kind == "ROLLBACK") this.Rollback(s);
				return Flow.Next;
			}
			this.Ddl(st, s, sc);
			return Flow.Next;
		}

		// ---------------- SELECT ----------------
		static void Walk(Expr e, Action<Expr> f)
		{
			if (e == null) return;
			f(e);
			var b = e as Binary; if (b != null) { Walk(b.L, f); Walk(b.R, f); }
			var u = e as Unary; if (u != null) Walk(u.E, f);
			var fn = e as Func; if (fn != null) { foreach (var a in fn.Args) Walk(a, f); Walk(fn.Target, f); }
			var c = e as CaseExpr; if (c != null) { Walk(c.Operand, f); Walk(c.Else, f); foreach (var w in c.Whens) { Walk(w[0], f); Walk(w[1], f); } }
			var i = e as InExpr; if (i != null) { Walk(i.E, f); if (i.List != null) foreach (var x in i.List) Walk(x, f); }
			var bw = e as Between; if (bw != null) { Walk(bw.E, f); Walk(bw.Lo, f); Walk(bw.Hi, f); }
			var n = e as IsNullExpr; if (n != null) Walk(n.E, f);
		}

		void Select(SelectStmt st, Session s, Scope sc)
		{
			var q = st.Q; var tr = new Translator(this, s, sc); List<Col> cols; string[] names;
			if (!q.Cores.Any(c => c.Items.Any(i => i.Var != null)))
			{
				string sql = tr.Query(q, null, out cols);
				var rows = this.Query(s, tr, sql, out names);
				s.Out.Result(Meta(cols, names, rows), rows);
				s.RowCount = rows.Count; this.Done(s, sc, 0xC1, rows.Count, true);
				return;
			}
			var core = q.Cores[0];
			if (q.Cores.Count > 1 || core.Items.Any(i => i.Var == null))
				throw new SqlError(141, 15, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
			var targets = new HashSet<string>(core.Items.Select(i => i.Var), StringComparer.OrdinalIgnoreCase);
			bool self = false, agg = false; var refs = new List<Expr>();
			foreach (var it in core.Items)
				Walk(it.E, x =>
				{
					if (x is VarRef && targets.Contains(((VarRef)x).Name)) self = true;
					if (x is ColRef) refs.Add(x);
					var fn = x as Func; if (fn != null && (fn.Name == "COUNT" || fn.Name == "SUM" || fn.Name == "MIN" || fn.Name == "MAX" || fn.Name == "AVG" || fn.Name == "COUNT_BIG" || fn.Name == "STRING_AGG")) agg = true;
				});
			if (!self || agg || core.From == null)
			{
				var rows = this.Query(s, tr, tr.Query(q, null, out cols), out names);
				if (rows.Count > 0) for (int i = 0; i < core.Items.Count; i++) this.Assign(sc, core.Items[i].Var, rows[rows.Count - 1][i], cols[i].T);
				s.RowCount = rows.Count;
				return;
			}
			// an assignment that reads the variables it sets (@s = @s + col): evaluated row by row
			var inner = new Core { Top = core.Top, From = core.From, Where = core.Where, GroupBy = core.GroupBy, Having = core.Having };
			foreach (var r in refs) inner.Items.Add(new SelItem { E = r });
			if (refs.Count == 0) inner.Items.Add(new SelItem { E = new Lit { V = 1L, Sql = "1", T = TType.Int } });
			var iq = new Query { With = q.With, OrderBy = q.OrderBy }; iq.Cores.Add(inner);
			var data = this.Query(s, tr, tr.Query(iq, null, out cols), out names);
			foreach (var row in data)
				foreach (var it in core.Items)
				{
					var t2 = new Translator(this, s, sc) { Subst = new Dictionary<Expr, object>() };
					for (int k = 0; k < refs.Count; k++) t2.Subst[refs[k]] = row[k];
					var v = s.Db.Scalar("SELECT " + t2.Tr(it.E, new SrcScope()), t2.Ps);
					this.Assign(sc, it.Var, v, t2.TypeOf(it.E, new SrcScope()));
				}
			s.RowCount = data.Count;
		}

		// ---------------- DML ----------------
		void Insert(InsertStmt st, Session s, Scope sc)
		{
			var tr = new Translator(this, s, sc); List<Col> tcols;
			string tsql = tr.Table(st.Table, null, out tcols);
			var names = st.Cols ?? tcols.Where(c => !c.Ident).Select(c => c.Name).ToList();
			Func<int, TType> target = k =>
			{
				if (k >= names.Count) return null;
				var c = tcols.FirstOrDefault(x => x.Name.Equals(names[k], StringComparison.OrdinalIgnoreCase));
				if (c == null) throw new SqlError(207, 16, "Invalid column name '" + names[k] + "'.");
				return NeedsCast(c.T) ? c.T : null;
			};
			string src;
			if (st.Values != null)
				src = "VALUES " + string.Join(", ", st.Values.Select(row => "(" + string.Join(", ", row.Select((e, k) =>
				{
					if (e is DefaultExpr) throw new SqlError(40000, 16, "DEFAULT in VALUES is not supported by the SQL Server stand-in; leave the column out.");
					var t = target(k); return tr.Tr(t == null ? e : new Func { Name = "CAST", CastType = t, Args = { e } }, new SrcScope());
				})) + ")"));
			else if (st.Q != null) { List<Col> qc; src = tr.Query(st.Q, null, out qc, target); }
			else if (st.Defaults) src = "DEFAULT VALUES";
			else throw new SqlError(40000, 16, "INSERT ... EXEC is not supported by the SQL Server stand-in.");
			string sql = "INSERT INTO " + tsql + (st.Defaults ? " " : "(" + string.Join(", ", names.Select(Translator.Q)) + ") ") + src;
			int n = this.Dml(s, tr, sql);
			var ident = tcols.FirstOrDefault(c => c.Ident);
			if (n > 0 && ident != null)
				sc.ScopeIdentity = s.Identity = s.Db.Scalar("SELECT " + Translator.Q(ident.Name) + " FROM " + tsql + " WHERE rowid = last_insert_rowid()");
			s.RowCount = n; this.Done(s, sc, 0xC3, n, true);
		}

		void UpdateDelete(Stmt st, Session s, Scope sc)
		{
			var up = st as UpdateStmt; var de = st as DeleteStmt;
			string[] tname = up != null ? up.Table : de.Table; var fromList = up != null ? up.From : de.From;
			Expr where = up != null ? up.Where : de.Where, top = up != null ? up.Top : de.Top;
			var tr = new Translator(this, s, sc); List<Col> tcols = null; string tsql = null, from = null, alias = tname[tname.Length - 1];
			var fsc = new SrcScope(); bool self = false;
			if (fromList != null)
			{
				if (up != null) tr.RowidAlias = alias;
				from = string.Join(", ", fromList.Select(x => tr.Src(x, fsc)));
				if (fsc.TableSql.ContainsKey(alias)) { self = true; tsql = fsc.TableSql[alias]; tcols = fsc.Items.First(x => x.Key.Equals(alias, StringComparison.OrdinalIgnoreCase)).Value; }
			}
			if (tsql == null)
			{
				tsql = tr.Table(tname, null, out tcols);
				fsc.Items.Insert(0, new KeyValuePair<string, List<Col>>(alias, tcols));
			}
			string asAlias = tsql != Translator.Q(alias) ? " AS " + Translator.Q(alias) : "";
			if (self) { tr.QualifyIn = fsc; asAlias = " AS `__u`"; }
			string w = where == null ? null : tr.Tr(where, fsc), sql;
			if (self)
			{
				string cond = "`__u`.rowid = " + Translator.Q(alias) + (up == null ? ".rowid" : ".__rid") + (w != null ? " AND " + w : "");
				if (up == null) sql = "DELETE FROM " + tsql + " AS `__u` WHERE EXISTS (SELECT 1 FROM " + from + " WHERE " + cond + ")";
				else sql = "UPDATE " + tsql + asAlias + " SET " + this.Sets(up, tr, tcols, fsc) + " FROM " + from + " WHERE " + cond;
			}
			else
			{
				if (top != null) w = "rowid IN (SELECT rowid FROM " + tsql + asAlias + (w != null ? " WHERE " + w : "") + " LIMIT " + tr.Tr(top, fsc) + ")";
				if (from != null && up == null) w = "EXISTS (SELECT 1 FROM " + from + (w != null ? " WHERE " + w : "") + ")";
				sql = up == null ? "DELETE FROM " + tsql + asAlias : "UPDATE " + tsql + asAlias + " SET " + this.Sets(up, tr, tcols, fsc) + (from != null ? " FROM " + from : "");
				if (w != null) sql += " WHERE " + w;
			}
			int n = this.Dml(s, tr, sql);
			s.RowCount = n; this.Done(s, sc, (ushort)(up != null ? 0xC5 : 0xC4), n, true);
		}

		string Sets(UpdateStmt up, Translator tr, List<Col> tcols, SrcScope sc)
		{
			return string.Join(", ", up.Sets.Select(kv =>
			{
				var c = tcols.FirstOrDefault(x => x.Name.Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
				if (c == null) throw new SqlError(207, 16, "Invalid column name '" + kv.Key + "'.");
				return Translator.Q(c.Name) + " = " + tr.Tr(NeedsCast(c.T) ? new Func { Name = "CAST", CastType = c.T, Args = { kv.Value } } : kv.Value, sc);
			}));
		}

		// ---------------- EXEC, RAISERROR ----------------
		void Exec(ExecStmt st, Session s, Scope sc)
		{
			TType t;
			if (st.Dyn != null)
			{
				var text = Conv.ToStr(this.Eval(st.Dyn, s, sc, out t) ?? "", t, -1);
				var inner = new Scope { Depth = sc.Depth + 1 };
				try { this.RunList(new Parser(text).ParseBatch(), s, inner); }
				finally { this.EndScope(s, inner); }
				return;
			}
			var args = new List<Arg>();
			foreach (var a in st.Args)
			{
				var arg = new Arg { Name = a.Name, Out = a.Out, E = a.E };
				if (a.E is DefaultExpr) arg.Default = true;
				else arg.V = this.Eval(a.E, s, sc, out arg.T);
				args.Add(arg);
			}
			string[] name = st.Proc;
			if (name.Length == 1 && name[0].StartsWith("@")) name = Parser.ParseName(Conv.ToStr(sc.Value(name[0], s), null, -1));
			List<OutVal> outs;
			int ret = this.Call(s, sc, name, args, out outs);
			foreach (var o in outs) if (o.A.E is VarRef) this.Assign(sc, ((VarRef)o.A.E).Name, o.V, o.T);
			if (st.RetVar != null) this.Assign(sc, st.RetVar, (long)ret, TType.Int);
		}

		static readonly HashSet<string> NoopProcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"sp_addrolemember", "sp_droprolemember", "sp_grantdbaccess", "sp_adduser", "sp_addlogin", "sp_changedbowner", "sp_grantlogin" };

		/// <summary>Calls a procedure (or sp_executesql) with arguments; returns its return status and OUTPUT values.</summary>
		int Call(Session s, Scope caller, string[] name, List<Arg> args, out List<OutVal> outs)
		{
			outs = new List<OutVal>();
			string n = name[name.Length - 1];
			if (caller.Depth >= 32) throw new SqlError(217, 16, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
			// These security procedures return 0 and change nothing in this stub, whereas SQL
			// Server creates or alters the logins, users and role memberships they name.
			if (NoopProcs.Contains(n)) return 0;
			List<ProcParam> pars; List<Stmt> body; string label = n;
			if (n.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				if (args.Count == 0) throw new SqlError(201, 16, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
				var stmt = args[0]; args = args.Skip(1).ToList();
				body = new Parser(Conv.ToStr(stmt.V ?? "", null, -1)).ParseBatch();
				pars = new List<ProcParam>();
				if (args.Count > 0 && (args[0].Name == null || args[0].Name.Equals("@params", StringComparison.OrdinalIgnoreCase)))
				{
					pars = new Parser(Conv.ToStr(args[0].V ?? "", null, -1)).ParamDecls();
					args = args.Skip(1).ToList();
				}
				label = null;
			}
			else
			{
				var p = s.Db.Proc(n);
				if (p == null) throw new SqlError(2812, 16, "Could not find stored procedure '" + n + "'.");
				pars = p.Params; body = p.Body;
			}
			var sc = new Scope { Depth = caller.Depth + 1, Proc = label };
			var bound = new Arg[pars.Count];
			for (int i = 0; i < args.Count; i++)
			{
				int k = args[i].Name == null ? i : pars.FindIndex(x => x.Name.Equals(args[i].Name, StringComparison.OrdinalIgnoreCase));
				if (k < 0 || k >= pars.Count)
					throw args[i].Name != null ? new SqlError(8145, 16, args[i].Name + " is not a parameter for procedure " + n + ".") : new SqlError(8144, 16, "Procedure or function " + n + " has too many arguments specified.");
				bound[k] = args[i];
			}
			for (int i = 0; i < pars.Count; i++)
			{
				var p = pars[i]; var v = new Var { T = p.T };
				if (v.T.IsStr && v.T.Len == 0) v.T = TType.Parse(v.T.N, 1, 0);
				if (bound[i] != null && !bound[i].Default) v.V = Conv.Coerce(bound[i].V, v.T, bound[i].T);
				else if (p.Default != null) { TType t; v.V = Conv.Coerce(this.Eval(p.Default, s, caller, out t), v.T, t); }
				else
					throw label == null ? new SqlError(8178, 16, "The parameterized query expects the parameter '" + p.Name + "', which was not supplied.")
						: new SqlError(201, 16, "Procedure or function '" + n + "' expects parameter '" + p.Name + "', which was not supplied.");
				sc.Vars[p.Name] = v;
			}
			bool nocount = s.NoCount;
			try { this.RunList(body, s, sc); }
			finally { s.NoCount = nocount; this.EndScope(s, sc); }
			for (int i = 0; i < pars.Count; i++)
				if (bound[i] != null && bound[i].Out) outs.Add(new OutVal { A = bound[i], T = pars[i].T, V = sc.Vars[pars[i].Name].V });
			return sc.Ret ?? 0;
		}

		void Raise(RaiseStmt st, Session s, Scope sc)
		{
			TType t;
			if (st.Throw && st.Msg == null)
			{
				if (sc.Catch == null) throw new SqlError(10704, 16, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
				throw new SqlError(sc.Catch.Number, sc.Catch.Severity, sc.Catch.Message) { State = 255 };
			}
			object msg = this.Eval(st.Msg, s, sc, out t);
			int sev = (int)Conv.ToLong(this.Eval(st.Sev, s, sc, out t), null), state = (int)Conv.ToLong(this.Eval(st.State, s, sc, out t), null);
			if (st.Throw) throw new SqlError(sev, 16, Conv.ToStr(msg, null, -1)) { State = 255 };
			string text = msg is long ? "Error " + msg + " (message text from sys.messages is not available in the SQL Server stand-in)." : Format(Conv.ToStr(msg, null, -1), st.Args.Select(a => this.Eval(a, s, sc, out t)).ToList());
			int num = msg is long ? (int)(long)msg : 50000;
			if (sev <= 10) { s.Out.Info(num, text, sc.Proc); return; }
			// Severities above 18 are quietly lowered to 18 here; SQL Server accepts 19 to 25 only
			// WITH LOG, and 20 or more ends the connection.
			var e = new SqlError(num, Math.Min(sev, 18), text) { State = state, Proc = sc.Proc, Line = st.Line };
			if (s.TryDepth > 0) throw e;
			s.Out.Error(e); s.LastError = num;
		}

		static string Format(string f, List<object> args)
		{
			var sb = new StringBuilder(); int ai = 0;
			for (int i = 0; i < f.Length; i++)
			{
				if (f[i] != '%' || i + 1 >= f.Length) { sb.Append(f[i]); continue; }
				if (f[i + 1] == '%') { sb.Append('%'); i++; continue; }
				int j = i + 1;
				while (j < f.Length && "-+ #0123456789.*lhI".IndexOf(f[j]) >= 0) j++;
				if (j >= f.Length) { sb.Append(f[i]); continue; }
				object a = ai < args.Count ? args[ai++] : null;
				// Flags, width and precision between % and the type letter are skipped and
				// ignored, and every type but x and X is printed as plain text, while SQL Server's
				// RAISERROR applies width, precision and the d, i, o, s and u types.
				sb.Append(a == null ? "(null)" : f[j] == 'x' || f[j] == 'X' ? Conv.ToLong(a, null).ToString(f[j] == 'x' ? "x" : "X") : Conv.ToStr(a, null, -1));
				i = j;
			}
			return sb.ToString();
		}

		// ---------------- DDL ----------------
		List<Col> CreateTable(Session s, Translator tr, string sqlName, string plain, List<ColDef> defs, List<string> pk, List<string> extra)
		{
			var parts = new List<string>(); var meta = new List<Col>(); string trigger = null;
			bool pkDone = false;
			foreach (var c in defs)
			{
				var t = c.T.IsStr && c.T.Len == 0 ? TType.Parse(c.T.N, 1, 0) : c.T;
				meta.Add(new Col { Name = c.Name, T = t, Ident = c.Ident });
				bool rowidPk = c.Ident && (c.Pk || (pk != null && pk.Count == 1 && pk[0].Equals(c.Name, StringComparison.OrdinalIgnoreCase)));
				if (rowidPk) { pkDone = true; parts.Add(Translator.Q(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT"); continue; }
				var sb = new StringBuilder(Translator.Q(c.Name) + " " + t.Decl);
				// SQLite's NOCASE folds only ASCII letters, so accented letters still compare
				// case-sensitively, unlike a case-insensitive SQL Server collation.
				if (t.IsStr || t.N == "uniqueidentifier") sb.Append(" COLLATE NOCASE");
				if (c.NotNull && !c.Ident) sb.Append(" NOT NULL");
				if (c.Pk) { sb.Append(" PRIMARY KEY"); pkDone = true; }
				// An IDENTITY column always gets UNIQUE in this stub, so a duplicate value in it
				// fails, which SQL Server permits when no key or index constrains the column.
				if (c.Unique || c.Ident) sb.Append(" UNIQUE");
				if (c.Default != null)
				{
					var d = c.Default; if (NeedsCast(t) && !(d is Func && ((Func)d).Name == "GETDATE")) d = new Func { Name = "CAST", CastType = t, Args = { d } };
					string ds = tr.Tr(d, new SrcScope());
					if (tr.Ps.Count > 0) throw new SqlError(40000, 16, "A DEFAULT must be a constant or a function call.");
					sb.Append(" DEFAULT (" + ds + ")");
				}
				if (c.Refs != null) sb.Append(' ').Append(c.Refs);
				parts.Add(sb.ToString());
				// A non-key identity is filled by this trigger with the column's current maximum
				// plus one, so values freed by deleting the top rows are handed out again and
				// numbering always starts at 1 with step 1; SQL Server does not reuse identity
				// values this way.
				if (c.Ident)
					trigger = "CREATE TRIGGER " + Translator.Q("__ident_" + plain) + " AFTER INSERT ON " + Translator.Q(plain) + " WHEN NEW." + Translator.Q(c.Name) + " IS NULL BEGIN UPDATE " + Translator.Q(plain) +
						" SET " + Translator.Q(c.Name) + " = (SELECT ifnull(max(" + Translator.Q(c.Name) + "), 0) + 1 FROM " + Translator.Q(plain) + ") WHERE rowid = NEW.rowid; END";
			}
			if (pk != null && !pkDone) parts.Add("PRIMARY KEY(" + string.Join(", ", pk.Select(Translator.Q)) + ")");
			parts.AddRange(extra);
			s.Db.Exec("CREATE " + (sqlName.StartsWith("temp.") ? "TEMP TABLE " + sqlName.Substring(5) : "TABLE " + sqlName) + " (" + string.Join(", ", parts) + ")", null);
			if (trigger != null) s.Db.Exec(sqlName.StartsWith("temp.") ? trigger.Replace("CREATE TRIGGER", "CREATE TEMP TRIGGER") : trigger, null);
			return meta;
		}

		static string Last(string[] n) { return n[n.Length - 1]; }

		void Ddl(Stmt st, Session s, Scope sc)
		{
			var db = s.Db; var tr = new Translator(this, s, sc);
			var ct = st as CreateTableStmt;
			if (ct != null)
			{
				string n = Last(ct.Name);
				if (db.ObjKind(n) != null) throw new SqlError(2714, 16, "There is already an object named '" + n + "' in the database.");
				db.SaveCols(n, this.CreateTable(s, tr, Translator.Q(n), n, ct.Cols, ct.PkCols, ct.Extra));
				return;
			}
			var at = st as AlterTableStmt;
			if (at != null)
			{
				string n = Last(at.Name); var cols = db.Columns(n, this);
				if (cols == null) throw new SqlError(4902, 16, "Cannot find the object \"" + n + "\" because it does not exist or you do not have permissions.");
				cols = new List<Col>(cols);
				foreach (var c in at.Add)
					{
						var t = c.T.IsStr && c.T.Len == 0 ? TType.Parse(c.T.N, 1, 0) : c.T;
						string def = c.Default == null ? "" : " DEFAULT (" + tr.Tr(c.Default, new SrcScope()) + ")";
						// A column added with NOT NULL but no DEFAULT is created nullable here,
						// whereas SQL Server keeps NOT NULL and refuses the change when the table
						// has rows.
						db.Exec("ALTER TABLE " + Translator.Q(n) + " ADD COLUMN " + Translator.Q(c.Name) + " " + t.Decl + (t.IsStr || t.N == "uniqueidentifier" ? " COLLATE NOCASE" : "") + (c.NotNull && c.Default != null ? " NOT NULL" : "") + def, null);
						cols.Add(new Col { Name = c.Name, T = t });
					}
				db.SaveCols(n, cols);
				return;
			}
			var ci = st as CreateIndexStmt;
			if (ci != null)
			{
				string t = Last(ci.Table);
				db.Exec("CREATE " + (ci.Unique ? "UNIQUE " : "") + "INDEX " + Translator.Q(t + "_" + ci.Name) + " ON " + Translator.Q(t) + "(" + string.Join(", ", ci.Cols.Select(Translator.Q)) + ")", null);
				return;
			}
			var cp = st as CreateProcStmt;
			if (cp != null)
			{
				string n = Last(cp.Name), k = db.ObjKind(n);
				if (!cp.Alter && k != null) throw new SqlError(2714, 16, "There is already an object named '" + n + "' in the database.");
				if (k != null && k != "P") throw new SqlError(2714, 16, "There is already an object named '" + n + "' in the database.");
				if (cp.Alter && k == null && !cp.Text.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)) throw new SqlError(208, 16, "Invalid object name '" + n + "'.");
				db.SaveObj(n, "P", cp.Text);
				return;
			}
			var cv = st as CreateViewStmt;
			if (cv != null)
			{
				string n = Last(cv.Name), k = db.ObjKind(n);
				if ((!cv.Alter && k != null) || (k != null && k != "V")) throw new SqlError(2714, 16, "There is already an object named '" + n + "' in the database.");
				List<Col> cols; string sql = tr.Query(cv.Q, null, out cols);
				this.DropTemps(db, tr.Temps);
				if (tr.Ps.Count > 0) throw new SqlError(4104, 16, "A view cannot use variables or parameters.");
				if (k != null) db.Exec("DROP VIEW IF EXISTS " + Translator.Q(n), null);
				db.Exec("CREATE VIEW " + Translator.Q(n) + " AS " + sql, null);
				db.SaveObj(n, "V", cv.Text);
				return;
			}
			var dr = st as DropStmt;
			if (dr != null)
			{
				foreach (var nm in dr.Names)
				{
					string n = Last(nm);
					if (dr.Kind == "INDEX")
					{
						string tbl = nm.Length > 1 ? nm[nm.Length - 2] : "";
						db.Exec("DROP INDEX IF EXISTS " + Translator.Q(tbl + "_" + n), null);
						continue;
					}
					string want = dr.Kind == "TABLE" ? "U" : dr.Kind == "VIEW" ? "V" : "P", k = db.ObjKind(n);
					if (k != want)
					{
						if (dr.IfExists) continue;
						throw new SqlError(3701, 11, "Cannot drop the " + dr.Kind.ToLowerInvariant() + " '" + n + "', because it does not exist or you do not have permission.");
					}
					if (k == "U") db.Exec("DROP TABLE " + Translator.Q(n), null);
					if (k == "V") db.Exec("DROP VIEW " + Translator.Q(n), null);
					db.DropObj(n);
				}
				return;
			}
			var dbs = st as DbStmt;
			if (dbs != null)
			{
				var d = this.Open(dbs.Name);
				if (dbs.Kind == "USE")
				{
					if (d == null) throw new SqlError(911, 16, "Database '" + dbs.Name + "' does not exist. Make sure that the name is entered correctly.");
					s.UseDb(d);
				}
				else if (dbs.Kind == "CREATEDB")
				{
					if (d != null) throw new SqlError(1801, 16, "Database '" + dbs.Name + "' already exists. Choose a different database name.");
					this.Open(dbs.Name, true);
				}
				else
				{
					if (d == null) throw new SqlError(3701, 11, "Cannot drop the database '" + dbs.Name + "', because it does not exist or you do not have permission.");
					if (d == s.Db || d.Name.Equals("master", StringComparison.OrdinalIgnoreCase)) throw new SqlError(3702, 16, "Cannot drop database \"" + dbs.Name + "\" because it is currently in use.");
					// The file is deleted even while other sessions are using this database, since
					// only the current session is checked; SQL Server refuses with error 3702 in
					// that case.
					d.C.Dispose(); this.dbs.Remove(dbs.Name); this.dbs.Remove(d.Name);
					SqliteConnection.ClearAllPools();
					File.Delete(d.Path);
				}
				return;
			}
			if (st is NoopStmt) return;
			throw new SqlError(40000, 16, "Statement not supported by the SQL Server stand-in.");
		}
	}
}
