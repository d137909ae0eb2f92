/*
 * Reads retry settings from the application config on every access, turning minute values into
 * milliseconds (2 minutes gives 120000), while attempt counts stay as written.
 */
using System.Configuration;


namespace NPoint.Reader
{
    internal class AppConfigSettings
    {
        public static int SendExceptionResendInterval => int.Parse(ConfigurationManager.AppSettings["Send exception resend interval minutes"]) * 60000;
        public static int SendFailResendInterval => int.Parse(ConfigurationManager.AppSettings["Send fail resend interval minutes"]) * 60000;
        public static int SendFailResendAttempts => int.Parse(ConfigurationManager.AppSettings["Send fail resend interval attempts"]);
    }
}
