// SQL Server stand-in (stands in for Microsoft SQL Server, which cannot run here): SQL Server data types
// and value conversions, the helper function `tsql(...)` registered in SQLite (GETDATE, NEWID, DATEADD,
// CONVERT, xml .value() and so on), and the translator that turns T-SQL expressions, queries and DML
// into SQLite SQL while inferring the SQL Server type of every result column.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>A SQL Server data type: name, length (-1 = max), precision and scale.</summary>
	class TType
	{
		public string N; public int Len, P, S;
		static readonly string[] Order = { "varbinary", "char", "varchar", "nchar", "nvarchar", "uniqueidentifier", "bit", "tinyint", "smallint", "int", "bigint", "decimal", "real", "float", "date", "datetime", "xml" };

		public static TType Parse(string name, int a, int b)
		{
			string n = name.ToLowerInvariant();
			switch (n)
			{
				case "integer": n = "int"; break;
				case "numeric": n = "decimal"; break;
				// money becomes decimal(19,4) and binary(n) becomes varbinary(n). Binary values
				// are therefore never zero-padded to n bytes, as SQL Server pads binary(n).
				case "money": n = "decimal"; a = 19; b = 4; break;
				case "double": n = "float"; break;
				case "sysname": n = "nvarchar"; a = 128; break;
				case "text": n = "varchar"; a = -1; break;
				case "ntext": n = "nvarchar"; a = -1; break;
				case "image": n = "varbinary"; a = -1; break;
				case "binary": n = "varbinary"; break;
				// Both become plain datetime, so datetime2 values keep only milliseconds and
				// smalldatetime values are not rounded to the minute, as SQL Server rounds them.
				case "smalldatetime": case "datetime2": n = "datetime"; a = 0; break;
				case "float": if (a > 0 && a <= 24) n = "real"; a = 0; break;
			}
			// Types missing from Order, such as time, datetimeoffset, smallmoney and sql_variant,
			// fail with error 2715 here, although SQL Server has them.
			if (Array.IndexOf(Order, n) < 0) throw new SqlError(2715, 16, "Column, parameter, or variable: Cannot find data type " + name + ".");
			var t = new TType { N = n };
			if (n == "decimal") { t.P = a == 0 ? 18 : a; t.S = b; }
			else if (t.IsStr || n == "varbinary") t.Len = n == "xml" ? -1 : a;
			return t;
		}

		public bool IsStr { get { return this.N == "nvarchar" || this.N == "varchar" || this.N == "nchar" || this.N == "char" || this.N == "xml"; } }
		public bool IsUni { get { return this.N == "nvarchar" || this.N == "nchar" || this.N == "xml"; } }
		public bool IsInt { get { return this.N == "int" || this.N == "bigint" || this.N == "smallint" || this.N == "tinyint"; } }
		public bool IsNum { get { return this.IsInt || this.N == "bit" || this.N == "decimal" || this.N == "float" || this.N == "real"; } }
		public bool IsDate { get { return this.N == "datetime" || this.N == "date"; } }
		public int Rank { get { return Array.IndexOf(Order, this.N); } }
		public string Decl { get { return this.IsInt || this.N == "bit" ? "INTEGER" : this.N == "float" || this.N == "real" || this.N == "decimal" ? "FLOAT" : this.N == "varbinary" ? "BLOB" : "TEXT"; } }

		public override string ToString()
		{
			if (this.N == "decimal") return "decimal(" + this.P + "," + this.S + ")";
			if (this.Len != 0 && this.N != "xml") return this.N + "(" + (this.Len < 0 ? "max" : this.Len.ToString(CultureInfo.InvariantCulture)) + ")";
			return this.N;
		}

		public static TType Max(TType a, TType b) { return a == null ? b : b == null ? a : b.Rank > a.Rank ? b : a; }
		public static readonly TType Int = Parse("int", 0, 0), BigInt = Parse("bigint", 0, 0), Bit = Parse("bit", 0, 0), Float = Parse("float", 0, 0),
			DateTime = Parse("datetime", 0, 0), Guid = Parse("uniqueidentifier", 0, 0), NVarMax = Parse("nvarchar", -1, 0), Name = Parse("nvarchar", 128, 0), Xml = Parse("xml", 0, 0), Ident = Parse("decimal", 38, 0);
	}

	/// <summary>Conversions between client values, SQLite values (long, double, string, byte[], null) and SQL Server types.</summary>
	static class Conv
	{
		public const string DtFmt = "yyyy-MM-dd HH:mm:ss.fff";
		static readonly string[] DtIn = { DtFmt, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" };
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		public static SqlError Fail(object v, TType t)
		{
			if (t.N == "uniqueidentifier") return new SqlError(8169, 16, "Conversion failed when converting from a character string to uniqueidentifier.");
			if (t.IsDate) return new SqlError(241, 16, "Conversion failed when converting date and/or time from character string.");
			return new SqlError(245, 16, "Conversion failed when converting the nvarchar value '" + v + "' to data type " + t.N + ".");
		}

		public static DateTime ToDate(object v, TType t)
		{
			if (v is DateTime) return (DateTime)v;
			if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, Inv));
			DateTime d; var s = (v as string ?? "").Trim();
			if (DateTime.TryParseExact(s, DtIn, Inv, DateTimeStyles.None, out d) || DateTime.TryParse(s, Inv, DateTimeStyles.None, out d)) return d;
			throw Fail(v, t ?? TType.DateTime);
		}

		public static long ToLong(object v, TType t)
		{
			if (v is long) return (long)v;
			if (v is double) return (long)Math.Truncate((double)v);
			if (v is bool) return (bool)v ? 1 : 0;
			long l; double dd; var s = (v as string ?? "").Trim();
			if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out l)) return l;
			// A numeric string without a point, such as '1e3', converts to an integer type here
			// and gives 1000, whereas SQL Server fails to convert it.
			if (t != null && t.N != "bit" && double.TryParse(s, NumberStyles.Float, Inv, out dd) && s.IndexOf('.') < 0) return (long)dd;
			throw Fail(v, t ?? TType.Int);
		}

		public static double ToDouble(object v)
		{
			if (v is long) return (long)v;
			if (v is double) return (double)v;
			double d;
			if (double.TryParse((v as string ?? "").Trim(), NumberStyles.Float, Inv, out d)) return d;
			throw new SqlError(8114, 16, "Error converting data type nvarchar to numeric.");
		}

		public static string ToStr(object v, TType src, int style)
		{
			if (v is string)
			{
				if (src != null && src.IsDate && style >= 0) return FormatDate(ToDate(v, src), style, src.N == "date");
				return (string)v;
			}
			if (v is long) return ((long)v).ToString(Inv);
			// A float becomes its shortest round-trip text ('G'), whereas SQL Server's default
			// conversion keeps at most six significant digits. For example, 123456789.0 gives
			// 123456789 here but 1.23457e+008 there.
			if (v is double) return ((double)v).ToString(src != null && src.N == "decimal" ? "0.############" : "G", Inv);
			if (v is byte[]) return Encoding.Unicode.GetString((byte[])v);
			return Convert.ToString(v, Inv);
		}

		static string FormatDate(DateTime d, int style, bool dateOnly)
		{
			switch (style)
			{
				case 101: return d.ToString("MM/dd/yyyy", Inv);
				case 103: return d.ToString("dd/MM/yyyy", Inv);
				case 112: return d.ToString("yyyyMMdd", Inv);
				case 120: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
				case 126: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
				// Only styles 101, 103, 112, 120 and 126 are known. Every other style, including
				// the default of a plain CAST, gives the ISO form, whereas SQL Server's default
				// style for datetime is 'Mon dd yyyy hh:miAM'.
				default: return dateOnly ? d.ToString("yyyy-MM-dd", Inv) : d.ToString(DtFmt, Inv);
			}
		}

		/// <summary>Converts a value to the SQLite representation of type t (as CAST/CONVERT, assignment to a variable or parameter).</summary>
		public static object Coerce(object v, TType t, TType src = null, int style = -1)
		{
			if (v == null || v is DBNull || t == null) return v is DBNull ? null : v;
			switch (t.N)
			{
				case "int": case "bigint": case "smallint": case "tinyint":
					{
						long l = ToLong(v, t);
						if ((t.N == "int" && (l < int.MinValue || l > int.MaxValue)) || (t.N == "smallint" && (l < short.MinValue || l > short.MaxValue)) || (t.N == "tinyint" && (l < 0 || l > 255)))
							throw new SqlError(8115, 16, "Arithmetic overflow error converting expression to data type " + t.N + ".");
						return l;
					}
				case "bit":
					{
						var s = v as string;
						if (s != null && s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
						if (s != null && s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
						if (v is double) return (double)v != 0 ? 1L : 0L;
						return ToLong(v, t) != 0 ? 1L : 0L;
					}
				case "float": case "real": return ToDouble(v);
				// Rounding is done on a double with Math.Round's default midpoint-to-even rule, so
				// 2.5 at scale 0 gives 2, where SQL Server rounds half away from zero to 3.
				// Precision is never checked, so no overflow error 8115 arises.
				case "decimal": return Math.Round(ToDouble(v), t.S);
				case "uniqueidentifier":
					{
						Guid g;
						if (v is byte[] && ((byte[])v).Length == 16) g = new Guid((byte[])v);
						else if (v is Guid) g = (Guid)v;
						else if (!Guid.TryParse((v as string ?? "").Trim(), out g)) throw Fail(v, t);
						return g.ToString("D").ToUpperInvariant();
					}
				case "datetime": return ToDate(v, t).ToString(DtFmt, Inv);
				case "date": return ToDate(v, t).ToString("yyyy-MM-dd", Inv);
				case "varbinary":
					{
						// An integer becomes its 8 little-endian bytes, whereas SQL Server
						// converts an int to its 4 big-endian bytes. So 1 gives 01 00 00 00 00 00
						// 00 00 here but 00 00 00 01 there.
						var b = v as byte[] ?? (v is string ? Encoding.Unicode.GetBytes((string)v) : BitConverter.GetBytes(ToLong(v, t)));
						if (t.Len > 0 && b.Length > t.Len) Array.Resize(ref b, t.Len);
						return b;
					}
				default:
					{
						string s = ToStr(v, src, style);
						if (src != null && src.N == "uniqueidentifier" && t.Len > 0 && t.Len < 36) throw new SqlError(8170, 16, "Insufficient result space to convert uniqueidentifier value to char.");
						// char(n) and nchar(n) values are only cut to n characters and never
						// padded with spaces, as SQL Server pads fixed-length strings.
						if (t.Len > 0 && s.Length > t.Len) s = s.Substring(0, t.Len);
						return s;
					}
			}
		}

		/// <summary>The type SQL Server would give a value whose type is not known from the query.</summary>
		public static TType TypeOfValues(IEnumerable<object> vals)
		{
			TType t = null; bool big = false;
			foreach (var v in vals)
			{
				if (v is long) { t = t ?? TType.Int; if ((long)v > int.MaxValue || (long)v < int.MinValue) big = true; }
				else if (v is double) t = TType.Float;
				else if (v is string) return TType.Parse("nvarchar", 4000, 0);
				else if (v is byte[]) return TType.Parse("varbinary", -1, 0);
			}
			return t == TType.Int && big ? TType.BigInt : t ?? TType.Int;
		}
	}

	/// <summary>The helper function `tsql(name, args...)` that SQLite calls for SQL Server functions it lacks.</summary>
	[SqliteFunction(Name = "tsql", Arguments = -1, FuncType = FunctionType.Scalar)]
	public class TsqlFunction : SqliteFunction
	{
		/// <summary>An error raised inside SQLite's call, thrown once the statement returns.</summary>
		[ThreadStatic] internal static SqlError Pending;
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		/// <summary>Runs one helper; never throws into SQLite.</summary>
		public override object Invoke(object[] a)
		{
			try { return Call(a); }
			catch (SqlError e) { if (Pending == null) Pending = e; return null; }
			catch (Exception e) { if (Pending == null) Pending = new SqlError(50000, 16, e.Message); return null; }
		}

		static bool Nul(object o) { return o == null || o is DBNull; }

		static object Call(object[] a)
		{
			string f = (string)a[0];
			for (int i = 1; i < a.Length; i++) if (a[i] is DBNull) a[i] = null;
			switch (f)
			{
				case "getdate": return DateTime.Now.ToString(Conv.DtFmt, Inv);
				case "getutcdate": return DateTime.UtcNow.ToString(Conv.DtFmt, Inv);
				case "newid": return Guid.NewGuid().ToString("D").ToUpperInvariant();
				case "cast":
					{
						var t = new Parser((string)a[1]).ParseType();
						var src = string.IsNullOrEmpty(a[4] as string) ? null : new Parser((string)a[4]).ParseType();
						if (t.IsStr && t.Len == 0) t.Len = 30;
						return Conv.Coerce(a[2], t, src, a[3] == null ? -1 : (int)Conv.ToLong(a[3], null));
					}
				case "dateadd":
					{
						if (Nul(a[2]) || Nul(a[3])) return null;
						var d = Conv.ToDate(a[3], null); var n = Conv.ToDouble(a[2]); int k = (int)Math.Truncate(n);
						// dayofyear and weekday match no case and leave the date unchanged,
						// whereas SQL Server adds days for both.
						switch (Part((string)a[1]))
						{
							case "year": d = d.AddYears(k); break;
							case "quarter": d = d.AddMonths(3 * k); break;
							case "month": d = d.AddMonths(k); break;
							case "week": d = d.AddDays(7 * k); break;
							case "day": d = d.AddDays(k); break;
							case "hour": d = d.AddHours(k); break;
							case "minute": d = d.AddMinutes(k); break;
							case "second": d = d.AddSeconds(k); break;
							case "millisecond": d = d.AddMilliseconds(k); break;
						}
						return d.ToString(Conv.DtFmt, Inv);
					}
				case "datediff":
					{
						if (Nul(a[2]) || Nul(a[3])) return null;
						DateTime x = Conv.ToDate(a[2], null), y = Conv.ToDate(a[3], null);
						// dayofyear and weekday reach the default branch and count milliseconds,
						// whereas SQL Server counts day boundaries for both.
						switch (Part((string)a[1]))
						{
							case "year": return (long)(y.Year - x.Year);
							case "quarter": return (long)((y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3);
							case "month": return (long)((y.Year - x.Year) * 12 + y.Month - x.Month);
							case "week": return (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).Days / 7);
							case "day": return (long)(y.Date - x.Date).Days;
							case "hour": return (long)Math.Floor((Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)).TotalHours + 0.5);
							case "minute": return (long)Math.Round((Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)).TotalMinutes);
							case "second": return (long)Math.Round((Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)).TotalSeconds);
							default: return (long)Math.Round((y - x).TotalMilliseconds);
						}
					}
				case "datepart":
					{
						if (Nul(a[2])) return null;
						var d = Conv.ToDate(a[2], null); string p = Part((string)a[1]);
						return p == "year" ? (long)d.Year : p == "quarter" ? (d.Month + 2) / 3 : p == "month" ? d.Month : p == "dayofyear" ? d.DayOfYear : p == "day" ? d.Day
							: p == "weekday" ? (int)d.DayOfWeek + 1 : p == "week" ? (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1 : p == "hour" ? d.Hour
							: p == "minute" ? d.Minute : p == "second" ? d.Second : d.Millisecond;
					}
				case "charindex":
					{
						if (Nul(a[1]) || Nul(a[2])) return null;
						string find = Conv.ToStr(a[1], null, -1), s = Conv.ToStr(a[2], null, -1);
						int start = a.Length > 3 && !Nul(a[3]) ? Math.Max(1, (int)Conv.ToLong(a[3], null)) : 1;
						if (start > s.Length) return 0L;
						return (long)(s.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
					}
				case "right":
					{
						if (Nul(a[1]) || Nul(a[2])) return null;
						string s = Conv.ToStr(a[1], null, -1); int n = (int)Math.Max(0, Conv.ToLong(a[2], null));
						return n >= s.Length ? s : s.Substring(s.Length - n);
					}
				case "xmlvalue": case "xmlexist":
					{
						if (Nul(a[1])) return null;
						var doc = new XmlDocument(); doc.LoadXml(Conv.ToStr(a[1], null, -1));
						// The path runs as an XPath 1.0 query through XmlDocument, not as XQuery,
						// and the first match is taken. SQL Server's value() instead requires a
						// singleton expression and rejects others.
						var n = doc.DocumentElement.SelectSingleNode((string)a[2]) ?? doc.SelectSingleNode((string)a[2]);
						if (f == "xmlexist") return n == null ? 0L : 1L;
						return n == null ? null : n is XmlAttribute ? n.Value : n.InnerText;
					}
			}
			throw new SqlError(195, 16, "'" + f + "' is not a recognized built-in function name.");
		}

		static DateTime Trunc(DateTime d, long ticks) { return new DateTime(d.Ticks - d.Ticks % ticks); }

		static string Part(string p)
		{
			switch (p.ToLowerInvariant())
			{
				case "yy": case "yyyy": case "year": return "year";
				case "qq": case "q": case "quarter": return "quarter";
				case "mm": case "m": case "month": return "month";
				case "dy": case "y": case "dayofyear": return "dayofyear";
				case "dd": case "d": case "day": return "day";
				case "wk": case "ww": case "week": return "week";
				case "dw": case "w": case "weekday": return "weekday";
				case "hh": case "hour": return "hour";
				case "mi": case "n": case "minute": return "minute";
				case "ss": case "s": case "second": return "second";
				case "ms": case "millisecond": return "millisecond";
			}
			throw new SqlError(155, 15, "'" + p + "' is not a recognized datepart option.");
		}
	}

	/// <summary>A column of a table, view or result: name and SQL Server type.</summary>
	class Col { public string Name; public TType T; public bool Ident; }

	class SrcScope
	{
		public SrcScope Outer; public List<KeyValuePair<string, List<Col>>> Items = new List<KeyValuePair<string, List<Col>>>();
		public Dictionary<string, List<Col>> Ctes;
		public Dictionary<string, string> TableSql = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>Translates one statement's T-SQL trees into SQLite SQL with bound parameters.</summary>
	class Translator
	{
		public readonly Engine E; public readonly Session S; public readonly Scope Sc; public readonly Database Db;
		public readonly List<KeyValuePair<string, object>> Ps = new List<KeyValuePair<string, object>>();
		public readonly List<string> Temps = new List<string>();
		public SrcScope QualifyIn; public Dictionary<Expr, object> Subst; public string RowidAlias;
		static int tempNo;

		public Translator(Engine e, Session s, Scope sc) { this.E = e; this.S = s; this.Sc = sc; this.Db = s.Db; }

		public static string Q(string id) { return "`" + id.Replace("`", "``") + "`"; }
		public static string QS(string s) { return "'" + s.Replace("'", "''") + "'"; }

		public string Param(object v) { string n = "@p" + this.Ps.Count; this.Ps.Add(new KeyValuePair<string, object>(n, v)); return n; }

		// ---------------- tables ----------------
		public string Table(string[] name, SrcScope sc, out List<Col> cols)
		{
			string last = name[name.Length - 1];
			if (last.StartsWith("@"))
			{
				var v = this.Sc.Get(last);
				if (v == null || v.Table == null) throw new SqlError(1087, 16, "Must declare the table variable \"" + last + "\".");
				cols = v.Cols; return "temp." + Q(v.Table);
			}
			if (name.Length >= 2 && name[name.Length - 2].Equals("sys", StringComparison.OrdinalIgnoreCase))
			{
				if (!last.Equals("databases", StringComparison.OrdinalIgnoreCase)) throw new SqlError(208, 16, "Invalid object name 'sys." + last + "'.");
				return "temp." + Q(this.E.SysDatabases(this.S, out cols));
			}
			for (var s = sc; s != null; s = s.Outer)
				if (s.Ctes != null && s.Ctes.TryGetValue(last, out cols)) return Q(last);
			cols = this.Db.Columns(last, this.E);
			if (cols == null) throw new SqlError(208, 16, "Invalid object name '" + last + "'.");
			return Q(last);
		}

		public string Src(Src src, SrcScope sc)
		{
			var ts = src as TableSrc;
			if (ts != null)
			{
				List<Col> cols; string sql = this.Table(ts.Name, sc, out cols);
				string alias = ts.Alias ?? ts.Name[ts.Name.Length - 1];
				sc.Items.Add(new KeyValuePair<string, List<Col>>(alias, cols));
				sc.TableSql[alias] = sql;
				if (alias.Equals(this.RowidAlias, StringComparison.OrdinalIgnoreCase)) return "(SELECT rowid AS __rid, * FROM " + sql + ") AS " + Q(alias);
				return sql + (ts.Alias != null || sql != Q(alias) ? " AS " + Q(alias) : "");
			}
			var ss = src as SubSrc;
			if (ss != null)
			{
				List<Col> cols; string sql = "(" + this.Query(ss.Q, sc.Outer, out cols) + ") AS " + Q(ss.Alias ?? "__d");
				sc.Items.Add(new KeyValuePair<string, List<Col>>(ss.Alias ?? "__d", cols));
				return sql;
			}
			var xs = src as XmlSrc;
			if (xs != null)
			{
				object xml = this.Sc.Value(((VarRef)xs.Xml).Name, this.S);
				string tn = "__xn" + (++tempNo);
				this.Db.Exec("CREATE TEMP TABLE " + Q(tn) + "(" + Q(xs.Col) + " TEXT)", null);
				this.Temps.Add(tn);
				if (xml != null && ((string)xml).Trim().Length > 0)
				{
					var doc = new XmlDocument();
					string text = ((string)xml).Trim();
					if (text.StartsWith("<?xml")) text = text.Substring(text.IndexOf("?>") + 2);
					try { doc.LoadXml("<__r>" + text + "</__r>"); }
					catch (XmlException e) { throw new SqlError(9400, 16, "XML parsing: " + e.Message); }
					string path = xs.Path.StartsWith("/") ? "/__r" + xs.Path : xs.Path;
					foreach (XmlNode n in doc.DocumentElement.SelectNodes(path))
						this.Db.Exec("INSERT INTO temp." + Q(tn) + " VALUES (@x)", new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("@x", n.OuterXml) });
				}
				string alias = xs.Alias ?? "T";
				sc.Items.Add(new KeyValuePair<string, List<Col>>(alias, new List<Col> { new Col { Name = xs.Col, T = TType.Xml } }));
				return "temp." + Q(tn) + " AS " + Q(alias);
			}
			var j = (JoinSrc)src;
			string l = this.Src(j.L, sc), r = this.Src(j.R, sc);
			if (j.R is JoinSrc) r = "(" + r + ")";
			string on = j.On != null ? " ON " + this.Tr(j.On, sc) : j.Type == "LEFT" ? " ON 1" : "";
			return l + " " + j.Type + " JOIN " + r + on;
		}

		// ---------------- queries ----------------
		public string Query(Query q, SrcScope outer, out List<Col> cols, Func<int, TType> targetType = null)
		{
			var sb = new StringBuilder(); var cte = outer;
			if (q.With != null)
			{
				cte = new SrcScope { Outer = outer, Ctes = new Dictionary<string, List<Col>>(StringComparer.OrdinalIgnoreCase) };
				sb.Append("WITH ");
				for (int i = 0; i < q.With.Count; i++)
				{
					var c = q.With[i]; List<Col> cc;
					string body = this.Query(c.Q, cte, out cc);
					if (c.Cols != null) cc = c.Cols.Select((n, k) => new Col { Name = n, T = k < cc.Count ? cc[k].T : null }).ToList();
					cte.Ctes[c.Name] = cc;
					sb.Append(i > 0 ? ", " : "").Append(Q(c.Name)).Append(c.Cols != null ? "(" + string.Join(",", c.Cols.Select(Q)) + ")" : "").Append(" AS (").Append(body).Append(")");
				}
				sb.Append(' ');
			}
			if (q.Cores.Count == 1)
			{
				sb.Append(this.Core(q.Cores[0], cte, q.OrderBy, out cols, targetType));
				return sb.ToString();
			}
			cols = null;
			for (int i = 0; i < q.Cores.Count; i++)
			{
				List<Col> cc; string core = this.Core(q.Cores[i], cte, null, out cc, targetType);
				if (q.Cores[i].Top != null || q.Cores[i].Paren != null) core = "SELECT * FROM (" + core + ")";
				if (i > 0) sb.Append(' ').Append(q.Ops[i - 1]).Append(' ');
				sb.Append(core);
				if (cols == null) cols = cc;
				else if (cc != null && cc.Count == cols.Count) for (int k = 0; k < cols.Count; k++) if (cols[k].T == null) cols[k].T = cc[k].T;
			}
			var empty = new SrcScope { Outer = cte };
			if (q.OrderBy != null) sb.Append(" ORDER BY ").Append(string.Join(", ", q.OrderBy.Select(o => this.Tr(o.E, empty) + (o.Desc ? " DESC" : ""))));
			return sb.ToString();
		}

		string Core(Core c, SrcScope outer, List<OrderItem> order, out List<Col> cols, Func<int, TType> targetType)
		{
			if (c.Paren != null) return this.Query(c.Paren, outer, out cols);
			var sc = new SrcScope { Outer = outer }; var sb = new StringBuilder("SELECT ");
			string from = c.From == null ? null : string.Join(", ", c.From.Select(s => this.Src(s, sc)));
			if (c.Distinct) sb.Append("DISTINCT ");
			cols = new List<Col>(); var items = new List<string>();
			foreach (var it in c.Items)
			{
				var st = it.E as Star;
				if (st != null)
				{
					foreach (var e in sc.Items) if (st.Qual == null || e.Key.Equals(st.Qual, StringComparison.OrdinalIgnoreCase)) if (e.Value != null) cols.AddRange(e.Value.Select(x => new Col { Name = x.Name, T = x.T }));
					items.Add(st.Qual == null ? "*" : Q(st.Qual) + ".*");
					continue;
				}
				var expr = it.E; var tt = targetType == null ? null : targetType(items.Count);
				if (tt != null) expr = new Func { Name = "CAST", CastType = tt, Args = { expr } };
				string name = it.Alias ?? (it.E is ColRef ? ((ColRef)it.E).Parts.Last() : "");
				cols.Add(new Col { Name = name, T = this.TypeOf(expr, sc) });
				items.Add(this.Tr(expr, sc) + (name != "" && it.Var == null ? " AS " + Q(name) : ""));
			}
			sb.Append(string.Join(", ", items));
			if (from != null) sb.Append(" FROM ").Append(from);
			if (c.Where != null) sb.Append(" WHERE ").Append(this.Tr(c.Where, sc));
			if (c.GroupBy != null) sb.Append(" GROUP BY ").Append(string.Join(", ", c.GroupBy.Select(g => this.Tr(g, sc))));
			if (c.Having != null) sb.Append(" HAVING ").Append(this.Tr(c.Having, sc));
			if (order != null) sb.Append(" ORDER BY ").Append(string.Join(", ", order.Select(o => this.Tr(o.E, sc) + (o.Desc ? " DESC" : ""))));
			if (c.Top != null) sb.Append(" LIMIT ").Append(this.Tr(c.Top, sc));
			return sb.ToString();
		}

		// ---------------- expressions ----------------
		static Col Find(string[] parts, SrcScope sc, bool here, out string alias)
		{
			string col = parts[parts.Length - 1], qual = parts.Length > 1 ? parts[parts.Length - 2] : null;
			for (var s = sc; s != null; s = here ? null : s.Outer)
				foreach (var e in s.Items)
					if (e.Value != null && (qual == null || e.Key.Equals(qual, StringComparison.OrdinalIgnoreCase)))
					{
						var c = e.Value.FirstOrDefault(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
						if (c != null) { alias = e.Key; return c; }
					}
			alias = null; return null;
		}

		static bool Strish(TType t) { return t != null && (t.IsStr || t.N == "uniqueidentifier"); }
		static bool IsGuid(TType t) { return t != null && t.N == "uniqueidentifier"; }
		static string GuidOf(string sql, TType t) { return "tsql('cast', 'uniqueidentifier', " + sql + ", NULL, " + QS(t.ToString()) + ")"; }

		bool Concat(Binary b, SrcScope sc)
		{
			TType l = this.TypeOf(b.L, sc), r = this.TypeOf(b.R, sc);
			if (l != null && (l.IsNum || l.IsDate)) return false;
			if (r != null && (r.IsNum || r.IsDate)) return false;
			return Strish(l) || Strish(r);
		}

		public string Tr(Expr e, SrcScope sc)
		{
			object sv;
			if (this.Subst != null && this.Subst.TryGetValue(e, out sv)) return this.Param(sv);
			var lit = e as Lit; if (lit != null) return lit.Sql;
			var vr = e as VarRef; if (vr != null) return this.Param(this.Sc.Value(vr.Name, this.S));
			var cr = e as ColRef;
			if (cr != null)
			{
				string alias;
				if (cr.Parts.Length == 1 && this.QualifyIn != null && Find(cr.Parts, this.QualifyIn, true, out alias) != null) return Q(alias) + "." + Q(cr.Parts[0]);
				return cr.Parts.Length == 1 ? Q(cr.Parts[0]) : Q(cr.Parts[cr.Parts.Length - 2]) + "." + Q(cr.Parts[cr.Parts.Length - 1]);
			}
			var st = e as Star; if (st != null) return st.Qual == null ? "*" : Q(st.Qual) + ".*";
			var un = e as Unary; if (un != null) return un.Op == "NOT" ? "(NOT " + this.Tr(un.E, sc) + ")" : "(" + un.Op + this.Tr(un.E, sc) + ")";
			var b = e as Binary;
			if (b != null)
			{
				if (b.Op == "AND" || b.Op == "OR")
				{
					var chain = new List<Expr>(); Expr x = b;
					while (x is Binary && ((Binary)x).Op == b.Op) { chain.Add(((Binary)x).R); x = ((Binary)x).L; }
					chain.Add(x); chain.Reverse();
					return "(" + string.Join(" " + b.Op + " ", chain.Select(y => this.Tr(y, sc))) + ")";
				}
				string l = this.Tr(b.L, sc), r = this.Tr(b.R, sc);
				switch (b.Op)
				{
					case "+": return "(" + l + (this.Concat(b, sc) ? " || " : " + ") + r + ")";
					case "^": return "((" + l + " | " + r + ") - (" + l + " & " + r + "))";
					case "LIKE": case "NOT LIKE": return "(" + l + " " + b.Op + " " + r + (b.Esc != null ? " ESCAPE " + this.Tr(b.Esc, sc) : "") + ")";
					case "=": case "<>": case "!=": case "<": case ">": case "<=": case ">=": case "!<": case "!>":
						{
							string op = b.Op == "!=" ? "<>" : b.Op == "!<" ? ">=" : b.Op == "!>" ? "<=" : b.Op;
							TType tl = this.TypeOf(b.L, sc), tr = this.TypeOf(b.R, sc);
							// a string compared with a uniqueidentifier is converted first, as SQL Server does (error 8169 when it is no GUID)
							if (IsGuid(tl) && tr != null && tr.IsStr) r = GuidOf(r, tr); else if (IsGuid(tr) && tl != null && tl.IsStr) l = GuidOf(l, tl);
							bool str = Strish(tl) || Strish(tr);
							// NOCASE folds only ASCII letters and counts trailing spaces. SQL
							// Server's default case-insensitive collations also fold other letters
							// and ignore trailing spaces, so 'a ' = 'a' is false here but true
							// there.
							return "(" + l + " " + op + " " + r + (str ? " COLLATE NOCASE" : "") + ")";
						}
					default: return "(" + l + " " + b.Op + " " + r + ")";
				}
			}
			var f = e as Func; if (f != null) return this.TrFunc(f, sc);
			var ce = e as CaseExpr;
			if (ce != null)
			{
				var sb = new StringBuilder("CASE");
				if (ce.Operand != null) sb.Append(' ').Append(this.Tr(ce.Operand, sc));
				foreach (var w in ce.Whens) sb.Append(" WHEN ").Append(this.Tr(w[0], sc)).Append(" THEN ").Append(this.Tr(w[1], sc));
				if (ce.Else != null) sb.Append(" ELSE ").Append(this.Tr(ce.Else, sc));
				return sb.Append(" END").ToString();
			}
			var ie = e as InExpr;
			if (ie != null)
			{
				List<Col> cc;
				string list = ie.Sub != null ? this.Query(ie.Sub, sc, out cc) : string.Join(", ", ie.List.Select(x => this.Tr(x, sc)));
				return "(" + this.Tr(ie.E, sc) + (ie.Not ? " NOT IN (" : " IN (") + list + "))";
			}
			var bw = e as Between; if (bw != null) return "(" + this.Tr(bw.E, sc) + (bw.Not ? " NOT" : "") + " BETWEEN " + this.Tr(bw.Lo, sc) + " AND " + this.Tr(bw.Hi, sc) + ")";
			var isn = e as IsNullExpr; if (isn != null) return "(" + this.Tr(isn.E, sc) + (isn.Not ? " IS NOT NULL)" : " IS NULL)");
			var ex = e as ExistsExpr; if (ex != null) { List<Col> cc; return "EXISTS (" + this.Query(ex.Q, sc, out cc) + ")"; }
			var sq = e as SubQ; if (sq != null) { List<Col> cc; return "(" + this.Query(sq.Q, sc, out cc) + ")"; }
			throw new SqlError(102, 15, "DEFAULT is not allowed here.");
		}

		object Const(Expr e)
		{
			var l = e as Lit; if (l != null) return l.V;
			var v = e as VarRef; if (v != null) return this.Sc.Value(v.Name, this.S);
			return null;
		}

		string TrFunc(Func f, SrcScope sc)
		{
			var a = f.Args.Select(x => this.Tr(x, sc)).ToList();
			string all = string.Join(", ", a), d = f.Distinct ? "DISTINCT " : "", r;
			switch (f.Name)
			{
				case "CAST":
					{
						var src = this.TypeOf(f.Args[0], sc);
						return "tsql('cast', " + QS(f.CastType.ToString()) + ", " + a[0] + ", " + (f.Style != null ? this.Tr(f.Style, sc) : "NULL") + ", " + QS(src == null ? "" : src.ToString()) + ")";
					}
				case "XMLVALUE": return "tsql('cast', " + QS(f.CastType.ToString()) + ", tsql('xmlvalue', " + this.Tr(f.Target, sc) + ", " + a[0] + "), NULL, '')";
				case "XMLEXIST": return "tsql('xmlexist', " + this.Tr(f.Target, sc) + ", " + a[0] + ")";
				case "ISNULL": r = "ifnull(" + all + ")"; break;
				case "COALESCE": case "NULLIF": case "IIF": case "ABS": case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "REPLACE": case "TRIM": case "ROUND":
					// A third ROUND argument is dropped, so ROUND(x, n, 1) rounds here, where SQL
					// Server truncates.
					r = f.Name.ToLowerInvariant() + "(" + (f.Name == "ROUND" ? a[0] + ", " + a[1] : all) + ")"; break;
				case "LEN": r = "length(rtrim(" + a[0] + "))"; break;
				case "SUBSTRING": r = "substr(" + all + ")"; break;
				case "LEFT": r = "substr(" + a[0] + ", 1, " + a[1] + ")"; break;
				case "CONCAT": r = "(" + string.Join(" || ", a.Select(x => "ifnull(" + x + ", '')")) + ")"; break;
				case "COUNT": case "COUNT_BIG": r = "count(" + (f.StarArg ? "*" : d + all) + ")"; break;
				case "SUM": case "AVG": case "MIN": case "MAX": r = f.Name.ToLowerInvariant() + "(" + d + all + ")"; break;
				case "ROW_NUMBER": case "RANK": case "DENSE_RANK":
					r = f.Name.ToLowerInvariant() + "(" + all + ")"; break;
				case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": return "tsql('getdate')";
				case "GETUTCDATE": case "SYSUTCDATETIME": return "tsql('getutcdate')";
				case "NEWID": case "NEWSEQUENTIALID": return "tsql('newid')";
				case "DATEADD": case "DATEDIFF": case "DATEPART": case "CHARINDEX": case "RIGHT":
					return "tsql('" + f.Name.ToLowerInvariant() + "', " + all + ")";
				case "YEAR": case "MONTH": case "DAY": return "tsql('datepart', '" + f.Name.ToLowerInvariant() + "', " + all + ")";
				case "SCOPE_IDENTITY": return this.Param(this.Sc.ScopeIdentity);
				case "OBJECT_ID": return this.Param(this.E.ObjectId(this.S, this.Const(f.Args[0]) as string, f.Args.Count > 1 ? this.Const(f.Args[1]) as string : null));
				case "DB_ID": return this.Param(f.Args.Count == 0 ? (object)(long)this.E.DbId(this.Db.Name) : this.E.DbId(this.Const(f.Args[0]) as string));
				// Any argument is ignored and the current database is always named, whereas SQL
				// Server returns the name of the database with the given id.
				case "DB_NAME": return this.Param(this.Db.Name);
				case "SUSER_SNAME": case "SYSTEM_USER": return this.Param(this.S.User);
				case "USER_NAME": case "CURRENT_USER": case "USER": return this.Param("dbo");
				case "ERROR_MESSAGE": case "ERROR_NUMBER": case "ERROR_SEVERITY": case "ERROR_STATE": case "ERROR_LINE": case "ERROR_PROCEDURE":
					{
						var ce = this.Sc.Catch; if (ce == null) return "NULL";
						return this.Param(f.Name == "ERROR_MESSAGE" ? ce.Message : f.Name == "ERROR_NUMBER" ? ce.Number : f.Name == "ERROR_SEVERITY" ? ce.Severity : f.Name == "ERROR_STATE" ? ce.State : f.Name == "ERROR_LINE" ? (object)(long)ce.Line : ce.Proc);
					}
				default: throw new SqlError(195, 15, "'" + f.Name + "' is not a recognized built-in function name.");
			}
			if (f.Over != null)
			{
				var o = new List<string>();
				if (f.Over.Part.Count > 0) o.Add("PARTITION BY " + string.Join(", ", f.Over.Part.Select(x => this.Tr(x, sc))));
				if (f.Over.Order.Count > 0) o.Add("ORDER BY " + string.Join(", ", f.Over.Order.Select(x => this.Tr(x.E, sc) + (x.Desc ? " DESC" : ""))));
				r += " OVER (" + string.Join(" ", o) + ")";
			}
			return r;
		}

		// ---------------- types ----------------
		public TType TypeOf(Expr e, SrcScope sc)
		{
			var lit = e as Lit; if (lit != null) return lit.T;
			var vr = e as VarRef; if (vr != null) return this.Sc.TypeOf(vr.Name);
			var cr = e as ColRef; if (cr != null) { string al; var c = Find(cr.Parts, sc, false, out al); return c == null ? null : c.T; }
			var un = e as Unary; if (un != null) return un.Op == "NOT" ? null : this.TypeOf(un.E, sc);
			var b = e as Binary;
			if (b != null)
			{
				if (b.Op == "+" && this.Concat(b, sc))
				{
					TType l = this.TypeOf(b.L, sc), r = this.TypeOf(b.R, sc);
					bool uni = (l != null && l.IsUni) || (r != null && r.IsUni);
					int ll = l == null || !l.IsStr ? 36 : l.Len, rl = r == null || !r.IsStr ? 36 : r.Len;
					int len = ll < 0 || rl < 0 || ll + rl > (uni ? 4000 : 8000) ? -1 : Math.Max(1, ll + rl);
					return TType.Parse(uni ? "nvarchar" : "varchar", len, 0);
				}
				if (b.Op == "+" || b.Op == "-" || b.Op == "*" || b.Op == "/" || b.Op == "%" || b.Op == "&" || b.Op == "|" || b.Op == "^")
				{
					var t = TType.Max(this.TypeOf(b.L, sc), this.TypeOf(b.R, sc));
					return t != null && t.N == "bit" ? TType.Int : t;
				}
				return null;
			}
			var ce = e as CaseExpr;
			if (ce != null) { TType t = null; foreach (var w in ce.Whens) t = TType.Max(t, this.TypeOf(w[1], sc)); return ce.Else != null ? TType.Max(t, this.TypeOf(ce.Else, sc)) : t; }
			var sq = e as SubQ;
			if (sq != null) { List<Col> cc; this.Query(sq.Q, sc, out cc); return cc != null && cc.Count > 0 ? cc[0].T : null; }
			var f = e as Func; if (f == null) return null;
			TType a0 = f.Args.Count > 0 && !(f.Name.StartsWith("DATE")) ? this.TypeOf(f.Args[0], sc) : null;
			switch (f.Name)
			{
				case "CAST": { var t = f.CastType; if (t.IsStr && t.Len == 0) t = TType.Parse(t.N, 30, 0); return t; }
				case "XMLVALUE": return f.CastType;
				case "XMLEXIST": return TType.Bit;
				case "ISNULL": case "NULLIF": return a0 ?? (f.Args.Count > 1 ? this.TypeOf(f.Args[1], sc) : null);
				case "COALESCE": { TType t = null; foreach (var x in f.Args) t = TType.Max(t, this.TypeOf(x, sc)); return t; }
				case "IIF": return TType.Max(this.TypeOf(f.Args[1], sc), this.TypeOf(f.Args[2], sc));
				case "LEN": case "CHARINDEX": case "DATEDIFF": case "DATEPART": case "YEAR": case "MONTH": case "DAY": case "OBJECT_ID": case "DB_ID":
				case "COUNT": case "ERROR_NUMBER": case "ERROR_SEVERITY": case "ERROR_STATE": case "ERROR_LINE":
					return TType.Int;
				case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return TType.BigInt;
				case "SUM": case "AVG":
					if (a0 == null) return null;
					if (a0.N == "int" || a0.N == "smallint" || a0.N == "tinyint" || a0.N == "bit") return TType.Int;
					// AVG of a decimal keeps the argument's scale here, whereas SQL Server gives
					// it decimal(38, max(s,6)). SUM of bit yields int here, where SQL Server
					// rejects it.
					if (a0.N == "decimal") return TType.Parse("decimal", 38, a0.S);
					return a0;
				case "MIN": case "MAX": case "ABS": case "ROUND": return a0;
				case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": case "REPLACE": case "SUBSTRING": case "LEFT": case "RIGHT":
					return a0 != null && a0.IsStr ? (f.Name == "REPLACE" ? TType.Parse(a0.N, a0.Len < 0 ? -1 : 4000, 0) : a0) : TType.Parse("nvarchar", 4000, 0);
				case "CONCAT": return TType.NVarMax;
				case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": case "GETUTCDATE": case "SYSUTCDATETIME": return TType.DateTime;
				case "DATEADD": { var t = f.Args.Count > 2 ? this.TypeOf(f.Args[2], sc) : null; return t != null && t.N == "date" ? t : TType.DateTime; }
				case "NEWID": case "NEWSEQUENTIALID": return TType.Guid;
				case "SCOPE_IDENTITY": return TType.Ident;
				case "ERROR_MESSAGE": return TType.Parse("nvarchar", 4000, 0);
				default: return TType.Name;
			}
		}
	}
}
