using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Reflection;
using PdbDataModel.Entities;
using PdbDataModel.Entities.Schema177;

namespace PdbDataModel
{
	//=================================================================================================
	/// <summary>
	/// A schema revision: its numbers, the tables that packages change and publishing writes (in the
	/// order they are synchronised) and the script that creates it.
	/// </summary>
	//=================================================================================================
	public interface IPdbSchema
	{
		int MainSchema { get; }
		int SyncSchema { get; }
		int ProcSchema { get; }
		PdbDataContext.TABLE_ID[] TableSyncOrder { get; }
		Type GetEntityType(PdbDataContext.TABLE_ID tableID);
		TableOps GetTableOps(PdbDataContext.TABLE_ID tableID);
		/// <summary>The T-SQL batches that create the schema on an empty database.</summary>
		IEnumerable<string> GetCreateScript();
	}

	//=================================================================================================
	/// <summary>
	/// What a table's rows look like: its name, key columns, region column (null when the table is
	/// not split by region) and the mapped columns with their CLR types.
	/// </summary>
	//=================================================================================================
	public class TableOps
	{
		public PdbDataContext.TABLE_ID TableID { get; private set; }
		public Type EntityType { get; private set; }
		public string TableName { get; private set; }
		public string[] KeyColumns { get; private set; }
		public string RegionColumn { get; private set; }
		public KeyValuePair<string, PropertyInfo>[] Columns { get; private set; }

		public TableOps(PdbDataContext.TABLE_ID tableID, Type entityType, string regionColumn)
		{
			TableID = tableID;
			EntityType = entityType;
			TableName = entityType.GetCustomAttribute<TableAttribute>().Name;
			RegionColumn = regionColumn;
			Columns = GetMappedColumns(entityType).ToArray();
			KeyColumns = Columns.Where(c => c.Value.GetCustomAttribute<KeyAttribute>() != null)
				.OrderBy(c => c.Value.GetCustomAttribute<ColumnAttribute>()?.Order ?? 0)
				.Select(c => c.Key).ToArray();
		}

		/// <summary>Column name and property of every mapped property (settable, not [NotMapped]).</summary>
		public static IEnumerable<KeyValuePair<string, PropertyInfo>> GetMappedColumns(Type entityType)
		{
			foreach (PropertyInfo pi in entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!pi.CanRead || !pi.CanWrite || pi.GetCustomAttribute<NotMappedAttribute>() != null)
					continue;
				string name = pi.GetCustomAttribute<ColumnAttribute>()?.Name ?? pi.Name;
				yield return new KeyValuePair<string, PropertyInfo>(name, pi);
			}
		}
	}

	//=================================================================================================
	/// <summary>
	/// The schema revisions this build knows. Only the current one (ConstDef.Num.PDB_MAX_SYNCH_SCHEMA,
	/// sync schema 9, procedure schema 20) exists.
	/// </summary>
	//=================================================================================================
	public class PdbSchema : IPdbSchema
	{
		public const int CurrentSyncSchema = 9;
		public const int CurrentProcSchema = 20;

		private static readonly PdbSchema s_Current = new PdbSchema();

		private readonly Dictionary<PdbDataContext.TABLE_ID, TableOps> m_Tables;

		protected PdbSchema()
		{
			m_Tables = new TableOps[] {
				new TableOps(PdbDataContext.TABLE_ID.PdbConfig_Global, typeof(PdbConfigGlobal), null),
				new TableOps(PdbDataContext.TABLE_ID.PdbRegion, typeof(PdbRegion), null),
				new TableOps(PdbDataContext.TABLE_ID.PdbUserAccount, typeof(PdbUserAccount), null),
				new TableOps(PdbDataContext.TABLE_ID.PdbJob, typeof(PdbJob), "RegionGUID"),
				new TableOps(PdbDataContext.TABLE_ID.PdbJobEquipment, typeof(PdbJobEquipment), "RegionGUID"),
			}.ToDictionary(t => t.TableID);
		}

		public int MainSchema { get { return ConstDef.Num.PDB_MAX_SYNCH_SCHEMA; } }
		public int SyncSchema { get { return CurrentSyncSchema; } }
		public int ProcSchema { get { return CurrentProcSchema; } }

		public PdbDataContext.TABLE_ID[] TableSyncOrder
		{
			get { return m_Tables.Keys.OrderBy(id => (int)id).ToArray(); }
		}

		public Type GetEntityType(PdbDataContext.TABLE_ID tableID)
		{
			return m_Tables[tableID].EntityType;
		}

		public TableOps GetTableOps(PdbDataContext.TABLE_ID tableID)
		{
			return m_Tables[tableID];
		}

		/// <summary>The TableOps of the table with this entity type, or null.</summary>
		public TableOps FindTableOps(Type entityType)
		{
			return m_Tables.Values.FirstOrDefault(t => t.EntityType == entityType);
		}

		public IEnumerable<string> GetCreateScript()
		{
			string script;
			using (Stream s = typeof(PdbSchema).Assembly.GetManifestResourceStream(
				typeof(PdbSchema).Assembly.GetManifestResourceNames().Single(n => n.EndsWith("Schema.sql", StringComparison.Ordinal))))
			using (StreamReader reader = new StreamReader(s))
			{
				script = reader.ReadToEnd();
			}
			List<string> batches = new List<string>();
			List<string> current = new List<string>();
			foreach (string line in script.Replace("\r\n", "\n").Split('\n'))
			{
				if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
				{
					batches.Add(string.Join("\n", current));
					current.Clear();
				}
				else
				{
					current.Add(line);
				}
			}
			batches.Add(string.Join("\n", current));
			// Batches holding only comments are not sent.
			return batches.Where(b => b.Split('\n').Any(l => l.Trim().Length > 0 && !l.Trim().StartsWith("--", StringComparison.Ordinal))).ToArray();
		}

		/// <summary>The schema object of a database's main schema; throws for a revision this build does not know.</summary>
		public static IPdbSchema GetSchemaObject(int mainSchema)
		{
			if (mainSchema != s_Current.MainSchema)
				throw new NotSupportedException(string.Format("Schema {0} is not supported by this build (current schema {1})!", mainSchema, s_Current.MainSchema));
			return s_Current;
		}

		/// <summary>The newest schema this build supports, whatever the database holds now.</summary>
		public static IPdbSchema GetDefaultSchema(int dbSchema)
		{
			return s_Current;
		}
	}
}
