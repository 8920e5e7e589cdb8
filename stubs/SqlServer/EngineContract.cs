// Stand-in for Microsoft SQL Server (tests and local runs only): the contract between the TDS
// front end (TdsServer) and the T-SQL engine that runs each batch on SQLite (SqlEngine).
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	/// <summary>A result column: its name and its T-SQL type ("int", "bigint", "bit", "uniqueidentifier",
	/// "datetime", "datetime2", "nvarchar", "varbinary", "float", "decimal", "tinyint", "smallint").
	/// MaxLength is the declared length in characters/bytes, -1 for (max).</summary>
	public sealed class ResultColumn
	{
		public string Name;
		public string SqlType;
		public int MaxLength = -1;
		public bool Nullable = true;
	}

	/// <summary>One result set. Row values are null, int, long, short, byte, bool, Guid, DateTime,
	/// string, byte[], double or decimal, matching the column's SqlType.</summary>
	public sealed class ResultSet
	{
		public List<ResultColumn> Columns = new List<ResultColumn>();
		public List<object[]> Rows = new List<object[]>();
	}

	/// <summary>A parameter of an RPC call (sp_executesql or a plain parameterised call).
	/// Name includes the leading '@'. SqlType is the declared T-SQL type, e.g. "nvarchar(max)".
	/// For a table-valued parameter SqlType is the table type's name (e.g. "dbo._pdbtype_DbGuidList")
	/// and TableRows holds the rows (values typed as for ResultSet). Output parameters get their
	/// final value written back into Value by the engine.</summary>
	public sealed class BatchParameter
	{
		public string Name;
		public string SqlType;
		public object Value;
		public bool IsOutput;
		public List<ResultColumn> TableColumns;
		public List<object[]> TableRows;
	}

	/// <summary>What the front end hands a batch's results to, in order.</summary>
	public interface IBatchSink
	{
		void ResultSet(ResultSet rs);
		/// <summary>A statement that affected rows (INSERT/UPDATE/DELETE), sent unless SET NOCOUNT ON.</summary>
		void RowCount(long count);
	}

	/// <summary>An error that goes back to the client as an ERROR token (SqlException.Number = Number).</summary>
	public sealed class SqlErrorException : Exception
	{
		public int Number { get; }
		public byte Severity { get; }
		public SqlErrorException(int number, string message, byte severity = 16) : base(message) { Number = number; Severity = severity; }
	}

	/// <summary>One client connection's state on the engine (its variables, open transaction, isolation level).</summary>
	public interface IEngineSession : IDisposable
	{
		/// <summary>Runs a batch. Parameters may be empty. Throws SqlErrorException for a T-SQL error
		/// (the statements before it stay done unless a transaction is rolled back).</summary>
		void Execute(string sql, IList<BatchParameter> parameters, IBatchSink sink);
		void BeginTransaction(System.Data.IsolationLevel level);
		void CommitTransaction();
		void RollbackTransaction();
		bool InTransaction { get; }
		string DatabaseName { get; }
		/// <summary>What sp_reset_connection does (the TDS RESETCONNECTION status bit of a pooled
		/// connection's next request): rolls back an open transaction, drops #temp tables and restores
		/// SET NOCOUNT OFF and READ COMMITTED. Cheaper than a new session. Call it before that request.</summary>
		void ResetConnection();
	}

	/// <summary>The engine over one SQLite file.</summary>
	public interface IEngine
	{
		IEngineSession OpenSession();
		/// <summary>The text @@VERSION returns.</summary>
		string Version { get; }
	}
}
