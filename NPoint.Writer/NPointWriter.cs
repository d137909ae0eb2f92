/*
 * Pulls incoming transactions from the B2B service one site at a time, writes each transaction and
 * its attachments to disk, and reports the outcome back to the service. ProcessAllTransactions
 * walks the configured sites. For each site, HandleSiteTransactions keeps calling
 * HandleTransaction with a fresh client until the service returns nothing, a retry limit is hit or
 * shutdown is requested. The save picks a write folder by session and type, falls back to a
 * default entry, or routes the transaction to a local bad-transaction folder. Each save attempt is
 * followed by a status call, and failed saves are repeated after a configured wait.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using CoreWCF;
using CoreWCF.Configuration;
using CoreWCF.Channels;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Xml;
using NPoint.ModuleInterface;
using NPoint.Communication;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.ErrorMessaging;
using Solneno.B2BService;
using Solneno.Util;
using log4net;


namespace NPoint.Writer;

/// <summary>
/// Each getter parses its app setting anew on every access and throws if the key is missing or is
/// not an integer. GetExceptionResendInterval turns minutes into milliseconds, so 5 becomes 300000,
/// and values above 35791 minutes overflow int. The attempt counts are compared with &gt;= against
/// a counter that is raised after each failure, so a value of 3 means three failed tries in total.
/// </summary>
internal static class AppConfigSettings
{
    /// <summary>
    /// Convert the number of minutes between resend of catages of exception e-mail to millisecond
    /// </summary>
    public static int GetExceptionResendInterval => int.Parse(System.Configuration.ConfigurationManager.AppSettings["Send exception resend interval minutes"]) * 60000;

    /// <summary>
    /// The number of retries when trying to save received transaction to disk
    /// </summary>
    public static int WriteFailResendAttempts => int.Parse(System.Configuration.ConfigurationManager.AppSettings["Write fail resend attempts"]);

    /// <summary>
    /// The number of retries when trying to Get transaction from Net-Ambassador fails
    /// </summary>
    public static int GetTransactionFailResendAttempts => int.Parse(System.Configuration.ConfigurationManager.AppSettings["Get transaction fail resend attempts"]);
}

/// <summary>
/// Each call to ProcessAllTransactions runs one fetch-and-save pass. Every loop here checks
/// _shutDown, so a stop request ends work between steps rather than in the middle of a write.
/// </summary>
internal class NPointWriter : NPointModuleBase
{
    /// <summary>
    /// Holds transactions that have no usable write folder or that failed every save attempt.
    /// </summary>
    private string _badTransactionFolder;

    public NPointWriter(NPointSettingsCollection settings, ErrorMessagingEngine errorMessaging)
        : base(settings, errorMessaging)
    {
        _logger = LogManager.GetLogger("WriterLog");

        _logger.Info("Initializing writer...");
        // GetDirectoryName of the assembly location gives the executable's folder.
        _badTransactionFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BadTransactionFolder);
        // Write is the only file-system right this module needs, because it only creates files.
        _requiredRights = FileSystemRights.Write;
    }

    #region Overrides

    protected override void SetProcessInterval()
    {
        // The interval comes from the writer-specific value in the shared settings collection.
        _processInterval = _settings.WriterInterval;
    }

    protected override void ProcessAllTransactions()
    {
        _logger.Info("Starting receive all transactions");

        foreach (var site in _settings.NPointSettings.Values)
        {
            // Sites with no write folder entries are skipped entirely, so they are never polled.
            if (site.WriteFolderSettings.Count > 0)
            {
                HandleSiteTransactions(site);
            }

            // Checked after each site so that a stop request leaves the remaining sites untouched.
            if (_shutDown)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Drains one site's queue. Each pass fetches at most one transaction, and the loop runs again
    /// while one was returned or a failed fetch is to be retried. It ends when the service returns
    /// nothing, the retry limit is reached or _shutDown is set.
    /// </summary>
    private void HandleSiteTransactions(NPointSettings site)
    {
        _logger.Info($"Receiving transactions for site {site.ComponentName}, company {site.CompanyName}, beehive id {site.SolnenoSettingsSourceSiteID}");

        // Passed by ref across passes so that consecutive fetch failures add up; HandleTransaction
        // resets it to 0 after any successful fetch.
        var getTransactionRetries = 0;
        bool retry;
        RemoteFileInfo inTransaction;
        do
        {
            // Reset on every pass, because only HandleGetTransactionRetry can set it to true.
            retry = false;
            HandleTransaction(site, out inTransaction, ref retry, ref getTransactionRetries);
        } while (!_shutDown && (inTransaction != null || retry));

        _logger.Info("No new transactions for requesting site");
    }

    /// <summary>
    /// Opens a new client for each transaction and uses it for both the fetch and the status
    /// report, then disposes it once the transaction is handled.
    /// </summary>
    private void HandleTransaction(NPointSettings site, out RemoteFileInfo inTransaction, ref bool retry, ref int getTransactionRetries)
    {
        using (B2BHttpClient b2bClient = new B2BHttpClient(site.B2BServiceUrl, null, B2BHttpClient.DefaultChunkSize, B2BHttpClient.DefaultChunkThreshold, B2BHttpClient.DefaultStreamingMaxReceivedMessageSize))
        {
            RequestSiteTransaction(site, b2bClient, out inTransaction, out RemoteFileInfo[] inAttachments, out XmlDataContract xdc, out bool GetTransactionError, out bool GetTransactionException);
            // A server-reported failure and a thrown exception are treated alike here and count
            // toward the same retry limit.
            if (GetTransactionError | GetTransactionException)
            {
                retry = HandleGetTransactionRetry(ref getTransactionRetries);
            }
            else
            {
                // A successful fetch restarts the failure count, even when it returned no
                // transaction.
                getTransactionRetries = 0;
                ProcessIncomingTransaction(site, b2bClient, xdc, inTransaction, inAttachments);
            }
        }
    }
    private bool HandleGetTransactionRetry(ref int getTransactionRetries)
    {
        // Example with a limit of 3: the first and second failures sleep and return true; the
        // third failure brings the count to 3 and returns false, which ends this site's loop until
        // the next cycle.
        getTransactionRetries++;
        if (getTransactionRetries >= AppConfigSettings.GetTransactionFailResendAttempts)
        {
            _logger.Error($"GetTransaction retry limit ({AppConfigSettings.GetTransactionFailResendAttempts}) exceeded. Skipping this cycle.");
            return false;
        }
        _logger.Info($"Will sleep for {System.TimeSpan.FromMilliseconds(AppConfigSettings.GetExceptionResendInterval).ToString("c")} and retry (attempt {getTransactionRetries} of {AppConfigSettings.GetTransactionFailResendAttempts})");
        SleepWaitInterrupt(AppConfigSettings.GetExceptionResendInterval);
        // Returns false if shutdown was requested during the wait, so the caller stops instead of
        // fetching again.
        return !_shutDown;
    }

    private void RequestSiteTransaction(NPointSettings site, B2BHttpClient b2bClient, out RemoteFileInfo inTransaction,
                                        out RemoteFileInfo[] inAttachments, out XmlDataContract xdc, out bool isError, out bool isException)
    {
        // All outputs are set first so that every early return leaves them defined.
        // Server-reported failures are reported under the site ID, exceptions under the service
        // URL, and a successful call reports success for that URL key.
        inTransaction = null;
        inAttachments = null;
        xdc = null;
        isError = false;
        isException = false;

        string error = string.Empty;
        string xmlData = null;
        try
        {
            _logger.Info("site.SolnenoSettingsSourceSiteID:" + site.SolnenoSettingsSourceSiteID);
            // A false result means the server reported an error, with its text in error. A true
            // result with a null inTransaction means nothing is waiting.
            if (!b2bClient.GetTransaction(site.SolnenoSettingsSourceSiteID, out inTransaction, out inAttachments, out xmlData, ref error))
            {
                isError = true;
                _logger.Error($"Server error in GetTransaction: {error}");
                ReportError(OperationType.B2B, site.SolnenoSettingsSourceSiteID, error, "RequestSiteTransaction", String.Empty, site.SolnenoSettingsSourceSiteID, String.Empty, site.B2BServiceUrl, null);
                return;
            }

            // Metadata is parsed only when a transaction arrived together with XML data; otherwise
            // xdc stays null.
            if (inTransaction != null && !string.IsNullOrEmpty(xmlData))
            {
                xdc = XmlDataContract.Load(xmlData);
            }
            else if (inTransaction != null)
            {
                // Without its XML data a transaction can be neither routed nor given a status, so
                // it is not processed and the fetch counts as a server error.
                isError = true;
                inTransaction = null;
                error = $"NPointWriter received a transaction without XDC data from B2B. Remote site {site.SolnenoSettingsSourceSiteID}";
                _logger.Error(error);
                ReportError(OperationType.B2B, site.SolnenoSettingsSourceSiteID, error, "RequestSiteTransaction", String.Empty, site.SolnenoSettingsSourceSiteID, String.Empty, site.B2BServiceUrl, null);
                return;
            }

            // Reached on any successful call, including one that had nothing to fetch.
            ReportSuccess(OperationType.NetAmbassador, site.B2BServiceUrl, String.Empty);
        }
        catch (Exception ex)
        {
            error = $"NPointWriter encountered an exception while getting transaction from B2B. Remote site {site.SolnenoSettingsSourceSiteID}{Environment.NewLine}Error: {ex.Message}";
            _logger.Error("Exception in GetTransaction", ex);
            isException = true;
            ReportError(OperationType.NetAmbassador, site.B2BServiceUrl, error, "RequestSiteTransaction", String.Empty, site.SolnenoSettingsSourceSiteID, String.Empty, site.B2BServiceUrl, ex);
        }
    }

    /// <summary>
    /// Repeats the save until it succeeds, the folder lookup fails, the attempt limit is reached or
    /// shutdown is requested. Each failed attempt has already sent its own Fail status to the
    /// service.
    /// </summary>
    private void ProcessIncomingTransaction(NPointSettings site, B2BHttpClient b2bClient, XmlDataContract xdc, RemoteFileInfo inTransaction, RemoteFileInfo[] inAttachments)
    {
        if (inTransaction is null)
        {
            return;
        }

        bool saved = false;
        int saveRetries = 0;
        while (!saved)
        {
            saved = SaveTransaction(site, b2bClient, xdc, inTransaction, inAttachments, out bool terminalFailure);
            if (!saved)
            {
                // Terminal means the inner SaveTransaction already wrote the transaction to the
                // bad-transaction folder, so retrying would only repeat that.
                if (terminalFailure)
                {
                    _logger.Error($"Transaction {xdc.TransactionID} routed to bad transaction folder (no write folder configured). Skipping retries.");
                    break;
                }

                saveRetries++;
                // With a limit of 3, the first two failures wait and retry, and the third copies
                // the transaction to the bad-transaction folder and gives up.
                if (saveRetries >= AppConfigSettings.WriteFailResendAttempts)
                {
                    _logger.Error($"Save transaction retry limit ({AppConfigSettings.WriteFailResendAttempts}) exceeded for transaction {xdc.TransactionID}. Moving to bad transaction folder.");
                    SaveToBadTransaction(xdc, site, inTransaction, inAttachments);
                    break;
                }

                _logger.Info($"Failed saving transaction. Waiting for retry {saveRetries} of {AppConfigSettings.WriteFailResendAttempts} (sleep for {System.TimeSpan.FromMilliseconds(AppConfigSettings.GetExceptionResendInterval).ToString("c")})");
                SleepWaitInterrupt(AppConfigSettings.GetExceptionResendInterval);
                // Checked after the wait so that a stop request does not start another write
                // attempt.
                if (_shutDown)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Wraps one save attempt. It writes to disk, then sends a Success or Fail status for that
    /// attempt to the service, then reports the disk result. A transaction saved on its third try
    /// therefore sends three status calls.
    /// </summary>
    private bool SaveTransaction(NPointSettings site, B2BHttpClient b2bClient, XmlDataContract xdc,
                                 RemoteFileInfo inTransaction, RemoteFileInfo[] inAttachments,
                                 out bool terminalFailure)
    {
        string error = string.Empty;

        _logger.Info($"Received transaction from B2B. XDC data: {xdc.ToXDCString()}");

        bool saveSuccess = SaveTransaction(site, xdc, inTransaction, inAttachments, ref error, out terminalFailure);
        // The status goes out before the disk outcome is reported, and its out values are not used
        // here.
        SetTransactionStatus(site, b2bClient, xdc, saveSuccess, out bool b2bError, out _);

        if (!saveSuccess)
        {
            error = $"NPointWriter failed saving transaction file to disk. Transaction ID {xdc.TransactionID} site {site.ComponentName} session {xdc.Session}{Environment.NewLine}Error: {error}";
            ReportError(OperationType.ModuleError, xdc.TransactionID, error, "SaveTransaction", xdc.SenderID, xdc.RecieverID, xdc.TransactionID, site.B2BServiceUrl, null);
        }
        else
        {
            ReportSuccess(OperationType.ModuleError, xdc.TransactionID, "Successfully saved transaction to disk");
        }

        return saveSuccess;
    }

    /// <summary>
    /// Sends the save outcome to the service. Report keys join the transaction ID and the status,
    /// so ID 1234 with a failed save gives "1234_Fail" and success and failure are tracked under
    /// separate keys. Server rejections are reported as B2B errors, and thrown exceptions as errors
    /// against the service URL.
    /// </summary>
    private bool SetTransactionStatus(NPointSettings site, B2BHttpClient b2bClient, XmlDataContract xdc, bool saveSuccess, out bool isError, out bool isException)
    {
        string error = String.Empty;

        var status = saveSuccess ? "Success" : "Fail";
        var statusDescription = saveSuccess ? "Transaction saved successfully" : "Transaction save failed";
        var status_target = $"{xdc.TransactionID}_{status}";
        isError = false;
        isException = false;
        try
        {
            if (!b2bClient.SetStatus(xdc.ToXDCString(), status, statusDescription, ref error))
            {
                _logger.Error($"Server error in SetStatus: {error}");
                isError = true;
                // The access-denied reply is the one server error that is not also flagged as an
                // exception.
                if (error != "Unfamiliar site - Access denied.")
                {
                    isException = true;
                }

                error = $"NPointWriter failed sending status to B2B. Transaction ID {xdc.TransactionID} status {status} remote site {xdc.SenderID} session {xdc.Session}{Environment.NewLine}Error: {error}";
                ReportError(OperationType.B2B, status_target, error, "SetTransactionStatus", xdc.SenderID, xdc.RecieverID, xdc.TransactionID, site.B2BServiceUrl, null);
            }
            else
            {
                ReportSuccess(OperationType.B2B, status_target, error);
            }

            // Reached whenever the call itself completed, even if the server rejected the status.
            ReportSuccess(OperationType.NetAmbassador, site.B2BServiceUrl, String.Empty);
        }
        catch (Exception ex)
        {
            error = $"NPointWriter encountered an exception while sending status to B2B. Transaction ID {xdc.TransactionID} status {status} remote site {xdc.SenderID} session {xdc.Session}{Environment.NewLine}Error: {ex.Message}";
            _logger.Error("Exception in SetStatus", ex);
            isException = true;
            ReportError(OperationType.NetAmbassador, site.B2BServiceUrl, error, "SetTransactionStatus", xdc.SenderID, xdc.RecieverID, xdc.TransactionID, site.B2BServiceUrl, ex);
        }

        return true;
    }

    private bool SaveTransaction(NPointSettings site, XmlDataContract xdc, RemoteFileInfo inTransaction, RemoteFileInfo[] inAttachments, ref string error, out bool terminalFailure)
    {
        // If no folder matches and no default exists, the transaction goes to the bad-transaction
        // folder and terminalFailure tells the caller not to retry.
        terminalFailure = false;

        _logger.Info($"Saving transaction {xdc.TransactionID} to disk");

        if (!GetWriteFoldersForTransaction(site, xdc, out WriteDataFolderSettings writeFolder))
        {
            _logger.Error($"Error getting write folder for session {xdc.Session} type {xdc.TransactionType}: {error}");
            SaveToBadTransaction(xdc, site, inTransaction, inAttachments);
            terminalFailure = true;
            return false;
        }

        // Attachments go to the transaction's own folder unless the folder has attachment
        // settings; in that case only the first entry's path and saving option are used.
        string attachmentSaveDir = writeFolder.FolderPath;
        // 0 writes the files exactly as received; any other value makes WriteTransactionToDisk
        // extract embedded files from the XML.
        var savingDataOption = 0;
        if (writeFolder.AttachmentFolderSettings.Count > 0)
        {
            attachmentSaveDir = writeFolder.AttachmentFolderSettings[0].FolderPath;
            savingDataOption = writeFolder.AttachmentFolderSettings[0].SavingDataOptions;
        }

        return WriteTransactionToDisk(site, xdc, inTransaction, inAttachments, writeFolder.FolderPath, attachmentSaveDir, ref error, savingDataOption);
    }

    /// <summary>
    /// Scans every entry of the site. An entry matches when both Session and TransactionType equal
    /// the transaction's values, ignoring case, so session "abc" with type "X" matches an entry
    /// "ABC"/"x". An entry whose Session is "default" is kept as the fallback. The loop does not
    /// stop early, so the last match and the last default win. Any exception, such as a null site,
    /// returns false.
    /// </summary>
    private bool GetWriteFoldersForTransaction(NPointSettings site, XmlDataContract xdc, out WriteDataFolderSettings writeFolder)
    {
        writeFolder = null;
        WriteDataFolderSettings fallbackDefault = null;

        try
        {
            _logger.Info($"GetWriteFoldersForTransaction called");
            // Uses -1 when the site or its folder list is null, so this log line itself does not
            // throw.
            var wfsCount = site?.WriteFolderSettings?.Count ?? -1;
            _logger.Info($"WriteFolderSettings count: {wfsCount}");
            _logger.Info($"Getting write folder settings for site {site.NPointSettingsID} (Beehive ID {site.SolnenoSettingsSourceSiteID}), session {xdc.Session}, transaction type {xdc.TransactionType}");
            foreach (var wfs in site.WriteFolderSettings)
            {
                _logger.Info($"Checking folder - Session: '{wfs.Session ?? "(null)"}', TransactionType: '{wfs.TransactionType ?? "(null)"}', FolderPath: '{wfs.FolderPath ?? "(null)"}'");
                bool sessionMatch = string.Equals(wfs.Session, xdc.Session, StringComparison.OrdinalIgnoreCase);
                bool typeMatch = string.Equals(wfs.TransactionType, xdc.TransactionType, StringComparison.OrdinalIgnoreCase);
                if (sessionMatch && typeMatch)
                {
                    _logger.Info($"Found appropriate write folder: {wfs.FolderPath}");
                    writeFolder = wfs;
                    // continue loop to possibly capture default in same pass
                }
                if (string.Equals(wfs.Session, "default", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Info($"Found default write folder: {wfs.FolderPath}");
                    fallbackDefault = wfs;
                }
            }

            // An exact match takes priority over the default, even when the default entry comes
            // later in the list.
            if (writeFolder != null)
            {
                return true; // specific folder found
            }

            if (fallbackDefault == null)
            {
                _logger.Error($"No write folder or default folder configured for NPoint site {site.NPointSettingsID} (Beehive site {xdc.RecieverID}) session {xdc.Session} type {xdc.TransactionType}.");
                return false;
            }

            _logger.Info($"No write folder configured for NPoint site {site.NPointSettingsID} (Beehive site {xdc.RecieverID}) session {xdc.Session} type {xdc.TransactionType}. Transaction will be written to default folder {fallbackDefault.FolderPath}");
            writeFolder = fallbackDefault;
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"Exception in GetWriteFoldersForTransaction: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Creates the folder on first use, then writes the transaction and its attachments there with
    /// savingDataOptions 0, so both land unextracted in the same folder.
    /// </summary>
    private bool SaveToBadTransaction(XmlDataContract xdc, NPointSettings site, RemoteFileInfo inTransaction, RemoteFileInfo[] inAttachments)
    {
        _logger.Error($"Transaction will be written to bad transaction folder: {_badTransactionFolder}");

        string error = String.Empty;
        if (!Directory.Exists(_badTransactionFolder))
        {
            _logger.Info($"Creating bad transaction folder: {_badTransactionFolder}");
            try
            {
                // This should not throw an exception if the folder already exists
                Directory.CreateDirectory(_badTransactionFolder);
                ReportSuccess(OperationType.ModuleError, _badTransactionFolder, String.Empty);
            }
            catch (Exception ex)
            {
                ReportError(OperationType.ModuleError, _badTransactionFolder, "NPointWriter failed creating bad transaction folder " + _badTransactionFolder, "SaveToBadTransaction", xdc.SenderID, xdc.RecieverID, xdc.TransactionID, site.B2BServiceUrl, ex);
                _logger.Error("Failed creating bad transaction folder", ex);
                return false;
            }
        }

        // The transaction and its attachments share one folder, and FileMode.Create lets a later
        // file with the same name overwrite an earlier one.
        if (!WriteTransactionToDisk(site, xdc, inTransaction, inAttachments, _badTransactionFolder, _badTransactionFolder, ref error))
        {
            // failure here has already been logged by the function itself
            _logger.Error($"Error saving to bad transaction: {error}");
            return false;
        }
        return false;
    }

    /// <summary>
    /// Writes one transaction in one of two ways. If savingDataOptions is non-zero and the XML
    /// holds matching File/Data and File/Type nodes, each Data node is base64-decoded and written
    /// as its own file, and the attachments are skipped. Otherwise the raw transaction file is
    /// written, followed by each attachment, stopping at the first failure. Exceptions such as
    /// malformed XML, invalid base64 or an unknown encoding name return false.
    /// </summary>
    private bool WriteTransactionToDisk(NPointSettings site, XmlDataContract xdc, RemoteFileInfo transactionFile, RemoteFileInfo[] attachments,
                                        string transactionSaveDirectory, string attachmentsSaveDirectory, ref string error, int savingDataOptions = 0)
    {
        _logger.Info($"Writing transaction to disk");

        // Removes every case-sensitive ".xml" in the name, so "order.xml" becomes "order" while
        // "INV.XML" stays whole.
        var transactionFileNameWithoutExtension = transactionFile.FileName.Replace(".xml", "");
        try
        {
            if (savingDataOptions != 0)
            {
                var isExtractSuccess = true;
                XmlDocument doc = new XmlDocument();
                // Determine encoding (default to UTF8 if not specified)
                System.Text.Encoding contentEncoding = string.IsNullOrEmpty(transactionFile.Encoding)
                    ? System.Text.Encoding.UTF8
                    : System.Text.Encoding.GetEncoding(transactionFile.Encoding);

                // Convert file buffer to string using the correct encoding
                string fileContent = contentEncoding.GetString(transactionFile.FileBuffer);
                // The buffer is decoded with the file's declared encoding so that non-UTF-8
                // content parses correctly.
                doc.LoadXml(fileContent);

                // Data and Type nodes are paired by position, so the i-th Data node is written
                // with the i-th Type as its extension.
                XmlNodeList fileBuffers = doc.SelectNodes("//Files/File/Data");
                XmlNodeList fileTypes = doc.SelectNodes("//Files/File/Type");

                if (fileBuffers == null || fileTypes == null || fileBuffers.Count == 0 || fileTypes.Count == 0 || fileBuffers.Count != fileTypes.Count)
                {
                    isExtractSuccess = false;
                }
                if (isExtractSuccess)
                {
                    // Iterate over each File node
                    for (int i = 0; i < fileBuffers.Count; i++)
                    {
                        // Example: transaction "order.xml" with Type "pdf" writes "order.pdf" into
                        // the transaction folder, and Path.GetFileName drops any directory part
                        // that a Type might add.
                        byte[] buffer = Convert.FromBase64String(fileBuffers[i].InnerText);
                        string type = fileTypes[i].InnerText;
                        // Create a filename for this file using the transaction file name as prefix
                        string outputFileName = Path.Combine(transactionSaveDirectory, Path.GetFileName(transactionFileNameWithoutExtension + "." + type));

                        // Write to disk
                        _logger.Info($"Writing extracted file: {outputFileName}");
                        // FileMode.Create overwrites an existing file, so two File entries with
                        // the same Type leave only the last one on disk.
                        using (BinaryWriter bw = new BinaryWriter(new FileStream(outputFileName, FileMode.Create), contentEncoding))
                        {
                            bw.Write(buffer);
                        }
                    }
                    ReportSuccess(OperationType.ModuleError, transactionSaveDirectory, String.Empty);
                    // Returns without writing the original XML or the attachments.
                    return true;
                }
            }

            // The transaction file is written first, so the attachments are never written if it
            // fails.
            if (!WriteFileToDisk(site, xdc, transactionFile, transactionSaveDirectory, ref error))
            {
                return false;
            }

            // A null attachment array means the transaction has no attachments.
            if (attachments != null)
            {
                foreach (RemoteFileInfo att in attachments)
                {
                    if (!WriteFileToDisk(site, xdc, att, attachmentsSaveDirectory, ref error))
                    {
                        return false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex.ToString());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes one file into the folder under its own name, dropping any directory part of the
    /// received name. On failure it fills error with the message plus the exception details from
    /// CatFullExceptionToError and reports against the folder key. On success it reports success
    /// for the same key.
    /// </summary>
    private bool WriteFileToDisk(NPointSettings site, XmlDataContract xdc, RemoteFileInfo file, string writeFolderPath, ref string error)
    {
        string saveFilePath = Path.Combine(writeFolderPath, Path.GetFileName(file.FileName));
        // Determine encoding in case of text files (default UTF8)
        System.Text.Encoding contentEncoding = string.IsNullOrEmpty(file.Encoding)
            ? System.Text.Encoding.UTF8
            : System.Text.Encoding.GetEncoding(file.Encoding);
        _logger.Info($"Writing file: {saveFilePath}");
        try
        {
            // Write the file exactly as received from B2B (preserving encoding)
            using (BinaryWriter bw = new BinaryWriter(new FileStream(saveFilePath, FileMode.Create), contentEncoding))
            {
                // Write(byte[]) copies the buffer unchanged, so the encoding passed to
                // BinaryWriter does not alter the file. GetEncoding above throws for an unknown
                // name outside this try, and that exception reaches the caller's catch.
                bw.Write(file.FileBuffer);
            }
            ReportSuccess(OperationType.ModuleError, Path.GetDirectoryName(saveFilePath), String.Empty);
        }
        catch (Exception ex)
        {
            var err = $"NPointWriter failed writing file {saveFilePath}. Remote site {xdc.RecieverID} session {xdc.Session}{Environment.NewLine}Error: {ex.Message}";
            error = CatFullExceptionToError(err, ex);
            _logger.Error(err, ex);
            ReportError(OperationType.ModuleError, Path.GetDirectoryName(saveFilePath), err, "WriteFileToDisk", xdc.SenderID, xdc.RecieverID, xdc.TransactionID, site.B2BServiceUrl, ex);
            return false;
        }

        return true;
    }
    #endregion
}
