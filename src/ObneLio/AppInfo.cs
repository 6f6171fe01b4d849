using System;
using System.IO;

namespace ObneLio
{
    /// <summary>Version of this build, from the assembly version.</summary>
    internal static class AppInfo
    {
        /// <summary>Major.Minor.Build, the form the update check compares.</summary>
        public static string ShortVersion
        {
            get { Version v = typeof(AppInfo).Assembly.GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }

        public static string Version => ShortVersion;
    }

    /// <summary>The per-user data folders.</summary>
    internal static class AppPaths
    {
        public static string LocalAppDataRoot => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static string RoamingAppDataRoot => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static string UserProfileRoot => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>Logs, audit, change sets, licence, keys and work files.</summary>
        public static string LocalDataDir => Path.Combine(LocalAppDataRoot, "ObneLio");
        /// <summary>Settings of the control program.</summary>
        public static string RoamingDataDir => Path.Combine(RoamingAppDataRoot, "ObneLio");
        /// <summary>The server's current directory, for relative file arguments.</summary>
        public static string WorkDir => Path.Combine(LocalDataDir, "work");
    }
}
