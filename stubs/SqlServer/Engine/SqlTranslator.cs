// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// turns ScriptDom T-SQL queries and expressions into SQLite SQL, inferring the T-SQL type of each
// expression so that result columns keep their T-SQL types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
	/// <summary>A column of a translated query.</summary>
	internal sealed class OutCol
	{
		public string Name;
		public TType Type;
		public bool Nullable = true;
		/// <summary>For SELECT @v = expr: the variable assigned.</summary>
		public string AssignTo;
	}

	/// <summary>A table visible in a FROM scope.</summary>
	internal sealed class Source
	{
		public string Alias;
		public string SqlAlias;
		public List<ColumnInfo> Columns;
		public TableInfo Table;
	}

	internal sealed class Scope
	{
		public readonly Scope Parent;
		public readonly List<Source> Sources = new List<Source>();
		public Dictionary<string, TableInfo> Ctes;

		public Scope(Scope parent) { Parent = parent; }

		public TableInfo FindCte(string name)
		{
			for (var s = this; s != null; s = s.Parent)
			{
				TableInfo t;
				if (s.Ctes != null && s.Ctes.TryGetValue(name, out t))
					return t;
			}
			return null;
		}
	}

	/// <summary>A T-SQL variable of the running batch.</summary>
	internal sealed class Variable
	{
		public string Name;
		public TType Type;
		public object Value;
		/// <summary>For a table variable or table-valued parameter: the temp table holding its rows.</summary>
		public TableInfo Table;
	}

	/// <summary>What the translator asks of the running session.</summary>
	internal interface ITranslationContext
	{
		Catalog Catalog { get; }
		Variable FindVariable(string name);
		TableInfo FindPseudoTable(string name);
		TableInfo FindSystemView(string schema, string name);
		object GlobalValue(string name, out TType type);
	}

	internal sealed class SqlTranslator
	{
		readonly ITranslationContext m_Ctx;
		/// <summary>SQLite parameter name → storage value.</summary>
		public readonly Dictionary<string, object> Parameters = new Dictionary<string, object>();
		int m_ParamCounter;

		public SqlTranslator(ITranslationContext ctx) { m_Ctx = ctx; }

		public static string Q(string name) => Catalog.Q(name);

		static SqlErrorException NotSupported(TSqlFragment f, string what) =>
			new SqlErrorException(40000, $"The SQL Server stand-in does not support {what} (line {f?.StartLine}): {Text(f)}");

		public static string Text(TSqlFragment f)
		{
			if (f == null || f.ScriptTokenStream == null || f.FirstTokenIndex < 0)
				return "";
			var sb = new StringBuilder();
			for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex && i < f.ScriptTokenStream.Count; i++)
				sb.Append(f.ScriptTokenStream[i].Text);
			string s = sb.ToString();
			return s.Length > 200 ? s.Substring(0, 200) + "..." : s;
		}

		/// <summary>Binds a constant value as a parameter and returns its placeholder.</summary>
		public string Bind(object storageValue)
		{
			string n = "@__k" + (m_ParamCounter++).ToString(CultureInfo.InvariantCulture);
			Parameters[n] = storageValue ?? DBNull.Value;
			return n;
		}

		string BindVariable(Variable v)
		{
			var sb = new StringBuilder("@v_");
			foreach (char c in v.Name.TrimStart('@').ToLowerInvariant())
				sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c.ToString() : c == '_' ? "_" : "x" + ((int)c).ToString("x"));
			string n = sb.ToString();
			Parameters[n] = Values.ToStorage(v.Value);
			return n;
		}

		// ---------------------------------------------------------------- queries

		/// <summary>Translates a whole SELECT statement (with its CTEs).</summary>
		public string SelectStatement(SelectStatement s, Scope outer, out List<OutCol> cols)
		{
			var scope = new Scope(outer);
			string with = With(s.WithCtesAndXmlNamespaces, scope);
			return with + Query(s.QueryExpression, scope, out cols, true);
		}

		public string With(WithCtesAndXmlNamespaces w, Scope scope)
		{
			if (w == null || w.CommonTableExpressions.Count == 0)
				return "";
			scope.Ctes = scope.Ctes ?? new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
			var sb = new StringBuilder("WITH RECURSIVE ");
			bool first = true;
			foreach (var cte in w.CommonTableExpressions)
			{
				string name = cte.ExpressionName.Value;
				var ti = new TableInfo { Name = name, SqlName = Q(name) };
				if (cte.Columns.Count > 0)
				{
					foreach (var c in cte.Columns)
						ti.Columns.Add(new ColumnInfo { Name = c.Value });
					scope.Ctes[name] = ti;		// visible to a recursive member
				}
				List<OutCol> cols;
				string q = Query(cte.QueryExpression, new Scope(scope), out cols, false);
				if (cte.Columns.Count == 0)
				{
					foreach (var c in cols)
						ti.Columns.Add(new ColumnInfo { Name = c.Name, Type = c.Type });
				}
				else
				{
					for (int i = 0; i < ti.Columns.Count && i < cols.Count; i++)
						ti.Columns[i].Type = cols[i].Type;
				}
				scope.Ctes[name] = ti;
				if (!first)
					sb.Append(", ");
				first = false;
				sb.Append(Q(name));
				sb.Append(" (");
				sb.Append(string.Join(", ", ti.Columns.Select(c => Q(c.Name))));
				sb.Append(") AS (");
				sb.Append(q);
				sb.Append(")");
			}
			sb.Append(' ');
			return sb.ToString();
		}

		/// <summary>Translates a query expression. standalone: whether ORDER BY/TOP may stay as they are
		/// (false inside a CTE).</summary>
		public string Query(QueryExpression q, Scope outer, out List<OutCol> cols, bool standalone)
		{
			var spec = q as QuerySpecification;
			if (spec == null)
				throw NotSupported(q, "this query form");
			string sql = QuerySpec(spec, outer, out cols);
			if (!standalone && (spec.OrderByClause != null || spec.TopRowFilter != null))
				sql = "SELECT * FROM (" + sql + ")";
			return sql;
		}

		string QuerySpec(QuerySpecification spec, Scope outer, out List<OutCol> cols)
		{
			var scope = new Scope(outer);
			var sb = new StringBuilder();
			string from = "";
			if (spec.FromClause != null)
				from = " FROM " + string.Join(", ", spec.FromClause.TableReferences.Select(t => TableRef(t, scope)));
			cols = new List<OutCol>();
			var items = SelectItems(spec.SelectElements, scope, cols);
			sb.Append("SELECT ");
			sb.Append(string.Join(", ", items));
			sb.Append(from);
			if (spec.WhereClause != null)
			{
				if (spec.WhereClause.SearchCondition == null)
					throw NotSupported(spec.WhereClause, "cursors");
				sb.Append(" WHERE ").Append(Bool(spec.WhereClause.SearchCondition, scope));
			}
			// GROUP BY, HAVING and SELECT DISTINCT are never read here. Such a query therefore
			// returns its rows ungrouped, unfiltered by HAVING and with duplicates kept, where SQL
			// Server would group, filter and remove duplicates.
			sb.Append(OrderLimit(spec.OrderByClause, spec.TopRowFilter, scope));
			return sb.ToString();
		}

		/// <summary>Translates a select list.</summary>
		public List<string> SelectItems(IList<SelectElement> elements, Scope scope, List<OutCol> cols)
		{
			var items = new List<string>();
			foreach (var el in elements)
			{
				switch (el)
				{
					case SelectStarExpression star:
					{
						string qual = star.Qualifier == null ? null : star.Qualifier.Identifiers.Last().Value;
						bool any = false;
						foreach (var src in scope.Sources)
						{
							if (qual != null && !string.Equals(src.Alias, qual, StringComparison.OrdinalIgnoreCase))
								continue;
							any = true;
							foreach (var c in src.Columns)
							{
								items.Add(src.SqlAlias + "." + Q(c.Name));
								cols.Add(new OutCol { Name = c.Name, Type = c.Type, Nullable = c.Nullable });
							}
						}
						if (!any)
						{
							if (qual != null)
								throw new SqlErrorException(4104, $"The multi-part identifier \"{qual}\" could not be bound.");
							throw new SqlErrorException(263, "Must specify table to select from.");
						}
						break;
					}
					case SelectScalarExpression sse:
					{
						TType t;
						bool nullable;
						string e = Expr(sse.Expression, scope, out t, out nullable);
						string name = sse.ColumnName != null ? (sse.ColumnName.Identifier?.Value ?? sse.ColumnName.Value) : null;
						if (name == null && sse.Expression is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Regular)
							name = cr.MultiPartIdentifier.Identifiers.Last().Value;
						items.Add(name != null ? e + " AS " + Q(name) : e);
						cols.Add(new OutCol { Name = name ?? "", Type = t, Nullable = nullable });
						break;
					}
					case SelectSetVariable ssv when ssv.AssignmentKind == AssignmentKind.Equals:
					{
						TType t;
						string e = Expr(ssv.Expression, scope, out t);
						items.Add(e);
						cols.Add(new OutCol { Name = "", Type = t, AssignTo = ssv.Variable.Name });
						break;
					}
					default:
						throw NotSupported(el, "this select element");
				}
			}
			return items;
		}

		string OrderLimit(OrderByClause order, TopRowFilter top, Scope scope)
		{
			var sb = new StringBuilder();
			if (order != null)
				sb.Append(" ORDER BY ").Append(string.Join(", ", order.OrderByElements.Select(o => Expr(o.Expression, scope, out _) + (o.SortOrder == SortOrder.Descending ? " DESC" : ""))));
			if (top != null)
				sb.Append(" LIMIT ").Append(Expr(top.Expression, scope, out _));
			return sb.ToString();
		}

		/// <summary>Resolves a named table (without adding it to a scope).</summary>
		public TableInfo ResolveTable(SchemaObjectName name, Scope scope)
		{
			string baseName = name.BaseIdentifier.Value;
			string schema = name.SchemaIdentifier?.Value;
			if (schema != null && schema.Equals("sys", StringComparison.OrdinalIgnoreCase))
			{
				var sv = m_Ctx.FindSystemView(schema, baseName);
				if (sv == null)
					throw new SqlErrorException(208, $"Invalid object name '{schema}.{baseName}'.");
				return sv;
			}
			if (schema == null && scope != null)
			{
				var cte = scope.FindCte(baseName);
				if (cte != null)
					return cte;
			}
			if (schema == null || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
			{
				var pt = m_Ctx.FindPseudoTable(baseName);
				if (pt != null)
					return pt;
			}
			// Any schema other than sys and dbo is dropped, so the table is found by its base name
			// alone. SQL Server would raise error 208 for a table that does not exist in the named
			// schema.
			var t = m_Ctx.Catalog.FindTable(baseName);
			if (t == null)
				throw new SqlErrorException(208, $"Invalid object name '{(schema != null ? schema + "." : "")}{baseName}'.");
			return t;
		}

		public TableInfo ResolveTableVariable(string name)
		{
			var v = m_Ctx.FindVariable(name);
			if (v == null || v.Table == null)
				throw new SqlErrorException(1087, $"Must declare the table variable \"{name}\".");
			return v.Table;
		}

		/// <summary>Adds a table to a scope and returns its SQL (FROM-clause form).</summary>
		public Source AddSource(Scope scope, TableInfo t, string alias)
		{
			var src = new Source { Alias = alias, SqlAlias = Q(alias), Columns = t.Columns, Table = t };
			scope.Sources.Add(src);
			return src;
		}

		public string TableRef(TableReference tr, Scope scope)
		{
			switch (tr)
			{
				case NamedTableReference nt:
				{
					var t = ResolveTable(nt.SchemaObject, scope);
					string alias = nt.Alias?.Value ?? nt.SchemaObject.BaseIdentifier.Value;
					AddSource(scope, t, alias);
					return t.SqlName + " AS " + Q(alias);
				}
				case VariableTableReference vt:
				{
					var t = ResolveTableVariable(vt.Variable.Name);
					string alias = vt.Alias?.Value ?? vt.Variable.Name;
					AddSource(scope, t, alias);
					return t.SqlName + " AS " + Q(alias);
				}
				case QueryDerivedTable qd:
				{
					List<OutCol> cols;
					string q = Query(qd.QueryExpression, scope, out cols, true);
					string alias = qd.Alias?.Value ?? "__derived";
					var ti = new TableInfo { Name = alias, SqlName = Q(alias) };
					foreach (var c in cols)
						ti.Columns.Add(new ColumnInfo { Name = c.Name, Type = c.Type, Nullable = c.Nullable });
					AddSource(scope, ti, alias);
					return "(" + q + ") AS " + Q(alias);
				}
				case QualifiedJoin qj:
				{
					string a = TableRef(qj.FirstTableReference, scope);
					string b = TableRef(qj.SecondTableReference, scope);
					if (qj.QualifiedJoinType != QualifiedJoinType.Inner && qj.QualifiedJoinType != QualifiedJoinType.LeftOuter)
						throw NotSupported(qj, "RIGHT or FULL joins");
					return a + (qj.QualifiedJoinType == QualifiedJoinType.LeftOuter ? " LEFT JOIN " : " JOIN ") + b + " ON " + Bool(qj.SearchCondition, scope);
				}
				case SchemaObjectFunctionTableReference fr when fr.SchemaObject.BaseIdentifier.Value.Equals("dm_db_index_physical_stats", StringComparison.OrdinalIgnoreCase):
				{
					// SQLite keeps no fragmentation figures: every index of sys.indexes reads as unfragmented.
					string alias = fr.Alias?.Value ?? "dm_db_index_physical_stats";
					var ti = new TableInfo { Name = alias, SqlName = Q(alias) };
					ti.Columns.Add(new ColumnInfo { Name = "object_id", Type = TType.Int });
					ti.Columns.Add(new ColumnInfo { Name = "index_id", Type = TType.Int });
					ti.Columns.Add(new ColumnInfo { Name = "avg_fragmentation_in_percent", Type = TType.Float });
					AddSource(scope, ti, alias);
					return "(SELECT \"object_id\", \"index_id\", 0.0 AS \"avg_fragmentation_in_percent\" FROM " + Q("_tsql_sys_sys_indexes") + ") AS " + Q(alias);
				}
				default:
					throw NotSupported(tr, "this table reference");
			}
		}

		// ---------------------------------------------------------------- names

		/// <summary>Finds a column: returns its SQL or null when it is not found in any scope.</summary>
		public string ResolveColumn(MultiPartIdentifier id, Scope scope, out TType type, out bool nullable)
		{
			type = null;
			nullable = true;
			var parts = id.Identifiers;
			string col = parts[parts.Count - 1].Value;
			string qual = parts.Count >= 2 ? parts[parts.Count - 2].Value : null;
			for (var s = scope; s != null; s = s.Parent)
			{
				foreach (var src in s.Sources)
				{
					if (qual != null && !string.Equals(src.Alias, qual, StringComparison.OrdinalIgnoreCase)
						&& !(src.Table != null && string.Equals(src.Table.Name, qual, StringComparison.OrdinalIgnoreCase) && !s.Sources.Any(x => string.Equals(x.Alias, qual, StringComparison.OrdinalIgnoreCase))))
						continue;
					// The first source that has the column wins. An unqualified name found in two
					// tables of one scope therefore binds to the earlier one here, where SQL
					// Server raises error 209 for an ambiguous column name.
					var c = src.Columns.FirstOrDefault(x => string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase));
					if (c == null)
						continue;
					type = c.Type;
					nullable = c.Nullable;
					return src.SqlAlias + "." + Q(c.Name);
				}
			}
			return null;
		}

		// ---------------------------------------------------------------- expressions

		public string Expr(ScalarExpression e, Scope scope, out TType type)
		{
			bool n;
			return Expr(e, scope, out type, out n);
		}

		public string Expr(ScalarExpression e, Scope scope, out TType type, out bool nullable)
		{
			nullable = true;
			return ExprCore(e, scope, out type, ref nullable);
		}

		string ExprCore(ScalarExpression e, Scope scope, out TType type, ref bool nullable)
		{
			type = null;
			switch (e)
			{
				case ColumnReferenceExpression cr:
				{
					if (cr.ColumnType == ColumnType.Wildcard)
						return "*";
					string s = ResolveColumn(cr.MultiPartIdentifier, scope, out type, out nullable);
					if (s != null)
						return s;
					var parts = cr.MultiPartIdentifier.Identifiers;
					if (parts.Count >= 2)
						throw new SqlErrorException(4104, $"The multi-part identifier \"{string.Join(".", parts.Select(p => p.Value))}\" could not be bound.");
					throw new SqlErrorException(207, $"Invalid column name '{parts[0].Value}'.");
				}
				case IntegerLiteral il:
				{
					nullable = false;
					long v;
					if (long.TryParse(il.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
					{
						type = v >= int.MinValue && v <= int.MaxValue ? TType.Int : new TType("numeric", -1, 19, 0);
						return v.ToString(CultureInfo.InvariantCulture);
					}
					type = TType.Decimal38;
					return il.Value;
				}
				case StringLiteral sl:
					nullable = false;
					type = new TType(sl.IsNational ? "nvarchar" : "varchar", Math.Max(sl.Value.Length, 1));
					return "'" + sl.Value.Replace("'", "''") + "'";
				case BinaryLiteral bl:
				{
					nullable = false;
					string hex = bl.Value.Substring(2);
					if (hex.Length % 2 == 1)
						hex = "0" + hex;
					type = new TType("varbinary", Math.Max(hex.Length / 2, 1));
					return "X'" + hex + "'";
				}
				case NullLiteral _:
					return "NULL";
				case VariableReference vr:
				{
					var v = m_Ctx.FindVariable(vr.Name);
					if (v == null)
						throw new SqlErrorException(137, $"Must declare the scalar variable \"{vr.Name}\".");
					if (v.Table != null)
						throw new SqlErrorException(137, $"Must declare the scalar variable \"{vr.Name}\".");
					type = v.Type;
					return BindVariable(v);
				}
				case GlobalVariableExpression gv:
				{
					object val = m_Ctx.GlobalValue(gv.Name, out type);
					return Bind(Values.ToStorage(val));
				}
				case ParenthesisExpression pe:
					return "(" + Expr(pe.Expression, scope, out type, out nullable) + ")";
				case BinaryExpression be:
					return Binary(be, scope, out type);
				case CastCall cc:
					return Cast(cc.Parameter, cc.DataType, scope, out type);
				case SearchedCaseExpression sc:
				{
					var sb = new StringBuilder("(CASE");
					var types = new List<TType>();
					foreach (var w in sc.WhenClauses)
					{
						TType t;
						sb.Append(" WHEN ").Append(Bool(w.WhenExpression, scope)).Append(" THEN ").Append(Expr(w.ThenExpression, scope, out t));
						types.Add(t);
					}
					if (sc.ElseExpression != null)
					{
						TType t;
						sb.Append(" ELSE ").Append(Expr(sc.ElseExpression, scope, out t));
						types.Add(t);
					}
					sb.Append(" END)");
					type = Dominant(types);
					return sb.ToString();
				}
				case FunctionCall fc:
					return Function(fc, scope, out type, ref nullable);
				default:
					throw NotSupported(e, "this expression");
			}
		}

		static TType Dominant(IEnumerable<TType> types)
		{
			TType best = null;
			foreach (var t in types)
			{
				if (t == null)
					continue;
				if (best == null || t.Precedence > best.Precedence)
					best = t;
				else if (t.Precedence == best.Precedence && t.HasLength && best.HasLength && best.Length >= 0 && (t.Length < 0 || t.Length > best.Length))
					best = t;
			}
			return best;
		}

		string Binary(BinaryExpression be, Scope scope, out TType type)
		{
			TType ta, tb;
			string a = Expr(be.FirstExpression, scope, out ta);
			string b = Expr(be.SecondExpression, scope, out tb);
			type = Dominant(new[] { ta, tb });
			switch (be.BinaryExpressionType)
			{
				// SQLite's + always adds as numbers, while SQL Server concatenates two strings.
				// For example, 'a' + 'b' gives 0 here and 'ab' in SQL Server.
				case BinaryExpressionType.Add: return "(" + a + " + " + b + ")";
				case BinaryExpressionType.Subtract: return "(" + a + " - " + b + ")";
				default: throw NotSupported(be, "this operator");
			}
		}

		string Cast(ScalarExpression arg, DataTypeReference dt, Scope scope, out TType type)
		{
			type = TType.FromDataType(dt);
			if (type == null)
				throw NotSupported(dt, "this type");
			if (arg is NullLiteral)
				return "NULL";
			TType from;
			string x = Expr(arg, scope, out from);
			var to = type;
			if (to.Name == "bit" && arg is IntegerLiteral il && (il.Value == "0" || il.Value == "1"))
				return il.Value;
			if (from != null)
			{
				if (to.IsInteger && to.Name != "bit" && from.IsInteger)
					return x;
				if (to.IsBinary && from.IsBinary)
					return x;
				if (from.Name == to.Name && !to.HasLength && !to.IsDecimal)
					return x;
			}
			string s = "tsql_cast(" + x + ", '" + to + "')";
			return to.IsBinary ? "CAST(" + s + " AS BLOB)" : s;
		}

		string Function(FunctionCall fc, Scope scope, out TType type, ref bool nullable)
		{
			type = null;
			string name = fc.FunctionName.Value.ToLowerInvariant();
			var prm = fc.Parameters;
			if (fc.CallTarget != null || fc.OverClause != null || fc.UniqueRowFilter == UniqueRowFilter.Distinct)
				throw NotSupported(fc, "this call of " + name.ToUpperInvariant());
			Func<int, string> arg = i => Expr(prm[i], scope, out _);
			switch (name)
			{
				case "count":
				case "count_big":
					nullable = false;
					type = name == "count" ? TType.Int : TType.BigInt;
					return "count(" + (prm.Count == 0 ? "*" : arg(0)) + ")";
				case "sum":
				case "min":
				case "max":
				{
					// SUM keeps its argument's type here. SQL Server widens it instead, so SUM of
					// a tinyint or smallint column is typed int there.
					string a = Expr(prm[0], scope, out type);
					return name + "(" + a + ")";
				}
				case "isnull":
				{
					TType a, b;
					string x = Expr(prm[0], scope, out a);
					string y = Expr(prm[1], scope, out b, out bool yn);
					nullable = yn;
					type = a ?? b;
					return "ifnull(" + x + ", " + y + ")";
				}
				case "datalength":
				{
					TType t;
					string a = Expr(prm[0], scope, out t);
					if (t == null || !t.IsBinary)
						throw NotSupported(fc, "DATALENGTH of a value that is not binary");
					type = t.IsMax ? TType.BigInt : TType.Int;
					return "length(" + a + ")";
				}
				case "substring":
				{
					TType t;
					string a = Expr(prm[0], scope, out t);
					type = t;
					string st = arg(1), ln = arg(2);
					long stv, lnv;
					if (long.TryParse(st, out stv) && stv >= 1 && long.TryParse(ln, out lnv) && lnv >= 0)
						return "substr(" + a + ", " + st + ", " + ln + ")";
					return "CAST(tsql_substring(" + a + ", " + st + ", " + ln + ") AS BLOB)";
				}
				case "replicate":
				{
					TType t;
					string a = Expr(prm[0], scope, out t);
					type = TType.VarBinaryMax;
					return "CAST(tsql_replicate(" + a + ", " + arg(1) + ") AS BLOB)";
				}
				case "getutcdate":
					nullable = false;
					type = TType.DateTime;
					return "tsql_getutcdate()";
				case "newid":
					nullable = false;
					type = TType.Guid;
					return "tsql_newid()";
				case "scope_identity":
				{
					object v = m_Ctx.GlobalValue("scope_identity", out type);
					return Bind(Values.ToStorage(v));
				}
				case "object_id":
					type = TType.Int;
					return "object_id(" + arg(0) + ")";
				case "object_name":
					type = new TType("nvarchar", 128);
					return "(SELECT \"name\" FROM " + Q(Catalog.MetaObjects) + " WHERE \"object_id\" = " + arg(0) + ")";
				case "object_schema_name":
					type = new TType("nvarchar", 128);
					// Every object found reports the schema dbo here, while SQL Server returns the
					// object's real schema, such as sys for system objects.
					return "(SELECT 'dbo' FROM " + Q(Catalog.MetaObjects) + " WHERE \"object_id\" = " + arg(0) + ")";
				case "db_name":
					type = new TType("nvarchar", 128);
					if (prm.Count > 0)
						throw NotSupported(fc, "DB_NAME with an argument");
					return "db_name()";
				default:
					throw NotSupported(fc, "the function " + name.ToUpperInvariant());
			}
		}

		// ---------------------------------------------------------------- predicates

		public string Bool(BooleanExpression b, Scope scope)
		{
			switch (b)
			{
				case BooleanComparisonExpression bc:
				{
					TType ta, tb;
					string x = Expr(bc.FirstExpression, scope, out ta);
					string y = Expr(bc.SecondExpression, scope, out tb);
					string op;
					switch (bc.ComparisonType)
					{
						case BooleanComparisonType.Equals: op = " = "; break;
						case BooleanComparisonType.GreaterThan: op = " > "; break;
						case BooleanComparisonType.LessThan: op = " < "; break;
						case BooleanComparisonType.GreaterThanOrEqualTo: op = " >= "; break;
						case BooleanComparisonType.LessThanOrEqualTo: op = " <= "; break;
						// Only the <> spelling of not-equal is mapped. SQL Server also accepts !=,
						// !< and !>, which reach the not-supported error here.
						case BooleanComparisonType.NotEqualToBrackets: op = " <> "; break;
						default: throw NotSupported(bc, "this comparison");
					}
					if ((ta != null && ta.NoCase) || (tb != null && tb.NoCase))
						x = x + " COLLATE NOCASE";
					return "(" + x + op + y + ")";
				}
				case BooleanBinaryExpression bb:
					return "(" + Bool(bb.FirstExpression, scope) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(bb.SecondExpression, scope) + ")";
				case BooleanNotExpression bn:
					return "(NOT " + Bool(bn.Expression, scope) + ")";
				case BooleanParenthesisExpression bp:
					return "(" + Bool(bp.Expression, scope) + ")";
				case BooleanIsNullExpression bi:
					return "(" + Expr(bi.Expression, scope, out _) + (bi.IsNot ? " IS NOT NULL)" : " IS NULL)");
				case InPredicate ip:
				{
					TType t;
					string x = Expr(ip.Expression, scope, out t);
					if (t != null && t.NoCase)
						x = x + " COLLATE NOCASE";
					string list;
					if (ip.Subquery != null)
					{
						List<OutCol> cols;
						list = Query(ip.Subquery.QueryExpression, new Scope(scope), out cols, true);
					}
					else
						list = string.Join(", ", ip.Values.Select(v => Expr(v, scope, out _)));
					return "(" + x + (ip.NotDefined ? " NOT IN (" : " IN (") + list + "))";
				}
				case LikePredicate lp:
				{
					if (lp.EscapeExpression != null)
						throw NotSupported(lp, "LIKE ... ESCAPE");
					string x = Expr(lp.FirstExpression, scope, out _);
					string p = Expr(lp.SecondExpression, scope, out _);
					// SQLite's LIKE ignores ASCII case by default and has no [a-z] or [^...]
					// character classes. Bracket patterns that SQL Server reads as sets are
					// therefore matched as literal text here.
					return "(" + x + (lp.NotDefined ? " NOT LIKE " : " LIKE ") + p + ")";
				}
				case ExistsPredicate ep:
				{
					List<OutCol> cols;
					return "(EXISTS (" + Query(ep.Subquery.QueryExpression, new Scope(scope), out cols, true) + "))";
				}
				default:
					throw NotSupported(b, "this condition");
			}
		}
	}
}
