/*
 * Loads the settings file for NPointSettingsCollection.Read, picking the format from the file's
 * first bytes. A leading brace marks older JSON, the bytes 0x00 0x01 mark a BinaryFormatter
 * stream, and anything else is read as MessagePack with the contractless resolver. JSON goes
 * through the LegacyJson shape classes and LegacyJsonSettingsConverter, BinaryFormatter through
 * NPointSettingsSerializationBinder, and in both cases the file is then overwritten as
 * MessagePack, so later loads take the MessagePack path. Each failure is logged and rethrown as
 * InvalidOperationException naming the path.
 */
using log4net;
using MessagePack;
using MessagePack.Resolvers;
using Solneno.NPoint.Configuration;
using System;
using System.IO;

namespace NPointConfiguration
{
    /// <summary>
    /// Shape of the legacy JSON settings file.
    /// </summary>
    internal class LegacyJsonSettingsCollection
    {
        /// <summary>
        /// Legacy NPoint Component Id.
        /// </summary>
        public string ComponentID { get; set; }
        /// <summary>
        /// Component name.
        /// </summary>
        public string NPointComponentName { get; set; }
        /// <summary>
        /// Configuration version.
        /// </summary>
        public string ConfigurationVersion { get; set; }
        /// <summary>
        /// If component is registered this value is set to true, otherwise it's false.
        /// </summary>
        public bool Registered { get; set; }
        /// <summary>
        /// Update folder where the reader looks for files if there are any updates from Solneno.
        /// </summary>
        public string UpdateFolder { get; set; }
        /// <summary>
        /// Path where the NPoint Reader is.
        /// </summary>
        public string ReaderFolderPath { get; set; }
        /// <summary>
        /// Path where the NPoint Writer is.
        /// </summary>
        public string WriterFolderPath { get; set; }
        /// <summary>
        /// Path where the NPoint Reader executable is.
        /// </summary>
        public string ReaderExePath { get; set; }
        /// <summary>
        /// Path where the NPoint Writer executable is.
        /// </summary>
        public string WriterExePath { get; set; }
        /// <summary>
        /// Path where the NPoint Updater executable is.
        /// </summary>
        public string UpdaterExePath { get; set; }
        /// <summary>
        /// NPoint manager folder.
        /// </summary>
        public string ManagerFolder { get; set; }
        /// <summary>
        /// NPoint configuration manager folder.
        /// </summary>
        public string ConfigurationManagerFolder { get; set; }
        /// <summary>
        /// Reader interval - sleep time between reads in milliseconds.
        /// </summary>
        public int ReaderInterval { get; set; }
        /// <summary>
        /// Writer interval - sleep time between writes in milliseconds.
        /// </summary>
        public int WriterInterval { get; set; }
        /// <summary>
        /// Enable writing success/failure messages to event log.
        /// </summary>
        public bool WriteToWindowsEventLog { get; set; }
        public int DaysToSaveBackup { get; set; }
        /// <summary>
        /// Interval for sending error email.
        /// </summary>
        public double SendErrorEmailInterval { get; set; }
        /// <summary>
        /// SMTP server. Required to send an email report.
        /// </summary>
        public string SMTPServerAddress { get; set; }
        /// <summary>
        /// SMTP server port
        /// </summary>
        public int SMTPServerPort { get; set; }
        /// <summary>
        /// User name. Required to send an email report. Suitable for Gmail.
        /// </summary>
        public string SMTPServerUser { get; set; }
        /// <summary>
        /// SSL is on if true, otherwise false.
        /// </summary>
        public bool SendEmailReport { get; set; }
        /// <summary>
        /// Plaintext SMTP Server password
        /// </summary>
        public string SMTPServerPassword { get; set; }
        /// <summary>
        /// Email recipients separated with ";".
        /// </summary>
        public string ErrorEmailRecipientList { get; set; }
        /// <summary>
        /// NPoint service to be used.
        /// </summary>
        public string NPointServiceUrl { get; set; }
        /// <summary>
        /// Component specific information keyed by target id.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, LegacyJsonSettings> NPointSettings { get; set; }
    }

