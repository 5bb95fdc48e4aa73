using System;

namespace Fenlelin
{
    public static class FenlelinVersion
    {
        public const string VersionString = "6.0.0.0";

        public const string ProductName = "Fenlelin 6";

        /// <summary>
        /// VersionString must parse as a version, or the type initializer throws on first use.
        /// </summary>
        public static readonly Version Version = new Version(VersionString);

        public static readonly string MainVersionString = "v" + Version.Major;

        public const string PID = "906";

        public static readonly int LicenseVersionNumber = 7779;
        public static readonly int LicenseVersionNumber_CN = -7779;

        public const string UpdateString = "";

        public const string AssemblyCopyright = "Copyright © 2014-2020 GrapeCity inc.";

        public const string AssemblyCopyrightDisplay = "Copyright © 2014-2020 GrapeCity inc. All rights reserved.";
    }
}
