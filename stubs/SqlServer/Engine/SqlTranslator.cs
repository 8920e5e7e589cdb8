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
		public AssignmentKind AssignKind;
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
		/// <summary>Select-list aliases, visible to ORDER BY.</summary>
		public HashSet<string> SelectAliases;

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
		TableInfo FindTempTable(string name);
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

		/// <summary>Translates a query expression. outermost: whether ORDER BY/TOP may stay as they are
		/// (false inside a compound SELECT member).</summary>
		public string Query(QueryExpression q, Scope outer, out List<OutCol> cols, bool standalone)
		{
			switch (q)
			{
				case QuerySpecification spec:
				{
					string sql = QuerySpec(spec, outer, out cols);
					if (!standalone && (spec.OrderByClause != null || spec.TopRowFilter != null || spec.OffsetClause != null))
						sql = "SELECT * FROM (" + sql + ")";
					return sql;
				}
				case QueryParenthesisExpression qp:
				{
					string inner = Query(qp.QueryExpression, outer, out cols, true);
					string sql = "SELECT * FROM (" + inner + ")";
					sql += OrderLimit(qp.OrderByClause, null, qp.OffsetClause, new Scope(outer));
					return standalone ? sql : "SELECT * FROM (" + sql + ")";
				}
				case BinaryQueryExpression bq:
				{
					List<OutCol> c2;
					string a = Query(bq.FirstQueryExpression, outer, out cols, false);
					string b = Query(bq.SecondQueryExpression, outer, out c2, false);
					for (int i = 0; i < cols.Count && i < c2.Count; i++)
					{
						if (cols[i].Type == null)
							cols[i].Type = c2[i].Type;
					}
					string op;
					switch (bq.BinaryQueryExpressionType)
					{
						case BinaryQueryExpressionType.Union: op = bq.All ? " UNION ALL " : " UNION "; break;
						case BinaryQueryExpressionType.Except: op = " EXCEPT "; break;
						default: op = " INTERSECT "; break;
					}
					var sc = new Scope(outer) { SelectAliases = new HashSet<string>(cols.Select(c => c.Name), StringComparer.OrdinalIgnoreCase) };
					string sql = a + op + b + OrderLimit(bq.OrderByClause, null, bq.OffsetClause, sc);
					return standalone ? sql : "SELECT * FROM (" + sql + ")";
				}
				default:
					throw NotSupported(q, "this query form");
			}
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
			if (spec.UniqueRowFilter == UniqueRowFilter.Distinct)
				sb.Append("DISTINCT ");
			sb.Append(string.Join(", ", items));
			sb.Append(from);
			if (spec.WhereClause != null)
			{
				if (spec.WhereClause.SearchCondition == null)
					throw NotSupported(spec.WhereClause, "cursors");
				sb.Append(" WHERE ").Append(Bool(spec.WhereClause.SearchCondition, scope));
			}
			if (spec.GroupByClause != null)
			{
				var g = new List<string>();
				foreach (var gs in spec.GroupByClause.GroupingSpecifications)
				{
					if (gs is ExpressionGroupingSpecification egs)
						g.Add(Expr(egs.Expression, scope, out _));
					else
						throw NotSupported(gs, "this GROUP BY form");
				}
				sb.Append(" GROUP BY ").Append(string.Join(", ", g));
			}
			if (spec.HavingClause != null)
				sb.Append(" HAVING ").Append(Bool(spec.HavingClause.SearchCondition, scope));
			scope.SelectAliases = new HashSet<string>(cols.Where(c => c.Name.Length > 0).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
			sb.Append(OrderLimit(spec.OrderByClause, spec.TopRowFilter, spec.OffsetClause, scope));
			return sb.ToString();
		}

		/// <summary>Translates a select list (also used for OUTPUT clauses).</summary>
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
					case SelectSetVariable ssv:
					{
						TType t;
						string e = Expr(ssv.Expression, scope, out t);
						items.Add(e);
						cols.Add(new OutCol { Name = "", Type = t, AssignTo = ssv.Variable.Name, AssignKind = ssv.AssignmentKind });
						break;
					}
					default:
						throw NotSupported(el, "this select element");
				}
			}
			return items;
		}

		string OrderLimit(OrderByClause order, TopRowFilter top, OffsetClause offset, Scope scope)
		{
			var sb = new StringBuilder();
			if (order != null)
			{
				var items = new List<string>();
				foreach (var o in order.OrderByElements)
				{
					string e;
					if (o.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier?.Count == 1 && scope.SelectAliases != null
						&& scope.SelectAliases.Contains(cr.MultiPartIdentifier.Identifiers[0].Value)
						&& ResolveColumn(cr.MultiPartIdentifier, scope, out _, out _) == null)
						e = Q(cr.MultiPartIdentifier.Identifiers[0].Value);
					else if (o.Expression is IntegerLiteral il)
						e = il.Value;		// ORDER BY 1
					else
						e = Expr(o.Expression, scope, out _);
					items.Add(e + (o.SortOrder == SortOrder.Descending ? " DESC" : ""));
				}
				sb.Append(" ORDER BY ").Append(string.Join(", ", items));
			}
			if (top != null)
			{
				if (top.Percent)
					throw NotSupported(top, "TOP ... PERCENT");
				sb.Append(" LIMIT ").Append(Expr(top.Expression, scope, out _));
			}
			else if (offset != null)
			{
				sb.Append(" LIMIT ");
				sb.Append(offset.FetchExpression != null ? Expr(offset.FetchExpression, scope, out _) : "-1");
				sb.Append(" OFFSET ").Append(Expr(offset.OffsetExpression, scope, out _));
			}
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
			if (baseName.StartsWith("#"))
			{
				var tt = m_Ctx.FindTempTable(baseName);
				if (tt == null)
					throw new SqlErrorException(208, $"Invalid object name '{baseName}'.");
				return tt;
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
					for (int i = 0; i < cols.Count; i++)
					{
						string n = qd.Columns.Count > i ? qd.Columns[i].Value : cols[i].Name;
						ti.Columns.Add(new ColumnInfo { Name = n, Type = cols[i].Type, Nullable = cols[i].Nullable });
					}
					AddSource(scope, ti, alias);
					if (qd.Columns.Count > 0)
					{
						// Rename the columns through an outer SELECT.
						var inner = "(" + q + ")";
						var names = new List<string>();
						for (int i = 0; i < cols.Count; i++)
							names.Add("column" + (i + 1));
						return "(SELECT " + string.Join(", ", ti.Columns.Select((c, i) => "__d." + Q("column" + (i + 1)) + " AS " + Q(c.Name)))
							+ " FROM (SELECT * FROM " + inner + ") AS __d)" + " AS " + Q(alias);
					}
					return "(" + q + ") AS " + Q(alias);
				}
				case InlineDerivedTable idt:
				{
					var rows = new List<string>();
					List<TType> types = null;
					foreach (var rv in idt.RowValues)
					{
						var vals = new List<string>();
						var ts = new List<TType>();
						foreach (var v in rv.ColumnValues)
						{
							TType t;
							vals.Add(Expr(v, scope, out t));
							ts.Add(t);
						}
						types = types ?? ts;
						rows.Add("(" + string.Join(", ", vals) + ")");
					}
					string alias = idt.Alias?.Value ?? "__values";
					var ti = new TableInfo { Name = alias, SqlName = Q(alias) };
					for (int i = 0; i < (types?.Count ?? 0); i++)
						ti.Columns.Add(new ColumnInfo { Name = idt.Columns.Count > i ? idt.Columns[i].Value : "column" + (i + 1), Type = types[i] });
					AddSource(scope, ti, alias);
					return "(SELECT " + string.Join(", ", ti.Columns.Select((c, i) => Q("column" + (i + 1)) + " AS " + Q(c.Name)))
						+ " FROM (VALUES " + string.Join(", ", rows) + ")) AS " + Q(alias);
				}
				case QualifiedJoin qj:
				{
					string a = TableRef(qj.FirstTableReference, scope);
					string b = TableRef(qj.SecondTableReference, scope);
					string kind;
					switch (qj.QualifiedJoinType)
					{
						case QualifiedJoinType.LeftOuter: kind = " LEFT JOIN "; break;
						case QualifiedJoinType.RightOuter: kind = " RIGHT JOIN "; break;
						case QualifiedJoinType.FullOuter: kind = " FULL JOIN "; break;
						default: kind = " JOIN "; break;
					}
					return a + kind + b + " ON " + Bool(qj.SearchCondition, scope);
				}
				case UnqualifiedJoin uj:
				{
					if (uj.UnqualifiedJoinType != UnqualifiedJoinType.CrossJoin)
						throw NotSupported(uj, "CROSS APPLY / OUTER APPLY");
					string a = TableRef(uj.FirstTableReference, scope);
					string b = TableRef(uj.SecondTableReference, scope);
					return a + " CROSS JOIN " + b;
				}
				case JoinParenthesisTableReference jp:
					return "(" + TableRef(jp.Join, scope) + ")";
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
					var c = src.Columns.FirstOrDefault(x => string.Equals(x.Name, col, StringComparison.OrdinalIgnoreCase));
					if (c == null)
					{
						if (qual != null && string.Equals(col, "rowid", StringComparison.OrdinalIgnoreCase))
							return src.SqlAlias + ".rowid";
						continue;
					}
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
			string sql = ExprCore(e, scope, out type, ref nullable);
			if (e is PrimaryExpression pe && pe.Collation != null)
			{
				string coll = pe.Collation.Value;
				sql = "(" + sql + (coll.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0 || coll.IndexOf("BIN", StringComparison.OrdinalIgnoreCase) >= 0 ? " COLLATE BINARY)" : " COLLATE NOCASE)");
			}
			return sql;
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
					if (cr.MultiPartIdentifier == null)
						throw NotSupported(cr, "this column reference");
					string s = ResolveColumn(cr.MultiPartIdentifier, scope, out type, out nullable);
					if (s != null)
						return s;
					var parts = cr.MultiPartIdentifier.Identifiers;
					if (parts.Count >= 2)
						throw new SqlErrorException(4104, $"The multi-part identifier \"{string.Join(".", parts.Select(p => p.Value))}\" could not be bound.");
					if (scope != null && scope.SelectAliases != null && scope.SelectAliases.Contains(parts[0].Value))
						return Q(parts[0].Value);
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
				case NumericLiteral nl:
				{
					nullable = false;
					int dot = nl.Value.IndexOf('.');
					type = new TType("numeric", -1, 38, dot < 0 ? 0 : nl.Value.Length - dot - 1);
					return nl.Value.StartsWith(".") ? "0" + nl.Value : nl.Value;
				}
				case RealLiteral rl:
					nullable = false;
					type = TType.Float;
					return rl.Value;
				case MoneyLiteral ml:
					nullable = false;
					type = new TType("money");
					return ml.Value.TrimStart('$', '¥', '£', '€');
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
				case DefaultLiteral _:
					throw NotSupported(e, "DEFAULT here");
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
				case UnaryExpression ue:
				{
					string x = Expr(ue.Expression, scope, out type, out nullable);
					switch (ue.UnaryExpressionType)
					{
						case UnaryExpressionType.Negative: return "(-" + x + ")";
						case UnaryExpressionType.BitwiseNot: return "(~" + x + ")";
						default: return x;
					}
				}
				case BinaryExpression be:
					return Binary(be, scope, out type);
				case ScalarSubquery sq:
				{
					List<OutCol> cols;
					string q = Query(sq.QueryExpression, new Scope(scope), out cols, true);
					type = cols.Count > 0 ? cols[0].Type : null;
					return "(" + q + ")";
				}
				case CastCall cc:
					return Cast(cc.Parameter, cc.DataType, scope, out type);
				case ConvertCall cv:
					return Cast(cv.Parameter, cv.DataType, scope, out type);
				case TryCastCall tc:
					return Cast(tc.Parameter, tc.DataType, scope, out type);
				case TryConvertCall tcv:
					return Cast(tcv.Parameter, tcv.DataType, scope, out type);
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
				case SimpleCaseExpression sc:
				{
					TType it;
					var sb = new StringBuilder("(CASE ").Append(Expr(sc.InputExpression, scope, out it));
					if (it != null && it.NoCase)
						sb.Append(" COLLATE NOCASE");
					var types = new List<TType>();
					foreach (var w in sc.WhenClauses)
					{
						TType t;
						sb.Append(" WHEN ").Append(Expr(w.WhenExpression, scope, out _)).Append(" THEN ").Append(Expr(w.ThenExpression, scope, out t));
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
				case IIfCall iif:
				{
					TType a, b;
					string s = "(CASE WHEN " + Bool(iif.Predicate, scope) + " THEN " + Expr(iif.ThenExpression, scope, out a) + " ELSE " + Expr(iif.ElseExpression, scope, out b) + " END)";
					type = Dominant(new[] { a, b });
					return s;
				}
				case CoalesceExpression ce:
				{
					var types = new List<TType>();
					var parts = new List<string>();
					foreach (var x in ce.Expressions)
					{
						TType t;
						bool nn;
						parts.Add(Expr(x, scope, out t, out nn));
						types.Add(t);
						if (!nn)
							nullable = false;
					}
					type = Dominant(types);
					return "coalesce(" + string.Join(", ", parts) + ")";
				}
				case NullIfExpression ni:
				{
					string a = Expr(ni.FirstExpression, scope, out type);
					string b = Expr(ni.SecondExpression, scope, out _);
					return "nullif(" + a + ", " + b + ")";
				}
				case ParameterlessCall pc:
					switch (pc.ParameterlessCallType)
					{
						case ParameterlessCallType.CurrentTimestamp:
							type = TType.DateTime;
							return "tsql_getdate()";
						case ParameterlessCallType.CurrentDate:
							type = new TType("date");
							return "date(tsql_getdate())";
						case ParameterlessCallType.SystemUser:
							type = new TType("nvarchar", 128);
							return "'sa'";
						default:
							type = new TType("nvarchar", 128);
							return "'dbo'";
					}
				case LeftFunctionCall lf:
				{
					string a = Expr(lf.Parameters[0], scope, out type);
					string s = "tsql_left(" + a + ", " + Expr(lf.Parameters[1], scope, out _) + ")";
					return type != null && type.IsBinary ? "CAST(" + s + " AS BLOB)" : s;
				}
				case RightFunctionCall rf:
				{
					string a = Expr(rf.Parameters[0], scope, out type);
					string s = "tsql_right(" + a + ", " + Expr(rf.Parameters[1], scope, out _) + ")";
					return type != null && type.IsBinary ? "CAST(" + s + " AS BLOB)" : s;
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
				case BinaryExpressionType.Add:
				{
					bool sa = ta != null && ta.IsString, sb = tb != null && tb.IsString;
					bool ba = ta != null && ta.IsBinary, bb = tb != null && tb.IsBinary;
					if (sa || sb)
					{
						type = new TType((ta?.IsUnicode ?? false) || (tb?.IsUnicode ?? false) || !sa || !sb ? "nvarchar" : "varchar",
							ta != null && tb != null && ta.Length >= 0 && tb.Length >= 0 ? Math.Min(ta.Length + tb.Length, 4000) : -1);
						return "(" + a + " || " + b + ")";
					}
					if ((ba || ta == null) && (bb || tb == null) && (ba || bb))
					{
						type = TType.VarBinaryMax;
						return "CAST(tsql_bconcat(" + a + ", " + b + ") AS BLOB)";
					}
					if (ta != null && ta.IsDateTime && tb != null && tb.IsNumeric)
					{
						type = ta;
						return "tsql_dateadd('day', " + b + ", " + a + ")";
					}
					if (ta == null || tb == null)
						return "tsql_add(" + a + ", " + b + ")";
					return "(" + a + " + " + b + ")";
				}
				case BinaryExpressionType.Subtract:
					if (ta != null && ta.IsDateTime && tb != null && tb.IsNumeric)
					{
						type = ta;
						return "tsql_dateadd('day', -(" + b + "), " + a + ")";
					}
					return "(" + a + " - " + b + ")";
				case BinaryExpressionType.Multiply: return "(" + a + " * " + b + ")";
				case BinaryExpressionType.Divide:
					if (type != null && (type.IsDecimal || type.Name == "float" || type.Name == "real"))
						return "(CAST(" + a + " AS REAL) / " + b + ")";
					return "(" + a + " / " + b + ")";
				case BinaryExpressionType.Modulo: return "(" + a + " % " + b + ")";
				case BinaryExpressionType.BitwiseAnd: return "(" + a + " & " + b + ")";
				case BinaryExpressionType.BitwiseOr: return "(" + a + " | " + b + ")";
				case BinaryExpressionType.BitwiseXor: return "((" + a + " | " + b + ") - (" + a + " & " + b + "))";
				case BinaryExpressionType.LeftShift: return "(" + a + " << " + b + ")";
				case BinaryExpressionType.RightShift: return "(" + a + " >> " + b + ")";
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
				if (to.IsString && from.IsString && (to.IsMax || (from.Length >= 0 && from.Length <= to.Length)))
					return x;
				if (from.Name == to.Name && !to.HasLength && !to.IsDecimal)
					return x;
				if (to.IsDateTime && from.IsDateTime && to.Name != "date" && to.Name != "datetime")
					return x;
				if ((to.Name == "float" || to.Name == "real") && from.IsNumeric)
					return "CAST(" + x + " AS REAL)";
			}
			string s = "tsql_cast(" + x + ", '" + to + "')";
			return to.IsBinary ? "CAST(" + s + " AS BLOB)" : s;
		}

		string Function(FunctionCall fc, Scope scope, out TType type, ref bool nullable)
		{
			type = null;
			string name = fc.FunctionName.Value.ToLowerInvariant();
			var prm = fc.Parameters;
			if (fc.CallTarget != null)
				throw NotSupported(fc, "functions called on a target (" + name + ")");
			Func<int, string> arg = i => Expr(prm[i], scope, out _);
			string distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
			string over = fc.OverClause != null ? " " + Over(fc.OverClause, scope) : "";
			switch (name)
			{
				case "count":
				case "count_big":
					nullable = false;
					type = name == "count" ? TType.Int : TType.BigInt;
					return "count(" + distinct + (prm.Count == 0 ? "*" : arg(0)) + ")" + over;
				case "sum":
				case "avg":
				case "min":
				case "max":
				{
					TType t;
					string a = Expr(prm[0], scope, out t);
					type = t;
					if (name == "sum" && t != null && (t.Name == "tinyint" || t.Name == "smallint" || t.Name == "bit"))
						type = TType.Int;
					if (name == "sum" && t != null && t.IsDecimal)
						type = new TType("decimal", -1, 38, t.Scale);
					if (t != null && t.NoCase && (name == "min" || name == "max"))
						a = a + " COLLATE NOCASE";
					return name + "(" + distinct + a + ")" + over;
				}
				case "row_number":
				case "rank":
				case "dense_rank":
					type = TType.BigInt;
					nullable = false;
					return name + "()" + over;
				case "isnull":
				{
					TType a, b;
					string x = Expr(prm[0], scope, out a);
					string y = Expr(prm[1], scope, out b, out bool yn);
					nullable = yn;
					type = a ?? b;
					return "ifnull(" + x + ", " + y + ")";
				}
				case "len":
				{
					TType t;
					string a = Expr(prm[0], scope, out t);
					type = t != null && t.IsMax ? TType.BigInt : TType.Int;
					return "tsql_len(" + a + ")";
				}
				case "datalength":
				{
					TType t;
					string a = Expr(prm[0], scope, out t);
					type = t != null && t.IsMax ? TType.BigInt : TType.Int;
					if (t != null && t.IsBinary)
						return "length(" + a + ")";
					if (t != null && t.IsUnicode)
						return "(length(" + a + ") * 2)";
					return "tsql_datalength(" + a + ")";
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
					string s = "tsql_substring(" + a + ", " + st + ", " + ln + ")";
					return t != null && t.IsBinary ? "CAST(" + s + " AS BLOB)" : s;
				}
				case "charindex":
					type = TType.Int;
					return "tsql_charindex(" + string.Join(", ", prm.Select((p, i) => arg(i))) + ")";
				case "patindex":
					throw NotSupported(fc, "PATINDEX");
				case "replicate":
				{
					TType t;
					string a = Expr(prm[0], scope, out t);
					type = t == null ? null : new TType(t.Name, -1);
					string s = "tsql_replicate(" + a + ", " + arg(1) + ")";
					return t != null && t.IsBinary ? "CAST(" + s + " AS BLOB)" : s;
				}
				case "upper":
				case "lower":
				case "ltrim":
				case "rtrim":
				case "trim":
				{
					string a = Expr(prm[0], scope, out type);
					return name + "(" + a + ")";
				}
				case "replace":
				{
					string a = Expr(prm[0], scope, out type);
					return "tsql_replace(" + a + ", " + arg(1) + ", " + arg(2) + ")";
				}
				case "left":
				case "right":
				{
					string a = Expr(prm[0], scope, out type);
					string s = "tsql_" + name + "(" + a + ", " + arg(1) + ")";
					return type != null && type.IsBinary ? "CAST(" + s + " AS BLOB)" : s;
				}
				case "reverse":
					throw NotSupported(fc, "REVERSE");
				case "concat":
					nullable = false;
					type = TType.NVarCharMax;
					return "tsql_concat(" + string.Join(", ", prm.Select((p, i) => arg(i))) + ")";
				case "getdate":
					nullable = false;
					type = TType.DateTime;
					return "tsql_getdate()";
				case "getutcdate":
					nullable = false;
					type = TType.DateTime;
					return "tsql_getutcdate()";
				case "sysdatetime":
					nullable = false;
					type = TType.DateTime2;
					return "tsql_getdate()";
				case "sysutcdatetime":
					nullable = false;
					type = TType.DateTime2;
					return "tsql_getutcdate()";
				case "newid":
				case "newsequentialid":
					nullable = false;
					type = TType.Guid;
					return "tsql_newid()";
				case "dateadd":
				{
					string part = DatePartName(prm[0]);
					string d = Expr(prm[2], scope, out type);
					if (type == null || !type.IsDateTime)
						type = TType.DateTime;
					return "tsql_dateadd('" + part + "', " + arg(1) + ", " + d + ")";
				}
				case "datediff":
				case "datediff_big":
					type = name == "datediff" ? TType.Int : TType.BigInt;
					return "tsql_datediff('" + DatePartName(prm[0]) + "', " + arg(1) + ", " + arg(2) + ")";
				case "datepart":
					type = TType.Int;
					return "tsql_datepart('" + DatePartName(prm[0]) + "', " + arg(1) + ")";
				case "year":
				case "month":
				case "day":
					type = TType.Int;
					return "tsql_datepart('" + name + "', " + arg(0) + ")";
				case "abs":
				case "sign":
				{
					string a = Expr(prm[0], scope, out type);
					return name + "(" + a + ")";
				}
				case "round":
				{
					string a = Expr(prm[0], scope, out type);
					if (type != null && type.IsInteger)
						return a;
					return "round(" + a + ", " + arg(1) + ")";
				}
				case "floor":
				case "ceiling":
				{
					string a = Expr(prm[0], scope, out type);
					return "tsql_" + name + "(" + a + ")";
				}
				case "scope_identity":
				case "ident_current":
				{
					TType t;
					object v = m_Ctx.GlobalValue(name == "scope_identity" ? "scope_identity" : "ident_current:" + (prm.Count > 0 && prm[0] is StringLiteral sl ? sl.Value : ""), out t);
					type = TType.Decimal38;
					return Bind(Values.ToStorage(v));
				}
				case "object_id":
					type = TType.Int;
					return "object_id(" + string.Join(", ", prm.Select((p, i) => arg(i))) + ")";
				case "object_name":
					type = new TType("nvarchar", 128);
					return "(SELECT \"name\" FROM " + Q(Catalog.MetaObjects) + " WHERE \"object_id\" = " + arg(0) + ")";
				case "object_schema_name":
					type = new TType("nvarchar", 128);
					return "(SELECT 'dbo' FROM " + Q(Catalog.MetaObjects) + " WHERE \"object_id\" = " + arg(0) + ")";
				case "db_name":
					type = new TType("nvarchar", 128);
					return "db_name(" + string.Join(", ", prm.Select((p, i) => arg(i))) + ")";
				case "db_id":
					type = new TType("smallint");
					return "db_id(" + string.Join(", ", prm.Select((p, i) => arg(i))) + ")";
				case "serverproperty":
				{
					string p = prm.Count > 0 && prm[0] is StringLiteral sl ? sl.Value : "";
					type = p.Equals("EngineEdition", StringComparison.OrdinalIgnoreCase) || p.StartsWith("Is", StringComparison.OrdinalIgnoreCase) ? TType.Int : new TType("nvarchar", 128);
					return "serverproperty(" + arg(0) + ")";
				}
				case "hashbytes":
					type = new TType("varbinary", 8000);
					return "CAST(tsql_hashbytes(" + arg(0) + ", " + arg(1) + ") AS BLOB)";
				case "isnumeric":
					type = TType.Int;
					return "tsql_isnumeric(" + arg(0) + ")";
				case "error_message":
				case "error_number":
				case "error_severity":
				case "error_state":
				case "error_line":
				case "error_procedure":
				case "xact_state":
				case "suser_sname":
				case "suser_name":
				case "user_name":
				case "host_name":
				case "app_name":
				case "original_login":
				{
					object v = m_Ctx.GlobalValue(name, out type);
					return Bind(Values.ToStorage(v));
				}
				default:
					throw NotSupported(fc, "the function " + name.ToUpperInvariant());
			}
		}

		string Over(OverClause oc, Scope scope)
		{
			var parts = new List<string>();
			if (oc.Partitions != null && oc.Partitions.Count > 0)
				parts.Add("PARTITION BY " + string.Join(", ", oc.Partitions.Select(p => Expr(p, scope, out _))));
			if (oc.OrderByClause != null)
				parts.Add("ORDER BY " + string.Join(", ", oc.OrderByClause.OrderByElements.Select(o => Expr(o.Expression, scope, out _) + (o.SortOrder == SortOrder.Descending ? " DESC" : ""))));
			return "OVER (" + string.Join(" ", parts) + ")";
		}

		static string DatePartName(ScalarExpression e)
		{
			switch (e)
			{
				case ColumnReferenceExpression cr: return cr.MultiPartIdentifier.Identifiers.Last().Value.ToLowerInvariant();
				case StringLiteral sl: return sl.Value.ToLowerInvariant();
				default: return Text(e).Trim().Trim('[', ']').ToLowerInvariant();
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
						case BooleanComparisonType.NotEqualToBrackets:
						case BooleanComparisonType.NotEqualToExclamation: op = " <> "; break;
						case BooleanComparisonType.NotLessThan: op = " >= "; break;
						case BooleanComparisonType.NotGreaterThan: op = " <= "; break;
						case BooleanComparisonType.IsDistinctFrom: op = " IS NOT "; break;
						case BooleanComparisonType.IsNotDistinctFrom: op = " IS "; break;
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
					string x = Expr(lp.FirstExpression, scope, out _);
					string p = Expr(lp.SecondExpression, scope, out _);
					if (lp.SecondExpression is StringLiteral sl && sl.Value.IndexOf('[') >= 0 && lp.EscapeExpression == null)
						throw NotSupported(lp, "LIKE patterns with [ ] character classes");
					string s = "(" + x + (lp.NotDefined ? " NOT LIKE " : " LIKE ") + p;
					if (lp.EscapeExpression != null)
						s += " ESCAPE " + Expr(lp.EscapeExpression, scope, out _);
					return s + ")";
				}
				case ExistsPredicate ep:
				{
					List<OutCol> cols;
					return "(EXISTS (" + Query(ep.Subquery.QueryExpression, new Scope(scope), out cols, true) + "))";
				}
				case BooleanTernaryExpression bt:
				{
					TType t;
					string x = Expr(bt.FirstExpression, scope, out t);
					if (t != null && t.NoCase)
						x = x + " COLLATE NOCASE";
					string not = bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT" : "";
					return "(" + x + not + " BETWEEN " + Expr(bt.SecondExpression, scope, out _) + " AND " + Expr(bt.ThirdExpression, scope, out _) + ")";
				}
				case UpdateCall uc:
				{
					TType t;
					object v = m_Ctx.GlobalValue("update:" + uc.Identifier.Value, out t);
					return "(" + Bind(Values.ToStorage(v)) + " <> 0)";
				}
				default:
					throw NotSupported(b, "this condition");
			}
		}
	}
}