    /// <summary>
    /// Per-target entry of the JSON file; its values may be stored as plaintext or encrypted, and
    /// the converter accepts both.
    /// </summary>
    internal class LegacyJsonSettings
    {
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
        /// Solneno target Id.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// Solneno source site Id.
        /// </summary>
        public string SourceSiteID { get; set; }
        /// <summary>
        /// Target Id from b2b message where the component receives.
        /// </summary>
        public string TargetID { get; set; }
        /// <summary>
        /// Expected folder structure where the data is created.
        /// </summary>
        public System.Collections.Generic.List<LegacyJsonReadFolderSettings> ReadFolderSettings { get; set; }
        /// <summary>
        /// Expected folder structure where the data is created.
        /// </summary>
        public System.Collections.Generic.List<LegacyJsonWriteFolderSettings> WriteFolderSettings { get; set; }
    }

    /// <summary>
    /// Read and write folders share one attachment shape; the converter takes FileTypeToRead for
    /// read attachments and ignores SavingDataOptions.
    /// </summary>
    internal class LegacyJsonReadFolderSettings
    {
        /// <summary>
        /// File encoding property.
        /// </summary>
        public string Encoding { get; set; }
        /// <summary>
        /// File type which should be read.
        /// </summary>
        public string FileTypeToRead { get; set; }
        /// <summary>
        /// File reading path.
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// Metadata property which identifies a data session.
        /// </summary>
        public string Session { get; set; }
        /// <summary>
        /// Metadata properry which identifies a type of transaction.
        /// </summary>
        public string TransactionType { get; set; }
        /// <summary>
        /// Attachment folder settings.
        /// </summary>
        public System.Collections.Generic.List<LegacyJsonAttachmentFolderSettings> AttachmentFolderSettings { get; set; }
    }

    /// <summary>
    /// Has no file type, unlike the read folder; its attachments keep SavingDataOptions and drop
    /// FileTypeToRead.
    /// </summary>
    internal class LegacyJsonWriteFolderSettings
    {
        /// <summary>
        /// File writing path.
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// File encoding.
        /// </summary>
        public string Encoding { get; set; }
        /// <summary>
        /// Metadata property which idefies a data session.
        /// </summary>
        public string Session { get; set; }
        /// <summary>
        /// Metadata properry which identifies a type of transaction.
        /// </summary>
        public string TransactionType { get; set; }
        /// <summary>
        /// Attachment folder settings.
        /// </summary>
        public System.Collections.Generic.List<LegacyJsonAttachmentFolderSettings> AttachmentFolderSettings { get; set; }
    }

    /// <summary>
    /// Holds the fields of both attachment kinds, so either kind of entry in the JSON file binds to
    /// it.
    /// </summary>
    internal class LegacyJsonAttachmentFolderSettings
    {
        /// <summary>
        /// File reading path.
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// File encoding property.
        /// </summary>
        public string Encoding { get; set; }
        /// <summary>
        /// File type which should be read.
        /// </summary>
        public string FileTypeToRead { get; set; }
        /// <summary>
        /// Maximum number of in-memory messages before they're saved to file.
        /// </summary>
        public int SavingDataOptions { get; set; }
    }

