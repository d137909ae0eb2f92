/*
 * Issue 3: the Manager, Reader and Writer as one installation, tied together by the named-pipe
 * control channel. The Manager's host is built as its Program builds it (its settings are this test
 * host's testhost.dll.config, its data.bin and logs are beside the test assembly); the Reader and
 * Writer run as the child processes it starts, from a copy of the build output whose configs name
 * this test's pipes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Solneno;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.Manager;
using Solneno.NPoint.Manager.Interface;
using Xunit;

namespace NPoint.Pipe.Tests
{
    /// <summary>A copy of the build output from which the Manager starts the workers.</summary>
    public sealed class WorkerInstall : IDisposable
    {
        /// <summary>
        /// As an xUnit class fixture, this copy is made once and shared by every test in
        /// ManagerPipeTests, which is why the test constructor clears its logs.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "npoint-pipe-tests-" + Guid.NewGuid().ToString("N"));

        public WorkerInstall()
        {
            Directory.CreateDirectory(Folder);
            // Only the files at the top of the build output are copied, not its subfolders.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            foreach (string name in new[] { "NPointReader", "NPointWriter" })
            {
                // Each worker's config is rewritten as text so its pipe addresses move under
                // localhost/PipeTests, where the tests call them, and the resend interval drops
                // from 5 to 0; a replace that matches nothing leaves the config unchanged.
                string config = Path.Combine(Folder, name + ".dll.config");
                // The Writer retries a failed GetTransaction at once, so its passes end quickly.
                File.WriteAllText(config, File.ReadAllText(config).Replace("localhost/NPoint", "localhost/PipeTests")
                    .Replace("\"Send exception resend interval minutes\" value=\"5\"", "\"Send exception resend interval minutes\" value=\"0\""));
            }
        }

        /// <summary>
        /// Workers write their logs into a logs folder beside the copied executables, one file per
        /// worker name.
        /// </summary>
        public string Log(string name) => Path.Combine(Folder, NPointPaths.LogsFolderName, name + ".log");

        public void Dispose() => Directory.Delete(Folder, true);
    }

    public sealed class ManagerPipeTests : IClassFixture<WorkerInstall>, IDisposable
    {
        private const string Key = "ENCRYPTION_KEY_PLACEHOLDER";
        private readonly WorkerInstall _install;
        private readonly string _data = Path.Combine(Path.GetTempPath(), "npoint-pipe-data-" + Guid.NewGuid().ToString("N"));
        private IHost _host;

        public ManagerPipeTests(WorkerInstall install)
        {
            _install = install;
            Directory.CreateDirectory(Path.Combine(_data, "in"));
            Directory.CreateDirectory(Path.Combine(_data, "out"));
            // The install folder outlives each test, so earlier workers' log lines are deleted
            // here; otherwise checks such as "Processing ended" could pass on an earlier test's
            // output.
            string logs = Path.GetDirectoryName(install.Log("NPointReader"));
            if (Directory.Exists(logs))
            {
                Directory.Delete(logs, true);
            }
        }

        public void Dispose()
        {
            if (_host != null)
            {
                // Ids are taken before stopping, because a stopped worker's Process may be
                // disposed. Any worker still running after StopAsync is killed so it does not
                // outlive the test; that wait is capped at 60 seconds and its failure is ignored.
                int[] workers = { Pid("_reader"), Pid("_writer") };
                try { _host.StopAsync().Wait(TimeSpan.FromSeconds(60)); }
                catch (AggregateException) { }
                foreach (int pid in workers.Where(Running))
                {
                    Process.GetProcessById(pid).Kill();
                }
                _host.Dispose();
            }
            Directory.Delete(_data, true);
        }

        /// <summary>
        /// Writes data.bin where the Manager reads it at start. The default service URL is loopback
        /// port 1, where no test listens, so service calls fail unless a test passes a listener's
        /// URL. registered false makes the Manager register first, and readerExePath lets a test
        /// name a missing executable.
        /// </summary>
        private void WriteSettings(bool read, bool write, string serviceUrl = "http://localhost:1/NPointService", string readerExePath = null, bool registered = true)
        {
            NPointSettingsCollection settings = new NPointSettingsCollection
            {
                NPointComponentName = "PipeTests",
                NPointComponentID = "pipe-tests-component",
                ConfigurationVersion = "1",
                DaysToSaveBackup = 7,
                NPointServiceUrl = serviceUrl,
                Registered = registered,
                ReaderInterval = 60000,
                WriterInterval = 60000,
                ReaderExePath = readerExePath ?? Path.Combine(_install.Folder, "NPointReader"),
                WriterExePath = Path.Combine(_install.Folder, "NPointWriter"),
            };
            NPointSettings site = new NPointSettings
            {
                CompanyName = "Company",
                B2BServiceUrl = "http://localhost:1/B2B",
                IDEncrypted = new Cryptographer().Encrypt("site-1", Key),
                SourceSiteIDEncrypted = new Cryptographer().Encrypt("source-1", Key),
                TargetID = "target-1",
            };
            // The flags decide whether the site gets a read folder, a write folder or both, each
            // inside this test's own data folder.
            if (read) site.ReadFolderSettings.Add(new ReadDataFolderSettings { FolderPath = Path.Combine(_data, "in"), FileTypeToRead = "*.xml" });
            if (write) site.WriteFolderSettings.Add(new WriteDataFolderSettings { FolderPath = Path.Combine(_data, "out"), Session = "default" });
            settings.NPointSettings[site.IDEncrypted] = site;
            settings.Create(AppConfigSettings.ConfigFilePath);
        }

        /// <summary>The host of the Manager's Program; its StopAsync is what Ctrl+C and SIGTERM run.</summary>
        private void StartManager()
        {
            // UseWindowsService only takes effect when the process runs as a Windows service, so
            // here this is a plain host running NPointManagerService.
            _host = Host.CreateDefaultBuilder()
                .UseWindowsService(options => { options.ServiceName = "NPointManager"; })
                .ConfigureServices(services => { services.AddHostedService<NPointManagerService>(); })
                .Build();
            // Because workers and log lines can appear after Start returns, tests poll for them
            // with Until instead of assuming they exist.
            _host.Start();
        }

        /// <summary>
        /// The engine sits in the private _manager field of the single NPointManagerService; Worker
        /// and UpdateTimer allow it to be null.
        /// </summary>
        private object Engine => typeof(NPointManagerService).GetField("_manager", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(_host.Services.GetServices<IHostedService>().OfType<NPointManagerService>().Single());

        /// <summary>
        /// field names the engine's private Process field, _reader or _writer; a different Process
        /// object there after a kill shows the worker was started again.
        /// </summary>
        private Process Worker(string field) => Engine == null ? null : (Process)Engine.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Engine);

        /// <summary>The worker's process id, or 0 when there is none (ShutDownModule disposes the Process it stopped).</summary>
        private int Pid(string field)
        {
            // Process.Id throws InvalidOperationException when no process is associated with the
            // object, and that case is mapped to 0 like a missing worker.
            try { return Worker(field)?.Id ?? 0; }
            catch (InvalidOperationException) { return 0; }
        }

        private System.Timers.Timer UpdateTimer => (System.Timers.Timer)Engine?.GetType().GetField("_updateTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Engine);

        /// <summary>
        /// This check works only on Linux: a process counts as running when /proc has its stat file
        /// and its state, the field after the parenthesised name, is not Z. An exited child that
        /// has not been reaped is a zombie, and pid 0 gives false because /proc/0 does not exist.
        /// </summary>
        private static bool Running(int pid) => File.Exists($"/proc/{pid}/stat") && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");

        /// <summary>
        /// Polls every 100 ms for up to the given seconds, then asserts the condition once more so
        /// that a timeout fails the test with this message.
        /// </summary>
        private static void Until(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), "condition not met within " + seconds + " s");
        }

        /// <summary>
        /// Workers keep their logs open for writing, so the reader must allow ReadWrite and Delete
        /// sharing; a log not yet written reads as empty, letting Until keep polling instead of
        /// failing.
        /// </summary>
        private static string ReadShared(string path) =>
            File.Exists(path) ? new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)).ReadToEnd() : string.Empty;

        /// <summary>
        /// The two-second OpenTimeout makes a call to a pipe nobody hosts fail quickly; the caller
        /// must close factory when done.
        /// </summary>
        private static T Client<T>(string address, out ChannelFactory<T> factory)
        {
            factory = new ChannelFactory<T>(new NetNamedPipeBinding { OpenTimeout = TimeSpan.FromSeconds(2) });
            return factory.CreateChannel(new EndpointAddress(address));
        }

        /// <summary>An NPoint service on a free loopback port whose calls the test answers with <see cref="Answer" />.</summary>
        private static HttpListener NPointService(out string url)
        {
            // Binding port 0 lets the system pick a free port, which is then released and claimed
            // by the HttpListener.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            HttpListener service = new HttpListener();
            service.Prefixes.Add($"http://localhost:{port}/");
            service.Start();
            // The prefix covers the whole port, so requests to /NPointService or any other path
            // reach this listener.
            url = $"http://localhost:{port}/NPointService";
            return service;
        }

        /// <summary>Waits for the next call of operation (or the one already received) and answers it with result; returns the request's body.</summary>
        private static string Answer(HttpListener service, string operation, string result, Task<HttpListenerContext> request = null)
        {
            // Passing request answers a call that was accepted earlier and held; otherwise the
            // next call is awaited for up to 30 seconds.
            request ??= service.GetContextAsync();
            Assert.True(request.Wait(TimeSpan.FromSeconds(30)));
            string body = new StreamReader(request.Result.Request.InputStream).ReadToEnd();
            request.Result.Response.ContentType = "text/xml; charset=utf-8";
            // The reply is a SOAP envelope: for operation "RegisterNPoint" and result
            // "<RegisterNPointResult>true</RegisterNPointResult>", the body holds a
            // RegisterNPointResponse element wrapping that result.
            request.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                $"<{operation}Response xmlns=\"http://tempuri.org/\">{result}</{operation}Response></s:Body></s:Envelope>"));
            request.Result.Response.Close();
            return body;
        }

        /// <summary>Starts both workers and waits until each has ended a pass and sleeps in its run loop.</summary>
        private int StartBothAndWaitForTheWriter()
        {
            WriteSettings(read: true, write: true);
            StartManager();
            Until(() => ReadShared(_install.Log("NPointReader")).Contains("Processing ended, will now sleep")
                        && ReadShared(_install.Log("NPointWriter")).Contains("Processing ended, will now sleep"));
            // The reader's id is returned so a caller can later check that this exact process has
            // gone.
            return Pid("_reader");
        }

        [Fact]
        public void ManagerStartsTheReaderAndTheWriterWhichRunAndHostTheirPipes()
        {
            StartBothAndWaitForTheWriter();

            // "Running module" is polled for in the Reader's log because it may not be written yet
            // when the pass-end line appears.
            Until(() => ReadShared(_install.Log("NPointReader")).Contains("Running module"));
            Assert.Contains("Named Pipe service host started at: net.pipe://localhost/PipeTestsReader", ReadShared(_install.Log("NPointReader")));
            Assert.Contains("Running module", ReadShared(_install.Log("NPointWriter")));
            Assert.True(Running(Pid("_reader")) && Running(Pid("_writer")));
        }

        [Fact]
        public void KeepAliveStartsAKilledWorkerAgain()
        {
            WriteSettings(read: true, write: false);
            StartManager();
            Until(() => Worker("_reader") != null);
            Process killed = Worker("_reader");

            killed.Kill();

            // A kill alone is not enough: the test needs a new Process object in _reader with a
            // live process behind it.
            Until(() => Worker("_reader") != killed && Running(Pid("_reader")));
        }

        [Fact]
        public void RefreshServiceOverThePipeShutsDownAndRestartsTheWorkers()
        {
            int oldReader = StartBothAndWaitForTheWriter();
            int oldWriter = Pid("_writer");

            // RefreshService goes over the Manager's own pipe, and the factory is closed right
            // after that single call.
            bool refreshed = Client<INPointManager>("net.pipe://localhost/PipeTestsManager", out ChannelFactory<INPointManager> factory).RefreshService();
            factory.Close();

            Assert.True(refreshed);
            // The refresh stops the old workers, which log the shutdown instruction, and starts
            // new ones with different ids.
            Until(() => !Running(oldReader) && !Running(oldWriter));
            Assert.Contains("Received shutdown instruction", ReadShared(_install.Log("NPointReader")));
            Assert.Contains("Received shutdown instruction", ReadShared(_install.Log("NPointWriter")));
            Assert.True(Running(Pid("_reader")) && Running(Pid("_writer")));
            Assert.NotEqual(oldReader, Pid("_reader"));
            Assert.NotEqual(oldWriter, Pid("_writer"));
        }

        [Fact]
        public void ARefreshWithAnUnreadableDataBinFailsAndARefreshAfterItIsMendedStartsTheWorkers()
        {
            StartBothAndWaitForTheWriter();
            byte[] settings = File.ReadAllBytes(AppConfigSettings.ConfigFilePath);
            // With unreadable data.bin, RefreshService returns false instead of faulting the pipe
            // call, and the same channel succeeds once the original bytes are back.
            File.WriteAllText(AppConfigSettings.ConfigFilePath, "not settings");
            INPointManager manager = Client<INPointManager>("net.pipe://localhost/PipeTestsManager", out ChannelFactory<INPointManager> factory);

            Assert.False(manager.RefreshService());
            File.WriteAllBytes(AppConfigSettings.ConfigFilePath, settings);
            Assert.True(manager.RefreshService());
            factory.Close();

            Assert.True(Running(Pid("_reader")) && Running(Pid("_writer")));
        }

        [Fact]
        public void UpdateNowOverThePipeAsksTheServiceForUpdateInstructions()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using HttpListener service = new HttpListener();
            service.Prefixes.Add($"http://localhost:{port}/");
            service.Start();
            WriteSettings(read: true, write: false, serviceUrl: $"http://localhost:{port}/NPointService");
            StartManager();
            Until(() => Worker("_reader") != null);
            // Accepting begins before UpdateNow so the Manager's call is caught; the body must
            // carry the operation name and the component id from the settings.
            var request = service.GetContextAsync();

            bool started = Client<INPointManager>("net.pipe://localhost/PipeTestsManager", out ChannelFactory<INPointManager> factory).UpdateNow();
            factory.Close();

            Assert.True(started);
            Assert.True(request.Wait(TimeSpan.FromSeconds(30)));
            string body = new StreamReader(request.Result.Request.InputStream).ReadToEnd();
            Assert.Contains("GetUpdateInstructions", body);
            Assert.Contains("pipe-tests-component", body);
            // A 500 status makes the Manager's call fail, which is enough here because only the
            // request is checked.
            request.Result.Response.StatusCode = 500;
            request.Result.Response.Close();
        }

        [Fact]
        public void AfterAnUpdateCheckOverThePipeTheUpdateTimerRunsAgain()
        {
            using HttpListener service = NPointService(out string url);
            WriteSettings(read: true, write: false, serviceUrl: url);
            StartManager();
            // UpdateNow is called only once the timer is enabled, and the test passes when the
            // timer is enabled again after the answered check.
            Until(() => UpdateTimer?.Enabled == true);

            Assert.True(Client<INPointManager>("net.pipe://localhost/PipeTestsManager", out ChannelFactory<INPointManager> factory).UpdateNow());
            factory.Close();
            Answer(service, "GetUpdateInstructions", "<GetUpdateInstructionsResult />");

            Until(() => UpdateTimer.Enabled);
        }

        [Fact]
        public void ARegistrationTheServiceRefusesIsTriedAgain()
        {
            using HttpListener service = NPointService(out string url);
            WriteSettings(read: true, write: false, serviceUrl: url, registered: false);
            StartManager();

            // The first answer refuses registration and the Manager calls again; the second
            // accepts it, after which the reader starts and data.bin records Registered as true.
            Assert.Contains("RegisterNPoint", Answer(service, "RegisterNPoint", "<RegisterNPointResult>false</RegisterNPointResult>"));
            Assert.Contains("RegisterNPoint", Answer(service, "RegisterNPoint", "<RegisterNPointResult>true</RegisterNPointResult>"));

            Until(() => Worker("_reader") != null);
            Assert.True(NPointSettingsCollection.Read(AppConfigSettings.ConfigFilePath).Registered);
        }

        [Fact]
        public void ARefreshWhileTheFirstRegistrationWaitsStartsTheTimersAndTheRetryStartsNoSecondWorker()
        {
            using HttpListener service = NPointService(out string url);
            WriteSettings(read: true, write: false, serviceUrl: url, registered: false);
            StartManager();
            // The start-up registration's call stays unanswered, as if it slept before its retry.
            Task<HttpListenerContext> startupRegistration = service.GetContextAsync();
            // Holding this request makes the next call Answer accepts the refresh's own
            // registration, not the start-up one.
            Assert.True(startupRegistration.Wait(TimeSpan.FromSeconds(30)));

            // This runs on another task because the test must answer the registration call the
            // refresh makes before it can read the result.
            Task<bool> refresh = Task.Run(() => Client<INPointManager>("net.pipe://localhost/PipeTestsManager", out ChannelFactory<INPointManager> factory).RefreshService());
            Answer(service, "RegisterNPoint", "<RegisterNPointResult>true</RegisterNPointResult>");
            Assert.True(refresh.Result);
            // Killing the reader checks that the keep-alive works after the refresh.
            Process killed = Worker("_reader");
            killed.Kill();
            Until(() => Worker("_reader") != killed && Running(Pid("_reader")));
            int reader = Pid("_reader");

            // The held start-up call is only now answered; three seconds later the reader has the
            // same id, so the late registration neither started a second worker nor replaced the
            // first.
            Answer(service, "RegisterNPoint", "<RegisterNPointResult>true</RegisterNPointResult>", startupRegistration);
            Thread.Sleep(3000);

            Assert.Equal(reader, Pid("_reader"));
            // Stopping must finish within 60 seconds and leave no reader running five seconds
            // later.
            Assert.True(_host.StopAsync().Wait(TimeSpan.FromSeconds(60)));
            Until(() => !Running(reader), 5);
        }

        [Fact]
        public void StoppingTheManagerShutsDownEachWorkerWhichExitsByItself()
        {
            int reader = StartBothAndWaitForTheWriter();
            int writer = Pid("_writer");

            Assert.True(_host.StopAsync().Wait(TimeSpan.FromSeconds(60)));
            _host.Dispose();
            // Setting _host to null keeps Dispose from stopping the host again or killing the
            // workers, so they must exit by themselves.
            _host = null;

            Until(() => !Running(reader) && !Running(writer), 5);
            Assert.Contains("Received shutdown instruction", ReadShared(_install.Log("NPointReader")));
            Assert.Contains("Received shutdown instruction", ReadShared(_install.Log("NPointWriter")));
        }

        [Fact]
        public void CleanupAtStartDeletesBackupsAndLogsOlderThanDaysToSaveBackup()
        {
            // Backups lie under the copied install, while logs lie under the test's own base
            // directory, which is the Manager's folder.
            string backup = Path.Combine(_install.Folder, "Transaction backup");
            string logs = Path.Combine(AppContext.BaseDirectory, NPointPaths.LogsFolderName);
            Directory.CreateDirectory(Path.Combine(backup, "old"));
            Directory.CreateDirectory(Path.Combine(backup, "new"));
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(backup, "new", "old.xml"), "");
            File.WriteAllText(Path.Combine(logs, "old.log"), "");
            File.WriteAllText(Path.Combine(logs, "new.log"), "");
            // Items dated eight days back are older than the DaysToSaveBackup of 7 that
            // WriteSettings stores; the new folder and new.log keep the current time.
            Directory.SetLastWriteTime(Path.Combine(backup, "old"), DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(Path.Combine(backup, "new", "old.xml"), DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(Path.Combine(logs, "old.log"), DateTime.Now.AddDays(-8));
            WriteSettings(read: true, write: false);

            StartManager();

            // Only the log deletion is polled, so the backup cleanup is expected to be finished by
            // the time the old log has gone.
            Until(() => !File.Exists(Path.Combine(logs, "old.log")));
            Assert.False(Directory.Exists(Path.Combine(backup, "old")));
            Assert.False(File.Exists(Path.Combine(backup, "new", "old.xml")));
            // A folder holding an old file loses that file but is kept itself.
            Assert.True(Directory.Exists(Path.Combine(backup, "new")));
            Assert.True(File.Exists(Path.Combine(logs, "new.log")));
        }

        [Fact]
        public void AWorkerThatCannotBeStartedStopsTheService()
        {
            // A reader path inside a folder that does not exist cannot be started, and the Manager
            // then stops the host, seen as ApplicationStopping being cancelled.
            WriteSettings(read: true, write: false, readerExePath: Path.Combine(_data, "missing", "NPointReader.exe"));

            StartManager();

            Until(() => _host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        }

        [Fact]
        public void ShuttingDownAModuleWithNoListenerFailsWithinTheOpenTimeout()
        {
            // The engine is built directly with three null constructor arguments, outside any
            // host, so ShutDownModule can be called on its own through reflection.
            object engine = Activator.CreateInstance(typeof(NPointManagerService).Assembly.GetType("Solneno.NPoint.Manager.ManagerEngine"), null, null, null);
            MethodInfo shutDownModule = engine.GetType().GetMethod("ShutDownModule", BindingFlags.NonPublic | BindingFlags.Instance);

            // With no service on the address and the current process as the module, ShutDownModule
            // returns false rather than throwing.
            bool shutDown = (bool)shutDownModule.Invoke(engine, new object[] { "net.pipe://localhost/PipeTestsNobody", Process.GetCurrentProcess() });

            Assert.False(shutDown);
        }
    }
}
