using System;

namespace SelreLix.WebApp.API
{
    /// <summary>
    /// Which sync client versions a database accepts. Stored as JSON in the global setting
    /// "Version Requirements"; ServerVersion is filled from the service's assembly on every read.
    /// </summary>
    public class VersionRequirements
    {
        public string ServerVersion { get; set; }

        /// <summary>
        /// When set, the client version must equal one of these.
        /// </summary>
        public string[] AllowedClientVersions { get; set; }

        public string MinimumVersion { get; set; }

        public string MaximumVersion { get; set; }

        /// <summary>
        /// A required upgrade, enforced from UpgradeBy onward.
        /// </summary>
        public UpgradeRequirement Upgrade { get; set; }

        /// <summary>
        /// Client updates the master publishes; signed when the requirements are stored.
        /// </summary>
        public PdbSyncCommon.PublishedUpdateList PublishedUpdates { get; set; }

        public class UpgradeRequirement
        {
            public string Version { get; set; }
            public DateTime UpgradeBy { get; set; }
        }
    }
}
