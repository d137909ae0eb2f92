/*
 * Stand-in for the B2B and NPoint web service, which is not part of this code. It answers the SOAP 1.1
 * calls B2BHttpClient (004) makes through WCF BasicHttpBinding, and no others: IBService at any path
 * ending in /BService.svc or /BService-Streaming.svc, INPointService at any path ending in
 * /NPointService.svc. A chunked upload is kept per session (XDC, metadata, chunks); Commit reassembles
 * the chunks in index order, checks them against the declared total, the metadata and the size limit,
 * splits them into the transaction and its attachments and queues the transaction for the XDC's
 * recieverID. GetTransaction hands out the oldest transaction queued for the requesting site.
 * SetStatus, SetError and RegisterNPoint are written to the console. GetUpdateInstructions offers
 * Update.zip (software) and data.bin (configuration) when they are placed in the data folder, and
 * serves them under /updates/.
 * Settings (command line --Name value, or environment): urls (loopback only, default
 * http://localhost:5001), DataFolder (default "data" beside the program), MaxTransactionBytes
 * (default 104857600).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Solneno.B2BService;
using Solneno.Util;

namespace B2BService
{
    /// <summary>
    /// Handle serves GET downloads under /updates/ from the data folder, picks the contract from
    /// the path and the operation from the SOAPAction header, then hands the first Body element to
    /// BService or NPointService. Those build their replies with Reply and E, and any exception
    /// becomes a SOAP Fault with status 500. A chunked upload needs its calls in order:
    /// BeginChunkedTransaction creates the session, and FindSession refuses later calls whose
    /// SenderID header differs from the one given at the start. SetAttachmentMetadata and every
    /// chunk must arrive before CommitChunkedTransaction. Commit and AddTransaction2InnerQueue fill
    /// per-site queues keyed without regard to case, and GetTransaction takes from them by the
    /// senderID in the requesting XDC.
    /// </summary>
    public static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tempuri = "http://tempuri.org/";
        static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        static readonly XNamespace UpdateNs = "http://schemas.datacontract.org/2004/07/NPointService";
        static readonly XNamespace SenderHeaderNs = "urn:solneno:b2b";
        const string NoTransactions = "There are no transactions for this source site.";

        static readonly string[] BServiceOperations = { "BeginChunkedTransaction", "SetAttachmentMetadata", "UploadChunk", "CommitChunkedTransaction",
            "CancelChunkedTransaction", "GetTransaction", "SetStatus", "SetError", "AddTransaction2InnerQueue" };
        static readonly string[] NPointServiceOperations = { "RegisterNPoint", "GetUpdateInstructions" };

        class Session
        {
            public string Sender, Xdc, Metadata;
            public long TotalSize;
            public int TotalChunks = -1;
            public readonly ConcurrentDictionary<int, byte[]> Chunks = new ConcurrentDictionary<int, byte[]>();
        }
        record Queued(string Xdc, RemoteFileInfo Transaction, RemoteFileInfo[] Attachments);

        static readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        static readonly ConcurrentDictionary<string, ConcurrentQueue<Queued>> _queues = new ConcurrentDictionary<string, ConcurrentQueue<Queued>>(StringComparer.OrdinalIgnoreCase);
        static string _dataFolder;
        static long _maxTransactionBytes;

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            string urls = builder.Configuration["urls"] ?? "http://localhost:5001";
            foreach (string url in urls.Split(';'))
                if (!new Uri(url).IsLoopback) throw new ArgumentException("The stand-in listens on loopback only, not on " + url);
            builder.WebHost.UseUrls(urls);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            _dataFolder = Path.GetFullPath(builder.Configuration["DataFolder"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
            _maxTransactionBytes = long.Parse(builder.Configuration["MaxTransactionBytes"] ?? "104857600");
            var app = builder.Build();
            Console.WriteLine($"B2B/NPoint service stand-in: data folder {_dataFolder}, transactions up to {_maxTransactionBytes} bytes");
            app.Run(Handle);
            app.Run();
        }

        static async Task Handle(HttpContext ctx)
        {
            string path = ctx.Request.Path.Value ?? string.Empty;
            if (HttpMethods.IsGet(ctx.Request.Method) && path.StartsWith("/updates/"))
            {
                string file = Path.Combine(_dataFolder, Path.GetFileName(path));
                if (File.Exists(file)) await ctx.Response.SendFileAsync(file);
                else ctx.Response.StatusCode = 404;
                return;
            }
            string contract = path.EndsWith("/BService.svc") || path.EndsWith("/BService-Streaming.svc") ? "IBService"
                            : path.EndsWith("/NPointService.svc") ? "INPointService" : null;
            if (contract == null || !HttpMethods.IsPost(ctx.Request.Method)) { ctx.Response.StatusCode = 404; return; }

            string action = ctx.Request.Headers["SOAPAction"].ToString().Trim('"');
            string prefix = "http://tempuri.org/" + contract + "/";
            string op = action.StartsWith(prefix) ? action.Substring(prefix.Length) : null;
            XElement reply;
            try
            {
                XElement envelope = (await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted)).Root;
                XElement request = envelope.Element(Soap + "Body").Elements().First();
                string senderHeader = (string)envelope.Element(Soap + "Header")?.Element(SenderHeaderNs + "SenderID");
                if (contract == "IBService" && BServiceOperations.Contains(op)) reply = BService(op, request, senderHeader);
                else if (contract == "INPointService" && NPointServiceOperations.Contains(op)) reply = NPointService(op, request, ctx.Request);
                else throw new InvalidOperationException($"The action '{action}' is not served at {path}.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fault for {action}: {ex.Message}");
                ctx.Response.StatusCode = 500;
                reply = new XElement(Soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", ex.Message));
            }
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            var response = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", reply));
            await ctx.Response.WriteAsync(response.ToString(SaveOptions.DisableFormatting));
        }

        static XElement BService(string op, XElement req, string senderHeader)
        {
            string error = string.Empty;
            bool ok;
            Session session;
            switch (op)
            {
                case "BeginChunkedTransaction":
                    session = new Session { Sender = senderHeader, Xdc = Text(req, "xdcString"), TotalSize = (long)req.Element(Tempuri + "totalSize") };
                    ok = _sessions.TryAdd(Text(req, "sessionId"), session);
                    if (!ok) error = "This session already exists.";
                    else Console.WriteLine($"Session {Text(req, "sessionId")} begun by {senderHeader}: {session.TotalSize} bytes");
                    return Reply(op, ok, E("error", error));

                case "SetAttachmentMetadata":
                    session = FindSession(req, senderHeader, ref error);
                    if (session != null) session.Metadata = Text(req, "attachmentMetadataJson");
                    return Reply(op, session != null, E("error", error));

                case "UploadChunk":
                    session = FindSession(req, senderHeader, ref error);
                    int index = (int)req.Element(Tempuri + "chunkIndex"), total = (int)req.Element(Tempuri + "totalChunks");
                    if (session != null && (index < 0 || index >= total || (session.TotalChunks >= 0 && session.TotalChunks != total)))
                    {
                        error = $"Chunk {index} of {total} does not fit this session.";
                        session = null;
                    }
                    if (session != null)
                    {
                        session.TotalChunks = total;
                        session.Chunks[index] = Convert.FromBase64String(Text(req, "chunkData"));
                    }
                    return Reply(op, session != null, E("error", error));

                case "CommitChunkedTransaction":
                    session = FindSession(req, senderHeader, ref error);
                    ok = session != null && Commit(session, ref error);
                    if (ok) _sessions.TryRemove(Text(req, "sessionId"), out _);
                    else Console.WriteLine($"Commit of session {Text(req, "sessionId")} refused: {error}");
                    return Reply(op, ok, E("error", error));

                case "CancelChunkedTransaction":
                    ok = FindSession(req, senderHeader, ref error) != null && _sessions.TryRemove(Text(req, "sessionId"), out _);
                    if (ok) Console.WriteLine($"Session {Text(req, "sessionId")} cancelled");
                    return Reply(op, ok, E("error", error));

                case "GetTransaction":
                    string requestXdc = Text(req, "sXDCString");
                    string site = (string)XElement.Parse(requestXdc).Element("senderID");
                    if (!_queues.TryGetValue(site ?? string.Empty, out var queue) || !queue.TryDequeue(out Queued item))
                        return Reply(op, false, E("sXDCString", requestXdc), E("fiTransactionBuffer", null), E("arrAttachments", null), E("sErr", NoTransactions));
                    Console.WriteLine($"Transaction {item.Transaction.FileName} handed to site {site}");
                    return Reply(op, true, E("sXDCString", item.Xdc), ToDc("fiTransactionBuffer", item.Transaction), ToDc("arrAttachments", item.Attachments), E("sErr", string.Empty));

                case "SetStatus":
                    XmlDataContract xdc = XmlDataContract.Load(Text(req, "sXDCString"));
                    Console.WriteLine($"SetStatus {((bool)req.Element(Tempuri + "bStatus") ? "Success" : "Fail")} for transaction {xdc.TransactionID} " +
                                      $"({xdc.SenderID} -> {xdc.RecieverID}, session {xdc.Session}, type {xdc.TransactionType}): {Text(req, "sDescirption")}");
                    return Reply(op, true, E("sErr", string.Empty));

                case "SetError":
                    Console.WriteLine($"SetError from component {Text(req, "sComponentName")} for transaction {Text(req, "sTransactionID")} " +
                                      $"({Text(req, "sSourceID")} -> {Text(req, "sTargetID")}): {Text(req, "sErrorXml")}");
                    return Reply(op, true, E("sErr", string.Empty));

                default: // AddTransaction2InnerQueue
                    var transaction = FromDc<RemoteFileInfo>(req.Element(Tempuri + "fiTransactionBuffer"));
                    if (transaction?.FileBuffer == null) return Reply(op, false, E("sErr", "The transaction has no content."));
                    transaction.FileName ??= Text(req, "sTransactionID") + ".xml";
                    string queuedXdc = new XmlDataContract(Text(req, "sSession"), Text(req, "sSourceID"), Text(req, "sTargetID"), Text(req, "sTransactionID"),
                                                          Text(req, "sTransactionType")).ToXDCString();
                    Enqueue(Text(req, "sTargetID"), new Queued(queuedXdc, transaction, FromDc<RemoteFileInfo[]>(req.Element(Tempuri + "arrAttachments"))));
                    return Reply(op, true, E("sErr", string.Empty));
            }
        }

        /// <summary>
        /// Reassembles the chunks in index order, checks their sizes and splits them by the metadata.
        /// </summary>
        static bool Commit(Session session, ref string error)
        {
            if (session.Metadata == null) { error = "No attachment metadata was sent for this session."; return false; }
            if (session.Chunks.Count != Math.Max(session.TotalChunks, 0))
            {
                error = $"Received {session.Chunks.Count} of {session.TotalChunks} chunks.";
                return false;
            }
            byte[] payload = Enumerable.Range(0, session.Chunks.Count).SelectMany(i => session.Chunks[i]).ToArray();
            JsonElement metadata = JsonDocument.Parse(session.Metadata).RootElement;
            long transactionSize = metadata.GetProperty("transactionSize").GetInt64();
            var attachmentEntries = metadata.GetProperty("attachments").EnumerateArray().ToArray();
            long metadataSize = transactionSize + attachmentEntries.Sum(a => a.GetProperty("size").GetInt64());
            if (payload.Length != session.TotalSize) error = $"Received {payload.Length} bytes, but the transaction declared {session.TotalSize}.";
            else if (metadataSize != session.TotalSize) error = $"The metadata sizes add up to {metadataSize} bytes, but the transaction declared {session.TotalSize}.";
            else if (session.TotalSize > _maxTransactionBytes) error = $"The transaction of {session.TotalSize} bytes exceeds the limit of {_maxTransactionBytes} bytes.";
            if (error != string.Empty) return false;

            XmlDataContract xdc = XmlDataContract.Load(session.Xdc);
            int offset = (int)transactionSize;
            var transaction = new RemoteFileInfo
            {
                FileBuffer = payload[..offset],
                FileName = xdc.TransactionID + ".xml",
                Encoding = metadata.GetProperty("transactionEncoding").GetString(),
                FileExtension = ".xml"
            };
            var attachments = attachmentEntries.Select(a =>
            {
                int size = (int)a.GetProperty("size").GetInt64();
                string name = a.GetProperty("fileName").GetString();
                offset += size;
                return new RemoteFileInfo { FileBuffer = payload[(offset - size)..offset], FileName = name, Encoding = a.GetProperty("encoding").GetString(), FileExtension = Path.GetExtension(name) };
            }).ToArray();
            Enqueue(xdc.RecieverID, new Queued(session.Xdc, transaction, attachments));
            return true;
        }

        static void Enqueue(string recieverID, Queued item)
        {
            _queues.GetOrAdd(recieverID ?? string.Empty, _ => new ConcurrentQueue<Queued>()).Enqueue(item);
            Console.WriteLine($"Transaction {item.Transaction.FileName} ({item.Transaction.FileBuffer.Length} bytes, {item.Attachments?.Length ?? 0} attachments) queued for site {recieverID}");
        }

        static Session FindSession(XElement req, string senderHeader, ref string error)
        {
            if (!_sessions.TryGetValue(Text(req, "sessionId"), out Session session)) error = "Unknown session.";
            else if (session.Sender != senderHeader) error = "The SenderID header does not match the session's sender.";
            else return session;
            return null;
        }

        static XElement NPointService(string op, XElement req, HttpRequest http)
        {
            if (op == "RegisterNPoint")
            {
                string[] sourceIDs = req.Element(Tempuri + "sourceIDs")?.Elements().Select(e => e.Value).ToArray() ?? new string[0];
                Console.WriteLine($"RegisterNPoint ({Text(req, "action")}) component {Text(req, "componentName")} id {Text(req, "componentID")}, " +
                                  $"sites [{string.Join(", ", sourceIDs)}], version {Text(req, "nPointVersionNum")}, configuration {Text(req, "configVersionNum")}");
                return Reply(op, true);
            }
            XElement Item(string name, string file)
            {
                bool placed = File.Exists(Path.Combine(_dataFolder, file));
                return new XElement(UpdateNs + name, new XElement(UpdateNs + "NewVersion", placed),
                                    new XElement(UpdateNs + "VersionFileURL", placed ? $"{http.Scheme}://{http.Host}/updates/{file}" : string.Empty));
            }
            var result = new XElement(Tempuri + "GetUpdateInstructionsResult", new XAttribute(XNamespace.Xmlns + "a", UpdateNs),
                                      Item("ConfigurationUpdate", "data.bin"), new XElement(UpdateNs + "Error", false),
                                      new XElement(UpdateNs + "ErrorMessage", string.Empty), Item("SoftwareUpdate", "Update.zip"));
            Console.WriteLine($"GetUpdateInstructions for {Text(req, "siteID")}: software {(string)result.Element(UpdateNs + "SoftwareUpdate")
                .Element(UpdateNs + "VersionFileURL")}, configuration {(string)result.Element(UpdateNs + "ConfigurationUpdate").Element(UpdateNs + "VersionFileURL")}");
            return new XElement(Tempuri + op + "Response", new XAttribute("xmlns", Tempuri.NamespaceName), result);
        }

        static string Text(XElement req, string name) => (string)req.Element(Tempuri + name);

        static XElement E(string name, object value) =>
            value == null ? new XElement(Tempuri + name, new XAttribute(Xsi + "nil", true)) : new XElement(Tempuri + name, value);

        static XElement Reply(string op, bool result, params XElement[] refs) =>
            new XElement(Tempuri + op + "Response", new XAttribute("xmlns", Tempuri.NamespaceName), E(op + "Result", result), refs);

        static XElement ToDc<T>(string name, T value)
        {
            var stream = new MemoryStream();
            new DataContractSerializer(typeof(T), name, Tempuri.NamespaceName).WriteObject(stream, value);
            stream.Position = 0;
            return XElement.Load(stream);
        }

        static T FromDc<T>(XElement element) =>
            element == null ? default : (T)new DataContractSerializer(typeof(T), element.Name.LocalName, element.Name.NamespaceName).ReadObject(element.CreateReader());
    }
}
