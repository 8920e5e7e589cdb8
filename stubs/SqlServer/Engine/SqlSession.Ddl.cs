// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// DDL (tables, table types, indexes, triggers) and the sys.indexes view.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
	internal sealed partial class SqlSession
	{
		/// <summary>Runs a DDL statement; false when the statement is not DDL known here.</summary>
		bool ExecDdl(TSqlStatement st)
		{
			switch (st)
			{
				case CreateTableStatement s:
					CreateTable(s);
					return true;
				case CreateTypeTableStatement s:
				{
					string name = s.Name.BaseIdentifier.Value;
					if (m_Catalog.FindObject(name, "TT") != null)
						throw new SqlErrorException(219, $"The type '{name}' already exists, or you do not have permission to create it.");
					var cols = TableDefinitionColumns(s.Definition);
					string def = string.Join("\n", cols.Select(c => c.Name + "\t" + c.Type + "\t" + (c.Nullable ? "1" : "0")));
					RegisterObject(name, "TT", null, def);
					SchemaChanged();
					return true;
				}
				case CreateIndexStatement s:
					CreateIndex(s);
					return true;
				case TriggerStatementBody s:
				{
					string name = s.Name.BaseIdentifier.Value;
					string table = s.TriggerObject?.Name?.BaseIdentifier?.Value;
					// A trigger ON DATABASE or ON ALL SERVER throws NotSupported here, while SQL
					// Server creates it.
					if (table == null || s.TriggerObject.TriggerScope != TriggerScope.Normal)
						throw NotSupported(st, "database or server triggers");
					if (m_Catalog.FindTable(table) == null)
						throw new SqlErrorException(8197, $"The object 'dbo.{table}' does not exist or is invalid for this operation.");
					var existing = m_Catalog.FindObject(name, "TR");
					if (s is CreateTriggerStatement && existing != null)
						throw new SqlErrorException(2714, $"There is already an object named '{name}' in the database.");
					string def = FullText(s);
					if (existing != null)
						Exec($"UPDATE \"{Catalog.MetaObjects}\" SET \"definition\" = @d, \"parent\" = @p WHERE \"object_id\" = @id", ("@d", def), ("@p", table), ("@id", existing.ObjectId));
					else
						RegisterObject(name, "TR", table, def);
					SchemaChanged();
					return true;
				}
				case AlterTableDropTableElementStatement s:
					AlterTableDropConstraints(s);
					return true;
				// CHECK/NOCHECK CONSTRAINT and every ALTER INDEX form, DISABLE included, change
				// nothing here, while SQL Server switches constraint checking or the index state.
				case AlterTableConstraintModificationStatement _:
				case AlterIndexStatement _:
					// NOCHECK / CHECK CONSTRAINT, index maintenance: nothing to do on SQLite.
					return true;
				case EnableDisableTriggerStatement s:
				{
					string table = s.TriggerObject?.Name?.BaseIdentifier?.Value;
					SetTriggersEnabled(table, s.All ? null : s.TriggerNames.Select(n => n.BaseIdentifier.Value).ToList(), s.TriggerEnforcement == TriggerEnforcement.Enable);
					return true;
				}
				case TruncateTableStatement s:
				{
					string name = s.TableName.BaseIdentifier.Value;
					var t = m_Catalog.FindTable(name);
					if (t == null)
						throw new SqlErrorException(4701, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.");
					// This is a plain DELETE, and foreign keys are never enforced, so it also
					// empties a table that other tables reference, which SQL Server's TRUNCATE
					// refuses.
					Exec("DELETE FROM " + t.SqlName);
					if (t.IdentityColumn != null)
						TryExec($"DELETE FROM sqlite_sequence WHERE \"name\" = '{t.Name.Replace("'", "''")}'");
					return true;
				}
				default:
					return false;
			}
		}

		static string FullText(TSqlFragment f)
		{
			var sb = new StringBuilder();
			for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
				sb.Append(f.ScriptTokenStream[i].Text);
			return sb.ToString();
		}

		void RegisterObject(string name, string type, string parent, string definition)
		{
			Exec($"INSERT INTO \"{Catalog.MetaObjects}\" (\"name\", \"type\", \"parent\", \"definition\", \"create_date\") VALUES (@n, @t, @p, @d, @c)",
				("@n", name), ("@t", type), ("@p", parent), ("@d", definition), ("@c", Values.FormatDate(DateTime.Now)));
		}

		void SetTriggersEnabled(string table, List<string> names, bool enable)
		{
			if (names == null)
				Exec($"UPDATE \"{Catalog.MetaObjects}\" SET \"enabled\" = @e WHERE \"type\" = 'TR' AND \"parent\" = @p", ("@e", enable ? 1 : 0), ("@p", table));
			else
			{
				foreach (var n in names)
					Exec($"UPDATE \"{Catalog.MetaObjects}\" SET \"enabled\" = @e WHERE \"type\" = 'TR' AND \"name\" = @n", ("@e", enable ? 1 : 0), ("@n", n));
			}
			SchemaChanged();
		}

		static string IndexSqlName(string table, string index) => table + "__" + index;

		// ------------------------------------------------------------ CREATE TABLE

		/// <summary>Columns of a table variable or table type.</summary>
		List<ColumnInfo> TableDefinitionColumns(TableDefinition def)
		{
			var cols = new List<ColumnInfo>();
			foreach (var cd in def.ColumnDefinitions)
			{
				var t = cd.DataType != null ? TType.FromDataType(cd.DataType) : TType.NVarCharMax;
				bool nullable = !cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
				cols.Add(new ColumnInfo { Name = cd.ColumnIdentifier.Value, Type = t, Nullable = nullable, Ordinal = cols.Count });
			}
			return cols;
		}

		static long LiteralLong(ScalarExpression e, long dflt)
		{
			if (e == null)
				return dflt;
			string s = SqlTranslator.Text(e).Replace("(", "").Replace(")", "").Trim();
			long v;
			return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : dflt;
		}

		string ColumnSql(ColumnDefinition cd, bool rowidIdentity, bool isPk, List<(string name, string type)> constraints)
		{
			string name = cd.ColumnIdentifier.Value;
			if (cd.ComputedColumnExpression != null || cd.Collation != null)
				throw NotSupported(cd, "computed columns or column collations");
			var type = TType.FromDataType(cd.DataType);
			if (rowidIdentity)
				return Catalog.Q(name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
			var sb = new StringBuilder(Catalog.Q(name) + " " + Catalog.Q(type.ToString()));
			if (type.NoCase)
				sb.Append(" COLLATE NOCASE");
			if (isPk || cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable))
				sb.Append(" NOT NULL");
			var dc = cd.DefaultConstraint;
			if (dc != null)
			{
				var tr = new SqlTranslator(this);
				TType dt;
				string e = tr.Expr(dc.Expression, new Scope(null), out dt);
				if (tr.Parameters.Count > 0)
					throw NotSupported(dc, "this DEFAULT expression");
				sb.Append(" DEFAULT (" + Coerce(e, dt, type) + ")");
				if (dc.ConstraintIdentifier != null)
					constraints.Add((dc.ConstraintIdentifier.Value, "D"));
			}
			if (cd.Constraints.Any(c => c is UniqueConstraintDefinition u ? !u.IsPrimaryKey : !(c is NullableConstraintDefinition)))
				throw NotSupported(cd, "column constraints other than PRIMARY KEY and NULL / NOT NULL");
			return sb.ToString();
		}

		void CreateTable(CreateTableStatement s)
		{
			if (s.SelectStatement != null || s.AsEdge || s.AsNode || s.AsFileTable)
				throw NotSupported(s, "this CREATE TABLE form");
			string name = s.SchemaObjectName.BaseIdentifier.Value;
			// Temporary #tables throw NotSupported here, while SQL Server creates them in tempdb.
			if (name.StartsWith("#"))
				throw NotSupported(s, "temporary tables");
			if (m_Catalog.FindTable(name) != null || m_Catalog.FindObject(name) != null)
				throw new SqlErrorException(2714, $"There is already an object named '{name}' in the database.");
			var def = s.Definition;
			if (def.Indexes.Count > 0)
				throw NotSupported(s, "inline indexes");
			var pkCols = new List<string>();
			string pkName = null;
			foreach (var cd in def.ColumnDefinitions)
			{
				var pk = cd.Constraints.OfType<UniqueConstraintDefinition>().FirstOrDefault(u => u.IsPrimaryKey);
				if (pk != null)
				{
					pkCols.Add(cd.ColumnIdentifier.Value);
					pkName = pk.ConstraintIdentifier?.Value;
				}
			}
			var tablePk = def.TableConstraints.OfType<UniqueConstraintDefinition>().FirstOrDefault(u => u.IsPrimaryKey);
			if (tablePk != null)
			{
				pkCols.AddRange(tablePk.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers.Last().Value));
				pkName = tablePk.ConstraintIdentifier?.Value;
			}
			// Only an integer IDENTITY(1,1) that is the whole primary key passes here, while SQL
			// Server allows any seed and increment and identity columns outside the key.
			var identCol = def.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null);
			// An IDENTITY(1,1) key becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT.
			if (identCol != null && !(pkCols.Count == 1 && string.Equals(pkCols[0], identCol.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase)
				&& TType.FromDataType(identCol.DataType).IsInteger
				&& LiteralLong(identCol.IdentityOptions.IdentitySeed, 1) == 1 && LiteralLong(identCol.IdentityOptions.IdentityIncrement, 1) == 1))
				throw NotSupported(identCol, "an IDENTITY other than an IDENTITY(1,1) primary key");
			var constraints = new List<(string name, string type)>();
			var parts = new List<string>();
			foreach (var cd in def.ColumnDefinitions)
			{
				bool isIdent = cd == identCol;
				bool isPk = pkCols.Any(p => string.Equals(p, cd.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase));
				parts.Add(ColumnSql(cd, isIdent, isPk && !isIdent, constraints));
			}
			if (pkCols.Count > 0 && identCol == null)
				parts.Add("PRIMARY KEY (" + string.Join(", ", pkCols.Select(Catalog.Q)) + ")");
			if (pkCols.Count > 0)
				constraints.Add((pkName ?? "PK__" + name, "PK"));
			foreach (var c in def.TableConstraints)
			{
				switch (c)
				{
					case UniqueConstraintDefinition u when u.IsPrimaryKey:
						break;
					case ForeignKeyConstraintDefinition fk:
						// Foreign keys are recorded, not enforced.
						constraints.Add((fk.ConstraintIdentifier?.Value ?? "FK__" + name + "_" + constraints.Count, "F"));
						break;
					default:
						throw NotSupported(c, "this table constraint");
				}
			}
			Exec("CREATE TABLE " + Catalog.Q(name) + " (" + string.Join(", ", parts) + ")");
			RegisterObject(name, "U", null, null);
			foreach (var (cn, ct) in constraints)
				RegisterObject(cn, ct, name, null);
			if (identCol != null)
			{
				Exec($"INSERT INTO \"{Catalog.MetaIdentity}\" (\"tbl\", \"col\", \"sqltype\", \"seed\", \"incr\", \"last\", \"is_rowid\") VALUES (@t, @c, @ty, 1, 1, 0, 1)",
					("@t", name), ("@c", identCol.ColumnIdentifier.Value), ("@ty", TType.FromDataType(identCol.DataType).ToString()));
			}
			SchemaChanged();
		}

		void CreateIndex(CreateIndexStatement s)
		{
			string table = s.OnName.BaseIdentifier.Value;
			string index = s.Name.Value;
			if (s.FilterPredicate != null)
				throw NotSupported(s, "filtered indexes");
			TableInfo t = m_Catalog.FindTable(table);
			if (t == null)
				throw new SqlErrorException(1088, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
			if (m_Catalog.Objects.Any(o => o.Type == "IX" && string.Equals(o.Name, index, StringComparison.OrdinalIgnoreCase) && string.Equals(o.Parent, table, StringComparison.OrdinalIgnoreCase)))
				throw new SqlErrorException(1913, $"The operation failed because an index or statistics with name '{index}' already exists on table 'dbo.{table}'.");
			// INCLUDE columns and CLUSTERED are ignored, so every index is a plain SQLite index on
			// its key columns, unlike in SQL Server.
			string cols = string.Join(", ", s.Columns.Select(c => Catalog.Q(c.Column.MultiPartIdentifier.Identifiers.Last().Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")));
			Exec("CREATE " + (s.Unique ? "UNIQUE " : "") + "INDEX " + Catalog.Q(IndexSqlName(t.Name, index)) + " ON " + Catalog.Q(t.Name) + " (" + cols + ")");
			RegisterObject(index, "IX", table, s.Unique ? "unique" : null);
			SchemaChanged();
		}

		/// <summary>ALTER TABLE ... DROP CONSTRAINT: the constraints are only recorded here.</summary>
		void AlterTableDropConstraints(AlterTableDropTableElementStatement s)
		{
			string table = s.SchemaObjectName.BaseIdentifier.Value;
			if (m_Catalog.FindTable(table) == null)
				throw new SqlErrorException(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
			foreach (var e in s.AlterTableDropTableElements)
			{
				if (e.TableElementType != TableElementType.Constraint && e.TableElementType != TableElementType.NotSpecified)
					throw NotSupported(e, "dropping columns or indexes");
				// An unknown name, or the name of a PRIMARY KEY constraint, removes nothing and
				// raises no error, while SQL Server raises an error for an unknown constraint and
				// drops a primary key.
				Exec($"DELETE FROM \"{Catalog.MetaObjects}\" WHERE \"name\" = @n AND \"parent\" = @p AND \"type\" IN ('F', 'D')", ("@n", e.Name.Value), ("@p", table));
			}
			SchemaChanged();
		}

		// ------------------------------------------------------------ sys views

		/// <summary>The sys views the project reads (sys.indexes, joined to dm_db_index_physical_stats
		/// by SqlProcessor.IndexCleanup): SQLite views in the main schema (named _tsql_sys_...), made
		/// once per engine (create = true) and described to each session.</summary>
		internal static Dictionary<string, TableInfo> SystemViews(SqliteConnection conn, bool create)
		{
			var views = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
			Action<string, string, (string, TType)[]> AddSystemView = (fullName, sql, cols) =>
			{
				string viewName = "_tsql_sys_" + fullName.Replace('.', '_');
				if (create)
				{
					Catalog.Exec(conn, "DROP VIEW IF EXISTS " + Catalog.Q(viewName));
					Catalog.Exec(conn, "CREATE VIEW " + Catalog.Q(viewName) + " AS " + sql);
				}
				var ti = new TableInfo { Name = fullName, SqlName = Catalog.Q(viewName) };
				foreach (var (n, t) in cols)
					ti.Columns.Add(new ColumnInfo { Name = n, Type = t, Ordinal = ti.Columns.Count });
				views[fullName.ToLowerInvariant()] = ti;
			};
			string o = $"\"{Catalog.MetaObjects}\"";
			var nv = new TType("nvarchar", 128);
			var v60 = new TType("nvarchar", 60);
			var tiny = new TType("tinyint");
			string parentId = $"ifnull((SELECT p.\"object_id\" FROM {o} p WHERE p.\"name\" = o.\"parent\" AND p.\"type\" IN ('U', 'V')), 0)";
			// Every PK and IX appears as nonclustered (type 2) with its metadata object_id as
			// index_id, and tables get no heap row; in SQL Server each table has index_id 0 (heap)
			// or 1 (clustered index, which a primary key is by default).
			AddSystemView("sys.indexes", $"SELECT {parentId} AS \"object_id\", o.\"name\" AS \"name\", o.\"object_id\" AS \"index_id\", 2 AS \"type\", 'NONCLUSTERED' AS \"type_desc\", CASE WHEN o.\"type\" IN ('PK', 'UQ') OR o.\"definition\" = 'unique' THEN 1 ELSE 0 END AS \"is_unique\", CASE WHEN o.\"type\" = 'PK' THEN 1 ELSE 0 END AS \"is_primary_key\", 0 AS \"is_disabled\" FROM {o} o WHERE o.\"type\" IN ('IX', 'PK', 'UQ')",
				new[] { ("object_id", TType.Int), ("name", nv), ("index_id", TType.Int), ("type", tiny), ("type_desc", v60), ("is_unique", TType.Bit), ("is_primary_key", TType.Bit), ("is_disabled", TType.Bit) });
			return views;
		}
	}
}
