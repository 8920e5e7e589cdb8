using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Xunit;

using CmnDatabaseExt;
using PdbDataModel;
using PdbLoginCommon;

namespace SelreLix.Tests
{
	/// <summary>
	/// The database foundation: SqlProcessor over SqlConnection, against the SQL Server stand-in.
	/// </summary>
	[Collection("Service")]
	public class SqlProcessorTests
	{
		private readonly ServiceFixture m_Service;

		public SqlProcessorTests(ServiceFixture service)
		{
			m_Service = service;
		}

		/// <summary>
		/// With bCreateTransaction true, writes are kept only after Commit, as the rollback test
		/// shows; false is used just for reading back.
		/// </summary>
		private SqlProcessor Open(bool bCreateTransaction)
		{
			return new SqlProcessor(m_Service.ConnectionString, bCreateTransaction, 30, IsolationLevel.Serializable);
		}

		[Fact]
		public void SettingWrittenIsReadBack()
		{
			using (SqlProcessor sp = Open(true))
			{
				// Writing the same name twice leaves the later value.
				PdbSettings.SetLocalSetting(sp, "Test Setting", "one");
				PdbSettings.SetLocalSetting(sp, "Test Setting", "two");
				sp.Commit();
			}
			using (SqlProcessor sp = Open(false))
			{
				Assert.Equal("two", PdbSettings.GetLocalSetting(sp, "Test Setting"));
			}
		}

		[Fact]
		public void TableValuedParameterAndOutputParameter()
		{
			SqlParameter names = DbExtensions.MakeSqlParameter("@names", DbExtensions.CreateDataTable(new[]
			{
				new PdbDataContext.DDL.DbStringList { Value = "Sync Schema" },
				new PdbDataContext.DDL.DbStringList { Value = "Main Schema" },
				new PdbDataContext.DDL.DbStringList { Value = "No Such Setting" },
			}));
			// The table-valued parameter needs the server's table type name before it can be sent.
			names.TypeName = "[dbo].[_pdbtype_DbStringList]";
			SqlParameter count = DbExtensions.MakeSqlParameter("@count", 0L, ParameterDirection.Output);

			using (SqlProcessor sp = Open(false))
			{
				string[] values = sp.SqlQuery<string>(
@"SELECT @count = COUNT_BIG(*) FROM PdbConfig_Local WHERE Name IN (SELECT [Value] FROM @names);
SELECT Value FROM PdbConfig_Local WHERE Name IN (SELECT [Value] FROM @names) ORDER BY Name;", names, count).ToArray();

				// ORDER BY Name puts Main Schema before Sync Schema; the third name matches no
				// row, so the count is 2.
				Assert.Equal(new[] { ConstDef.Num.PDB_MAX_SYNCH_SCHEMA.ToString(), PdbSchema.CurrentSyncSchema.ToString() }, values);
				Assert.Equal(2L, count.GetParamValue<long>());
			}
		}

		[Fact]
		public void RolledBackTransactionLeavesNothing()
		{
			using (SqlProcessor sp = Open(true))
			{
				PdbSettings.SetGlobalSetting(sp, "Rolled Back Setting", "x");
				sp.Rollback();
			}
			using (SqlProcessor sp = Open(true))
			{
				// This processor is disposed without Commit or Rollback, so its write is discarded
				// too.
				PdbSettings.SetGlobalSetting(sp, "Disposed Setting", "x");
			}
			using (SqlProcessor sp = Open(false))
			{
				Assert.Null(PdbSettings.GetGlobalSetting(sp, "Rolled Back Setting"));
				Assert.Null(PdbSettings.GetGlobalSetting(sp, "Disposed Setting"));
			}
		}
	}
}
