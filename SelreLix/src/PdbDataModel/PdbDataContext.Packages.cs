using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdbDataModel.ChangePackager;
using PdbDataModel.Entities;
using PdbLoginCommon;

namespace PdbDataModel
{
	using PdbClaims = PdbLoginCommon.PdbUserManagement.PdbClaims;

	public partial class PdbDataContext
	{
		//-- Master packages ------------------------------------------------------------------------------

		/// <summary>
		/// The newest package of the history that concerns the regions: one of them, cross-regional or
		/// without a region. Null regions means all regions. Null when the history is empty.
		/// </summary>
		public async Task<_PackageHistoryEntry> GetLatestMasterPackageAsync(string[] regions)
		{
			IQueryable<_PackageHistoryEntry> query = _PackageHistory.AsNoTracking();
			if (regions != null)
			{
				List<string> list = regions.Concat(new[] { CrossRegionGUID, "" }).ToList();
				query = query.Where(p => p.AffectedRegion == null || list.Contains(p.AffectedRegion));
			}
			return await query.OrderByDescending(p => p.ApplyOrder).FirstOrDefaultAsync();
		}

		/// <summary>The package's JSON from the history, else from the active packages; null when unknown.</summary>
		public string GetPackageJson(Guid packageID)
		{
			byte[] data = Database.SqlQuery<byte[]>("SELECT PackageData FROM _PackageHistory WHERE PackageID = @packageID;", GuidParameter("@packageID", packageID)).SingleOrDefault()
				?? Database.SqlQuery<byte[]>("SELECT PackageData FROM _ActivePackages WHERE PackageID = @packageID;", GuidParameter("@packageID", packageID)).SingleOrDefault();
			return data == null ? null : Package.DecompressJson(data);
		}

		/// <summary>The JSON of the changes of the package that could not be applied; null when there are none.</summary>
		public string GetUnappliedJson(Guid packageID)
		{
			byte[] data = Database.SqlQuery<byte[]>("SELECT UnappliedData FROM _UnresolvedConflicts WHERE PackageID = @packageID;", GuidParameter("@packageID", packageID)).SingleOrDefault();
			return data == null ? null : Package.DecompressJson(data);
		}

		/// <summary>
		/// Replaces the data of a package of the history. Its signature gets the new data's hash and is
		/// signed again with this database's private key.
		/// </summary>
		public void SetPackageJson(Guid packageID, string json)
		{
			JObject.Parse(json);		// only well-formed JSON is stored
			_PackageHistoryEntry entry = _PackageHistory.AsNoTracking().Where(p => p.PackageID == packageID).SingleOrDefault();
			if (entry == null)
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Package {0} not found!", packageID);
			byte[] data = Package.CompressJson(json);
			PackageSignature signature = new PackageSignature(entry.Signature);
			signature.Data.HashValue = PackageSignature.ComputeHash(data);
			signature.Sign(RequirePrivateKey());
			Database.ExecuteSqlCommand("UPDATE _PackageHistory SET PackageData = @data, Signature = @signature WHERE PackageID = @packageID;",
				new SqlParameter("@data", SqlDbType.VarBinary, -1) { Value = data },
				new SqlParameter("@signature", SqlDbType.NVarChar, -1) { Value = signature.ToString() },
				GuidParameter("@packageID", packageID));
		}

		//-- Local changes and active packages ------------------------------------------------------------

		public bool AnyUnpackagedChanges()
		{
			return _ChangeLog.AsNoTracking().Any();
		}

		/// <summary>True when packages made here wait in _ActivePackages.</summary>
		public bool AnyIdlePackages()
		{
			return _ActivePackages.AsNoTracking().Any();
		}

