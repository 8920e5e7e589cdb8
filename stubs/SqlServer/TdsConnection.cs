// Part of a stand-in for Microsoft SQL Server, used for tests and local runs only: one client
// connection speaking TDS 7.4 (PRELOGIN, LOGIN7, SQL batches, RPCs, transaction manager requests,
// attention) the way System.Data.SqlClient does, on one engine session.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
	internal sealed class TdsConnection : IDisposable
	{
		private const byte TokenDone = 0xFD;
		private const byte TokenDoneProc = 0xFE;
		private const byte TokenDoneInProc = 0xFF;
		private const ushort DoneMore = 0x0001;
		private const ushort DoneError = 0x0002;
		private const ushort DoneCount = 0x0010;
		private const ushort DoneAttention = 0x0020;
		private const ushort CmdSelect = 0xC1;
		private const ushort CmdInsert = 0xC3;
		private const string ServerName = "SQLSTANDIN";

		private readonly TdsServer m_Server;
		private readonly IEngine m_Engine;
		private readonly TcpClient m_Client;
		private readonly ushort m_Spid;
		private NetworkStream m_Stream;
		private TdsPacketWriter m_Writer;
		private IEngineSession m_Session;
		private string m_Database = "master";
		private long m_TransactionDescriptor;
		private long m_NextDescriptor;
		private int m_Disposed;

		public TdsConnection(TdsServer server, IEngine engine, TcpClient client, ushort spid)
		{
			m_Server = server;
			m_Engine = engine;
			m_Client = client;
			m_Spid = spid;
			m_NextDescriptor = ((long)spid << 32) + 1;
		}

		public void Run()
		{
			try
			{
				m_Client.NoDelay = true;
				m_Stream = m_Client.GetStream();
				m_Writer = new TdsPacketWriter(m_Stream, m_Spid, 4096);
				while (m_Disposed == 0)
				{
					if (!ReadMessage(out byte type, out byte status, out byte[] payload))
						break;
					if ((status & 0x02) != 0 && type != 6)
						continue; // the client gave up on this request (IGNORE bit); an attention follows
					Handle(type, status, payload);
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
			{
				// the client went away
			}
			catch (Exception e)
			{
				m_Server.WriteLog("TDS connection " + m_Spid + " failed: " + e);
			}
			finally
			{
				CloseSession();
				Dispose();
			}
		}

		private bool ReadMessage(out byte type, out byte status, out byte[] payload)
		{
			type = 0;
			status = 0;
			payload = null;
			byte[] header = new byte[8];
			MemoryStream message = null;
			bool first = true;
			while (true)
			{
				if (!ReadFully(header, 8))
					return false;
				int length = (header[2] << 8) | header[3];
				if (length < 8)
					throw new InvalidDataException("bad TDS packet length " + length);
				byte[] body = new byte[length - 8];
				if (!ReadFully(body, body.Length))
					return false;
				if (first)
				{
					type = header[0];
					status = header[1];
					first = false;
					if ((header[1] & 0x01) != 0)
					{
						payload = body;
						return true;
					}
					message = new MemoryStream();
				}
				status |= (byte)(header[1] & 0x02);
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0)
				{
					payload = message.ToArray();
					return true;
				}
			}
		}

		private bool ReadFully(byte[] buffer, int count)
		{
			int read = 0;
			while (read < count)
			{
				int n = m_Stream.Read(buffer, read, count - read);
				if (n <= 0)
					return false;
				read += n;
			}
			return true;
		}

		private void Handle(byte type, byte status, byte[] payload)
		{
			switch (type)
			{
				case 18:
					HandlePrelogin();
					return;
				case 16:
					HandleLogin(payload);
					return;
				case 6:
					// Each request runs to its end on this thread before the next packet is read,
					// so an attention is only acknowledged afterwards and cancels nothing, unlike
					// SQL Server, which stops the running request.
					WriteDone(m_Writer, TokenDone, DoneAttention, 0, 0);
					m_Writer.EndMessage();
					return;
				case 1:
				case 3:
				case 14:
					break;
				default:
					// Other packet types, such as the bulk load that SqlBulkCopy sends, get an
					// error here; SQL Server supports them.
					SendError(new SqlErrorException(50000, "TDS packet type " + type + " is not supported by the SQL Server stand-in"), TokenDone);
					return;
			}
			if (m_Session == null)
				throw new InvalidDataException("request before login");
			// With RESETCONNECTIONSKIPTRAN (0x10) set, nothing is reset here, whereas SQL Server
			// resets the session and keeps only the transaction.
			if ((status & 0x08) != 0 && (status & 0x10) == 0)
				ResetSession();
			TdsReader reader = new TdsReader(payload);
			try
			{
				reader.SkipAllHeaders();
				if (type == 1)
					HandleBatch(Encoding.Unicode.GetString(payload, reader.Position, payload.Length - reader.Position));
				else if (type == 3)
					HandleRpc(reader);
				else
					HandleTransactionManager(reader);
			}
			catch (Exception e) when (!(e is IOException || e is SocketException || e is ObjectDisposedException))
			{
				// a request we could not read: answer with an error so the client stays in step
				m_Server.WriteLog("TDS request type " + type + " failed: " + e);
				SendError(e, type == 3 ? TokenDoneProc : TokenDone);
			}
		}

		private void SendError(Exception e, byte doneToken)
		{
			WriteError(m_Writer, e);
			WriteDone(m_Writer, doneToken, DoneError, 0, 0);
			m_Writer.EndMessage();
		}

		// ---------------------------------------------------------------- login

		private void HandlePrelogin()
		{
			// options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, MARS; each is token, offset (BE), length (BE)
			byte[][] data =
			{
				new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 },
				new byte[] { 2 },
				new byte[] { 0 },
				new byte[] { 0 },
			};
			// ENCRYPTION is answered NOT_SUP and MARS as off, and the client's PRELOGIN options
			// are not read, so unlike SQL Server no TLS or MARS is offered.
			byte[] tokens = { 0, 1, 2, 4 };
			int offset = tokens.Length * 5 + 1;
			for (int i = 0; i < tokens.Length; i++)
			{
				m_Writer.WriteByte(tokens[i]);
				m_Writer.WriteUInt16BigEndian(offset);
				m_Writer.WriteUInt16BigEndian(data[i].Length);
				offset += data[i].Length;
			}
			m_Writer.WriteByte(0xFF);
			foreach (byte[] d in data)
				m_Writer.WriteBytes(d);
			m_Writer.EndMessage();
		}

		private static string ReadLoginString(byte[] payload, int fieldOffset)
		{
			int offset = payload[fieldOffset] | (payload[fieldOffset + 1] << 8);
			int length = payload[fieldOffset + 2] | (payload[fieldOffset + 3] << 8);
			if (length == 0 || offset + length * 2 > payload.Length)
				return "";
			return Encoding.Unicode.GetString(payload, offset, length * 2);
		}

		private void HandleLogin(byte[] payload)
		{
			// No user name or password is checked and every well-formed login succeeds, unlike SQL
			// Server; the requested database is only echoed back and never opened, so a missing
			// one does not fail with 4060 as it does there.
			if (payload.Length < 94)
				throw new InvalidDataException("LOGIN7 too short");
			int packetSize = BitConverter.ToInt32(payload, 8);
			string database = ReadLoginString(payload, 68);
			try
			{
				m_Session?.Dispose();
				m_Session = m_Engine.OpenSession();
			}
			catch (Exception e)
			{
				m_Session = null;
				WriteError(m_Writer, e is SqlErrorException ? e : new SqlErrorException(4060, "Cannot open database \"" + database + "\" requested by the login. " + e.Message, 11));
				WriteDone(m_Writer, TokenDone, DoneError, 0, 0);
				m_Writer.EndMessage();
				return;
			}
			m_Database = !string.IsNullOrEmpty(database) ? database : (m_Session.DatabaseName ?? "master");
			if (packetSize <= 0)
				packetSize = 4096;
			packetSize = Math.Clamp(packetSize, 512, 32767);

			TdsOutput o = m_Writer;
			WriteEnvChange(o, 1, b => { b.WriteBVarChar(m_Database); b.WriteBVarChar("master"); });
			WriteInfo(o, 5701, 2, "Changed database context to '" + m_Database + "'.");
			WriteEnvChange(o, 7, b => { b.WriteByte(5); b.WriteBytes(TdsTypeInfo.DefaultCollation); b.WriteByte(0); });
			WriteEnvChange(o, 2, b => { b.WriteBVarChar("us_english"); b.WriteBVarChar(""); });
			TdsBuffer ack = new TdsBuffer();
			ack.WriteByte(1); // SQL_TSQL
			ack.WriteBytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
			ack.WriteBVarChar("Microsoft SQL Server");
			ack.WriteBytes(new byte[] { 13, 0, 0x0F, 0xA1 }); // 13.0.4001
			o.WriteByte(0xAD);
			o.WriteUInt16(ack.Length);
			ack.CopyTo(o);
			WriteEnvChange(o, 4, b => { b.WriteBVarChar(packetSize.ToString()); b.WriteBVarChar("4096"); });
			WriteDone(o, TokenDone, 0, 0, 0);
			m_Writer.EndMessage();
			m_Writer.PacketSize = packetSize;
		}

		private void ResetSession()
		{
			try
			{
				if (m_Session.InTransaction)
					m_Session.RollbackTransaction();
			}
			catch (Exception e)
			{
				m_Server.WriteLog("rollback on connection reset failed: " + e.Message);
			}
			m_TransactionDescriptor = 0;
			m_Session.Dispose();
			m_Session = null;
			m_Session = m_Engine.OpenSession();
		}

		// ---------------------------------------------------------------- SQL batch

		private void HandleBatch(string sql)
		{
			ResponseSink sink = new ResponseSink(m_Writer, TokenDone);
			bool wasInTransaction = m_Session.InTransaction;
			string database = m_Session.DatabaseName;
			Exception error = Run(sql, new List<BatchParameter>(), sink);
			if (error != null)
			{
				sink.FlushPending();
				WriteError(m_Writer, error);
			}
			WriteSessionChanges(wasInTransaction, database, error != null);
			if (error != null)
				WriteDone(m_Writer, TokenDone, DoneError, 0, 0);
			else if (!sink.WriteFinalPending())
				WriteDone(m_Writer, TokenDone, 0, 0, 0);
			m_Writer.EndMessage();
		}

		private Exception Run(string sql, IList<BatchParameter> parameters, ResponseSink sink)
		{
			try
			{
				m_Session.Execute(sql, parameters, sink);
				return null;
			}
			catch (Exception e)
			{
				if (!(e is SqlErrorException))
					m_Server.WriteLog("engine failed on: " + sql + Environment.NewLine + e);
				return e;
			}
		}

		/// <summary>Tells the client about a transaction begun or ended (or a database changed) by the statements it sent.</summary>
		private void WriteSessionChanges(bool wasInTransaction, string database, bool failed)
		{
			bool inTransaction;
			try
			{
				inTransaction = m_Session.InTransaction;
			}
			catch (Exception)
			{
				inTransaction = false;
			}
			if (!wasInTransaction && inTransaction)
				WriteBeginTransaction(m_Writer);
			else if (wasInTransaction && !inTransaction)
				WriteEndTransaction(m_Writer, failed ? (byte)10 : (byte)9);
			string now = m_Session.DatabaseName;
			if (!string.IsNullOrEmpty(now) && !string.Equals(now, database, StringComparison.OrdinalIgnoreCase))
			{
				string old = m_Database;
				m_Database = now;
				WriteEnvChange(m_Writer, 1, b => { b.WriteBVarChar(now); b.WriteBVarChar(old); });
			}
		}

		private void WriteBeginTransaction(TdsOutput o)
		{
			m_TransactionDescriptor = m_NextDescriptor++;
			long descriptor = m_TransactionDescriptor;
			WriteEnvChange(o, 8, b => { b.WriteByte(8); b.WriteInt64(descriptor); b.WriteByte(0); });
		}

		private void WriteEndTransaction(TdsOutput o, byte type)
		{
			long descriptor = m_TransactionDescriptor;
			m_TransactionDescriptor = 0;
			WriteEnvChange(o, type, b => { b.WriteByte(0); b.WriteByte(8); b.WriteInt64(descriptor); });
		}

		// ---------------------------------------------------------------- RPC

		private sealed class RpcParameter
		{
			public string Name;
			public byte Status;
			public TdsTypeInfo TypeInfo;
			public object Value;
			public List<object[]> TableRows;
		}

		private sealed class RpcCall
		{
			public string ProcName;
			public int ProcId;
			public List<RpcParameter> Parameters = new List<RpcParameter>();
		}

		private static List<RpcCall> ParseRpc(TdsReader r)
		{
			List<RpcCall> calls = new List<RpcCall>();
			while (!r.AtEnd)
			{
				RpcCall call = new RpcCall();
				ushort nameLength = r.ReadUInt16();
				if (nameLength == 0xFFFF)
					call.ProcId = r.ReadUInt16();
				else
					call.ProcName = r.ReadUnicode(nameLength);
				r.ReadUInt16(); // option flags
				while (!r.AtEnd)
				{
					byte next = r.PeekByte();
					if (next == 0xFF || next == 0xFE || next == 0x80)
					{
						r.ReadByte(); // batch separator: another RPC follows
						break;
					}
					RpcParameter p = new RpcParameter { Name = r.ReadBVarChar(), Status = r.ReadByte() };
					p.TypeInfo = TdsTypeInfo.Read(r);
					if (p.TypeInfo.Type == TdsType.Tvp)
						p.TableRows = p.TypeInfo.ReadTvpRows(r);
					else
						p.Value = p.TypeInfo.ReadValue(r);
					call.Parameters.Add(p);
				}
				calls.Add(call);
			}
			return calls;
		}

		private void HandleRpc(TdsReader reader)
		{
			List<RpcCall> calls = ParseRpc(reader);
			for (int i = 0; i < calls.Count; i++)
			{
				ushort more = i + 1 < calls.Count ? DoneMore : (ushort)0;
				RpcCall call = calls[i];
				ResponseSink sink = new ResponseSink(m_Writer, TokenDoneInProc);
				bool wasInTransaction = m_Session.InTransaction;
				string database = m_Session.DatabaseName;
				List<(int Ordinal, RpcParameter Rpc, BatchParameter Batch)> outputs = new List<(int, RpcParameter, BatchParameter)>();
				Exception error;
				try
				{
					string sql = PrepareCall(call, out List<BatchParameter> parameters, outputs);
					error = Run(sql, parameters, sink);
				}
				catch (Exception e)
				{
					error = e;
				}
				sink.FlushPending();
				if (error != null)
				{
					WriteError(m_Writer, error);
					WriteSessionChanges(wasInTransaction, database, true);
					WriteDone(m_Writer, TokenDoneProc, (ushort)(DoneError | more), 0, 0);
					continue;
				}
				WriteSessionChanges(wasInTransaction, database, false);
				m_Writer.WriteByte(0x79); // RETURNSTATUS
				m_Writer.WriteInt32(0);
				bool failed = false;
				foreach ((int ordinal, RpcParameter rpc, BatchParameter batch) in outputs)
				{
					TdsBuffer token = new TdsBuffer();
					try
					{
						token.WriteByte(0xAC); // RETURNVALUE
						token.WriteUInt16(ordinal);
						token.WriteBVarChar(rpc.Name);
						token.WriteByte(0x01);
						token.WriteInt32(0); // user type
						token.WriteUInt16(0x0001); // flags: nullable
						rpc.TypeInfo.Write(token);
						rpc.TypeInfo.WriteValue(token, batch.Value);
					}
					catch (Exception e)
					{
						WriteError(m_Writer, new SqlErrorException(50000, "output parameter " + rpc.Name + ": " + e.Message));
						failed = true;
						continue;
					}
					token.CopyTo(m_Writer);
				}
				WriteDone(m_Writer, TokenDoneProc, (ushort)((failed ? DoneError : 0) | more), 0, 0);
			}
			m_Writer.EndMessage();
		}

		/// <summary>Turns an RPC into the batch text and parameters for the engine.</summary>
		private static string PrepareCall(RpcCall call, out List<BatchParameter> parameters, List<(int, RpcParameter, BatchParameter)> outputs)
		{
			parameters = new List<BatchParameter>();
			string name = call.ProcName ?? "";
			string plainName = name.Replace("[", "").Replace("]", "");
			int dot = plainName.LastIndexOf('.');
			if (dot >= 0)
				plainName = plainName.Substring(dot + 1);
			if (call.ProcId == 10 || string.Equals(plainName, "sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				if (call.Parameters.Count == 0 || !(call.Parameters[0].Value is string statement))
					throw new SqlErrorException(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
				List<(string Name, string Type)> declared = call.Parameters.Count > 1 && call.Parameters[1].Value is string decl ? ParseDeclarations(decl) : new List<(string, string)>();
				for (int i = 2; i < call.Parameters.Count; i++)
				{
					RpcParameter p = call.Parameters[i];
					string declaredType = null;
					foreach ((string n, string t) in declared)
					{
						if (string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase))
						{
							declaredType = t;
							break;
						}
					}
					if (declaredType == null && string.IsNullOrEmpty(p.Name) && i - 2 < declared.Count)
					{
						p.Name = declared[i - 2].Name;
						declaredType = declared[i - 2].Type;
					}
					BatchParameter bp = ToBatchParameter(p, declaredType);
					parameters.Add(bp);
					if (bp.IsOutput)
						outputs.Add((i, p, bp));
				}
				return statement;
			}
			// Only sp_executesql runs here, while SQL Server executes any procedure named or
			// numbered in an RPC, such as sp_prepare or sp_execute.
			throw new SqlErrorException(2812, "Only sp_executesql calls are supported by the SQL Server stand-in (" + (call.ProcId != 0 ? "procedure id " + call.ProcId : name) + ").");
		}

		private static BatchParameter ToBatchParameter(RpcParameter p, string declaredType)
		{
			BatchParameter bp = new BatchParameter { Name = p.Name, IsOutput = (p.Status & 0x01) != 0 };
			TdsTypeInfo ti = p.TypeInfo;
			if (ti.Type == TdsType.Tvp)
			{
				bp.SqlType = ti.TypeName;
				bp.TableColumns = new List<ResultColumn>();
				for (int c = 0; c < ti.TvpColumns.Count; c++)
				{
					TdsTypeInfo ct = ti.TvpColumns[c];
					string full = ct.SqlTypeName;
					int paren = full.IndexOf('(');
					int maxLength = -1;
					if (ct.Type == TdsType.NVarChar || ct.Type == TdsType.NChar)
						maxLength = ct.Length == 0xFFFF ? -1 : ct.Length / 2;
					else if (ct.Type == TdsType.BigVarBin || ct.Type == TdsType.BigBinary || ct.Type == TdsType.BigVarChr || ct.Type == TdsType.BigChar)
						maxLength = ct.Length == 0xFFFF ? -1 : ct.Length;
					bp.TableColumns.Add(new ResultColumn
					{
						Name = ti.TvpColumnNames[c],
						SqlType = paren >= 0 ? full.Substring(0, paren) : full,
						MaxLength = maxLength,
						Nullable = true,
					});
				}
				bp.TableRows = p.TableRows;
				return bp;
			}
			bp.SqlType = declaredType ?? ti.SqlTypeName;
			bp.Value = p.Value;
			return bp;
		}

		/// <summary>Splits sp_executesql's declaration list ("@p0 nvarchar(max), @id bigint output, @t [dbo].[T] READONLY")
		/// into names and types (without OUTPUT/READONLY).</summary>
		internal static List<(string Name, string Type)> ParseDeclarations(string declarations)
		{
			List<(string, string)> result = new List<(string, string)>();
			List<string> parts = new List<string>();
			int depth = 0;
			bool bracket = false;
			int start = 0;
			for (int i = 0; i < declarations.Length; i++)
			{
				char ch = declarations[i];
				if (bracket)
				{
					if (ch == ']')
						bracket = false;
				}
				else if (ch == '[')
					bracket = true;
				else if (ch == '(')
					depth++;
				else if (ch == ')')
					depth--;
				else if (ch == ',' && depth == 0)
				{
					parts.Add(declarations.Substring(start, i - start));
					start = i + 1;
				}
			}
			parts.Add(declarations.Substring(start));
			foreach (string raw in parts)
			{
				string part = raw.Trim();
				if (part.Length == 0)
					continue;
				int space = 0;
				while (space < part.Length && !char.IsWhiteSpace(part[space]))
					space++;
				string name = part.Substring(0, space);
				string type = part.Substring(space).Trim();
				bool changed = true;
				while (changed)
				{
					changed = false;
					foreach (string suffix in new[] { "output", "out", "readonly" })
					{
						if (type.Length > suffix.Length && type.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && char.IsWhiteSpace(type[type.Length - suffix.Length - 1]))
						{
							type = type.Substring(0, type.Length - suffix.Length).TrimEnd();
							changed = true;
						}
					}
				}
				if (type.StartsWith("as ", StringComparison.OrdinalIgnoreCase))
					type = type.Substring(3).Trim();
				result.Add((name, type));
			}
			return result;
		}

		// ---------------------------------------------------------------- transaction manager

		private static IsolationLevel ToIsolationLevel(byte level)
		{
			switch (level)
			{
				case 1: return IsolationLevel.ReadUncommitted;
				case 2: return IsolationLevel.ReadCommitted;
				case 3: return IsolationLevel.RepeatableRead;
				case 4: return IsolationLevel.Serializable;
				case 5: return IsolationLevel.Snapshot;
				default: return IsolationLevel.Unspecified;
			}
		}

		private void HandleTransactionManager(TdsReader r)
		{
			ushort request = r.ReadUInt16();
			TdsOutput o = m_Writer;
			try
			{
				switch (request)
				{
					case 0: // TM_GET_DTC_ADDRESS: no DTC here
						break;
					case 5: // TM_BEGIN_XACT
					{
						byte level = r.ReadByte();
						if (!r.AtEnd)
							r.ReadBVarChar();
						m_Session.BeginTransaction(ToIsolationLevel(level));
						WriteBeginTransaction(o);
						break;
					}
					case 7: // TM_COMMIT_XACT
					case 8: // TM_ROLLBACK_XACT
					{
						string name = r.AtEnd ? "" : r.ReadBVarChar();
						byte flags = r.AtEnd ? (byte)0 : r.ReadByte();
						// A name, as a rollback to a savepoint sends, is refused here, while SQL
						// Server rolls back to that savepoint.
						if (!string.IsNullOrEmpty(name))
							throw new SqlErrorException(50000, "savepoints are not supported by the SQL Server stand-in");
						if (request == 7)
							m_Session.CommitTransaction();
						else
							m_Session.RollbackTransaction();
						WriteEndTransaction(o, request == 7 ? (byte)9 : (byte)10);
						if ((flags & 0x01) != 0)
						{
							byte level = r.ReadByte();
							if (!r.AtEnd)
								r.ReadBVarChar();
							m_Session.BeginTransaction(ToIsolationLevel(level));
							WriteBeginTransaction(o);
						}
						break;
					}
					default:
						// Requests such as TM_SAVE_XACT (9) and those for distributed transactions
						// fail here; SQL Server supports them.
						throw new SqlErrorException(50000, "transaction manager request " + request + " is not supported by the SQL Server stand-in");
				}
			}
			catch (Exception e)
			{
				// keep the client's idea of the transaction in step with the engine's
				if (m_TransactionDescriptor != 0 && !SafeInTransaction())
					WriteEndTransaction(o, 10);
				WriteError(o, e);
				WriteDone(o, TokenDone, DoneError, 0, 0);
				m_Writer.EndMessage();
				return;
			}
			WriteDone(o, TokenDone, 0, 0, 0);
			m_Writer.EndMessage();
		}

		private bool SafeInTransaction()
		{
			try
			{
				return m_Session.InTransaction;
			}
			catch (Exception)
			{
				return false;
			}
		}


		// ---------------------------------------------------------------- tokens

		internal static void WriteDone(TdsOutput o, byte token, ushort status, ushort command, long count)
		{
			o.WriteByte(token);
			o.WriteUInt16(status);
			o.WriteUInt16(command);
			o.WriteInt64(count);
		}

		private static void WriteEnvChange(TdsOutput o, byte type, Action<TdsOutput> values)
		{
			TdsBuffer b = new TdsBuffer();
			b.WriteByte(type);
			values(b);
			o.WriteByte(0xE3);
			o.WriteUInt16(b.Length);
			b.CopyTo(o);
		}

		private static void WriteInfo(TdsOutput o, int number, byte state, string message)
		{
			WriteMessage(o, 0xAB, number, state, 0, message);
		}

		private static void WriteError(TdsOutput o, Exception e)
		{
			int number = 50000;
			byte severity = 16;
			if (e is SqlErrorException se)
			{
				number = se.Number;
				severity = se.Severity;
			}
			string message = e.Message;
			if (!(e is SqlErrorException) && !string.IsNullOrEmpty(e.GetType().Name) && string.IsNullOrEmpty(message))
				message = e.GetType().Name;
			WriteMessage(o, 0xAA, number, 1, severity, message);
		}

		private static void WriteMessage(TdsOutput o, byte token, int number, byte state, byte severity, string message)
		{
			message = message ?? "";
			if (message.Length > 30000)
				message = message.Substring(0, 30000);
			TdsBuffer b = new TdsBuffer();
			b.WriteInt32(number);
			b.WriteByte(state);
			b.WriteByte(severity);
			b.WriteUsVarChar(message);
			b.WriteBVarChar(ServerName);
			b.WriteBVarChar("");
			b.WriteInt32(1);
			o.WriteByte(token);
			o.WriteUInt16(b.Length);
			b.CopyTo(o);
		}

		/// <summary>Takes the engine's results and writes them as COLMETADATA/ROW/DONE tokens; the DONE of the
		/// last statement is held back so that it can go out as the final one.</summary>
		private sealed class ResponseSink : IBatchSink
		{
			private readonly TdsOutput m_Out;
			private readonly byte m_DoneToken;
			private bool m_HasPending;
			private ushort m_PendingCommand;
			private long m_PendingCount;

			public ResponseSink(TdsOutput output, byte doneToken)
			{
				m_Out = output;
				m_DoneToken = doneToken;
			}

			public void ResultSet(ResultSet rs)
			{
				if (rs == null || rs.Columns == null || rs.Columns.Count == 0)
					return;
				List<object[]> rows = rs.Rows ?? new List<object[]>();
				TdsBuffer b = new TdsBuffer();
				TdsTypeInfo[] types = new TdsTypeInfo[rs.Columns.Count];
				b.WriteByte(0x81); // COLMETADATA
				b.WriteUInt16(types.Length);
				for (int i = 0; i < types.Length; i++)
				{
					ResultColumn column = rs.Columns[i];
					types[i] = TdsTypeInfo.ForColumn(column, rows, i);
					b.WriteInt32(0); // user type
					// ResultColumn.Nullable is ignored, so columns declared NOT NULL are also
					// reported nullable here, unlike SQL Server.
					b.WriteUInt16(0x0001); // every column goes out as a nullable type (INTN, BITN, ...), whose values carry a length
					types[i].Write(b);
					b.WriteBVarChar(column.Name ?? "");
				}
				foreach (object[] row in rows)
				{
					b.WriteByte(0xD1); // ROW
					for (int i = 0; i < types.Length; i++)
					{
						object value = row != null && i < row.Length ? row[i] : null;
						try
						{
							types[i].WriteValue(b, value);
						}
						catch (Exception e) when (!(e is SqlErrorException))
						{
							throw new SqlErrorException(50000, "cannot send value of column '" + rs.Columns[i].Name + "' (" + rs.Columns[i].SqlType + "): " + e.Message);
						}
					}
				}
				FlushPending();
				b.CopyTo(m_Out);
				m_HasPending = true;
				m_PendingCommand = CmdSelect;
				m_PendingCount = rows.Count;
			}

			public void RowCount(long count)
			{
				FlushPending();
				m_HasPending = true;
				// Every affected-row count is labelled INSERT (0xC3) here, including those of
				// UPDATE and DELETE, which SQL Server labels 0xC5 and 0xC4.
				m_PendingCommand = CmdInsert;
				m_PendingCount = count;
			}

			/// <summary>Writes the held-back DONE with DONE_MORE (more tokens follow).</summary>
			public void FlushPending()
			{
				if (!m_HasPending)
					return;
				WriteDone(m_Out, m_DoneToken, DoneCount | DoneMore, m_PendingCommand, m_PendingCount);
				m_HasPending = false;
			}

			/// <summary>Writes the held-back DONE as the final one; false if there was none.</summary>
			public bool WriteFinalPending()
			{
				if (!m_HasPending)
					return false;
				WriteDone(m_Out, m_DoneToken, DoneCount, m_PendingCommand, m_PendingCount);
				m_HasPending = false;
				return true;
			}
		}

		/// <summary>Closes the socket (from any thread); the connection's thread then ends and closes the session.</summary>
		public void Dispose()
		{
			if (System.Threading.Interlocked.Exchange(ref m_Disposed, 1) != 0)
				return;
			try
			{
				m_Client.Close();
			}
			catch (Exception)
			{
			}
		}

		private void CloseSession()
		{
			IEngineSession session = m_Session;
			m_Session = null;
			if (session == null)
				return;
			try
			{
				if (session.InTransaction)
					session.RollbackTransaction();
			}
			catch (Exception)
			{
			}
			try
			{
				session.Dispose();
			}
			catch (Exception e)
			{
				m_Server.WriteLog("closing an engine session failed: " + e.Message);
			}
		}
	}
}