    /// <summary>
    /// Turns the parsed JSON shape into the current settings model. Every string passes through
    /// Decrypt, and the two ids and the component id are encrypted again for storage.
    /// </summary>
    internal static class LegacyJsonSettingsConverter
    {
        /// <summary>
        /// Must match the constant in NPointSettings and NPointSettingsCollection, which decrypt
        /// what is encrypted here.
        /// </summary>
        private const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Fields the JSON shape lacks, such as Environment, stay at their defaults in the result.
        /// </summary>
        public static Solneno.NPoint.Configuration.NPointSettingsCollection ToCurrent(LegacyJsonSettingsCollection legacy)
        {
            Solneno.NPoint.Configuration.NPointSettingsCollection current = new Solneno.NPoint.Configuration.NPointSettingsCollection
            {
                // String fields may be stored encrypted, so decrypt them all.
                NPointComponentName = Decrypt(legacy.NPointComponentName),
                ConfigurationVersion = Decrypt(legacy.ConfigurationVersion),
                Registered = legacy.Registered,
                UpdateFolder = Decrypt(legacy.UpdateFolder),
                ReaderFolderPath = Decrypt(legacy.ReaderFolderPath),
                WriterFolderPath = Decrypt(legacy.WriterFolderPath),
                ReaderExePath = Decrypt(legacy.ReaderExePath),
                WriterExePath = Decrypt(legacy.WriterExePath),
                UpdaterExePath = Decrypt(legacy.UpdaterExePath),
                ManagerFolder = Decrypt(legacy.ManagerFolder),
                ConfigurationManagerFolder = Decrypt(legacy.ConfigurationManagerFolder),
                ReaderInterval = legacy.ReaderInterval,
                WriterInterval = legacy.WriterInterval,
                WriteToWindowsEventLog = legacy.WriteToWindowsEventLog,
                DaysToSaveBackup = legacy.DaysToSaveBackup,
                SendErrorEmailInterval = legacy.SendErrorEmailInterval,
                SMTPServerAddress = Decrypt(legacy.SMTPServerAddress),
                SMTPServerPort = legacy.SMTPServerPort,
                SMTPServerUser = Decrypt(legacy.SMTPServerUser),
                SendEmailReport = legacy.SendEmailReport,
                ErrorEmailRecipientList = Decrypt(legacy.ErrorEmailRecipientList),
                NPointServiceUrl = Decrypt(legacy.NPointServiceUrl),
                SMTPServerPasswordEncrypted = Encrypt(Decrypt(legacy.SMTPServerPassword))
            };

            // The property setter encrypts the assigned value, so assign the decrypted legacy value.
            current.ComponentID = Decrypt(legacy.ComponentID);

            // A missing dictionary leaves the empty one made by the NPointSettingsCollection
            // constructor.
            if (legacy.NPointSettings != null)
            {
                foreach (var keyValuePair in legacy.NPointSettings)
                {
                    Solneno.NPoint.Configuration.NPointSettings converted = ToCurrent(keyValuePair.Value);
                    // Key by the encrypted id; fall back to the legacy key.
                    string key = string.IsNullOrEmpty(converted.IDEncrypted) ? keyValuePair.Key : converted.IDEncrypted;
                    // When an entry has no id, or is null and so converts to an empty entry, it
                    // keeps its JSON key. Assigning through the indexer means a later entry with
                    // the same key replaces an earlier one instead of throwing.
                    current.NPointSettings[key] = converted;
                }
            }

            return current;
        }