		/// <summary>
		/// Turns the recorded local changes (_ChangeLog) into one signed package in _ActivePackages with
		/// the next active apply order, and clears them from the log. Returns the package ID, or null
		/// when there were no changes.
		/// </summary>
		public Guid? PackageLocalChanges(string description)
		{
			AcquirePackageLock();
			_ChangeLogEntry[] log = _ChangeLog.AsNoTracking().OrderBy(c => c.ChangeID).ToArray();
			if (log.Length == 0)
				return null;

			Package package = new Package();
			package.Description = description ?? string.Join("; ", log.Select(c => c.Description).Where(d => !string.IsNullOrEmpty(d)).Distinct());
			foreach (_ChangeLogEntry change in log)
			{
				package.AddChange((TABLE_ID)change.TableID, JObject.Parse(change.KeyData),
					change.OldData == null ? null : JObject.Parse(change.OldData),
					change.NewData == null ? null : JObject.Parse(change.NewData));
			}
			byte[] data = package.ToPackageData();

			int applyOrder = (Database.SqlQuery<int?>("SELECT MAX(ApplyOrder) FROM _ActivePackages;").Single() ?? 0) + 1;
			PackageSignature signature = new PackageSignature();
			signature.Data.ApplyOrder = applyOrder;
			signature.Data.UserGUID = PdbClaims.ActiveUserGUID;
			signature.Data.SignatureTime = DateTime.UtcNow;
			signature.Data.AffectedRegion = GetAffectedRegion(package);
			signature.Data.HashValue = PackageSignature.ComputeHash(data);
			signature.Sign(RequirePrivateKey());

			Database.ExecuteSqlCommand("INSERT INTO _ActivePackages(PackageID, ApplyOrder, PackageData, Signature) VALUES (@packageID, @applyOrder, @data, @signature);",
				GuidParameter("@packageID", package.PackageID),
				new SqlParameter("@applyOrder", SqlDbType.Int) { Value = applyOrder },
				new SqlParameter("@data", SqlDbType.VarBinary, -1) { Value = data },
				new SqlParameter("@signature", SqlDbType.NVarChar, -1) { Value = signature.ToString() });
			Database.ExecuteSqlCommand("DELETE FROM _ChangeLog WHERE ChangeID <= @lastID;",
				new SqlParameter("@lastID", SqlDbType.BigInt) { Value = log.Last().ChangeID });
			return package.PackageID;
		}

		/// <summary>The one region all region-bound changes of the package belong to, else the cross-regional region.</summary>
		public string GetAffectedRegion(Package package)
		{
			HashSet<string> regions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (Package.ChangeSet set in package.Changes)
			{
				string regionColumn = m_Schema.GetTableOps(set.TableID).RegionColumn;
				if (regionColumn == null)
				{
					regions.Add(CrossRegionGUID);
					continue;
				}
				foreach (Package.Change change in set.Changes)
				{
					JToken region = (change.New ?? change.Old)?[regionColumn];
					regions.Add(region == null ? CrossRegionGUID : (string)region);
				}
			}
			return regions.Count == 1 ? regions.Single() : CrossRegionGUID;
		}

		//-- Upload sessions ------------------------------------------------------------------------------

		/// <summary>A new upload session of the active user.</summary>
		public long StartSession()
		{
			_ActiveSessionEntry session = new _ActiveSessionEntry { UserGUID = PdbClaims.ActiveUserGUID, LastActiveTime = DateTime.UtcNow };
			_ActiveSessions.Add(session);
			base.SaveChanges();
			Entry(session).State = EntityState.Detached;
			return session.SessionID;
		}

		/// <summary>The IDs of the sessions not yet finalized, of userGUID when given.</summary>
		public long[] GetOpenSessions(string userGUID)
		{
			return _ActiveSessions.AsNoTracking().Where(s => s.CompletedTime == null).AsEnumerable()
				.Where(s => userGUID == null || PdbSettings.GuidsAreEqual(s.UserGUID, userGUID))
				.Select(s => s.SessionID).OrderBy(id => id).ToArray();
		}

