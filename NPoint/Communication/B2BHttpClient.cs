/*
 * Wraps two WCF contracts behind one client: IBService moves transactions, and INPointService
 * handles installation registration and update polling. Each public method opens a channel from a
 * ChannelFactory that is built on first use and cached, makes one or more calls, and closes the
 * channel in a finally block. The factories live until Dispose. Uploads always go through the
 * streaming endpoint as a session: begin with the XDC, send payload metadata, send every byte
 * array in fixed-size chunks numbered across all files, then commit. Any failure cancels the
 * session. Other IBService operations use the buffered endpoint and report failure through a false
 * result and the ref error string.
 */
using System;
using System.ServiceModel;
using log4net;
using Solneno.B2BService;

namespace NPoint.Communication
{
    /// <summary>
    /// HTTP Basic client for <see cref="IBService"/>.
    /// <para>
    /// Operates under the <b>LAN / trusted-network</b> threat model: chunked calls identify
    /// the sender only by the <c>SenderID</c> SOAP header (no token). TLS is used only
    /// when the service URL uses the https scheme.
    /// </para>
    /// <para>
    /// Every chunked-transaction call passes the sender identity as a <c>SenderID</c> SOAP message
    /// header added to the operation context.
    /// </para>
    /// </summary>
    public class B2BHttpClient : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(B2BHttpClient));

        private readonly string _baseUrl;
        /// <summary>
        /// Endpoint root for INPointService. It equals _baseUrl when no separate URL was given.
        /// </summary>
        private readonly string _nPointServiceUrl;
        /// <summary>
        /// Byte size of every upload chunk except the last one of each file. It drives both the
        /// slicing in UploadFileInChunks and the totalChunks count.
        /// </summary>
        private readonly int _chunkSize;

        /// <summary>
        /// maxReceivedMessageSize for the streaming channel.
        /// Default is 100 MB.
        /// </summary>
        private readonly long _streamingMaxReceivedMessageSize;

        public const int DefaultChunkSize = 4 * 1024 * 1024;                    // 4 MB
        /// <summary>
        /// Used as both MaxReceivedMessageSize and MaxBufferSize of the buffered bindings, so WCF
        /// rejects a buffered reply larger than 10 MB.
        /// </summary>
        public const long DefaultChunkThreshold = 10L * 1024 * 1024;             // 10 MB for buffered channel
        public const long DefaultStreamingMaxReceivedMessageSize = 100L * 1024 * 1024; // 100 MB

        /// <summary>
        /// Total attempts per chunk, counting the first one; see UploadChunkWithRetry.
        /// </summary>
        private const int MaxChunkRetries = 3;

        /// <summary>
        /// The Create*Channel helpers build these on first use and reuse them for every later call.
        /// Dispose closes them.
        /// </summary>
        private ChannelFactory<IBService> _bufferedFactory;
        private ChannelFactory<IBService> _streamingFactory;
        private ChannelFactory<INPointService> _nPointServiceFactory;

        public string BaseUrl { get { return _baseUrl; } }

        /// <summary>
        /// Only validates and stores settings; no connection is made here. It throws
        /// ArgumentException for a blank or non-absolute baseUrl, while nPointServiceUrl is only
        /// trimmed and not checked.
        /// </summary>
        public B2BHttpClient(string baseUrl, string nPointServiceUrl = null,
            int chunkSize = DefaultChunkSize,
            long chunkThreshold = DefaultChunkThreshold,
            long streamingMaxReceivedMessageSize = DefaultStreamingMaxReceivedMessageSize)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("B2BHttpClient: baseUrl must not be empty.", "baseUrl");

            // The trailing slash is removed so that appending suffixes such as "/BService.svc"
            // gives exactly one slash.
            _baseUrl = baseUrl.TrimEnd('/');

            Uri parsedUri;
            // The parsed URI is used only for this check; endpoints are built from the trimmed
            // string.
            if (!Uri.TryCreate(_baseUrl, UriKind.Absolute, out parsedUri))
                throw new ArgumentException(
                    "B2BHttpClient: baseUrl '" + baseUrl + "' is not a valid absolute URI.", "baseUrl");

            // A blank nPointServiceUrl makes INPointService use the same root as IBService.
            _nPointServiceUrl = string.IsNullOrWhiteSpace(nPointServiceUrl)
                ? _baseUrl
                : nPointServiceUrl.TrimEnd('/');
            _chunkSize = chunkSize;
            _streamingMaxReceivedMessageSize = streamingMaxReceivedMessageSize;
        }

        /// <summary>
        /// Determines the basicHttpBinding security mode from the URI scheme.
        /// B2B sites typically run on HTTP (LAN / trusted network),
        /// but HTTPS sites can opt in by using an https:// URL.
        /// </summary>
        private static BasicHttpSecurityMode GetBasicHttpSecurityMode(string url)
        {
            Uri uri;
            // Anything other than an absolute https URI, including an unparsable string, gets no
            // security, so http traffic goes unencrypted.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
                return BasicHttpSecurityMode.Transport;

            return BasicHttpSecurityMode.None;
        }

        // ------------------------------------------------------------------
        // Channel helpers
        // ------------------------------------------------------------------

        private IBService CreateBufferedChannel()
        {
            // The factory is created once, but every call still gets a fresh channel, which the
            // caller must close through CloseChannel.
            if (_bufferedFactory == null)
            {
                // The 10-minute send and receive timeouts bound each call. MaxBufferSize is an
                // int, so the 10 MB threshold is cast down.
                var binding = new BasicHttpBinding
                {
                    Security = { Mode = GetBasicHttpSecurityMode(_baseUrl) },
                    TransferMode = TransferMode.Buffered,
                    MaxReceivedMessageSize = DefaultChunkThreshold,
                    MaxBufferSize = (int)DefaultChunkThreshold,
                    SendTimeout = TimeSpan.FromMinutes(10),
                    ReceiveTimeout = TimeSpan.FromMinutes(10)
                };

                _bufferedFactory = new ChannelFactory<IBService>(
                    binding, new EndpointAddress(_baseUrl + "/BService.svc"));
            }

            return _bufferedFactory.CreateChannel();
        }

        private IBService CreateStreamingChannel()
        {
            if (_streamingFactory == null)
            {
                // Streamed mode lets large chunk messages flow without buffering the whole
                // message. The received-size limit comes from the constructor and is 100 MB by
                // default.
                var binding = new BasicHttpBinding
                {
                    Security = { Mode = GetBasicHttpSecurityMode(_baseUrl) },
                    TransferMode = TransferMode.Streamed,
                    MaxReceivedMessageSize = _streamingMaxReceivedMessageSize,
                    SendTimeout = TimeSpan.FromMinutes(10),
                    ReceiveTimeout = TimeSpan.FromMinutes(10)
                };

                // The streaming endpoint lives at its own service path, separate from the buffered
                // one.
                _streamingFactory = new ChannelFactory<IBService>(
                    binding, new EndpointAddress(_baseUrl + "/BService-Streaming.svc"));
            }

            return _streamingFactory.CreateChannel();
        }

        /// <summary>
        /// Safely closes a WCF channel, aborting if necessary.
        /// Prevents resource leaks by ensuring channels are properly disposed.
        /// </summary>
        private void CloseChannel<TChannel>(TChannel channel) where TChannel : class
        {
            // Exceptions from Close fall back to Abort, and a failing Abort is swallowed, so
            // cleanup called from a finally block never throws.
            try
            {
                // Channels from ChannelFactory implement IClientChannel; anything else is left
                // alone.
                var client = channel as IClientChannel;
                if (client != null)
                {
                    // Close on a faulted channel throws, so a faulted channel is aborted instead.
                    if (client.State == CommunicationState.Faulted)
                        client.Abort();
                    else
                        client.Close();
                }
            }
            catch
            {
                // If close fails, try abort
                try { (channel as IClientChannel)?.Abort(); } catch { }
            }
        }

        private INPointService CreateNPointServiceChannel()
        {
            if (_nPointServiceFactory == null)
            {
                // Uses the same buffered settings as CreateBufferedChannel, but the security mode
                // and address follow _nPointServiceUrl.
                var binding = new BasicHttpBinding
                {
                    Security = { Mode = GetBasicHttpSecurityMode( _nPointServiceUrl) },
                    TransferMode = TransferMode.Buffered,
                    MaxReceivedMessageSize = DefaultChunkThreshold,
                    MaxBufferSize = (int)DefaultChunkThreshold,
                    SendTimeout = TimeSpan.FromMinutes(10),
                    ReceiveTimeout = TimeSpan.FromMinutes(10)
                };

                _nPointServiceFactory = new ChannelFactory<INPointService>(
                    binding, new EndpointAddress(_nPointServiceUrl + "/NPointService.svc"));
            }

            return _nPointServiceFactory.CreateChannel();
        }

        // ------------------------------------------------------------------
        // IBService operations
        // ------------------------------------------------------------------

        public bool SetTransaction(string xdcString, RemoteFileInfo transactionFile,
                                   RemoteFileInfo[] attachments, ref string error)
        {
            // Use streaming + chunking for ENTIRE transaction (XDC + XML + attachments)
            // This ensures single transaction >10MB can be uploaded.

            long transactionSize = transactionFile.FileBuffer.Length;
            // transactionSize sums the main file and every attachment and is sent to
            // BeginChunkedTransaction as the declared total. Example: a 9 MB file plus a 1 MB
            // attachment gives 10 MB.
            if (attachments != null)
                foreach (var att in attachments)
                    transactionSize += att.FileBuffer.Length;

            // Every upload goes through the chunked session whatever its size. Even a small
            // transaction costs a begin, a metadata call, one chunk per non-empty payload, and a
            // commit.
            return SetTransactionChunked(xdcString, transactionFile, attachments, transactionSize, ref error);
        }


        /// <summary>
        /// Parses the senderID from the XDC XML string.
        /// Returns empty string if parsing fails or senderID not found.
        /// This senderID is added as a SOAP header on every subsequent chunk call.
        /// </summary>
        private static string ParseSenderIdFromXdc(string xdcString)
        {
            // A null or empty XDC yields an empty senderID, which makes AddSenderIdHeader skip the
            // header.
            if (string.IsNullOrEmpty(xdcString))
                return string.Empty;

            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(xdcString);
                // Only a senderID element directly under a root xdc element counts. Its text is
                // trimmed, and a missing node gives an empty string.
                return doc.SelectSingleNode("/xdc/senderID")?.InnerText?.Trim() ?? string.Empty;
            }
            catch
            {
                // Malformed XML is not treated as an error here; the upload continues without a
                // SenderID header.
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds the SenderID SOAP message header to the current operation context.
        /// Must be called inside an <c>OperationContextScope</c> around each chunked-transaction
        /// channel call.
        /// </summary>
        private static void AddSenderIdHeader(string senderId)
        {
            // An empty senderID adds no header at all, so the call goes out without a sender
            // identity.
            if (string.IsNullOrEmpty(senderId)) return;
            // The header name and namespace pair is how the receiving side finds this header; the
            // senderID string is serialized as its body.
            var header = System.ServiceModel.Channels.MessageHeader.CreateHeader(
                "SenderID", "urn:solneno:b2b", senderId);
            // OperationContext.Current is set only inside an OperationContextScope on the client.
            // Outside one it is null and this line throws.
            System.ServiceModel.OperationContext.Current.OutgoingMessageHeaders.Add(header);
        }

        /// <summary>
        /// Large transaction upload using session-based chunking. The senderID parsed from
        /// the XDC is attached as a SOAP header on every chunk call.
        /// </summary>
        private bool SetTransactionChunked(string xdcString, RemoteFileInfo transactionFile,
                                           RemoteFileInfo[] attachments, long totalSize, ref string error)
        {
            // A fresh GUID names the session, and every later call in this upload refers to it.
            string sessionId = Guid.NewGuid().ToString();
            IBService channel = null;

            // Parse senderID once — added as SOAP header on every call in this session.
            string senderId = ParseSenderIdFromXdc(xdcString);

            try
            {
                _logger.Info($"SetTransactionChunked: SessionID={sessionId}, TotalSize={totalSize}, ChunkSize={_chunkSize}, SenderID={senderId}, Attachments={attachments?.Length ?? 0}");

                // Use streaming channel for chunk calls.
                channel = CreateStreamingChannel();

                // 1. Begin chunked transaction with full XDC
                bool beginOk;
                // Each call gets its own OperationContextScope, because headers added to
                // OperationContext.Current apply only to messages sent while that scope is active.
                // Disposing the scope restores the previous context.
                using (new OperationContextScope((IContextChannel)channel))
                {
                    AddSenderIdHeader(senderId);
                    beginOk = channel.BeginChunkedTransaction(sessionId, xdcString, totalSize, ref error);
                }
                // error now holds the server's text, which is logged and left for the caller.
                // TryCancelChunked uses its own error variable, so the cancel cannot overwrite it.
                if (!beginOk)
                {
                    _logger.Error("BeginChunkedTransaction failed: " + error);
                    TryCancelChunked(channel, sessionId, senderId);
                    return false;
                }

                // 2. Send metadata BEFORE chunks so server reassembles correctly
                string metadataJson = BuildAttachmentMetadataJson(transactionFile, attachments);
                _logger.Info($"SetTransactionChunked: Sending metadata for transaction with {attachments?.Length ?? 0} attachments");

                bool metaOk;
                using (new OperationContextScope((IContextChannel)channel))
                {
                    AddSenderIdHeader(senderId);
                    metaOk = channel.SetAttachmentMetadata(sessionId, metadataJson, ref error);
                }
                if (!metaOk)
                {
                    _logger.Error("SetAttachmentMetadata failed: " + error);
                    TryCancelChunked(channel, sessionId, senderId);
                    return false;
                }

                // 3. Calculate exact total chunks across all payloads
                int totalChunks = (int)Math.Ceiling((double)transactionFile.FileBuffer.Length / _chunkSize);
                if (attachments != null)
                {
                    foreach (var att in attachments)
                        totalChunks += (int)Math.Ceiling((double)att.FileBuffer.Length / _chunkSize);
                }

                // chunkIndex is shared by ref across all UploadFileInChunks calls. Numbering
                // therefore runs from 0 to totalChunks-1 over the whole transaction instead of
                // restarting for each file.
                int chunkIndex = 0;

                // 4. Upload transaction main file
                if (!UploadFileInChunks(channel, sessionId, senderId, transactionFile.FileBuffer, totalChunks, ref chunkIndex, ref error))
                {
                    TryCancelChunked(channel, sessionId, senderId);
                    return false;
                }

                // 5. Upload all attachments
                if (attachments != null)
                {
                    for (int attIdx = 0; attIdx < attachments.Length; attIdx++)
                    {
                        // Attachments are sent strictly in array order, matching the metadata. The
                        // first failure cancels the session and stops the upload.
                        if (!UploadFileInChunks(channel, sessionId, senderId, attachments[attIdx].FileBuffer, totalChunks, ref chunkIndex, ref error))
                        {
                            TryCancelChunked(channel, sessionId, senderId);
                            return false;
                        }
                    }
                }

                // 6. Commit
                bool commitOk;
                // Commit is reached only after every chunk has been acknowledged.
                using (new OperationContextScope((IContextChannel)channel))
                {
                    AddSenderIdHeader(senderId);
                    commitOk = channel.CommitChunkedTransaction(sessionId, ref error);
                }
                if (!commitOk)
                {
                    _logger.Error("CommitChunkedTransaction failed: " + error);
                    TryCancelChunked(channel, sessionId, senderId);
                    return false;
                }

                _logger.Info("SetTransactionChunked completed. SessionID=" + sessionId);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from channel calls are not retried by UploadChunkWithRetry. They land
                // here, replace error with the exception message, and cancel the session.
                error = "Exception in SetTransactionChunked: " + ex.Message;
                _logger.Error("SetTransactionChunked failed. SessionID=" + sessionId, ex);
                if (channel != null) TryCancelChunked(channel, sessionId, senderId);
                return false;
            }
            finally
            {
                // The channel is closed on every path, after any cancel has been attempted.
                if (channel != null) this.CloseChannel(channel);
            }
        }

        /// <summary>
        /// Builds JSON metadata describing all payloads in the chunked transaction.
        /// Format: { "transactionSize": bytes, "transactionEncoding": "utf-8", "attachments": [ { "fileName": "...", "size": bytes, "encoding": "utf-8" } ] }
        /// </summary>
        private string BuildAttachmentMetadataJson(RemoteFileInfo transactionFile, RemoteFileInfo[] attachments)
        {
            // The JSON is built by hand. Only string values pass through EscapeJsonString; sizes
            // are written as plain integers. Example for a 10-byte main file and one unnamed
            // 3-byte attachment:
            // {"transactionSize":10,"transactionEncoding":"utf-8","attachments":[{"fileName":"attachment_0","size":3,"encoding":"utf-8"}]}
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"transactionSize\":");
            sb.Append(transactionFile.FileBuffer.Length);
            sb.Append(",\"transactionEncoding\":\"");
            sb.Append(EscapeJsonString(transactionFile.Encoding ?? "utf-8"));
            sb.Append("\",\"attachments\":[");

            // With no attachments the array is still written, as an empty [].
            if (attachments != null && attachments.Length > 0)
            {
                for (int i = 0; i < attachments.Length; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("{\"fileName\":\"");
                    // A null FileName becomes attachment_ plus the array index, and a null
                    // Encoding becomes utf-8.
                    sb.Append(EscapeJsonString(attachments[i].FileName ?? $"attachment_{i}"));
                    sb.Append("\",\"size\":");
                    sb.Append(attachments[i].FileBuffer.Length);
                    sb.Append(",\"encoding\":\"");
                    sb.Append(EscapeJsonString(attachments[i].Encoding ?? "utf-8"));
                    sb.Append("\"}");
                }
            }

            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Escapes special characters in JSON strings.
        /// </summary>
        private string EscapeJsonString(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;
            
            // Backslash is replaced first, so the backslashes added by the later replacements are
            // not doubled again.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// Uploads a byte array in sequential chunks. Chunk calls include the
        /// senderID SOAP header.
        /// </summary>
        private bool UploadFileInChunks(IBService channel, string sessionId, string senderId, byte[] buffer,
                                        int totalChunks, ref int globalChunkIndex, ref string error)
        {
            // Slices the buffer into copies of at most _chunkSize bytes. Example: 9 MB with 4 MB
            // chunks gives 4 MB, 4 MB and 1 MB. An empty buffer sends nothing and returns true.
            int offset = 0;
            while (offset < buffer.Length)
            {
                int currentChunkSize = Math.Min(_chunkSize, buffer.Length - offset);
                byte[] chunkData = new byte[currentChunkSize];
                Array.Copy(buffer, offset, chunkData, 0, currentChunkSize);

                if (!UploadChunkWithRetry(channel, sessionId, senderId, globalChunkIndex, totalChunks, chunkData, ref error))
                {
                    _logger.Error($"UploadChunk failed at chunk {globalChunkIndex}/{totalChunks}");
                    return false;
                }

                // Progress is logged when the global index is a multiple of 10, shown 1-based:
                // index 0 logs 1/totalChunks and index 10 logs 11/totalChunks.
                if (globalChunkIndex % 10 == 0)
                    _logger.Info($"  Chunk progress: {globalChunkIndex + 1}/{totalChunks}");

                offset += currentChunkSize;
                // globalChunkIndex advances only after a chunk succeeds, so after a failure the
                // caller still sees the index that failed.
                globalChunkIndex++;
            }
            return true;
        }

        private bool UploadChunkWithRetry(IBService channel, string sessionId, string senderId, int chunkIndex,
                                          int totalChunks, byte[] chunkData, ref string error)
        {
            // The same chunk index is tried up to MaxChunkRetries times. A false result is
            // retried, but an exception escapes at once to the caller.
            for (int attempt = 1; attempt <= MaxChunkRetries; attempt++)
            {
                bool ok;
                using (new OperationContextScope((IContextChannel)channel))
                {
                    AddSenderIdHeader(senderId);
                    ok = channel.UploadChunk(sessionId, chunkIndex, totalChunks, chunkData, ref error);
                }
                if (ok) return true;

                _logger.Warn($"UploadChunk retry {attempt}/{MaxChunkRetries} for chunk {chunkIndex}: {error}");
                // The back-off grows linearly: 1 s after the first failure, 2 s after the second,
                // and no wait after the last. A chunk that always fails costs about 3 s of sleep.
                if (attempt < MaxChunkRetries)
                    System.Threading.Thread.Sleep(1000 * attempt);
            }
            return false;
        }

        private void TryCancelChunked(IBService channel, string sessionId, string senderId = null)
        {
            // The server's cancel result and error text are ignored. Exceptions, for example from
            // a faulted channel, are only logged as a warning, so they never replace the original
            // failure.
            try
            {
                string cancelError = string.Empty;
                using (new OperationContextScope((IContextChannel)channel))
                {
                    AddSenderIdHeader(senderId);
                    channel.CancelChunkedTransaction(sessionId, ref cancelError);
                }
                _logger.Info("CancelChunkedTransaction called for session " + sessionId);
            }
            catch (Exception ex)
            {
                _logger.Warn("CancelChunkedTransaction failed for session " + sessionId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Asks for the next transaction waiting for siteId. It returns true with transaction null
        /// when none is waiting, true with all out values set on success, and false with error set
        /// otherwise. The out values are nulled first so they are defined on every path.
        /// </summary>
        public bool GetTransaction(string siteId, out RemoteFileInfo transaction,
                                   out RemoteFileInfo[] attachments, out string xdcString, ref string error)
        {
            transaction = null;
            attachments = null;
            xdcString = null;

            IBService channel = null;
            try
            {
                // The fetch uses the buffered endpoint, so a reply above 10 MB exceeds
                // MaxReceivedMessageSize and surfaces as an exception, which is returned as false.
                channel = CreateBufferedChannel();

                RemoteFileInfo transactionFile = null;
                RemoteFileInfo[] attachmentFiles = null;
                // The request XDC carries only the site as senderID. The server replaces it,
                // through the ref parameter, with the full XDC of the returned transaction.
                string returnedXdcString = "<xdc><senderID>" + siteId + "</senderID></xdc>";

                if (!channel.GetTransaction(ref returnedXdcString, ref transactionFile, ref attachmentFiles, ref error))
                {
                    // This exact server message means an empty queue rather than a failure. Any
                    // change in its wording turns an empty queue into a false return.
                    if (error == "There are no transactions for this source site.")
                    {
                        transaction = null;
                        return true;
                    }
                    return false;
                }

                transaction = transactionFile;
                attachments = attachmentFiles;
                xdcString = returnedXdcString;
                return true;
            }
            catch (Exception ex)
            {
                error = "Exception in GetTransaction: " + ex.Message;
                _logger.Error("GetTransaction failed", ex);
                return false;
            }
            finally
            {
                if (channel != null) this.CloseChannel(channel);
            }
        }

        /// <summary>
        /// Queues a transaction through AddTransaction2InnerQueue with no attachments and sRowOID
        /// "0". The server's result and error pass straight through.
        /// </summary>
        public bool SeedInboundTransaction(string sourceId, string targetId, string transactionId,
                                        RemoteFileInfo transactionBuffer, string transactionType,
                                        string session, ref string error)
        {
            IBService channel = null;
            try
            {
                channel = CreateBufferedChannel();

                return channel.AddTransaction2InnerQueue(
                    sourceId, targetId, transactionId,
                    transactionBuffer,
                    null,
                    "0",
                    transactionType,
                    session,
                    ref error);
            }
            catch (Exception ex)
            {
                error = "Exception in SeedInboundTransaction: " + ex.Message;
                _logger.Error("SeedInboundTransaction failed", ex);
                return false;
            }
            finally
            {
                if (channel != null) this.CloseChannel(channel);
            }
        }

        /// <summary>
        /// Maps the status text to a boolean: only "Success", in any letter case, is true, and
        /// everything else is false. A null status throws inside the try and comes back as false
        /// with error set.
        /// </summary>
        public bool SetStatus(string xdcString, string status, string description, ref string error)
        {
            IBService channel = null;
            try
            {
                channel = CreateBufferedChannel();
                bool statusSuccess = status.Equals("Success", StringComparison.OrdinalIgnoreCase);
                return channel.SetStatus(xdcString, statusSuccess, description, ref error);
            }
            catch (Exception ex)
            {
                error = "Exception in SetStatus: " + ex.Message;
                _logger.Error("SetStatus failed", ex);
                return false;
            }
            finally
            {
                if (channel != null) this.CloseChannel(channel);
            }
        }

        /// <summary>
        /// Forwards an error report for one transaction to the buffered endpoint. The only local
        /// work is turning exceptions into false plus an error message.
        /// </summary>
        public bool SetError(string sourceID, string targetID, string transactionID,
                             string componentName, string errorXml, ref string error)
        {
            IBService channel = null;
            try
            {
                channel = CreateBufferedChannel();
                return channel.SetError(sourceID, targetID, transactionID,
                                        componentName, errorXml, ref error);
            }
            catch (Exception ex)
            {
                error = "Exception in SetError: " + ex.Message;
                _logger.Error("SetError failed", ex);
                return false;
            }
            finally
            {
                if (channel != null) this.CloseChannel(channel);
            }
        }

        // ------------------------------------------------------------------
        // INPointService operations
        // ------------------------------------------------------------------

        /// <summary>
        /// Registers this NPoint instance with the server, declaring its sourceIDs and
        /// record version numbers.
        /// </summary>
        public bool RegisterNPoint(string componentName, string componentID, string[] sourceIDs,
            string nPointVersionNum, string configVersionNum)
        {
            _logger.Debug($"RegisterNPoint: componentName={componentName}, componentID=[redacted]");
            INPointService svc = null;
            try
            {
                svc = CreateNPointServiceChannel();
                // The action argument is always "register" for this call.
                bool result = svc.RegisterNPoint(componentName, componentID, sourceIDs, nPointVersionNum, configVersionNum, "register");
                if (result)
                    _logger.Info($"RegisterNPoint: succeeded");
                else
                    _logger.Error($"RegisterNPoint: server returned false");
                // A false result and any exception both come back as false. No error text reaches
                // the caller, only the log.
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("RegisterNPoint: failed", ex);
                return false;
            }
            finally
            {
                if (svc != null) CloseChannel(svc);
            }
        }

        /// <summary>
        /// Polls the server for software and configuration update instructions for the site.
        /// </summary>
        public UpdateInstructions GetUpdateInstructions(string siteID)
        {
            _logger.Debug($"GetUpdateInstructions: siteID=[redacted]");
            INPointService svc = null;
            // Unlike the other operations, exceptions are not caught here and reach the caller,
            // though the finally block still closes the channel.
            try
            {
                svc = CreateNPointServiceChannel();
                return svc.GetUpdateInstructions(siteID);
            }
            finally
            {
                if (svc != null) CloseChannel(svc);
            }
        }

        // ------------------------------------------------------------------
        // Dispose
        // ------------------------------------------------------------------

        public void Dispose()
        {
            // Each factory is closed, or aborted if Close throws, and a factory that was never
            // created is skipped. The fields are not reset, so the client must not be used after
            // Dispose.
            try { _bufferedFactory?.Close(); } catch { _bufferedFactory?.Abort(); }
            try { _streamingFactory?.Close(); } catch { _streamingFactory?.Abort(); }
            try { _nPointServiceFactory?.Close(); } catch { _nPointServiceFactory?.Abort(); }
        }
    }
}
