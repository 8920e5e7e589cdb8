/*
 * Checks the site-licensing message classes: the factory that turns a three-letter code and
 * tab-separated fields into a request, and responses written to and read back from their text
 * forms.
 */
using System;
using RaldaVo.SiteLicensing;
using Xunit;

namespace SelreLix.Tests
{
	public class SiteLicensingMessageTests
	{
		[Fact]
		public void FactoryParsesFirstTimeAndUpdateRequests()
		{
			// The trailing tab leaves an empty last field, and OldMachineID still reads as null.
			var ftl = (FirstTimeLicenseRequest)LicenseCmdFactory.GetRequest("FTL", "SITE-1\t120\tMACH\tuser1\tAnn\t555\tann@x\t");
			Assert.Equal("SITE-1", ftl.SiteLicense);
			Assert.Equal("120", ftl.TimeInSec);
			Assert.Equal("MACH", ftl.MachineID);
			Assert.Equal("user1", ftl.UserID);
			Assert.Equal("ann@x", ftl.Email);
			Assert.Null(ftl.OldMachineID);

			// Four fields are enough for an update request but too few for a first-time one, as
			// the theory below shows.
			var lup = (LicenseUpdateRequest)LicenseCmdFactory.GetRequest("LUP", "SITE-2\t5\tM2\tu2");
			Assert.Equal("SITE-2", lup.SiteLicense);
			Assert.Equal("M2", lup.MachineID);
			Assert.Equal("u2", lup.UserID);
		}

		[Theory]
		[InlineData("GSL", "SITE\t1")]
		[InlineData("FTL", "SITE\t1\tMACH\tuser")]
		[InlineData("LUP", "SITE")]
		public void FactoryRefusesUnknownCodesAndShortRequests(string code, string parameters)
		{
			// An unknown code and too few fields both throw ArgumentException rather than
			// returning null.
			Assert.Throws<ArgumentException>(() => LicenseCmdFactory.GetRequest(code, parameters));
		}

		[Fact]
		public void ValidResponseWritesSuccessWithExtrasAndFailureWithout()
		{
			var ok = ValidateUserAccountResponse.Success("77");
			ok.SetExtraResponseData(new byte[] { 1, 2, 3 });
			// A success writes flag O and code 000, then the length of the encoded extra data and
			// that data; a failure writes only flag N and its code, dropping the extra data.
			Assert.Equal("VAL77\tO\t000\t4\tAQID", ok.GetAsString());

			var failed = ValidateUserAccountResponse.Error("77", Response.ERROR_CODE.INVALID_USER_ACCOUNT);
			failed.SetExtraResponseData(new byte[] { 1, 2, 3 });
			Assert.Equal("VAL77\tN\t008", failed.GetAsString());
		}

		[Fact]
		public void ValidateUserAccountResponseReadsDeclaredExtraData()
		{
			// Only the declared four characters are decoded, so the trailing xx is ignored.
			var parsed = new ValidateUserAccountResponse("77\tO\t000\t4\tAQIDxx");
			Assert.True(parsed.Result);
			Assert.Equal(new byte[] { 1, 2, 3 }, parsed.GetExtraResponseData());

			// With flag N and a declared length longer than the text that follows, no extra data
			// is read.
			var tooShort = new ValidateUserAccountResponse("77\tN\t005\t8\tAQID");
			Assert.False(tooShort.Result);
			Assert.Equal(Response.ERROR_CODE.LICENSE_QUOTA_FULL, tooShort.ErrorCode);
			Assert.False(tooShort.bHaveExtraData);
		}

		[Fact]
		public void StatisticsRoundTripThroughTheirString()
		{
			// The string holds seven comma-separated counts, the seventh being
			// SiteKeyValidationFailureCount; three counts parse to null.
			var parsed = OLocalLicensingStatistics.Parse("100,200,300,1,2,3,4");
			Assert.Equal("100,200,300,1,2,3,4", parsed.ToString());
			Assert.Equal(4, parsed.SiteKeyValidationFailureCount);
			Assert.Null(OLocalLicensingStatistics.Parse("1,2,3"));
		}

		[Fact]
		public void TestConnectionResponseReadsFlagAndMessage()
		{
			// The first character is the flag and the rest is the message; any code other than TST
			// gives null.
			var failed = TestConnectionResponse.FromString("TST", "NTimeout");
			Assert.False(failed.Result);
			Assert.Equal("Timeout", failed.ErrorMsg);
			Assert.True(TestConnectionResponse.FromString("TST", "O").Result);
			Assert.Null(TestConnectionResponse.FromString("CON", "O"));
		}
	}
}