		/// <summary>
		/// Finalizes an upload session of the active user: it must be open and hold at least one
		/// package, each with data and a signature. The session is then marked completed, so no more
		/// data can be added.
		/// </summary>
		public void CheckSession(long sessionID)
		{
			_ActiveSessionEntry session = _ActiveSessions.AsNoTracking().Where(s => s.SessionID == sessionID).SingleOrDefault();
			if (session == null)
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("No session with ID {0} exists!", sessionID);
			if (!PdbSettings.GuidsAreEqual(session.UserGUID, PdbClaims.ActiveUserGUID))
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Session with ID {0} was created by another user!", sessionID);
			if (session.CompletedTime != null)
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Session with ID {0} has already completed!", sessionID);
			var packages = Database.SqlQuery<SessionPackageInfo>(
				"SELECT ApplyOrder, CAST(DATALENGTH(PackageData) AS BIGINT) AS Length, Signature FROM _ActiveSessionData WHERE SessionID = @sessionID;",
				new SqlParameter("@sessionID", SqlDbType.BigInt) { Value = sessionID }).ToArray();
			if (packages.Length == 0)
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Session with ID {0} holds no packages!", sessionID);
			foreach (var p in packages)
			{
				if (p.Length == null || p.Length == 0 || string.IsNullOrEmpty(p.Signature))
					throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Package {0} of session {1} is incomplete!", p.ApplyOrder, sessionID);
			}
			Database.ExecuteSqlCommand("UPDATE _ActiveSessions SET CompletedTime = @now, LastActiveTime = @now WHERE SessionID = @sessionID;",
				new SqlParameter("@now", SqlDbType.DateTime) { Value = DateTime.UtcNow },
				new SqlParameter("@sessionID", SqlDbType.BigInt) { Value = sessionID });
		}

		private class SessionPackageInfo
		{
			public int ApplyOrder { get; set; }
			public long? Length { get; set; }
			public string Signature { get; set; }
		}

		/// <summary>Removes uploaded data whose session no longer exists.</summary>
		public void CleanupSessionData()
		{
			Database.ExecuteSqlCommand("DELETE FROM _ActiveSessionData WHERE SessionID NOT IN (SELECT SessionID FROM _ActiveSessions);");
		}

		/// <summary>
		/// Applies the packages of a finalized session in their apply order: each signature must be
		/// valid for this database's public key and match the hash of its data. Each package's
		/// changes are applied and it is appended to the history. The session is removed. Returns
		/// the number of packages applied. Throws (leaving the caller to roll back) on the first bad
		/// package.
		/// </summary>
		public int ApplySessionData(long sessionID, Action<int, int> progress = null)
		{
			AcquirePackageLock();
			_ActiveSessionDataEntry[] packages = _ActiveSessionData.AsNoTracking().Where(d => d.SessionID == sessionID).OrderBy(d => d.ApplyOrder).ToArray();
			if (packages.Length == 0)
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Session {0} holds no packages!", sessionID);
			string publicKey = GetLocalSetting("Public key");
			int done = 0;
			foreach (_ActiveSessionDataEntry entry in packages)
			{
				PackageSignature signature = new PackageSignature(entry.Signature);
				if (!signature.Verify(publicKey))
					throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Package {0} of session {1} has an invalid signature!", entry.ApplyOrder, sessionID);
				if (!signature.CheckHash(entry.PackageData))
					throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Package {0} of session {1} does not match its signature's hash!", entry.ApplyOrder, sessionID);
				ApplyPackage(Package.FromPackageData(entry.PackageData), entry.PackageData, signature);
				progress?.Invoke(++done, packages.Length);
			}
			Database.ExecuteSqlCommand("DELETE FROM _ActiveSessionData WHERE SessionID = @sessionID; DELETE FROM _ActiveSessions WHERE SessionID = @sessionID;",
				new SqlParameter("@sessionID", SqlDbType.BigInt) { Value = sessionID });
			return done;
		}

		/// <summary>
		/// Applies a verified package and appends it to the history with the next apply order (signed
		/// again with this database's private key when it has one). A package already in the history
		/// is skipped. Changes that cannot be applied are kept in _UnresolvedConflicts.
		/// </summary>
		public void ApplyPackage(Package package, byte[] packageData, PackageSignature signature)
		{
			if (_PackageHistory.AsNoTracking().Any(p => p.PackageID == package.PackageID))
				return;

			Package unapplied = ApplyChanges(package);

			PackageSignature historySignature = signature;
			string privateKey = GetLocalSetting("Private key");
			if (privateKey != null)
			{
				historySignature = new PackageSignature(signature.ToString());
				historySignature.Data.ApplyOrder = (Database.SqlQuery<long?>("SELECT MAX(ApplyOrder) FROM _PackageHistory;").Single() ?? 0) + 1;
				historySignature.Sign(privateKey);
			}
			Database.ExecuteSqlCommand(InsertHistorySql, MakeHistoryParameters(package.PackageID, historySignature, packageData, package.Description));
			if (unapplied.Changes.Any())
			{
				Database.ExecuteSqlCommand("INSERT INTO _UnresolvedConflicts(PackageID, UnappliedData) VALUES (@packageID, @data);",
					GuidParameter("@packageID", package.PackageID),
					new SqlParameter("@data", SqlDbType.VarBinary, -1) { Value = unapplied.ToPackageData() });
			}
		}

