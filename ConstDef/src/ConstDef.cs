/*
 * Holds compile-time constants for the build: Num keeps a reserved 16-bit ID and the accepted sync
 * schema range, Str builds version strings by joining four part strings and keeps GUID strings for
 * type libraries, classes and installer codes, and UuidList.Names repeats the names of those GUID
 * constants as plain strings. Every value is a const or static readonly field, so nothing here has
 * mutable state or needs a call order. C# copies const values into each assembly that uses them,
 * so those assemblies must be rebuilt to see a change.
 */
using System;

namespace ConstDef
{
    /// <summary>
    /// Numeric constants; the string constants live in Str.
    /// </summary>
    public class Num
    {
        /// <summary>
        /// UInt16.MaxValue - 1 evaluates to 65534, one below the top of the unsigned 16-bit range.
        /// </summary>
        public const UInt16 PDB_ID_PDB_AUTOMATION_CLSID = UInt16.MaxValue - 1;    // Reserved ID
        /// <summary>
        /// Minimum and maximum are both 183, so the accepted sync schema range admits only that one
        /// value; the two must be changed together to keep the range valid.
        /// </summary>
        public const int PDB_MIN_SYNCH_SCHEMA = 183;    // Schema 183 introduces InstrumentTransformer.DateStamp
        public const int PDB_MAX_SYNCH_SCHEMA = 183;    // Schema 183 introduces InstrumentTransformer.DateStamp
    };

    /// <summary>
    /// String constants; because all are const, the concatenations below are folded into single
    /// literals at compile time.
    /// </summary>
    public class Str
    {
        /*
         * Major, minor, build, and revision number values for the installer
         * Reference:
         * http://msdn.microsoft.com/en-us/library/ms537203(v=vs.85).aspx
         */
        public const string PDB_VERSION_MAJOR = "11"; // x
        public const string PDB_VERSION_MINOR = "3";  // y
        public const string PDB_VERSION_BUILD = "5";  // z
        /// <summary>
        /// Kept as a string so its leading zeros carry into the combined strings below; parsed as a
        /// number it would read as 7.
        /// </summary>
        public const string PDB_VERSION_REVISION = "007"; // a

        /// <summary>
        /// With the values above this gives "11.3".
        /// </summary>
        public const string MAJOR_VERSION_STR = PDB_VERSION_MAJOR + "." + PDB_VERSION_MINOR;
        public const string BUILD_VERSION_STR = PDB_VERSION_BUILD + "." + PDB_VERSION_REVISION;
        public const string ASSEMBLY_VERSION_STR = MAJOR_VERSION_STR + "." + BUILD_VERSION_STR;

        /// <summary>
        /// Becomes "v11.3", which APPNAME_STR appends after a dot.
        /// </summary>
        public const string MAJOR_VERSION_NAME = "v" + MAJOR_VERSION_STR;
        public const string APPNAME_STR = "RaldaVo." + MAJOR_VERSION_NAME;

        public const string ASSEMBLY_COMPANY = "RaldaVo, Inc.";
        public const string ASSEMBLY_COPYRIGHT = "Copyright RaldaVo, Inc. 2001-2023";
        public const string ASSEMBLY_TRADEMARK = "RaldaVo";

        public const string MANUFACTURER = "RaldaVo";
        public const string REGISTRY_FOLDER = "Priteno Systems, Inc.";
        public const string INSTALL_FOLDER_ROOT_NAME = "RaldaVo Inc"; // This is the primary peer folder of "RaldaVo x.y For pdbXXXXX Users" in %ProgramFiles%
        /// <summary>
        /// Uses a space and no "v" prefix, so the result ends in " 11.3" rather than ".v11.3".
        /// </summary>
        public const string PRODUCT_NAME_WITH_VERSION = "RaldaVo" + " " + MAJOR_VERSION_STR;

        // Changes to these uuids will require a new MSI version with a new upgrade code!
        // uuid gen 15D4F074374E48b5C440152E6421B1A5
        public const string PDB_UPGRADE_CODE = "cc380270-6cdd-46fa-8b49-078d15e3e278";    // x
        /// <summary>
        /// Each GUID below is written as a lowercase hyphenated string without braces, and every
        /// entry through the end of the class keeps that form.
        /// </summary>
        public const string PDB_BUNDLE_UPGRADE_CODE = "cd8c53c1-0826-4648-a96e-81f2e254eb44";    // x
        public const string PDB_APP_ID = "536365c7-a236-466f-af7c-fbc56fcba660";          // x

        public const string INSTRUMENT_INTERFACES_LIBID = "3582f165-b06d-47ab-a7c5-1c6e2c522b9c";    // x

        public const string PDB_UPDATE_COMPONENT_LIBID = "0a261c8f-4ab4-4721-be7e-814b131bba49";
        public const string PDB_UPDATE_COMPONENT_CLSID = "5ce6483a-bf25-4a07-86d5-82cddfcdfc22";

