// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// T-SQL built-in functions registered on each SQLite connection of the engine.
using System;
using System.Globalization;
using System.Linq;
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
			c.CreateFunction("tsql_substring", (object v, object start, object len) => guard(() => Substring(v, start, len)), true);
			c.CreateFunction("tsql_replicate", (object v, object n) => Replicate(v, n), true);
			c.CreateFunction("tsql_write", (object col, object data, object offset, object len) => guard(() => Write(col, data, offset, len)), true);
			c.CreateFunction("tsql_getutcdate", () => Values.FormatDate(DateTime.UtcNow));
			c.CreateFunction("tsql_newid", () => Values.FormatGuid(Guid.NewGuid()));
			c.CreateFunction("object_id", (string name) => catalog().ObjectId(name));
			c.CreateFunction("db_name", () => dbName());
		}

		/// <summary>Microsoft.Data.Sqlite turns an empty byte[] result into NULL; "" is returned instead
		/// and the generated SQL wraps binary results in CAST(... AS BLOB).</summary>
		static object Blobify(object v) => v is byte[] b && b.Length == 0 ? "" : v;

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

		static object Substring(object v, object start, object len)
		{
			if (v == null || start == null || len == null)
				return null;
			long st = ToLong(start), ln = ToLong(len);
			if (ln < 0)
				throw new SqlErrorException(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
			long from = Math.Max(st, 1), to = st + ln;	// [from, to) one-based
			byte[] b = AsBytes(v);
			to = Math.Min(to, b.Length + 1);
			if (to <= from)
				return "";
			var r = new byte[to - from];
			Array.Copy(b, from - 1, r, 0, r.Length);
			return r;
		}

		static object Replicate(object v, object n)
		{
			if (v == null || n == null)
				return null;
			long count = ToLong(n);
			if (count < 0)
				return null;
			byte[] b = AsBytes(v);
			var r = new byte[b.Length * count];
			for (long i = 0; i < count; i++)
				Array.Copy(b, 0, r, i * b.Length, b.Length);
			return Blobify(r);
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
	}
}
