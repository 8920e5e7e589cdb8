// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// T-SQL built-in functions registered on each SQLite connection of the engine.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	internal static class SqlFunctions
	{
		/// <summary>Registers the functions. errorSink receives a SqlErrorException thrown inside a
		/// function, so the caller can report it with its number instead of SQLite's text.</summary>
		public static void Register(SqliteConnection c, Func<Catalog> catalog, Func<string> dbName, Action<SqlErrorException> errorSink)
		{
			Func<Func<object>, object> guard = f =>
			{
				try
				{
					return f();
				}
				catch (SqlErrorException ex)
				{
					errorSink(ex);
					throw;
				}
			};
			c.CreateFunction("tsql_cast", (object v, string type) => guard(() => Blobify(Values.CastStorage(v, TType.Parse(type)))), true);
			c.CreateFunction("tsql_datalength", (object v) => DataLength(v), true);
			c.CreateFunction("tsql_len", (object v) => v == null ? null : (object)(long)AsString(v).TrimEnd(' ').Length, true);
			c.CreateFunction("tsql_substring", (object v, object start, object len) => guard(() => Substring(v, start, len)), true);
			c.CreateFunction("tsql_charindex", (object find, object s) => CharIndex(find, s, null), true);
			c.CreateFunction("tsql_charindex", (object find, object s, object start) => CharIndex(find, s, start), true);
			c.CreateFunction("tsql_replicate", (object v, object n) => Replicate(v, n), true);
			c.CreateFunction("tsql_write", (object col, object data, object offset, object len) => guard(() => Write(col, data, offset, len)), true);
			c.CreateFunction("tsql_left", (object v, object n) => Left(v, n, false), true);
			c.CreateFunction("tsql_right", (object v, object n) => Left(v, n, true), true);
			c.CreateFunction("tsql_replace", (object s, object find, object repl) => Replace(s, find, repl), true);
			c.CreateFunction("tsql_getdate", () => Values.FormatDate(DateTime.Now));
			c.CreateFunction("tsql_getutcdate", () => Values.FormatDate(DateTime.UtcNow));
			c.CreateFunction("tsql_newid", () => Values.FormatGuid(Guid.NewGuid()));
			c.CreateFunction("tsql_concat", (object[] a) => string.Concat(a.Select(x => x == null ? "" : AsString(x))), true);
			c.CreateFunction("tsql_add", (object a, object b) => Add(a, b), true);
			c.CreateFunction("tsql_bconcat", (object a, object b) => a == null || b == null ? null : Blobify(AsBytes(a).Concat(AsBytes(b)).ToArray()), true);
			c.CreateFunction("tsql_dateadd", (string part, object n, object d) => guard(() => DateAdd(part, n, d)), true);
			c.CreateFunction("tsql_datediff", (string part, object a, object b) => guard(() => DateDiff(part, a, b)), true);
			c.CreateFunction("tsql_datepart", (string part, object d) => guard(() => DatePart(part, d)), true);
			c.CreateFunction("tsql_floor", (object v) => v == null ? null : v is long ? v : (object)Math.Floor(Convert.ToDouble(v, CultureInfo.InvariantCulture)), true);
			c.CreateFunction("tsql_ceiling", (object v) => v == null ? null : v is long ? v : (object)Math.Ceiling(Convert.ToDouble(v, CultureInfo.InvariantCulture)), true);
			c.CreateFunction("tsql_hashbytes", (string alg, object v) => HashBytes(alg, v), true);
			c.CreateFunction("tsql_isnumeric", (object v) => v == null ? 0L : v is long || v is double ? 1L : double.TryParse(AsString(v), NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? 1L : 0L, true);
			c.CreateFunction("object_id", (string name) => catalog().ObjectId(name, null));
			c.CreateFunction("object_id", (string name, string type) => catalog().ObjectId(name, type));
			c.CreateFunction("db_name", () => dbName());
			c.CreateFunction("db_name", (object id) => id == null ? dbName() : Convert.ToInt64(id, CultureInfo.InvariantCulture) == 1 ? "master" : Convert.ToInt64(id, CultureInfo.InvariantCulture) == 2 ? "tempdb" : dbName());
			c.CreateFunction("db_id", () => 5L);
			c.CreateFunction("db_id", (string name) => name == null ? 5L : name.Equals("master", StringComparison.OrdinalIgnoreCase) ? 1L : name.Equals("tempdb", StringComparison.OrdinalIgnoreCase) ? 2L : name.Equals(dbName(), StringComparison.OrdinalIgnoreCase) ? (object)5L : null);
			c.CreateFunction("serverproperty", (string name) => ServerProperty(name));
		}

		/// <summary>Microsoft.Data.Sqlite turns an empty byte[] result into NULL; "" is returned instead
		/// and the generated SQL wraps binary results in CAST(... AS BLOB).</summary>
		static object Blobify(object v) => v is byte[] b && b.Length == 0 ? "" : v;

		internal static string AsString(object v)
		{
			switch (v)
			{
				case string s: return s;
				case double d: return d.ToString("R", CultureInfo.InvariantCulture);
				case byte[] b: return Encoding.Unicode.GetString(b);
				default: return Convert.ToString(v, CultureInfo.InvariantCulture);
			}
		}

		static byte[] AsBytes(object v)
		{
			switch (v)
			{
				case byte[] b: return b;
				case string s: return s.Length == 0 ? new byte[0] : Encoding.Unicode.GetBytes(s);
				default: return (byte[])Values.ToNet(v, TType.VarBinaryMax);
			}
		}

		static long ToLong(object v) => v is long l ? l : Convert.ToInt64(v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : v, CultureInfo.InvariantCulture);

		static object DataLength(object v)
		{
			switch (v)
			{
				case null: return null;
				case byte[] b: return (long)b.Length;
				case string s: return (long)s.Length * 2;
				default: return 8L;
			}
		}

		static object Substring(object v, object start, object len)
		{
			if (v == null || start == null || len == null)
				return null;
			long st = ToLong(start), ln = ToLong(len);
			if (ln < 0)
				throw new SqlErrorException(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
			long from = Math.Max(st, 1), to = st + ln;	// [from, to) one-based
			if (v is byte[] b)
			{
				to = Math.Min(to, b.Length + 1);
				if (to <= from)
					return "";
				var r = new byte[to - from];
				Array.Copy(b, from - 1, r, 0, r.Length);
				return r;
			}
			string s = AsString(v);
			to = Math.Min(to, s.Length + 1);
			if (to <= from)
				return "";
			return s.Substring((int)from - 1, (int)(to - from));
		}

		static object CharIndex(object find, object s, object start)
		{
			if (find == null || s == null)
				return null;
			string f = AsString(find), str = AsString(s);
			int st = start == null ? 0 : (int)Math.Max(ToLong(start) - 1, 0);
			if (f.Length == 0)
				return 0L;
			if (st >= str.Length)
				return 0L;
			int i = str.IndexOf(f, st, StringComparison.OrdinalIgnoreCase);
			return (long)(i + 1);
		}

		static object Replicate(object v, object n)
		{
			if (v == null || n == null)
				return null;
			long count = ToLong(n);
			if (count < 0)
				return null;
			if (v is byte[] b)
			{
				var r = new byte[b.Length * count];
				for (long i = 0; i < count; i++)
					Array.Copy(b, 0, r, i * b.Length, b.Length);
				return Blobify(r);
			}
			string s = AsString(v);
			var sb = new StringBuilder();
			for (long i = 0; i < count; i++)
				sb.Append(s);
			return sb.ToString();
		}

		/// <summary>column.WRITE(data, offset, length) as SQL Server does it.</summary>
		static object Write(object col, object data, object offset, object len)
		{
			if (col == null)
				throw new SqlErrorException(5303, "Cannot use .WRITE on a NULL value; the column must be initialized first.");
			byte[] cur = AsBytes(col);
			if (offset == null)
			{
				if (data == null)
					return Blobify(cur);
				return Blobify(cur.Concat(AsBytes(data)).ToArray());
			}
			long off = ToLong(offset);
			if (off < 0 || off > cur.Length)
				throw new SqlErrorException(7124, "The offset and length specified in the WRITE method are not valid. The offset must be at most the length of the column value.");
			if (data == null)
				return Blobify(cur.Take((int)off).ToArray());
			byte[] d = AsBytes(data);
			long remove = len == null ? cur.Length - off : Math.Min(ToLong(len), cur.Length - off);
			if (remove < 0)
				throw new SqlErrorException(7124, "The offset and length specified in the WRITE method are not valid.");
			var r = new byte[cur.Length - remove + d.Length];
			Array.Copy(cur, 0, r, 0, off);
			Array.Copy(d, 0, r, off, d.Length);
			Array.Copy(cur, off + remove, r, off + d.Length, cur.Length - off - remove);
			return Blobify(r);
		}

		static object Left(object v, object n, bool right)
		{
			if (v == null || n == null)
				return null;
			long count = ToLong(n);
			if (count < 0)
				return null;
			if (v is byte[] b)
			{
				int c = (int)Math.Min(count, b.Length);
				return Blobify(right ? b.Skip(b.Length - c).ToArray() : b.Take(c).ToArray());
			}
			string s = AsString(v);
			int k = (int)Math.Min(count, s.Length);
			return right ? s.Substring(s.Length - k) : s.Substring(0, k);
		}

		static object Replace(object s, object find, object repl)
		{
			if (s == null || find == null || repl == null)
				return null;
			string f = AsString(find);
			if (f.Length == 0)
				return AsString(s);
			return AsString(s).Replace(f, AsString(repl), StringComparison.OrdinalIgnoreCase);
		}

		static object Add(object a, object b)
		{
			if (a == null || b == null)
				return null;
			if (a is byte[] || b is byte[])
				return Blobify(AsBytes(a).Concat(AsBytes(b)).ToArray());
			if (a is string || b is string)
				return AsString(a) + AsString(b);
			if (a is long la && b is long lb)
				return la + lb;
			return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
		}

		static DateTime AsDate(object d) => (DateTime)Values.ToNet(d, TType.DateTime2);

		static object DateAdd(string part, object n, object d)
		{
			if (n == null || d == null)
				return null;
			DateTime dt = AsDate(d);
			long k = ToLong(n);
			switch (NormPart(part))
			{
				case "year": dt = dt.AddYears((int)k); break;
				case "quarter": dt = dt.AddMonths((int)k * 3); break;
				case "month": dt = dt.AddMonths((int)k); break;
				case "day": dt = dt.AddDays(k); break;
				case "week": dt = dt.AddDays(7 * k); break;
				case "hour": dt = dt.AddHours(k); break;
				case "minute": dt = dt.AddMinutes(k); break;
				case "second": dt = dt.AddSeconds(k); break;
				case "millisecond": dt = dt.AddMilliseconds(k); break;
				case "microsecond": dt = dt.AddTicks(k * 10); break;
				case "nanosecond": dt = dt.AddTicks(k / 100); break;
				default: throw new SqlErrorException(155, $"'{part}' is not a recognized dateadd option.");
			}
			return Values.FormatDate(dt);
		}

		static object DateDiff(string part, object a, object b)
		{
			if (a == null || b == null)
				return null;
			DateTime x = AsDate(a), y = AsDate(b);
			switch (NormPart(part))
			{
				case "year": return (long)(y.Year - x.Year);
				case "quarter": return (long)((y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3);
				case "month": return (long)((y.Year - x.Year) * 12 + y.Month - x.Month);
				case "day": return (long)(y.Date - x.Date).TotalDays;
				case "week": return (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7);
				case "hour": return Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour);
				case "minute": return Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute);
				case "second": return Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond);
				case "millisecond": return Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond);
				case "microsecond": return Trunc(y, 10) - Trunc(x, 10);
				case "nanosecond": return (y.Ticks - x.Ticks) * 100;
				default: throw new SqlErrorException(155, $"'{part}' is not a recognized datediff option.");
			}
		}

		static long Trunc(DateTime d, long unit) => d.Ticks / unit;

		static object DatePart(string part, object d)
		{
			if (d == null)
				return null;
			DateTime dt = AsDate(d);
			switch (NormPart(part))
			{
				case "year": return (long)dt.Year;
				case "quarter": return (long)((dt.Month - 1) / 3 + 1);
				case "month": return (long)dt.Month;
				case "dayofyear": return (long)dt.DayOfYear;
				case "day": return (long)dt.Day;
				case "week": return (long)CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
				case "weekday": return (long)dt.DayOfWeek + 1;
				case "hour": return (long)dt.Hour;
				case "minute": return (long)dt.Minute;
				case "second": return (long)dt.Second;
				case "millisecond": return (long)dt.Millisecond;
				case "microsecond": return (dt.Ticks % TimeSpan.TicksPerSecond) / 10;
				case "nanosecond": return (dt.Ticks % TimeSpan.TicksPerSecond) * 100;
				default: throw new SqlErrorException(155, $"'{part}' is not a recognized datepart option.");
			}
		}

		static string NormPart(string p)
		{
			switch ((p ?? "").Trim().ToLowerInvariant())
			{
				case "year": case "yy": case "yyyy": return "year";
				case "quarter": case "qq": case "q": return "quarter";
				case "month": case "mm": case "m": return "month";
				case "dayofyear": case "dy": case "y": return "dayofyear";
				case "day": case "dd": case "d": return "day";
				case "week": case "wk": case "ww": return "week";
				case "weekday": case "dw": case "w": return "weekday";
				case "hour": case "hh": return "hour";
				case "minute": case "mi": case "n": return "minute";
				case "second": case "ss": case "s": return "second";
				case "millisecond": case "ms": return "millisecond";
				case "microsecond": case "mcs": return "microsecond";
				case "nanosecond": case "ns": return "nanosecond";
				default: return p;
			}
		}

		static object HashBytes(string alg, object v)
		{
			if (v == null || alg == null)
				return null;
			byte[] data = v is byte[] b ? b : v is string s ? Encoding.Unicode.GetBytes(s) : AsBytes(v);
			switch (alg.Trim().ToUpperInvariant())
			{
				case "MD5": return MD5.HashData(data);
				case "SHA1": case "SHA": return SHA1.HashData(data);
				case "SHA2_256": return SHA256.HashData(data);
				case "SHA2_512": return SHA512.HashData(data);
				default: return null;
			}
		}

		static object ServerProperty(string name)
		{
			switch ((name ?? "").Trim().ToLowerInvariant())
			{
				case "engineedition": return 3L;
				case "edition": return "Developer Edition (64-bit)";
				case "productversion": return "16.0.1000.6";
				case "productlevel": return "RTM";
				case "servername": case "machinename": return Environment.MachineName;
				case "collation": return "SQL_Latin1_General_CP1_CI_AS";
				case "isfulltextinstalled": return 0L;
				case "isintegratedsecurityonly": return 0L;
				case "issingleuser": return 0L;
				case "ishadrenabled": return 0L;
				default: return null;
			}
		}
	}
}