		/// <summary>
		/// Applies the unapplied changes kept for a package again. Those that still fail stay in
		/// _UnresolvedConflicts. Returns the number of changes applied now.
		/// </summary>
		public int ReapplyUnresolvedChanges(Guid packageID)
		{
			AcquirePackageLock();
			string json = GetUnappliedJson(packageID);
			if (json == null)
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Package {0} has no unapplied changes!", packageID);
			Package package = new Package(JObject.Parse(json));
			Package unapplied = ApplyChanges(package);
			if (unapplied.Changes.Any())
			{
				Database.ExecuteSqlCommand("UPDATE _UnresolvedConflicts SET UnappliedData = @data WHERE PackageID = @packageID;",
					new SqlParameter("@data", SqlDbType.VarBinary, -1) { Value = unapplied.ToPackageData() },
					GuidParameter("@packageID", packageID));
			}
			else
			{
				Database.ExecuteSqlCommand("DELETE FROM _UnresolvedConflicts WHERE PackageID = @packageID;", GuidParameter("@packageID", packageID));
			}
			return package.Changes.Sum(c => c.Changes.Count) - unapplied.Changes.Sum(c => c.Changes.Count);
		}

		// Applies every change; returns a package (same ID) of the changes that could not be applied:
		// an insert whose key exists, an update or delete whose row is missing.
		private Package ApplyChanges(Package package)
		{
			Package unapplied = new Package { PackageID = package.PackageID, Description = package.Description };
			foreach (Package.ChangeSet set in package.Changes)
			{
				TableOps ops = m_Schema.GetTableOps(set.TableID);
				foreach (Package.Change change in set.Changes)
				{
					if (!ApplyChange(ops, change))
						unapplied.AddChange(set.TableID, change.Key, change.Old, change.New);
				}
			}
			if (!string.IsNullOrEmpty(package.CustomScript))
				Database.ExecuteSqlCommand(package.CustomScript);
			return unapplied;
		}

		private bool ApplyChange(TableOps ops, Package.Change change)
		{
			List<SqlParameter> keyParams = new List<SqlParameter>();
			string where = string.Join(" AND ", ops.KeyColumns.Select((k, i) =>
			{
				keyParams.Add(MakeColumnParameter("@k" + i, ColumnType(ops, k), change.Key[k]));
				return string.Format("[{0}] = @k{1}", k, i);
			}));
			bool exists = Database.SqlQuery<int>(string.Format("SELECT COUNT(*) FROM [{0}] WHERE {1};", ops.TableName, where), keyParams.ToArray()).Single() > 0;

			if (change.New == null)
			{
				if (!exists)
					return false;
				Database.ExecuteSqlCommand(string.Format("DELETE FROM [{0}] WHERE {1};", ops.TableName, where), CloneParameters(keyParams));
				return true;
			}

			var columns = ops.Columns.Where(c => change.New[c.Key] != null).ToArray();
			List<SqlParameter> valueParams = columns.Select((c, i) => MakeColumnParameter("@v" + i, c.Value.PropertyType, change.New[c.Key])).ToList();
			if (change.Old == null)
			{
				if (exists)
					return false;
				Database.ExecuteSqlCommand(string.Format("INSERT INTO [{0}] ({1}) VALUES ({2});", ops.TableName,
					string.Join(", ", columns.Select(c => "[" + c.Key + "]")),
					string.Join(", ", columns.Select((c, i) => "@v" + i))), valueParams.ToArray());
			}
			else
			{
				if (!exists)
					return false;
				Database.ExecuteSqlCommand(string.Format("UPDATE [{0}] SET {1} WHERE {2};", ops.TableName,
					string.Join(", ", columns.Select((c, i) => string.Format("[{0}] = @v{1}", c.Key, i))), where),
					valueParams.Concat(CloneParameters(keyParams)).ToArray());
			}
			return true;
		}

		private static Type ColumnType(TableOps ops, string column)
		{
			return ops.Columns.Single(c => c.Key == column).Value.PropertyType;
		}

