/*
 * Small helpers shared by the forms: the encrypted form of a site id, the B2B URL rule, the
 * encoding names for the encoding combos and the folder browse dialog.
 */
using Solneno;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    public static class UtilMethods
    {
        /// <summary>
        /// Same key as the settings library, so the result equals the IDEncrypted it stores.
        /// </summary>
        private const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Ciphertext the settings library keys a site by; the same id always gives the same text.
        /// </summary>
        public static string GetEncryptedValue(string value)
        {
            return new Cryptographer().Encrypt(value, EncryptionKey);
        }

        /// <summary>
        /// An absolute http or https address with a host.
        /// </summary>
        public static bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// Names Encoding.GetEncoding accepts, for the encoding combos; utf-8 comes first, since the
        /// forms preselect the first name, then the others sorted.
        /// </summary>
        public static List<string> GetEncodingNames()
        {
            return Encoding.GetEncodings().Select(e => e.Name).Distinct()
                .OrderBy(n => n != Encoding.UTF8.WebName).ThenBy(n => n).ToList();
        }

        /// <summary>
        /// Folder chosen in a folder dialog, or an empty string when the dialog is cancelled.
        /// </summary>
        public static string GetPathFromBrowseDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : string.Empty;
            }
        }
    }
}
