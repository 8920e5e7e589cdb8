// Part of a stand-in for Microsoft SQL Server, used for tests and local runs only: TDS 7.4 wire
// primitives (a reader over a request's bytes, packet writer, TYPE_INFO and value encoding).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>Reads little-endian TDS values from one request message.</summary>
	internal sealed class TdsReader
	{
		private readonly byte[] m_Buffer;
		private int m_Position;

		public TdsReader(byte[] buffer)
		{
			m_Buffer = buffer;
		}

		public int Position { get => m_Position; set => m_Position = value; }
		public int Length => m_Buffer.Length;
		public bool AtEnd => m_Position >= m_Buffer.Length;
		public byte[] Buffer => m_Buffer;

		private void Need(int count)
		{
			if (count < 0 || m_Position + count > m_Buffer.Length)
				throw new InvalidDataException("TDS request ends too early (need " + count + " bytes at " + m_Position + " of " + m_Buffer.Length + ")");
		}

		public byte PeekByte()
		{
			Need(1);
			return m_Buffer[m_Position];
		}

		public byte ReadByte()
		{
			Need(1);
			return m_Buffer[m_Position++];
		}

		public ushort ReadUInt16()
		{
			Need(2);
			ushort v = (ushort)(m_Buffer[m_Position] | (m_Buffer[m_Position + 1] << 8));
			m_Position += 2;
			return v;
		}

		public short ReadInt16() => (short)ReadUInt16();

		public uint ReadUInt32()
		{
			Need(4);
			uint v = BitConverter.ToUInt32(m_Buffer, m_Position);
			m_Position += 4;
			return v;
		}

		public int ReadInt32() => (int)ReadUInt32();

		public ulong ReadUInt64()
		{
			Need(8);
			ulong v = BitConverter.ToUInt64(m_Buffer, m_Position);
			m_Position += 8;
			return v;
		}

		public long ReadInt64() => (long)ReadUInt64();

		public byte[] ReadBytes(int count)
		{
			Need(count);
			byte[] result = new byte[count];
			Array.Copy(m_Buffer, m_Position, result, 0, count);
			m_Position += count;
			return result;
		}

		public void Skip(int count)
		{
			Need(count);
			m_Position += count;
		}

		/// <summary>Unsigned little-endian integer of 1..8 bytes.</summary>
		public ulong ReadUIntN(int count)
		{
			Need(count);
			ulong v = 0;
			for (int i = count - 1; i >= 0; i--)
				v = (v << 8) | m_Buffer[m_Position + i];
			m_Position += count;
			return v;
		}

		public string ReadUnicode(int chars)
		{
			Need(chars * 2);
			string s = Encoding.Unicode.GetString(m_Buffer, m_Position, chars * 2);
			m_Position += chars * 2;
			return s;
		}

		public string ReadBVarChar() => ReadUnicode(ReadByte());
		public string ReadUsVarChar() => ReadUnicode(ReadUInt16());

		/// <summary>Skips the ALL_HEADERS block that starts SQL batch, RPC and transaction manager requests.</summary>
		public void SkipAllHeaders()
		{
			if (m_Buffer.Length - m_Position < 4)
				return;
			uint total = BitConverter.ToUInt32(m_Buffer, m_Position);
			// ALL_HEADERS is at least 4 bytes and its total length covers itself; anything else means there is none
			if (total >= 4 && total <= m_Buffer.Length - m_Position && total < 0x10000)
				m_Position += (int)total;
		}
	}

	/// <summary>Something TDS bytes are written to.</summary>
	internal abstract class TdsOutput
	{
		public abstract void WriteByte(byte b);
		public abstract void WriteBytes(byte[] bytes, int offset, int count);

		public void WriteBytes(byte[] bytes) => WriteBytes(bytes, 0, bytes.Length);

		public void WriteUInt16(int v)
		{
			WriteByte((byte)v);
			WriteByte((byte)(v >> 8));
		}

		public void WriteUInt16BigEndian(int v)
		{
			WriteByte((byte)(v >> 8));
			WriteByte((byte)v);
		}

		public void WriteInt32(int v)
		{
			WriteByte((byte)v);
			WriteByte((byte)(v >> 8));
			WriteByte((byte)(v >> 16));
			WriteByte((byte)(v >> 24));
		}

		public void WriteUInt32(uint v) => WriteInt32((int)v);

		public void WriteInt64(long v)
		{
			WriteInt32((int)v);
			WriteInt32((int)(v >> 32));
		}

		public void WriteUIntN(ulong v, int count)
		{
			for (int i = 0; i < count; i++)
			{
				WriteByte((byte)v);
				v >>= 8;
			}
		}

		public void WriteUnicode(string s) => WriteBytes(Encoding.Unicode.GetBytes(s ?? ""));

		public void WriteBVarChar(string s)
		{
			s = s ?? "";
			if (s.Length > 255)
				s = s.Substring(0, 255);
			WriteByte((byte)s.Length);
			WriteUnicode(s);
		}

		public void WriteUsVarChar(string s)
		{
			s = s ?? "";
			if (s.Length > 65535)
				s = s.Substring(0, 65535);
			WriteUInt16(s.Length);
			WriteUnicode(s);
		}
	}

	/// <summary>A growable byte buffer (used to build a token before its length is known, or a whole result set).</summary>
	internal sealed class TdsBuffer : TdsOutput
	{
		private byte[] m_Bytes = new byte[256];
		private int m_Length;

		public int Length => m_Length;

		private void Grow(int extra)
		{
			if (m_Length + extra <= m_Bytes.Length)
				return;
			int size = m_Bytes.Length * 2;
			while (size < m_Length + extra)
				size *= 2;
			Array.Resize(ref m_Bytes, size);
		}

		public override void WriteByte(byte b)
		{
			Grow(1);
			m_Bytes[m_Length++] = b;
		}

		public override void WriteBytes(byte[] bytes, int offset, int count)
		{
			Grow(count);
			Array.Copy(bytes, offset, m_Bytes, m_Length, count);
			m_Length += count;
		}

		public void CopyTo(TdsOutput output) => output.WriteBytes(m_Bytes, 0, m_Length);
	}

	/// <summary>Writes one server message (packet type 4) as packets of the negotiated size; a full
	/// packet goes out only when more bytes follow, so the last one always carries EOM.</summary>
	internal sealed class TdsPacketWriter : TdsOutput
	{
		private const int HeaderSize = 8;
		private readonly Stream m_Stream;
		private readonly ushort m_Spid;
		private byte[] m_Packet;
		private int m_Length = HeaderSize;
		private byte m_PacketId = 1;

		public TdsPacketWriter(Stream stream, ushort spid, int packetSize)
		{
			m_Stream = stream;
			m_Spid = spid;
			m_Packet = new byte[packetSize];
		}

		public int PacketSize
		{
			get => m_Packet.Length;
			set
			{
				if (m_Length != HeaderSize)
					throw new InvalidOperationException("packet size changed in the middle of a message");
				m_Packet = new byte[value];
			}
		}

		private void SendPacket(bool last)
		{
			m_Packet[0] = 4;
			m_Packet[1] = (byte)(last ? 1 : 0);
			m_Packet[2] = (byte)(m_Length >> 8);
			m_Packet[3] = (byte)m_Length;
			m_Packet[4] = (byte)(m_Spid >> 8);
			m_Packet[5] = (byte)m_Spid;
			m_Packet[6] = m_PacketId++;
			m_Packet[7] = 0;
			m_Stream.Write(m_Packet, 0, m_Length);
			m_Length = HeaderSize;
		}

		public override void WriteByte(byte b)
		{
			if (m_Length == m_Packet.Length)
				SendPacket(false);
			m_Packet[m_Length++] = b;
		}

		public override void WriteBytes(byte[] bytes, int offset, int count)
		{
			while (count > 0)
			{
				if (m_Length == m_Packet.Length)
					SendPacket(false);
				int n = Math.Min(count, m_Packet.Length - m_Length);
				Array.Copy(bytes, offset, m_Packet, m_Length, n);
				m_Length += n;
				offset += n;
				count -= n;
			}
		}

		/// <summary>Sends what is left of the message with EOM.</summary>
		public void EndMessage()
		{
			SendPacket(true);
			m_Stream.Flush();
			m_PacketId = 1;
		}
	}

	/// <summary>TDS data type codes used here.</summary>
	internal static class TdsType
	{
		public const byte Null = 0x1F;
		public const byte Int1 = 0x30;
		public const byte Bit = 0x32;
		public const byte Int2 = 0x34;
		public const byte Int4 = 0x38;
		public const byte DateTim4 = 0x3A;
		public const byte Flt4 = 0x3B;
		public const byte Money = 0x3C;
		public const byte DateTime = 0x3D;
		public const byte Flt8 = 0x3E;
		public const byte Money4 = 0x7A;
		public const byte Int8 = 0x7F;
		public const byte Guid = 0x24;
		public const byte IntN = 0x26;
		public const byte Decimal = 0x37;
		public const byte Numeric = 0x3F;
		public const byte BitN = 0x68;
		public const byte DecimalN = 0x6A;
		public const byte NumericN = 0x6C;
		public const byte FltN = 0x6D;
		public const byte MoneyN = 0x6E;
		public const byte DateTimN = 0x6F;
		public const byte DateN = 0x28;
		public const byte TimeN = 0x29;
		public const byte DateTime2N = 0x2A;
		public const byte DateTimeOffsetN = 0x2B;
		public const byte Char = 0x2F;
		public const byte VarChar = 0x27;
		public const byte Binary = 0x2D;
		public const byte VarBinary = 0x25;
		public const byte BigVarBin = 0xA5;
		public const byte BigVarChr = 0xA7;
		public const byte BigBinary = 0xAD;
		public const byte BigChar = 0xAF;
		public const byte NVarChar = 0xE7;
		public const byte NChar = 0xEF;
		public const byte Xml = 0xF1;
		public const byte Udt = 0xF0;
		public const byte Text = 0x23;
		public const byte Image = 0x22;
		public const byte NText = 0x63;
		public const byte SsVariant = 0x62;
		public const byte Tvp = 0xF3;
	}

	/// <summary>A TDS TYPE_INFO: how a column's or parameter's values are encoded.</summary>
	internal sealed class TdsTypeInfo
	{
		/// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
		public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public byte Type;
		/// <summary>Fixed types: data size; BYTELEN types: the length byte; USHORTLEN/LONGLEN types: the maximum length in bytes (0xFFFF = max).</summary>
		public int Length;
		public byte Precision;
		public byte Scale;
		public byte[] Collation;
		/// <summary>TVP: the table type's name ("dbo.name" or "name").</summary>
		public string TypeName;
		public List<TdsTypeInfo> TvpColumns;
		public List<string> TvpColumnNames;
		public List<bool> TvpColumnDefault;

		private enum Kind { Fixed, ByteLen, UShortLen, LongLen, Plp, Tvp, Variant }

		private Kind LengthKind
		{
			get
			{
				switch (Type)
				{
					case TdsType.Null:
					case TdsType.Int1:
					case TdsType.Bit:
					case TdsType.Int2:
					case TdsType.Int4:
					case TdsType.DateTim4:
					case TdsType.Flt4:
					case TdsType.Money:
					case TdsType.DateTime:
					case TdsType.Flt8:
					case TdsType.Money4:
					case TdsType.Int8:
						return Kind.Fixed;
					case TdsType.BigVarBin:
					case TdsType.BigVarChr:
					case TdsType.NVarChar:
						return Length == 0xFFFF ? Kind.Plp : Kind.UShortLen;
					case TdsType.BigBinary:
					case TdsType.BigChar:
					case TdsType.NChar:
						return Kind.UShortLen;
					case TdsType.Xml:
					case TdsType.Udt:
						return Kind.Plp;
					case TdsType.Text:
					case TdsType.Image:
					case TdsType.NText:
						return Kind.LongLen;
					case TdsType.Tvp:
						return Kind.Tvp;
					case TdsType.SsVariant:
						return Kind.Variant;
					default:
						return Kind.ByteLen;
				}
			}
		}

		private static int FixedSize(byte type)
		{
			switch (type)
			{
				case TdsType.Null: return 0;
				case TdsType.Int1:
				case TdsType.Bit: return 1;
				case TdsType.Int2: return 2;
				case TdsType.Int4:
				case TdsType.DateTim4:
				case TdsType.Flt4:
				case TdsType.Money4: return 4;
				default: return 8;
			}
		}

		private static bool HasCollation(byte type) => type == TdsType.BigVarChr || type == TdsType.BigChar || type == TdsType.NVarChar || type == TdsType.NChar || type == TdsType.Text || type == TdsType.NText;

		private static bool IsScaledTimeType(byte type) => type == TdsType.TimeN || type == TdsType.DateTime2N || type == TdsType.DateTimeOffsetN;

		private static int TimeLength(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

		// ---------------------------------------------------------------- reading (requests)

		public static TdsTypeInfo Read(TdsReader r)
		{
			TdsTypeInfo ti = new TdsTypeInfo { Type = r.ReadByte() };
			switch (ti.LengthKind)
			{
				case Kind.Fixed:
					ti.Length = FixedSize(ti.Type);
					break;
				case Kind.ByteLen:
					if (ti.Type == TdsType.DateN)
						ti.Length = 3;
					else if (IsScaledTimeType(ti.Type))
						ti.Scale = r.ReadByte();
					else
					{
						ti.Length = r.ReadByte();
						if (ti.Type == TdsType.DecimalN || ti.Type == TdsType.NumericN || ti.Type == TdsType.Decimal || ti.Type == TdsType.Numeric)
						{
							ti.Precision = r.ReadByte();
							ti.Scale = r.ReadByte();
						}
					}
					break;
				case Kind.UShortLen:
				case Kind.Plp:
					if (ti.Type == TdsType.Xml)
					{
						byte schemaPresent = r.ReadByte();
						if (schemaPresent != 0)
						{
							r.ReadBVarChar();
							r.ReadBVarChar();
							r.ReadUsVarChar();
						}
						ti.Length = 0xFFFF;
					}
					else if (ti.Type == TdsType.Udt)
					{
						ti.Length = r.ReadUInt16();
						r.ReadBVarChar();
						r.ReadBVarChar();
						ti.TypeName = r.ReadBVarChar();
						r.ReadUsVarChar();
					}
					else
					{
						ti.Length = r.ReadUInt16();
						if (HasCollation(ti.Type))
							ti.Collation = r.ReadBytes(5);
					}
					break;
				case Kind.LongLen:
					ti.Length = r.ReadInt32();
					if (HasCollation(ti.Type))
						ti.Collation = r.ReadBytes(5);
					break;
				case Kind.Variant:
					ti.Length = r.ReadInt32();
					break;
				case Kind.Tvp:
					ReadTvpTypeInfo(r, ti);
					break;
			}
			return ti;
		}

		private static void ReadTvpTypeInfo(TdsReader r, TdsTypeInfo ti)
		{
			r.ReadBVarChar(); // database name: always empty
			string schema = r.ReadBVarChar();
			string name = r.ReadBVarChar();
			ti.TypeName = string.IsNullOrEmpty(schema) ? name : schema + "." + name;
			ti.TvpColumns = new List<TdsTypeInfo>();
			ti.TvpColumnNames = new List<string>();
			ti.TvpColumnDefault = new List<bool>();
			ushort count = r.ReadUInt16();
			if (count != 0xFFFF)
			{
				for (int i = 0; i < count; i++)
				{
					r.ReadUInt32(); // user type
					ushort flags = r.ReadUInt16();
					TdsTypeInfo column = Read(r);
					string columnName = r.ReadBVarChar();
					ti.TvpColumns.Add(column);
					ti.TvpColumnNames.Add(columnName);
					ti.TvpColumnDefault.Add((flags & 0x0200) != 0);
				}
			}
			// optional metadata tokens, then TVP_END_TOKEN
			while (true)
			{
				byte token = r.ReadByte();
				if (token == 0x00)
					break;
				if (token == 0x10) // TVP_ORDER_UNIQUE
				{
					int n = r.ReadUInt16();
					r.Skip(n * 3);
				}
				else if (token == 0x11) // TVP_COLUMN_ORDERING
				{
					int n = r.ReadUInt16();
					r.Skip(n * 2);
				}
				else
					throw new InvalidDataException("unknown TVP metadata token 0x" + token.ToString("X2"));
			}
		}

		/// <summary>The T-SQL type name this TYPE_INFO stands for (e.g. "nvarchar(max)", "decimal(18,2)").</summary>
		public string SqlTypeName
		{
			get
			{
				switch (Type)
				{
					case TdsType.Int1: return "tinyint";
					case TdsType.Int2: return "smallint";
					case TdsType.Int4: return "int";
					case TdsType.Int8: return "bigint";
					case TdsType.IntN: return Length == 1 ? "tinyint" : Length == 2 ? "smallint" : Length == 4 ? "int" : "bigint";
					case TdsType.Bit:
					case TdsType.BitN: return "bit";
					case TdsType.Flt4: return "real";
					case TdsType.Flt8: return "float";
					case TdsType.FltN: return Length == 4 ? "real" : "float";
					case TdsType.Money: return "money";
					case TdsType.Money4: return "smallmoney";
					case TdsType.MoneyN: return Length == 4 ? "smallmoney" : "money";
					case TdsType.DateTime: return "datetime";
					case TdsType.DateTim4: return "smalldatetime";
					case TdsType.DateTimN: return Length == 4 ? "smalldatetime" : "datetime";
					case TdsType.Decimal:
					case TdsType.DecimalN: return "decimal(" + Precision + "," + Scale + ")";
					case TdsType.Numeric:
					case TdsType.NumericN: return "numeric(" + Precision + "," + Scale + ")";
					case TdsType.DateN: return "date";
					case TdsType.TimeN: return "time(" + Scale + ")";
					case TdsType.DateTime2N: return "datetime2(" + Scale + ")";
					case TdsType.DateTimeOffsetN: return "datetimeoffset(" + Scale + ")";
					case TdsType.Guid: return "uniqueidentifier";
					case TdsType.NVarChar: return Length == 0xFFFF ? "nvarchar(max)" : "nvarchar(" + Math.Max(1, Length / 2) + ")";
					case TdsType.NChar: return "nchar(" + Math.Max(1, Length / 2) + ")";
					case TdsType.BigVarChr: return Length == 0xFFFF ? "varchar(max)" : "varchar(" + Math.Max(1, Length) + ")";
					case TdsType.BigChar: return "char(" + Math.Max(1, Length) + ")";
					case TdsType.VarChar: return "varchar(" + Math.Max(1, Length) + ")";
					case TdsType.Char: return "char(" + Math.Max(1, Length) + ")";
					case TdsType.BigVarBin: return Length == 0xFFFF ? "varbinary(max)" : "varbinary(" + Math.Max(1, Length) + ")";
					case TdsType.BigBinary: return "binary(" + Math.Max(1, Length) + ")";
					case TdsType.VarBinary: return "varbinary(" + Math.Max(1, Length) + ")";
					case TdsType.Binary: return "binary(" + Math.Max(1, Length) + ")";
					case TdsType.Xml: return "xml";
					case TdsType.Text: return "text";
					case TdsType.NText: return "ntext";
					case TdsType.Image: return "image";
					case TdsType.SsVariant: return "sql_variant";
					case TdsType.Tvp: return TypeName;
					case TdsType.Udt: return TypeName;
					default: return "sql_variant";
				}
			}
		}

		/// <summary>Reads a value in this type's encoding; null for SQL NULL. Not for TVPs (see ReadTvpRows).</summary>
		public object ReadValue(TdsReader r)
		{
			switch (LengthKind)
			{
				case Kind.Fixed:
					return DecodeFixedOrByteLen(r, Type, FixedSize(Type));
				case Kind.ByteLen:
				{
					int len = r.ReadByte();
					if (len == 0)
						return null;
					return DecodeFixedOrByteLen(r, Type, len);
				}
				case Kind.UShortLen:
				{
					int len = r.ReadUInt16();
					if (len == 0xFFFF)
						return null;
					return DecodeBytes(r.ReadBytes(len));
				}
				case Kind.LongLen:
				{
					int len = r.ReadInt32();
					if (len == -1)
						return null;
					return DecodeBytes(r.ReadBytes(len));
				}
				case Kind.Plp:
				{
					byte[] bytes = ReadPlp(r);
					return bytes == null ? null : DecodeBytes(bytes);
				}
				case Kind.Variant:
				{
					int len = r.ReadInt32();
					if (len == 0)
						return null;
					byte baseType = r.ReadByte();
					int propBytes = r.ReadByte();
					TdsReader props = new TdsReader(r.ReadBytes(propBytes));
					TdsTypeInfo inner = new TdsTypeInfo { Type = baseType };
					if (inner.Type == TdsType.DecimalN || inner.Type == TdsType.NumericN)
					{
						inner.Precision = props.ReadByte();
						inner.Scale = props.ReadByte();
					}
					else if (IsScaledTimeType(inner.Type))
						inner.Scale = props.ReadByte();
					else if (HasCollation(inner.Type))
						inner.Collation = props.ReadBytes(5);
					byte[] data = r.ReadBytes(len - 2 - propBytes);
					if (inner.LengthKind == Kind.Fixed || inner.LengthKind == Kind.ByteLen)
						return inner.DecodeFixedOrByteLen(new TdsReader(data), inner.Type, data.Length);
					return inner.DecodeBytes(data);
				}
				default:
					throw new InvalidDataException("TVP value read as a plain value");
			}
		}

		/// <summary>Reads the rows of a TVP value (after its TYPE_INFO).</summary>
		public List<object[]> ReadTvpRows(TdsReader r)
		{
			List<object[]> rows = new List<object[]>();
			while (true)
			{
				byte token = r.ReadByte();
				if (token == 0x00)
					break;
				if (token != 0x01)
					throw new InvalidDataException("unknown TVP row token 0x" + token.ToString("X2"));
				object[] row = new object[TvpColumns.Count];
				for (int i = 0; i < row.Length; i++)
					row[i] = TvpColumnDefault[i] ? null : TvpColumns[i].ReadValue(r);
				rows.Add(row);
			}
			return rows;
		}

		private static byte[] ReadPlp(TdsReader r)
		{
			ulong total = r.ReadUInt64();
			if (total == 0xFFFFFFFFFFFFFFFF)
				return null;
			MemoryStream ms = new MemoryStream(total == 0xFFFFFFFFFFFFFFFE ? 256 : (int)Math.Min(total, int.MaxValue));
			while (true)
			{
				uint chunk = r.ReadUInt32();
				if (chunk == 0)
					break;
				ms.Write(r.Buffer, r.Position, (int)chunk);
				r.Skip((int)chunk);
			}
			return ms.ToArray();
		}

		private object DecodeBytes(byte[] bytes)
		{
			switch (Type)
			{
				case TdsType.NVarChar:
				case TdsType.NChar:
				case TdsType.NText:
				case TdsType.Xml:
				{
					string s = Encoding.Unicode.GetString(bytes);
					if (Type == TdsType.Xml && s.Length > 0 && s[0] == '\uFEFF')
						s = s.Substring(1);
					return s;
				}
				case TdsType.BigVarChr:
				case TdsType.BigChar:
				case TdsType.Text:
				case TdsType.VarChar:
				case TdsType.Char:
					// UTF-8 collations set bit 0x04 of the 4th collation byte (SQL 2019); otherwise code page 1252, close to Latin-1
					if (Collation != null && Collation.Length == 5 && (Collation[3] & 0x04) != 0)
						return Encoding.UTF8.GetString(bytes);
					return Encoding.Latin1.GetString(bytes);
				default:
					return bytes;
			}
		}

		private static readonly System.DateTime s_Base1900 = new System.DateTime(1900, 1, 1);

		private object DecodeFixedOrByteLen(TdsReader r, byte type, int len)
		{
			switch (type)
			{
				case TdsType.Null:
					return null;
				case TdsType.Int1:
				case TdsType.Int2:
				case TdsType.Int4:
				case TdsType.Int8:
				case TdsType.IntN:
					switch (len)
					{
						case 1: return r.ReadByte();
						case 2: return r.ReadInt16();
						case 4: return r.ReadInt32();
						default: return r.ReadInt64();
					}
				case TdsType.Bit:
				case TdsType.BitN:
					return r.ReadByte() != 0;
				case TdsType.Flt4:
				case TdsType.Flt8:
				case TdsType.FltN:
					if (len == 4)
						return (double)BitConverter.Int32BitsToSingle(r.ReadInt32());
					return BitConverter.Int64BitsToDouble(r.ReadInt64());
				case TdsType.Money:
				case TdsType.Money4:
				case TdsType.MoneyN:
					if (len == 4)
						return r.ReadInt32() / 10000m;
					{
						long high = r.ReadInt32();
						uint low = r.ReadUInt32();
						return ((high << 32) | low) / 10000m;
					}
				case TdsType.DateTime:
				case TdsType.DateTim4:
				case TdsType.DateTimN:
					if (len == 4)
					{
						int days4 = r.ReadUInt16();
						int minutes = r.ReadUInt16();
						return s_Base1900.AddDays(days4).AddMinutes(minutes);
					}
					{
						int days = r.ReadInt32();
						uint ticks300 = r.ReadUInt32();
						long ms = (long)(ticks300 / 0.3 + 0.5);
						return s_Base1900.AddDays(days).AddTicks(ms * TimeSpan.TicksPerMillisecond);
					}
				case TdsType.Decimal:
				case TdsType.Numeric:
				case TdsType.DecimalN:
				case TdsType.NumericN:
				{
					bool positive = r.ReadByte() != 0;
					byte[] magnitude = r.ReadBytes(len - 1);
					BigInteger m = new BigInteger(magnitude, isUnsigned: true, isBigEndian: false);
					return MakeDecimal(positive ? m : -m, Scale);
				}
				case TdsType.Guid:
					return new System.Guid(r.ReadBytes(16));
				case TdsType.DateN:
					return System.DateTime.MinValue.AddDays(r.ReadUIntN(3));
				case TdsType.TimeN:
					return TimeSpan.FromTicks(ReadTimeTicks(r, len));
				case TdsType.DateTime2N:
				{
					long ticks = ReadTimeTicks(r, len - 3);
					ulong days = r.ReadUIntN(3);
					return System.DateTime.MinValue.AddDays(days).AddTicks(ticks);
				}
				case TdsType.DateTimeOffsetN:
				{
					long ticks = ReadTimeTicks(r, len - 5);
					ulong days = r.ReadUIntN(3);
					short offset = r.ReadInt16();
					System.DateTime utc = System.DateTime.MinValue.AddDays(days).AddTicks(ticks);
					TimeSpan off = TimeSpan.FromMinutes(offset);
					return new DateTimeOffset(System.DateTime.SpecifyKind(utc + off, DateTimeKind.Unspecified), off);
				}
				case TdsType.Char:
				case TdsType.VarChar:
				case TdsType.Binary:
				case TdsType.VarBinary:
					return DecodeBytes(r.ReadBytes(len));
				default:
					throw new InvalidDataException("unsupported TDS type 0x" + type.ToString("X2"));
			}
		}

		private long ReadTimeTicks(TdsReader r, int len)
		{
			ulong units = r.ReadUIntN(len);
			long factor = 1;
			for (int i = Scale; i < 7; i++)
				factor *= 10;
			return (long)units * factor;
		}

		private static object MakeDecimal(BigInteger m, int scale)
		{
			BigInteger abs = BigInteger.Abs(m);
			while (scale > 28 || abs >= (BigInteger.One << 96))
			{
				if (scale == 0)
					return (double)m;
				abs /= 10; // drops digits beyond decimal's range
				m /= 10;
				scale--;
			}
			byte[] bytes = abs.ToByteArray(isUnsigned: true, isBigEndian: false);
			byte[] padded = new byte[12];
			Array.Copy(bytes, padded, Math.Min(12, bytes.Length));
			return new decimal(BitConverter.ToInt32(padded, 0), BitConverter.ToInt32(padded, 4), BitConverter.ToInt32(padded, 8), m.Sign < 0, (byte)scale);
		}

		// ---------------------------------------------------------------- writing (responses)

		public void Write(TdsOutput o)
		{
			o.WriteByte(Type);
			switch (LengthKind)
			{
				case Kind.Fixed:
					break;
				case Kind.ByteLen:
					if (Type == TdsType.DateN)
						break;
					if (IsScaledTimeType(Type))
					{
						o.WriteByte(Scale);
						break;
					}
					o.WriteByte((byte)Length);
					if (Type == TdsType.DecimalN || Type == TdsType.NumericN || Type == TdsType.Decimal || Type == TdsType.Numeric)
					{
						o.WriteByte(Precision);
						o.WriteByte(Scale);
					}
					break;
				case Kind.UShortLen:
				case Kind.Plp:
					if (Type == TdsType.Xml)
					{
						o.WriteByte(0);
						break;
					}
					if (Type == TdsType.Udt)
						throw new NotSupportedException("UDT values are not supported");
					o.WriteUInt16(Length);
					if (HasCollation(Type))
						o.WriteBytes(Collation ?? DefaultCollation);
					break;
				case Kind.LongLen:
					o.WriteInt32(Length);
					if (HasCollation(Type))
						o.WriteBytes(Collation ?? DefaultCollation);
					break;
				default:
					throw new NotSupportedException("cannot send TDS type 0x" + Type.ToString("X2"));
			}
		}

		/// <summary>Writes a value (null or DBNull for SQL NULL), converting it to this type.</summary>
		public void WriteValue(TdsOutput o, object value)
		{
			if (value is DBNull)
				value = null;
			switch (LengthKind)
			{
				case Kind.Fixed:
					if (value == null)
						throw new InvalidOperationException("NULL in a NOT NULL fixed-length column");
					WriteFixedData(o, Type, Length, value);
					break;
				case Kind.ByteLen:
				{
					if (value == null)
					{
						o.WriteByte(0);
						break;
					}
					int len = DataLength();
					o.WriteByte((byte)len);
					WriteFixedData(o, Type, len, value);
					break;
				}
				case Kind.UShortLen:
				{
					if (value == null)
					{
						o.WriteUInt16(0xFFFF);
						break;
					}
					byte[] bytes = EncodeBytes(value);
					if (bytes.Length > Length)
						throw new InvalidOperationException("value longer than its column (" + bytes.Length + " > " + Length + " bytes)");
					if (Type == TdsType.NChar || Type == TdsType.BigChar || Type == TdsType.BigBinary)
						Array.Resize(ref bytes, Length); // fixed length: pad (zeroes, spaces for char types below)
					if (Type == TdsType.NChar || Type == TdsType.BigChar)
						PadWithSpaces(bytes, EncodeBytes(value).Length);
					o.WriteUInt16(bytes.Length);
					o.WriteBytes(bytes);
					break;
				}
				case Kind.LongLen:
				{
					if (value == null)
					{
						o.WriteInt32(-1);
						break;
					}
					byte[] bytes = EncodeBytes(value);
					o.WriteInt32(bytes.Length);
					o.WriteBytes(bytes);
					break;
				}
				case Kind.Plp:
				{
					if (value == null)
					{
						o.WriteInt64(-1);
						break;
					}
					byte[] bytes = EncodeBytes(value);
					o.WriteInt64(bytes.Length);
					if (bytes.Length > 0)
					{
						o.WriteInt32(bytes.Length);
						o.WriteBytes(bytes);
					}
					o.WriteInt32(0);
					break;
				}
				default:
					throw new NotSupportedException("cannot send a value of TDS type 0x" + Type.ToString("X2"));
			}
		}

		private void PadWithSpaces(byte[] bytes, int used)
		{
			if (Type == TdsType.NChar)
			{
				for (int i = used; i + 1 < bytes.Length; i += 2)
				{
					bytes[i] = 0x20;
					bytes[i + 1] = 0;
				}
			}
			else
			{
				for (int i = used; i < bytes.Length; i++)
					bytes[i] = 0x20;
			}
		}

		private int DataLength()
		{
			switch (Type)
			{
				case TdsType.DateN: return 3;
				case TdsType.TimeN: return TimeLength(Scale);
				case TdsType.DateTime2N: return TimeLength(Scale) + 3;
				case TdsType.DateTimeOffsetN: return TimeLength(Scale) + 5;
				default: return Length;
			}
		}

		private byte[] EncodeBytes(object value)
		{
			switch (Type)
			{
				case TdsType.NVarChar:
				case TdsType.NChar:
				case TdsType.NText:
				case TdsType.Xml:
					return Encoding.Unicode.GetBytes(ToText(value));
				case TdsType.BigVarChr:
				case TdsType.BigChar:
				case TdsType.Text:
					// Character bytes are always produced with Latin-1 here, whatever Collation
					// says, so a UTF-8 collation is not honoured and characters outside Latin-1
					// become '?'. SQL Server encodes such values by the code page of the column's
					// collation, which for the default collation is Windows-1252.
					return Encoding.Latin1.GetBytes(ToText(value));
				default:
					if (value is byte[] b)
						return b;
					if (value is System.Guid g)
						return g.ToByteArray();
					if (value is string s)
						return Encoding.Unicode.GetBytes(s);
					throw new InvalidCastException("cannot send a " + value.GetType().Name + " as binary");
			}
		}

		internal static string ToText(object value)
		{
			switch (value)
			{
				case string s: return s;
				case byte[] b: return Encoding.Unicode.GetString(b);
				case bool bo: return bo ? "1" : "0";
				case System.DateTime dt: return dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
				case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
				default: return value.ToString();
			}
		}

		private void WriteFixedData(TdsOutput o, byte type, int len, object value)
		{
			switch (type)
			{
				case TdsType.Int1:
				case TdsType.Int2:
				case TdsType.Int4:
				case TdsType.Int8:
				case TdsType.IntN:
				{
					long v = ToInt64(value);
					o.WriteUIntN((ulong)v, len);
					break;
				}
				case TdsType.Bit:
				case TdsType.BitN:
					o.WriteByte((byte)(ToBool(value) ? 1 : 0));
					break;
				case TdsType.Flt4:
				case TdsType.Flt8:
				case TdsType.FltN:
				{
					double d = Convert.ToDouble(value is string s ? double.Parse(s, CultureInfo.InvariantCulture) : value, CultureInfo.InvariantCulture);
					if (len == 4)
						o.WriteInt32(BitConverter.SingleToInt32Bits((float)d));
					else
						o.WriteInt64(BitConverter.DoubleToInt64Bits(d));
					break;
				}
				case TdsType.Money:
				case TdsType.Money4:
				case TdsType.MoneyN:
				{
					long units = (long)decimal.Round(ToDecimal(value) * 10000m);
					if (len == 4)
						o.WriteInt32((int)units);
					else
					{
						o.WriteInt32((int)(units >> 32));
						o.WriteUInt32((uint)units);
					}
					break;
				}
				case TdsType.DateTime:
				case TdsType.DateTim4:
				case TdsType.DateTimN:
				{
					System.DateTime dt = ToDateTime(value);
					int days = (dt.Date - s_Base1900).Days;
					if (len == 4)
					{
						int minutes = (int)Math.Round(dt.TimeOfDay.TotalMinutes);
						if (minutes >= 1440)
						{
							days++;
							minutes -= 1440;
						}
						o.WriteUInt16(days);
						o.WriteUInt16(minutes);
					}
					else
					{
						long ms = dt.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond;
						long t = (long)(ms * 0.3 + 0.5);
						if (t >= 300L * 86400)
						{
							days++;
							t -= 300L * 86400;
						}
						o.WriteInt32(days);
						o.WriteUInt32((uint)t);
					}
					break;
				}
				case TdsType.Decimal:
				case TdsType.Numeric:
				case TdsType.DecimalN:
				case TdsType.NumericN:
				{
					decimal d = decimal.Round(ToDecimal(value), Math.Min((int)Scale, 28));
					int[] bits = decimal.GetBits(d);
					int curScale = (bits[3] >> 16) & 0xFF;
					BigInteger m = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
					m *= BigInteger.Pow(10, Scale - curScale);
					o.WriteByte((byte)(d < 0 ? 0 : 1));
					byte[] mag = m.ToByteArray(isUnsigned: true, isBigEndian: false);
					byte[] padded = new byte[len - 1];
					Array.Copy(mag, padded, Math.Min(mag.Length, padded.Length));
					o.WriteBytes(padded);
					break;
				}
				case TdsType.Guid:
					o.WriteBytes(ToGuid(value).ToByteArray());
					break;
				case TdsType.DateN:
					o.WriteUIntN((ulong)(ToDateTime(value).Date - System.DateTime.MinValue).Days, 3);
					break;
				case TdsType.TimeN:
				{
					TimeSpan ts = value is TimeSpan span ? span : ToDateTime(value).TimeOfDay;
					WriteTimeUnits(o, ts.Ticks);
					break;
				}
				case TdsType.DateTime2N:
				{
					System.DateTime dt = ToDateTime(value);
					WriteTimeUnits(o, dt.TimeOfDay.Ticks);
					o.WriteUIntN((ulong)(dt.Date - System.DateTime.MinValue).Days, 3);
					break;
				}
				case TdsType.DateTimeOffsetN:
				{
					DateTimeOffset dto = value is DateTimeOffset x ? x : new DateTimeOffset(System.DateTime.SpecifyKind(ToDateTime(value), DateTimeKind.Unspecified), TimeSpan.Zero);
					System.DateTime utc = dto.UtcDateTime;
					WriteTimeUnits(o, utc.TimeOfDay.Ticks);
					o.WriteUIntN((ulong)(utc.Date - System.DateTime.MinValue).Days, 3);
					o.WriteUInt16((ushort)(short)dto.Offset.TotalMinutes);
					break;
				}
				default:
					throw new NotSupportedException("cannot send TDS type 0x" + type.ToString("X2"));
			}
		}

		private void WriteTimeUnits(TdsOutput o, long ticks)
		{
			long factor = 1;
			for (int i = Scale; i < 7; i++)
				factor *= 10;
			o.WriteUIntN((ulong)(ticks / factor), TimeLength(Scale));
		}

		internal static long ToInt64(object value)
		{
			switch (value)
			{
				case bool b: return b ? 1 : 0;
				case string s: return long.Parse(s, CultureInfo.InvariantCulture);
				case decimal d: return (long)d;
				case double d: return (long)d;
				default: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
			}
		}

		internal static bool ToBool(object value)
		{
			switch (value)
			{
				case bool b: return b;
				case string s: return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
				default: return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
			}
		}

		internal static decimal ToDecimal(object value)
		{
			switch (value)
			{
				case decimal d: return d;
				case string s: return decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
				case bool b: return b ? 1 : 0;
				default: return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
			}
		}

		internal static System.Guid ToGuid(object value)
		{
			switch (value)
			{
				case System.Guid g: return g;
				case string s: return System.Guid.Parse(s);
				case byte[] b: return new System.Guid(b);
				default: throw new InvalidCastException("cannot send a " + value.GetType().Name + " as uniqueidentifier");
			}
		}

		internal static System.DateTime ToDateTime(object value)
		{
			switch (value)
			{
				case System.DateTime dt: return dt;
				case DateTimeOffset dto: return dto.DateTime;
				case string s: return System.DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.None);
				case long l: return new System.DateTime(l);
				default: throw new InvalidCastException("cannot send a " + value.GetType().Name + " as a date/time");
			}
		}

		// ---------------------------------------------------------------- result columns

		/// <summary>The TYPE_INFO for a result column of the engine, given the column's values (used to
		/// pick a decimal scale and to widen a string/binary column whose values are longer than declared).</summary>
		public static TdsTypeInfo ForColumn(ResultColumn column, List<object[]> rows, int index)
		{
			string sqlType = (column.SqlType ?? "").Trim().ToLowerInvariant().Replace("[", "").Replace("]", "");
			string baseType = sqlType;
			string args = null;
			int paren = sqlType.IndexOf('(');
			if (paren >= 0)
			{
				baseType = sqlType.Substring(0, paren).Trim();
				int close = sqlType.IndexOf(')', paren);
				args = close > paren ? sqlType.Substring(paren + 1, close - paren - 1) : sqlType.Substring(paren + 1);
			}
			if (baseType.StartsWith("sys.", StringComparison.Ordinal))
				baseType = baseType.Substring(4);
			int declaredLength = column.MaxLength;
			byte? argScale = null;
			byte? argPrecision = null;
			if (args != null)
			{
				string[] parts = args.Split(',');
				if (parts[0].Trim() == "max")
					declaredLength = -1;
				else if (int.TryParse(parts[0].Trim(), out int a0))
				{
					if (baseType == "decimal" || baseType == "numeric")
						argPrecision = (byte)Math.Clamp(a0, 1, 38);
					else if (baseType == "datetime2" || baseType == "time" || baseType == "datetimeoffset")
						argScale = (byte)Math.Clamp(a0, 0, 7);
					else if (column.MaxLength <= 0)
						declaredLength = a0;
				}
				if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out int a1))
					argScale = (byte)Math.Clamp(a1, 0, 38);
			}
			// A column whose declared type is missing or unrecognised takes its type from the
			// first non-null value, falling back to nvarchar when there is none. SQL Server always
			// reports the column's own declared type, whatever the values are.
			if (baseType.Length == 0 || !IsKnownResultType(baseType))
				baseType = InferType(rows, index);

			switch (baseType)
			{
				case "int": return new TdsTypeInfo { Type = TdsType.IntN, Length = 4 };
				case "bigint": return new TdsTypeInfo { Type = TdsType.IntN, Length = 8 };
				case "smallint": return new TdsTypeInfo { Type = TdsType.IntN, Length = 2 };
				case "tinyint": return new TdsTypeInfo { Type = TdsType.IntN, Length = 1 };
				case "bit": return new TdsTypeInfo { Type = TdsType.BitN, Length = 1 };
				case "uniqueidentifier": return new TdsTypeInfo { Type = TdsType.Guid, Length = 16 };
				case "datetime": return new TdsTypeInfo { Type = TdsType.DateTimN, Length = 8 };
				case "smalldatetime": return new TdsTypeInfo { Type = TdsType.DateTimN, Length = 4 };
				case "datetime2": return new TdsTypeInfo { Type = TdsType.DateTime2N, Scale = argScale ?? 7 };
				case "datetimeoffset": return new TdsTypeInfo { Type = TdsType.DateTimeOffsetN, Scale = argScale ?? 7 };
				case "date": return new TdsTypeInfo { Type = TdsType.DateN, Length = 3 };
				case "time": return new TdsTypeInfo { Type = TdsType.TimeN, Scale = argScale ?? 7 };
				case "float": return new TdsTypeInfo { Type = TdsType.FltN, Length = 8 };
				case "real": return new TdsTypeInfo { Type = TdsType.FltN, Length = 4 };
				case "money": return new TdsTypeInfo { Type = TdsType.MoneyN, Length = 8 };
				case "smallmoney": return new TdsTypeInfo { Type = TdsType.MoneyN, Length = 4 };
				case "decimal":
				case "numeric":
				{
					byte scale = argScale ?? MaxDecimalScale(rows, index);
					byte precision = argPrecision ?? 38;
					if (precision < scale)
						precision = 38;
					// Length is always 17, and a missing precision becomes 38 with the scale taken
					// from the values. SQL Server sends the declared precision and scale (bare
					// decimal meaning 18,0). Its length follows the precision: 5 bytes up to 9
					// digits, 9 up to 19, 13 up to 28 and 17 up to 38.
					return new TdsTypeInfo { Type = baseType == "decimal" ? TdsType.DecimalN : TdsType.NumericN, Length = 17, Precision = precision, Scale = scale };
				}
				case "varbinary":
				case "binary":
				case "image":
				case "timestamp":
				case "rowversion":
				{
					int bytes = baseType == "image" ? -1 : declaredLength;
					if (bytes > 0 && bytes <= 8000 && MaxByteLength(rows, index, false) > bytes)
						bytes = -1;
					// binary(n), timestamp and rowversion columns go back as varbinary here, and a
					// declared length shorter than some value is widened to max. SQL Server sends
					// binary(n) as BigBinary of n bytes and timestamp/rowversion as BigBinary of
					// 8. It never sends a value longer than the length it declares.
					return new TdsTypeInfo { Type = TdsType.BigVarBin, Length = bytes > 0 && bytes <= 8000 ? bytes : 0xFFFF };
				}
				default: // all character types (and xml, sql_variant) go back as nvarchar
				{
					int chars = baseType == "xml" || baseType == "ntext" || baseType == "text" ? -1 : declaredLength;
					if (chars > 0 && chars <= 4000 && MaxByteLength(rows, index, true) > chars * 2)
						chars = -1;
					// Widening to max when a value needs more than the declared length has no
					// counterpart in SQL Server, whose metadata always bounds the values. SQL
					// Server also keeps varchar and char as BigVarChr and BigChar with the
					// column's collation, and xml as the xml type, rather than turning them into
					// nvarchar.
					return new TdsTypeInfo { Type = TdsType.NVarChar, Length = chars > 0 && chars <= 4000 ? chars * 2 : 0xFFFF, Collation = DefaultCollation };
				}
			}
		}

		private static bool IsKnownResultType(string t)
		{
			switch (t)
			{
				case "int": case "bigint": case "smallint": case "tinyint": case "bit": case "uniqueidentifier":
				case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset": case "date": case "time":
				case "float": case "real": case "money": case "smallmoney": case "decimal": case "numeric":
				case "varbinary": case "binary": case "image": case "timestamp": case "rowversion":
				case "nvarchar": case "nchar": case "varchar": case "char": case "ntext": case "text": case "xml": case "sysname":
					return true;
				default:
					return false;
			}
		}

		private static string InferType(List<object[]> rows, int index)
		{
			foreach (object[] row in rows)
			{
				object v = index < row.Length ? row[index] : null;
				switch (v)
				{
					case null: continue;
					case DBNull _: continue;
					case int _: return "int";
					case long _: return "bigint";
					case short _: return "smallint";
					case byte _: return "tinyint";
					case bool _: return "bit";
					case System.Guid _: return "uniqueidentifier";
					case System.DateTime _: return "datetime2";
					case DateTimeOffset _: return "datetimeoffset";
					case TimeSpan _: return "time";
					case double _: return "float";
					case float _: return "real";
					case decimal _: return "decimal";
					case byte[] _: return "varbinary";
					default: return "nvarchar";
				}
			}
			return "nvarchar";
		}

		private static byte MaxDecimalScale(List<object[]> rows, int index)
		{
			int scale = 0;
			foreach (object[] row in rows)
			{
				if (index < row.Length && row[index] != null && !(row[index] is DBNull))
				{
					try
					{
						decimal d = ToDecimal(row[index]);
						scale = Math.Max(scale, (decimal.GetBits(d)[3] >> 16) & 0xFF);
					}
					catch (Exception)
					{
					}
				}
			}
			return (byte)Math.Min(scale, 28);
		}

		private static int MaxByteLength(List<object[]> rows, int index, bool text)
		{
			int max = 0;
			foreach (object[] row in rows)
			{
				object v = index < row.Length ? row[index] : null;
				if (v == null || v is DBNull)
					continue;
				int n = text ? ToText(v).Length * 2 : v is byte[] b ? b.Length : 16;
				max = Math.Max(max, n);
			}
			return max;
		}
	}
}