        private static Solneno.NPoint.Configuration.NPointSettings ToCurrent(LegacyJsonSettings legacy)
        {
            Solneno.NPoint.Configuration.NPointSettings current = new Solneno.NPoint.Configuration.NPointSettings();

            // A null entry becomes an empty NPointSettings with empty folder lists, not null.
            if (legacy == null)
            {
                return current;
            }

            current.B2BServiceUrl = Decrypt(legacy.B2BServiceUrl);
            current.CompanyName = Decrypt(legacy.CompanyName);
            current.ComponentName = Decrypt(legacy.ComponentName);
            current.TargetID = Decrypt(legacy.TargetID);

            // The plaintext is kept in ID and an encrypted copy in IDEncrypted, so
            // NPointSettingsID decrypts the copy while ID stays available as its fallback; the
            // copy also becomes the dictionary key.
            current.ID = Decrypt(legacy.ID);
            current.IDEncrypted = Encrypt(current.ID);
            current.SourceSiteID = Decrypt(legacy.SourceSiteID);
            current.SourceSiteIDEncrypted = Encrypt(current.SourceSiteID);

            if (legacy.ReadFolderSettings != null)
            {
                foreach (LegacyJsonReadFolderSettings legacyFolder in legacy.ReadFolderSettings)
                {
                    // Null list items are skipped, so one bad entry does not stop the conversion.
                    if (legacyFolder == null)
                    {
                        continue;
                    }

                    Solneno.NPoint.Configuration.ReadDataFolderSettings folder = new Solneno.NPoint.Configuration.ReadDataFolderSettings
                    {
                        Encoding = Decrypt(legacyFolder.Encoding),
                        FileTypeToRead = Decrypt(legacyFolder.FileTypeToRead),
                        FolderPath = Decrypt(legacyFolder.FolderPath),
                        Session = Decrypt(legacyFolder.Session),
                        TransactionType = Decrypt(legacyFolder.TransactionType)
                    };

                    if (legacyFolder.AttachmentFolderSettings != null)
                    {
                        foreach (LegacyJsonAttachmentFolderSettings legacyAttachment in legacyFolder.AttachmentFolderSettings)
                        {
                            if (legacyAttachment == null)
                            {
                                continue;
                            }

                            folder.AttachmentFolderSettings.Add(new Solneno.NPoint.Configuration.ReadAttachmentFolderSettings
                            {
                                FolderPath = Decrypt(legacyAttachment.FolderPath),
                                Encoding = Decrypt(legacyAttachment.Encoding),
                                FileTypeToRead = Decrypt(legacyAttachment.FileTypeToRead)
                            });
                        }
                    }

                    current.ReadFolderSettings.Add(folder);
                }
            }

            if (legacy.WriteFolderSettings != null)
            {
                foreach (LegacyJsonWriteFolderSettings legacyFolder in legacy.WriteFolderSettings)
                {
                    if (legacyFolder == null)
                    {
                        continue;
                    }

                    Solneno.NPoint.Configuration.WriteDataFolderSettings folder = new Solneno.NPoint.Configuration.WriteDataFolderSettings
                    {
                        FolderPath = Decrypt(legacyFolder.FolderPath),
                        Encoding = Decrypt(legacyFolder.Encoding),
                        Session = Decrypt(legacyFolder.Session),
                        TransactionType = Decrypt(legacyFolder.TransactionType)
                    };

                    if (legacyFolder.AttachmentFolderSettings != null)
                    {
                        foreach (LegacyJsonAttachmentFolderSettings legacyAttachment in legacyFolder.AttachmentFolderSettings)
                        {
                            if (legacyAttachment == null)
                            {
                                continue;
                            }

                            folder.AttachmentFolderSettings.Add(new Solneno.NPoint.Configuration.WriteAttachmentFolderSettings
                            {
                                FolderPath = Decrypt(legacyAttachment.FolderPath),
                                Encoding = Decrypt(legacyAttachment.Encoding),
                                SavingDataOptions = legacyAttachment.SavingDataOptions
                            });
                        }
                    }

                    current.WriteFolderSettings.Add(folder);
                }
            }

            return current;
        }

        /// <summary>
        /// Null and empty values come back unchanged without calling the cryptographer.
        /// </summary>
        private static string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            string decrypted = new Solneno.Cryptographer().Decrypt(value, EncryptionKey);

            // When decryption yields null or empty, the stored text is kept, so values saved as
            // plaintext still come through.
            return string.IsNullOrEmpty(decrypted) ? value : decrypted;
        }

