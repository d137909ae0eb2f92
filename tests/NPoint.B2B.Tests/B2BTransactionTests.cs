/*
 * Transactions through B2BHttpClient, NPointReader and NPointWriter against the B2B service stand-in
 * (stubs/B2BService), started as its own process on a free loopback port for each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using NPoint.Communication;
using NPoint.Reader;
using NPoint.Writer;
using Solneno.B2BService;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.ErrorMessaging;
using Solneno.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NPoint.B2B.Tests
{
    public class B2BTransactionTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own temporary folder for its site folders and data.bin, because xUnit
        /// creates a new instance of the class per test; Dispose deletes the folder recursively.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("npoint-b2b-").FullName;
        /// <summary>
        /// The reader and writer put "Transaction backup" and "Bad Transaction" under this folder,
        /// which all tests share; the assembly-level setting that disables parallel runs keeps
        /// tests from seeing each other's files there.
        /// </summary>
        static readonly string OutputFolder = Path.GetDirectoryName(typeof(NPointReader).Assembly.Location);

        public B2BTransactionTests()
        {
            // Leftovers from an earlier test are removed first, so the assertions on these folders
            // see only this test's files; the test that skips a transaction without XDC data
            // relies on "Bad Transaction" not existing at all.
            foreach (string folder in new[] { "Transaction backup", "Bad Transaction" })
                if (Directory.Exists(Path.Combine(OutputFolder, folder))) Directory.Delete(Path.Combine(OutputFolder, folder), true);
        }

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void ChunkedSetTransactionWithAttachmentsComesBackByteForByte()
        {
            using var service = new StandIn();
            // A chunk size of 7 is far below the 100-byte attachment and the transaction body, so
            // the upload and download have to be split into many chunks and reassembled for the
            // byte comparisons below to pass.
            using var client = new B2BHttpClient(service.Url + "/B2B", null, chunkSize: 7);
            // The contract is for session S1, from site A to site B, so GetTransaction for "B"
            // below returns this same transaction.
            string xdc = new XmlDataContract("S1", "A", "B", Guid.NewGuid().ToString(), "Order").ToXDCString();
            RemoteFileInfo[] attachments = { FileInfo("order.pdf", Enumerable.Range(0, 100).Select(i => (byte)i).ToArray(), null), FileInfo("order.txt", Encoding.UTF8.GetBytes("note"), "utf-8") };
            RemoteFileInfo transaction = FileInfo("order.xml", Encoding.UTF8.GetBytes("<order><id>1</id></order>"), "utf-8");
            string error = string.Empty;

            Assert.True(client.SetTransaction(xdc, transaction, attachments, ref error), error);

            Assert.True(client.GetTransaction("B", out RemoteFileInfo received, out RemoteFileInfo[] receivedAttachments, out string receivedXdc, ref error), error);
            Assert.Equal(xdc, receivedXdc);
            Assert.Equal(transaction.FileBuffer, received.FileBuffer);
            // The pdf was sent with a null encoding but comes back with "utf-8", so the assertion
            // pins that the round trip fills in utf-8 for a missing encoding.
            Assert.Equal(new[] { ("order.pdf", "utf-8"), ("order.txt", "utf-8") }, receivedAttachments.Select(a => (a.FileName, a.Encoding)));
            Assert.Equal(attachments.Select(a => a.FileBuffer), receivedAttachments.Select(a => a.FileBuffer));
        }

        [Fact]
        public void SeedInboundTransactionQueuesItForTheTargetSite()
        {
            using var service = new StandIn();
            using var client = new B2BHttpClient(service.Url + "/B2B");
            RemoteFileInfo transaction = FileInfo("seed.xml", Encoding.UTF8.GetBytes("<seed/>"), "utf-8");
            string error = string.Empty;

            // The arguments map to sender A, receiver B, transaction id T1, type Order and session
            // S1, as the tuple comparison below confirms field by field.
            Assert.True(client.SeedInboundTransaction("A", "B", "T1", transaction, "Order", "S1", ref error), error);

            Assert.True(client.GetTransaction("B", out RemoteFileInfo received, out _, out string xdcString, ref error), error);
            XmlDataContract xdc = XmlDataContract.Load(xdcString);
            Assert.Equal(("A", "B", "T1", "Order", "S1"), (xdc.SenderID, xdc.RecieverID, xdc.TransactionID, xdc.TransactionType, xdc.Session));
            Assert.Equal(transaction.FileBuffer, received.FileBuffer);
        }

        [Fact]
        public void GetTransactionOfAnEmptyQueueSucceedsWithoutTransaction()
        {
            using var service = new StandIn();
            using var client = new B2BHttpClient(service.Url + "/B2B");
            string error = string.Empty;

            // An empty queue still counts as success: the method returns true and only the out
            // value is null.
            Assert.True(client.GetTransaction("B", out RemoteFileInfo received, out _, out _, ref error), error);
            Assert.Null(received);
        }

        [Fact]
        public void ReaderUploadsTransactionWithAttachmentInChunksAndMovesBothToBackup()
        {
            using var service = new StandIn();
            string readFolder = Folder("out"), attachmentFolder = Folder("out-attachments");
            File.WriteAllText(Path.Combine(readFolder, "order1.xml"), "<order><id>1</id><lines>3</lines></order>");
            // The content includes bytes 0 and 255, so the comparison later shows the attachment
            // travels as binary and not as text.
            File.WriteAllBytes(Path.Combine(attachmentFolder, "order1.pdf"), new byte[] { 37, 80, 68, 70, 0, 255 });
            // other.pdf does not share order1's base name, so the reader must leave it in place;
            // the assertion on the attachment folder checks that it is the only file left.
            File.WriteAllText(Path.Combine(attachmentFolder, "other.pdf"), "not an attachment of order1");

            new ReaderPass(Settings(ReadingSite(service, readFolder, attachmentFolder))).Pass();

            // The backup subfolder is named after today's local date in yyyy-MM-dd form.
            string backup = Path.Combine(OutputFolder, "Transaction backup", DateTime.Now.ToString("yyyy-MM-dd"));
            Assert.Equal(new[] { "order1.pdf", "order1.xml" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(readFolder));
            Assert.Equal(new[] { "other.pdf" }, Directory.GetFiles(attachmentFolder).Select(Path.GetFileName));
            string error = string.Empty;
            using var client = new B2BHttpClient(service.Url + "/B2B");
            Assert.True(client.GetTransaction("B", out RemoteFileInfo received, out RemoteFileInfo[] attachments, out string xdc, ref error), error);
            Assert.Equal(File.ReadAllBytes(Path.Combine(backup, "order1.xml")), received.FileBuffer);
            Assert.Equal(new byte[] { 37, 80, 68, 70, 0, 255 }, Assert.Single(attachments).FileBuffer);
            // The session comes from the read folder settings ("Orders"), not from the file.
            Assert.Equal("Orders", XmlDataContract.Load(xdc).Session);
        }

        [Fact]
        public void ReaderMovesTransactionWhoseCommitIsRefusedToBadTransactionAndReportsTheError()
        {
            using var service = new StandIn(maxTransactionBytes: 10);
            string readFolder = Folder("out"), attachmentFolder = Folder("out-attachments");
            File.WriteAllText(Path.Combine(readFolder, "order1.xml"), "<order><id>1</id></order>");
            File.WriteAllText(Path.Combine(attachmentFolder, "order1.pdf"), "attachment");

            new ReaderPass(Settings(ReadingSite(service, readFolder, attachmentFolder))).Pass();

            Assert.Equal(new[] { "order1.pdf", "order1.xml" },
                         Directory.GetFiles(Path.Combine(OutputFolder, "Bad Transaction")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(readFolder));
            // WaitFor polls the process output for up to 30 seconds, so the check below only runs
            // once the error report has been printed; it expects exactly two lines with the
            // refusal text.
            service.WaitFor("SetError from component");
            Assert.Equal(2, service.Lines.Count(l => l.Contains("refused: The transaction of")));
        }

        [Fact]
        public void AFileReadInterruptedByShutDownFailsWithoutATransactionFile()
        {
            NPointOutputItem item = new NPointOutputItem(new NPointSettings { ID = "A", SourceSiteID = "A" }, "S1", "Order");
            bool read = true;
            string error = string.Empty;
            Thread reading = new Thread(() =>
            {
                // Interrupting the thread itself before the call makes its first blocking wait
                // inside SetTransactionFile throw ThreadInterruptedException, which simulates a
                // shutdown during the file read.
                Thread.CurrentThread.Interrupt();
                read = item.SetTransactionFile(Path.Combine(_dir, "locked-or-missing.xml"), "utf-8", ref error);
            });
            reading.Start();
            // Join finishes the thread before its captured values are read.
            reading.Join();

            Assert.False(read);
            Assert.Null(item.TransactionFile);
            Assert.Contains("interrupted", error);
        }

        [Fact]
        public void WriterSavesByMatchingSessionAndTypeElseIntoDefaultFolderAndSendsStatus()
        {
            using var service = new StandIn();
            string orderId = Send(service, "S1", "Order", "<order/>", FileInfo("order1.pdf", new byte[] { 1, 2, 3 }, null));
            string invoiceId = Send(service, "S2", "Invoice", "<invoice/>");
            // The first folder is the default (session "default", no type); the second uses lower
            // case "s1"/"order" while the transaction was sent as "S1"/"Order", so the assertions
            // show that session and type match regardless of case.
            NPointSettings site = WritingSite(service, ("default", null, Folder("in-default"), null, 0), ("s1", "order", Folder("in-orders"), Folder("in-orders-attachments"), 0));

            new WriterPass(Settings(site)).Pass();

            // Saved transaction files are named after the transaction id, which is why Send
            // returns a fresh GUID for each transaction.
            Assert.Equal("<order/>", File.ReadAllText(Path.Combine(_dir, "in-orders", orderId + ".xml")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_dir, "in-orders-attachments", "order1.pdf")));
            Assert.Equal("<invoice/>", File.ReadAllText(Path.Combine(_dir, "in-default", invoiceId + ".xml")));
            // The status lines are read from the process output, so the test waits for the
            // invoice's line and then checks that the order's line is present as well.
            service.WaitFor("SetStatus Success for transaction " + invoiceId);
            Assert.Contains(service.Lines, l => l.StartsWith("SetStatus Success for transaction " + orderId));
        }

        [Fact]
        public void WriterWithoutMatchingOrDefaultFolderSavesIntoBadTransactionAndSendsFailStatus()
        {
            using var service = new StandIn();
            string id = Send(service, "S2", "Invoice", "<invoice/>");

            // The only folder is for S1/Order and there is no default, so the S2 invoice matches
            // nothing.
            new WriterPass(Settings(WritingSite(service, ("S1", "Order", Folder("in-orders"), null, 0)))).Pass();

            Assert.Equal("<invoice/>", File.ReadAllText(Path.Combine(OutputFolder, "Bad Transaction", id + ".xml")));
            service.WaitFor("SetStatus Fail for transaction " + id);
        }

        [Fact]
        public void WriterSkipsATransactionThatArrivesWithoutXdcData()
        {
            // A B2B service whose GetTransaction answers with a transaction but an empty XDC string,
            // and fails every other call.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the system pick a free port; the listener is stopped again
            // so that HttpListener can take that port.
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            using var service = new HttpListener();
            service.Prefixes.Add(url);
            service.Start();
            var transaction = new MemoryStream();
            // The transaction is serialized with the root element fiTransactionBuffer in the
            // tempuri.org namespace so it can be spliced into the response body below as that
            // element.
            new DataContractSerializer(typeof(RemoteFileInfo), "fiTransactionBuffer", "http://tempuri.org/").WriteObject(transaction, FileInfo("t.xml", Encoding.UTF8.GetBytes("<order/>"), "utf-8"));
            System.Threading.Tasks.Task.Run(() =>
            {
                while (service.IsListening)
                {
                    HttpListenerContext call = service.GetContext();
                    // The SOAPAction header decides the answer: GetTransaction gets a 200
                    // response, and any other call, such as a status report, gets a 500 SOAP
                    // fault.
                    bool get = call.Request.Headers["SOAPAction"].Contains("GetTransaction");
                    call.Response.StatusCode = get ? 200 : 500;
                    call.Response.ContentType = "text/xml; charset=utf-8";
                    // The response has an empty sXDCString element next to a valid transaction,
                    // which is the case the writer must skip.
                    byte[] reply = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + (get
                        ? "<GetTransactionResponse xmlns=\"http://tempuri.org/\"><GetTransactionResult>true</GetTransactionResult><sXDCString></sXDCString>" +
                          Encoding.UTF8.GetString(transaction.ToArray()) + "<sErr></sErr></GetTransactionResponse>"
                        : "<s:Fault><faultcode>s:Client</faultcode><faultstring>not served</faultstring></s:Fault>") + "</s:Body></s:Envelope>");
                    call.Response.OutputStream.Write(reply);
                    call.Response.Close();
                }
            });
            // With no StandIn the site URL becomes just "/B2B", so it is replaced on the next line
            // with this listener's address.
            NPointSettings site = WritingSite(null, ("default", null, Folder("in"), null, 0));
            site.B2BServiceUrl = url + "B2B";

            new WriterPass(Settings(site)).Pass();

            // Neither the target folder nor "Bad Transaction" receives a file, so the transaction
            // was skipped rather than saved or rejected.
            Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "in")));
            Assert.False(Directory.Exists(Path.Combine(OutputFolder, "Bad Transaction")));
        }

        [Fact]
        public void WriterWithSavingDataOptionsWritesTheEmbeddedFilesInstead()
        {
            using var service = new StandIn();
            string id = Send(service, "S1", "Order",
                "<order><Files><File><Data>" + Convert.ToBase64String(new byte[] { 9, 8, 7 }) + "</Data><Type>pdf</Type></File></Files></order>");

            new WriterPass(Settings(WritingSite(service, ("default", null, Folder("in"), Folder("in-attachments"), 1)))).Pass();

            // The only file in the main folder is "<id>.pdf"; no .xml copy of the transaction is
            // kept.
            Assert.Equal(new[] { id + ".pdf" }, Directory.GetFiles(Path.Combine(_dir, "in")).Select(Path.GetFileName));
            Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(Path.Combine(_dir, "in", id + ".pdf")));
        }

        /// <summary>
        /// Creates the folder under the test's temporary folder if needed and returns its full
        /// path.
        /// </summary>
        string Folder(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

        static RemoteFileInfo FileInfo(string name, byte[] content, string encoding) =>
            new RemoteFileInfo { FileName = name, FileBuffer = content, Encoding = encoding };

        /// <summary>Uploads a transaction from site A to site B and returns its transaction id.</summary>
        static string Send(StandIn service, string session, string type, string content, params RemoteFileInfo[] attachments)
        {
            string id = Guid.NewGuid().ToString(), error = string.Empty;
            using var client = new B2BHttpClient(service.Url + "/B2B");
            Assert.True(client.SetTransaction(new XmlDataContract(session, "A", "B", id, type).ToXDCString(),
                                              FileInfo("t.xml", Encoding.UTF8.GetBytes(content), "utf-8"), attachments, ref error), error);
            return id;
        }

        static NPointSettings ReadingSite(StandIn service, string readFolder, string attachmentFolder)
        {
            var site = new NPointSettings { ID = "A", SourceSiteID = "A", TargetID = "B", ComponentName = "Site A", B2BServiceUrl = service.Url + "/B2B" };
            site.ReadFolderSettings.Add(new ReadDataFolderSettings { FolderPath = readFolder, FileTypeToRead = "*.xml", Session = "Orders", TransactionType = "Order", Encoding = "utf-8" });
            site.ReadFolderSettings[0].AttachmentFolderSettings.Add(new ReadAttachmentFolderSettings { FolderPath = attachmentFolder, FileTypeToRead = "pdf", Encoding = "utf-8" });
            return site;
        }

        static NPointSettings WritingSite(StandIn service, params (string session, string type, string folder, string attachmentFolder, int savingDataOptions)[] folders)
        {
            // With a null service the URL is just "/B2B"; a caller without a StandIn sets
            // B2BServiceUrl itself.
            var site = new NPointSettings { ID = "B", SourceSiteID = "B", ComponentName = "Site B", B2BServiceUrl = service?.Url + "/B2B" };
            foreach (var f in folders)
            {
                var settings = new WriteDataFolderSettings { Session = f.session, TransactionType = f.type, FolderPath = f.folder, Encoding = "utf-8" };
                if (f.attachmentFolder != null)
                    settings.AttachmentFolderSettings.Add(new WriteAttachmentFolderSettings { FolderPath = f.attachmentFolder, SavingDataOptions = f.savingDataOptions });
                site.WriteFolderSettings.Add(settings);
            }
            return site;
        }

        /// <summary>Writes data.bin with the site and reads it back, as the Reader's and Writer's Programs do.</summary>
        NPointSettingsCollection Settings(NPointSettings site)
        {
            // The settings go through data.bin and back, so the reader and writer get settings
            // that have passed through Create and Read, as in the real programs.
            var settings = new NPointSettingsCollection { NPointComponentName = "Tests", SMTPServerAddress = "localhost", SMTPServerPort = 25, ErrorEmailRecipientList = "ops@example.com" };
            // Each collection holds only the one site being tested, keyed by its ID.
            settings.NPointSettings[site.ID] = site;
            settings.Create(Path.Combine(_dir, "data.bin"));
            return NPointSettingsCollection.Read(Path.Combine(_dir, "data.bin"));
        }

        /// <summary>The error engine as the Programs build it, reporting errors through SetError.</summary>
        static ErrorMessagingEngine Engine(NPointSettingsCollection s) =>
            new ErrorMessagingEngine(s.SMTPServerAddress, s.SMTPServerPort, s.SMTPServerUser, s.SMTPServerPassword, s.ErrorEmailRecipientList, s.ComponentID,
                                     s.NPointComponentName, s.WriteToWindowsEventLog, s.SendEmailReport, s.SendErrorEmailInterval, (url, source, target, transaction, component, xml) =>
                                     {
                                         string error = string.Empty;
                                         // A new client is created for each error report and
                                         // disposed once SetError returns.
                                         using var client = new B2BHttpClient(url, null, 4194304, 10485760L, 104857600L);
                                         return client.SetError(source, target, transaction, component, xml, ref error);
                                     });

        class ReaderPass : NPointReader
        {
            public ReaderPass(NPointSettingsCollection settings) : base(settings, Engine(settings)) { }
            /// <summary>
            /// Runs one synchronous ProcessAllTransactions pass, so the test can check results as
            /// soon as it returns.
            /// </summary>
            public void Pass() => ProcessAllTransactions();
        }

        class WriterPass : NPointWriter
        {
            public WriterPass(NPointSettingsCollection settings) : base(settings, Engine(settings)) { }
            public void Pass() => ProcessAllTransactions();
        }

        /// <summary>The stand-in as a process of its own, with its console lines collected.</summary>
        sealed class StandIn : IDisposable
        {
            readonly Process _process;
            readonly System.Collections.Concurrent.ConcurrentQueue<string> _lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
            public string Url { get; }
            public string[] Lines => _lines.ToArray();

            public StandIn(long maxTransactionBytes = 104857600)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
                // Runs the service assembly with "dotnet exec" and passes the URL and the
                // transaction size limit as command-line arguments.
                foreach (string arg in new[] { "exec", typeof(B2BService.Program).Assembly.Location, "--urls", Url, "--MaxTransactionBytes", maxTransactionBytes.ToString() })
                    start.ArgumentList.Add(arg);
                _process = new Process { StartInfo = start };
                // A null Data marks the end of the output stream and is not queued.
                _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
                _process.Start();
                _process.BeginOutputReadLine();
                // Construction blocks until the process reports that it is listening, so no test
                // calls it before it serves.
                WaitFor("Now listening on");
            }

            public void WaitFor(string text)
            {
                // Polls every 100 ms, up to 300 times (about 30 seconds), then fails with all
                // collected output in the message.
                for (int i = 0; i < 300 && !_lines.Any(l => l.Contains(text)); i++) Thread.Sleep(100);
                Assert.True(_lines.Any(l => l.Contains(text)), $"'{text}' not in the stand-in's output:\n{string.Join("\n", _lines)}");
            }

            public void Dispose()
            {
                // The process is killed and awaited, so it has exited before the next test starts
                // its own instance.
                _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }
    }
}
