/*
 * Holds one outgoing transaction: the transaction file and its attachments, each read fully into
 * memory, plus the header fields sent with them. Most identity properties write straight through
 * to a single data contract, so the constructor fills that contract and GetXDCString later
 * serializes it. The set methods read a file with timed retries and record both the wire entry and
 * its local path together. The moved methods keep those local paths current after the reader
 * relocates the files to a backup or bad-transaction folder.
 */
using log4net;
using Solneno.B2BService;
using Solneno.NPoint.Configuration;
using Solneno.Util;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;

namespace NPoint.Reader
{
    internal class NPointOutputItem
    {
        /// <summary>
        /// Starts empty; every write-through property below stores its value here, not in a field
        /// of its own, so the serialized header always matches the properties.
        /// </summary>
        private readonly XmlDataContract _xdc = new XmlDataContract(null, null, null, null, null, false);

        public string Session {
            get { return _xdc.Session; }
            private set { _xdc.Session = value; }
        }
        public string SourceID {
            get { return _xdc.SenderID; }
            private set { _xdc.SenderID = value; }
        }
        public string TargetID {
            get { return _xdc.RecieverID; }
            private set { _xdc.RecieverID = value; }
        }
        /// <summary>
        /// Kept outside the contract; the encrypted ID is the key the reader uses to look the site
        /// up again when it moves files.
        /// </summary>
        public string LocalSiteID { get; private set; }
        public string LocalSiteIDEncrypted { get; private set; }
        public string TransactionID {
            get { return _xdc.TransactionID; }
            private set { _xdc.TransactionID = value; }
        }
        public string TransactionType {
            get { return _xdc.TransactionType; }
            private set { _xdc.TransactionType = value; }
        }
        public string CertificatePassword {
            get { return _xdc.CertificatePassword; }
            private set { _xdc.CertificatePassword = value; }
        }
        public string CertificateUsername {
            get { return _xdc.CertificateUserName; }
            private set { _xdc.CertificateUserName = value; }
        }
        public bool UserControlSigning {
            get { return _xdc.UserControlSigning; }
            private set { _xdc.UserControlSigning = value; }
        }
        public RemoteFileInfo TransactionFile { get; private set; }
        /// <summary>
        /// Filled together with AttachmentFilesLocalPath, so the same index in both lists refers to
        /// the same file.
        /// </summary>
        public List<RemoteFileInfo> AttachmentFiles { get; private set; }

        /// <summary>
        /// Full path on disk, needed to move the file later, because the wire entry built on read
        /// holds only the file name.
        /// </summary>
        public string TransactionFileLocalPath { get; private set; }
        public List<string> AttachmentFilesLocalPath { get; private set; }
        public int FirstStageResends { get; set; }
        public int SecondStageResends { get; set; }
        public DateTime LastSendTime { get; set; }

        /// <summary>
        /// Each item gets a fresh GUID as its transaction ID, so every retry of one item sends the
        /// same ID, while each file read into a new item gets a new one.
        /// </summary>
        public NPointOutputItem(NPointSettings site, string session, string transactionType)
        {
            Session = session;
            SourceID = site.SolnenoSettingsSourceSiteID;
            TargetID = site.TargetID;
            LocalSiteID = site.NPointSettingsID;
            LocalSiteIDEncrypted = site.IDEncrypted;
            TransactionID = Guid.NewGuid().ToString();
            TransactionType = transactionType;
            AttachmentFiles = new List<RemoteFileInfo>();
            AttachmentFilesLocalPath = new List<string>();
            FirstStageResends = 0;
            SecondStageResends = 0;
        }