        private static string Encrypt(string value)
        {
            // Null and empty values stay as they are, so an entry without an id gets an empty
            // IDEncrypted and falls back to its JSON key.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return new Solneno.Cryptographer().Encrypt(value, EncryptionKey);
        }
    }

    public class NPointSettingsDeserializer
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(NPointSettingsDeserializer));

        /// <summary>
        /// One serializer options instance so every load path shares one configuration.
        /// ContractlessStandardResolver serializes objects by their public members.
        /// </summary>
        private static readonly MessagePackSerializerOptions SerializerOptions = ContractlessStandardResolver.Options;

        /// <summary>
        /// Legacy BinaryFormatter files start with the bytes 0x00 0x01.
        /// </summary>
        private static bool IsLegacyBinaryFormatterFile(byte[] buffer)
        {
            // A buffer shorter than two bytes is not treated as BinaryFormatter and goes on to
            // MessagePack.
            return buffer.Length >= 2 && buffer[0] == 0x00 && buffer[1] == 0x01;
        }

        /// <summary>
        /// Detects a JSON file by its first significant byte, accepting an optional UTF-8 byte order
        /// mark and whitespace in front of the opening brace.
        /// </summary>
        private static bool IsLegacyJsonFile(byte[] buffer)
        {
            // Skips UTF-8 byte-order-mark bytes and whitespace and decides on the first other
            // byte. For example, EF BB BF 0D 0A 7B is JSON, a leading '[' is not, and an empty or
            // all-whitespace buffer is not.
            foreach (byte current in buffer)
            {
                if (current == (byte)'{')
                {
                    return true;
                }

                if (current != 0xEF && current != 0xBB && current != 0xBF &&
                    current != (byte)' ' && current != (byte)'\t' && current != (byte)'\r' && current != (byte)'\n')
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Deserializes the settings file. Legacy JSON and BinaryFormatter files are converted
        /// and re-saved as MessagePack.
        /// </summary>
        public static NPointSettingsCollection Deserialize(string filePath)
        {
            // A path that is only whitespace is rejected as well.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentNullException(nameof(filePath), "File path cannot be null or empty.");

            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Settings file not found at path: {filePath}", filePath);

            _logger.Info($"Starting deserialization. File: {filePath}");
            // The whole file is read once; format detection and every parser work on this same
            // buffer.
            byte[] fileBytes = File.ReadAllBytes(filePath);
            _logger.Info($"Read {fileBytes.Length} bytes from file.");

            // JSON is tested first, and a buffer that fails both tests is read as MessagePack.
            if (IsLegacyJsonFile(fileBytes))
            {
                return MigrateLegacyJson(filePath, fileBytes);
            }

            if (!IsLegacyBinaryFormatterFile(fileBytes))
            {
                try
                {
                    _logger.Info("Trying MessagePack deserialization...");

                    var settings = MessagePackSerializer.Deserialize<NPointSettingsCollection>(fileBytes, SerializerOptions);

                    _logger.Info("MessagePack deserialization success.");

                    return settings;
                }
                catch (Exception ex)
                {
                    _logger.Error("MessagePack deserialization failed.", ex);
                    // A corrupt or foreign file fails here without any fallback to the other
                    // formats.
                    throw new InvalidOperationException("Failed to deserialize '" + filePath + "' using MessagePack.", ex);
                }
            }

            _logger.Warn("Detected legacy BinaryFormatter file. Migrating to MessagePack...");

            try
            {
                // BinaryFormatter is disabled by default on .NET 8, so its support switch is
                // turned on before the formatter is created.
                AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder limits the stream to the settings types and maps their names onto
                // this assembly.
                formatter.Binder = new NPointSettingsSerializationBinder();

                NPointSettingsCollection deserialized;
                using (MemoryStream ms = new MemoryStream(fileBytes))
                {
                    // A stream whose root is another type fails this cast; the exception is caught
                    // below and wrapped like any other.
                    deserialized = (NPointSettingsCollection)formatter.Deserialize(ms);
                }

                _logger.Info("BinaryFormatter deserialization success. Re-saving as MessagePack...");
                // Overwrites the file with MessagePack; a failure here is wrapped again by the
                // catch below.
                deserialized.Create(filePath);
                _logger.Info("Migration complete.");
                return deserialized;
            }
            catch (Exception ex)
            {
                _logger.Error("Legacy BinaryFormatter deserialization failed.", ex);
                throw new InvalidOperationException("Failed to migrate legacy file '" + filePath + "' from BinaryFormatter.", ex);
            }
        }

        private static NPointSettingsCollection MigrateLegacyJson(string filePath, byte[] buffer)
        {
            _logger.Warn("Detected legacy JSON configuration file. Converting to MessagePack...");

            try
            {
                // Tolerates differing property-name casing, trailing commas and comments in the
                // JSON file.
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip
                };

                LegacyJsonSettingsCollection legacy = System.Text.Json.JsonSerializer.Deserialize<LegacyJsonSettingsCollection>(System.Text.Encoding.UTF8.GetString(buffer).TrimStart('\uFEFF'), options);

                // A file holding just the JSON literal null deserializes to null and is rejected
                // here.
                if (legacy == null)
                {
                    throw new InvalidOperationException("Legacy JSON content deserialized to null.");
                }

                NPointSettingsCollection settings = LegacyJsonSettingsConverter.ToCurrent(legacy);

                _logger.Info($"Legacy JSON conversion success. Component settings entries: {settings.NPointSettings.Count}. Re-saving as MessagePack...");
                // Saves the converted settings as MessagePack over the JSON file.
                settings.Create(filePath);
                _logger.Info("Migration complete.");

                return settings;
            }
            catch (Exception ex)
            {
                _logger.Error("Legacy JSON deserialization failed. The file was left unchanged.", ex);
                throw new InvalidOperationException("Failed to migrate legacy JSON file '" + filePath + "'.", ex);
            }
        }

    }
}
