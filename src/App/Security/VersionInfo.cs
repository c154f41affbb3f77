/*
 * Returns this assembly's major, minor and build numbers joined by a separator, or a fallback
 * string when no version is set; the revision is dropped.
 */
using System;
using Localization;

namespace App.Security
{
    public static class VersionInfo
    {
        public static string GetVersionString()
        {
            Version? version = typeof(VersionInfo).Assembly.GetName().Version;
            if (version == null)
            {
                return StringTable.Text493();
            }
            return $"{version.Major}{StringTable.Text494()}{version.Minor}{StringTable.Text494()}{version.Build}";
        }
    }
}