        public const string PDB_HTML_DLL_LIBID = "374e69fb-48ba-498d-bbef-bbd37737df34";

        public const string PDB_API_LIBID = "20cbc820-e728-4437-9f62-c99f2854803d";    // x
        public const string PDB_API_DATA_ACCESS_LIBID = "b48f456f-a6c3-4f59-8971-2edf8b68f5d6";    // x
        public const string PDB_API_PDBLIB_LIBID = "03339aaa-073a-49aa-a205-b16cd57226c8";    // x
        public const string PDB_API_INTEGRATION_FACTORY_CLSID = "8cfbb261-1fd2-47b3-944a-05fd1901009e";    // x

        public const string PDB_GPS_LOCATOR_CLSID = "c5ad1626-146a-46d7-8824-0a4e8935d2f2";
        public const string PDB_GPS_LOCATOR_SETTINGS_CLSID = "47f51eb5-cc45-40cd-8d01-32e9a550530a";
        public const string PDB_GPS_LOCATOR_LIBID = "4050f3a5-69ea-4225-95cb-c6e4e9fed6d3";
        public const string PDB_WINDING_DIAGRAM_CLSID = "a6edc5d3-3f33-41ae-85e1-4948f4be4d80";

        public const string PDB_AUTOMATION_CLSID = "dc09fa8d-6633-4f7a-8b1c-657fb0bf69b0";    // x
        public const string PDB_AUTOMATION_LIBID = "44f43d59-8e40-4b9c-9ed3-bd918917d672";    // x

        public const string PDB_WEB_PROXY_CLSID = "2f260f44-b04b-4c55-94a8-0d38a90be5b5";    // x
        public const string PDB_WEB_PROXY_LIBID = "c5f6144e-e09e-48a3-8c36-22008736165e";    // x

        public const string PDB_ONBOARD_SERVICE_LIBID = "e8e6f5a1-9192-4481-ad6d-79857f1fc0b4";    // x

        public const string PDB_AUTHENTICATION_PROVIDER_CLSID = "45eff9c7-3026-421f-9f37-711e0f02f426";    // x
        public const string PDB_AUTHENTICATION_LIBID = "37006af7-f03d-4f43-af68-768d664d6590";    // x
        public const string PDB_AUTHENTICATION_AD_LIBID = "f58b8fbf-4807-49a3-bcea-7ff5796aabbc";    // x

        public const string PDB_BREAKER_CURVES_CLSID = "f87f8fd4-76a1-45a9-bbd3-c4ea3af337b6";
        public const string PDB_CURVES_LIBID = "1ae99579-49d6-4f96-a67e-1a2d1e290265";

        public const string PDB_PORT_FORWARDING_CFG_CLSID = "18322ec7-3651-4134-882e-94a56f1b78d8";
        public const string PDB_PORT_FORWARDING_LIBID = "d08d8380-6cb3-4152-9cff-2ca65b7301fa";
    };

    /// <summary>
    /// Names lists all 27 GUID constant names from Str, in their declaration order. The compiler
    /// does not tie these strings to the fields, so adding, removing or renaming a GUID constant in
    /// Str needs a matching edit here.
    /// </summary>
    public class UuidList
    {
        // Names of all RaldaVo Uuids for uniqueness checks
        public static readonly string[] Names =
        {
            "PDB_UPGRADE_CODE",
            "PDB_BUNDLE_UPGRADE_CODE",
            "PDB_APP_ID",
            "INSTRUMENT_INTERFACES_LIBID",
            "PDB_UPDATE_COMPONENT_LIBID",
            "PDB_UPDATE_COMPONENT_CLSID",
            "PDB_HTML_DLL_LIBID",
            "PDB_API_LIBID",
            "PDB_API_DATA_ACCESS_LIBID",
            "PDB_API_PDBLIB_LIBID",
            "PDB_API_INTEGRATION_FACTORY_CLSID",
            "PDB_GPS_LOCATOR_CLSID",
            "PDB_GPS_LOCATOR_SETTINGS_CLSID",
            "PDB_GPS_LOCATOR_LIBID",
            "PDB_WINDING_DIAGRAM_CLSID",
            "PDB_AUTOMATION_CLSID",
            "PDB_AUTOMATION_LIBID",
            "PDB_WEB_PROXY_CLSID",
            "PDB_WEB_PROXY_LIBID",
            "PDB_ONBOARD_SERVICE_LIBID",
            "PDB_AUTHENTICATION_PROVIDER_CLSID",
            "PDB_AUTHENTICATION_LIBID",
            "PDB_AUTHENTICATION_AD_LIBID",
            "PDB_BREAKER_CURVES_CLSID",
            "PDB_CURVES_LIBID",
            "PDB_PORT_FORWARDING_CFG_CLSID",
            "PDB_PORT_FORWARDING_LIBID"
        };
    };
}