        /// <summary>
        /// Encoding is stored on the entry only after a successful read; on failure the transaction
        /// file stays unset and error holds the message from the last attempt.
        /// </summary>
        public bool SetTransactionFile(string filePath, string encoding, ref string error)
        {
            RemoteFileInfo fileInfo = new RemoteFileInfo();
            if (CreateFileInfoBusyWait(filePath, ref fileInfo, ref error))
            {
                fileInfo.Encoding = encoding;

                TransactionFileLocalPath = filePath;
                TransactionFile = fileInfo;

                return true;
            }

            return false;
        }
        /// <summary>
        /// Appends to both attachment lists together; a failed read leaves both lists untouched.
        /// </summary>
        public bool SetAttachmentFile(string filePath, string encoding, ref string error)
        {
            RemoteFileInfo fileInfo = new RemoteFileInfo();
            if (CreateFileInfoBusyWait(filePath, ref fileInfo, ref error))
            {
                fileInfo.Encoding = encoding;

                AttachmentFiles.Add(fileInfo);
                AttachmentFilesLocalPath.Add(filePath);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries the read up to the configured retry count and sleeps the configured interval after
        /// each failure, including the last one. With 3 retries and 5 seconds this means up to
        /// three reads and 15 seconds of waiting before false is returned; a retry count of zero
        /// returns false without reading at all.
        /// </summary>
        private bool CreateFileInfoBusyWait(string filePath, ref RemoteFileInfo fileInfo, ref string error)
        {
            int retryInterval = int.Parse(ConfigurationManager.AppSettings["File read retry interval seconds"]) * 1000; // seconds to milliseconds
            int busyWaitRetries = int.Parse(ConfigurationManager.AppSettings["File read retries"]);

            for (int i = 0; i < busyWaitRetries; i++)
            {
                if (!CreateFileInfo(filePath, ref fileInfo, ref error))
                {
                    try
                    {
                        Thread.Sleep(retryInterval);
                    }
                    catch (ThreadInterruptedException)
                    {
                        error = "Thread interrupted in busy-wait file read, exiting sleep mode";
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the whole file into memory in one call; fileInfo is replaced only on success, and
        /// on failure error gets the path, the message and the stack trace.
        /// </summary>
        private bool CreateFileInfo(string filePath, ref RemoteFileInfo fileInfo, ref string error)
        {
            byte[] fileData;
            try
            {
                // A FileStream opened with read access and no share argument allows other readers
                // only, so a file still open for writing elsewhere fails to open here and leads to
                // another busy-wait attempt.
                using (BinaryReader reader = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                {
                    fileData = reader.ReadBytes((int)reader.BaseStream.Length);
                }

                fileInfo = new RemoteFileInfo();
                fileInfo.FileBuffer = fileData;
                fileInfo.FileName = Path.GetFileName(filePath);
            }
            catch (Exception e)
            {
                error = $"Error creating file info from path {filePath}{Environment.NewLine}{e.Message}{Environment.NewLine}{e.StackTrace}";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called after the reader has moved the transaction file. It does nothing when no
        /// transaction file was ever set, and it throws when newPath is missing, which the caller's
        /// catch reports as a failed move.
        /// </summary>
        public void TransactionFileMoved(string newPath)
        {
            if (TransactionFile == null) { return; }
            if (File.Exists(newPath))
            {
                TransactionFileLocalPath = newPath;
                TransactionFile.FileName = Path.GetFileName(newPath);
            }
            else
            {
                throw new Exception("The given transaction file path doesn't exist");
            }
        }
        /// <summary>
        /// Throws first if newPath does not exist. Otherwise it replaces the first local path equal
        /// to oldPath and renames every wire entry whose name equals oldPath; an unknown oldPath
        /// changes neither list.
        /// </summary>
        public void AttachmentFileMoved(string oldPath, string newPath)
        {
            if (!File.Exists(newPath)) { throw new Exception("The given attachment file path doesn't exist"); }
            int movedIndex = AttachmentFilesLocalPath.IndexOf(oldPath);
            if (movedIndex >= 0)
            {
                AttachmentFilesLocalPath[movedIndex] = newPath;
            }
            foreach (RemoteFileInfo file in AttachmentFiles)
            {
                if (file.FileName == oldPath)
                {
                    file.FileName = newPath;
                }
            }
        }

        /// <summary>
        /// Serializes the header contract filled by the properties; the reader sends this string
        /// together with the file entries on every attempt.
        /// </summary>
        public string GetXDCString()
        {
            return _xdc.ToXDCString();
        }
    }
}
