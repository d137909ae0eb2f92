using log4net;
using System;
using System.IO;

namespace Solneno.NPoint.Configuration
{
    /// <summary>
    /// Single source of truth for every path the NPoint tooling agrees on.
    /// </summary>
    public static class NPointPaths
    {
        /// <summary>Folder, under the installation root, that holds the settings file.</summary>
        public const string ConfigFolderName = "NPointConfiguration";

        /// <summary>File name of the MessagePack settings file.</summary>
        public const string DataBinFileName = "data.bin";

        /// <summary>Folder, under the installation root, that holds the logs.</summary>
        public const string LogsFolderName = "logs";

        /// <summary>
        /// log4net property holding the installation root.
        /// </summary>
        private const string InstallRootProperty = "InstallRoot";

        /// <summary>
        /// Directory the running executable starts from, without a trailing separator.
        /// </summary>
        public static string InstallRoot => AppContext.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);

        /// <summary>Path of the installed MessagePack settings file: <c>{InstallRoot}\NPointConfiguration\data.bin</c>.</summary>
        public static string ConfigFilePath => Path.Combine(InstallRoot, ConfigFolderName, DataBinFileName);

        /// <summary>Folder holding the installed logs: <c>{InstallRoot}\logs</c>.</summary>
        public static string LogsFolder => Path.Combine(InstallRoot, LogsFolderName);

        /// <summary>
        /// Staging folder for migration, under the common application data folder.
        /// </summary>
        public static string MigrationStagingRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Solneno",
            "NPoint",
            "migration");

        /// <summary>
        /// Sets the log4net installation root property to <see cref="InstallRoot"/>.
        /// </summary>
        public static void InitializeLogging() => InitializeLogging(InstallRoot);

        /// <summary>Sets the log4net installation root property to an explicit installation root.</summary>
        public static void InitializeLogging(string root) =>
            GlobalContext.Properties[InstallRootProperty] = root;
    }
}
