// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// the engine's catalog of tables, columns, identities, table types, triggers and other objects,
// kept in SQLite tables beside the data (_tsql_*) and cached per session.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	internal sealed class ColumnInfo
	{
		public string Name;
		public TType Type;
		public bool Nullable = true;
		public bool IsIdentity;
		public bool IsPrimaryKey;
		public int Ordinal;
	}

	internal sealed class TableInfo
	{
		public string Name;
		/// <summary>The name in SQLite SQL, already quoted (e.g. "T" or temp."_tvp_1").</summary>
		public string SqlName;
		public List<ColumnInfo> Columns = new List<ColumnInfo>();
		public string IdentityColumn;
		public long ObjectId;

		public ColumnInfo Find(string name) => Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	internal sealed class ObjectInfo
	{
		public long ObjectId;
		public string Name;
		public string Type;			// U, TT, TR, PK, F, D, IX
		public string Parent;
		public string Definition;
		public bool Enabled = true;
	}

	internal sealed class Catalog
	{
		public const string MetaObjects = "_tsql_objects";
		public const string MetaIdentity = "_tsql_identity";
		public const string MetaInfo = "_tsql_meta";

		public long Version = -1;
		public readonly Dictionary<string, TableInfo> Tables = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
		public readonly List<ObjectInfo> Objects = new List<ObjectInfo>();

		public static void EnsureMetaTables(SqliteConnection conn)
		{
			Exec(conn, $@"
CREATE TABLE IF NOT EXISTS ""{MetaInfo}"" (""key"" TEXT PRIMARY KEY, ""value"" INTEGER);
INSERT OR IGNORE INTO ""{MetaInfo}"" (""key"", ""value"") VALUES ('version', 1);
CREATE TABLE IF NOT EXISTS ""{MetaObjects}"" (""object_id"" INTEGER PRIMARY KEY AUTOINCREMENT, ""name"" TEXT COLLATE NOCASE NOT NULL,
	""type"" TEXT NOT NULL, ""parent"" TEXT COLLATE NOCASE, ""definition"" TEXT, ""enabled"" INTEGER NOT NULL DEFAULT 1, ""create_date"" TEXT);
CREATE TABLE IF NOT EXISTS ""{MetaIdentity}"" (""tbl"" TEXT COLLATE NOCASE PRIMARY KEY, ""col"" TEXT NOT NULL, ""sqltype"" TEXT NOT NULL,
	""seed"" INTEGER NOT NULL, ""incr"" INTEGER NOT NULL, ""last"" INTEGER NOT NULL, ""is_rowid"" INTEGER NOT NULL);
");
		}

		public static void Exec(SqliteConnection conn, string sql, params (string, object)[] prm)
		{
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				foreach (var p in prm)
					cmd.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
				cmd.ExecuteNonQuery();
			}
		}

		public static long ReadVersion(SqliteConnection conn)
		{
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = $"SELECT \"value\" FROM \"{MetaInfo}\" WHERE \"key\" = 'version'";
				return (long)cmd.ExecuteScalar();
			}
		}

		public static void BumpVersion(SqliteConnection conn)
		{
			Exec(conn, $"UPDATE \"{MetaInfo}\" SET \"value\" = \"value\" + 1 WHERE \"key\" = 'version'");
		}

		public static bool IsInternalName(string name) =>
			name.StartsWith("_tsql_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase);

		public static Catalog Load(SqliteConnection conn)
		{
			var cat = new Catalog();
			cat.Version = ReadVersion(conn);
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = $"SELECT \"object_id\", \"name\", \"type\", \"parent\", \"definition\", \"enabled\" FROM \"{MetaObjects}\" ORDER BY \"object_id\"";
				using (var r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						cat.Objects.Add(new ObjectInfo
						{
							ObjectId = r.GetInt64(0),
							Name = r.GetString(1),
							Type = r.GetString(2),
							Parent = r.IsDBNull(3) ? null : r.GetString(3),
							Definition = r.IsDBNull(4) ? null : r.GetString(4),
							Enabled = r.GetInt64(5) != 0,
						});
					}
				}
			}
			var names = new List<string>();
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT \"name\" FROM main.sqlite_master WHERE \"type\" = 'table'";
				using (var r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						string n = r.GetString(0);
						if (!IsInternalName(n))
							names.Add(n);
					}
				}
			}
			var idents = new Dictionary<string, (string col, string type, bool rowid)>(StringComparer.OrdinalIgnoreCase);
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = $"SELECT \"tbl\", \"col\", \"sqltype\", \"is_rowid\" FROM \"{MetaIdentity}\"";
				using (var r = cmd.ExecuteReader())
				{
					while (r.Read())
						idents[r.GetString(0)] = (r.GetString(1), r.GetString(2), r.GetInt64(3) != 0);
				}
			}
			foreach (var name in names)
			{
				var ti = ReadTable(conn, "main", name);
				(string col, string type, bool rowid) id;
				if (idents.TryGetValue(name, out id))
				{
					var c = ti.Find(id.col);
					if (c != null)
					{
						c.IsIdentity = true;
						c.Nullable = false;
						c.Type = TType.Parse(id.type);
						ti.IdentityColumn = c.Name;
					}
				}
				var obj = cat.Objects.FirstOrDefault(o => o.Type == "U" && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
				// A table without a U row gets an id built from its name's string hash, which .NET
				// randomizes per process, so this id can change between runs, while SQL Server
				// keeps an object's object_id for as long as the object exists.
				ti.ObjectId = obj?.ObjectId ?? (1000000 + (Math.Abs((long)StringComparer.OrdinalIgnoreCase.GetHashCode(name)) % 100000000));
				cat.Tables[name] = ti;
			}
			return cat;
		}

		public static TableInfo ReadTable(SqliteConnection conn, string schema, string name)
		{
			var ti = new TableInfo { Name = name, SqlName = schema == "main" ? Q(name) : schema + "." + Q(name) };
			using (var cmd = conn.CreateCommand())
			{
				cmd.CommandText = $"SELECT \"cid\", \"name\", \"type\", \"notnull\", \"pk\" FROM pragma_table_info(@n, @s)";
				cmd.Parameters.AddWithValue("@n", name);
				cmd.Parameters.AddWithValue("@s", schema);
				using (var r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						string decl = r.IsDBNull(2) ? "" : r.GetString(2);
						ti.Columns.Add(new ColumnInfo
						{
							Ordinal = (int)r.GetInt64(0),
							Name = r.GetString(1),
							Type = SqliteDeclToType(decl),
							Nullable = r.GetInt64(3) == 0,
							IsPrimaryKey = r.GetInt64(4) != 0,
						});
					}
				}
			}
			return ti;
		}

		static TType SqliteDeclToType(string decl)
		{
			if (string.IsNullOrEmpty(decl))
				return null;
			switch (decl.ToUpperInvariant())
			{
				case "INTEGER": return TType.BigInt;
				case "TEXT": return TType.NVarCharMax;
				case "BLOB": return TType.VarBinaryMax;
				case "REAL": return TType.Float;
				case "NUMERIC": return TType.Decimal38;
			}
			return TType.Parse(decl);
		}

		public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

		public TableInfo FindTable(string name)
		{
			TableInfo t;
			return Tables.TryGetValue(name, out t) ? t : null;
		}

		public ObjectInfo FindObject(string name, string type = null) =>
			Objects.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase) && (type == null || o.Type == type));

		/// <summary>OBJECT_ID for a name like "dbo.T", "[dbo].[T]" or "T".</summary>
		public long? ObjectId(string fullName)
		{
			if (fullName == null)
				return null;
			// Only the last name part is used, so a schema or database prefix is ignored and "x.T"
			// finds T, while SQL Server's OBJECT_ID looks only in the named schema and gives NULL
			// when the object is not there.
			string name = LastPart(fullName);
			// Rows of every type are searched, index (IX) rows included, whereas SQL Server's
			// OBJECT_ID never finds an index, since indexes are not schema-scoped objects.
			var o = Objects.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
			if (o != null)
				return o.ObjectId;
			return FindTable(name)?.ObjectId;
		}

		public static string LastPart(string fullName)
		{
			var parts = SplitName(fullName);
			return parts.Count == 0 ? fullName : parts[parts.Count - 1];
		}

		public static List<string> SplitName(string fullName)
		{
			var parts = new List<string>();
			int i = 0;
			var cur = new System.Text.StringBuilder();
			while (i < fullName.Length)
			{
				char c = fullName[i];
				if (c == '[')
				{
					int j = fullName.IndexOf(']', i + 1);
					while (j >= 0 && j + 1 < fullName.Length && fullName[j + 1] == ']')
						j = fullName.IndexOf(']', j + 2);
					if (j < 0)
						j = fullName.Length;
					cur.Append(fullName.Substring(i + 1, j - i - 1).Replace("]]", "]"));
					i = j + 1;
				}
				else if (c == '"')
				{
					int j = fullName.IndexOf('"', i + 1);
					if (j < 0)
						j = fullName.Length;
					cur.Append(fullName.Substring(i + 1, j - i - 1));
					i = j + 1;
				}
				else if (c == '.')
				{
					parts.Add(cur.ToString().Trim());
					cur.Clear();
					i++;
				}
				else
				{
					cur.Append(c);
					i++;
				}
			}
			parts.Add(cur.ToString().Trim());
			return parts;
		}

		/// <summary>The columns of a table type (CREATE TYPE ... AS TABLE), from its stored definition
		/// ("name\ttype\tnullable" lines).</summary>
		public List<ColumnInfo> TableTypeColumns(string typeName)
		{
			var o = FindObject(LastPart(typeName), "TT");
			if (o == null || o.Definition == null)
				return null;
			var cols = new List<ColumnInfo>();
			foreach (var line in o.Definition.Split('\n'))
			{
				if (line.Length == 0)
					continue;
				var f = line.Split('\t');
				cols.Add(new ColumnInfo { Name = f[0], Type = TType.Parse(f[1]), Nullable = f.Length < 3 || f[2] != "0", Ordinal = cols.Count });
			}
			return cols;
		}
	}
}
