// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// one client connection on the engine: its SQLite connection, variables, SET options and transaction.
using System;
using System.Collections.Generic;
using System.Data;
using IsolationLevel = System.Data.IsolationLevel;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
	internal sealed partial class SqlSession : IEngineSession, ITranslationContext
	{
		readonly SqlEngine m_Engine;
		readonly SqliteConnection m_Conn;
		readonly int m_Spid;
		Catalog m_Catalog;
		string m_DatabaseName = "PdbSync";
		bool m_NoCount;
		bool m_XactAbort;
		IsolationLevel m_Isolation = IsolationLevel.ReadCommitted;
		int m_TranCount;
		long m_RowCount;
		object m_ScopeIdentity;
		SqlErrorException m_FunctionError;
		Frame m_Frame;
		IBatchSink m_Sink;
		int m_TempCounter;
		readonly Dictionary<string, TableInfo> m_SystemViews;
		bool m_Disposed;

		public SqlSession(SqlEngine engine, int spid)
		{
			m_Engine = engine;
			m_Spid = spid;
			m_Conn = engine.OpenConnection();
			SqlFunctions.Register(m_Conn, () => m_Catalog, () => m_DatabaseName, ex => m_FunctionError = ex);
			m_Catalog = engine.CachedCatalog(m_Conn);
			m_SystemViews = engine.SystemViewInfo;
		}

		public string DatabaseName => m_DatabaseName;
		public bool InTransaction => m_TranCount > 0;
		public Catalog Catalog => m_Catalog;

		// ------------------------------------------------------------ IEngineSession

		public void Execute(string sql, IList<BatchParameter> parameters, IBatchSink sink)
		{
			if (m_Disposed)
				throw new ObjectDisposedException(nameof(SqlSession));
			var script = m_Engine.Parse(sql ?? "");
			m_Sink = sink ?? NullSink.Instance;
			var frame = new Frame();
			var saveFrame = m_Frame;
			m_Frame = frame;
			try
			{
				Guard(() => RefreshCatalog(false));
				if (parameters != null)
				{
					foreach (var p in parameters)
						DefineParameter(frame, p);
				}
				// All batches of one call share this frame, so a variable declared before GO is
				// still visible after it; in SQL Server a variable lives only for its batch.
				foreach (var batch in script.Batches)
					ExecList(batch.Statements, frame);
				if (parameters != null)
				{
					foreach (var p in parameters)
					{
						if (!p.IsOutput)
							continue;
						Variable v;
						if (frame.Vars.TryGetValue(NormalizeVarName(p.Name), out v) && v.Table == null)
							p.Value = v.Value;
					}
				}
			}
			catch (SqlErrorException)
			{
				// Any error ends the whole call here, so the statements after it never run; in SQL
				// Server many errors, such as a key violation with XACT_ABORT OFF, end only that
				// statement and the batch goes on.
				if (m_XactAbort && m_TranCount > 0)
					RollbackAll();
				SyncTransactionState();
				throw;
			}
			finally
			{
				DropTempTables(frame);
				m_Frame = saveFrame;
				m_Sink = null;
			}
		}

		public void BeginTransaction(IsolationLevel level)
		{
			if (level != IsolationLevel.Unspecified)
				m_Isolation = level;
			Guard(BeginTran);
		}

		public void CommitTransaction()
		{
			if (m_TranCount == 0)
				throw new SqlErrorException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			Guard(() => Exec("COMMIT"));
			// The count is zeroed even when BEGIN was nested, so one commit ends the whole
			// transaction; in SQL Server a COMMIT with @@TRANCOUNT above 1 only decrements it.
			m_TranCount = 0;
		}

		public void RollbackTransaction()
		{
			if (m_TranCount == 0)
				throw new SqlErrorException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			RollbackAll();
		}

		/// <summary>What sp_reset_connection does: the state a pooled connection starts with (the
		/// database chosen by USE stays).</summary>
		public void ResetConnection()
		{
			if (m_TranCount > 0)
				RollbackAll();
			m_NoCount = false;
			m_XactAbort = false;
			m_Isolation = IsolationLevel.ReadCommitted;
			m_RowCount = 0;
			m_ScopeIdentity = null;
		}

		public void Dispose()
		{
			if (m_Disposed)
				return;
			m_Disposed = true;
			try
			{
				if (m_TranCount > 0)
					TryExec("ROLLBACK");
			}
			finally
			{
				m_Conn.Dispose();
			}
		}

		sealed class NullSink : IBatchSink
		{
			public static readonly NullSink Instance = new NullSink();
			public void ResultSet(ResultSet rs) { }
			public void RowCount(long count) { }
		}

		// ------------------------------------------------------------ transactions

		void BeginTran()
		{
			if (m_TranCount == 0)
			{
				// The isolation level only picks when SQLite takes its locks: DEFERRED waits for
				// the first access for ReadUncommitted, Snapshot and Chaos, and IMMEDIATE takes
				// the write lock at begin for the rest, so only one session writes at a time; SQL
				// Server instead locks or versions individual rows and pages.
				bool deferred = m_Isolation == IsolationLevel.ReadUncommitted || m_Isolation == IsolationLevel.Snapshot || m_Isolation == IsolationLevel.Chaos;
				Exec(deferred ? "BEGIN DEFERRED" : "BEGIN IMMEDIATE");
			}
			m_TranCount++;
		}

		void RollbackAll()
		{
			TryExec("ROLLBACK");
			m_TranCount = 0;
			try
			{
				RefreshCatalog(false);
			}
			catch (SqliteException)
			{
			}
		}

		/// <summary>SQLite ends a transaction by itself on some errors; keep the count in step.</summary>
		void SyncTransactionState()
		{
			if (m_TranCount > 0 && SQLitePCL.raw.sqlite3_get_autocommit(m_Conn.Handle) != 0)
			{
				m_TranCount = 0;
				try
				{
					RefreshCatalog(false);
				}
				catch (SqliteException)
				{
				}
			}
		}

		/// <summary>Runs several SQLite statements as one T-SQL statement: all or nothing.</summary>
		void Atomic(Action action)
		{
			string sp = "tsql_sp_" + (++m_TempCounter).ToString(CultureInfo.InvariantCulture);
			bool outer = m_TranCount == 0 && SQLitePCL.raw.sqlite3_get_autocommit(m_Conn.Handle) != 0;
			Exec(outer ? "BEGIN IMMEDIATE" : "SAVEPOINT " + sp);
			try
			{
				action();
				Exec(outer ? "COMMIT" : "RELEASE " + sp);
			}
			catch
			{
				if (outer)
					TryExec("ROLLBACK");
				else
				{
					TryExec("ROLLBACK TO " + sp);
					TryExec("RELEASE " + sp);
				}
				throw;
			}
		}

		// ------------------------------------------------------------ catalog

		void RefreshCatalog(bool force)
		{
			if (force)
				m_Catalog = m_Engine.LoadCatalog(m_Conn, m_TranCount == 0);
			else if (Catalog.ReadVersion(m_Conn) != m_Catalog.Version)
				m_Catalog = m_Engine.CachedCatalog(m_Conn);
		}

		void SchemaChanged()
		{
			Catalog.BumpVersion(m_Conn);
			RefreshCatalog(true);
		}

		// ------------------------------------------------------------ ITranslationContext

		public Variable FindVariable(string name)
		{
			Variable v;
			return m_Frame != null && m_Frame.Vars.TryGetValue(NormalizeVarName(name), out v) ? v : null;
		}

		public TableInfo FindPseudoTable(string name)
		{
			TableInfo t;
			return m_Frame != null && m_Frame.Pseudo.TryGetValue(name, out t) ? t : null;
		}

		public TableInfo FindSystemView(string schema, string name)
		{
			TableInfo t;
			return m_SystemViews.TryGetValue(schema.ToLowerInvariant() + "." + name.ToLowerInvariant(), out t) ? t : null;
		}

		public object GlobalValue(string name, out TType type)
		{
			switch (name.ToLowerInvariant())
			{
				case "@@rowcount": type = TType.Int; return (int)m_RowCount;
				case "@@version": type = new TType("nvarchar", 300); return m_Engine.Version;
				case "scope_identity": type = TType.Decimal38; return m_ScopeIdentity;
				// Only @@ROWCOUNT, @@VERSION and SCOPE_IDENTITY are known; any other name passed
				// here raises error 137, while SQL Server has many more, such as @@TRANCOUNT or
				// @@ERROR.
				default: throw new SqlErrorException(137, $"Must declare the scalar variable \"{name}\".");
			}
		}

		// ------------------------------------------------------------ SQLite helpers

		internal void Exec(string sql, params (string, object)[] prm) => Catalog.Exec(m_Conn, sql, prm);

		void TryExec(string sql)
		{
			try
			{
				Exec(sql);
			}
			catch (SqliteException)
			{
			}
		}

		object Scalar(string sql, params (string, object)[] prm)
		{
			using (var cmd = m_Conn.CreateCommand())
			{
				cmd.CommandText = sql;
				foreach (var p in prm)
					cmd.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>Set the environment variable SQLSTANDIN_TRACE=1 to print every SQLite statement to stderr.</summary>
		static readonly bool s_Trace = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";

		SqliteCommand Command(string sql, SqlTranslator tr)
		{
			if (s_Trace)
				Console.Error.WriteLine("[sqlite " + m_Spid + "] " + sql);
			var cmd = m_Conn.CreateCommand();
			cmd.CommandText = sql;
			if (tr != null)
			{
				foreach (var kv in tr.Parameters)
				{
					if (sql.IndexOf(kv.Key, StringComparison.Ordinal) >= 0)
						cmd.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);
				}
			}
			return cmd;
		}

		long NonQuery(string sql, SqlTranslator tr)
		{
			using (var cmd = Command(sql, tr))
				return cmd.ExecuteNonQuery();
		}

		object ScalarT(string sql, SqlTranslator tr)
		{
			using (var cmd = Command(sql, tr))
			{
				object v = cmd.ExecuteScalar();
				return v is DBNull ? null : v;
			}
		}

		List<object[]> Rows(string sql, SqlTranslator tr, out string[] declTypes)
		{
			var rows = new List<object[]>();
			using (var cmd = Command(sql, tr))
			using (var r = cmd.ExecuteReader())
			{
				declTypes = new string[r.FieldCount];
				for (int i = 0; i < r.FieldCount; i++)
				{
					try
					{
						declTypes[i] = r.GetDataTypeName(i);
					}
					catch (Exception)
					{
						declTypes[i] = null;
					}
				}
				while (r.Read())
				{
					var row = new object[r.FieldCount];
					for (int i = 0; i < row.Length; i++)
						row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
					rows.Add(row);
				}
			}
			return rows;
		}

		/// <summary>Runs an action and turns SQLite errors into T-SQL errors.</summary>
		void Guard(Action a)
		{
			m_FunctionError = null;
			try
			{
				a();
			}
			catch (SqliteException ex)
			{
				throw MapError(ex);
			}
			catch (InvalidCastException ex)
			{
				throw new SqlErrorException(245, ex.Message);
			}
			catch (OverflowException ex)
			{
				throw new SqlErrorException(8115, "Arithmetic overflow error: " + ex.Message);
			}
			catch (FormatException ex)
			{
				throw new SqlErrorException(245, "Conversion failed: " + ex.Message);
			}
		}

		SqlErrorException MapError(SqliteException ex)
		{
			if (m_FunctionError != null)
			{
				var fe = m_FunctionError;
				m_FunctionError = null;
				return fe;
			}
			string msg = ex.Message;
			string prefix = $"SQLite Error {ex.SqliteErrorCode}: '";
			if (msg.StartsWith(prefix) && msg.EndsWith("'."))
				msg = msg.Substring(prefix.Length, msg.Length - prefix.Length - 2);
			int code = ex.SqliteErrorCode;
			if (code == 5 || code == 6)
				return new SqlErrorException(1222, "Lock request time out period exceeded. (" + msg + ")");
			if (msg.StartsWith("UNIQUE constraint failed: ") || msg.StartsWith("PRIMARY KEY"))
			{
				string cols = msg.Substring(msg.IndexOf(':') + 1).Trim();
				string table = cols.Split(',')[0].Trim().Split('.')[0];
				var t = m_Catalog.FindTable(table);
				var colNames = cols.Split(',').Select(c => c.Trim().Substring(c.Trim().IndexOf('.') + 1)).ToList();
				bool pk = t != null && t.Columns.Where(c => c.IsPrimaryKey).Select(c => c.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
					.SequenceEqual(colNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
				if (pk)
				{
					var pkObj = m_Catalog.Objects.FirstOrDefault(o => o.Type == "PK" && string.Equals(o.Parent, table, StringComparison.OrdinalIgnoreCase));
					return new SqlErrorException(2627, $"Violation of PRIMARY KEY constraint '{pkObj?.Name ?? "PK_" + table}'. Cannot insert duplicate key in object 'dbo.{table}'.", 14);
				}
				return new SqlErrorException(2601, $"Cannot insert duplicate key row in object 'dbo.{table}' with unique index on ({string.Join(", ", colNames)}).", 14);
			}
			if (msg.StartsWith("NOT NULL constraint failed: "))
			{
				string tc = msg.Substring("NOT NULL constraint failed: ".Length).Trim();
				int dot = tc.IndexOf('.');
				return new SqlErrorException(515, $"Cannot insert the value NULL into column '{tc.Substring(dot + 1)}', table '{m_DatabaseName}.dbo.{tc.Substring(0, Math.Max(dot, 0))}'; column does not allow nulls. INSERT fails.");
			}
			if (msg.StartsWith("CHECK constraint failed"))
				return new SqlErrorException(547, "The statement conflicted with a CHECK constraint. " + msg);
			if (msg.StartsWith("no such table: "))
				return new SqlErrorException(208, $"Invalid object name '{msg.Substring("no such table: ".Length)}'.");
			if (msg.StartsWith("no such column: "))
				return new SqlErrorException(207, $"Invalid column name '{msg.Substring("no such column: ".Length)}'.");
			if (msg.StartsWith("no such function: "))
				return new SqlErrorException(195, $"'{msg.Substring("no such function: ".Length)}' is not a recognized built-in function name.");
			if (msg.StartsWith("table ") && msg.Contains("already exists"))
				return new SqlErrorException(2714, "There is already an object with this name in the database. (" + msg + ")");
			// SQLite errors with no mapping above come back as error 50000 with SQLite's text, not
			// as the number SQL Server would raise.
			return new SqlErrorException(50000, "SQL Server stand-in (SQLite): " + msg);
		}

		static string NormalizeVarName(string name) => name.StartsWith("@") ? name : "@" + name;

		// ------------------------------------------------------------ parameters and variables

		void DefineParameter(Frame frame, BatchParameter p)
		{
			string name = NormalizeVarName(p.Name);
			string typeName = p.SqlType;
			List<ColumnInfo> cols = typeName != null ? m_Catalog.TableTypeColumns(typeName) : null;
			if (p.TableRows != null && cols == null)
				throw new SqlErrorException(2715, $"Column, parameter, or variable {name}: Cannot find data type {typeName}.");
			if (cols != null)
			{
				var ti = CreateTempTable(frame, "_tvp_", cols);
				if (p.TableRows != null && p.TableRows.Count > 0)
				{
					string ins = "INSERT INTO " + ti.SqlName + " (" + string.Join(", ", cols.Select(c => Catalog.Q(c.Name))) + ") VALUES ("
						+ string.Join(", ", cols.Select((c, i) => "@c" + i)) + ")";
					Guard(() =>
					{
						using (var cmd = m_Conn.CreateCommand())
						{
							cmd.CommandText = ins;
							var prms = cols.Select((c, i) => cmd.Parameters.Add(new SqliteParameter("@c" + i, null))).ToList();
							foreach (var row in p.TableRows)
							{
								for (int i = 0; i < cols.Count; i++)
									prms[i].Value = Values.ToStorage(i < row.Length ? Values.ToNet(row[i], cols[i].Type) : null);
								cmd.ExecuteNonQuery();
							}
						}
					});
				}
				frame.Vars[name] = new Variable { Name = name, Table = ti };
				return;
			}
			var type = TType.Parse(typeName) ?? Values.TypeOfNet(p.Value) ?? TType.NVarCharMax;
			object value = p.Value is DBNull ? null : p.Value;
			frame.Vars[name] = new Variable { Name = name, Type = type, Value = Values.ToNet(value, type) };
		}

		/// <summary>Creates a per-connection temp table for a table-valued parameter.</summary>
		TableInfo CreateTempTable(Frame frame, string prefix, List<ColumnInfo> cols)
		{
			string name = prefix + (++m_TempCounter).ToString(CultureInfo.InvariantCulture);
			string defs = string.Join(", ", cols.Select(c => Catalog.Q(c.Name) + " " + Catalog.Q((c.Type ?? TType.NVarCharMax).ToString()) + (c.Type != null && c.Type.NoCase ? " COLLATE NOCASE" : "")));
			Guard(() => Exec("CREATE TEMP TABLE " + Catalog.Q(name) + " (" + defs + ")"));
			frame.TempTables.Add("temp." + Catalog.Q(name));
			return new TableInfo { Name = name, SqlName = "temp." + Catalog.Q(name), Columns = cols };
		}

		void DropTempTables(Frame frame)
		{
			foreach (var t in frame.TempTables)
				TryExec("DROP TABLE IF EXISTS " + t);
			frame.TempTables.Clear();
		}

		void AssignVariable(string name, object storageValue)
		{
			var v = FindVariable(name);
			if (v == null || v.Table != null)
				throw new SqlErrorException(137, $"Must declare the scalar variable \"{name}\".");
			v.Value = Values.ToNet(storageValue is DBNull ? null : storageValue, v.Type);
		}

		object EvalScalar(ScalarExpression e, out TType type)
		{
			var tr = new SqlTranslator(this);
			string sql = "SELECT " + tr.Expr(e, new Scope(null), out type);
			object r = null;
			Guard(() => r = ScalarT(sql, tr));
			return r;
		}

		bool EvalBool(BooleanExpression b)
		{
			var tr = new SqlTranslator(this);
			string sql = "SELECT CASE WHEN " + tr.Bool(b, new Scope(null)) + " THEN 1 ELSE 0 END";
			object r = null;
			Guard(() => r = ScalarT(sql, tr));
			return r is long l && l != 0;
		}

		// ------------------------------------------------------------ statements

		void ExecList(IList<TSqlStatement> list, Frame frame)
		{
			foreach (var st in list)
				ExecStatement(st, frame);
		}

		void ExecStatement(TSqlStatement st, Frame f)
		{
			Guard(() => ExecStatementCore(st, f));
		}

		void ExecStatementCore(TSqlStatement st, Frame f)
		{
			switch (st)
			{
				case SelectStatement s:
					ExecSelect(s);
					break;
				case InsertStatement s:
					ExecInsert(s, f);
					break;
				case UpdateStatement s:
					ExecUpdate(s, f);
					break;
				case DeleteStatement s:
					ExecDelete(s, f);
					break;
				case DeclareVariableStatement s:
					foreach (var d in s.Declarations)
						DeclareVariable(d, f);
					break;
				case SetVariableStatement s:
				{
					if (s.Expression == null || s.AssignmentKind != AssignmentKind.Equals)
						throw NotSupported(s, "this SET form");
					object v = EvalScalar(s.Expression, out _);
					AssignVariable(s.Variable.Name, v);
					m_RowCount = 1;
					break;
				}
				case IfStatement s:
					if (EvalBool(s.Predicate))
						ExecStatement(s.ThenStatement, f);
					else if (s.ElseStatement != null)
						ExecStatement(s.ElseStatement, f);
					break;
				case BeginEndBlockStatement s:
					ExecList(s.StatementList.Statements, f);
					break;
				// Only NOCOUNT and XACT_ABORT are kept; ANSI_NULLS, QUOTED_IDENTIFIER and the
				// other ON/OFF options are accepted and ignored, so they never change how later
				// statements behave, unlike in SQL Server.
				case PredicateSetStatement s:
					if ((s.Options & SetOptions.NoCount) != 0)
						m_NoCount = s.IsOn;
					if ((s.Options & SetOptions.XactAbort) != 0)
						m_XactAbort = s.IsOn;
					break;
				case SetTransactionIsolationLevelStatement s:
					switch (s.Level)
					{
						case Microsoft.SqlServer.TransactSql.ScriptDom.IsolationLevel.ReadUncommitted: m_Isolation = System.Data.IsolationLevel.ReadUncommitted; break;
						case Microsoft.SqlServer.TransactSql.ScriptDom.IsolationLevel.RepeatableRead: m_Isolation = System.Data.IsolationLevel.RepeatableRead; break;
						case Microsoft.SqlServer.TransactSql.ScriptDom.IsolationLevel.Serializable: m_Isolation = System.Data.IsolationLevel.Serializable; break;
						case Microsoft.SqlServer.TransactSql.ScriptDom.IsolationLevel.Snapshot: m_Isolation = System.Data.IsolationLevel.Snapshot; break;
						default: m_Isolation = System.Data.IsolationLevel.ReadCommitted; break;
					}
					break;
				default:
					// Anything not listed here and not known to ExecDdl throws NotSupported, among
					// them BEGIN/COMMIT TRANSACTION written in T-SQL, TRY/CATCH, WHILE, EXEC and
					// RETURN, all of which SQL Server runs.
					if (!ExecDdl(st))
						throw NotSupported(st, "this statement");
					break;
			}
		}

		static SqlErrorException NotSupported(TSqlFragment f, string what) =>
			new SqlErrorException(40000, $"The SQL Server stand-in does not support {what} ({f.GetType().Name}, line {f.StartLine}): {SqlTranslator.Text(f)}");

		void DeclareVariable(DeclareVariableElement d, Frame f)
		{
			string name = NormalizeVarName(d.VariableName.Value);
			if (f.Vars.ContainsKey(name))
				throw new SqlErrorException(134, $"The variable name '{name}' has already been declared. Variable names must be unique within a query batch or stored procedure.");
			var type = TType.FromDataType(d.DataType);
			var v = new Variable { Name = name, Type = type };
			f.Vars[name] = v;
			if (d.Value != null)
				v.Value = Values.ToNet(EvalScalar(d.Value, out _), type);
		}

		// ------------------------------------------------------------ SELECT

		void ExecSelect(SelectStatement s)
		{
			var tr = new SqlTranslator(this);
			List<OutCol> cols;
			string sql = tr.SelectStatement(s, null, out cols);
			string[] decl;
			List<object[]> rows = Rows(sql, tr, out decl);
			if (cols.Any(c => c.AssignTo != null))
			{
				if (cols.Any(c => c.AssignTo == null))
					throw new SqlErrorException(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
				foreach (var row in rows)
				{
					for (int i = 0; i < cols.Count; i++)
						AssignVariable(cols[i].AssignTo, row[i]);
				}
				m_RowCount = rows.Count;
				return;
			}
			m_Sink.ResultSet(BuildResultSet(cols, rows, decl));
			m_RowCount = rows.Count;
		}

		static ResultSet BuildResultSet(List<OutCol> cols, List<object[]> rows, string[] decl)
		{
			var rs = new ResultSet();
			var types = new TType[cols.Count];
			for (int i = 0; i < cols.Count; i++)
			{
				var t = cols[i].Type;
				if (t == null && decl != null && i < decl.Length && !string.IsNullOrEmpty(decl[i]) && !IsSqliteGenericType(decl[i]))
					t = TType.Parse(decl[i]);
				if (t == null)
					t = InferType(rows, i);
				types[i] = t;
				rs.Columns.Add(new ResultColumn { Name = cols[i].Name, SqlType = t.ReportedName, MaxLength = t.ReportedLength, Nullable = cols[i].Nullable });
			}
			foreach (var row in rows)
			{
				var r = new object[cols.Count];
				for (int i = 0; i < cols.Count; i++)
					r[i] = Values.ToNet(row[i], types[i]);
				rs.Rows.Add(r);
			}
			return rs;
		}

		static bool IsSqliteGenericType(string d)
		{
			switch (d.ToUpperInvariant())
			{
				case "INTEGER": case "TEXT": case "BLOB": case "REAL": case "NUMERIC": case "INT": case "NUM": return true;
				default: return false;
			}
		}

		static TType InferType(List<object[]> rows, int i)
		{
			bool allInt = true;
			object sample = null;
			foreach (var r in rows)
			{
				var v = r[i];
				if (v == null)
					continue;
				sample = sample ?? v;
				if (v is long l && (l < int.MinValue || l > int.MaxValue))
					allInt = false;
			}
			switch (sample)
			{
				// A column whose type the translator could not give, and whose values are all NULL
				// or that has no rows, is reported as int here, while SQL Server reports the type
				// the query defines whatever the rows hold.
				case null: return TType.Int;
				case long _: return allInt ? TType.Int : TType.BigInt;
				case double _: return TType.Float;
				case byte[] _: return TType.VarBinaryMax;
				default: return TType.NVarCharMax;
			}
		}
	}
}
