using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

using log4net;

namespace CmnDatabaseExt
{
	/// <summary>
	/// Parameters, table-valued parameter data, T-SQL constants, table names and SQL error logging.
	/// </summary>
	public static class DbExtensions
	{
		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Makes a parameter typed by the static type T, so that a null value still has its SQL type: a null
		/// byte[] is a VarBinary DBNull, a null Guid? a UniqueIdentifier DBNull. A DataTable makes a Structured
		/// (table-valued) parameter; the caller sets its TypeName.
		/// </summary>
		public static SqlParameter MakeSqlParameter<T>(string name, T value, ParameterDirection direction = ParameterDirection.Input)
		{
			Type type = typeof(T) == typeof(object) && value != null ? value.GetType() : typeof(T);
			return MakeSqlParameter(name, type, value, direction);
		}

		//-------------------------------------------------------------------------------------------------------------
		internal static SqlParameter MakeSqlParameter(string name, Type type, object value, ParameterDirection direction)
		{
			SqlParameter param = new SqlParameter(name, GetSqlDbType(type));
			param.Direction = direction;
			param.Value = value ?? DBNull.Value;

			// Variable-length output values may come back longer than what went in.
			if (direction != ParameterDirection.Input &&
				(param.SqlDbType == SqlDbType.NVarChar || param.SqlDbType == SqlDbType.VarBinary))
				param.Size = -1;

			return param;
		}

		//-------------------------------------------------------------------------------------------------------------
		private static SqlDbType GetSqlDbType(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type.IsEnum)
				type = Enum.GetUnderlyingType(type);

