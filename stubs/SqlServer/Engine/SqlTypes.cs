// Part of a stand-in for Microsoft SQL Server used for tests and local runs (not the real product):
// T-SQL type names and the conversion of values between .NET, SQLite storage and T-SQL types.
using System;
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
	/// <summary>A T-SQL type: base name in lower case ("nvarchar", "bigint", ...), length (-1 for max
	/// or not given), precision and scale.</summary>
	internal sealed class TType
	{
		public readonly string Name;
		public readonly int Length;
		public readonly int Precision;
		public readonly int Scale;

		public TType(string name, int length = -1, int precision = 0, int scale = 0)
		{
			Name = Normalize(name);
			Length = length;
			Precision = precision;
			Scale = scale;
		}

		public static readonly TType Int = new TType("int");
		public static readonly TType BigInt = new TType("bigint");
		public static readonly TType Bit = new TType("bit");
		public static readonly TType NVarCharMax = new TType("nvarchar");
		public static readonly TType VarBinaryMax = new TType("varbinary");
		public static readonly TType DateTime = new TType("datetime");
		public static readonly TType DateTime2 = new TType("datetime2");
		public static readonly TType Guid = new TType("uniqueidentifier");
		public static readonly TType Float = new TType("float");
		public static readonly TType Decimal38 = new TType("decimal", -1, 38, 0);

		static string Normalize(string name)
		{
			name = name.Trim().Trim('[', ']').ToLowerInvariant();
			int dot = name.LastIndexOf('.');
			if (dot >= 0)
				name = name.Substring(dot + 1).Trim('[', ']');
			return name;
		}

		/// <summary>Parses "nvarchar(50)", "varbinary(max)", "decimal(18, 2)", "bigint".</summary>
		public static TType Parse(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null;
			text = text.Trim();
			int p = text.IndexOf('(');
			if (p < 0)
				return new TType(text);
			string name = text.Substring(0, p);
			string args = text.Substring(p + 1).TrimEnd(')', ' ');
			string[] parts = args.Split(',');
			int a0 = ParseLen(parts[0]);
			int a1 = parts.Length > 1 ? ParseLen(parts[1]) : 0;
			var tt = new TType(name);
			if (tt.IsDecimal)
				return new TType(name, -1, a0, a1);
			return new TType(name, a0);
		}

		static int ParseLen(string s)
		{
			s = s.Trim();
			if (s.Equals("max", StringComparison.OrdinalIgnoreCase))
				return -1;
			int v;
			return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : -1;
		}

		public static TType FromDataType(DataTypeReference dt)
		{
			if (dt == null)
				return null;
			string name = dt.Name.BaseIdentifier.Value;
			var prm = (dt as ParameterizedDataTypeReference)?.Parameters;
			var t = new TType(name);
			if (prm == null || prm.Count == 0)
			{
				if (t.IsDecimal)
					return new TType(name, -1, 18, 0);
				// A char, varchar, binary or varbinary type given without a length gets length 1
				// here wherever it appears; SQL Server uses 1 only in declarations and 30 in CAST
				// and CONVERT.
				if (t.Name == "char" || t.Name == "nchar" || t.Name == "varchar" || t.Name == "nvarchar" || t.Name == "binary" || t.Name == "varbinary")
					return new TType(name, 1);
				return t;
			}
			int a0 = prm[0] is MaxLiteral ? -1 : ParseLen(prm[0].Value);
			int a1 = prm.Count > 1 ? ParseLen(prm[1].Value) : 0;
			if (t.IsDecimal)
				return new TType(name, -1, a0, a1);
			// The arguments are dropped here, so float(24) stays float and datetime2(n) keeps
			// every fractional digit; SQL Server makes float(1) to float(24) a real and rounds
			// datetime2(n) to n digits.
			if (t.Name == "datetime2" || t.Name == "float")
				return t;
			return new TType(name, a0);
		}

		/// <summary>The declaration text, e.g. "nvarchar(max)".</summary>
		public override string ToString()
		{
			if (IsDecimal)
				return Precision > 0 ? $"{Name}({Precision},{Scale})" : Name;
			if (HasLength)
				return Length < 0 ? $"{Name}(max)" : $"{Name}({Length})";
			return Name;
		}

		public bool HasLength => Name == "char" || Name == "nchar" || Name == "varchar" || Name == "nvarchar" || Name == "binary" || Name == "varbinary";
		public bool IsDecimal => Name == "decimal" || Name == "numeric";
		public bool IsString => Name == "char" || Name == "nchar" || Name == "varchar" || Name == "nvarchar";
		public bool IsUnicode => Name == "nchar" || Name == "nvarchar";
		public bool IsBinary => Name == "binary" || Name == "varbinary";
		public bool IsInteger => Name == "int" || Name == "bigint" || Name == "smallint" || Name == "tinyint" || Name == "bit";
		public bool IsDateTime => Name == "datetime" || Name == "datetime2";
		public bool IsMax => HasLength && Length < 0;
		/// <summary>Whether text comparisons on a column of this type are case-insensitive (COLLATE NOCASE).</summary>
		public bool NoCase => IsString || Name == "uniqueidentifier";

		/// <summary>Rank for picking the result type of an arithmetic expression (higher wins).</summary>
		public int Precedence
		{
			get
			{
				switch (Name)
				{
					case "datetime2": return 30;
					case "datetime": return 29;
					case "float": return 25;
					case "decimal": case "numeric": return 23;
					case "bigint": return 20;
					case "int": return 19;
					case "smallint": return 18;
					case "tinyint": return 17;
					case "bit": return 16;
					case "uniqueidentifier": return 14;
					case "nvarchar": return 11;
					case "nchar": return 10;
					case "varchar": return 9;
					case "char": return 8;
					case "varbinary": return 7;
					case "binary": return 6;
					default: return 0;
				}
			}
		}

		/// <summary>The SqlType reported to the front end (see ResultColumn).</summary>
		public string ReportedName
		{
			get
			{
				// Every character type is reported as nvarchar here, while SQL Server reports
				// char, varchar and nchar columns as their own types.
				if (IsString) return "nvarchar";
				if (IsBinary) return "varbinary";
				if (IsDecimal) return "decimal";
				return Name;
			}
		}

		public int ReportedLength => IsString || IsBinary ? (IsMax ? -1 : Length) : -1;
	}

	/// <summary>Conversions between .NET values, SQLite storage values and T-SQL typed values.
	/// Storage: uniqueidentifier as upper-case TEXT "D" format, datetime as TEXT
	/// "yyyy-MM-dd HH:mm:ss.fffffff", bit as INTEGER 0/1, binary as BLOB, decimal as REAL.</summary>
	internal static class Values
	{
		public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

		static readonly string[] s_DateFormats =
		{
			"yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
			"yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss.FFFFFFFK",
		};

		public static string FormatDate(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);
		public static string FormatGuid(Guid g) => g.ToString("D").ToUpperInvariant();

		/// <summary>A .NET value (parameter, variable) as SQLite stores it.</summary>
		public static object ToStorage(object v)
		{
			switch (v)
			{
				case null: return DBNull.Value;
				case DBNull _: return DBNull.Value;
				case Guid g: return FormatGuid(g);
				case DateTime d: return FormatDate(d);
				case bool b: return b ? 1L : 0L;
				case byte x: return (long)x;
				case short x: return (long)x;
				case int x: return (long)x;
				case long x: return x;
				case double x: return x;
				// Decimals are stored as double here, so values with more than about 15
				// significant digits lose precision, unlike SQL Server's exact decimal.
				case decimal x: return (double)x;
				case string s: return s;
				case byte[] b: return b;
				default: throw new SqlErrorException(40000, "The SQL Server stand-in does not store values of type " + v.GetType().Name + ".");
			}
		}

		public static bool TryParseDate(string s, out DateTime d)
		{
			s = s.Trim();
			if (DateTime.TryParseExact(s, s_DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
			{
				d = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
				return true;
			}
			if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d))
			{
				d = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
				return true;
			}
			return false;
		}

		static Exception ConversionError(object v, TType t)
		{
			string from = v is string ? "nvarchar" : v is byte[] ? "varbinary" : v is double ? "float" : v?.GetType().Name ?? "NULL";
			if (t.Name == "uniqueidentifier")
				return new SqlErrorException(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
			if (t.IsDateTime)
				return new SqlErrorException(241, "Conversion failed when converting date and/or time from character string.");
			return new SqlErrorException(245, $"Conversion failed when converting the {from} value '{v}' to data type {t.Name}.");
		}

		/// <summary>Converts a stored or .NET value to the .NET type of a T-SQL type (null for NULL).</summary>
		public static object ToNet(object v, TType t)
		{
			if (v == null || v is DBNull)
				return null;
			if (t == null)
				return v is long l0 ? (l0 >= int.MinValue && l0 <= int.MaxValue ? (object)(int)l0 : l0) : v;
			try
			{
				switch (t.Name)
				{
					case "bit":
						switch (v)
						{
							case bool b: return b;
							case string s:
								s = s.Trim();
								if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
								if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
								return double.Parse(s, CultureInfo.InvariantCulture) != 0;
							default: return Convert.ToDouble(Numeric(v, t), CultureInfo.InvariantCulture) != 0;
						}
					case "tinyint": return checked((byte)IntegerOf(v, t));
					case "smallint": return checked((short)IntegerOf(v, t));
					case "int": return checked((int)IntegerOf(v, t));
					case "bigint": return IntegerOf(v, t);
					case "decimal":
					case "numeric":
					{
						decimal d = v is decimal dd ? dd : v is string ds ? decimal.Parse(ds.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(Numeric(v, t), CultureInfo.InvariantCulture);
						// Only the scale is applied here: a value with more integer digits than
						// precision minus scale passes, where SQL Server raises arithmetic
						// overflow error 8115.
						if (t.Precision > 0)
							return Math.Round(d, t.Scale, MidpointRounding.AwayFromZero);
						return d;
					}
					case "float":
						return v is string fs ? double.Parse(fs.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDouble(Numeric(v, t), CultureInfo.InvariantCulture);
					case "uniqueidentifier":
						switch (v)
						{
							case Guid g: return g;
							case byte[] b when b.Length == 16: return new Guid(b);
							case string s:
							{
								Guid g;
								if (System.Guid.TryParse(s.Trim(), out g))
									return g;
								throw ConversionError(v, t);
							}
							default: throw ConversionError(v, t);
						}
					case "datetime":
					case "datetime2":
					{
						DateTime d;
						switch (v)
						{
							case DateTime dt: d = dt; break;
							case string s:
								if (!TryParseDate(s, out d))
									throw ConversionError(v, t);
								break;
							default: throw ConversionError(v, t);
						}
						if (t.Name == "datetime")
							d = RoundDateTime(d);
						return d;
					}
					case "binary":
					case "varbinary":
						switch (v)
						{
							case byte[] b: return b;
							// Every string becomes UTF-16 bytes here, whereas SQL Server converts
							// a varchar value to its code-page bytes, so CAST('ab' AS varbinary)
							// gives 0x6162 there.
							case string s: return Encoding.Unicode.GetBytes(s);
							default: throw ConversionError(v, t);
						}
					default:
						if (t.IsString)
						{
							string s;
							switch (v)
							{
								case string x: s = x; break;
								case byte[] b: s = t.IsUnicode ? Encoding.Unicode.GetString(b) : Encoding.UTF8.GetString(b); break;
								// This uses round-trip form, while SQL Server's CAST of float to a
								// string keeps at most six significant digits.
								case double dbl: s = dbl.ToString("R", CultureInfo.InvariantCulture); break;
								case Guid g: s = FormatGuid(g); break;
								// SQL Server's default CAST of a datetime to a string gives the
								// 'mon dd yyyy hh:miAM' form, not this ISO form.
								case DateTime dt: s = dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); break;
								case bool bo: s = bo ? "1" : "0"; break;
								default: s = Convert.ToString(v, CultureInfo.InvariantCulture); break;
							}
							// Values longer than the length are cut, but char(n) and nchar(n)
							// values shorter than n are not padded with spaces as SQL Server pads
							// them.
							if (t.HasLength && t.Length > 0 && s.Length > t.Length)
								s = s.Substring(0, t.Length);
							return s;
						}
						return v;
				}
			}
			catch (SqlErrorException)
			{
				throw;
			}
			catch (OverflowException)
			{
				throw new SqlErrorException(8115, $"Arithmetic overflow error converting expression to data type {t.Name}.");
			}
			catch (FormatException)
			{
				throw ConversionError(v, t);
			}
		}

		/// <summary>SQL Server's datetime keeps 1/300 s: round to .000/.003/.007.</summary>
		static DateTime RoundDateTime(DateTime d)
		{
			long ticksInSecond = d.Ticks % TimeSpan.TicksPerSecond;
			long units = (long)Math.Round(ticksInSecond / (TimeSpan.TicksPerSecond / 300.0), MidpointRounding.AwayFromZero);
			long rounded = (long)Math.Round(units * (TimeSpan.TicksPerSecond / 300.0) / TimeSpan.TicksPerMillisecond, MidpointRounding.AwayFromZero) * TimeSpan.TicksPerMillisecond;
			return new DateTime(d.Ticks - ticksInSecond + rounded, d.Kind);
		}

		static object Numeric(object v, TType t)
		{
			switch (v)
			{
				case long _: case int _: case short _: case byte _: case double _: case decimal _: case float _: return v;
				case bool b: return b ? 1L : 0L;
				case string s:
				{
					double d;
					if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
						return d;
					throw ConversionError(v, t);
				}
				case byte[] b:
				{
					long r = 0;
					foreach (byte x in b)
						r = (r << 8) | x;
					return r;
				}
				default: throw ConversionError(v, t);
			}
		}

		static long IntegerOf(object v, TType t)
		{
			switch (v)
			{
				case long l: return l;
				case int i: return i;
				case short s: return s;
				case byte b: return b;
				case bool bo: return bo ? 1 : 0;
				case double d: return checked((long)Math.Truncate(d));
				case decimal m: return checked((long)Math.Truncate(m));
				case string s:
				{
					long l;
					if (long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
						return l;
					throw ConversionError(v, t);
				}
				default: return Convert.ToInt64(Numeric(v, t), CultureInfo.InvariantCulture);
			}
		}

		/// <summary>Converts a value to a T-SQL type and back to storage form (what CAST/CONVERT yield in SQLite).</summary>
		public static object CastStorage(object v, TType t)
		{
			object n = ToNet(v, t);
			if (n is string s && t.IsDateTime == false && t.Name != "uniqueidentifier")
				return s;
			return ToStorage(n);
		}

		/// <summary>The T-SQL type of a .NET value (for parameters without a declared type).</summary>
		public static TType TypeOfNet(object v)
		{
			switch (v)
			{
				case null: return null;
				case DBNull _: return null;
				case Guid _: return TType.Guid;
				case DateTime _: return TType.DateTime2;
				case bool _: return TType.Bit;
				case byte _: return new TType("tinyint");
				case short _: return new TType("smallint");
				case int _: return TType.Int;
				case long _: return TType.BigInt;
				case double _: return TType.Float;
				case float _: return TType.Float;
				case decimal _: return TType.Decimal38;
				case byte[] _: return TType.VarBinaryMax;
				default: return TType.NVarCharMax;
			}
		}
	}
}
