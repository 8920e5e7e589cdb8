using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CmnDatabaseExt
{
	/// <summary>
	/// Runs SQL on one SQL Server connection, optionally inside one transaction that Commit ends (Dispose
	/// rolls back what was not committed). A processor made on an existing connection and transaction
	/// (for example an EF context's) uses them but leaves both open when disposed.
	/// </summary>
	public class SqlProcessor : IDisposable
	{
		protected SqlConnection m_Connection;
		protected SqlTransaction m_Transaction;
		protected bool m_bOwnsConnection;		// the connection and transaction are this processor's to end
		protected bool m_bClosesConnection;		// a shared connection that was closed and is closed again
		protected int m_CommandTimeout;
		protected bool m_bCountOnly;
		protected long m_CommandsProcessed;

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Opens a connection of its own; with bCreateTransaction, also begins a transaction at the given
		/// isolation level.
		/// </summary>
		public SqlProcessor(SqlConnectionString connectionString, bool bCreateTransaction = false, int commandTimeoutSeconds = 30,
			IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
		{
			m_Connection = new SqlConnection(connectionString.Full);
			m_Connection.Open();
			m_bOwnsConnection = true;
			m_CommandTimeout = commandTimeoutSeconds;

			if (bCreateTransaction)
				m_Transaction = m_Connection.BeginTransaction(isolationLevel);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Works on a connection and transaction (may be null) that belong to someone else: Dispose ends
		/// neither. A closed connection is opened and closed again on Dispose.
		/// </summary>
		public SqlProcessor(SqlConnection connection, SqlTransaction transaction, int commandTimeoutSeconds = 30)
		{
			m_Connection = connection;
			m_Transaction = transaction;
			m_bOwnsConnection = false;
			m_CommandTimeout = commandTimeoutSeconds;

			if (m_Connection.State == ConnectionState.Closed)
			{
				m_Connection.Open();
				m_bClosesConnection = true;
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// A processor on the same connection and transaction that runs queries but only counts the other
		/// commands (for sizing the progress of a later real run). Disposing it leaves the processor open.
		/// </summary>
		public static SqlProcessor CreateCountOnlyProcessor(SqlProcessor processor)
		{
			SqlProcessor counter = new SqlProcessor(processor.m_Connection, processor.m_Transaction, processor.m_CommandTimeout);
			counter.m_bCountOnly = true;
			return counter;
		}

		//-------------------------------------------------------------------------------------------------------------
		public SqlConnection Connection
		{
			get { return m_Connection; }
		}

		/// <summary>The open transaction, or null.</summary>
		public SqlTransaction Transaction
		{
			get { return m_Transaction; }
		}

		/// <summary>Commands other than queries run (or, by a count-only processor, counted) so far.</summary>
		public long CommandsProcessed
		{
			get { return m_CommandsProcessed; }
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Commits the transaction; later commands run without one. Does nothing when there is none.
		/// </summary>
		public void Commit()
		{
			if (m_Transaction != null)
			{
				m_Transaction.Commit();
				EndTransaction();
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Rolls the transaction back; later commands run without one. Does nothing when there is none, nor
		/// when SQL Server has already rolled it back (after an error under XACT_ABORT).
		/// </summary>
		public void Rollback()
		{
			if (m_Transaction != null)
			{
				if (m_Transaction.Connection != null)
					m_Transaction.Rollback();
				EndTransaction();
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		private void EndTransaction()
		{
			if (m_bOwnsConnection)
				m_Transaction.Dispose();
			m_Transaction = null;
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Runs a query and returns its first result set: for a scalar T (string, bool, byte[], long, int,
		/// Guid, ...) the first column of each row, otherwise one T per row with its properties set from
		/// the columns of the same name. Parameters are SqlParameters, or plain values bound as @p0, @p1...
		/// by their position.
		/// </summary>
		public IEnumerable<T> SqlQuery<T>(string sql, params object[] parameters)
		{
			List<T> result = new List<T>();

			using (SqlCommand cmd = CreateCommand(sql, parameters))
			{
				try
				{
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (DbExtensions.IsScalarType(typeof(T)))
						{
							while (reader.Read())
								result.Add((T)DbExtensions.ConvertDbValue(reader.GetValue(0), typeof(T)));
						}
						else
						{
							EntityMap map = EntityMap.Get(typeof(T));
							EntityMap.ColumnMap[] columns = Enumerable.Range(0, reader.FieldCount)
								.Select(i => map.Columns.FirstOrDefault(c => c.Name.Equals(reader.GetName(i), StringComparison.OrdinalIgnoreCase)))
								.ToArray();

							while (reader.Read())
							{
								T item = Activator.CreateInstance<T>();
								for (int i = 0; i < columns.Length; i++)
								{
									if (columns[i] != null)
										columns[i].Property.SetValue(item, DbExtensions.ConvertDbValue(reader.GetValue(i), columns[i].Property.PropertyType));
								}
								result.Add(item);
							}
						}
					}
				}
				finally
				{
					cmd.Parameters.Clear();
				}
			}

			return result;
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// SqlQuery on the entity type T with {ALL} replaced by T's column list and {TABLE} by its table.
		/// </summary>
		public IEnumerable<T> SqlQueryEx<T>(string sqlTemplate, params object[] parameters)
		{
			EntityMap map = EntityMap.Get(typeof(T));
			string sql = sqlTemplate
				.Replace("{ALL}", string.Join(", ", map.Columns.Select(c => DbExtensions.QuoteName(c.Name))))
				.Replace("{TABLE}", map.QuotedTable);
			return SqlQuery<T>(sql, parameters);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Runs a batch with XACT_ABORT on, so that a run-time error ends the batch and rolls back the whole
		/// transaction instead of only the failing statement.
		/// </summary>
		public void ExecuteSqlWithAbort(string sql, params object[] parameters)
		{
			Execute("SET XACT_ABORT ON;\n" + sql, parameters);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Runs the text unchanged as a batch of its own (so it may begin with CREATE/ALTER TRIGGER).
		/// </summary>
		public void ExecuteSqlCommand(string sql, params object[] parameters)
		{
			Execute(sql, parameters);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes the entity to its table now: an UPDATE of the row with the entity's key, and an INSERT
		/// when no row was updated. Store-generated columns are not written; all values are parameters.
		/// </summary>
		public void UpsertNow<T>(T entity)
		{
			EntityMap map = EntityMap.Get(typeof(T));
			List<SqlParameter> parameters = new List<SqlParameter>();
			Dictionary<EntityMap.ColumnMap, string> paramNames = new Dictionary<EntityMap.ColumnMap, string>();

			foreach (EntityMap.ColumnMap column in map.Columns.Where(c => c.IsKey || !c.IsGenerated))
			{
				string name = "@c" + parameters.Count;
				paramNames[column] = name;
				parameters.Add(DbExtensions.MakeSqlParameter(name, column.Property.PropertyType, column.Property.GetValue(entity), ParameterDirection.Input));
			}

			IEnumerable<EntityMap.ColumnMap> keys = map.Columns.Where(c => c.IsKey);
			if (!keys.Any())
				throw new InvalidOperationException("UpsertNow: " + typeof(T).Name + " has no [Key] property.");

			string update =
				"SET NOCOUNT OFF;\n" +
				"UPDATE " + map.QuotedTable + "\n" +
				"SET " + string.Join(", ", map.Columns.Where(c => !c.IsKey && !c.IsGenerated).Select(c => DbExtensions.QuoteName(c.Name) + " = " + paramNames[c])) + "\n" +
				"WHERE " + string.Join(" AND ", keys.Select(c => "(" + DbExtensions.QuoteName(c.Name) + " = " + paramNames[c] + ")")) + ";";

			if (Execute(update, parameters.ToArray()) == 0)
			{
				IEnumerable<EntityMap.ColumnMap> inserted = map.Columns.Where(c => !c.IsGenerated);
				string insert =
					"INSERT INTO " + map.QuotedTable + "(" + string.Join(", ", inserted.Select(c => DbExtensions.QuoteName(c.Name))) + ")\n" +
					"VALUES (" + string.Join(", ", inserted.Select(c => paramNames[c])) + ");";
				Execute(insert, parameters.Where(p => inserted.Any(c => paramNames[c] == p.ParameterName)).ToArray());
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		public void EnableTriggers(string tableName, string schemaName)
		{
			Execute("ENABLE TRIGGER ALL ON " + QualifiedName(tableName, schemaName) + ";", null);
		}

		public void DisableTriggers(string tableName, string schemaName)
		{
			Execute("DISABLE TRIGGER ALL ON " + QualifiedName(tableName, schemaName) + ";", null);
		}

		/// <summary>Re-enables the table's foreign key and check constraints and checks the rows against them.</summary>
		public void ValidateConstraints(string tableName, string schemaName)
		{
			Execute("ALTER TABLE " + QualifiedName(tableName, schemaName) + " WITH CHECK CHECK CONSTRAINT ALL;", null);
		}

		/// <summary>Disables the table's foreign key and check constraints.</summary>
		public void DisableConstraints(string tableName, string schemaName)
		{
			Execute("ALTER TABLE " + QualifiedName(tableName, schemaName) + " NOCHECK CONSTRAINT ALL;", null);
		}

		private static string QualifiedName(string tableName, string schemaName)
		{
			return DbExtensions.QuoteName(schemaName) + "." + DbExtensions.QuoteName(tableName);
		}

		//-------------------------------------------------------------------------------------------------------------
		private class IndexFragmentation
		{
			public string SchemaName { get; set; }
			public string TableName { get; set; }
			public string IndexName { get; set; }
			public double Fragmentation { get; set; }
		}

		/// <summary>
		/// Measures the fragmentation of the indexes of the tables whose name starts with tableFilter (all
		/// tables for ""), then rebuilds those at rebuildPercent or more and reorganizes those at
		/// reorganizePercent or more.
		/// </summary>
		public void IndexCleanup(string tableFilter, int reorganizePercent, int rebuildPercent, SqlMaintenance.IndexStatisticsScanMode scanMode)
		{
			const string sql =
@"
SELECT OBJECT_SCHEMA_NAME(ps.object_id) AS SchemaName, OBJECT_NAME(ps.object_id) AS TableName, i.name AS IndexName,
       ps.avg_fragmentation_in_percent AS Fragmentation
FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, @mode) AS ps
INNER JOIN sys.indexes AS i ON (i.object_id = ps.object_id) AND (i.index_id = ps.index_id)
WHERE (i.name IS NOT NULL) AND (ps.avg_fragmentation_in_percent >= @reorganizePercent);
";
			IndexFragmentation[] indexes = SqlQuery<IndexFragmentation>(sql,
				DbExtensions.MakeSqlParameter("@mode", scanMode.ToString().ToUpperInvariant()),
				DbExtensions.MakeSqlParameter("@reorganizePercent", (double)reorganizePercent)).ToArray();

			foreach (IndexFragmentation index in indexes.Where(i => i.TableName.StartsWith(tableFilter, StringComparison.OrdinalIgnoreCase)))
			{
				Execute("ALTER INDEX " + DbExtensions.QuoteName(index.IndexName) + " ON " + QualifiedName(index.TableName, index.SchemaName) +
					(index.Fragmentation >= rebuildPercent ? " REBUILD;" : " REORGANIZE;"), null);
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Detaches the database whose data file is mdfPath from the server (LocalDB), closing its other
		/// connections first; bSkipChecks skips the statistics update sp_detach_db would otherwise run.
		/// </summary>
		public void DetachDatabase(string mdfPath, bool bSkipChecks)
		{
			string dbName = SqlQuery<string>("SELECT DB_NAME(database_id) FROM sys.master_files WHERE physical_name = @path;",
				DbExtensions.MakeSqlParameter("@path", mdfPath)).SingleOrDefault();
			if (dbName == null)
				return;

			Execute("ALTER DATABASE " + DbExtensions.QuoteName(dbName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", null);
			Execute("EXEC sp_detach_db @dbname, @skipchecks;", new object[]
			{
				DbExtensions.MakeSqlParameter("@dbname", dbName),
				DbExtensions.MakeSqlParameter("@skipchecks", bSkipChecks ? "true" : "false"),
			});
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>Runs (or, when counting only, counts) a command; returns the rows it affected.</summary>
		protected int Execute(string sql, object[] parameters)
		{
			m_CommandsProcessed++;
			if (m_bCountOnly)
				return 0;

			using (SqlCommand cmd = CreateCommand(sql, parameters))
			{
				try
				{
					return cmd.ExecuteNonQuery();
				}
				finally
				{
					// Releases the parameters (their output values stay readable) so they may be used again.
					cmd.Parameters.Clear();
				}
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		protected SqlCommand CreateCommand(string sql, object[] parameters)
		{
			SqlCommand cmd = m_Connection.CreateCommand();
			cmd.CommandText = sql;
			cmd.CommandTimeout = m_CommandTimeout;
			cmd.Transaction = m_Transaction;

			if (parameters != null)
			{
				for (int i = 0; i < parameters.Length; i++)
				{
					object value = parameters[i];
					if (value is SqlParameter param)
						cmd.Parameters.Add(param);
					else if (value == null)
						cmd.Parameters.Add(new SqlParameter("@p" + i, DBNull.Value));
					else
						cmd.Parameters.Add(DbExtensions.MakeSqlParameter("@p" + i, value.GetType(), value, ParameterDirection.Input));
				}
			}

			return cmd;
		}

		//-------------------------------------------------------------------------------------------------------------
		public void Dispose()
		{
			if (m_bOwnsConnection)
			{
				// Whatever was not committed is rolled back.
				if (m_Transaction != null)
					m_Transaction.Dispose();
				m_Connection.Dispose();
			}
			else if (m_bClosesConnection)
			{
				m_Connection.Close();
			}
			m_Transaction = null;
		}
	}
}