			if (type == typeof(string))			return SqlDbType.NVarChar;
			if (type == typeof(byte[]))			return SqlDbType.VarBinary;
			if (type == typeof(Guid))			return SqlDbType.UniqueIdentifier;
			if (type == typeof(long))			return SqlDbType.BigInt;
			if (type == typeof(int))			return SqlDbType.Int;
			if (type == typeof(short))			return SqlDbType.SmallInt;
			if (type == typeof(byte))			return SqlDbType.TinyInt;
			if (type == typeof(bool))			return SqlDbType.Bit;
			if (type == typeof(DateTime))		return SqlDbType.DateTime2;
			if (type == typeof(DateTimeOffset))	return SqlDbType.DateTimeOffset;
			if (type == typeof(double))			return SqlDbType.Float;
			if (type == typeof(float))			return SqlDbType.Real;
			if (type == typeof(decimal))		return SqlDbType.Decimal;
			if (typeof(DataTable).IsAssignableFrom(type))	return SqlDbType.Structured;
			throw new NotSupportedException("No SQL type for " + type.FullName);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The parameter's value (after the command ran, for an output parameter) as T; DBNull gives null
		/// (default(T)).
		/// </summary>
		public static T GetParamValue<T>(this SqlParameter param)
		{
			return (T)ConvertDbValue(param.Value, typeof(T));
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Converts a value read from the database to the type asked for: DBNull to null (or default for a
		/// value type), numbers between numeric types, integers to enums.
		/// </summary>
		internal static object ConvertDbValue(object value, Type type)
		{
			if (value == null || value is DBNull)
				return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;

			Type target = Nullable.GetUnderlyingType(type) ?? type;
			if (target.IsInstanceOfType(value))
				return value;
			if (target.IsEnum)
				return Enum.ToObject(target, value);
			return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Rows for a table-valued parameter: one column per public property (or field) of T, in declaration
		/// order, one row per item.
		/// </summary>
		public static DataTable CreateDataTable<T>(IEnumerable<T> items)
		{
			DataTable table = new DataTable();
			MemberInfo[] members = typeof(T).GetMembers(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => m is PropertyInfo || m is FieldInfo)
				.OrderBy(m => m.MetadataToken)
				.ToArray();

			foreach (MemberInfo member in members)
			{
				Type memberType = member is PropertyInfo prop ? prop.PropertyType : ((FieldInfo)member).FieldType;
				table.Columns.Add(member.Name, Nullable.GetUnderlyingType(memberType) ?? memberType);
			}

			foreach (T item in items)
			{
				object[] values = members.Select(m =>
					(m is PropertyInfo prop ? prop.GetValue(item) : ((FieldInfo)m).GetValue(item)) ?? DBNull.Value).ToArray();
				table.Rows.Add(values);
			}

			return table;
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes a value as a T-SQL constant: a byte array as 0x followed by two hex digits per byte (0x for
		/// an empty array), null as NULL. TSQL_Parse reads it back.
		/// </summary>
		public static string TSQL_ToConstant(byte[] value)
		{
			if (value == null)
				return "NULL";
			return "0x" + Convert.ToHexString(value);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Reads a T-SQL constant written by TSQL_ToConstant: NULL gives null, 0x... the byte[].
		/// </summary>
		public static object TSQL_Parse(string tsqlConstant)
		{
			string text = tsqlConstant.Trim();

			if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
				return null;
			return Convert.FromHexString(text.Substring(2));
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The table an entity class is stored in: the name in its [Table] attribute, otherwise derived from
		/// the class name (see TableNameFromClassName).
		/// </summary>
		public static string GetTableName(this Type entityType)
		{
			return EntityMap.Get(entityType).Table;
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The table name for an entity class without [Table]: the class name, except that a class named
		/// &lt;X&gt;Entry is a row of the table &lt;X&gt;s, or &lt;X&gt; when X already ends in s or y
		/// (_ActiveSessionEntry → _ActiveSessions, _SyncStatisticsEntry → _SyncStatistics,
		/// _PackageHistoryEntry → _PackageHistory; PdbUserAccount → PdbUserAccount).
		/// </summary>
		internal static string TableNameFromClassName(string className)
		{
			const string suffix = "Entry";
			if (!className.EndsWith(suffix, StringComparison.Ordinal) || className.Length == suffix.Length)
				return className;
			string name = className.Substring(0, className.Length - suffix.Length);
			return (name.EndsWith("s", StringComparison.Ordinal) || name.EndsWith("y", StringComparison.Ordinal)) ? name : name + "s";
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>Quotes an identifier as T-SQL's QUOTENAME does: [name], with ] doubled.</summary>
		internal static string QuoteName(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}

		//-------------------------------------------------------------------------------------------------------------
		internal static bool IsScalarType(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(byte[]) || type == typeof(Guid) ||
				type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(decimal) || type == typeof(TimeSpan);
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Logs an error from the database with what SQL Server reported for each of its errors (number,
		/// line, procedure); other exceptions are logged as they are. Also callable as
		/// DbExtensions.SqlException(log, ex).
		/// </summary>
		public static void SqlException(this ILog log, Exception ex, string message = null)
		{
			SqlException sqlEx = FindSqlException(ex);
			if (sqlEx == null)
			{
				log.Error(message ?? ex.Message, ex);
				return;
			}

			StringBuilder text = new StringBuilder(message ?? "SQL error");
			foreach (SqlError error in sqlEx.Errors)
			{
				text.AppendFormat(CultureInfo.InvariantCulture, "\n  Error {0}, severity {1}, state {2}, line {3}{4}: {5}",
					error.Number, error.Class, error.State, error.LineNumber,
					string.IsNullOrEmpty(error.Procedure) ? "" : ", procedure " + error.Procedure, error.Message);
			}
			log.Error(text.ToString(), ex);
		}

		//-------------------------------------------------------------------------------------------------------------
		private static SqlException FindSqlException(Exception ex)
		{
			for (Exception e = ex; e != null; e = e.InnerException)
			{
				if (e is SqlException sqlEx)
					return sqlEx;
				if (e is AggregateException agg && agg.InnerExceptions.Count == 1)
					return FindSqlException(agg.InnerExceptions[0]);
			}
			return null;
		}
	}
}
