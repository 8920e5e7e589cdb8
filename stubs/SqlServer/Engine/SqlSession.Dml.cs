// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// INSERT, UPDATE and DELETE (with identity and interpreted INSTEAD OF DELETE triggers).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
	internal sealed partial class SqlSession
	{
		enum DmlKind { Insert, Update, Delete }

		sealed class DmlPlan
		{
			public DmlKind Kind;
			public TableInfo Target;
			public string Sql;
			/// <summary>SELECT ... rowid AS rid ... of the rows a DELETE touches.</summary>
			public string RowidSelect;
			public SqlTranslator Tr;
		}

		sealed class TriggerDef
		{
			public string Name;
			public bool InsteadOfDelete;
			public IList<TSqlStatement> Body;
		}

		static readonly ConcurrentDictionary<string, TriggerDef> s_TriggerCache = new ConcurrentDictionary<string, TriggerDef>();

		static TableInfo ResolveDmlTarget(TableReference target, SqlTranslator tr, Scope scope, out string alias)
		{
			var nt = target as NamedTableReference;
			if (nt == null)
				throw NotSupported(target, "this DML target");
			alias = nt.Alias?.Value ?? nt.SchemaObject.BaseIdentifier.Value;
			return tr.ResolveTable(nt.SchemaObject, scope);
		}

		static string Coerce(string sql, TType from, TType to)
		{
			if (to == null || sql == "NULL")
				return sql;
			bool cast = false;
			if (to.IsDateTime && (from == null || !from.IsDateTime || (to.Name == "datetime" && from.Name != "datetime")))
				cast = true;
			else if (to.Name == "uniqueidentifier" && (from == null || from.Name != "uniqueidentifier"))
				cast = true;
			else if (to.Name == "bit" && (from == null || from.Name != "bit"))
				cast = true;
			if (!cast)
				return sql;
			return "tsql_cast(" + sql + ", '" + to + "')";
		}

		// ------------------------------------------------------------ INSERT

		void ExecInsert(InsertStatement s, Frame f)
		{
			var spec = s.InsertSpecification;
			var tr = new SqlTranslator(this);
			var scope = new Scope(null);
			string alias;
			var target = ResolveDmlTarget(spec.Target, tr, scope, out alias);
			List<ColumnInfo> cols;
			if (spec.Columns.Count > 0)
			{
				cols = spec.Columns.Select(c =>
				{
					string n = c.MultiPartIdentifier.Identifiers.Last().Value;
					var ci = target.Find(n);
					if (ci == null)
						throw new SqlErrorException(207, $"Invalid column name '{n}'.");
					return ci;
				}).ToList();
			}
			else
				cols = target.Columns.Where(c => !c.IsIdentity).ToList();
			var v = spec.InsertSource as ValuesInsertSource;
			// Only INSERT ... VALUES runs here; INSERT ... SELECT, INSERT ... EXEC and DEFAULT
			// VALUES throw NotSupported, though SQL Server runs them.
			if (v == null || v.IsDefaultValues)
				throw NotSupported(spec.InsertSource, "this INSERT source");
			var rows = new List<string>();
			foreach (var row in v.RowValues)
			{
				if (row.ColumnValues.Count > cols.Count)
					throw new SqlErrorException(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
				if (row.ColumnValues.Count < cols.Count)
					throw new SqlErrorException(109, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
				var vals = new List<string>();
				for (int i = 0; i < cols.Count; i++)
				{
					TType t;
					vals.Add(Coerce(tr.Expr(row.ColumnValues[i], scope, out t), t, cols[i].Type));
				}
				rows.Add("(" + string.Join(", ", vals) + ")");
			}
			string sql = "INSERT INTO " + target.SqlName + " (" + string.Join(", ", cols.Select(c => Catalog.Q(c.Name))) + ") VALUES " + string.Join(", ", rows);
			RunDml(new DmlPlan { Kind = DmlKind.Insert, Target = target, Sql = sql, Tr = tr }, f);
		}

		// ------------------------------------------------------------ UPDATE / DELETE

		/// <summary>The target of an UPDATE or DELETE (without FROM or TOP) put into a new scope.</summary>
		TableInfo PrepareTarget(TableReference targetRef, FromClause from, TopRowFilter top, SqlTranslator tr, Scope scope, out string alias)
		{
			// An UPDATE or DELETE with a FROM clause or TOP throws here, unlike in SQL Server.
			if (from != null || top != null)
				throw NotSupported(targetRef, "UPDATE or DELETE with FROM or TOP");
			var t = ResolveDmlTarget(targetRef, tr, scope, out alias);
			tr.AddSource(scope, t, alias);
			return t;
		}

		string WhereSql(WhereClause where, SqlTranslator tr, Scope scope)
		{
			if (where == null)
				return "";
			if (where.SearchCondition == null)
				throw NotSupported(where, "WHERE CURRENT OF");
			return " WHERE " + tr.Bool(where.SearchCondition, scope);
		}

		void ExecUpdate(UpdateStatement s, Frame f)
		{
			var spec = s.UpdateSpecification;
			var tr = new SqlTranslator(this);
			var scope = new Scope(null);
			string alias;
			var target = PrepareTarget(spec.Target, spec.FromClause, spec.TopRowFilter, tr, scope, out alias);
			string qa = Catalog.Q(alias);
			var sets = new List<string>();
			foreach (var sc in spec.SetClauses)
			{
				switch (sc)
				{
					// Compound assignments such as +=, and SET clauses that also assign a
					// variable, throw NotSupported here, while SQL Server accepts both.
					case AssignmentSetClause a when a.Column != null && a.Variable == null && a.AssignmentKind == AssignmentKind.Equals:
					{
						string n = a.Column.MultiPartIdentifier.Identifiers.Last().Value;
						var ci = target.Find(n);
						if (ci == null)
							throw new SqlErrorException(207, $"Invalid column name '{n}'.");
						TType t;
						string e = tr.Expr(a.NewValue, scope, out t);
						sets.Add(Catalog.Q(ci.Name) + " = " + Coerce(e, t, ci.Type));
						break;
					}
					case FunctionCallSetClause fcs when fcs.MutatorFunction.FunctionName.Value.Equals("WRITE", StringComparison.OrdinalIgnoreCase):
					{
						var fc = fcs.MutatorFunction;
						var callTarget = fc.CallTarget as MultiPartIdentifierCallTarget;
						if (callTarget == null || fc.Parameters.Count != 3)
							throw NotSupported(fc, "this .WRITE form");
						string n = callTarget.MultiPartIdentifier.Identifiers.Last().Value;
						var ci = target.Find(n);
						if (ci == null)
							throw new SqlErrorException(207, $"Invalid column name '{n}'.");
						string args = string.Join(", ", fc.Parameters.Select(p => tr.Expr(p, scope, out _)));
						sets.Add(Catalog.Q(ci.Name) + " = CAST(tsql_write(" + qa + "." + Catalog.Q(ci.Name) + ", " + args + ") AS BLOB)");
						break;
					}
					default:
						throw NotSupported(sc, "this SET clause in UPDATE");
				}
			}
			string sql = "UPDATE " + target.SqlName + " AS " + qa + " SET " + string.Join(", ", sets) + WhereSql(spec.WhereClause, tr, scope);
			RunDml(new DmlPlan { Kind = DmlKind.Update, Target = target, Sql = sql, Tr = tr }, f);
		}

		void ExecDelete(DeleteStatement s, Frame f)
		{
			var spec = s.DeleteSpecification;
			var tr = new SqlTranslator(this);
			var scope = new Scope(null);
			string alias;
			var target = PrepareTarget(spec.Target, spec.FromClause, spec.TopRowFilter, tr, scope, out alias);
			string qa = Catalog.Q(alias);
			string whereSql = WhereSql(spec.WhereClause, tr, scope);
			string rowidSelect = "SELECT " + qa + ".rowid AS rid FROM " + target.SqlName + " AS " + qa + whereSql;
			string sql = "DELETE FROM " + target.SqlName + " AS " + qa + whereSql;
			RunDml(new DmlPlan { Kind = DmlKind.Delete, Target = target, Sql = sql, RowidSelect = rowidSelect, Tr = tr }, f);
		}

		// ------------------------------------------------------------ running DML with triggers

		void RunDml(DmlPlan plan, Frame f)
		{
			var target = plan.Target;
			// Only enabled INSTEAD OF DELETE triggers ever run: AFTER triggers, and any trigger on
			// INSERT or UPDATE, are stored but never fired, while SQL Server fires all of them.
			var instead = plan.Kind == DmlKind.Delete && !f.InsteadOfTables.Contains(target.Name) ? InsteadOfDeleteTriggers(target.Name) : new List<TriggerDef>();
			long n = 0;
			if (instead.Count == 0)
			{
				n = NonQuery(plan.Sql, plan.Tr);
				if (plan.Kind == DmlKind.Insert)
					CaptureIdentity(target, n);
			}
			else
			{
				var temps = new List<string>();
				try
				{
					Atomic(() =>
					{
						string rids = "temp." + Catalog.Q("_rids_" + (++m_TempCounter).ToString(CultureInfo.InvariantCulture));
						temps.Add(rids);
						NonQuery("CREATE TEMP TABLE " + rids.Substring(5) + " AS " + plan.RowidSelect, plan.Tr);
						var del = CreatePseudo(temps, target, "WHERE rowid IN (SELECT rid FROM " + rids + ")");
						n = Convert.ToInt64(Scalar("SELECT count(*) FROM " + del.SqlName), CultureInfo.InvariantCulture);
						var ins = CreatePseudo(temps, target, "WHERE 0");
						foreach (var t in instead)
							FireTrigger(t, ins, del, f, target.Name);
					});
				}
				finally
				{
					foreach (var t in temps)
						TryExec("DROP TABLE IF EXISTS " + t);
				}
			}
			m_RowCount = n;
			if (!m_NoCount)
				m_Sink.RowCount(n);
		}

		TableInfo CreatePseudo(List<string> temps, TableInfo target, string where)
		{
			string name = "_trg_" + (++m_TempCounter).ToString(CultureInfo.InvariantCulture);
			Exec("CREATE TEMP TABLE " + Catalog.Q(name) + " AS SELECT rowid AS \"__rid\", * FROM " + target.SqlName + " " + where);
			temps.Add("temp." + Catalog.Q(name));
			return new TableInfo { Name = name, SqlName = "temp." + Catalog.Q(name), Columns = target.Columns };
		}

		void CaptureIdentity(TableInfo target, long n)
		{
			if (n <= 0 || target.IdentityColumn == null)
				return;
			long rid = Convert.ToInt64(Scalar("SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
			m_ScopeIdentity = Values.ToNet(rid, TType.Decimal38);
		}

		List<TriggerDef> InsteadOfDeleteTriggers(string table)
		{
			var list = new List<TriggerDef>();
			foreach (var o in m_Catalog.Objects)
			{
				if (o.Type != "TR" || !o.Enabled || !string.Equals(o.Parent, table, StringComparison.OrdinalIgnoreCase) || o.Definition == null)
					continue;
				var td = s_TriggerCache.GetOrAdd(o.Definition, def =>
				{
					var script = m_Engine.Parse(def);
					var body = script.Batches.SelectMany(b => b.Statements).OfType<TriggerStatementBody>().First();
					return new TriggerDef
					{
						Name = body.Name.BaseIdentifier.Value,
						InsteadOfDelete = body.TriggerType == TriggerType.InsteadOf && body.TriggerActions.Any(a => a.TriggerActionType == TriggerActionType.Delete),
						Body = body.StatementList?.Statements ?? new List<TSqlStatement>(),
					};
				});
				if (td.InsteadOfDelete)
					list.Add(td);
			}
			return list;
		}

		/// <summary>Runs a trigger body in its own frame; SET NOCOUNT and @@ROWCOUNT are restored
		/// afterwards, as SQL Server does for modules.</summary>
		void FireTrigger(TriggerDef t, TableInfo ins, TableInfo del, Frame parent, string table)
		{
			var fr = new Frame { InsteadOfTables = new HashSet<string>(parent.InsteadOfTables, StringComparer.OrdinalIgnoreCase) { table } };
			fr.Pseudo["inserted"] = ins;
			fr.Pseudo["deleted"] = del;
			var saveFrame = m_Frame;
			bool saveNoCount = m_NoCount;
			long saveRowCount = m_RowCount;
			m_Frame = fr;
			try
			{
				ExecList(t.Body, fr);
			}
			finally
			{
				DropTempTables(fr);
				m_Frame = saveFrame;
				m_NoCount = saveNoCount;
				m_RowCount = saveRowCount;
			}
		}
	}
}