		private static SqlParameter[] CloneParameters(IEnumerable<SqlParameter> parameters)
		{
			return parameters.Select(p => new SqlParameter(p.ParameterName, p.SqlDbType, p.Size) { Value = p.Value }).ToArray();
		}

		/// <summary>A parameter of the column's type holding a JSON value.</summary>
		internal static SqlParameter MakeColumnParameter(string name, Type clrType, JToken value)
		{
			Type type = Nullable.GetUnderlyingType(clrType) ?? clrType;
			SqlParameter p;
			if (type == typeof(string)) p = new SqlParameter(name, SqlDbType.NVarChar, -1);
			else if (type == typeof(Guid)) p = new SqlParameter(name, SqlDbType.UniqueIdentifier);
			else if (type == typeof(int)) p = new SqlParameter(name, SqlDbType.Int);
			else if (type == typeof(long)) p = new SqlParameter(name, SqlDbType.BigInt);
			else if (type == typeof(bool)) p = new SqlParameter(name, SqlDbType.Bit);
			else if (type == typeof(DateTime)) p = new SqlParameter(name, SqlDbType.DateTime);
			else if (type == typeof(byte[])) p = new SqlParameter(name, SqlDbType.VarBinary, -1);
			else throw new NotSupportedException("Column type " + type.Name);
			p.Value = (value == null || value.Type == JTokenType.Null) ? DBNull.Value : value.ToObject(type);
			return p;
		}

		internal static SqlParameter GuidParameter(string name, Guid value)
		{
			return new SqlParameter(name, SqlDbType.UniqueIdentifier) { Value = value };
		}

		private string RequirePrivateKey()
		{
			string privateKey = GetLocalSetting("Private key");
			if (string.IsNullOrEmpty(privateKey))
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("This database has no private key to sign packages with!");
			return privateKey;
		}

		//-- Imports --------------------------------------------------------------------------------------

		public void ImportTableData(TABLE_ID tableID, string dataFilePath, string signature, Action<int> reportProgress, CancellationToken cancellationToken)
		{
			using (FileStream stream = File.OpenRead(dataFilePath))
			{
				ImportTableData(tableID, stream, signature, reportProgress, cancellationToken);
			}
		}

		/// <summary>
		/// Imports published table data (GZip-compressed JSON array of rows, column name to value):
		/// each row is inserted, or updated when its key exists. With a signature, the signature
		/// must be valid for this database's public key and match the hash of the data.
		/// reportProgress receives the percentage done.
		/// </summary>
		public void ImportTableData(TABLE_ID tableID, Stream fileStream, string signature, Action<int> reportProgress, CancellationToken cancellationToken)
		{
			byte[] data;
			using (MemoryStream ms = new MemoryStream())
			{
				fileStream.CopyTo(ms);
				data = ms.ToArray();
			}
			if (signature != null)
				CheckSignature(signature, data);

			TableOps ops = m_Schema.GetTableOps(tableID);
			JArray rows = JArray.Parse(Package.DecompressJson(data));
			int done = 0;
			foreach (JObject row in rows)
			{
				cancellationToken.ThrowIfCancellationRequested();
				JObject key = new JObject(ops.KeyColumns.Select(k => new JProperty(k, row[k])));
				Package.Change update = new Package.Change { Key = key, Old = row, New = row };
				if (!ApplyChange(ops, update))
					ApplyChange(ops, new Package.Change { Key = key, Old = null, New = row });
				done++;
				reportProgress?.Invoke(done * 100 / rows.Count);
			}
		}

		/// <summary>Applies a signed package file (as stored in PackageData) and adds it to the history.</summary>
		public void ImportRegionPackage(string dataFilePath, string signature)
		{
			byte[] data = File.ReadAllBytes(dataFilePath);
			PackageSignature sig = CheckSignature(signature, data);
			ApplyPackage(Package.FromPackageData(data), data, sig);
		}

		private PackageSignature CheckSignature(string signature, byte[] data)
		{
			PackageSignature sig = new PackageSignature(signature);
			if (!sig.Verify(GetLocalSetting("Public key")))
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("Invalid signature!");
			if (!sig.CheckHash(data))
				throw CmnGeneral.DebugHelp.NEW_EXCEPTION("The data does not match its signature!");
			return sig;
		}
	}
}
