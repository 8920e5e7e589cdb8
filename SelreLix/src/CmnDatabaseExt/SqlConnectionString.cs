using System;
using System.Data.SqlClient;
using System.IO;

namespace CmnDatabaseExt
{
	/// <summary>
	/// A SQL Server connection string, with a short description of the database it names.
	/// </summary>
	public class SqlConnectionString
	{
		protected string m_ConnectionString;
		protected SqlConnectionStringBuilder m_Builder;

		public SqlConnectionString(string connectionString)
		{
			m_ConnectionString = connectionString ?? "";
			try
			{
				m_Builder = new SqlConnectionStringBuilder(m_ConnectionString);
			}
			catch (ArgumentException)
			{
				// Not of the key=value form (for example a plain description): Full gives the text back.
				m_Builder = null;
			}
		}

		public static implicit operator SqlConnectionString(string connectionString)
		{
			return connectionString == null ? null : new SqlConnectionString(connectionString);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>The connection string as given.</summary>
		public string Full
		{
			get { return m_ConnectionString; }
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Server and database ("server\database", or the file name for an attached file), without
		/// credentials; the text itself when it is not a connection string.
		/// </summary>
		public string Short
		{
			get
			{
				if (m_Builder == null)
					return m_ConnectionString;
				string database = !string.IsNullOrEmpty(m_Builder.AttachDBFilename)
					? Path.GetFileNameWithoutExtension(m_Builder.AttachDBFilename)
					: m_Builder.InitialCatalog;
				return string.IsNullOrEmpty(database) ? m_Builder.DataSource : m_Builder.DataSource + "\\" + database;
			}
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>True when the data source is a LocalDB instance, "(localdb)\...".</summary>
		public bool IsLocalDB
		{
			get { return m_Builder != null && m_Builder.DataSource.TrimStart().StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase); }
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The database: the attached file's path when there is one (LocalDB), otherwise the initial catalog.
		/// </summary>
		public string GetDatabaseName()
		{
			if (m_Builder == null)
				return null;
			return !string.IsNullOrEmpty(m_Builder.AttachDBFilename) ? m_Builder.AttachDBFilename : m_Builder.InitialCatalog;
		}

		public override string ToString()
		{
			return Short;
		}
	}
}
