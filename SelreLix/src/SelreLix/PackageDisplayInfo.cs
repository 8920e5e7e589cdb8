/*
 * Holds the display data for one package as plain settable properties, including its apply order,
 * signature, region, description and sizes.
 */
using System;
namespace SelreLix
{
    public class PackageDisplayInfo
    {
        public Int64 ApplyOrder { get; set; }
        public Guid  PackageID  { get; set; }
        public string Signature { get; set; }
        public DateTime SignatureTime { get; set; }
        public string Region    { get; set; }
        public string Description { get; set; }
        public string UserGUID    { get; set; }
        public Int64 PackageSize { get; set; }
        /// <summary>
        /// Nullable, unlike PackageSize.
        /// </summary>
        public Int64? UnappliedSize { get; set; }
    }
}
