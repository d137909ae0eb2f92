/*
 * Describes one target entry of the settings file: service URL, names, the target and source-site
 * ids and the lists of read and write folders. Each id is held twice, as plaintext (ID,
 * SourceSiteID) and as ciphertext (IDEncrypted, SourceSiteIDEncrypted). The read-only
 * NPointSettingsID and SolnenoSettingsSourceSiteID decrypt the ciphertext, and fall back to the
 * plaintext when no ciphertext is set. The setters store values as given, so callers such as
 * NPointSettingsCollection.Read and the legacy converter encrypt before assigning.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace Solneno.NPoint.Configuration
{
    /// <summary>
    /// To define settings of the tool.
    /// </summary>
    [Serializable]
    public class NPointSettings
    {
        /// <summary>
        /// Must hold the same value as the constants in NPointSettingsCollection and
        /// LegacyJsonSettingsConverter, because ids encrypted there are decrypted here.
        /// </summary>
        private const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        private string _idEncrypted;
        private string _sourceSiteIDEncrypted;

        /// <summary>
        /// Both folder lists start empty, so code that builds an entry can add folders without a
        /// null check.
        /// </summary>
        public NPointSettings()
        {
            ReadFolderSettings = new List<ReadDataFolderSettings>();
            WriteFolderSettings = new List<WriteDataFolderSettings>();
        }

        /// <summary>
        /// B2B service url.
        /// </summary>
        public string B2BServiceUrl { get; set; }

        /// <summary>
        /// Company name.
        /// </summary>
        public string CompanyName { get; set; }

        /// <summary>
        /// Component name.
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// Encrypted Solneno target Id.
        /// </summary>
        public string IDEncrypted
        {
            get
            {
                // A null backing field is reported as an empty string, so readers of this property
                // only have to test for empty.
                if (!String.IsNullOrEmpty(_idEncrypted))
                {
                    return _idEncrypted;
                }
                else
                {
                    return String.Empty;
                }
            }

            set
            {
                // it can be null since api calls doesn't need it
                _idEncrypted = value;
            }
        }

        public string ID { get; set; }

        /// <summary>
        /// Solneno decrypted target Id.
        /// </summary>
        public string NPointSettingsID
        {
            get
            {
                // With no ciphertext stored, the plaintext ID is returned as is, and it may itself
                // be null.
                if (String.IsNullOrEmpty(IDEncrypted))
                {
                    return ID;
                }

                // The cryptographer is created on every read, so each access decrypts again;
                // nothing is cached.
                return new Cryptographer().Decrypt(IDEncrypted, EncryptionKey);
            }
        }

        /// <summary>
        /// Encrypted Solneno source site Id.
        /// </summary>
        public string SourceSiteIDEncrypted
        {
            get
            {
                if (!String.IsNullOrEmpty(_sourceSiteIDEncrypted))
                {
                    return _sourceSiteIDEncrypted;
                } else
                {
                    return String.Empty;
                }
            }

            set
            {
                // it can be null since api calls doesn't need it
                _sourceSiteIDEncrypted = value;
            }
        }

        public string SourceSiteID { get; set; }

        /// <summary>
        /// Solneno decrypted source site Id.
        /// </summary>
        public string SolnenoSettingsSourceSiteID
        {
            get
            {
                if (String.IsNullOrEmpty(SourceSiteIDEncrypted))
                {
                    return SourceSiteID;
                }

                return new Cryptographer().Decrypt(SourceSiteIDEncrypted, EncryptionKey);
            }
        }

        /// <summary>
        /// Target Id from b2b message where the component receives. Not encrypted!
        /// </summary>
        public string TargetID { get; set; }

        /// <summary>
        /// Expected folder structure where the data is created.
        /// </summary>
        public List<ReadDataFolderSettings> ReadFolderSettings { get; set; }

        /// <summary>
        /// Expected folder structure where the data is created.
        /// </summary>
        public List<WriteDataFolderSettings> WriteFolderSettings { get; set; }
    }
}
