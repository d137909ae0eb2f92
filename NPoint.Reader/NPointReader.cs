/*
 * Handles the outgoing side for every configured site: for each read folder it lists the matching
 * transaction files, builds an output item with its matching attachments, and sends it to the
 * site's B2B service with retries. A successful send moves the transaction and its attachments
 * into a per-day backup folder, and running out of attempts moves them into the bad-transaction
 * folder. Items that cannot be read are reported and left where they are. The shutdown flag is
 * checked between sites, between files and after every retry sleep, so a shutdown request ends the
 * work at the next of these points.
 */
using log4net;
using Solneno.NPoint.Configuration;
using NPoint.Communication;
using Solneno.NPoint.ErrorMessaging;
using NPoint.ModuleInterface;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;

namespace NPoint.Reader
{
    internal class NPointReader : NPointModuleBase
    {
        /// <summary>
        /// Both roots are fixed beside the executing assembly when the reader is constructed; only
        /// the backup root gets a dated subfolder.
        /// </summary>
        private readonly string _backupFolder;
        private readonly string _badTransactionFolder;

        public NPointReader(NPointSettingsCollection settings, ErrorMessagingEngine errorMessaging) : base(settings, errorMessaging)
        {
            _logger = LogManager.GetLogger("ReaderLog");
            _logger.Info("Initializing reader...");

            _backupFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), TransactionBackupFolder);
            _badTransactionFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BadTransactionFolder);

            _requiredRights = FileSystemRights.Read;
        }

        protected override void SetProcessInterval()
        {
            _processInterval = _settings.ReaderInterval;
        }

        /// <summary>
        /// Sites are handled one after another in key enumeration order; a shutdown noticed after a
        /// site skips all remaining sites.
        /// </summary>
        protected override void ProcessAllTransactions()
        {
            _logger.Info("Start handling all output");
            foreach (string siteID in _settings.NPointSettings.Keys)
            {
                NPointSettings site = _settings.NPointSettings[siteID];
                
                HandleSite(site);
                if (_shutDown) { return; }
            }
        }

        private void HandleSite(NPointSettings nPointSettings)
        {
            _logger.Info($"Reading files for company {nPointSettings.CompanyName} site {nPointSettings.ComponentName}");

            foreach (ReadDataFolderSettings folderSettings in nPointSettings.ReadFolderSettings)
            {
                _logger.Info($"Reading transaction out folder {folderSettings.FolderPath}");
                string[] files;
                try
                {
                    // FileTypeToRead is used directly as the search pattern. If the folder cannot
                    // be listed, the error is reported and the next read folder is tried.
                    files = Directory.GetFiles(folderSettings.FolderPath, folderSettings.FileTypeToRead);
                    ReportSuccess(OperationType.File, folderSettings.FolderPath, $"Successfully read transaction out folder {folderSettings.FolderPath}");
                }
                catch (Exception e)
                {
                    string errorMessage = $"NPointReader failed reading transaction out folder {folderSettings.FolderPath}{Environment.NewLine}Error: {e.Message}";
                    _logger.Error(errorMessage, e);
                    ReportError(OperationType.File, folderSettings.FolderPath, errorMessage, "HandleSite", nPointSettings.SolnenoSettingsSourceSiteID, nPointSettings.TargetID, string.Empty, nPointSettings.B2BServiceUrl, e);
                    continue;
                }

                foreach (string filePath in files)
                {
                    // Checked before each file, so the current file's send cycle finishes before
                    // the loop stops; inside the retries the flag is checked after each sleep.
                    if (_shutDown) { return; }
                    NPointOutputItem outItem = InitOutFile(nPointSettings, folderSettings.Session, filePath, folderSettings.AttachmentFolderSettings, folderSettings.TransactionType, folderSettings.Encoding);
                    // A null item means a read failed and was already reported; the file stays in
                    // the folder and nothing is sent.
                    if (outItem != null) { SendTransactionWithRetry(outItem, nPointSettings); }
                }
            }
        }

        /// <summary>
        /// Builds the item in two stages: first the transaction file must be read, then every
        /// matching attachment. Any failure returns null, so nothing is sent and no file is moved.
        /// </summary>
        private NPointOutputItem InitOutFile(NPointSettings site, string session, string filePath, List<ReadAttachmentFolderSettings> attachmentFolders, string transactionType, string encoding)
        {
            _logger.Info($"Initializing outgoing transaction file {filePath} transaction type: {transactionType} encoding: {encoding}");
            string error = string.Empty;
            NPointOutputItem outItem = new NPointOutputItem(site, session, transactionType);
            if (!outItem.SetTransactionFile(filePath, encoding, ref error))
            {
                error = $"NPointReader failed reading transaction file {filePath} for site {site.ComponentName} session {session}{Environment.NewLine}Error: {error}";
                _logger.Error(error);
                ReportError(OperationType.File, filePath, error, "InitOutFile", site.SolnenoSettingsSourceSiteID, site.TargetID, outItem.TransactionID, site.B2BServiceUrl, null);
                return null;
            }
            _logger.Info($"Transaction file read successful");
            ReportSuccess(OperationType.File, filePath, string.Empty);

            try
            {
                // An exception raised while looking up attachments is only logged, not reported,
                // and the file is skipped.
                if (attachmentFolders.Count > 0)
                {
                    if (!AddAttachmentsToOutFile(site, attachmentFolders, outItem, Path.GetFileNameWithoutExtension(filePath)))
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error while looking for attachments for file {e}. File will be skipped");
                return null;
            }

            return outItem;
        }

        /// <summary>
        /// An attachment folder that cannot be listed is reported and skipped, so the transaction
        /// may still go out without those attachments. An attachment file that cannot be read
        /// aborts the whole item.
        /// </summary>
        private bool AddAttachmentsToOutFile(NPointSettings site, List<ReadAttachmentFolderSettings> attachmentFolders, NPointOutputItem outItem,
                                           string transactionFileName)
        {
            //find appropriate attachment files
            foreach (ReadAttachmentFolderSettings attFolderSettings in attachmentFolders)
            {
                string[] files;
                try
                {
                    // With transaction file order1.xml and FileTypeToRead pdf, the pattern is
                    // order1.pdf; a wildcard type such as * gives order1.* and can add several
                    // files from one folder.
                    files = Directory.GetFiles(attFolderSettings.FolderPath, transactionFileName + "." + attFolderSettings.FileTypeToRead); //matching attachment for transaction file
                }
                catch (Exception e)
                {
                    string errorMessage = $"NPointReader failed reading attachment folder {attFolderSettings.FolderPath}{Environment.NewLine}Error: {e.Message}";
                    _logger.Error(errorMessage, e);
                    ReportError(OperationType.File, attFolderSettings.FolderPath, errorMessage, "AddAttachmentsToOutFile", site.SolnenoSettingsSourceSiteID, site.TargetID, outItem.TransactionID, site.B2BServiceUrl, e);
                    continue;
                }

                foreach (string attPath in files)
                {
                    if (!ReadAndAddAttachmentFile(site, outItem, attPath, attFolderSettings.Encoding))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps one attachment read with reporting; false tells the caller to drop the whole item.
        /// </summary>
        private bool ReadAndAddAttachmentFile(NPointSettings site, NPointOutputItem outItem, string attFilePath, string encoding)
        {
            string error = string.Empty;
            _logger.Info($"Reading attachment file {attFilePath}");
            if (!outItem.SetAttachmentFile(attFilePath, encoding, ref error))
            {
                error = $"NPointReader failed reading attachment file {attFilePath} for site {site.ComponentName} session {outItem.Session}{Environment.NewLine}Error: {error}";
                _logger.Error(error);
                ReportError(OperationType.File, attFilePath, error, "ReadAndAddAttachmentFile", outItem.SourceID, outItem.TargetID, outItem.TransactionID, site.B2BServiceUrl, null);
                return false;
            }
            // A successful read can still leave a message, set when the wait between read attempts
            // is interrupted; it is logged as information only.
            if (error != string.Empty) { _logger.Info(error); }
            ReportSuccess(OperationType.File, attFilePath, string.Empty);
            return true;
        }

        /// <summary>
        /// Keeps sending the same item until the server accepts it, counting exceptions and
        /// server-side failures separately against the same configured attempt limit. With a limit
        /// of 3 and a server that always rejects, the item is sent three times with two waits in
        /// between and then moved to the bad-transaction folder; a limit of 1 or less moves it
        /// after the first failure. Because the two counters are independent, a mix of exceptions
        /// and rejections allows more sends than the limit. A success needs no move here, because
        /// SendTransaction has already backed up the files.
        /// </summary>
        private void SendTransactionWithRetry(NPointOutputItem outItem, NPointSettings site)
        {
            bool success, exception;
            int failRetries = 0;
            int exceptionRetries = 0;

            do
            {
                SendTransaction(outItem, site.B2BServiceUrl, out success, out exception);
                // An exception means the call itself failed, as opposed to the server answering
                // with a failure, so the exception interval is used for the wait.
                if (exception)
                {
                    exceptionRetries++;
                    if (exceptionRetries >= AppConfigSettings.SendFailResendAttempts)
                    {
                        MoveToBadTransaction(outItem);
                        return;
                    }
                    _logger.Info($"Will sleep for {TimeSpan.FromMilliseconds(AppConfigSettings.SendExceptionResendInterval).ToString("c")} and retry");
                    SleepWaitInterrupt(AppConfigSettings.SendExceptionResendInterval);
                    // A shutdown during the wait returns without moving the files, so they stay in
                    // the read folder.
                    if (_shutDown) { return; }
                    continue;
                }

                if (!success)
                {
                    failRetries++;
                    if (failRetries >= AppConfigSettings.SendFailResendAttempts)
                    {
                        MoveToBadTransaction(outItem);
                        return;
                    }

                    _logger.Info($"Will sleep for {TimeSpan.FromMilliseconds(AppConfigSettings.SendFailResendInterval).ToString("c")} and retry");
                    SleepWaitInterrupt(AppConfigSettings.SendFailResendInterval);
                    if (_shutDown) { return; }
                    _logger.Info($"Retry no. {failRetries}");
                    continue;
                }

            } while (!success);
        }

        /// <summary>
        /// Opens a new client for each attempt, with chunking limits read from config or taken from
        /// built-in defaults. A true result reports success and moves the files to backup inside
        /// this call. A false result means the server answered with a failure, and its response
        /// text is reported. The network is reported healthy whenever the call returns, whatever
        /// the answer; only an exception sets the exception flag.
        /// </summary>
        private void SendTransaction(NPointOutputItem outItem, string b2bUrl, out bool success, out bool exception)
        {
            _logger.Info($"Sending transaction {outItem.TransactionID} for site {outItem.SourceID} session {outItem.Session}");
            string serverResponse = string.Empty;
            using (B2BHttpClient wsClient = new B2BHttpClient(b2bUrl,
                null,
                ReadInt("B2B chunk size bytes", B2BHttpClient.DefaultChunkSize),
                ReadLong("B2B chunk threshold bytes", B2BHttpClient.DefaultChunkThreshold),
                ReadLong("B2B streaming max received message size bytes", B2BHttpClient.DefaultStreamingMaxReceivedMessageSize)))
            {
                try
                {
                    success = wsClient.SetTransaction(outItem.GetXDCString(), outItem.TransactionFile, outItem.AttachmentFiles.ToArray(), ref serverResponse);
                    if (success)
                    {
                        _logger.Info($"Transaction {outItem.TransactionID} send successful. Server processing succeeded");
                        ReportSuccess(OperationType.Stream, outItem.SourceID, string.Empty);
                        MoveToBackupFolder(outItem);
                    }
                    else
                    {
                        serverResponse = $"Transaction {outItem.TransactionID} send successful. Server processing failed with error: {serverResponse}";
                        _logger.Error(serverResponse);
                        ReportError(OperationType.Stream, outItem.SourceID, serverResponse, "SendTransaction", outItem.SourceID, outItem.TargetID, outItem.TransactionID, b2bUrl, null);
                    }
                    ReportSuccess(OperationType.Network, b2bUrl, string.Empty);
                    exception = false;
                }
                catch (Exception e)
                {
                    serverResponse = $"NPointReader encountered an exception while sending transaction ID {outItem.TransactionID} to B2B. Remote site {outItem.SourceID} session {outItem.Session}{Environment.NewLine}Error: {e.Message}";
                    _logger.Error(serverResponse, e);
                    ReportError(OperationType.Network, b2bUrl, serverResponse, "SendTransaction", outItem.SourceID, outItem.TargetID, outItem.TransactionID, b2bUrl, e);
                    success = false;
                    exception = true;
                }
            }
        }

        /// <summary>
        /// Files go into a subfolder named after today's date in yyyy-MM-dd form under the backup
        /// root, and the site is found again by its encrypted ID. The transaction file moves first;
        /// if the folder cannot be created or that move fails, the attachments stay where they are.
        /// </summary>
        private void MoveToBackupFolder(NPointOutputItem outItem)
        {
            NPointSettings site = _settings[outItem.LocalSiteIDEncrypted];
            string folder = Path.Combine(_backupFolder, DateTime.Now.ToString("yyyy-MM-dd"));
            // The {0} format leaves the original file name unchanged, for the transaction file and
            // the attachments alike.
            string fileNameFormat = "{0}";

            if (!EnsureDirectory(folder, site, outItem)) { return; }

            //Move Transaction
            string targetTransactionFileName = MakeCopyFileName(Path.Combine(folder, string.Format(fileNameFormat, Path.GetFileName(outItem.TransactionFileLocalPath))));

            if (!MoveTransactionFile(outItem, targetTransactionFileName, folder, "backup", site)) { return; }

            //Move Attachments
            MoveTransactionAttachmentFiles(outItem, folder, fileNameFormat, site);
        }

        /// <summary>
        /// Same steps as the backup move, but into the single bad-transaction folder with no date
        /// level.
        /// </summary>
        private void MoveToBadTransaction(NPointOutputItem outItem)
        {
            NPointSettings site = _settings[outItem.LocalSiteIDEncrypted];
            string fileNameFormat = "{0}";

            if (!EnsureDirectory(_badTransactionFolder, site, outItem)) { return; }

            //Move Transaction
            string targetTransactionFileName = MakeCopyFileName(Path.Combine(_badTransactionFolder, string.Format(fileNameFormat, Path.GetFileName(outItem.TransactionFileLocalPath))));

            if (!MoveTransactionFile(outItem, targetTransactionFileName, _badTransactionFolder, "bad transaction", site)) { return; }

            //Move Attachments
            MoveTransactionAttachmentFiles(outItem, _badTransactionFolder, fileNameFormat, site);
        }

        /// <summary>
        /// Creates the folder only when it is missing and reports the creation; a failed creation
        /// is reported, and the caller then skips the whole move.
        /// </summary>
        private bool EnsureDirectory(string folder, NPointSettings site, NPointOutputItem outItem)
        {
            //if necessary create backup folder
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    ReportSuccess(OperationType.Folder, folder, string.Empty);
                }
                catch (Exception e)
                {
                    string errorMessage = $"NPointReader failed creating folder {folder}. Error: {e.Message}";
                    _logger.Error(errorMessage, e);
                    ReportError(OperationType.Folder, folder, errorMessage, "EnsureDirectory", site.SolnenoSettingsSourceSiteID, site.TargetID, outItem.TransactionID, site.B2BServiceUrl, e);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the path unchanged when no file has it. Otherwise a copy number, starting at 2,
        /// is inserted before the last dot in the path: if x.xml and x (2).xml exist, the result is
        /// x (3).xml. A path with no dot gets the number at its end.
        /// </summary>
        private string MakeCopyFileName(string filePath)
        {
            string newName = filePath;
            int copyIndex = 1;

            int extensionSeparatorIndex = filePath.LastIndexOf('.');
            if (extensionSeparatorIndex < 0) { extensionSeparatorIndex = filePath.Length; }
            while (File.Exists(newName))
            {
                // Each try inserts into the original path, so numbers never pile up as in x (2)
                // (3).
                newName = filePath.Insert(extensionSeparatorIndex, $" ({++copyIndex})");
            }

            return newName;
        }

        /// <summary>
        /// A source that no longer exists counts as success. After the move the item's recorded
        /// path is updated, and a missing target then throws inside the try, so it is reported like
        /// any other failed move.
        /// </summary>
        private bool MoveTransactionFile(NPointOutputItem outItem, string targetTransactionFileName, string folder, string folderType, NPointSettings site)
        {
            try
            {
                if (File.Exists(outItem.TransactionFileLocalPath))  //don't mind if the file doesn't exist
                {
                    _logger.Info($"Moving file from {outItem.TransactionFileLocalPath} to {targetTransactionFileName}");
                    new FileInfo(outItem.TransactionFileLocalPath) { IsReadOnly = false }.MoveTo(targetTransactionFileName);
                    outItem.TransactionFileMoved(targetTransactionFileName);
                    ReportSuccess(OperationType.Folder, targetTransactionFileName, string.Empty);
                }
            }
            catch (Exception e)
            {
                string errorMessage = $"NPointReader failed moving transaction file {outItem.TransactionFileLocalPath} to transaction folder {folder}. Site: {site.ComponentName} session: {outItem.Session}{Environment.NewLine}Error: {e.Message}";
                _logger.Error(errorMessage, e);
                ReportError(OperationType.Folder, targetTransactionFileName, errorMessage, "MoveTransactionToFolder", outItem.SourceID, outItem.TargetID, outItem.TransactionID, site.B2BServiceUrl, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves each attachment on its own: a failure is reported and the loop continues, and the
        /// result is false if any move failed. The target name is worked out before the existence
        /// check, so it is computed even for files already gone.
        /// </summary>
        private bool MoveTransactionAttachmentFiles(NPointOutputItem outItem, string folder, string fileNameFormat, NPointSettings site)
        {
            bool success = true;

            for (int i = 0; i < outItem.AttachmentFilesLocalPath.Count; i++)
            {
                string attachmentPath = outItem.AttachmentFilesLocalPath[i];
                string targetAttachmentFileName = Path.Combine(folder, string.Format(fileNameFormat, Path.GetFileName(attachmentPath)));
                targetAttachmentFileName = MakeCopyFileName(targetAttachmentFileName);
                try
                {
                    if (File.Exists(attachmentPath)) //don't mind if the file doesn't exist
                    {
                        new FileInfo(attachmentPath) { IsReadOnly = false }.MoveTo(targetAttachmentFileName);
                        outItem.AttachmentFileMoved(attachmentPath, targetAttachmentFileName);
                        ReportSuccess(OperationType.Folder, targetAttachmentFileName, string.Empty);
                    }
                }
                catch (Exception e)
                {
                    string errorMessage = $"NPointReader failed moving attachment file {attachmentPath} to bad transaction folder {folder}. Site: {site.ComponentName} session: {outItem.Session}{Environment.NewLine}Error: {e.Message}";
                    _logger.Error(errorMessage, e);
                    ReportError(OperationType.Folder, targetAttachmentFileName, errorMessage, "MoveTransactionToFolder", outItem.SourceID, outItem.TargetID, outItem.TransactionID, site.B2BServiceUrl, e);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// A missing or blank key gives the default; any other text must parse as a number, or
        /// Parse throws a FormatException.
        /// </summary>
        private static int ReadInt(string key, int defaultValue)
        {
            string raw = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(raw) ? defaultValue : int.Parse(raw);
        }

        /// <summary>
        /// Same rule as ReadInt, for 64-bit values.
        /// </summary>
        private static long ReadLong(string key, long defaultValue)
        {
            string raw = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(raw) ? defaultValue : long.Parse(raw);
        }
    }
}
