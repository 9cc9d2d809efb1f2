// SQL Server stand-in (stands in for Microsoft SQL Server, which cannot run here): the T-SQL tokenizer,
// the syntax tree and the parser. A batch (one GO-separated part of a script, or one SqlCommand text)
// becomes a list of statements with expression trees; Engine.cs interprets the procedural parts and
// Translate.cs turns expressions, queries and DML into SQLite SQL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
	enum TK { Id, QId, Var, Num, Str, NStr, Op, End }

	class Tok
	{
		public TK K; public string V; public int Pos, End, Line;
		public bool Is(string kw) { return this.K == TK.Id && string.Equals(this.V, kw, StringComparison.OrdinalIgnoreCase); }
		public bool IsOp(string op) { return this.K == TK.Op && this.V == op; }
		public override string ToString() { return this.V; }
	}

	/// <summary>A T-SQL error as SQL Server reports it (number, severity, state, text).</summary>
	class SqlError : Exception
	{
		public int Number, Severity, State; public string Proc; public int Line;
		public SqlError(int number, int severity, string msg) : base(msg) { this.Number = number; this.Severity = severity; this.State = 1; }
		public static SqlError Syntax(string near) { return new SqlError(102, 15, "Incorrect syntax near '" + near + "'."); }
	}

	// ---------------- syntax tree ----------------
	abstract class Expr { }
	class Lit : Expr { public object V; public TType T; public string Sql; }
	class VarRef : Expr { public string Name; }
	class ColRef : Expr { public string[] Parts; }
	class Star : Expr { public string Qual; }
	class Unary : Expr { public string Op; public Expr E; }
	class Binary : Expr { public string Op; public Expr L, R; public Expr Esc; }
	class Func : Expr
	{
		public string Name; public List<Expr> Args = new List<Expr>(); public bool Distinct, StarArg;
		public Over Over; public TType CastType; public Expr Style; public Expr Target; // Target: xml method receiver
	}
	class Over { public List<Expr> Part = new List<Expr>(); public List<OrderItem> Order = new List<OrderItem>(); }
	class CaseExpr : Expr { public Expr Operand, Else; public List<Expr[]> Whens = new List<Expr[]>(); }
	class InExpr : Expr { public Expr E; public List<Expr> List; public Query Sub; public bool Not; }
	class Between : Expr { public Expr E, Lo, Hi; public bool Not; }
	class IsNullExpr : Expr { public Expr E; public bool Not; }
	class ExistsExpr : Expr { public Query Q; }
	class SubQ : Expr { public Query Q; }
	class DefaultExpr : Expr { }

	class OrderItem { public Expr E; public bool Desc; }
	class SelItem { public Expr E; public string Alias; public string Var; }
	abstract class Src { public string Alias; }
	class TableSrc : Src { public string[] Name; }
	class SubSrc : Src { public Query Q; }
	class JoinSrc : Src { public Src L, R; public string Type; public Expr On; }
	class XmlSrc : Src { public Expr Xml; public string Path; public string Col; }
	class Cte { public string Name; public List<string> Cols; public Query Q; }
	class Core
	{
		public bool Distinct; public Expr Top; public List<SelItem> Items = new List<SelItem>(); public List<Src> From;
		public Expr Where, Having; public List<Expr> GroupBy; public Query Paren;
	}
	class Query
	{
		public List<Cte> With; public List<Core> Cores = new List<Core>(); public List<string> Ops = new List<string>();
		public List<OrderItem> OrderBy; public int Start, End;
	}

	abstract class Stmt { public int Line; }
	class SelectStmt : Stmt { public Query Q; }
	class InsertStmt : Stmt { public string[] Table; public List<string> Cols; public List<List<Expr>> Values; public Query Q; public ExecStmt Exec; public bool Defaults; }
	class UpdateStmt : Stmt { public string[] Table; public List<KeyValuePair<string, Expr>> Sets = new List<KeyValuePair<string, Expr>>(); public List<Src> From; public Expr Where, Top; }
	class DeleteStmt : Stmt { public string[] Table; public List<Src> From; public Expr Where, Top; }
	class VarDecl { public string Name; public TType T; public Expr Init; public List<ColDef> Table; }
	class DeclareStmt : Stmt { public List<VarDecl> Vars = new List<VarDecl>(); }
	class SetVarStmt : Stmt { public string Name, Op; public Expr E; }
	class SetOptStmt : Stmt { public string Opt; public bool On; }
	class IfStmt : Stmt { public Expr Cond; public Stmt Then, Else; }
	class WhileStmt : Stmt { public Expr Cond; public Stmt Body; }
	class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
	class TryStmt : Stmt { public List<Stmt> Try = new List<Stmt>(), Catch = new List<Stmt>(); }
	class FlowStmt : Stmt { public string Kind; public Expr E; } // BREAK, CONTINUE, RETURN
	class ExecArg { public string Name; public Expr E; public bool Out; }
	class ExecStmt : Stmt { public string[] Proc; public Expr Dyn; public string RetVar; public List<ExecArg> Args = new List<ExecArg>(); }
	class RaiseStmt : Stmt { public Expr Msg, Sev, State; public List<Expr> Args = new List<Expr>(); public bool Throw; }
	class PrintStmt : Stmt { public Expr E; }
	class TranStmt : Stmt { public string Kind; }
	class ColDef
	{
		public string Name; public TType T; public bool NotNull, Ident, Pk, Unique; public Expr Default; public string Refs;
	}
	class CreateTableStmt : Stmt { public string[] Name; public List<ColDef> Cols = new List<ColDef>(); public List<string> Extra = new List<string>(); public List<string> PkCols; }
	class AlterTableStmt : Stmt { public string[] Name; public List<ColDef> Add; }
	class CreateIndexStmt : Stmt { public string Name; public string[] Table; public List<string> Cols = new List<string>(); public bool Unique; }
	class ProcParam { public string Name; public TType T; public Expr Default; public bool Out; }
	class CreateProcStmt : Stmt { public string[] Name; public List<ProcParam> Params = new List<ProcParam>(); public List<Stmt> Body; public string Text; public bool Alter; }
	class CreateViewStmt : Stmt { public string[] Name; public Query Q; public string Text; public bool Alter; }
	class DropStmt : Stmt { public string Kind; public List<string[]> Names = new List<string[]>(); public bool IfExists; }
	class DbStmt : Stmt { public string Kind, Name; } // CREATEDB, DROPDB, USE
	class NoopStmt : Stmt { }

	class Parser
	{
		static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"SELECT","FROM","WHERE","GROUP","ORDER","HAVING","UNION","EXCEPT","INTERSECT","INNER","LEFT","RIGHT","FULL","OUTER","CROSS",
			"JOIN","ON","AS","AND","OR","NOT","INSERT","UPDATE","DELETE","SET","DECLARE","IF","ELSE","WHILE","BEGIN","END","RETURN",
			"EXEC","EXECUTE","CREATE","ALTER","DROP","USE","GRANT","DENY","REVOKE","PRINT","RAISERROR","THROW","COMMIT","ROLLBACK",
			"SAVE","TRUNCATE","BREAK","CONTINUE","INTO","VALUES","WITH","CASE","WHEN","THEN","IS","NULL","IN","LIKE","BETWEEN",
			"EXISTS","DISTINCT","TOP","BY","OPTION","FOR","OFFSET","FETCH","APPLY","GO","WAITFOR","OUTPUT","CHECKPOINT","COLLATE" };
		static readonly HashSet<string> StmtStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"SELECT","INSERT","UPDATE","DELETE","DECLARE","SET","IF","WHILE","BEGIN","END","RETURN","EXEC","EXECUTE","CREATE","ALTER",
			"DROP","USE","GRANT","DENY","REVOKE","PRINT","RAISERROR","THROW","COMMIT","ROLLBACK","SAVE","TRUNCATE","BREAK","CONTINUE","ELSE","WITH" };

		readonly List<Tok> t; int p; readonly string src;

		public Parser(string text) { this.src = text; this.t = Lex(text); }

		// ---------------- tokenizer ----------------
		static List<Tok> Lex(string s)
		{
			var r = new List<Tok>(); int i = 0, line = 1, n = s.Length;
			while (true)
			{
				while (i < n)
				{
					char c = s[i];
					if (c == '\n') { line++; i++; }
					else if (char.IsWhiteSpace(c)) i++;
					else if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; }
					else if (c == '/' && i + 1 < n && s[i + 1] == '*')
					{
						int depth = 0;
						while (i < n)
						{
							if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
							else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { i += 2; if (--depth == 0) break; }
							else { if (s[i] == '\n') line++; i++; }
						}
					}
					else break;
				}
				var k = new Tok { Pos = i, Line = line };
				if (i >= n) { k.K = TK.End; k.V = ""; k.End = n; r.Add(k); return r; }
				char ch = s[i];
				if ((ch == 'N' || ch == 'n') && i + 1 < n && s[i + 1] == '\'') { k.K = TK.NStr; i++; k.V = ReadStr(s, ref i, ref line); }
				else if (ch == '\'') { k.K = TK.Str; k.V = ReadStr(s, ref i, ref line); }
				else if (ch == '[')
				{
					var sb = new StringBuilder(); i++;
					while (i < n) { if (s[i] == ']') { if (i + 1 < n && s[i + 1] == ']') { sb.Append(']'); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
					k.K = TK.QId; k.V = sb.ToString();
				}
				else if (ch == '"')
				{
					var sb = new StringBuilder(); i++;
					// Double quotes always delimit an identifier here. SQL Server reads them as
					// string delimiters when QUOTED_IDENTIFIER is OFF, and setting that option
					// does not reach this lexer.
					while (i < n) { if (s[i] == '"') { if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
					k.K = TK.QId; k.V = sb.ToString();
				}
				else if (char.IsDigit(ch) || (ch == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
				{
					// Binary constants are not one token here: in 0x1F the 0 ends the number and
					// x1F lexes as an identifier, whereas SQL Server reads the whole as a binary
					// constant.
					int st = i; while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
					if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < n && char.IsDigit(s[i + 2]))))
					{ i += 2; while (i < n && char.IsDigit(s[i])) i++; }
					k.K = TK.Num; k.V = s.Substring(st, i - st);
				}
				else if (ch == '@' || ch == '#' || ch == '_' || char.IsLetter(ch))
				{
					int st = i; i++;
					while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
					k.V = s.Substring(st, i - st); k.K = ch == '@' ? TK.Var : TK.Id;
				}
				else
				{
					string two = i + 1 < n ? s.Substring(i, 2) : "";
					if (two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "!<" || two == "!>" || two == "+=" || two == "-=" || two == "*=" || two == "/=" || two == "::")
					{ k.V = two; i += 2; }
					else { k.V = ch.ToString(); i++; }
					k.K = TK.Op;
				}
				k.End = i; r.Add(k);
			}
		}

		static string ReadStr(string s, ref int i, ref int line)
		{
			var sb = new StringBuilder(); i++;
			while (true)
			{
				if (i >= s.Length) throw new SqlError(105, 15, "Unclosed quotation mark after the character string '" + sb + "'.");
				char c = s[i];
				if (c == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; return sb.ToString(); }
				if (c == '\n') line++;
				sb.Append(c); i++;
			}
		}

		// ---------------- helpers ----------------
		Tok Peek(int k = 0) { return this.t[Math.Min(this.p + k, this.t.Count - 1)]; }
		Tok Next() { var k = this.t[this.p]; if (this.p < this.t.Count - 1) this.p++; return k; }
		bool Is(string kw, int k = 0) { return this.Peek(k).Is(kw); }
		bool IsOp(string op, int k = 0) { return this.Peek(k).IsOp(op); }
		bool Accept(string kw) { if (this.Is(kw)) { this.p++; return true; } return false; }
		bool AcceptOp(string op) { if (this.IsOp(op)) { this.p++; return true; } return false; }
		SqlError Err() { var k = this.Peek(); return SqlError.Syntax(k.K == TK.End ? "end of batch" : k.V); }
		void Expect(string kw) { if (!this.Accept(kw)) throw this.Err(); }
		void ExpectOp(string op) { if (!this.AcceptOp(op)) throw this.Err(); }
		bool AtEnd { get { return this.Peek().K == TK.End; } }
		bool AtStmtEnd { get { var k = this.Peek(); return k.K == TK.End || k.IsOp(";") || (k.K == TK.Id && StmtStart.Contains(k.V)); } }

		string Ident()
		{
			var k = this.Peek();
			if (k.K == TK.QId || (k.K == TK.Id && !Reserved.Contains(k.V))) { this.p++; return k.V; }
			throw this.Err();
		}

		string AnyIdent()
		{
			var k = this.Peek();
			if (k.K == TK.QId || k.K == TK.Id) { this.p++; return k.V; }
			throw this.Err();
		}

		string[] ObjName()
		{
			if (this.Peek().K == TK.Var) return new[] { this.Next().V };
			var parts = new List<string> { this.AnyIdent() };
			while (this.IsOp("."))
			{
				this.p++;
				// An empty schema part, as in db..t, is filled with dbo, whereas SQL Server
				// resolves it to the caller's default schema.
				if (this.IsOp(".")) { parts.Add("dbo"); continue; }
				parts.Add(this.AnyIdent());
			}
			return parts.ToArray();
		}

		public static string[] ParseName(string s) { var ps = new Parser(s); return ps.ObjName(); }

		// ---------------- statements ----------------
		public List<Stmt> ParseBatch()
		{
			var list = new List<Stmt>();
			while (true)
			{
				while (this.AcceptOp(";")) { }
				if (this.AtEnd) return list;
				if (list.Count == 0 && (this.Peek().K == TK.Id || this.Peek().K == TK.QId) && !StmtStart.Contains(this.Peek().V) && !this.Is("ALTER"))
				{ list.Add(this.ExecBody(new ExecStmt { Line = this.Peek().Line })); continue; }
				list.Add(this.Statement());
			}
		}

		Stmt Statement()
		{
			while (this.AcceptOp(";")) { }
			var k = this.Peek(); int line = k.Line;
			Stmt s = this.StatementCore();
			s.Line = line;
			return s;
		}

		Stmt StatementCore()
		{
			var k = this.Peek();
			if (k.IsOp("(")) return new SelectStmt { Q = this.ParseQuery() };
			if (k.K != TK.Id) throw this.Err();
			switch (k.V.ToUpperInvariant())
			{
				case "SELECT": case "WITH": return new SelectStmt { Q = this.ParseQuery() };
				case "INSERT": return this.Insert();
				case "UPDATE": return this.Update();
				case "DELETE": return this.Delete();
				case "DECLARE": return this.Declare();
				case "SET": return this.Set();
				case "IF":
					{
						this.p++; var s = new IfStmt { Cond = this.ParseExpr() }; s.Then = this.Statement();
						while (this.IsOp(";")) this.p++;
						if (this.Accept("ELSE")) s.Else = this.Statement();
						return s;
					}
				case "WHILE": { this.p++; var s = new WhileStmt { Cond = this.ParseExpr() }; s.Body = this.Statement(); return s; }
				case "BEGIN": return this.Begin();
				case "BREAK": case "CONTINUE": this.p++; return new FlowStmt { Kind = k.V.ToUpperInvariant() };
				case "RETURN":
					{
						this.p++; var s = new FlowStmt { Kind = "RETURN" };
						if (!this.AtStmtEnd) s.E = this.ParseExpr();
						return s;
					}
				case "EXEC": case "EXECUTE": this.p++; return this.ExecBody(new ExecStmt());
				case "RAISERROR":
					{
						this.p++; this.ExpectOp("("); var s = new RaiseStmt { Msg = this.ParseExpr() }; this.ExpectOp(",");
						s.Sev = this.ParseExpr(); this.ExpectOp(","); s.State = this.ParseExpr();
						while (this.AcceptOp(",")) s.Args.Add(this.ParseExpr());
						this.ExpectOp(")");
						// The WITH options LOG, NOWAIT and SETERROR are read and dropped, while
						// SQL Server acts on each of them.
						if (this.Accept("WITH")) { do this.AnyIdent(); while (this.AcceptOp(",")); }
						return s;
					}
				case "THROW":
					{
						this.p++; var s = new RaiseStmt { Throw = true };
						if (!this.AtStmtEnd) { s.Sev = this.ParseExpr(); this.ExpectOp(","); s.Msg = this.ParseExpr(); this.ExpectOp(","); s.State = this.ParseExpr(); }
						return s;
					}
				case "PRINT": this.p++; return new PrintStmt { E = this.ParseExpr() };
				case "COMMIT": case "ROLLBACK": case "SAVE":
					{
						this.p++;
						if (this.Accept("TRAN") || this.Accept("TRANSACTION") || this.Accept("WORK")) { }
						// The transaction or savepoint name is read and dropped. ROLLBACK TRAN of
						// a savepoint, which SQL Server undoes only back to that savepoint,
						// therefore yields the same TranStmt as a full ROLLBACK, and SAVE TRAN
						// keeps no name.
						if (this.Peek().K == TK.Var || (this.Peek().K == TK.Id && !StmtStart.Contains(this.Peek().V) && !this.Is("END")) || this.Peek().K == TK.QId) this.p++;
						return new TranStmt { Kind = k.V.ToUpperInvariant() };
					}
				case "CREATE": case "ALTER": return this.Create();
				case "DROP": return this.Drop();
				case "USE": this.p++; return new DbStmt { Kind = "USE", Name = this.AnyIdent() };
				// Permission statements are skipped as a no-op here, while SQL Server records and
				// enforces them.
				case "GRANT": case "DENY": case "REVOKE":
					{
						this.p++;
						while (!this.AtEnd && !this.IsOp(";") && !this.Is("TO") && !this.Is("FROM")) this.p++;
						if (!this.AtEnd && !this.IsOp(";")) { this.p++; do this.AnyIdent(); while (this.AcceptOp(",")); }
						if (this.Accept("WITH")) { this.AnyIdent(); this.AnyIdent(); }
						this.Accept("CASCADE");
						return new NoopStmt();
					}
				case "CHECKPOINT": this.p++; return new NoopStmt();
			}
			// TRUNCATE TABLE, which SQL Server runs, is in StmtStart but has no case above, so it
			// ends here as a syntax error.
			throw this.Err();
		}

		Stmt SkipToEnd()
		{
			while (!this.AtEnd && !this.IsOp(";") && !(this.Peek().K == TK.Id && StmtStart.Contains(this.Peek().V) && !this.Is("WITH"))) this.p++;
			return new NoopStmt();
		}

		Stmt Begin()
		{
			this.p++;
			if (this.Accept("TRAN") || this.Accept("TRANSACTION"))
			{
				if (this.Peek().K == TK.Var || this.Peek().K == TK.QId || (this.Peek().K == TK.Id && !StmtStart.Contains(this.Peek().V) && !this.Is("END"))) this.p++;
				if (this.Accept("WITH")) { this.AnyIdent(); this.ParseExpr(); }
				return new TranStmt { Kind = "BEGIN" };
			}
			if (this.Accept("DISTRIBUTED")) { this.Accept("TRANSACTION"); this.Accept("TRAN"); return new TranStmt { Kind = "BEGIN" }; }
			if (this.Accept("TRY"))
			{
				var s = new TryStmt();
				while (!(this.Is("END") && this.Is("TRY", 1))) { if (this.AtEnd) throw this.Err(); s.Try.Add(this.Statement()); while (this.AcceptOp(";")) { } }
				this.p += 2; while (this.AcceptOp(";")) { }
				this.Expect("BEGIN"); this.Expect("CATCH");
				while (!(this.Is("END") && this.Is("CATCH", 1))) { if (this.AtEnd) throw this.Err(); s.Catch.Add(this.Statement()); while (this.AcceptOp(";")) { } }
				this.p += 2;
				return s;
			}
			var b = new BlockStmt();
			while (true)
			{
				while (this.AcceptOp(";")) { }
				if (this.Accept("END")) return b;
				if (this.AtEnd) throw this.Err();
				b.Body.Add(this.Statement());
			}
		}

		Stmt Declare()
		{
			this.p++; var d = new DeclareStmt();
			do
			{
				var v = new VarDecl();
				if (this.Peek().K != TK.Var) throw this.Err();
				v.Name = this.Next().V; this.Accept("AS");
				if (this.Accept("TABLE"))
				{
					this.ExpectOp("("); v.Table = new List<ColDef>();
					var ct = new CreateTableStmt();
					do { if (!this.TableElement(ct)) { } } while (this.AcceptOp(","));
					// Table constraints in a table variable, such as PRIMARY KEY(a, b), UNIQUE or
					// FOREIGN KEY lists, land in ct.PkCols or ct.Extra and are dropped, because
					// only ct.Cols is kept. SQL Server enforces them.
					this.ExpectOp(")"); v.Table = ct.Cols;
				}
				else
				{
					v.T = this.ParseType();
					if (this.AcceptOp("=")) v.Init = this.ParseExpr();
				}
				d.Vars.Add(v);
			} while (this.AcceptOp(","));
			return d;
		}

		Stmt Set()
		{
			this.p++;
			if (this.Peek().K == TK.Var)
			{
				var s = new SetVarStmt { Name = this.Next().V };
				var op = this.Next();
				// Compound assignment here covers +=, -=, *= and /=. SQL Server also has %=, &=,
				// ^= and |=, which this lexer does not form as one token.
				if (op.K != TK.Op || (op.V != "=" && op.V != "+=" && op.V != "-=" && op.V != "*=" && op.V != "/=")) throw SqlError.Syntax(op.V);
				s.Op = op.V; s.E = this.ParseExpr();
				return s;
			}
			var opt = this.AnyIdent().ToUpperInvariant();
			// SET TRANSACTION ISOLATION LEVEL and SET IDENTITY_INSERT become no-ops here. SQL
			// Server changes the isolation level and, for IDENTITY_INSERT, whether explicit
			// identity values are accepted.
			if (opt == "TRANSACTION") { this.Expect("ISOLATION"); this.Expect("LEVEL"); while (this.Peek().K == TK.Id && !StmtStart.Contains(this.Peek().V)) this.p++; return new NoopStmt(); }
			if (opt == "IDENTITY_INSERT") { this.ObjName(); this.AnyIdent(); return new NoopStmt(); }
			while (this.AcceptOp(",")) this.AnyIdent();
			// Only the first name of a list such as SET ANSI_NULLS, QUOTED_IDENTIFIER ON is kept
			// in Opt, while SQL Server sets every listed option. The value counts only when it is
			// ON, so SET ROWCOUNT 10 yields On false and loses the 10, where SQL Server stops
			// after ten rows.
			var val = this.Next();
			return new SetOptStmt { Opt = opt, On = val.Is("ON") };
		}

		ExecStmt ExecBody(ExecStmt e)
		{
			if (this.Peek().K == TK.Var && this.IsOp("=", 1)) { e.RetVar = this.Next().V; this.p++; }
			if (this.AcceptOp("("))
			{
				e.Dyn = this.ParseExpr(); this.ExpectOp(")");
				return e;
			}
			e.Proc = this.ObjName();
			if (this.AtStmtEnd) return e;
			do
			{
				var a = new ExecArg();
				if (this.Peek().K == TK.Var && this.IsOp("=", 1)) { a.Name = this.Next().V; this.p++; }
				if (this.Accept("DEFAULT")) a.E = new DefaultExpr();
				else if (this.Peek().K == TK.Id && !this.IsOp("(", 1) && !this.IsOp(".", 1) && !this.Is("NULL")) a.E = new Lit { V = this.Next().V, T = TType.Parse("nvarchar", 128, 0) };
				else a.E = this.ParseExpr();
				if (this.Accept("OUTPUT") || this.Accept("OUT")) a.Out = true;
				e.Args.Add(a);
			} while (this.AcceptOp(","));
			if (this.Accept("WITH")) { this.AnyIdent(); }
			return e;
		}

		Stmt Insert()
		{
			this.p++; this.Accept("INTO");
			var s = new InsertStmt { Table = this.ObjName() };
			if (this.Accept("WITH")) this.Hints();
			if (this.IsOp("(") && !this.Is("SELECT", 1) && !this.Is("WITH", 1))
			{
				this.p++; s.Cols = new List<string>();
				do s.Cols.Add(this.AnyIdent()); while (this.AcceptOp(","));
				this.ExpectOp(")");
			}
			if (this.Is("OUTPUT")) throw new SqlError(40000, 16, "The OUTPUT clause is not supported by the SQL Server stand-in.");
			if (this.Accept("VALUES"))
			{
				s.Values = new List<List<Expr>>();
				do
				{
					this.ExpectOp("("); var row = new List<Expr>();
					do row.Add(this.Accept("DEFAULT") ? new DefaultExpr() : this.ParseExpr()); while (this.AcceptOp(","));
					this.ExpectOp(")"); s.Values.Add(row);
				} while (this.AcceptOp(","));
			}
			else if (this.Accept("DEFAULT")) { this.Expect("VALUES"); s.Defaults = true; }
			else if (this.Is("EXEC") || this.Is("EXECUTE")) { this.p++; s.Exec = this.ExecBody(new ExecStmt()); }
			else s.Q = this.ParseQuery();
			return s;
		}

		Expr OptTop()
		{
			if (!this.Accept("TOP")) return null;
			Expr e;
			if (this.AcceptOp("(")) { e = this.ParseExpr(); this.ExpectOp(")"); }
			else e = this.Primary();
			if (this.Accept("PERCENT")) throw new SqlError(40000, 16, "TOP PERCENT is not supported by the SQL Server stand-in.");
			// WITH TIES is read and dropped, so the tree cannot ask for the tied rows past the TOP
			// count that SQL Server returns.
			this.Accept("WITH"); this.Accept("TIES");
			return e;
		}

		Stmt Update()
		{
			this.p++; var s = new UpdateStmt { Top = this.OptTop() };
			s.Table = this.ObjName();
			if (this.Accept("WITH")) this.Hints();
			this.Expect("SET");
			do
			{
				if (this.Peek().K == TK.Var) throw new SqlError(40000, 16, "Assigning variables in UPDATE is not supported by the SQL Server stand-in.");
				var name = this.ObjName();
				var op = this.Next();
				// UPDATE SET takes only =, += and -=, while SQL Server accepts the other compound
				// operators as well.
				if (op.K != TK.Op || (op.V != "=" && op.V != "+=" && op.V != "-=")) throw SqlError.Syntax(op.V);
				Expr e = this.ParseExpr();
				if (op.V != "=") e = new Binary { Op = op.V.Substring(0, 1), L = new ColRef { Parts = new[] { name[name.Length - 1] } }, R = e };
				s.Sets.Add(new KeyValuePair<string, Expr>(name[name.Length - 1], e));
			} while (this.AcceptOp(","));
			if (this.Accept("FROM")) s.From = this.FromList();
			if (this.Accept("WHERE")) s.Where = this.ParseExpr();
			this.Option();
			return s;
		}

		Stmt Delete()
		{
			this.p++; var s = new DeleteStmt { Top = this.OptTop() };
			this.Accept("FROM");
			s.Table = this.ObjName();
			if (this.Accept("WITH")) this.Hints();
			if (this.Accept("FROM")) s.From = this.FromList();
			if (this.Accept("WHERE")) s.Where = this.ParseExpr();
			this.Option();
			return s;
		}

		/// <summary>
		/// Query hints in OPTION (...), like the table hints skipped through Hints, are dropped;
		/// SQL Server applies them.
		/// </summary>
		void Option() { if (this.Is("OPTION") && this.IsOp("(", 1)) { this.p++; this.SkipParens(); } }

		void SkipParens()
		{
			this.ExpectOp("("); int depth = 1;
			while (depth > 0) { if (this.AtEnd) throw this.Err(); var k = this.Next(); if (k.IsOp("(")) depth++; else if (k.IsOp(")")) depth--; }
		}

		void Hints() { this.SkipParens(); }

		public TType ParseType()
		{
			var name = this.ObjName(); string n = name[name.Length - 1];
			int a = 0, b = 0;
			if (this.AcceptOp("("))
			{
				if (this.Accept("MAX")) a = -1;
				else { a = int.Parse(this.Next().V, CultureInfo.InvariantCulture); if (this.AcceptOp(",")) b = int.Parse(this.Next().V, CultureInfo.InvariantCulture); }
				this.ExpectOp(")");
			}
			if (n.Equals("double", StringComparison.OrdinalIgnoreCase)) this.Accept("PRECISION");
			this.Accept("VARYING");
			return TType.Parse(n, a, b);
		}

		// ---------------- DDL ----------------
		Stmt Create()
		{
			var start = this.Peek(); bool alter = this.Next().Is("ALTER");
			if (!alter && this.Accept("OR")) { this.Expect("ALTER"); alter = true; }
			var what = this.AnyIdent().ToUpperInvariant();
			if (what == "UNIQUE" || what == "CLUSTERED" || what == "NONCLUSTERED")
			{
				bool uq = what == "UNIQUE"; what = this.AnyIdent().ToUpperInvariant();
				if (what == "CLUSTERED" || what == "NONCLUSTERED") what = this.AnyIdent().ToUpperInvariant();
				if (what != "INDEX") throw this.Err();
				return this.Index(uq);
			}
			switch (what)
			{
				case "TABLE": return alter ? this.AlterTable() : this.Table();
				case "INDEX": return this.Index(false);
				case "PROC": case "PROCEDURE": return this.Proc(start, alter);
				case "VIEW":
					{
						var v = new CreateViewStmt { Name = this.ObjName(), Alter = alter };
						if (this.IsOp("(")) throw new SqlError(40000, 16, "A column list on CREATE VIEW is not supported by the SQL Server stand-in; alias the columns in the SELECT.");
						if (this.Accept("WITH")) { do this.AnyIdent(); while (this.AcceptOp(",")); }
						this.Expect("AS");
						v.Q = this.ParseQuery();
						v.Text = this.src.Substring(v.Q.Start, v.Q.End - v.Q.Start);
						return v;
					}
				case "DATABASE":
					{
						var name = this.AnyIdent();
						if (alter) return this.SkipToEnd();
						while (!this.AtEnd && !this.IsOp(";") && !(this.Peek().K == TK.Id && StmtStart.Contains(this.Peek().V) && !this.Is("ON") && !this.Is("WITH") && !this.Is("SET"))) this.p++;
						return new DbStmt { Kind = "CREATEDB", Name = name };
					}
				case "FUNCTION": case "TRIGGER":
					throw new SqlError(40000, 16, "CREATE " + what + " is not supported by the SQL Server stand-in.");
				default:
					// USER, LOGIN, ROLE, SCHEMA, AUTHORIZATION, ...: accepted, nothing to do
					return this.SkipToEnd();
			}
		}

		Stmt Index(bool unique)
		{
			var s = new CreateIndexStmt { Unique = unique, Name = this.AnyIdent() };
			this.Expect("ON"); s.Table = this.ObjName(); this.ExpectOp("(");
			do { s.Cols.Add(this.AnyIdent()); if (!this.Accept("ASC")) this.Accept("DESC"); } while (this.AcceptOp(","));
			this.ExpectOp(")");
			if (this.Accept("INCLUDE")) this.SkipParens();
			// The filter predicate of an index is parsed and dropped, so CreateIndexStmt describes
			// an unfiltered index where SQL Server builds a filtered one.
			if (this.Accept("WHERE")) this.ParseExpr();
			if (this.Accept("WITH")) this.SkipParens();
			if (this.Accept("ON")) this.AnyIdent();
			return s;
		}

		Stmt Table()
		{
			var s = new CreateTableStmt { Name = this.ObjName() };
			this.ExpectOp("(");
			do { if (this.IsOp(")")) break; this.TableElement(s); } while (this.AcceptOp(","));
			this.ExpectOp(")");
			this.TableTail();
			return s;
		}

		void TableTail()
		{
			while (true)
			{
				if (this.Accept("ON") || this.Accept("TEXTIMAGE_ON")) { this.AnyIdent(); continue; }
				if (this.Is("WITH") && this.IsOp("(", 1)) { this.p++; this.SkipParens(); continue; }
				return;
			}
		}

		List<string> ColList()
		{
			var r = new List<string>(); this.ExpectOp("(");
			do { r.Add(this.AnyIdent()); if (!this.Accept("ASC")) this.Accept("DESC"); } while (this.AcceptOp(","));
			this.ExpectOp(")"); return r;
		}

		string RefClause()
		{
			var tn = this.ObjName(); string r = "REFERENCES " + Translator.Q(tn[tn.Length - 1]);
			if (this.IsOp("(")) r += "(" + string.Join(",", this.ColList().ConvertAll(Translator.Q)) + ")";
			while (this.Is("ON") && (this.Is("DELETE", 1) || this.Is("UPDATE", 1)))
			{
				this.p++; r += " ON " + this.Next().V.ToUpperInvariant();
				if (this.Accept("NO")) { this.Expect("ACTION"); r += " NO ACTION"; }
				else if (this.Accept("SET")) r += " SET " + this.Next().V.ToUpperInvariant();
				else r += " " + this.Next().V.ToUpperInvariant();
			}
			this.Accept("NOT"); this.Accept("FOR"); this.Accept("REPLICATION");
			return r;
		}

		// parses a column definition or a table constraint into s; returns false for a constraint
		bool TableElement(CreateTableStmt s)
		{
			string cname = null;
			if (this.Accept("CONSTRAINT")) cname = this.AnyIdent();
			if (this.Accept("PRIMARY"))
			{
				this.Expect("KEY"); if (!this.Accept("CLUSTERED")) this.Accept("NONCLUSTERED");
				s.PkCols = this.ColList(); if (this.Accept("WITH")) this.SkipParens(); if (this.Accept("ON")) this.AnyIdent(); return false;
			}
			if (this.Accept("UNIQUE"))
			{
				if (!this.Accept("CLUSTERED")) this.Accept("NONCLUSTERED");
				s.Extra.Add("UNIQUE(" + string.Join(",", this.ColList().ConvertAll(Translator.Q)) + ")"); if (this.Accept("WITH")) this.SkipParens(); if (this.Accept("ON")) this.AnyIdent(); return false;
			}
			if (this.Accept("FOREIGN"))
			{
				this.Expect("KEY"); var cols = this.ColList(); this.Expect("REFERENCES");
				s.Extra.Add("FOREIGN KEY(" + string.Join(",", cols.ConvertAll(Translator.Q)) + ") " + this.RefClause()); return false;
			}
			// CHECK constraints, here and on columns, and the DEFAULT ... FOR form are parsed and
			// dropped. SQL Server enforces the check and applies the default.
			if (this.Accept("CHECK")) { this.Accept("NOT"); this.Accept("FOR"); this.Accept("REPLICATION"); this.ExpectOp("("); this.ParseExpr(); this.ExpectOp(")"); return false; }
			if (this.Accept("DEFAULT")) { this.ParseExpr(); this.Expect("FOR"); this.AnyIdent(); return false; }
			var c = new ColDef { Name = this.AnyIdent() };
			if (this.Is("AS")) throw new SqlError(40000, 16, "Computed columns are not supported by the SQL Server stand-in.");
			c.T = this.ParseType();
			while (true)
			{
				if (this.Accept("CONSTRAINT")) { this.AnyIdent(); continue; }
				if (this.Accept("COLLATE")) { this.AnyIdent(); continue; }
				// ColDef records only that the column is an identity: the seed and increment in
				// IDENTITY(1000, 5) are skipped, while SQL Server uses them.
				if (this.Accept("IDENTITY")) { c.Ident = true; c.NotNull = true; if (this.IsOp("(")) this.SkipParens(); continue; }
				if (this.Accept("NOT")) { if (this.Accept("NULL")) c.NotNull = true; else { this.Expect("FOR"); this.Expect("REPLICATION"); } continue; }
				if (this.Accept("NULL")) continue;
				if (this.Accept("ROWGUIDCOL") || this.Accept("SPARSE")) continue;
				if (this.Accept("DEFAULT")) { c.Default = this.Unary_(); continue; }
				if (this.Accept("PRIMARY")) { this.Expect("KEY"); if (!this.Accept("CLUSTERED")) this.Accept("NONCLUSTERED"); c.Pk = true; c.NotNull = true; continue; }
				if (this.Accept("UNIQUE")) { if (!this.Accept("CLUSTERED")) this.Accept("NONCLUSTERED"); c.Unique = true; continue; }
				if (this.Accept("FOREIGN")) { this.Expect("KEY"); continue; }
				if (this.Accept("REFERENCES")) { c.Refs = this.RefClause(); continue; }
				if (this.Accept("CHECK")) { this.ExpectOp("("); this.ParseExpr(); this.ExpectOp(")"); continue; }
				break;
			}
			s.Cols.Add(c);
			return true;
		}

		Stmt AlterTable()
		{
			var s = new AlterTableStmt { Name = this.ObjName() };
			if (this.Accept("WITH")) { this.AnyIdent(); }
			if (this.Accept("ADD"))
			{
				var ct = new CreateTableStmt(); bool col = true;
				do { col &= this.TableElement(ct); } while (this.AcceptOp(","));
				// If any added element is a constraint, col turns false and nothing is kept. ADD c
				// int, CONSTRAINT u UNIQUE(c) yields an AlterTableStmt with Add null, whereas SQL
				// Server adds both.
				if (col) s.Add = ct.Cols;
				return s;
			}
			// ALTER TABLE forms other than ADD, such as ALTER COLUMN or DROP COLUMN, become no-ops
			// here, while SQL Server carries them out.
			this.SkipToEnd();
			return new NoopStmt();
		}

		Stmt Proc(Tok start, bool alter)
		{
			var s = new CreateProcStmt { Name = this.ObjName(), Alter = alter };
			if (this.AcceptOp(";")) this.Next();
			bool paren = this.AcceptOp("(");
			s.Params = this.ParamDecls();
			if (paren) this.ExpectOp(")");
			if (this.Accept("WITH")) { do { if (this.Accept("EXECUTE")) { this.Expect("AS"); this.Next(); } else this.AnyIdent(); } while (this.AcceptOp(",")); }
			if (this.Accept("FOR")) this.Expect("REPLICATION");
			this.Expect("AS");
			s.Body = new List<Stmt>();
			while (true) { while (this.AcceptOp(";")) { } if (this.AtEnd) break; s.Body.Add(this.Statement()); }
			s.Text = this.src.Substring(start.Pos);
			return s;
		}

		/// <summary>Parses "@a int = 1 OUTPUT, @b nvarchar(10)" (procedure parameters, sp_executesql's @params).</summary>
		public List<ProcParam> ParamDecls()
		{
			var r = new List<ProcParam>();
			while (this.Peek().K == TK.Var)
			{
				var pp = new ProcParam { Name = this.Next().V }; this.Accept("AS");
				pp.T = this.ParseType();
				if (this.AcceptOp("=")) pp.Default = this.Unary_();
				while (this.Accept("OUTPUT") || this.Accept("OUT") || this.Accept("READONLY") || this.Accept("NULL")) if (this.t[this.p - 1].V.StartsWith("O", StringComparison.OrdinalIgnoreCase)) pp.Out = true;
				r.Add(pp);
				if (!this.AcceptOp(",")) break;
			}
			return r;
		}

		Stmt Drop()
		{
			this.p++; var s = new DropStmt { Kind = this.AnyIdent().ToUpperInvariant() };
			if (s.Kind == "PROC") s.Kind = "PROCEDURE";
			if (this.Is("IF") && this.Is("EXISTS", 1)) { this.p += 2; s.IfExists = true; }
			if (s.Kind == "DATABASE") return new DbStmt { Kind = "DROPDB", Name = this.AnyIdent() };
			// Dropping other kinds, such as FUNCTION or SCHEMA, is a no-op here, while SQL Server
			// drops the object.
			if (s.Kind != "TABLE" && s.Kind != "VIEW" && s.Kind != "PROCEDURE" && s.Kind != "INDEX") return this.SkipToEnd();
			do
			{
				var n = this.ObjName();
				if (s.Kind == "INDEX" && this.Accept("ON")) n = new[] { this.ObjName()[0], n[n.Length - 1] };
				s.Names.Add(n);
			} while (this.AcceptOp(","));
			return s;
		}

		// ---------------- queries ----------------
		public Query ParseQuery()
		{
			var q = new Query { Start = this.Peek().Pos };
			if (this.Accept("WITH"))
			{
				q.With = new List<Cte>();
				do
				{
					var c = new Cte { Name = this.AnyIdent() };
					if (this.IsOp("(")) c.Cols = this.ColList();
					this.Expect("AS"); this.ExpectOp("("); c.Q = this.ParseQuery(); this.ExpectOp(")");
					q.With.Add(c);
				} while (this.AcceptOp(","));
			}
			q.Cores.Add(this.QueryCore());
			while (true)
			{
				string op;
				if (this.Accept("UNION")) op = this.Accept("ALL") ? "UNION ALL" : "UNION";
				else if (this.Accept("EXCEPT")) op = "EXCEPT";
				else if (this.Accept("INTERSECT")) op = "INTERSECT";
				else break;
				q.Ops.Add(op); q.Cores.Add(this.QueryCore());
			}
			if (this.Is("ORDER") && this.Is("BY", 1)) { this.p += 2; q.OrderBy = this.OrderList(); }
			if (this.Is("FOR") && (this.Is("XML", 1) || this.Is("JSON", 1))) throw new SqlError(40000, 16, "FOR XML/FOR JSON is not supported by the SQL Server stand-in.");
			this.Option();
			q.End = this.Peek().Pos;
			if (this.p > 0) q.End = this.t[this.p - 1].End;
			return q;
		}

		List<OrderItem> OrderList()
		{
			var r = new List<OrderItem>();
			do
			{
				var o = new OrderItem { E = this.ParseExpr() };
				if (this.Accept("DESC")) o.Desc = true; else this.Accept("ASC");
				r.Add(o);
			} while (this.AcceptOp(","));
			return r;
		}

		Core QueryCore()
		{
			if (this.AcceptOp("(")) { var pq = this.ParseQuery(); this.ExpectOp(")"); return new Core { Paren = pq }; }
			this.Expect("SELECT");
			var c = new Core();
			if (this.Accept("DISTINCT")) c.Distinct = true; else this.Accept("ALL");
			c.Top = this.OptTop();
			do c.Items.Add(this.SelectItem()); while (this.AcceptOp(","));
			if (this.Is("INTO")) throw new SqlError(40000, 16, "SELECT INTO is not supported by the SQL Server stand-in.");
			if (this.Accept("FROM")) c.From = this.FromList();
			if (this.Accept("WHERE")) c.Where = this.ParseExpr();
			if (this.Is("GROUP") && this.Is("BY", 1)) { this.p += 2; c.GroupBy = new List<Expr>(); do c.GroupBy.Add(this.ParseExpr()); while (this.AcceptOp(",")); }
			if (this.Accept("HAVING")) c.Having = this.ParseExpr();
			return c;
		}

		SelItem SelectItem()
		{
			var k = this.Peek();
			if (k.K == TK.Var && (this.IsOp("=", 1) || this.IsOp("+=", 1)))
			{
				bool plus = this.IsOp("+=", 1); this.p += 2; Expr e = this.ParseExpr();
				return new SelItem { Var = k.V, E = plus ? new Binary { Op = "+", L = new VarRef { Name = k.V }, R = e } : e };
			}
			if ((k.K == TK.Id || k.K == TK.QId || k.K == TK.Str) && this.IsOp("=", 1) && !(k.K == TK.Id && Reserved.Contains(k.V)))
			{ this.p += 2; return new SelItem { Alias = k.V, E = this.ParseExpr() }; }
			var it = new SelItem { E = this.ParseExpr() };
			if (this.Accept("AS")) it.Alias = this.Peek().K == TK.Str ? this.Next().V : this.AnyIdent();
			else if (this.Peek().K == TK.QId || this.Peek().K == TK.Str || (this.Peek().K == TK.Id && !Reserved.Contains(this.Peek().V))) it.Alias = this.Next().V;
			return it;
		}

		List<Src> FromList()
		{
			var r = new List<Src>();
			do r.Add(this.JoinChain()); while (this.AcceptOp(","));
			return r;
		}

		Src JoinChain()
		{
			Src left = this.TableFactor();
			while (true)
			{
				string type = null;
				if (this.Accept("JOIN")) type = "INNER";
				else if (this.Is("INNER") && this.Is("JOIN", 1)) { this.p += 2; type = "INNER"; }
				else if (this.Is("LEFT") || this.Is("RIGHT") || this.Is("FULL"))
				{ type = this.Next().V.ToUpperInvariant(); this.Accept("OUTER"); this.Expect("JOIN"); }
				else if (this.Is("CROSS") && this.Is("JOIN", 1)) { this.p += 2; type = "CROSS"; }
				else return left;
				var j = new JoinSrc { L = left, Type = type, R = this.TableFactor() };
				if (type != "CROSS") { this.Expect("ON"); j.On = this.ParseExpr(); }
				left = j;
			}
		}

		void SrcAlias(Src s)
		{
			if (this.Accept("AS")) s.Alias = this.AnyIdent();
			else if (this.Peek().K == TK.QId || (this.Peek().K == TK.Id && !Reserved.Contains(this.Peek().V))) s.Alias = this.Next().V;
		}

		Src TableFactor()
		{
			if (this.IsOp("("))
			{
				if (this.Is("SELECT", 1) || this.Is("WITH", 1) || this.IsOp("(", 1))
				{
					this.p++; var q = this.ParseQuery(); this.ExpectOp(")");
					var s = new SubSrc { Q = q }; this.SrcAlias(s);
					if (this.IsOp("(")) throw new SqlError(40000, 16, "Column lists on derived tables are not supported by the SQL Server stand-in.");
					return s;
				}
				this.p++; var inner = this.JoinChain(); this.ExpectOp(")"); return inner;
			}
			if (this.Peek().K == TK.Var && this.IsOp(".", 1) && this.Is("nodes", 2))
			{
				var x = new XmlSrc { Xml = new VarRef { Name = this.Next().V } }; this.p += 2;
				this.ExpectOp("("); x.Path = this.Next().V; this.ExpectOp(")");
				this.SrcAlias(x); this.ExpectOp("("); x.Col = this.AnyIdent(); this.ExpectOp(")");
				return x;
			}
			if (this.Peek().K == TK.Var) { var v = new TableSrc { Name = new[] { this.Next().V } }; this.SrcAlias(v); return v; }
			var ts = new TableSrc { Name = this.ObjName() };
			if (this.IsOp("(")) throw new SqlError(40000, 16, "Table-valued functions are not supported by the SQL Server stand-in.");
			if (this.Is("WITH") && this.IsOp("(", 1)) { this.p++; this.Hints(); }
			this.SrcAlias(ts);
			if (this.Is("WITH") && this.IsOp("(", 1)) { this.p++; this.Hints(); }
			else if (this.IsOp("(") && (this.Is("NOLOCK", 1) || this.Is("READUNCOMMITTED", 1) || this.Is("UPDLOCK", 1) || this.Is("ROWLOCK", 1) || this.Is("HOLDLOCK", 1))) this.Hints();
			return ts;
		}

		// ---------------- expressions ----------------
		public Expr ParseExpr() { return this.Or(); }

		Expr Or()
		{
			var e = this.And();
			while (this.Accept("OR")) e = new Binary { Op = "OR", L = e, R = this.And() };
			return e;
		}

		Expr And()
		{
			var e = this.Not();
			while (this.Accept("AND")) e = new Binary { Op = "AND", L = e, R = this.Not() };
			return e;
		}

		Expr Not()
		{
			if (this.Accept("NOT")) return new Unary { Op = "NOT", E = this.Not() };
			return this.Predicate();
		}

		Expr Predicate()
		{
			if (this.Accept("EXISTS")) { this.ExpectOp("("); var q = this.ParseQuery(); this.ExpectOp(")"); return new ExistsExpr { Q = q }; }
			var e = this.Add();
			while (true)
			{
				bool not = false; int save = this.p;
				if (this.Accept("NOT")) not = true;
				if (this.Accept("LIKE"))
				{
					var b = new Binary { Op = not ? "NOT LIKE" : "LIKE", L = e, R = this.Add() };
					if (this.Accept("ESCAPE")) b.Esc = this.Add();
					e = b; continue;
				}
				if (this.Accept("IN"))
				{
					this.ExpectOp("("); var ie = new InExpr { E = e, Not = not };
					if (this.Is("SELECT") || this.Is("WITH")) ie.Sub = this.ParseQuery();
					else { ie.List = new List<Expr>(); do ie.List.Add(this.ParseExpr()); while (this.AcceptOp(",")); }
					this.ExpectOp(")"); e = ie; continue;
				}
				if (this.Accept("BETWEEN"))
				{
					var be = new Between { E = e, Not = not, Lo = this.Add() }; this.Expect("AND"); be.Hi = this.Add();
					e = be; continue;
				}
				if (not) { this.p = save; return e; }
				if (this.Accept("IS")) { bool n2 = this.Accept("NOT"); this.Expect("NULL"); e = new IsNullExpr { E = e, Not = n2 }; continue; }
				var k = this.Peek();
				// A comparison against ALL, ANY or SOME with a subquery, which SQL Server accepts,
				// ends here as a syntax error. The word parses as a function call, and the SELECT
				// inside it fails as an argument.
				if (k.K == TK.Op && (k.V == "=" || k.V == "<>" || k.V == "!=" || k.V == "<" || k.V == ">" || k.V == "<=" || k.V == ">=" || k.V == "!<" || k.V == "!>"))
				{
					this.p++;
					e = new Binary { Op = k.V, L = e, R = this.Add() }; continue;
				}
				return e;
			}
		}

		Expr Add()
		{
			var e = this.Mul();
			while (true)
			{
				var k = this.Peek();
				if (k.K == TK.Op && (k.V == "+" || k.V == "-" || k.V == "&" || k.V == "|" || k.V == "^")) { this.p++; e = new Binary { Op = k.V, L = e, R = this.Mul() }; }
				else return e;
			}
		}

		Expr Mul()
		{
			var e = this.Unary_();
			while (true)
			{
				var k = this.Peek();
				if (k.K == TK.Op && (k.V == "*" || k.V == "/" || k.V == "%")) { this.p++; e = new Binary { Op = k.V, L = e, R = this.Unary_() }; }
				else return e;
			}
		}

		Expr Unary_()
		{
			var k = this.Peek();
			if (k.K == TK.Op && (k.V == "-" || k.V == "+" || k.V == "~"))
			{
				this.p++; var e = this.Unary_();
				var l = e as Lit;
				if (k.V == "-" && l != null && l.V != null && (l.T.N == "int" || l.T.N == "bigint" || l.T.N == "decimal" || l.T.N == "float"))
					return MakeNum("-" + l.Sql);
				return new Unary { Op = k.V, E = e };
			}
			return this.Primary();
		}

		static Lit MakeNum(string v)
		{
			var l = new Lit { Sql = v };
			if (v.IndexOf('e') >= 0 || v.IndexOf('E') >= 0) { l.V = double.Parse(v, CultureInfo.InvariantCulture); l.T = TType.Parse("float", 0, 0); }
			else if (v.IndexOf('.') >= 0)
			{
				// A literal with a decimal point keeps its value as a double, so V can lose digits
				// that SQL Server's exact decimal keeps; Sql still carries the literal text.
				l.V = double.Parse(v, CultureInfo.InvariantCulture);
				int sc = v.Length - v.IndexOf('.') - 1; l.T = TType.Parse("decimal", Math.Max(v.Replace("-", "").Length - 1, sc + 1), sc);
				if (v.StartsWith(".")) l.Sql = "0" + v; else if (v.StartsWith("-.")) l.Sql = "-0" + v.Substring(1);
			}
			else
			{
				long n;
				// An integer just above the int range, such as 2147483648, becomes bigint here,
				// while SQL Server types it as numeric(10,0).
				if (long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
				{ l.V = n; l.T = TType.Parse(n >= int.MinValue && n <= int.MaxValue ? "int" : "bigint", 0, 0); }
				else { l.V = double.Parse(v, CultureInfo.InvariantCulture); l.T = TType.Parse("decimal", 38, 0); }
			}
			return l;
		}

		static readonly HashSet<string> DatePartFuncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DATEADD", "DATEDIFF", "DATEPART", "DATENAME" };
		static readonly HashSet<string> NoParenFuncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CURRENT_TIMESTAMP", "CURRENT_USER", "SYSTEM_USER", "SESSION_USER", "USER" };

		Expr Primary()
		{
			var k = this.Peek();
			switch (k.K)
			{
				case TK.Num: this.p++; return MakeNum(k.V);
				case TK.Str: this.p++; return new Lit { V = k.V, T = TType.Parse("varchar", Math.Max(1, k.V.Length), 0), Sql = Translator.QS(k.V) };
				case TK.NStr: this.p++; return new Lit { V = k.V, T = TType.Parse("nvarchar", Math.Max(1, k.V.Length), 0), Sql = Translator.QS(k.V) };
				case TK.Var:
					{
						this.p++; Expr v = new VarRef { Name = k.V };
						if (this.IsOp(".") && this.Peek(1).K == TK.Id && this.IsOp("(", 2)) return this.Method(v);
						return v;
					}
				case TK.Op:
					if (k.V == "(")
					{
						this.p++;
						if (this.Is("SELECT") || this.Is("WITH")) { var q = this.ParseQuery(); this.ExpectOp(")"); return new SubQ { Q = q }; }
						var e = this.ParseExpr(); this.ExpectOp(")"); return e;
					}
					if (k.V == "*") { this.p++; return new Star(); }
					break;
				case TK.Id:
				case TK.QId:
					{
						if (k.K == TK.Id)
						{
							if (k.Is("NULL")) { this.p++; return new Lit { V = null, T = null, Sql = "NULL" }; }
							if (k.Is("CASE")) return this.Case();
							if ((k.Is("CAST") || k.Is("TRY_CAST")) && this.IsOp("(", 1))
							{
								// TRY_CAST and TRY_CONVERT build the same CAST node as CAST and
								// CONVERT. The tree therefore keeps no sign that SQL Server would
								// return NULL instead of raising an error on a failed conversion.
								this.p += 2; var f = new Func { Name = "CAST" }; f.Args.Add(this.ParseExpr()); this.Expect("AS"); f.CastType = this.ParseType(); this.ExpectOp(")");
								return f;
							}
							if ((k.Is("CONVERT") || k.Is("TRY_CONVERT")) && this.IsOp("(", 1))
							{
								this.p += 2; var f = new Func { Name = "CAST" }; f.CastType = this.ParseType(); this.ExpectOp(","); f.Args.Add(this.ParseExpr());
								if (this.AcceptOp(",")) f.Style = this.ParseExpr();
								this.ExpectOp(")"); return f;
							}
							if (NoParenFuncs.Contains(k.V) && !this.IsOp("(", 1)) { this.p++; return new Func { Name = k.V.ToUpperInvariant() }; }
							if (Reserved.Contains(k.V) && !k.Is("LEFT") && !k.Is("RIGHT")) throw this.Err();
						}
						var parts = new List<string> { this.Next().V };
						while (this.IsOp("."))
						{
							if (this.IsOp("*", 1)) { this.p += 2; return new Star { Qual = parts[parts.Count - 1] }; }
							if (this.Peek(1).K == TK.Id && this.IsOp("(", 2) && parts.Count >= 1 && IsXmlMethod(this.Peek(1).V))
								return this.Method(new ColRef { Parts = parts.ToArray() });
							this.p++; parts.Add(this.AnyIdent());
						}
						if (this.IsOp("(")) return this.Call(parts[parts.Count - 1]);
						return new ColRef { Parts = parts.ToArray() };
					}
			}
			throw this.Err();
		}

		static bool IsXmlMethod(string m) { return m.Equals("value", StringComparison.OrdinalIgnoreCase) || m.Equals("exist", StringComparison.OrdinalIgnoreCase) || m.Equals("nodes", StringComparison.OrdinalIgnoreCase) || m.Equals("query", StringComparison.OrdinalIgnoreCase); }

		Expr Method(Expr target)
		{
			this.ExpectOp("."); var name = this.AnyIdent().ToLowerInvariant(); this.ExpectOp("(");
			var f = new Func { Name = "XML" + name.ToUpperInvariant(), Target = target };
			f.Args.Add(this.ParseExpr());
			if (this.AcceptOp(",")) { var tk = this.Next(); var tp = new Parser(tk.V); f.CastType = tp.ParseType(); }
			this.ExpectOp(")");
			if (name != "value" && name != "exist") throw new SqlError(40000, 16, "The xml method '" + name + "' is only supported as @x.nodes(...) T(c) in FROM.");
			return f;
		}

		Expr Call(string name)
		{
			this.ExpectOp("(");
			var f = new Func { Name = name.ToUpperInvariant() };
			if (DatePartFuncs.Contains(name))
			{
				var dp = this.Next(); f.Args.Add(new Lit { V = dp.V.ToLowerInvariant(), T = TType.Parse("varchar", 20, 0), Sql = Translator.QS(dp.V.ToLowerInvariant()) });
				if (this.AcceptOp(",")) do f.Args.Add(this.ParseExpr()); while (this.AcceptOp(","));
			}
			else if (this.IsOp("*")) { this.p++; f.StarArg = true; }
			else if (!this.IsOp(")"))
			{
				if (this.Accept("DISTINCT")) f.Distinct = true; else this.Accept("ALL");
				do f.Args.Add(this.ParseExpr()); while (this.AcceptOp(","));
			}
			this.ExpectOp(")");
			if (this.Accept("OVER"))
			{
				this.ExpectOp("("); f.Over = new Over();
				if (this.Is("PARTITION")) { this.p++; this.Expect("BY"); do f.Over.Part.Add(this.ParseExpr()); while (this.AcceptOp(",")); }
				if (this.Is("ORDER")) { this.p++; this.Expect("BY"); f.Over.Order = this.OrderList(); }
				// A window frame such as ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW, which
				// SQL Server accepts, fails here at the expected closing parenthesis.
				this.ExpectOp(")");
			}
			return f;
		}

		Expr Case()
		{
			this.p++; var c = new CaseExpr();
			if (!this.Is("WHEN")) c.Operand = this.ParseExpr();
			while (this.Accept("WHEN")) { var w = this.ParseExpr(); this.Expect("THEN"); c.Whens.Add(new[] { w, this.ParseExpr() }); }
			if (this.Accept("ELSE")) c.Else = this.ParseExpr();
			this.Expect("END");
			return c;
		}
	}
}
