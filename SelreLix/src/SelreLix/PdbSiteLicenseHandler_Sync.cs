/*
 * Serves site-license lookups for a sync service. The service address is fixed when the handler is
 * built. The site key and the license are read from local settings, through a new SqlProcessor
 * taken from the given factory on each call. Each read disposes its processor, and logs and
 * rethrows any exception.
 */
using System;
using System.Reflection;
using CmnDatabaseExt;
using log4net;
using PdbLoginCommon;
using RaldaVo.SiteLicensing;
namespace SelreLix
{
    class PdbSiteLicenseHandler_Sync : PdbSiteLicenseHandler
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected string m_ServiceAddress;
        /// <summary>
        /// Called once per read, and the using block disposes whatever it returns, so returning one
        /// shared instance would leave it disposed after the first read.
        /// </summary>
        protected Func<SqlProcessor> m_CreateSqlProcessor;
        public override string ServiceAddress {
            get {
                return m_ServiceAddress;
            }
        }
        public PdbSiteLicenseHandler_Sync(string serviceAddress, Func<SqlProcessor> createSqlProcessor)
        {
            m_ServiceAddress = serviceAddress;
            m_CreateSqlProcessor = createSqlProcessor;
        }
        public override bool IsAccountValid(string userName, string password)
        {
            return true;
        }
        public override bool IsMasterAtRaldaVo()
        {
            return false;
        }
        public override string ReadSiteKey()
        {
            string result;
            try {
                using (var sqlProcessor = m_CreateSqlProcessor()) {
                    result = PdbSettings.GetLocalSetting(sqlProcessor, "SiteKey");
                }
            } catch (Exception x) {
                log.SqlException(x);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            return result;
        }
        public override PdbLicenseSerialNumber ReadSiteLicense()
        {
            PdbLicenseSerialNumber result;
            try {
                using (var sqlProcessor = m_CreateSqlProcessor()) {
                    // The TryParse return value is ignored, so a missing or unparsable setting
                    // still returns whatever TryParse wrote to result.
                    PdbLicenseSerialNumber.TryParse(PdbSettings.GetLocalSetting(sqlProcessor, "SiteLicense"), out result);
                }
            } catch (Exception x) {
                log.SqlException(x);
                throw;
            }
            return result;
        }
    }
}
