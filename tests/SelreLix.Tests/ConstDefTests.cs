/*
 * Reads each name in ConstDef.UuidList.Names as a public static constant of ConstDef.Str and
 * asserts no two constant values match when compared ignoring case.
 */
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
	}
}
