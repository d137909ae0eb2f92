/*
 * Holds the whole settings file: global timing, e-mail, path and component values plus a
 * dictionary of per-target NPointSettings, written and read as MessagePack with the contractless
 * resolver. Read goes through NPointSettingsDeserializer, which may first convert an older file.
 * It then fills missing encrypted ids, resolves the reader and writer executables starting from
 * the calling assembly's folder, and replaces non-positive intervals with defaults. Update
 * re-reads the file, overlays only the executable paths and configuration version and writes it
 * back, and CrreateOrUpdate picks between Update and Create by whether the file exists.
 * NPointSettingsSerializationBinder limits a BinaryFormatter stream to the settings types.
 */
using MessagePack;
using MessagePack.Resolvers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Solneno.NPoint.Configuration
{
    /// <summary>
    /// The Serializable attribute lets the BinaryFormatter path in NPointSettingsDeserializer
    /// rebuild this type from older files.
    /// </summary>
    [Serializable]
    public class NPointSettingsCollection
    {
        /// <summary>
        /// Must match the constant in NPointSettings and LegacyJsonSettingsConverter, because ids
        /// encrypted in one of them are decrypted in the others.
        /// </summary>
        private const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// Single shared MessagePack options, reused for every <see cref="MessagePackSerializer"/>
        /// call in this type.
        /// </summary>
        private static readonly MessagePackSerializerOptions SerializerOptions = ContractlessStandardResolver.Options;

        private string _encryptedComponentId;

        /// <summary>
        /// A new instance always has a non-null settings dictionary and starts unregistered.
        /// </summary>
        public NPointSettingsCollection()
        {
            NPointSettings = new Dictionary<string, NPointSettings>();

            Registered = false;

            _encryptedSMTPPassword = string.Empty;
        }

        /// <summary>
        /// Encrypted NPoint Component Id.
        /// </summary>
        public string NPointComponentIDEncrypted
        {
            get
            {
                if (!string.IsNullOrEmpty(_encryptedComponentId))
                {
                    return _encryptedComponentId;
                }
                else
                {
                    return String.Empty;
                }
            }

            set
            {
                // A null or empty value is stored as given; the comparison below then finds it
                // equal and skips encryption. A non-empty value is encrypted unless it equals the
                // text already held, so assigning the current ciphertext back leaves it unchanged
                // instead of encrypting it twice.
                if (string.IsNullOrEmpty(value))
                {
                    _encryptedComponentId = value;
                }

                if (_encryptedComponentId != value)
                {
                    _encryptedComponentId = new Cryptographer().Encrypt(value, EncryptionKey);
                }

            }
        }

        /// <summary>
        /// NPoint component Id.
        /// </summary>
        public string NPointComponentID { get; set; }

        /// <summary>
        /// NPoint Component Id.
        /// </summary>
        public string ComponentID
        {
            get
            {
                // Without stored ciphertext the plaintext NPointComponentID is returned, which may
                // be null.
                if (String.IsNullOrEmpty(NPointComponentIDEncrypted)){
                    return NPointComponentID;
                }

                return new Cryptographer().Decrypt(NPointComponentIDEncrypted, EncryptionKey);
            }
            set
            {
                // An empty value is ignored, so this setter can never clear a stored id; a
                // non-empty one goes through NPointComponentIDEncrypted, which encrypts it.
                if (!string.IsNullOrEmpty(value))
                {
                    NPointComponentIDEncrypted = value;
                }
            }
        }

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
        /// <summary>
        /// Read replaces any value below 1 with 7.
        /// </summary>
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

        private string _encryptedSMTPPassword;
        /// <summary>
        /// Encrypted SMTP Server password
        /// </summary>
        public string SMTPServerPasswordEncrypted
        {
            get
            {
                if (!string.IsNullOrEmpty(_encryptedSMTPPassword))
                {
                    return _encryptedSMTPPassword;
                }
                else
                {
                    return String.Empty;
                }
            }
            set
            {
                _encryptedSMTPPassword = value;
            }
        }

        /// <summary>
        /// Decrypted SMTP Server password
        /// </summary>
        public string SMTPServerPassword
        {
            get
            {
                return new Cryptographer().Decrypt(_encryptedSMTPPassword, EncryptionKey);
            }
        }

        /// <summary>
        /// Email recipients separated with ";".
        /// </summary>
        public string ErrorEmailRecipientList { get; set; }
        /// <summary>
        /// NPoint service to be used.
        /// </summary>
        public string NPointServiceUrl { get; set; }

        /// <summary>
        /// Defines which environment is used - test, staging, review, live.
        /// </summary>
        public string Environment { get; set; }

        /// <summary>
        /// Component specific information.
        /// </summary>
        public Dictionary<string, NPointSettings> NPointSettings { get; set; }

        /// <summary>
        /// Creates the file in the specified path.
        /// </summary>
        /// <param name="filePath">
        /// The path for the new configuration file.
        /// Must include the full path and file name with extension.
        /// </param>
        /// <exception cref="InvalidOperationException">Thrown when there's an error during file creation or writing.</exception>
        public void Create(string filePath)
        {
            // The whole object is serialized through its public members. Any failure in
            // serializing, creating the folder or writing is rethrown as InvalidOperationException
            // naming the path, with the original as inner exception.
            try
            {
                byte[] sourceBytes = MessagePackSerializer.Serialize(this, SerializerOptions);
                
                // Ensure directory exists
                string directory = Path.GetDirectoryName(filePath);
                // A bare file name has an empty directory part, so nothing is created and the file
                // lands relative to the current directory.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                // Replaces any existing file completely; no earlier content is merged.
                File.WriteAllBytes(filePath, sourceBytes);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to create configuration file at {filePath}", ex);
            }
        }

        /// <summary>
        /// Creates or updates the file in the specified path.
        /// </summary>
        /// <param name="filePath">
        /// The path for the new configuration file. 
        /// Must include the full path and file name with extension.
        /// </param>
        public static void Create(string filePath, NPointSettingsCollection settings)
        {
            // Same steps as the instance Create, but for a given instance; Update uses it to save
            // the copy it re-read from disk.
            try
            {
                byte[] sourceBytes = MessagePackSerializer.Serialize(settings, SerializerOptions);

                // Ensure directory exists
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllBytes(filePath, sourceBytes);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to create configuration file at {filePath}", ex);
            }
        }

        /// <summary>
        /// Creates or updates the file in the specified path.
        /// </summary>
        /// <param name="filePath">
        /// The path for the new configuration file. 
        /// Must include the full path and file name with extension.
        /// </param>
        public void CrreateOrUpdate(string filePath)
        {
            // Chooses by file existence alone, so an existing but unreadable file makes Update
            // throw rather than falling back to Create.
            if (File.Exists(filePath))
            {
                Update(filePath);
            }
            else
            {
                Create(filePath);
            }
        }

        /// <summary>
        /// Updates the existing file with new values.
        /// </summary>
        /// <param name="filePath">
        /// The path for the existing configuration file.
        /// Must include the full path and file name with extension.
        /// </param>
        /// <exception cref="FileNotFoundException">Thrown when the specified file does not exist.</exception>
        public void Update(string filePath)
        {
            // Going through Read means any format conversion, the resolved executable and folder
            // paths and the interval defaults are all written back as well.
            NPointSettingsCollection settings = Read(filePath);

            // Only these four values come from this instance; every other field of this instance
            // is not saved by Update.
            settings.ReaderExePath = ReaderExePath;
            settings.WriterExePath = WriterExePath;
            settings.UpdaterExePath = UpdaterExePath;
            settings.ConfigurationVersion = ConfigurationVersion;

            // When the file holds a plaintext component id, it and every entry's ids are
            // re-encrypted from their plaintext values before saving.
            if (!string.IsNullOrEmpty(settings.NPointComponentID))
            {
                // The property setter encrypts the plaintext id assigned here.
                settings.NPointComponentIDEncrypted = settings.NPointComponentID;

                foreach (var setting in settings.NPointSettings)
                {
                    // Overwrites the encrypted ids Read filled in; the dictionary keys of the
                    // entries stay as they were.
                    setting.Value.IDEncrypted = new Cryptographer().Encrypt(setting.Value.ID, EncryptionKey);
                    setting.Value.SourceSiteIDEncrypted = new Cryptographer().Encrypt(setting.Value.SourceSiteID, EncryptionKey);
                }
            }

            // Writes the re-read copy, not this instance.
            Create(filePath, settings);
        }

        /// <summary>
        /// Reads the data from the specified file path.
        /// </summary>
        public static NPointSettingsCollection Read(string filePath)
        {
            // Throws when the path is empty or the file is missing, and may rewrite the file as
            // MessagePack when it holds an older format.
            NPointSettingsCollection deserializedInfo = NPointConfiguration.NPointSettingsDeserializer.Deserialize(filePath);

            // A MessagePack file holding nil deserializes to null, which is rejected here.
            if (deserializedInfo == null)
            {
                throw new InvalidOperationException("Failed to deserialize configuration from " + filePath);
            }

            foreach (var setting in deserializedInfo.NPointSettings)
            {
                // NPointSettingsID returns the plaintext ID when no ciphertext is stored, so a
                // missing encrypted id is filled from the plaintext one.
                if (String.IsNullOrEmpty(setting.Value.IDEncrypted))
                {
                    setting.Value.IDEncrypted = new Cryptographer().Encrypt(setting.Value.NPointSettingsID, EncryptionKey);
                }

                if (String.IsNullOrEmpty(setting.Value.SourceSiteIDEncrypted))
                {
                    setting.Value.SourceSiteIDEncrypted = new Cryptographer().Encrypt(setting.Value.SolnenoSettingsSourceSiteID, EncryptionKey);
                }
            }

            //obtain the manager folder if the exe files are not specified
            string managerFolder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);

            // In a local dev checkout the Manager folder does not sit next to NPointReader/NPointWriter.
            // Resolve the project bin paths relative to the checkout so the executables are found.
            string[] readerDevPaths = GetDevExePaths(managerFolder, "NPointReader", "NPointReader.exe");
            // Returns up to four build-output candidates, or none when no ancestor folder contains
            // an NPointReader or NPointWriter project folder.
            string[] writerDevPaths = GetDevExePaths(managerFolder, "NPointWriter", "NPointWriter.exe");

            // Sibling layout: NPointReader and NPointWriter folders beside the Manager folder.
            string projectRelativeReader = Path.Combine(managerFolder, "..", "NPointReader", "NPointReader.exe");
            // The ".." segment is left unresolved; File.Exists resolves it when the candidate is
            // probed.
            string projectRelativeWriter = Path.Combine(managerFolder, "..", "NPointWriter", "NPointWriter.exe");

            // Candidates are tried in order: the stored executable path, the same file beside the
            // manager folder, the sibling project folder, then the build outputs. For example,
            // with a stored path that no longer exists and C:\NPoint\Manager\NPointWriter.exe
            // present, that second candidate wins.
            deserializedInfo.WriterFolderPath = GetDirectoryName(GetFirstExistsPath(
                new[] { deserializedInfo.WriterExePath, Path.Combine(managerFolder, "NPointWriter.exe"), projectRelativeWriter },
                writerDevPaths));

            deserializedInfo.ReaderFolderPath = GetDirectoryName(GetFirstExistsPath(
                new[] { deserializedInfo.ReaderExePath, Path.Combine(managerFolder, "NPointReader.exe"), projectRelativeReader },
                readerDevPaths));

            // The manager folder is always replaced by the calling assembly's folder, whatever the
            // file stored.
            deserializedInfo.ManagerFolder = managerFolder;

            // Runs the same search as for the folder above, so the executable path and its folder
            // always agree.
            deserializedInfo.WriterExePath = GetFirstExistsPath(
                new[] { deserializedInfo.WriterExePath, Path.Combine(managerFolder, "NPointWriter.exe"), projectRelativeWriter },
                writerDevPaths);

            deserializedInfo.ReaderExePath = GetFirstExistsPath(
                new[] { deserializedInfo.ReaderExePath, Path.Combine(managerFolder, "NPointReader.exe"), projectRelativeReader },
                readerDevPaths);

            // A manager folder of C:\NPoint\Manager gives C:\NPoint\Manager\Update.
            deserializedInfo.UpdateFolder = Path.Combine(deserializedInfo.ManagerFolder, "Update");

            // Zero or negative values, including the default 0 of a missing field, become 7 days.
            if (deserializedInfo.DaysToSaveBackup < 1)
            {
                deserializedInfo.DaysToSaveBackup = 7;
            }

            if (deserializedInfo.ReaderInterval < 1)
            {
                // 60000 milliseconds is one minute between reads; the writer below gets the same
                // default.
                deserializedInfo.ReaderInterval = 60000;
            }

            if (deserializedInfo.WriterInterval < 1)
            {
                deserializedInfo.WriterInterval = 60000;
            }

            return deserializedInfo;
        }

        public NPointSettings this[string ID]
        {
            get            
            {
                // A key not found directly is decrypted and the result is used as the key; when
                // that is also absent the dictionary indexer throws KeyNotFoundException.
                if (!NPointSettings.ContainsKey(ID)  )
                {
                    string decryptedId = new Cryptographer().Decrypt(ID, EncryptionKey);
                    return NPointSettings[decryptedId];
                }                
                else
                {
                    return NPointSettings[ID];
                }                
            }
        }

        /// <summary>
        /// Folder of a found executable; null when none was found, on .NET Framework (Mono) too,
        /// where Path.GetDirectoryName throws for an empty path.
        /// </summary>
        private static string GetDirectoryName(string path)
        {
            return string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Returns the first path that exists as a file, in the given order, or an empty string
        /// when none does.
        /// </summary>
        private static string GetFirstExistsPath(params string[] paths)
        {
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// First existing path from the primary, then the secondary candidates, skipping empty strings.
        /// </summary>
        private static string GetFirstExistsPath(string[] primary, string[] secondary)
        {
            foreach (string path in primary)
            {
                // Null and empty candidates are skipped, so an unset stored executable path simply
                // falls through to the next candidate.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }

            foreach (string path in secondary)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }

            // An empty result leaves the caller's executable path empty.
            return string.Empty;
        }

        /// <summary>
        /// Up-tree candidate paths for a project executable in a local dev checkout.
        /// Walks up from startDir until a folder contains the project folder, probing common bin layouts.
        /// </summary>
        private static string[] GetDevExePaths(string startDir, string projectName, string exeName)
        {
            // A null or empty start folder yields no candidates instead of failing in the
            // DirectoryInfo constructor.
            if (string.IsNullOrEmpty(startDir))
            {
                return Array.Empty<string>();
            }

            // Checks the start folder first, then each parent up to the root, and stops at the
            // first one holding a folder named after the project. For example, from
            // C:\repo\NPointManager\bin\Debug\net8.0 it climbs to C:\repo, which holds
            // NPointReader, and returns C:\repo\NPointReader\bin\Debug\net8.0\NPointReader.exe
            // first.
            for (DirectoryInfo current = new DirectoryInfo(startDir); current != null; current = current.Parent)
            {
                string repoRoot = current.FullName;
                string projectDir = Path.Combine(repoRoot, projectName);
                if (!Directory.Exists(projectDir))
                {
                    continue;
                }

                // Prefer the built outputs; include Debug and Release plus the conventional TFM set.
                List<string> candidates = new List<string>();
                // The order of these loops sets the probe order: Debug net8.0, Debug
                // net8.0-windows, Release net8.0, Release net8.0-windows.
                string[] configurations = { "Debug", "Release" };
                string[] frameworks = { "net8.0", "net8.0-windows" };
                foreach (string configuration in configurations)
                {
                    foreach (string framework in frameworks)
                    {
                        candidates.Add(Path.Combine(projectDir, "bin", configuration, framework, exeName));
                    }
                }

                return candidates.ToArray();
            }

            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// A custom serialization binder to maintain backwards compatibility
    /// with configurations during the deserialization process.
    /// </summary>
    public class NPointSettingsSerializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Maps the two settings type names onto the types in this assembly, whatever assembly name
        /// the stream records, and rejects every type outside the settings graph with a
        /// SerializationException.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type deserializeType = null;
            // The collection is tested first, because its name also starts with the NPointSettings
            // prefix and would otherwise bind to the wrong type.
            if (typeName.StartsWith("Solneno.NPoint.Configuration.NPointSettingsCollection"))
            {
                deserializeType = typeof(NPointSettingsCollection);
            }
            else if (typeName.StartsWith("Solneno.NPoint.Configuration.NPointSettings"))
            {
                deserializeType = typeof(NPointSettings);
            }
            else
            {
                // Generic collections and primitives arrive here under their own names; an
                // unresolvable name gives null, which the check below rejects.
                deserializeType = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            }

            if (!IsSettingsFileType(deserializeType))
            {
                throw new System.Runtime.Serialization.SerializationException(
                    String.Format("Type '{0}, {1}' is not expected in a settings file.", typeName, assemblyName));
            }

            return deserializeType;
        }

        /// <summary>
        /// The only classes a settings file may contain; any other class name makes deserialization
        /// fail.
        /// </summary>
        private static readonly HashSet<Type> SettingsFileTypes = new HashSet<Type>
        {
            typeof(NPointSettingsCollection),
            typeof(NPointSettings),
            typeof(ReadDataFolderSettings),
            typeof(ReadAttachmentFolderSettings),
            typeof(WriteDataFolderSettings),
            typeof(WriteAttachmentFolderSettings)
        };

        /// <summary>
        /// Types that make up the settings graph: the settings classes, primitives, strings
        /// and the generic collections holding them.
        /// </summary>
        private static bool IsSettingsFileType(Type type)
        {
            // Null, from a name that could not be resolved, is rejected.
            if (type == null)
            {
                return false;
            }

            // An array is accepted when its element type is, checked recursively.
            if (type.IsArray)
            {
                return IsSettingsFileType(type.GetElementType());
            }

            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(TimeSpan) || SettingsFileTypes.Contains(type))
            {
                return true;
            }

            // A serialized Dictionary with string keys carries its comparer, so the runtime type
            // of the default string comparer has to be allowed too, and the generic comparer type
            // it is written as (newer runtimes use another type for the default).
            if (type == EqualityComparer<string>.Default.GetType() ||
                type == typeof(EqualityComparer<string>).Assembly.GetType("System.Collections.Generic.GenericEqualityComparer`1").MakeGenericType(typeof(string)))
            {
                return true;
            }

            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                // List, Dictionary and KeyValuePair are accepted only when every type argument
                // passes the same check, so List<ReadDataFolderSettings> passes while List<object>
                // fails.
                if (definition == typeof(List<>) || definition == typeof(Dictionary<,>) || definition == typeof(KeyValuePair<,>))
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsSettingsFileType(argument))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records both settings types under this assembly's full name, and leaves the type name as
        /// the base implementation set it.
        /// </summary>
        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            base.BindToName(serializedType, out assemblyName, out typeName);

            // This text also occurs in the collection's name, so for the collection both
            // conditions match; both assign the same assembly.
            if (serializedType.ToString().Contains("Solneno.NPoint.Configuration.NPointSettings"))
            {
                assemblyName = typeof(NPointSettings).Assembly.FullName;
            }

            if (serializedType.ToString().Contains("Solneno.NPoint.Configuration.NPointSettingsCollection"))
            {
                assemblyName = typeof(NPointSettingsCollection).Assembly.FullName;
            }
        }
    }
}
