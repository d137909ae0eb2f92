/*
 * Supervises two worker executables, a reader and a writer. Run registers the installation with a
 * remote service, starts each worker whose folders are configured and arms the update, keep-alive
 * and daily cleanup timers, then blocks until a shutdown is signalled. Timer callbacks restart
 * workers that have vanished, poll for update instructions and hand downloaded files to an updater
 * executable, and prune old backup and log files. RefreshService and ShutDown stop the workers
 * through a named-pipe ShutDown call with retries, killing them when that fails. The
 * configuration, the worker Process handles and the stop flags are shared between the Run thread,
 * the timer threads and callers of the public methods.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Timers;
using log4net;
using Solneno.NPoint.Manager.Interface;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.ErrorMessaging;
using NPoint.Communication;

namespace Solneno.NPoint.Manager
{
    internal class ManagerEngine : INPointManager
    {
        private readonly ILog _managerLog = LogManager.GetLogger("ManagerLog");
        /// <summary>
        /// Only the files directly in this folder are pruned by CleanUpModuleLog; subfolders are
        /// not visited.
        /// </summary>
        private static readonly string CentralLogDirectory = NPointPaths.LogsFolder;
        private readonly NPointManagerService _managerController;
        /// <summary>
        /// Null when the worker was not started, has been shut down, or failed to start; keep-alive
        /// and shutdown skip a null handle.
        /// </summary>
        private Process _reader;
        private Process _writer;
        /// <summary>
        /// Replaced by RefreshService only after a new configuration has been read successfully, so
        /// a failed read keeps the previous settings.
        /// </summary>
        private NPointSettingsCollection _config;
        /// <summary>
        /// All three timers are created here but get intervals and Elapsed handlers only in
        /// InitTimers.
        /// </summary>
        private System.Timers.Timer _updateTimer = new System.Timers.Timer();
        private System.Timers.Timer _keepAliveTimer = new System.Timers.Timer();
        private System.Timers.Timer _cleanupTimer = new System.Timers.Timer();
        private readonly ErrorMessagingEngine _errorMessaging;
        /// <summary>
        /// Filled in by Run and sent with every registration call.
        /// </summary>
        private string _productVersion = string.Empty;

        // hosted-singleton shutdown state
        private const int ShutDownAttempts = 5;
        /// <summary>
        /// With 5 attempts there are at most 4 pauses of 1000 ms between them, so about 4 seconds
        /// of waiting on top of the attempts themselves.
        /// </summary>
        private const int ShutDownRetryDelayMilliseconds = 1000;
        /// <summary>
        /// Converted to 30000 ms when waiting for a killed worker to exit.
        /// </summary>
        private static readonly TimeSpan WorkerKillTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Run blocks on this event; RequestShutDown sets it, and it is never reset, so a later
        /// wait returns at once.
        /// </summary>
        private readonly ManualResetEventSlim _shutdownEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Volatile because timer callbacks on pool threads read it while another thread sets it.
        /// </summary>
        private volatile bool _stopRequested;
        /// <summary>
        /// Guards InitTimers so the Elapsed handlers are attached only once, whether Run or
        /// RefreshService gets there first.
        /// </summary>
        private volatile bool _timersInitialized;

        /// <summary>
        /// Only stores its collaborators; no process or timer is started until Run.
        /// </summary>
        public ManagerEngine(NPointManagerService managerController, NPointSettingsCollection config, ErrorMessagingEngine errorMessaging)
        {
            _managerLog.Info("Initializing manager engine");
            _managerController = managerController;
            _config = config;
            _errorMessaging = errorMessaging;
        }

        public void Run()
        {
            _managerLog.Info("Running manager");
            // The version comes from the file version resource of the calling assembly's file, not
            // from a setting.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location);
            _productVersion = versionInfo.ProductVersion;

            _managerLog.Info("Product version is: " + _productVersion);
            _managerLog.Info("Configuration version is: " + _config.ConfigurationVersion);

            // May block for a long time retrying; on final failure it has already called ShutDown,
            // so Run just returns.
            if (!HandleRegistration())
            {
                return;
            }

            // A Stop request can land while we were registering — honour it before starting the workers so we never
            // spawn orphaned reader/writer processes.
            if (_stopRequested)
            {
                _managerLog.Info("Shutdown was requested during registration — not starting worker processes.");
                return;
            }

            // A Refresh while the registration waited to retry has started the workers and the timers already.
            if (_timersInitialized)
            {
                // RefreshService already started the workers and timers, so starting them here
                // would spawn a second pair; just wait for shutdown.
                _shutdownEvent.Wait();
                return;
            }

            // On failure StartReaderAndWriter has already asked the controller to stop.
            if (!StartReaderAndWriter())
            {
                return;
            }

            // A Stop request can land while the workers were starting (between the two Start calls, or while waiting
            // on the writer timeout) — stop them again so they never outlive the manager.
            if (_stopRequested)
            {
                _managerLog.Info("Shutdown was requested while starting workers — stopping them again.");
                ShutDownWorkers();
                return;
            }
            // Timers start only after the workers exist, so the first keep-alive tick finds real
            // handles to check.
            InitTimers();

            // Blocks the calling thread until RequestShutDown sets the event.
            _shutdownEvent.Wait();
        }

        /// <summary>
        /// Sets the stop flag and halts the timers before stopping the workers, so a keep-alive
        /// tick cannot restart a worker that is being shut down.
        /// </summary>
        public void ShutDown()
        {
            RequestShutDown();
            _managerLog.Info("Shutting down worker processes...");
            ShutDownWorkers();
            _managerLog.Info("Disposing of unmanaged objects...");
            // After disposal the timers cannot be restarted, so ShutDown is meant to be the last
            // call on this engine.
            _updateTimer.Dispose();
            _keepAliveTimer.Dispose();
            _cleanupTimer.Dispose();
            _managerLog.Info("Exiting");
        }

        /// <summary>
        ///     Signal a graceful hosted-singleton shutdown.
        /// </summary>
        public void RequestShutDown()
        {
            // Set first so timer callbacks and Run see it before the timers are stopped and the
            // event released.
            _stopRequested = true;
            _keepAliveTimer.Stop();
            _updateTimer.Stop();
            _cleanupTimer.Stop();
            // Releases Run's Wait; the worker processes are not touched here.
            _shutdownEvent.Set();
        }

        /// <summary>
        ///     Stop the worker (reader/writer) processes. Tries a graceful shutdown first; if the workers can't be stopped
        ///     after <see cref="ShutDownAttempts" /> attempts they are forcibly terminated so no orphaned
        ///     worker process is left behind.
        /// </summary>
        /// <returns><c>true</c> if the workers are down (gracefully or not), <c>false</c> if one could not be stopped at all.</returns>
        private bool ShutDownWorkers()
        {
            // Each attempt retries only the workers still held: one that already stopped was set
            // to null and is skipped.
            for (int attempt = 1; attempt <= ShutDownAttempts; attempt++)
            {
                if (ShutDownReaderAndWriter())
                {
                    return true;
                }

                _managerLog.Warn($"Graceful worker shutdown attempt {attempt} of {ShutDownAttempts} did not succeed.");
                if (attempt < ShutDownAttempts)
                {
                    Thread.Sleep(ShutDownRetryDelayMilliseconds);
                }
            }

            _managerLog.Error($"Workers did not shut down gracefully after {ShutDownAttempts} attempts — terminating them so no orphaned processes are left behind.");
            // Both workers are handled even if the reader fails, and the result is true only when
            // both are gone.
            bool readerDown = TerminateWorker(ref _reader, "Reader");
            bool writerDown = TerminateWorker(ref _writer, "Writer");
            return readerDown && writerDown;
        }

        /// <summary>
        ///     Kill a worker that is still running after it could not be stopped gracefully, and make sure it has exited so it
        ///     can't linger as an orphan.
        /// </summary>
        private bool TerminateWorker(ref Process worker, string processName)
        {
            // A null handle means nothing is running under this name, which counts as down.
            if (worker == null)
            {
                return true;
            }

            try
            {
                if (!worker.HasExited)
                {
                    _managerLog.Warn($"Terminating {processName} process {worker.Id}.");
                    // Kill(true) ends the whole process tree, so children started by the worker go
                    // too.
                    worker.Kill(true);
                    if (!worker.WaitForExit(Convert.ToInt32(WorkerKillTimeout.TotalMilliseconds)))
                    {
                        _managerLog.Error($"{processName} process {worker.Id} did not exit after being terminated.");
                        return false;
                    }
                }

                // Disposal and nulling go through the ref parameter, so the _reader or _writer
                // field itself is cleared.
                worker.Dispose();
                worker = null;
                return true;
            }
            catch (Exception ex)
            {
                _managerLog.Error("Failed terminating " + processName, ex);
                return false;
            }
        }

        /// <summary>
        /// Stopping the keep-alive timer first keeps it from restarting workers while they are
        /// being shut down for the refresh.
        /// </summary>
        public bool RefreshService()
        {
            //Stop update and keepalive checks
            _keepAliveTimer.Stop();
            _updateTimer.Stop();

            //Shutdown reader and writer processes (kills any orphan if they don't stop gracefully)
            _managerLog.Info("Refreshing service");
            // ShutDownWorkers retries gracefully and then kills, so false means a worker survived
            // even being killed.
            if (!ShutDownWorkers())
            {
                _managerLog.Error("Manager can't be refreshed — the worker processes could not be stopped.");
                // The old workers are still running in this case, so the checks are resumed
                // against them.
                _keepAliveTimer.Start();
                _updateTimer.Start();
                return false;
            }

            //Get config
            if (!GetConfiguration(out NPointSettingsCollection config))
            {
                _managerLog.Error("Manager can't be refreshed");
                return false;
            }
            // The new settings are used by StartReaderAndWriter and by all later timer callbacks.
            _config = config;

            //Start reader and writer processes
            _managerLog.Info("Restarting reader and writer");
            if (!StartReaderAndWriter())
            {
                _managerLog.Error("Manager can't be refreshed");
                return false;
            }

            //Register nPoint
            if (!HandleRegistration())
            {
                // A refresh re-enters the registration loop only if the configuration is
                // unregistered, and on final failure that loop calls ShutDown.
                return false;
            }

            _managerLog.Info("Manager was successfully refreshed");

            //Set the timers up if the start-up registration still waits to retry
            if (!_timersInitialized)
            {
                // Covers a refresh that lands while Run is still sleeping between registration
                // retries; Run then sees the flag and skips its own start.
                InitTimers();
            }

            //Restart update and keepalive checks
            _keepAliveTimer.Start();
            _updateTimer.Start();
            return true;
        }

        /// <summary>
        /// Runs the update check on a separate thread so the caller returns at once; the update
        /// callback restarts the timer when it finishes.
        /// </summary>
        public bool UpdateNow()
        {
            _updateTimer.Stop();
            // The handler ignores its sender and event arguments, so nulls are passed.
            Thread handleUpdateThread = new Thread(() => _updateTimer_Elapsed(null, null));
            handleUpdateThread.Start();

            return true;
        }

        #region Private methods

        /// <summary>
        /// Reads the settings file at ConfigFilePath; on any exception the out value is null and
        /// the error is logged and reported.
        /// </summary>
        private bool GetConfiguration(out NPointSettingsCollection config)
        {
            _managerLog.Info("Getting configuration...");

            try
            {
                config = NPointSettingsCollection.Read(AppConfigSettings.ConfigFilePath);

                ReportSuccess(OperationType.GetConfiguration, AppConfigSettings.ConfigFilePath, string.Empty);
            }
            catch (Exception ex)
            {
                const string methodName = "GetConfiguration";
                config = null;
                _managerLog.Error("Failed getting configuration", ex);
                ReportError(OperationType.GetConfiguration, AppConfigSettings.ConfigFilePath, "Failed getting NPoint configuration", methodName, ex);
                return false;
            }

            _managerLog.Info("Configuration read successfully");
            return true;
        }

        /// <summary>
        /// Returns true at once when the configuration is already registered. Otherwise it calls
        /// RegisterNPoint until it succeeds or the attempts run out, sleeping between tries. Both
        /// limits come from appSettings with defaults of 20 minutes and 100 attempts.
        /// </summary>
        private bool HandleRegistration()
        {
            int retryIntervalMinutes;
            if (!int.TryParse(ConfigurationManager.AppSettings["Register retry interval minutes"], out retryIntervalMinutes))
            {
                retryIntervalMinutes = 20;
            }

            int retryAttempts;
            if (!int.TryParse(ConfigurationManager.AppSettings["Register retry attempts"], out retryAttempts))
            {
                retryAttempts = 100;
            }

            bool registerSuccess = false;

            // Example: the default 20 minutes becomes 20 × 60000 = 1,200,000 ms per sleep.
            int retryIntervalMilliseconds = retryIntervalMinutes * 60000;

            if (!_config.Registered)
            {
                int retryAttempt = 1;

                // With attempts set to 0 or less the loop never runs, so an unregistered
                // configuration goes straight to ShutDown.
                while (!registerSuccess && retryAttempts > 0)
                {
                    registerSuccess = RegisterNPoint();

                    if (!registerSuccess)
                    {
                        _managerLog.Info($"Register failed, will now sleep and try again in {new TimeSpan(0, 0, 0, 0, retryIntervalMilliseconds).ToString("c")}");
                        Thread.Sleep(retryIntervalMilliseconds);
                        // The sleep comes before this log line, so it runs after every failure,
                        // including the last one.
                        _managerLog.Info($"Register retry no. {retryAttempt++}");
                        retryAttempts--;
                    }
                }

                if (!registerSuccess)
                {
                    // Stops the whole manager, workers and timers included, because it cannot run
                    // unregistered.
                    ShutDown();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the component name, ComponentID, the site ID of every settings entry, the product
        /// version and the configuration version. The result is the Registered flag, which only
        /// SetConfigRegistered sets to true.
        /// </summary>
        private bool RegisterNPoint()
        {
            // Without a service URL no client can be built, so this counts as a failed attempt and
            // the caller sleeps and retries.
            if (string.IsNullOrWhiteSpace(_config.NPointServiceUrl))
            {
                _managerLog.Warn("NPoint service URL is not configured — skipping registration, will retry on next cycle.");
                return false;
            }

            _managerLog.Info("Starting NPoint register");

            List<string> registeredComponents = new List<string>();
            string errorMessage = string.Empty;

            // One ID per settings entry, in the dictionary's enumeration order; duplicates are not
            // removed.
            foreach (NPointSettings nPointSettings in _config.NPointSettings.Values)
            {
                registeredComponents.Add(nPointSettings.SolnenoSettingsSourceSiteID);
            }

            try
            {
                using (B2BHttpClient client = new B2BHttpClient(_config.NPointServiceUrl, _config.NPointServiceUrl, B2BHttpClient.DefaultChunkSize, B2BHttpClient.DefaultChunkThreshold, B2BHttpClient.DefaultStreamingMaxReceivedMessageSize))
                {
                    _managerLog.Info($"Registering with URL {_config.NPointServiceUrl}");
                    // A false answer means the service was reached but refused or failed to
                    // process the registration.
                    if (!client.RegisterNPoint(_config.NPointComponentName, _config.ComponentID, registeredComponents.ToArray(), _productVersion, _config.ConfigurationVersion))
                    {
                        errorMessage = $"NPointManager received server processing error while registering NPoint{Environment.NewLine}Error: {errorMessage}";
                        _managerLog.Error(errorMessage);
                        ReportError(OperationType.RegisterNPoint, _config.NPointComponentIDEncrypted, errorMessage, "RegisterNPoint", null);
                    }
                    else
                    {
                        _managerLog.Info("Successfully registered nPoint");
                        ReportSuccess(OperationType.RegisterNPoint, _config.NPointComponentIDEncrypted, string.Empty);
                        SetConfigRegistered();
                    }

                    // Reported for either answer, because any reply proves the service URL is
                    // reachable.
                    ReportSuccess(OperationType.ServiceReachable, _config.NPointServiceUrl, string.Empty);
                }
            }
            catch (Exception ex)
            {
                // An exception is treated as the service being unreachable and is reported under
                // ServiceReachable.
                errorMessage = $"NPointManager encountered an exception while registering{Environment.NewLine}Error: {ex.Message}";
                _managerLog.Error("Exception thrown while registering nPoint", ex);
                ReportError(OperationType.ServiceReachable, _config.NPointServiceUrl, errorMessage, "RegisterNPoint", ex);
                return false;
            }

            return _config.Registered;
        }

        /// <summary>
        /// Marks the configuration registered and writes it back to ConfigFilePath.
        /// </summary>
        private void SetConfigRegistered()
        {
            // Set in memory before writing, so if the write fails this run still counts as
            // registered while the file on disk does not.
            _config.Registered = true;

            try
            {
                NPointSettingsCollection.Create(AppConfigSettings.ConfigFilePath, _config);
            }
            catch (Exception ex)
            {
                string errorMessage = $"Failed setting config registered{Environment.NewLine}Error: {ex.Message}";
                _managerLog.Error("Failed setting config registered", ex);
                ReportError(OperationType.RegisterNPoint, AppConfigSettings.ConfigFilePath, errorMessage, "SetConfigRegistered", ex);
            }
        }

        /// <summary>
        /// Starts the reader if any settings entry has read folders and the writer if any has write
        /// folders. A worker with no folders is never started and its handle stays null. If a start
        /// fails, the controller is asked to stop and false is returned.
        /// </summary>
        private bool StartReaderAndWriter()
        {
            string error = string.Empty;
            bool readFoldersExist = false;
            bool writeFoldersExist = false;
            foreach (NPointSettings nPointSettings in _config.NPointSettings.Values)
            {
                if (nPointSettings.ReadFolderSettings.Count > 0)
                {
                    readFoldersExist = true;
                }

                if (nPointSettings.WriteFolderSettings.Count > 0)
                {
                    writeFoldersExist = true;
                }
            }

            if (readFoldersExist)
            {
                // The config path is quoted so a path with spaces arrives as one argument.
                if (!StartProcess(_config.ReaderExePath, $"\"{AppConfigSettings.ConfigFilePath}\"", "Reader", out _reader, ref error))
                {
                    // A failed reader start returns before the writer is considered.
                    _managerController.RequestStop();
                    return false;
                }
            }
            else
            {
                _managerLog.Info("No read folders configured. Reader module will not be started");
            }

            if (writeFoldersExist)
            {
                if (readFoldersExist)
                {
                    _managerLog.Info("Going to sleep for 5 seconds to allow reader to start before starting writer..");
                    // The 5-second pause happens only when a reader was started in the same call.
                    Thread.Sleep(5000);
                }

                if (!StartProcess(_config.WriterExePath, $"\"{AppConfigSettings.ConfigFilePath}\"", "Writer", out _writer, ref error))
                {
                    _managerController.RequestStop();
                    return false;
                }
            }
            else
            {
                _managerLog.Info("No write folders configured. Writer module will not be started");
            }

            return true;
        }

        /// <summary>
        /// Launches exePath with args and reports success or failure; proc is null when an
        /// exception is thrown.
        /// </summary>
        private bool StartProcess(string exePath, string args, string processName, out Process proc, ref string error)
        {
            _managerLog.Info($"Starting {processName} from path {exePath} with arguments {args}");

            try
            {
                ProcessStartInfo info = new ProcessStartInfo(exePath, args);
                proc = Process.Start(info);
                ReportSuccess(OperationType.StartProcess, exePath, string.Empty);
            }
            catch (Exception ex)
            {
                proc = null;
                error = $"NPointManager failed starting {processName} process{Environment.NewLine}Error: {ex.Message}";
                _managerLog.Error($"Error starting {processName} with args {args}", ex);
                ReportError(OperationType.StartProcess, exePath, error, "StartProcess", ex);
                return false;
            }

            _managerLog.Info($"{processName} is up");

            return true;
        }

        /// <summary>
        /// Asks each running worker to shut down in turn. It returns false at the first failure, so
        /// a failing reader leaves the writer untouched for this attempt. A handle that is null or
        /// already exited is treated as not running.
        /// </summary>
        private bool ShutDownReaderAndWriter()
        {
            if (_reader?.HasExited == false)
            {
                _managerLog.Info("Shutting down reader...");
                if (!ShutDownModule(AppConfigSettings.ReaderAddress, _reader))
                {
                    return false;
                }
                // Clearing the field lets a later retry skip this worker and go on to the writer.
                _reader = null;
            }
            else
            {
                _managerLog.Info("Reader process not running");
            }

            if (_writer?.HasExited == false)
            {
                _managerLog.Info("Shutting down writer...");
                if (!ShutDownModule(AppConfigSettings.WriterAddress, _writer))
                {
                    return false;
                }
                _writer = null;
            }
            else
            {
                _managerLog.Info("Writer process not running");
            }

            return true;
        }

        /// <summary>
        /// Opens a named-pipe channel to the worker's service address, calls its ShutDown
        /// operation, then waits up to 10 minutes for the process to exit. The binding timeouts
        /// come from appSettings.
        /// </summary>
        private bool ShutDownModule(string moduleAddress, Process moduleProcess)
        {
            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            binding.SendTimeout = AppConfigSettings.NamedPipeSendTimeout;
            binding.ReceiveTimeout = AppConfigSettings.NamedPipeReceiveTimeout;
            binding.OpenTimeout = AppConfigSettings.NamedPipeOpenTimeout;
            binding.CloseTimeout = AppConfigSettings.NamedPipeCloseTimeout;
            ChannelFactory<global::NPoint.ModuleInterface.INPointModule> moduleChannelFactory = new ChannelFactory<global::NPoint.ModuleInterface.INPointModule>(binding);

            try
            {
                global::NPoint.ModuleInterface.INPointModule module = moduleChannelFactory.CreateChannel(new EndpointAddress(moduleAddress));

                _managerLog.Info("Calling shut down method on module");
                module.ShutDown();

                _managerLog.Info("Waiting for module to exit");
                // 10 minutes converts to 600,000 ms; if the process is still running after that,
                // the attempt fails without killing it.
                if (!moduleProcess.WaitForExit(Convert.ToInt32(new TimeSpan(0, 10, 0).TotalMilliseconds)))
                {
                    _managerLog.Error("Process failed to shut down");
                    return false;
                }

                _managerLog.Info("Disposing of module object");
                moduleProcess.Dispose();
            }
            catch (Exception ex)
            {
                _managerLog.Error("Failed shutting down module", ex);
                return false;
            }
            finally
            {
                // Runs on every path, so no channel factory stays open after a success, an
                // exception or a timeout.
                moduleChannelFactory.Abort();
            }

            _managerLog.Info("Module shutdown successful");
            return true;
        }

        /// <summary>
        /// Attaches the handlers and starts all three timers, then runs one cleanup at once instead
        /// of waiting a day for the first tick.
        /// </summary>
        private void InitTimers()
        {
            _managerLog.Info("Initializing timers...");
            // Set before anything else so a concurrent Run or RefreshService sees it and skips its
            // own InitTimers call.
            _timersInitialized = true;

            // Values are milliseconds; Convert.ToInt32 turns a missing key into 0, which
            // Timer.Interval rejects, so both keys need positive values.
            _updateTimer.Interval = Convert.ToInt32(ConfigurationManager.AppSettings["Update timer interval"]);
            _updateTimer.Elapsed += _updateTimer_Elapsed;
            _updateTimer.Start();

            _keepAliveTimer.Interval = Convert.ToInt32(ConfigurationManager.AppSettings["Keep alive timer interval"]);
            _keepAliveTimer.Elapsed += _keepAliveTimer_Elapsed;
            _keepAliveTimer.Start();

            // One day is 86,400,000 ms.
            _cleanupTimer.Interval = TimeSpan.FromDays(1).TotalMilliseconds;
            _cleanupTimer.Elapsed += _cleanupTimer_Elapsed;
            _cleanupTimer.Start();

            PerformCleanup();
        }

        private void _cleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PerformCleanup();
        }

        /// <summary>
        /// Shared by the first call from InitTimers and by every daily tick.
        /// </summary>
        private void PerformCleanup()
        {
            // The timer is paused during the scan and restarted after it, which also restarts the
            // 24-hour countdown from the end of the cleanup.
            _cleanupTimer.Stop();
            // DaysToSaveBackup is whole days: with 7, anything last written more than 7 days ago
            // is deleted.
            TimeSpan daysToSaveBackup = new TimeSpan(_config.DaysToSaveBackup, 0, 0, 0);
            CleanUpOutgoingBackup(daysToSaveBackup);
            CleanUpModuleLog(daysToSaveBackup);
            _managerLog.Info("Cleanup finished");
            _cleanupTimer.Start();
        }

        /// <summary>
        /// Prunes the "Transaction backup" folder under ReaderFolderPath; nothing happens when that
        /// folder does not exist.
        /// </summary>
        private void CleanUpOutgoingBackup(TimeSpan daysToSaveBackup)
        {
            string backupDirPath = Path.Combine(_config.ReaderFolderPath, "Transaction backup");
            _managerLog.Info($"Performing cleanup on {backupDirPath}");

            if (Directory.Exists(backupDirPath))
            {
                DirectoryInfo dirBackup = new DirectoryInfo(backupDirPath);

                foreach (DirectoryInfo dir in dirBackup.GetDirectories())
                {
                    // Uses the folder's own LastWriteTime, which is not the time of the newest
                    // file deeper inside.
                    if (DateTime.Now - dir.LastWriteTime > daysToSaveBackup)
                    {
                        _managerLog.Info($"Permanently deleting backup directory {dir.FullName} last write time {dir.LastWriteTime}");
                        try
                        {
                            // Recursive delete removes the whole folder tree; a failure is
                            // reported and the loop continues with the next folder.
                            dir.Delete(true);
                            ReportSuccess(OperationType.CleanUpOutgoingBackup, dir.FullName, "Successfully deleted backup directory");
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = $"NPointManager cleanup process failed deleting folder {dir.FullName}{Environment.NewLine}Error: {ex.Message}";
                            _managerLog.Error($"Failed deleting folder {dir.FullName}", ex);
                            ReportError(OperationType.CleanUpOutgoingBackup, dir.FullName, errorMessage, "CleanUpOutgoingBackup", ex);
                        }
                    }
                    else
                    {
                        // A folder that is not old enough keeps its subfolders, and only its
                        // direct files are checked.
                        CleanupDirectory(dir, daysToSaveBackup);
                    }
                }

                // Finally the files lying directly in the backup root are checked too.
                CleanupDirectory(dirBackup, daysToSaveBackup);
            }
        }

        /// <summary>
        /// Prunes only files directly in the central log folder and logs an error when the folder
        /// is missing.
        /// </summary>
        private void CleanUpModuleLog(TimeSpan daysToSaveBackup)
        {
            if (!Directory.Exists(CentralLogDirectory))
            {
                _managerLog.Error($"Log directory {CentralLogDirectory} doesn't exist, cleanup skipped");
                return;
            }

            _managerLog.Info($"Cleaning up log directory {CentralLogDirectory}");
            DirectoryInfo dirLog = new DirectoryInfo(CentralLogDirectory);
            CleanupDirectory(dirLog, daysToSaveBackup);
        }

        /// <summary>
        /// Not recursive: only the files directly in the folder are checked.
        /// </summary>
        private void CleanupDirectory(DirectoryInfo directory, TimeSpan daysToSaveBackup)
        {
            foreach (FileInfo file in directory.GetFiles())
            {
                // Age is measured from LastWriteTime against local time; with 7 days, a file
                // written 8 days ago is deleted.
                if (DateTime.Now - file.LastWriteTime > daysToSaveBackup)
                {
                    _managerLog.Info($"Permanently deleting file {file.FullName} last update time {file.CreationTime}");
                    try
                    {
                        // Each delete has its own try, so one locked file does not stop the rest.
                        file.Delete();
                        ReportSuccess(OperationType.CleanUpOutgoingBackup, file.FullName, "Successfully deleted file");
                    }
                    catch (Exception ex)
                    {
                        string errorMessage = $"NPointManager cleanup process failed deleting file {file.Name}{Environment.NewLine}Error: {ex.Message}";
                        _managerLog.Error($"Failed deleting file {file.FullName}", ex);
                        ReportError(OperationType.CleanUpOutgoingBackup, file.FullName, errorMessage, "CleanupDirectory", ex);
                    }
                }
            }
        }
        /// <summary>
        /// Checks each started worker and restarts any that is gone.
        /// </summary>
        private void _keepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_stopRequested)
            {
                return;
            }

            // Stopped while checking so a slow restart cannot overlap the next tick.
            _keepAliveTimer.Stop();
            KeepProcessAlive(_config.ReaderExePath, $"\"{AppConfigSettings.ConfigFilePath}\"", "Reader", ref _reader);
            KeepProcessAlive(_config.WriterExePath, $"\"{AppConfigSettings.ConfigFilePath}\"", "Writer", ref _writer);

            // Checked again because a stop may have arrived during the checks, and restarting the
            // timer then would undo it.
            if (_stopRequested)
            {
                return;
            }

            _keepAliveTimer.Start();
        }

        /// <summary>
        /// Restarts a worker whose process ID no longer belongs to a running process. A null handle
        /// means the worker was never started and is left alone.
        /// </summary>
        private void KeepProcessAlive(string exePath, string args, string processName, ref Process proc)
        {
            string error = string.Empty;

            if (proc == null)
            {
                return;
            }

            try
            {
                // GetProcessById throws when no process with that ID is running, which sends
                // control to the restart path.
                Process.GetProcessById(proc.Id);
                _managerLog.Info($"{processName} is up");
            }
            catch
            {
                _managerLog.Info($"{processName} is down!! attempting restart...");
                // The old handle is disposed before StartProcess overwrites the field through the
                // ref parameter.
                proc.Dispose();
                if (!StartProcess(exePath, args, processName, out proc, ref error))
                {
                    // Shuts the whole manager down when the restart fails.
                    ShutDown();
                }

            }
        }

        /// <summary>
        /// Stops the timer for the whole check so ticks never overlap, then restarts it whether or
        /// not the check succeeded.
        /// </summary>
        private void _updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _updateTimer.Stop();

            RequestUpdateAndHandle();

            _updateTimer.Start();
        }

        /// <summary>
        /// Asks the service for update instructions for this ComponentID and acts on them. Failures
        /// are logged and swallowed so the update timer keeps running.
        /// </summary>
        private void RequestUpdateAndHandle()
        {
            UpdateInstructions updateInstructions;
            if (string.IsNullOrWhiteSpace(_config.NPointServiceUrl))
            {
                _managerLog.Warn("NPoint service URL is not configured — skipping update check.");
                return;
            }

            _managerLog.Info("Requesting update instructions...");
            using (B2BHttpClient client = new B2BHttpClient(_config.NPointServiceUrl, _config.NPointServiceUrl, B2BHttpClient.DefaultChunkSize, B2BHttpClient.DefaultChunkThreshold, B2BHttpClient.DefaultStreamingMaxReceivedMessageSize))
            {
                try
                {
                    updateInstructions = client.GetUpdateInstructions(_config.ComponentID);
                }
                catch (Exception ex)
                {
                    _managerLog.Error("Connection to NPointService failed.", ex);
                    // The timer is also restarted by the Elapsed handler once this method returns.
                    _updateTimer.Start();
                    return;
                }
            }

            _managerLog.Info("Handling update instructions...");
            try
            {
                HandleUpdateInstructions(updateInstructions);
            }
            catch (Exception ex)
            {
                _managerLog.Error("Error in handling update instructions", ex);
                _updateTimer.Start();
            }
        }

        /// <summary>
        /// Downloads the software and configuration files that the instructions mark as new, then
        /// launches the updater if anything was downloaded. A failed download returns without
        /// starting the updater.
        /// </summary>
        private void HandleUpdateInstructions(UpdateInstructions instructions)
        {
            // Passed to the updater as its first file even when only the configuration changed.
            string softwareUpdateFile = GetUpdateDownloadFilePath();
            string configUpdateFile = string.Empty;
            bool newInstructions = false;

            if (instructions.SoftwareUpdate != null && instructions.SoftwareUpdate.NewVersion)
            {
                _managerLog.Info("New version available");
                if (!DownloadFile(instructions.SoftwareUpdate.VersionFileURL, softwareUpdateFile))
                {
                    _managerLog.Error("Downloading software update file failed. NPoint software will not be updated");
                    return;
                }
                softwareUpdateFile = GetUpdateDownloadFilePath();
                newInstructions = true;
            }

            if (instructions.ConfigurationUpdate != null && instructions.ConfigurationUpdate.NewVersion)
            {
                _managerLog.Info("New configuration available");
                // Stays empty when there is no new configuration, so the updater receives an empty
                // quoted argument.
                configUpdateFile = GetConfigDownloadFilePath();
                if (!DownloadFile(instructions.ConfigurationUpdate.VersionFileURL, configUpdateFile))
                {
                    _managerLog.Error("Downloading configuration update file failed. NPoint configuration will not be updated");
                    return;
                }
                newInstructions = true;
            }

            // Checked after the downloads, so files may be on disk while the updater is still not
            // started.
            if (instructions.Error)
            {
                _managerLog.Error("Server error while querying for update!!");
                _managerLog.Error(instructions.ErrorMessage);
                return;
            }

            // Starting the updater also asks the controller to stop this service.
            if (newInstructions)
            {
                StartUpdater(softwareUpdateFile, configUpdateFile);
            }
            else
            {
                _managerLog.Info("No new instructions");
            }
        }

        /// <summary>
        /// Prepares the target folder, removes an existing file, then downloads the URL in a single
        /// request and writes the whole body to disk. It returns false on any failure.
        /// </summary>
        private bool DownloadFile(string url, string localFile)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(localFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                }

                if (File.Exists(localFile))
                {
                    // The read-only attribute is cleared first because FileInfo.Delete fails on a
                    // read-only file.
                    new FileInfo(localFile) { IsReadOnly = false }.Delete();
                }
            }
            catch (Exception ex)
            {
                _managerLog.Error("Error preparing file system for file download", ex);
                return false;
            }

            _managerLog.Info("Downloading update file from: " + url + " to: " + localFile);

            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // Blocks on the async calls; a non-success status throws in
                    // EnsureSuccessStatusCode and is reported as a download error.
                    HttpResponseMessage response = httpClient.GetAsync(url).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    byte[] fileContents = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    File.WriteAllBytes(localFile, fileContents);
                }
            }
            catch (Exception ex)
            {
                _managerLog.Error("Error downloading file", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Launches the updater, then asks the controller to stop this service.
        /// </summary>
        private void StartUpdater(string updateFilePath, string configFilePath)
        {
            string readerFolder = Path.GetDirectoryName(_config.ReaderExePath);
            string writerFolder = Path.GetDirectoryName(_config.WriterExePath);
            // Argument order: this process ID, update file, config file, this assembly's folder,
            // reader folder, writer folder, configuration manager folder; every value except the
            // ID is quoted.
            string args = $"{Process.GetCurrentProcess().Id} \"{updateFilePath}\" \"{configFilePath}\" \"{Path.GetDirectoryName(Assembly.GetCallingAssembly().Location)}\" \"{readerFolder}\" \"{writerFolder}\" \"{_config.ConfigurationManagerFolder}\"";
            _managerLog.Info("Starting updater with arguments: " + args);
            // Disposing the Process object frees only the handle; the updater keeps running.
            using (Process update = Process.Start(new ProcessStartInfo(_config.UpdaterExePath, args)))
            { }

            _managerLog.Info("Shutting down NPointManager service...");
            _managerController.RequestStop();
        }

        private string GetUpdateDownloadFilePath()
        {
            return Path.Combine(_config.UpdateFolder, "Update.zip");
        }

        private string GetConfigDownloadFilePath()
        {
            return Path.Combine(_config.UpdateFolder, "data.bin");
        }

        #endregion

        #region Error Report

        /// <summary>
        /// Sends the error through the error-messaging engine with the ComponentID and the
        /// "Production B2B URL" setting; it does nothing when no engine was supplied.
        /// </summary>
        protected void ReportError(OperationType errorOperation, string errorParameter, string message, string methodName, Exception e)
        {
            if (_errorMessaging == null)
            {
                return;
            }

            string error = string.Empty;
            string serverUrl = ConfigurationManager.AppSettings["Production B2B URL"];
            // A failed send is only logged, so reporting never throws back into the operation
            // being reported.
            if (!_errorMessaging.RaiseError(errorOperation, errorParameter, message, methodName, _config.ComponentID, string.Empty, string.Empty, serverUrl, e, ref error))
            {
                _managerLog.Error($"Failed sending error email. Email message: {message}. Error occurred: {error}");
            }
        }

        /// <summary>
        /// Tells the error-messaging engine that the operation on this parameter has succeeded; it
        /// does nothing without an engine, and a failed send is only logged.
        /// </summary>
        protected void ReportSuccess(OperationType successOperation, string errorParameter, string message)
        {
            if (_errorMessaging == null)
            {
                return;
            }

            string error = string.Empty;
            if (!_errorMessaging.ErrorResolved(successOperation, errorParameter, message, ref error))
            {
                _managerLog.Error($"Failed sending resolve message. Email message: {message}. Error occurred: {error}");
            }
        }
        #endregion
    }
}
