// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// the T-SQL engine. Each batch is parsed with ScriptDom and run statement by statement on one SQLite
// file; control flow and variables are interpreted here, queries are translated to SQLite SQL.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
	public sealed class SqlEngine : IEngine
	{
		readonly string m_ConnectionString;
		readonly ConcurrentDictionary<string, TSqlScript> m_ParseCache = new ConcurrentDictionary<string, TSqlScript>();
		int m_NextSpid = 51;

		public SqlEngine(string sqliteFilePath)
		{
			if (string.IsNullOrEmpty(sqliteFilePath))
				throw new ArgumentNullException(nameof(sqliteFilePath));
			string dir = Path.GetDirectoryName(Path.GetFullPath(sqliteFilePath));
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			m_ConnectionString = new SqliteConnectionStringBuilder
			{
				DataSource = sqliteFilePath,
				Mode = SqliteOpenMode.ReadWriteCreate,
				Pooling = false,
				DefaultTimeout = 60,
			}.ToString();
			using (var conn = new SqliteConnection(m_ConnectionString))
			{
				conn.Open();
				Catalog.Exec(conn, "PRAGMA busy_timeout = 60000;");
				Catalog.Exec(conn, "PRAGMA journal_mode = WAL;");
				Catalog.EnsureMetaTables(conn);
				SystemViewInfo = SqlSession.SystemViews(conn, true);
			}
		}

		internal readonly Dictionary<string, TableInfo> SystemViewInfo;
		Catalog m_Catalog;
		readonly object m_CatalogLock = new object();

		/// <summary>The catalog at the database's current version; shared by sessions while no DDL is
		/// pending (a catalog read inside a transaction that changed the schema is not shared).</summary>
		internal Catalog CachedCatalog(SqliteConnection conn)
		{
			long version = Catalog.ReadVersion(conn);
			lock (m_CatalogLock)
			{
				if (m_Catalog != null && m_Catalog.Version == version)
					return m_Catalog;
			}
			return LoadCatalog(conn, SQLitePCL.raw.sqlite3_get_autocommit(conn.Handle) != 0);
		}

		internal Catalog LoadCatalog(SqliteConnection conn, bool share)
		{
			var cat = Catalog.Load(conn);
			if (share)
			{
				lock (m_CatalogLock)
					m_Catalog = cat;
			}
			return cat;
		}

		public string Version =>
			"Microsoft SQL Server 2022 (RTM) - 16.0.1000.6 (X64) \n\tOct  8 2022 05:58:25 \n\tCopyright (C) 2022 Microsoft Corporation\n\tDeveloper Edition (64-bit) on Linux (SQL Server stand-in on SQLite for tests)";

		public IEngineSession OpenSession() => new SqlSession(this, System.Threading.Interlocked.Increment(ref m_NextSpid));

		internal SqliteConnection OpenConnection()
		{
			var conn = new SqliteConnection(m_ConnectionString);
			conn.Open();
			Catalog.Exec(conn, "PRAGMA busy_timeout = 60000; PRAGMA foreign_keys = OFF; PRAGMA recursive_triggers = OFF;");
			return conn;
		}

		internal TSqlScript Parse(string sql)
		{
			TSqlScript script;
			if (m_ParseCache.TryGetValue(sql, out script))
				return script;
			var parser = new TSql160Parser(true);
			IList<ParseError> errors;
			TSqlFragment frag;
			using (var reader = new StringReader(sql))
				frag = parser.Parse(reader, out errors);
			if (errors != null && errors.Count > 0)
			{
				var e = errors[0];
				throw new SqlErrorException(102, $"{e.Message} (line {e.Line}, column {e.Column})", 15);
			}
			script = (TSqlScript)frag;
			if (m_ParseCache.Count > 2000)
				m_ParseCache.Clear();
			m_ParseCache[sql] = script;
			return script;
		}
	}

	/// <summary>Variables and pseudo tables of one running batch or trigger.</summary>
	internal sealed class Frame
	{
		public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, TableInfo> Pseudo = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Tables whose INSTEAD OF trigger is running: a DELETE on them inside it deletes.</summary>
		public HashSet<string> InsteadOfTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public readonly List<string> TempTables = new List<string>();
	}
}
