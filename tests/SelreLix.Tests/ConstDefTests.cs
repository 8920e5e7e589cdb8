using System.Linq;
using System.Reflection;
using Xunit;

namespace SelreLix.Tests
{
	public class ConstDefTests
	{
		[Fact]
		public void UuidListNamesResolveToDistinctConstants()
		{
			string[] values = ConstDef.UuidList.Names
				.Select(name => (string)typeof(ConstDef.Str).GetField(name, BindingFlags.Public | BindingFlags.Static).GetRawConstantValue())
				.ToArray();

			Assert.Equal(values.Length, values.Select(v => v.ToLowerInvariant()).Distinct().Count());
		}

		[Fact]
		public void SelreLixAssemblyCarriesTheProductVersion()
		{
			Assembly asm = typeof(RaldaVo.SiteLicensing.LicenseCmdFactory).Assembly;

			Assert.Equal(new System.Version(ConstDef.Str.ASSEMBLY_VERSION_STR), asm.GetName().Version);
			Assert.Equal(ConstDef.Str.ASSEMBLY_COMPANY, asm.GetCustomAttribute<AssemblyCompanyAttribute>().Company);
		}
	}
}
