/*
 * Exposes the manager's appSettings values, reading ConfigurationManager again on every property
 * access rather than caching. The integer intervals use int.Parse, so a missing key throws
 * ArgumentNullException and a non-numeric one throws FormatException. The four named-pipe timeouts
 * fall back to 60 seconds (600 for receive) when their key is absent or empty.
 * ManagerServiceAddress falls back to a local named-pipe address.
 */
using System;
using System.Configuration;
using Solneno.NPoint.Configuration;

namespace Solneno.NPoint.Manager
{
    internal static class AppConfigSettings
    {
        public static string ConfigFilePath => NPointPaths.ConfigFilePath;

        public static int UpdateTimerInterval => int.Parse(ConfigurationManager.AppSettings["Update timer interval"]);

        public static int KeepAliveTimerInterval => int.Parse(ConfigurationManager.AppSettings["Keep alive timer interval"]);

        public static string ReaderAddress => ConfigurationManager.AppSettings["Reader address"];

        public static string WriterAddress => ConfigurationManager.AppSettings["Writer address"];

        public static string ManagerServiceAddress => ConfigurationManager.AppSettings["ManagerServiceAddress"] ?? "net.pipe://localhost/NPointManager";

        public static int ReadConfigInterval => int.Parse(ConfigurationManager.AppSettings["Read config interval"]);

        public static TimeSpan NamedPipeSendTimeout
        {
            get
            {
                var val = ConfigurationManager.AppSettings["NamedPipe send timeout seconds"];
                // Only a null or empty value takes the default: "90" gives 90 seconds, while "abc"
                // still throws in int.Parse.
                return TimeSpan.FromSeconds(string.IsNullOrEmpty(val) ? 60 : int.Parse(val));
            }
        }

        public static TimeSpan NamedPipeReceiveTimeout
        {
            get
            {
                var val = ConfigurationManager.AppSettings["NamedPipe receive timeout seconds"];
                return TimeSpan.FromSeconds(string.IsNullOrEmpty(val) ? 600 : int.Parse(val));
            }
        }

        public static TimeSpan NamedPipeOpenTimeout
        {
            get
            {
                var val = ConfigurationManager.AppSettings["NamedPipe open timeout seconds"];
                return TimeSpan.FromSeconds(string.IsNullOrEmpty(val) ? 60 : int.Parse(val));
            }
        }

        public static TimeSpan NamedPipeCloseTimeout
        {
            get
            {
                var val = ConfigurationManager.AppSettings["NamedPipe close timeout seconds"];
                return TimeSpan.FromSeconds(string.IsNullOrEmpty(val) ? 60 : int.Parse(val));
            }
        }
    }
}
