/*
 * Data shapes for the folders a target reads from and writes to, each with its own list of
 * attachment folders; NPointSettings holds lists of the two data-folder types. Read attachments
 * name a file type to read, while write attachments carry a message count instead. All four are
 * listed in NPointSettingsSerializationBinder, so they can be rebuilt from a BinaryFormatter file
 * as well as from MessagePack, and they hold no logic beyond creating empty lists.
 */
using System;
using System.Collections.Generic;

namespace Solneno.NPoint.Configuration
{
    /// <summary>
    /// File Attachment settings.
    /// </summary>
    [Serializable]
    public class ReadAttachmentFolderSettings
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
    }

    /// <summary>
    /// File settings.
    /// </summary>
    [Serializable]
    public class ReadDataFolderSettings
    {
        /// <summary>
        /// The attachment list starts empty so code such as LegacyJsonSettingsConverter can add
        /// entries to a new folder without a null check.
        /// </summary>
        public ReadDataFolderSettings()
        {
            AttachmentFolderSettings = new List<ReadAttachmentFolderSettings>();
        }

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
        public List<ReadAttachmentFolderSettings> AttachmentFolderSettings { get; set; }
    }

    /// <summary>
    /// File attachment settings.
    /// </summary>
    [Serializable]
    public class WriteAttachmentFolderSettings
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
        /// Maximum number of in-memory messages before they're saved to file.
        /// </summary>
        public int SavingDataOptions { get; set; }
    }

    /// <summary>
    /// File settings.
    /// </summary>
    [Serializable]
    public class WriteDataFolderSettings
    {
        /// <summary>
        /// As with read folders, the attachment list starts empty so converted attachments can be
        /// added straight away.
        /// </summary>
        public WriteDataFolderSettings()
        {
            AttachmentFolderSettings = new List<WriteAttachmentFolderSettings>();
        }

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
        public List<WriteAttachmentFolderSettings> AttachmentFolderSettings { get; set; }
    }
}
