// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// DDL (tables, table types, indexes, triggers, procedures, views) and the sys.indexes view.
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
		bool ExecDdl(TSqlStatement st, Frame f)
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
				case CreateTypeUddtStatement _:
					throw NotSupported(st, "alias types (CREATE TYPE ... FROM)");
				case CreateIndexStatement s:
					CreateIndex(s);
					return true;
				case TriggerStatementBody s:
				{
					string name = s.Name.BaseIdentifier.Value;
					string table = s.TriggerObject?.Name?.BaseIdentifier?.Value;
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
				case ProcedureStatementBody s:
				{
					string name = s.ProcedureReference.Name.BaseIdentifier.Value;
					StoreModule(name, "P", s is CreateProcedureStatement, FullText(s));
					return true;
				}
				case FunctionStatementBody s:
				{
					string name = s.Name.BaseIdentifier.Value;
					StoreModule(name, "FN", s is CreateFunctionStatement, FullText(s));
					return true;
				}
				case ViewStatementBody s:
					CreateView(s);
					return true;
				case AlterTableAddTableElementStatement s:
					AlterTableAdd(s);
					return true;
				case AlterTableDropTableElementStatement s:
					AlterTableDrop(s);
					return true;
				case AlterTableConstraintModificationStatement _:
				case AlterTableSetStatement _:
				case AlterTableRebuildStatement _:
				case AlterIndexStatement _:
					// NOCHECK / CHECK CONSTRAINT, table options, index maintenance: nothing to do on SQLite.
					return true;
				case AlterTableTriggerModificationStatement s:
				{
					string table = s.SchemaObjectName.BaseIdentifier.Value;
					SetTriggersEnabled(table, s.All ? null : s.TriggerNames.Select(n => n.Value).ToList(), s.TriggerEnforcement == TriggerEnforcement.Enable);
					return true;
				}
				case EnableDisableTriggerStatement s:
				{
					string table = s.TriggerObject?.Name?.BaseIdentifier?.Value;
					SetTriggersEnabled(table, s.All ? null : s.TriggerNames.Select(n => n.BaseIdentifier.Value).ToList(), s.TriggerEnforcement == TriggerEnforcement.Enable);
					return true;
				}
				case AlterTableAlterColumnStatement s:
					throw NotSupported(s, "ALTER TABLE ... ALTER COLUMN");
				case TruncateTableStatement s:
				{
					string name = s.TableName.BaseIdentifier.Value;
					var t = name.StartsWith("#") ? FindTempTable(name) : m_Catalog.FindTable(name);
					if (t == null)
						throw new SqlErrorException(4701, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.");
					Exec("DELETE FROM " + t.SqlName);
					if (t.IdentityColumn != null)
					{
						TryExec($"DELETE FROM sqlite_sequence WHERE \"name\" = '{t.Name.Replace("'", "''")}'");
						Exec($"UPDATE \"{Catalog.MetaIdentity}\" SET \"last\" = \"seed\" - \"incr\" WHERE \"tbl\" = @t", ("@t", t.Name));
					}
					return true;
				}
				case DropTableStatement s:
					foreach (var o in s.Objects)
						DropTable(o.BaseIdentifier.Value, s.IsIfExists);
					return true;
				case DropViewStatement s:
					foreach (var o in s.Objects)
					{
						var t = m_Catalog.FindTable(o.BaseIdentifier.Value);
						if (t == null || !t.IsView)
						{
							if (s.IsIfExists)
								continue;
							throw new SqlErrorException(3701, $"Cannot drop the view '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.");
						}
						Exec("DROP VIEW " + t.SqlName);
						DeleteObjects(t.Name, "V");
					}
					SchemaChanged();
					return true;
				case DropTriggerStatement s:
					DropModules(s.Objects, "TR", s.IsIfExists, "trigger");
					return true;
				case DropProcedureStatement s:
					DropModules(s.Objects, "P", s.IsIfExists, "procedure");
					return true;
				case DropFunctionStatement s:
					DropModules(s.Objects, "FN", s.IsIfExists, "function");
					return true;
				case DropTypeStatement s:
				{
					string name = s.Name.BaseIdentifier.Value;
					if (m_Catalog.FindObject(name, "TT") == null)
					{
						if (s.IsIfExists)
							return true;
						throw new SqlErrorException(218, $"Cannot find the type '{name}', because it does not exist or you do not have permission.");
					}
					DeleteObjects(name, "TT");
					SchemaChanged();
					return true;
				}
				case DropIndexStatement s:
					foreach (var c in s.DropIndexClauses)
					{
						string index, table;
						if (c is DropIndexClause dc)
						{
							index = dc.Index.Value;
							table = dc.Object.BaseIdentifier.Value;
						}
						else if (c is BackwardsCompatibleDropIndexClause bc)
						{
							index = bc.Index.ChildIdentifier?.Value ?? bc.Index.BaseIdentifier.Value;
							table = bc.Index.ChildIdentifier != null ? bc.Index.BaseIdentifier.Value : null;
						}
						else
							throw NotSupported(c, "this DROP INDEX form");
						var o = m_Catalog.Objects.FirstOrDefault(x => x.Type == "IX" && string.Equals(x.Name, index, StringComparison.OrdinalIgnoreCase) && (table == null || string.Equals(x.Parent, table, StringComparison.OrdinalIgnoreCase)));
						if (o == null)
						{
							if (s.IsIfExists)
								continue;
							throw new SqlErrorException(3701, $"Cannot drop the index '{table}.{index}', because it does not exist or you do not have permission.");
						}
						Exec("DROP INDEX IF EXISTS " + Catalog.Q(IndexSqlName(o.Parent, o.Name)));
						Exec($"DELETE FROM \"{Catalog.MetaObjects}\" WHERE \"object_id\" = @id", ("@id", o.ObjectId));
					}
					SchemaChanged();
					return true;
				case CreateSchemaStatement _:
				case DropSchemaStatement _:
				case CreateDatabaseStatement _:
				case AlterDatabaseStatement _:
				case SetIdentityInsertStatement _:
					return true;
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

		void DeleteObjects(string name, string type)
		{
			Exec($"DELETE FROM \"{Catalog.MetaObjects}\" WHERE \"name\" = @n AND \"type\" = @t", ("@n", name), ("@t", type));
		}

		void StoreModule(string name, string type, bool create, string definition)
		{
			var existing = m_Catalog.FindObject(name, type);
			if (create && existing != null)
				throw new SqlErrorException(2714, $"There is already an object named '{name}' in the database.");
			if (existing != null)
				Exec($"UPDATE \"{Catalog.MetaObjects}\" SET \"definition\" = @d WHERE \"object_id\" = @id", ("@d", definition), ("@id", existing.ObjectId));
			else
				RegisterObject(name, type, null, definition);
			SchemaChanged();
		}

		void DropModules(IList<SchemaObjectName> names, string type, bool ifExists, string what)
		{
			foreach (var o in names)
			{
				string name = o.BaseIdentifier.Value;
				if (m_Catalog.FindObject(name, type) == null)
				{
					if (ifExists)
						continue;
					throw new SqlErrorException(3701, $"Cannot drop the {what} '{name}', because it does not exist or you do not have permission.");
				}
				DeleteObjects(name, type);
			}
			SchemaChanged();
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

		string ColumnSql(ColumnDefinition cd, bool rowidIdentity, bool isPk, bool identity, List<(string name, string type)> constraints)
		{
			string name = cd.ColumnIdentifier.Value;
			var tr = new SqlTranslator(this);
			if (cd.ComputedColumnExpression != null)
			{
				TType ct;
				string e = tr.Expr(cd.ComputedColumnExpression, new Scope(null), out ct);
				if (tr.Parameters.Count > 0)
					throw NotSupported(cd, "this computed column");
				return Catalog.Q(name) + " " + Catalog.Q((ct ?? TType.NVarCharMax).ToString()) + " GENERATED ALWAYS AS (" + e + ") VIRTUAL";
			}
			var type = TType.FromDataType(cd.DataType);
			if (rowidIdentity)
				return Catalog.Q(name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
			var sb = new StringBuilder(Catalog.Q(name) + " " + Catalog.Q(type.ToString()));
			if (cd.Collation != null)
			{
				string coll = cd.Collation.Value;
				sb.Append(coll.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0 || coll.IndexOf("BIN", StringComparison.OrdinalIgnoreCase) >= 0 ? " COLLATE BINARY" : " COLLATE NOCASE");
			}
			else if (type.NoCase)
				sb.Append(" COLLATE NOCASE");
			bool notNull = isPk || cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
			if (notNull && !identity)
				sb.Append(" NOT NULL");
			var dc = cd.DefaultConstraint;
			if (dc != null)
			{
				TType dt;
				string e = tr.Expr(dc.Expression, new Scope(null), out dt);
				if (tr.Parameters.Count > 0)
					throw NotSupported(dc, "this DEFAULT expression");
				sb.Append(" DEFAULT (" + Coerce(e, dt, type) + ")");
				if (dc.ConstraintIdentifier != null)
					constraints.Add((dc.ConstraintIdentifier.Value, "D"));
			}
			foreach (var c in cd.Constraints)
			{
				switch (c)
				{
					case UniqueConstraintDefinition u when !u.IsPrimaryKey:
						sb.Append(" UNIQUE");
						constraints.Add((u.ConstraintIdentifier?.Value ?? "UQ__" + name, "UQ"));
						break;
					case ForeignKeyConstraintDefinition fk:
						constraints.Add((fk.ConstraintIdentifier?.Value ?? "FK__" + name, "F"));
						break;
					case CheckConstraintDefinition ck:
						constraints.Add((ck.ConstraintIdentifier?.Value ?? "CK__" + name, "C"));
						break;
				}
			}
			return sb.ToString();
		}

		void CreateTable(CreateTableStatement s)
		{
			if (s.SelectStatement != null || s.AsEdge || s.AsNode || s.AsFileTable)
				throw NotSupported(s, "this CREATE TABLE form");
			string name = s.SchemaObjectName.BaseIdentifier.Value;
			bool temp = name.StartsWith("#");
			if (temp ? FindTempTable(name) != null : (m_Catalog.FindTable(name) != null || m_Catalog.FindObject(name) != null))
				throw new SqlErrorException(2714, $"There is already an object named '{name}' in the database.");
			var def = s.Definition;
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
			var identCol = def.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null);
			// An IDENTITY(1,1) key becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT; any other
			// identity is filled by an AFTER INSERT trigger from the counter in _tsql_identity.
			bool rowidIdentity = identCol != null && pkCols.Count == 1 && string.Equals(pkCols[0], identCol.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase)
				&& TType.FromDataType(identCol.DataType) is TType it && (it.IsInteger || it.IsDecimal)
				&& LiteralLong(identCol.IdentityOptions.IdentitySeed, 1) == 1 && LiteralLong(identCol.IdentityOptions.IdentityIncrement, 1) == 1;
			var constraints = new List<(string name, string type)>();
			var parts = new List<string>();
			foreach (var cd in def.ColumnDefinitions)
			{
				bool isIdent = cd == identCol;
				bool isPk = pkCols.Any(p => string.Equals(p, cd.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase));
				parts.Add(ColumnSql(cd, isIdent && rowidIdentity, isPk && !(isIdent && rowidIdentity), isIdent, constraints));
			}
			if (pkCols.Count > 0 && !rowidIdentity)
				parts.Add("PRIMARY KEY (" + string.Join(", ", pkCols.Select(Catalog.Q)) + ")");
			if (pkCols.Count > 0)
				constraints.Add((pkName ?? "PK__" + name, "PK"));
			foreach (var c in def.TableConstraints)
			{
				switch (c)
				{
					case UniqueConstraintDefinition u when !u.IsPrimaryKey:
						parts.Add("UNIQUE (" + string.Join(", ", u.Columns.Select(x => Catalog.Q(x.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
						constraints.Add((u.ConstraintIdentifier?.Value ?? "UQ__" + name + "_" + constraints.Count, "UQ"));
						break;
					case ForeignKeyConstraintDefinition fk:
						constraints.Add((fk.ConstraintIdentifier?.Value ?? "FK__" + name + "_" + constraints.Count, "F"));
						break;
					case CheckConstraintDefinition ck:
						constraints.Add((ck.ConstraintIdentifier?.Value ?? "CK__" + name + "_" + constraints.Count, "C"));
						break;
					case DefaultConstraintDefinition dc:
						constraints.Add((dc.ConstraintIdentifier?.Value ?? "DF__" + name + "_" + constraints.Count, "D"));
						break;
				}
			}
			if (temp)
			{
				Exec("CREATE TEMP TABLE " + Catalog.Q(name) + " (" + string.Join(", ", parts) + ")");
				var ti = Catalog.ReadTable(m_Conn, "temp", name);
				if (identCol != null && rowidIdentity)
				{
					var c = ti.Find(identCol.ColumnIdentifier.Value);
					c.IsIdentity = true;
					c.Type = TType.FromDataType(identCol.DataType);
					ti.IdentityColumn = c.Name;
					ti.IdentityIsRowid = true;
				}
				m_TempTables[name] = ti;
				return;
			}
			Exec("CREATE TABLE " + Catalog.Q(name) + " (" + string.Join(", ", parts) + ")");
			RegisterObject(name, "U", null, null);
			foreach (var (cn, ct) in constraints)
				RegisterObject(cn, ct, name, null);
			if (identCol != null)
			{
				string col = identCol.ColumnIdentifier.Value;
				long seed = LiteralLong(identCol.IdentityOptions.IdentitySeed, 1), incr = LiteralLong(identCol.IdentityOptions.IdentityIncrement, 1);
				Exec($"INSERT INTO \"{Catalog.MetaIdentity}\" (\"tbl\", \"col\", \"sqltype\", \"seed\", \"incr\", \"last\", \"is_rowid\") VALUES (@t, @c, @ty, @s, @i, @l, @r)",
					("@t", name), ("@c", col), ("@ty", TType.FromDataType(identCol.DataType).ToString()), ("@s", seed), ("@i", incr), ("@l", seed - incr), ("@r", rowidIdentity ? 1 : 0));
				if (!rowidIdentity)
				{
					string qt = Catalog.Q(name), qc = Catalog.Q(col), lit = "'" + name.Replace("'", "''") + "'";
					Exec($@"CREATE TRIGGER {Catalog.Q("_tsql_ident_" + name)} AFTER INSERT ON {qt} FOR EACH ROW BEGIN
	UPDATE ""{Catalog.MetaIdentity}"" SET ""last"" = CASE WHEN NEW.{qc} IS NULL THEN ""last"" + ""incr"" ELSE max(""last"", NEW.{qc}) END WHERE ""tbl"" = {lit};
	UPDATE {qt} SET {qc} = (SELECT ""last"" FROM ""{Catalog.MetaIdentity}"" WHERE ""tbl"" = {lit}) WHERE rowid = NEW.rowid AND NEW.{qc} IS NULL;
END");
				}
			}
			foreach (var ix in def.Indexes)
				CreateIndexCore(name, ix.Name.Value, ix.Unique, ix.Columns, ix.FilterPredicate);
			SchemaChanged();
		}

		void DropTable(string name, bool ifExists)
		{
			if (name.StartsWith("#"))
			{
				var tt = FindTempTable(name);
				if (tt == null)
				{
					if (ifExists)
						return;
					throw new SqlErrorException(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
				}
				Exec("DROP TABLE " + tt.SqlName);
				m_TempTables.Remove(name);
				return;
			}
			var t = m_Catalog.FindTable(name);
			if (t == null || t.IsView)
			{
				if (ifExists)
					return;
				throw new SqlErrorException(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
			}
			Exec("DROP TABLE " + t.SqlName);
			Exec($"DELETE FROM \"{Catalog.MetaObjects}\" WHERE (\"name\" = @n AND \"type\" = 'U') OR \"parent\" = @n", ("@n", t.Name));
			Exec($"DELETE FROM \"{Catalog.MetaIdentity}\" WHERE \"tbl\" = @n", ("@n", t.Name));
			SchemaChanged();
		}

		void CreateIndex(CreateIndexStatement s)
		{
			string table = s.OnName.BaseIdentifier.Value;
			CreateIndexCore(table, s.Name.Value, s.Unique, s.Columns, s.FilterPredicate);
			SchemaChanged();
		}

		void CreateIndexCore(string table, string index, bool unique, IList<ColumnWithSortOrder> columns, BooleanExpression filter)
		{
			TableInfo t = table.StartsWith("#") ? FindTempTable(table) : m_Catalog.FindTable(table);
			if (t == null)
				throw new SqlErrorException(1088, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
			if (m_Catalog.Objects.Any(o => o.Type == "IX" && string.Equals(o.Name, index, StringComparison.OrdinalIgnoreCase) && string.Equals(o.Parent, table, StringComparison.OrdinalIgnoreCase)))
				throw new SqlErrorException(1913, $"The operation failed because an index or statistics with name '{index}' already exists on table 'dbo.{table}'.");
			string cols = string.Join(", ", columns.Select(c => Catalog.Q(c.Column.MultiPartIdentifier.Identifiers.Last().Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")));
			string where = "";
			if (filter != null)
			{
				var tr = new SqlTranslator(this);
				var scope = new Scope(null);
				scope.Sources.Add(new Source { Alias = t.Name, SqlAlias = Catalog.Q(t.Name), Columns = t.Columns, Table = t });
				string cond = tr.Bool(filter, scope).Replace(Catalog.Q(t.Name) + ".", "");
				if (tr.Parameters.Count > 0)
					throw new SqlErrorException(40000, "The SQL Server stand-in does not support this index filter.");
				where = " WHERE " + cond;
			}
			string prefix = t.SqlName.StartsWith("temp.") ? "temp." : "";
			Exec("CREATE " + (unique ? "UNIQUE " : "") + "INDEX " + prefix + Catalog.Q(IndexSqlName(t.Name, index)) + " ON " + Catalog.Q(t.Name) + " (" + cols + ")" + where);
			if (!t.SqlName.StartsWith("temp."))
				RegisterObject(index, "IX", table, unique ? "unique" : null);
		}

		void CreateView(ViewStatementBody s)
		{
			string name = s.SchemaObjectName.BaseIdentifier.Value;
			var existing = m_Catalog.FindTable(name);
			if (existing != null)
			{
				if (s is CreateViewStatement)
					throw new SqlErrorException(2714, $"There is already an object named '{name}' in the database.");
				Exec("DROP VIEW IF EXISTS " + Catalog.Q(name));
				DeleteObjects(name, "V");
			}
			var tr = new SqlTranslator(this);
			List<OutCol> cols;
			string sql = tr.SelectStatement(s.SelectStatement, null, out cols);
			if (tr.Parameters.Count > 0)
				throw NotSupported(s, "a view using variables or server values");
			string colList = s.Columns.Count > 0 ? " (" + string.Join(", ", s.Columns.Select(c => Catalog.Q(c.Value))) + ")" : "";
			Exec("CREATE VIEW " + Catalog.Q(name) + colList + " AS " + sql);
			RegisterObject(name, "V", null, FullText(s));
			SchemaChanged();
		}

		void AlterTableAdd(AlterTableAddTableElementStatement s)
		{
			string table = s.SchemaObjectName.BaseIdentifier.Value;
			var t = m_Catalog.FindTable(table);
			if (t == null)
				throw new SqlErrorException(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
			var def = s.Definition;
			var constraints = new List<(string name, string type)>();
			foreach (var cd in def.ColumnDefinitions)
			{
				if (cd.IdentityOptions != null)
					throw NotSupported(cd, "adding an IDENTITY column");
				Exec("ALTER TABLE " + t.SqlName + " ADD COLUMN " + ColumnSql(cd, false, false, false, constraints));
			}
			foreach (var c in def.TableConstraints)
			{
				switch (c)
				{
					case UniqueConstraintDefinition u:
					{
						string cname = u.ConstraintIdentifier?.Value ?? (u.IsPrimaryKey ? "PK__" : "UQ__") + table;
						string cols = string.Join(", ", u.Columns.Select(x => Catalog.Q(x.Column.MultiPartIdentifier.Identifiers.Last().Value)));
						Exec("CREATE UNIQUE INDEX " + Catalog.Q(IndexSqlName(table, cname)) + " ON " + t.SqlName + " (" + cols + ")");
						constraints.Add((cname, u.IsPrimaryKey ? "PK" : "UQ"));
						break;
					}
					case ForeignKeyConstraintDefinition fk:
						constraints.Add((fk.ConstraintIdentifier?.Value ?? "FK__" + table + "_" + constraints.Count, "F"));
						break;
					case CheckConstraintDefinition ck:
						constraints.Add((ck.ConstraintIdentifier?.Value ?? "CK__" + table + "_" + constraints.Count, "C"));
						break;
					case DefaultConstraintDefinition dc:
						// SQLite cannot change a column default afterwards; the constraint is only recorded.
						constraints.Add((dc.ConstraintIdentifier?.Value ?? "DF__" + table + "_" + constraints.Count, "D"));
						break;
				}
			}
			foreach (var (cn, ct) in constraints)
				RegisterObject(cn, ct, table, null);
			SchemaChanged();
		}

		void AlterTableDrop(AlterTableDropTableElementStatement s)
		{
			string table = s.SchemaObjectName.BaseIdentifier.Value;
			var t = m_Catalog.FindTable(table);
			if (t == null)
				throw new SqlErrorException(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
			foreach (var e in s.AlterTableDropTableElements)
			{
				string name = e.Name.Value;
				switch (e.TableElementType)
				{
					case TableElementType.Column:
						if (t.Find(name) == null)
						{
							if (e.IsIfExists)
								continue;
							throw new SqlErrorException(4924, $"ALTER TABLE DROP COLUMN failed because column '{name}' does not exist in table '{table}'.");
						}
						Exec("ALTER TABLE " + t.SqlName + " DROP COLUMN " + Catalog.Q(name));
						break;
					case TableElementType.Index:
						Exec("DROP INDEX IF EXISTS " + Catalog.Q(IndexSqlName(table, name)));
						Exec($"DELETE FROM \"{Catalog.MetaObjects}\" WHERE \"name\" = @n AND \"parent\" = @p", ("@n", name), ("@p", table));
						break;
					default:
						// A constraint: foreign keys, checks and defaults are not enforced here; a unique
						// constraint added by ALTER TABLE has an index that goes with it.
						Exec("DROP INDEX IF EXISTS " + Catalog.Q(IndexSqlName(table, name)));
						Exec($"DELETE FROM \"{Catalog.MetaObjects}\" WHERE \"name\" = @n AND \"parent\" = @p AND \"type\" IN ('PK', 'UQ', 'F', 'C', 'D')", ("@n", name), ("@p", table));
						break;
				}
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
				var ti = new TableInfo { Name = fullName, SqlName = Catalog.Q(viewName), IsView = true };
				foreach (var (n, t) in cols)
					ti.Columns.Add(new ColumnInfo { Name = n, Type = t, Ordinal = ti.Columns.Count });
				views[fullName.ToLowerInvariant()] = ti;
			};
			string o = $"\"{Catalog.MetaObjects}\"";
			var nv = new TType("nvarchar", 128);
			var v60 = new TType("nvarchar", 60);
			var tiny = new TType("tinyint");
			string parentId = $"ifnull((SELECT p.\"object_id\" FROM {o} p WHERE p.\"name\" = o.\"parent\" AND p.\"type\" IN ('U', 'V')), 0)";
			AddSystemView("sys.indexes", $"SELECT {parentId} AS \"object_id\", o.\"name\" AS \"name\", o.\"object_id\" AS \"index_id\", 2 AS \"type\", 'NONCLUSTERED' AS \"type_desc\", CASE WHEN o.\"type\" IN ('PK', 'UQ') OR o.\"definition\" = 'unique' THEN 1 ELSE 0 END AS \"is_unique\", CASE WHEN o.\"type\" = 'PK' THEN 1 ELSE 0 END AS \"is_primary_key\", 0 AS \"is_disabled\" FROM {o} o WHERE o.\"type\" IN ('IX', 'PK', 'UQ')",
				new[] { ("object_id", TType.Int), ("name", nv), ("index_id", TType.Int), ("type", tiny), ("type_desc", v60), ("is_unique", TType.Bit), ("is_primary_key", TType.Bit), ("is_disabled", TType.Bit) });
			return views;
		}
	}
}
