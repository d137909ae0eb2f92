/*
 * Checks the settings file end to end: a collection written by Create comes back from Read with
 * its ids and password decrypted, and CrreateOrUpdate keeps the stored values except those it
 * overlays. Older JSON and BinaryFormatter files are converted and rewritten on their first read,
 * while missing, corrupt or foreign files are refused. Each test instance gets its own temporary
 * folder, which Dispose deletes. The Cryptographer test pins down that encryption is deterministic
 * and that decryption failures yield an empty string.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Solneno;
using Solneno.NPoint.Configuration;
using Xunit;

namespace NPoint.Library.Tests
{
    public class SettingsFileTests : IDisposable
    {
        /// <summary>
        /// Ciphertexts made with this key are decrypted by the settings classes to the plain ids
        /// and password the tests expect, so it has to be the key those classes use.
        /// </summary>
        private const string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "npoint-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Create is called before anything exists under _folder, so it creates the missing
        /// directories itself; the failing-read test makes them by hand.
        /// </summary>
        private string FilePath => Path.Combine(_folder, NPointPaths.ConfigFolderName, NPointPaths.DataBinFileName);

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        private static NPointSettingsCollection NewCollection()
        {
            NPointSettingsCollection collection = new NPointSettingsCollection
            {
                NPointComponentName = "Component",
                ComponentID = "component-1",
                ConfigurationVersion = "3",
                DaysToSaveBackup = 5,
                NPointServiceUrl = "http://localhost:5001/NPointService",
                SMTPServerPasswordEncrypted = new Cryptographer().Encrypt("smtp-secret", Key),
            };
            NPointSettings site = new NPointSettings
            {
                CompanyName = "Company",
                B2BServiceUrl = "http://localhost:5001/B2B",
                IDEncrypted = new Cryptographer().Encrypt("site-1", Key),
                SourceSiteIDEncrypted = new Cryptographer().Encrypt("source-1", Key),
                TargetID = "target-1",
            };
            site.ReadFolderSettings.Add(new ReadDataFolderSettings { FolderPath = "/in", FileTypeToRead = "*.xml" });
            // Sites are keyed by their encrypted id; the indexer later finds this site with a
            // fresh Encrypt of "site-1" only because encryption gives the same text each time.
            collection.NPointSettings[site.IDEncrypted] = site;
            return collection;
        }

        [Fact]
        public void CreateThenReadGivesBackTheValuesWithDecryptedIds()
        {
            NewCollection().Create(FilePath);

            NPointSettingsCollection read = NPointSettingsCollection.Read(FilePath);

            Assert.Equal("Component", read.NPointComponentName);
            Assert.Equal("component-1", read.ComponentID);
            Assert.Equal("smtp-secret", read.SMTPServerPassword);
            Assert.Equal(5, read.DaysToSaveBackup);
            // ReaderInterval is never set in NewCollection, yet 60000 comes back, a default
            // supplied by the settings classes.
            Assert.Equal(60000, read.ReaderInterval);
            NPointSettings site = read[new Cryptographer().Encrypt("site-1", Key)];
            Assert.Equal("site-1", site.NPointSettingsID);
            Assert.Equal("source-1", site.SolnenoSettingsSourceSiteID);
            Assert.Equal("*.xml", Assert.Single(site.ReadFolderSettings).FileTypeToRead);
        }

        [Fact]
        public void UpdateKeepsTheFileValuesAndOverlaysExecutablesAndVersion()
        {
            NewCollection().Create(FilePath);
            NPointSettingsCollection changes = new NPointSettingsCollection
            {
                NPointComponentName = "Not saved",
                ConfigurationVersion = "4",
                UpdaterExePath = "/opt/NPointUpdater.exe",
            };

            // The file keeps "Component" and its one site although the changes carry another name
            // and no sites, while version "4" and UpdaterExePath replace what was stored.
            changes.CrreateOrUpdate(FilePath);

            NPointSettingsCollection read = NPointSettingsCollection.Read(FilePath);
            Assert.Equal("Component", read.NPointComponentName);
            Assert.Equal("4", read.ConfigurationVersion);
            Assert.Equal("/opt/NPointUpdater.exe", read.UpdaterExePath);
            Assert.Single(read.NPointSettings);
        }

        [Fact]
        public void LegacyJsonFileIsConvertedAndSavedAsMessagePack()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The text starts with a byte order mark, spells "componentID" in another case, holds
            // a // comment and a trailing comma, and stores the id, source id and SMTP password in
            // plain text.
            File.WriteAllText(FilePath, "\uFEFF{ \"componentID\": \"component-1\", \"NPointComponentName\": \"Old\", \"SMTPServerPassword\": \"old-secret\", // comment\n" +
                "\"NPointSettings\": { \"k\": { \"ID\": \"site-1\", \"SourceSiteID\": \"source-1\", " +
                "\"WriteFolderSettings\": [ { \"FolderPath\": \"/out\", \"Session\": \"default\", \"AttachmentFolderSettings\": [ { \"SavingDataOptions\": 1 } ] } ] } }, }");

            NPointSettingsCollection read = NPointSettingsCollection.Read(FilePath);

            // After reading, the file no longer starts with '{', so Read rewrote it in its current
            // format; the repeated Read at the end parses that rewrite.
            Assert.NotEqual((byte)'{', File.ReadAllBytes(FilePath)[0]);
            Assert.Equal("Old", read.NPointComponentName);
            Assert.Equal("component-1", read.ComponentID);
            Assert.Equal("old-secret", read.SMTPServerPassword);
            // The plain "site-1" from the JSON is found under its encrypted form, so conversion
            // encrypts the id used as the key.
            NPointSettings site = read[new Cryptographer().Encrypt("site-1", Key)];
            Assert.Equal("source-1", site.SolnenoSettingsSourceSiteID);
            Assert.Equal(1, site.WriteFolderSettings[0].AttachmentFolderSettings[0].SavingDataOptions);
            Assert.Equal("Old", NPointSettingsCollection.Read(FilePath).NPointComponentName);
        }

#pragma warning disable SYSLIB0011
        /// <summary>
        /// The AppContext switch lets BinaryFormatter run where newer .NET disables it, so the test
        /// can produce files in that older format.
        /// </summary>
        private void WriteBinaryFormatterFile(object graph)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            using (FileStream stream = File.Create(FilePath))
                new BinaryFormatter().Serialize(stream, graph);
        }

        [Fact]
        public void BinaryFormatterFileIsConvertedAndOneWithAForeignTypeIsRefused()
        {
            WriteBinaryFormatterFile(NewCollection());
            Assert.Equal("Component", NPointSettingsCollection.Read(FilePath).NPointComponentName);
            // A BinaryFormatter stream begins with a zero byte, so a different first byte shows
            // that the file was rewritten on read.
            Assert.NotEqual(0, File.ReadAllBytes(FilePath)[0]);

            // A graph of another type is refused: Read wraps the formatter's
            // SerializationException in an InvalidOperationException.
            WriteBinaryFormatterFile(new System.Collections.ArrayList { "payload" });
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => NPointSettingsCollection.Read(FilePath));
            Assert.IsType<System.Runtime.Serialization.SerializationException>(refused.InnerException);
        }
#pragma warning restore SYSLIB0011

        [Fact]
        public void ReadRefusesAMissingFileAndACorruptOne()
        {
            Assert.Throws<FileNotFoundException>(() => NPointSettingsCollection.Read(FilePath));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Bytes that are neither JSON nor a readable settings file raise
            // InvalidOperationException, unlike a missing file, which raises
            // FileNotFoundException.
            File.WriteAllBytes(FilePath, new byte[] { 0xC1, 0x02 });
            Assert.Throws<InvalidOperationException>(() => NPointSettingsCollection.Read(FilePath));
        }

        [Fact]
        public void CryptographerIsDeterministicReversibleAndRejectsForeignText()
        {
            Cryptographer cryptographer = new Cryptographer();
            string cipher = cryptographer.Encrypt("site-1", Key);

            Assert.Equal(cipher, cryptographer.Encrypt("site-1", Key));
            Assert.NotEqual(cipher, cryptographer.Encrypt("site-1", "other key"));
            Assert.Equal("site-1", cryptographer.Decrypt(cipher, Key));
            // Decrypt reports each failure shown here (a wrong key, text that is not a ciphertext,
            // and empty input) by returning an empty string rather than throwing.
            Assert.Equal(string.Empty, cryptographer.Decrypt(cipher, "other key"));
            Assert.Equal(string.Empty, cryptographer.Decrypt("plain text", Key));
            Assert.Equal(string.Empty, cryptographer.Decrypt("abcdabcdabcdabcdabcdabcdabcdabcd", Key));
            Assert.Equal(string.Empty, cryptographer.Decrypt(string.Empty, Key));
        }
    }
}
