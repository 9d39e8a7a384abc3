/*
 * Plain data holder for a version description: a name, numeric version parts, Git version and
 * revision, release timestamp and version string.
 */
using System;

namespace LORROTIX.Model
{
    public sealed class HexMfVersionInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// Defaults to an empty array, so callers can enumerate the parts without a null check.
        /// </summary>
        public int[] Version { get; set; } = Array.Empty<int>();

        public string GitVersion { get; set; }

        public string GitRevision { get; set; }

        public string ReleaseTimestamp { get; set; }

        public string VersionString { get; set; }
    }
}
