/*
 * Hosts the manager as a background service: it waits until a settings collection can be loaded or
 * created, builds an error messaging engine and a ManagerEngine from it, exposes that same engine
 * over a named pipe endpoint, and then blocks in the engine's Run until it returns. Shutdown comes
 * either from the host, through StopAsync and the stopping token, or from RequestStop, which
 * cancels a private token wired to stop the whole application. StopAsync asks the engine to shut
 * down, waits for the background work to exit, and only then calls ShutDown, while the pipe host
 * is stopped from the background thread once Run returns. When no settings file exists, a default
 * one is written and opened up for modification by ordinary users.
 */
using CoreWCF;
using CoreWCF.Configuration;
using log4net;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Solneno.NPoint.ErrorMessaging;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.Manager.Interface;
using NPoint.Communication;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Solneno.NPoint.Manager
{
    public class NPointManagerService : BackgroundService
    {
        private readonly ILog _logger = LogManager.GetLogger("ManagerLog");

        /// <summary>
        /// Cancelled only by RequestStop; the constructor registers StopApplication on its token,
        /// so cancelling it stops the host, which in turn runs StopAsync.
        /// </summary>
        private readonly CancellationTokenSource _stopCts = new();

        /// <summary>
        /// Null until configuration has loaded inside ExecuteAsync, so StopAsync checks it before
        /// each use; a stop during the configuration wait skips both shutdown calls.
        /// </summary>
        private ManagerEngine? _manager;
        /// <summary>
        /// Assigned when the pipe host is built, before it is started, and cleared by
        /// StopNamedPipeHost so a second stop does nothing.
        /// </summary>
        private IWebHost? _namedPipeHost;

        public NPointManagerService(IHostApplicationLifetime lifetime)
        {
            _logger.Info("Initializing NPointManagerService...");
            _stopCts.Token.Register(lifetime.StopApplication);
        }

        /// <summary>
        /// The whole body runs on a thread-pool thread because it sleeps and blocks in Run; if
        /// stoppingToken is already cancelled when Task.Run is called, the delegate never starts.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return Task.Run(() =>
            {
                _logger.Info("OnStart");

                // Poll for configuration
                NPointSettingsCollection config;
                // Retries until a settings collection is obtained; the stopping token is checked
                // only after a failed attempt, before each sleep, so a stop arriving during a
                // sleep is noticed once that interval ends.
                while (!GetConfiguration(out config))
                {
                    if (stoppingToken.IsCancellationRequested)
                        return;

                    try
                    {
                        Thread.Sleep(AppConfigSettings.ReadConfigInterval);
                    }
                    catch (ThreadInterruptedException)
                    {
                        // An interrupt on this thread ends the wait and the whole service body
                        // without creating or running the engine.
                        _logger.Info("Thread interrupted, exiting sleep mode");
                        return;
                    }
                }

                // Initialize error messaging
                ErrorMessagingEngine? emailEngine = null;
                try
                {
                    // Handed to the error messaging engine for remote error reporting; each call
                    // opens a new client for the given URL, disposes it afterwards, and returns
                    // SetError's result while discarding the response text.
                    Func<string, string, string, string, string, string, bool>? errorSender = static (url, srcId, tgtId, txId, compName, errXml) =>
                    {
                        string response = string.Empty;
                        using (B2BHttpClient client = new B2BHttpClient(url, null, B2BHttpClient.DefaultChunkSize, B2BHttpClient.DefaultChunkThreshold, B2BHttpClient.DefaultStreamingMaxReceivedMessageSize))
                        {
                            return client.SetError(srcId, tgtId, txId, compName, errXml, ref response);
                        }
                    };
                    emailEngine = new ErrorMessagingEngine(
                        config.SMTPServerAddress,
                        config.SMTPServerPort,
                        config.SMTPServerUser,
                        config.SMTPServerPassword,
                        config.ErrorEmailRecipientList,
                        config.NPointComponentID,
                        config.NPointComponentName,
                        config.WriteToWindowsEventLog,
                        config.SendEmailReport,
                        config.SendErrorEmailInterval,
                        errorSender);
                }
                catch (Exception ex)
                {
                    // A failure here leaves emailEngine null, and the manager engine is still
                    // created and run with no error messaging.
                    _logger.Error("Failed initializing error messaging engine. Emails will not be sent", ex);
                }

                // Create manager engine
                _manager = new ManagerEngine(this, config, emailEngine);
                // When the host cancels stoppingToken the engine is asked to shut down; StopAsync
                // also calls RequestShutDown directly, so the engine can receive the request
                // twice.
                stoppingToken.Register(_manager.RequestShutDown);

                // Start named pipe host AFTER manager is constructed so the ManagerEngine instance
                // is passed directly to the service.
                StartNamedPipeHost(_manager);

                try
                {
                    _logger.Info("Running manager engine");
                    // Blocks this thread until the engine's run loop returns; any exception is
                    // logged and the pipe host is still stopped in the finally block.
                    _manager.Run();
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception in manager engine", ex);
                }
                finally
                {
                    StopNamedPipeHost();
                }
            }, stoppingToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.Info("OnStop");

            // Signal the manager engine to stop
            if (_manager != null)
            {
                // Requested before base.StopAsync so the blocking Run can return and the
                // background task can finish during the wait below.
                _manager.RequestShutDown();
            }

            // Wait for the ExecuteAsync task to exit before calling ShutDown().
            try
            {
                // BackgroundService cancels stoppingToken here and waits for the ExecuteAsync task
                // or for cancellationToken, whichever comes first; exceptions are logged so
                // ShutDown below still runs.
                await base.StopAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while waiting for the manager engine to stop", ex);
            }

            if (_manager != null)
            {
                // Runs after the wait above; if cancellationToken ended that wait early, Run may
                // still be executing at this point.
                _manager.ShutDown();
            }

            _logger.Info("Bye!");
        }

        /// <summary>
        /// Stops the manager engine
        /// </summary>
        public void RequestStop()
        {
            // Cancelling triggers the StopApplication callback registered in the constructor; the
            // engine itself is told to stop afterwards, through StopAsync.
            _stopCts.Cancel();
        }

        /// <summary>
        /// Starts the CoreWCF Named Pipe host so that ConfigurationManager can call ReadConfiguration/
        /// RefreshConfiguration over WCF. This must run before manager.Run() because Run() blocks.
        /// The ManagerEngine instance is registered via Microsoft.Extensions.DependencyInjection so
        /// the CoreWCF dispatcher resolves the service instance through the DI container.
        /// </summary>
        private void StartNamedPipeHost(ManagerEngine manager)
        {
            string serviceAddress = AppConfigSettings.ManagerServiceAddress;

            try
            {
                // Built here because it needs the live engine; a failure is only logged, and the
                // engine still runs without the pipe endpoint. The web host also gets an HTTP
                // listener on loopback port 0, which lets the operating system pick a free port.
                _namedPipeHost = WebHost.CreateDefaultBuilder()
                    .UseNetNamedPipe(options =>
                    {
                        // The endpoint added below with an empty relative address is served at
                        // this base address.
                        options.Listen(new Uri(serviceAddress));
                    })
                    .UseUrls("http://127.0.0.1:0")  // Loopback only, on an ephemeral port
                    .ConfigureServices(services =>
                    {
                        // AddServiceModelServices is required for UseServiceModel below;
                        // registering the existing engine as a singleton makes the dispatcher use
                        // that instance instead of constructing a new ManagerEngine.
                        services.AddServiceModelServices();
                        // Register the live ManagerEngine instance so the CoreWCF dispatcher
                        // resolves it as the service instance.
                        services.AddSingleton(manager);
                    })
                    .Configure(app =>
                    {
                        app.UseServiceModel(builder =>
                        {
                            builder.AddService<ManagerEngine>();
                            builder.AddServiceEndpoint<ManagerEngine, INPointManager>(
                                new NetNamedPipeBinding(),
                                "");
                        });
                    })
                    .SuppressStatusMessages(true)
                    .Build();

                _namedPipeHost.Start();
                _logger.Info("Manager Named Pipe service host started at: " + serviceAddress);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed starting Manager Named Pipe service host. " +
                              "ConfigurationManager will not be able to refresh or update.", ex);
            }
        }

        /// <summary>
        /// Stops the Named Pipe host gracefully (called after manager engine exits).
        /// </summary>
        private void StopNamedPipeHost()
        {
            if (_namedPipeHost != null)
            {
                try
                {
                    // Stopped synchronously because it is called from the background thread's
                    // finally block; Dispose and clearing the field run even if stopping throws.
                    _namedPipeHost.StopAsync().GetAwaiter().GetResult();
                    _logger.Info("Manager Named Pipe service host stopped");
                }
                catch (Exception ex)
                {
                    _logger.Warn("Error stopping Manager Named Pipe service host", ex);
                }

                _namedPipeHost.Dispose();
                _namedPipeHost = null;
            }
        }

        /// <summary>
        /// Gets the configuration. If the configuration file does not exist (fresh install),
        /// a default configuration is created automatically so the service can start without
        /// requiring ConfigurationManager to be run first.
        /// </summary>
        /// <param name="config">Configuration</param>
        /// <returns>true if configuration was loaded (or created); false if loading failed</returns>
        private bool GetConfiguration(out NPointSettingsCollection config)
        {
            _logger.Info("Getting configuration...");
            string configFilePath = AppConfigSettings.ConfigFilePath;

            // A missing file is treated as a fresh install; an existing file is never replaced by
            // defaults, so one that cannot be read keeps the caller retrying.
            if (!File.Exists(configFilePath))
            {
                _logger.Info("data.bin not found — creating default configuration for fresh install.");
                try
                {
                    config = CreateDefaultConfiguration(configFilePath);
                    return true;
                }
                catch (Exception ex)
                {
                    config = null;
                    _logger.Error("Failed to create default configuration", ex);
                    return false;
                }
            }

            try
            {
                config = NPointSettingsCollection.Read(configFilePath);
                return true;
            }
            catch (Exception ex)
            {
                config = null;
                // Logged at Info level; returning false makes the caller sleep for
                // ReadConfigInterval and try again until a read succeeds.
                _logger.Info("Failed getting configuration", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes a default NPointSettingsCollection to <paramref name="configPath"/> using
        /// the standard ProgramData paths. SMTP credentials are left empty;
        /// ConfigurationManager can be used later to enter SMTP details.
        /// </summary>
        private NPointSettingsCollection CreateDefaultConfiguration(string configPath)
        {
            // NPointComponentIDEncrypted receives a fresh GUID string, so each new install gets
            // its own value; executables and folders all point to the install root, and SMTP
            // settings stay empty for later entry.
            NPointSettingsCollection config = new NPointSettingsCollection
            {
                NPointComponentIDEncrypted  = Guid.NewGuid().ToString(),
                ConfigurationVersion        = "1",
                ManagerFolder               = NPointPaths.InstallRoot,
                ReaderExePath               = System.IO.Path.Combine(NPointPaths.InstallRoot, "NPointReader.exe"),
                WriterExePath               = System.IO.Path.Combine(NPointPaths.InstallRoot, "NPointWriter.exe"),
                UpdaterExePath              = System.IO.Path.Combine(NPointPaths.InstallRoot, "NPointUpdater.exe"),
                ConfigurationManagerFolder  = NPointPaths.InstallRoot,
                SMTPServerAddress           = "",
                SMTPServerPasswordEncrypted = "",
                SMTPServerPort              = 25,
                SMTPServerUser              = "",
                ReaderInterval              = 180000,
                WriterInterval              = 900000,
                SendErrorEmailInterval      = 900000,
                DaysToSaveBackup            = 30,
                ReaderFolderPath            = NPointPaths.InstallRoot,
                WriterFolderPath            = NPointPaths.InstallRoot,
                NPointServiceUrl            = "https://service.example/npointapi",
                WriteToWindowsEventLog      = true,
                SendEmailReport             = true,
                Registered                  = false
            };

            // CreateDirectory does nothing if the folder exists; Create needs the folder, and the
            // ACL step must follow Create because it edits the security descriptor of the written
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            config.Create(configPath);
            SetDataBinAcl(configPath);

            _logger.Info("Default configuration written to: " + configPath);
            return config;
        }

        /// <summary>
        /// Grants Users Modify permission on the config file so ConfigurationManager
        /// can update it without requiring elevation. Non-fatal on failure.
        /// </summary>
        private void SetDataBinAcl(string filePath)
        {
            try
            {
                var fileInfo   = new FileInfo(filePath);
                var accessControl = fileInfo.GetAccessControl();
                // Grants Modify to the built-in Users group, named by its well-known SID rather
                // than a localized group name; AddAccessRule keeps the file's existing rules.
                var usersRule  = new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                    System.Security.AccessControl.FileSystemRights.Modify,
                    System.Security.AccessControl.AccessControlType.Allow);
                accessControl.AddAccessRule(usersRule);
                fileInfo.SetAccessControl(accessControl);
                _logger.Info("ACL set on " + filePath + " — Users have Modify permission.");
            }
            catch (Exception ex)
            {
                // Only a warning: the default configuration has already been written and is still
                // returned and used.
                _logger.Warn("Failed to set ACL on " + filePath + ": " + ex.Message);
            }
        }
    }
}
