using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace CmnDatabaseExt
{
	/// <summary>
	/// How an entity class maps to its table, read from its data annotations: the table from [Table]
	/// (else the class name, see DbExtensions.GetTableName), the columns from the public read/write
	/// properties of scalar type without [NotMapped] (named by [Column] when given), the key from [Key]
	/// (else a property named ID or &lt;class&gt;ID), and [DatabaseGenerated] columns that are never written
	/// (as in EF, a single integer key without [DatabaseGenerated] is an identity column).
	/// </summary>
	internal class EntityMap
	{
		internal class ColumnMap
		{
			public PropertyInfo Property;
			public string Name;
			public bool IsKey;
			public bool IsGenerated;
		}

		private static readonly ConcurrentDictionary<Type, EntityMap> m_Maps = new ConcurrentDictionary<Type, EntityMap>();

		public string Schema;
		public string Table;
		public List<ColumnMap> Columns = new List<ColumnMap>();

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>"[schema].[table]", or "[table]" when no schema is declared.</summary>
		public string QuotedTable
		{
			get { return Schema == null ? DbExtensions.QuoteName(Table) : DbExtensions.QuoteName(Schema) + "." + DbExtensions.QuoteName(Table); }
		}

		//-------------------------------------------------------------------------------------------------------------
		public static EntityMap Get(Type type)
		{
			return m_Maps.GetOrAdd(type, Build);
		}

		//-------------------------------------------------------------------------------------------------------------
		private static EntityMap Build(Type type)
		{
			EntityMap map = new EntityMap();

			TableAttribute table = type.GetCustomAttribute<TableAttribute>();
			map.Table = table != null ? table.Name : DbExtensions.TableNameFromClassName(type.Name);
			map.Schema = table?.Schema;

			foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0 ||
					!DbExtensions.IsScalarType(prop.PropertyType) || prop.GetCustomAttribute<NotMappedAttribute>() != null)
					continue;

				ColumnAttribute column = prop.GetCustomAttribute<ColumnAttribute>();
				DatabaseGeneratedAttribute generated = prop.GetCustomAttribute<DatabaseGeneratedAttribute>();

				map.Columns.Add(new ColumnMap()
				{
					Property = prop,
					Name = column?.Name ?? prop.Name,
					IsKey = prop.GetCustomAttribute<KeyAttribute>() != null,
					IsGenerated = generated != null && generated.DatabaseGeneratedOption != DatabaseGeneratedOption.None,
				});
			}

			if (!map.Columns.Any(c => c.IsKey))
			{
				ColumnMap key = map.Columns.FirstOrDefault(c => c.Property.Name.Equals("ID", StringComparison.OrdinalIgnoreCase)) ??
					map.Columns.FirstOrDefault(c => c.Property.Name.Equals(type.Name + "ID", StringComparison.OrdinalIgnoreCase));
				if (key != null)
					key.IsKey = true;
			}

			// As in EF: a single integer key without [DatabaseGenerated] is an identity column.
			List<ColumnMap> keys = map.Columns.Where(c => c.IsKey).ToList();
			if (keys.Count == 1 && keys[0].Property.GetCustomAttribute<DatabaseGeneratedAttribute>() == null)
			{
				Type keyType = keys[0].Property.PropertyType;
				if (keyType == typeof(int) || keyType == typeof(long) || keyType == typeof(short))
					keys[0].IsGenerated = true;
			}

			return map;
		}
	}
}
