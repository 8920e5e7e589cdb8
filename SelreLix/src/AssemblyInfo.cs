using System.Reflection;
using System.Runtime.CompilerServices;

// The product version and names come from ConstDef, so the server reports the product version.
[assembly: AssemblyTitle("SelreLix")]
[assembly: AssemblyProduct(ConstDef.Str.PRODUCT_NAME_WITH_VERSION)]
[assembly: AssemblyCompany(ConstDef.Str.ASSEMBLY_COMPANY)]
[assembly: AssemblyCopyright(ConstDef.Str.ASSEMBLY_COPYRIGHT)]
[assembly: AssemblyTrademark(ConstDef.Str.ASSEMBLY_TRADEMARK)]
[assembly: AssemblyVersion(ConstDef.Str.ASSEMBLY_VERSION_STR)]
[assembly: AssemblyFileVersion(ConstDef.Str.ASSEMBLY_VERSION_STR)]
[assembly: InternalsVisibleTo("SelreLix.Tests")]
