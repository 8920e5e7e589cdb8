// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// INSERT, UPDATE and DELETE (with identity, OUTPUT and interpreted T-SQL triggers), and EXEC.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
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
			/// <summary>SELECT ... rowid AS rid ... of the rows an UPDATE or DELETE touches.</summary>
			public string RowidSelect;
			public SqlTranslator Tr;
			public HashSet<string> UpdatedColumns;
			public OutputClause Output;
			public OutputIntoClause OutputInto;
		}

		sealed class TriggerDef
		{
			public string Name;
			public TriggerType Type;
			public HashSet<TriggerActionType> Actions = new HashSet<TriggerActionType>();
			public IList<TSqlStatement> Body;
		}

		static readonly ConcurrentDictionary<string, TriggerDef> s_TriggerCache = new ConcurrentDictionary<string, TriggerDef>();

		TableInfo ResolveDmlTarget(TableReference target, SqlTranslator tr, Scope scope, out string alias)
		{
			switch (target)
			{
				case NamedTableReference nt:
					alias = nt.Alias?.Value ?? nt.SchemaObject.BaseIdentifier.Value;
					return tr.ResolveTable(nt.SchemaObject, scope);
				case VariableTableReference vt:
					alias = vt.Alias?.Value ?? vt.Variable.Name;
					return tr.ResolveTableVariable(vt.Variable.Name);
				default:
					throw NotSupported(target, "this DML target");
			}
		}

		static string Coerce(string sql, TType from, TType to)
		{
			if (to == null || sql == "NULL")
				return sql;
			bool cast = false;
			if (to.IsDateTime && (from == null || !from.IsDateTime || to.Name == "date" || (to.Name == "datetime" && from.Name != "datetime")))
				cast = true;
			else if (to.Name == "uniqueidentifier" && (from == null || from.Name != "uniqueidentifier"))
				cast = true;
			else if (to.Name == "bit" && (from == null || from.Name != "bit"))
				cast = true;
			else if (to.IsDecimal && to.Scale >= 0 && to.Precision > 0 && (from == null || !from.IsInteger))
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
			string with = tr.With(s.WithCtesAndXmlNamespaces, scope);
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
			string source;
			switch (spec.InsertSource)
			{
				case ValuesInsertSource v when v.IsDefaultValues:
					cols.Clear();
					source = "DEFAULT VALUES";
					break;
				case ValuesInsertSource v:
				{
					foreach (var row in v.RowValues)
					{
						if (row.ColumnValues.Count > cols.Count)
							throw new SqlErrorException(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
						if (row.ColumnValues.Count < cols.Count)
							throw new SqlErrorException(109, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
					}
					var keep = Enumerable.Range(0, cols.Count).Where(i => !v.RowValues.All(r => r.ColumnValues[i] is DefaultLiteral)).ToList();
					var rows = new List<string>();
					foreach (var row in v.RowValues)
					{
						var vals = new List<string>();
						foreach (int i in keep)
						{
							if (row.ColumnValues[i] is DefaultLiteral)
								throw NotSupported(row, "DEFAULT mixed with values in a multi-row INSERT");
							TType t;
							vals.Add(Coerce(tr.Expr(row.ColumnValues[i], scope, out t), t, cols[i].Type));
						}
						rows.Add("(" + string.Join(", ", vals) + ")");
					}
					cols = keep.Select(i => cols[i]).ToList();
					source = cols.Count == 0 ? "DEFAULT VALUES" : "VALUES " + string.Join(", ", rows);
					break;
				}
				case SelectInsertSource ss:
				{
					List<OutCol> qc;
					source = tr.Query(ss.Select, scope, out qc, true);
					if (qc.Count != cols.Count)
						throw new SqlErrorException(120, "The select list for the INSERT statement contains a different number of items than the insert list.");
					break;
				}
				default:
					throw NotSupported(spec.InsertSource, "this INSERT source");
			}
			string sql = with + "INSERT INTO " + target.SqlName + (cols.Count > 0 ? " (" + string.Join(", ", cols.Select(c => Catalog.Q(c.Name))) + ") " : " ") + source;
			RunDml(new DmlPlan { Kind = DmlKind.Insert, Target = target, Sql = sql, Tr = tr, Output = spec.OutputClause, OutputInto = spec.OutputIntoClause }, f);
		}

		// ------------------------------------------------------------ UPDATE / DELETE

		/// <summary>Puts the FROM clause of an UPDATE or DELETE into the scope: the target table (found by
		/// its alias or name), the other tables and the inner-join conditions.</summary>
		TableInfo PrepareTarget(TableReference targetRef, FromClause from, SqlTranslator tr, Scope scope, List<string> others, List<string> conds, out string alias)
		{
			if (from == null)
			{
				var t = ResolveDmlTarget(targetRef, tr, scope, out alias);
				tr.AddSource(scope, t, alias);
				return t;
			}
			string targetName = targetRef is NamedTableReference tn ? tn.SchemaObject.BaseIdentifier.Value : ((VariableTableReference)targetRef).Variable.Name;
			var leaves = new List<TableReference>();
			Action<TableReference> collect = null;
			collect = t =>
			{
				switch (t)
				{
					case JoinTableReference j: collect(j.FirstTableReference); collect(j.SecondTableReference); break;
					case JoinParenthesisTableReference jp: collect(jp.Join); break;
					default: leaves.Add(t); break;
				}
			};
			foreach (var t in from.TableReferences)
				collect(t);
			TableReference leaf = leaves.FirstOrDefault(l => l is TableReferenceWithAlias a && a.Alias != null && string.Equals(a.Alias.Value, targetName, StringComparison.OrdinalIgnoreCase))
				?? leaves.FirstOrDefault(l => l is NamedTableReference n && n.Alias == null && string.Equals(n.SchemaObject.BaseIdentifier.Value, targetName, StringComparison.OrdinalIgnoreCase))
				?? leaves.FirstOrDefault(l => l is VariableTableReference v && v.Alias == null && string.Equals(v.Variable.Name, targetName, StringComparison.OrdinalIgnoreCase));
			TableInfo target = null;
			string targetAlias = null;
			if (leaf == null)
			{
				target = ResolveDmlTarget(targetRef, tr, scope, out targetAlias);
				tr.AddSource(scope, target, targetAlias);
			}
			Func<TableReference, bool> contains = null;
			contains = t => t == leaf || (t is JoinTableReference j && (contains(j.FirstTableReference) || contains(j.SecondTableReference))) || (t is JoinParenthesisTableReference jp && contains(jp.Join));
			Action<TableReference> walk = null;
			walk = t =>
			{
				if (leaf != null && t == leaf)
				{
					int before = scope.Sources.Count;
					tr.TableRef(t, scope);
					var src = scope.Sources[before];
					target = src.Table;
					targetAlias = src.Alias;
					return;
				}
				if (leaf != null && contains(t))
				{
					switch (t)
					{
						case QualifiedJoin qj when qj.QualifiedJoinType == QualifiedJoinType.Inner:
							walk(qj.FirstTableReference);
							walk(qj.SecondTableReference);
							conds.Add(tr.Bool(qj.SearchCondition, scope));
							return;
						case UnqualifiedJoin uj when uj.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
							walk(uj.FirstTableReference);
							walk(uj.SecondTableReference);
							return;
						case JoinParenthesisTableReference jp:
							walk(jp.Join);
							return;
						default:
							throw NotSupported(t, "an outer join around the target of UPDATE or DELETE");
					}
				}
				others.Add(tr.TableRef(t, scope));
			};
			foreach (var t in from.TableReferences)
				walk(t);
			alias = targetAlias;
			return target;
		}

		void ExecUpdate(UpdateStatement s, Frame f)
		{
			var spec = s.UpdateSpecification;
			var tr = new SqlTranslator(this);
			var scope = new Scope(null);
			string with = tr.With(s.WithCtesAndXmlNamespaces, scope);
			var others = new List<string>();
			var conds = new List<string>();
			string alias;
			var target = PrepareTarget(spec.Target, spec.FromClause, tr, scope, others, conds, out alias);
			string qa = Catalog.Q(alias);
			var sets = new List<string>();
			var updated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var sc in spec.SetClauses)
			{
				switch (sc)
				{
					case AssignmentSetClause a when a.Column != null && a.Variable == null:
					{
						string n = a.Column.MultiPartIdentifier.Identifiers.Last().Value;
						var ci = target.Find(n);
						if (ci == null)
							throw new SqlErrorException(207, $"Invalid column name '{n}'.");
						if (a.NewValue is DefaultLiteral)
							throw NotSupported(a, "SET column = DEFAULT");
						TType t;
						string e = tr.Expr(a.NewValue, scope, out t);
						if (a.AssignmentKind != AssignmentKind.Equals)
						{
							string cur = qa + "." + Catalog.Q(ci.Name);
							switch (a.AssignmentKind)
							{
								case AssignmentKind.AddEquals: e = ci.Type != null && ci.Type.IsString ? "(" + cur + " || " + e + ")" : "(" + cur + " + " + e + ")"; break;
								case AssignmentKind.SubtractEquals: e = "(" + cur + " - " + e + ")"; break;
								case AssignmentKind.MultiplyEquals: e = "(" + cur + " * " + e + ")"; break;
								case AssignmentKind.DivideEquals: e = "(" + cur + " / " + e + ")"; break;
								case AssignmentKind.ModEquals: e = "(" + cur + " % " + e + ")"; break;
								case AssignmentKind.ConcatEquals: e = "(" + cur + " || " + e + ")"; break;
								default: throw NotSupported(a, "this assignment operator");
							}
							t = ci.Type;
						}
						sets.Add(Catalog.Q(ci.Name) + " = " + Coerce(e, t, ci.Type));
						updated.Add(ci.Name);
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
						updated.Add(ci.Name);
						break;
					}
					default:
						throw NotSupported(sc, "this SET clause in UPDATE");
				}
			}
			if (spec.WhereClause != null)
			{
				if (spec.WhereClause.SearchCondition == null)
					throw NotSupported(spec.WhereClause, "WHERE CURRENT OF");
				conds.Add(tr.Bool(spec.WhereClause.SearchCondition, scope));
			}
			string whereSql = conds.Count > 0 ? " WHERE " + string.Join(" AND ", conds) : "";
			string fromSql = others.Count > 0 ? " FROM " + string.Join(", ", others) : "";
			string limit = spec.TopRowFilter != null ? " LIMIT " + tr.Expr(spec.TopRowFilter.Expression, scope, out _) : "";
			string rowidSelect = with + "SELECT " + qa + ".rowid AS rid FROM " + target.SqlName + " AS " + qa + (others.Count > 0 ? ", " + string.Join(", ", others) : "") + whereSql + limit;
			string sql;
			if (limit.Length > 0)
				sql = "UPDATE " + target.SqlName + " AS " + qa + " SET " + string.Join(", ", sets) + fromSql + (whereSql.Length > 0 ? whereSql + " AND " : " WHERE ") + qa + ".rowid IN (" + rowidSelect + ")";
			else
				sql = with + "UPDATE " + target.SqlName + " AS " + qa + " SET " + string.Join(", ", sets) + fromSql + whereSql;
			RunDml(new DmlPlan { Kind = DmlKind.Update, Target = target, Sql = sql, RowidSelect = rowidSelect, Tr = tr, UpdatedColumns = updated, Output = spec.OutputClause, OutputInto = spec.OutputIntoClause }, f);
		}

		void ExecDelete(DeleteStatement s, Frame f)
		{
			var spec = s.DeleteSpecification;
			var tr = new SqlTranslator(this);
			var scope = new Scope(null);
			string with = tr.With(s.WithCtesAndXmlNamespaces, scope);
			var others = new List<string>();
			var conds = new List<string>();
			string alias;
			var target = PrepareTarget(spec.Target, spec.FromClause, tr, scope, others, conds, out alias);
			string qa = Catalog.Q(alias);
			if (spec.WhereClause != null)
			{
				if (spec.WhereClause.SearchCondition == null)
					throw NotSupported(spec.WhereClause, "WHERE CURRENT OF");
				conds.Add(tr.Bool(spec.WhereClause.SearchCondition, scope));
			}
			string whereSql = conds.Count > 0 ? " WHERE " + string.Join(" AND ", conds) : "";
			string limit = spec.TopRowFilter != null ? " LIMIT " + tr.Expr(spec.TopRowFilter.Expression, scope, out _) : "";
			string rowidSelect = with + "SELECT " + qa + ".rowid AS rid FROM " + target.SqlName + " AS " + qa + (others.Count > 0 ? ", " + string.Join(", ", others) : "") + whereSql + limit;
			string sql;
			if (others.Count == 0 && limit.Length == 0)
				sql = with + "DELETE FROM " + target.SqlName + " AS " + qa + whereSql;
			else
				sql = "DELETE FROM " + target.SqlName + " WHERE rowid IN (" + rowidSelect + ")";
			RunDml(new DmlPlan { Kind = DmlKind.Delete, Target = target, Sql = sql, RowidSelect = rowidSelect, Tr = tr, Output = spec.OutputClause, OutputInto = spec.OutputIntoClause }, f);
		}

		// ------------------------------------------------------------ running DML with triggers

		void RunDml(DmlPlan plan, Frame f)
		{
			var target = plan.Target;
			bool triggerable = !target.SqlName.StartsWith("temp.", StringComparison.Ordinal) && !target.IsView;
			var action = plan.Kind == DmlKind.Insert ? TriggerActionType.Insert : plan.Kind == DmlKind.Update ? TriggerActionType.Update : TriggerActionType.Delete;
			var instead = triggerable && !f.InsteadOfTables.Contains(target.Name) ? Triggers(target.Name, action, true) : new List<TriggerDef>();
			var after = triggerable ? Triggers(target.Name, action, false).Where(t => !f.ActiveTriggers.Contains(t.Name)).ToList() : new List<TriggerDef>();
			bool output = plan.Output != null || plan.OutputInto != null;
			long n = 0;
			if (instead.Count == 0 && after.Count == 0 && !output)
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
						TableInfo del = null, ins = null;
						string rids = null;
						if (plan.Kind != DmlKind.Insert)
						{
							rids = "temp." + Catalog.Q("_rids_" + (++m_TempCounter).ToString(CultureInfo.InvariantCulture));
							temps.Add(rids);
							NonQuery("CREATE TEMP TABLE " + rids.Substring(5) + " AS " + plan.RowidSelect, plan.Tr);
							del = CreatePseudo(temps, target, "WHERE rowid IN (SELECT rid FROM " + rids + ")");
						}
						long maxBefore = 0;
						if (plan.Kind == DmlKind.Insert)
							maxBefore = Convert.ToInt64(Scalar("SELECT ifnull(max(rowid), 0) FROM " + target.SqlName), CultureInfo.InvariantCulture);
						if (instead.Count > 0)
						{
							if (plan.Kind != DmlKind.Delete)
								throw new SqlErrorException(40000, "The SQL Server stand-in runs INSTEAD OF triggers for DELETE only.");
							n = Convert.ToInt64(Scalar("SELECT count(*) FROM " + del.SqlName), CultureInfo.InvariantCulture);
							ins = CreatePseudo(temps, target, "WHERE 0");
							foreach (var t in instead)
								FireTrigger(t, ins, del, null, f, target.Name);
							return;
						}
						n = NonQuery(plan.Sql, plan.Tr);
						if (plan.Kind == DmlKind.Insert)
						{
							CaptureIdentity(target, n);
							ins = CreatePseudo(temps, target, "WHERE rowid > " + maxBefore.ToString(CultureInfo.InvariantCulture));
						}
						else if (plan.Kind == DmlKind.Update)
							ins = CreatePseudo(temps, target, "WHERE rowid IN (SELECT rid FROM " + rids + ")");
						else
							ins = CreatePseudo(temps, target, "WHERE 0");
						if (del == null)
							del = CreatePseudo(temps, target, "WHERE 0");
						if (output)
							EmitOutput(plan, ins, del);
						object saveScope = m_ScopeIdentity;
						foreach (var t in after)
							FireTrigger(t, ins, del, plan.UpdatedColumns, f, target.Name);
						m_ScopeIdentity = saveScope;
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
			object id = target.IdentityIsRowid ? rid : Scalar("SELECT " + Catalog.Q(target.IdentityColumn) + " FROM " + target.SqlName + " WHERE rowid = @r", ("@r", rid));
			m_ScopeIdentity = m_Identity = Values.ToNet(id, TType.Decimal38);
		}

		void EmitOutput(DmlPlan plan, TableInfo ins, TableInfo del)
		{
			var clause = plan.Output != null ? plan.Output.SelectColumns : plan.OutputInto.SelectColumns;
			var tr = new SqlTranslator(this);
			var sc = new Scope(null);
			string from;
			switch (plan.Kind)
			{
				case DmlKind.Insert:
					tr.AddSource(sc, ins, "inserted");
					from = ins.SqlName + " AS \"inserted\" ORDER BY \"inserted\".\"__rid\"";
					break;
				case DmlKind.Delete:
					tr.AddSource(sc, del, "deleted");
					from = del.SqlName + " AS \"deleted\" ORDER BY \"deleted\".\"__rid\"";
					break;
				default:
					tr.AddSource(sc, ins, "inserted");
					tr.AddSource(sc, del, "deleted");
					from = ins.SqlName + " AS \"inserted\" JOIN " + del.SqlName + " AS \"deleted\" ON \"inserted\".\"__rid\" = \"deleted\".\"__rid\" ORDER BY \"inserted\".\"__rid\"";
					break;
			}
			var cols = new List<OutCol>();
			var items = tr.SelectItems(clause, sc, cols);
			string sql = "SELECT " + string.Join(", ", items) + " FROM " + from;
			if (plan.Output != null)
			{
				string[] decl;
				var rows = Rows(sql, tr, out decl);
				m_Sink.ResultSet(BuildResultSet(cols, rows, decl));
				return;
			}
			var into = plan.OutputInto;
			var tr2 = tr;
			string alias;
			var intoTable = ResolveDmlTarget(into.IntoTable, tr2, new Scope(null), out alias);
			var intoCols = into.IntoTableColumns.Count > 0
				? into.IntoTableColumns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList()
				: intoTable.Columns.Where(c => !c.IsIdentity).Select(c => c.Name).ToList();
			NonQuery("INSERT INTO " + intoTable.SqlName + " (" + string.Join(", ", intoCols.Select(Catalog.Q)) + ") " + sql, tr);
		}

		List<TriggerDef> Triggers(string table, TriggerActionType action, bool insteadOf)
		{
			var list = new List<TriggerDef>();
			foreach (var o in m_Catalog.Objects)
			{
				if (o.Type != "TR" || !o.Enabled || !string.Equals(o.Parent, table, StringComparison.OrdinalIgnoreCase) || o.Definition == null)
					continue;
				var td = s_TriggerCache.GetOrAdd(o.Definition, def =>
				{
					var script = m_Engine.Parse(def);
					var body = script.Batches.SelectMany(b => b.Statements).OfType<TriggerStatementBody>().FirstOrDefault();
					if (body == null)
						return null;
					var d = new TriggerDef { Name = body.Name.BaseIdentifier.Value, Type = body.TriggerType, Body = body.StatementList?.Statements ?? new List<TSqlStatement>() };
					foreach (var a in body.TriggerActions)
						d.Actions.Add(a.TriggerActionType);
					return d;
				});
				if (td == null || !td.Actions.Contains(action))
					continue;
				if ((td.Type == TriggerType.InsteadOf) != insteadOf)
					continue;
				list.Add(td);
			}
			return list;
		}

		void FireTrigger(TriggerDef t, TableInfo ins, TableInfo del, HashSet<string> updated, Frame parent, string table)
		{
			if (m_Depth >= 32)
				throw new SqlErrorException(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
			var fr = new Frame
			{
				ActiveTriggers = new HashSet<string>(parent.ActiveTriggers, StringComparer.OrdinalIgnoreCase) { t.Name },
				InsteadOfTables = new HashSet<string>(parent.InsteadOfTables, StringComparer.OrdinalIgnoreCase),
				UpdatedColumns = updated,
			};
			if (t.Type == TriggerType.InsteadOf)
				fr.InsteadOfTables.Add(table);
			fr.Pseudo["inserted"] = ins;
			fr.Pseudo["deleted"] = del;
			RunInFrame(fr, t.Body);
		}

		/// <summary>Runs a trigger or procedure body in its own frame; SET NOCOUNT and @@ROWCOUNT are
		/// restored afterwards, as SQL Server does for modules.</summary>
		object RunInFrame(Frame fr, IList<TSqlStatement> body)
		{
			var saveFrame = m_Frame;
			bool saveNoCount = m_NoCount;
			long saveRowCount = m_RowCount;
			m_Depth++;
			m_Frame = fr;
			try
			{
				ExecList(body, fr);
				return null;
			}
			catch (ReturnSignal r)
			{
				return r.Value;
			}
			finally
			{
				DropTempTables(fr);
				m_Frame = saveFrame;
				m_NoCount = saveNoCount;
				m_RowCount = saveRowCount;
				m_Depth--;
			}
		}

		// ------------------------------------------------------------ EXEC

		void ExecExecute(ExecuteStatement s, Frame f)
		{
			var spec = s.ExecuteSpecification;
			switch (spec.ExecutableEntity)
			{
				case ExecutableStringList sl:
				{
					string sql = string.Concat(sl.Strings.Select(x => SqlFunctions.AsString(EvalScalar(x, out _) ?? "")));
					var script = m_Engine.Parse(sql);
					var fr = new Frame { ActiveTriggers = f.ActiveTriggers, InsteadOfTables = f.InsteadOfTables };
					RunInFrame(fr, script.Batches.SelectMany(b => b.Statements).ToList());
					break;
				}
				case ExecutableProcedureReference pr:
				{
					string name;
					if (pr.ProcedureReference.ProcedureVariable != null)
						name = SqlFunctions.AsString(EvalScalar(pr.ProcedureReference.ProcedureVariable, out _));
					else
						name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
					object rc = CallProcedure(Catalog.LastPart(name), pr.Parameters, f);
					if (spec.Variable != null)
						AssignVariable(spec.Variable.Name, AssignmentKind.Equals, Values.ToStorage(rc ?? 0), TType.Int);
					break;
				}
				default:
					throw NotSupported(s, "this EXEC form");
			}
		}

		object CallProcedure(string name, IList<ExecuteParameter> prms, Frame f)
		{
			switch (name.ToLowerInvariant())
			{
				case "sp_getapplock":
					// The package lock: inside a transaction, take SQLite's write lock (held to the end).
					if (m_TranCount > 0)
						Exec($"UPDATE \"{Catalog.MetaInfo}\" SET \"value\" = \"value\" WHERE \"key\" = 'applock'");
					return 0;
				case "sp_releaseapplock":
					return 0;
				case "sp_reset_connection":
					ResetConnection();
					return 0;
				case "sp_executesql":
					return ExecuteSql(prms, f);
			}
			var obj = m_Catalog.FindObject(name, "P");
			if (obj == null || obj.Definition == null)
				throw new SqlErrorException(2812, $"Could not find stored procedure '{name}'.");
			var script = m_Engine.Parse(obj.Definition);
			var body = script.Batches.SelectMany(b => b.Statements).OfType<ProcedureStatementBody>().FirstOrDefault();
			if (body == null)
				throw new SqlErrorException(2812, $"Could not find stored procedure '{name}'.");
			var fr = new Frame { ActiveTriggers = f.ActiveTriggers, InsteadOfTables = f.InsteadOfTables };
			var outputs = new List<(string callerVar, string procVar)>();
			for (int i = 0; i < body.Parameters.Count; i++)
			{
				var pp = body.Parameters[i];
				string pn = NormalizeVarName(pp.VariableName.Value);
				var ep = prms.FirstOrDefault(x => x.Variable != null && string.Equals(NormalizeVarName(x.Variable.Name), pn, StringComparison.OrdinalIgnoreCase))
					?? (i < prms.Count && prms[i].Variable == null ? prms[i] : null);
				if (pp.Modifier == ParameterModifier.ReadOnly && ep?.ParameterValue is VariableReference tvr)
				{
					var tv = FindVariable(tvr.Name);
					fr.Vars[pn] = new Variable { Name = pn, Table = tv?.Table };
					continue;
				}
				var type = TType.FromDataType(pp.DataType);
				object val = null;
				if (ep != null && !(ep.ParameterValue is DefaultLiteral))
					val = EvalScalar(ep.ParameterValue, out _);
				else if (pp.Value != null)
					val = EvalScalar(pp.Value, out _);
				else if (ep == null)
					throw new SqlErrorException(201, $"Procedure or function '{name}' expects parameter '{pn}', which was not supplied.");
				fr.Vars[pn] = new Variable { Name = pn, Type = type, Value = Values.ToNet(val, type) };
				if (ep != null && ep.IsOutput && ep.ParameterValue is VariableReference ovr)
					outputs.Add((ovr.Name, pn));
			}
			object rc = RunInFrame(fr, body.StatementList?.Statements ?? new List<TSqlStatement>());
			foreach (var (callerVar, procVar) in outputs)
				AssignVariable(callerVar, AssignmentKind.Equals, Values.ToStorage(fr.Vars[procVar].Value), fr.Vars[procVar].Type);
			return rc ?? 0;
		}

		static readonly Regex s_ParamDef = new Regex(@"^\s*(@[\w@#$]+)\s+(.+?)(\s+(OUTPUT|OUT|READONLY))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		object ExecuteSql(IList<ExecuteParameter> prms, Frame f)
		{
			if (prms.Count == 0)
				throw new SqlErrorException(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
			string sql = SqlFunctions.AsString(EvalScalar(prms[0].ParameterValue, out _));
			var fr = new Frame { ActiveTriggers = f.ActiveTriggers, InsteadOfTables = f.InsteadOfTables };
			var outputs = new List<(string, string)>();
			if (prms.Count > 1)
			{
				string defs = SqlFunctions.AsString(EvalScalar(prms[1].ParameterValue, out _)) ?? "";
				var parts = new List<string>();
				int depth = 0, start = 0;
				for (int i = 0; i < defs.Length; i++)
				{
					if (defs[i] == '(') depth++;
					else if (defs[i] == ')') depth--;
					else if (defs[i] == ',' && depth == 0)
					{
						parts.Add(defs.Substring(start, i - start));
						start = i + 1;
					}
				}
				parts.Add(defs.Substring(start));
				int pos = 2;
				foreach (var part in parts.Where(p => p.Trim().Length > 0))
				{
					var m = s_ParamDef.Match(part);
					if (!m.Success)
						throw new SqlErrorException(102, $"Incorrect syntax in the parameter definitions of sp_executesql: {part}");
					string pn = m.Groups[1].Value;
					var type = TType.Parse(m.Groups[2].Value.Trim());
					var ep = prms.Skip(2).FirstOrDefault(x => x.Variable != null && string.Equals(x.Variable.Name, pn, StringComparison.OrdinalIgnoreCase))
						?? (pos < prms.Count && prms[pos].Variable == null ? prms[pos] : null);
					pos++;
					object val = ep != null ? EvalScalar(ep.ParameterValue, out _) : null;
					fr.Vars[pn] = new Variable { Name = pn, Type = type, Value = Values.ToNet(val, type) };
					if (ep != null && ep.IsOutput && ep.ParameterValue is VariableReference ovr)
						outputs.Add((ovr.Name, pn));
				}
			}
			var script = m_Engine.Parse(sql);
			object rc = RunInFrame(fr, script.Batches.SelectMany(b => b.Statements).ToList());
			foreach (var (callerVar, procVar) in outputs)
				AssignVariable(callerVar, AssignmentKind.Equals, Values.ToStorage(fr.Vars[procVar].Value), fr.Vars[procVar].Type);
			return rc ?? 0;
		}
	}
}
