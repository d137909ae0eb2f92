/*
 * Entry point of the process: reads settings from a config path chosen from the command line, the
 * app config or a default, builds the error-reporting engine, and then runs the reader on the main
 * thread. Next to it, a named-pipe service host exposes the same reader instance to a managing
 * process for shutdown requests. A settings failure ends the process before anything starts.
 * Failures of the error engine or the pipe host are only logged, and the reader runs anyway. The
 * host is stopped and disposed once the reader's Run returns or throws.
 */
using CoreWCF;
using CoreWCF.Configuration;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.ErrorMessaging;
using NPoint.Communication;
using System;
using System.Configuration;
using log4net;
using log4net.Config;

namespace NPoint.Reader
{
    internal class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger("ReaderLog");

        private static void Main(string[] args)
        {
            // Logging is set up before anything else, so a settings failure below can still be
            // logged.
            NPointPaths.InitializeLogging();
            XmlConfigurator.Configure();

            NPointSettingsCollection settings;
            // Stays null when the engine cannot be built, and the reader is then constructed with
            // null.
            ErrorMessagingEngine errorMessaging = null;

            _logger.Info($"Initializing configuration...");
            string configPath = ResolveConfigPath(args);
            _logger.Info($"Using config path: {configPath}");

            try
            {
                settings = NPointSettingsCollection.Read(configPath);
            }
            catch (Exception e)
            {
                _logger.Error("Failed reading configuration. Reader will not be started.", e);
                return;
            }

            _logger.Info("Initializing error messaging engine...");
            // Lets the error engine post error reports to a B2B service through the handler below.
            Func<string, string, string, string, string, string, bool> sendErrorToB2B = SendErrorToB2B;
            try
            {
                errorMessaging = new ErrorMessagingEngine(settings.SMTPServerAddress, settings.SMTPServerPort, settings.SMTPServerUser, settings.SMTPServerPassword, settings.ErrorEmailRecipientList,
                                                         settings.ComponentID, settings.NPointComponentName, settings.WriteToWindowsEventLog, settings.SendEmailReport, settings.SendErrorEmailInterval, sendErrorToB2B);
            }
            catch (Exception e)
            {
                _logger.Error("Failed initializing error messaging engine. Emails will not be sent", e);
            }

            RunReader(settings, errorMessaging);
        }

        /// <summary>
        /// Opens a client with fixed chunking limits rather than the configurable ones the reader
        /// uses, and returns the service's answer to the error post.
        /// </summary>
        private static bool SendErrorToB2B(string url, string sourceID, string targetID, string transactionID, string componentName, string errorXml)
        {
            string response = string.Empty;
            using (B2BHttpClient client = new B2BHttpClient(url, null, B2BHttpClient.DefaultChunkSize, B2BHttpClient.DefaultChunkThreshold, B2BHttpClient.DefaultStreamingMaxReceivedMessageSize))
            {
                return client.SetError(sourceID, targetID, transactionID, componentName, errorXml, ref response);
            }
        }

        private static string ResolveConfigPath(string[] args)
        {
            // 1. CLI arg from manager takes priority
            if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
                return args[0];

            // 2. ConfigFilePath from the application config
            string configPath = ConfigurationManager.AppSettings["ConfigFilePath"];
            if (!string.IsNullOrWhiteSpace(configPath))
                return configPath;

            // 3. Default path fallback
            return NPointPaths.ConfigFilePath;
        }

        /// <summary>
        /// Run blocks until the reader stops, so the host has to be started before it, and the host
        /// is torn down in finally however Run ends.
        /// </summary>
        private static void RunReader(NPointSettingsCollection settings, ErrorMessagingEngine errorMessaging)
        {
            NPointReader reader = new NPointReader(settings, errorMessaging);

            // A missing key falls back to the default local pipe address; a trailing slash is
            // added when listening.
            string serviceAddress = ConfigurationManager.AppSettings["ReaderServiceAddress"]
                                    ?? "net.pipe://localhost/NPointReader";

            // Start CoreWCF NetNamedPipeService host so the manager can send shutdown signals
            IWebHost? serviceHost = null;
            try
            {
                // Port 0 lets the operating system pick a free loopback port for the HTTP side;
                // the manager reaches the reader through the pipe listener.
                serviceHost = WebHost.CreateDefaultBuilder()
                    .UseUrls("http://127.0.0.1:0")
                    .UseNetNamedPipe(options =>
                    {
                        options.Listen(new Uri(serviceAddress + "/"));
                    })
                    .ConfigureServices(services =>
                    {
                        services.AddServiceModelServices();
                        // Registering the existing reader as a singleton makes the service
                        // endpoint resolve that same instance, so pipe calls reach the reader
                        // whose Run loop is executing.
                        services.AddSingleton(reader);
                    })
                    .Configure(app =>
                    {
                        app.UseServiceModel(builder =>
                        {
                            builder.AddService<NPointReader>();

                            // Defaults apply when a key is missing or blank: 60 seconds for send,
                            // open and close, and 600 for receive.
                            int sendSeconds    = ReadInt("NamedPipe send timeout seconds",  60);
                            int receiveSeconds = ReadInt("NamedPipe receive timeout seconds", 600);
                            int openSeconds    = ReadInt("NamedPipe open timeout seconds",  60);
                            int closeSeconds   = ReadInt("NamedPipe close timeout seconds", 60);

                            NetNamedPipeBinding binding = new NetNamedPipeBinding
                            {
                                SendTimeout    = TimeSpan.FromSeconds(sendSeconds),
                                ReceiveTimeout = TimeSpan.FromSeconds(receiveSeconds),
                                OpenTimeout    = TimeSpan.FromSeconds(openSeconds),
                                CloseTimeout   = TimeSpan.FromSeconds(closeSeconds),
                            };

                            _logger.Info($"Named Pipe binding timeouts — Send:{sendSeconds}s Receive:{receiveSeconds}s Open:{openSeconds}s Close:{closeSeconds}s");

                            // With an empty relative address the endpoint listens at the base pipe
                            // address itself.
                            builder.AddServiceEndpoint<NPointReader, NPoint.ModuleInterface.INPointModule>(binding, "");
                        });
                    })
                    .SuppressStatusMessages(true)
                    .Build();
                serviceHost.Start();
                _logger.Info($"Named Pipe service host started at: {serviceAddress}");
            }
            catch (Exception hostException)
            {
                _logger.Error("Failed starting Named Pipe service host. Manager will not be able to shut down the reader gracefully.", hostException);
            }

            try
            {
                reader.Run();
            }
            catch (Exception e)
            {
                _logger.Error("Exception in reader", e);
            }
            finally
            {
                if (serviceHost != null)
                {
                    // The stop is awaited synchronously so the host is down before it is disposed;
                    // a failed stop is only logged as a warning, and dispose still runs.
                    try { serviceHost.StopAsync().GetAwaiter().GetResult(); _logger.Info("Named Pipe service host stopped"); }
                    catch (Exception stopEx) { _logger.Warn("Error stopping Named Pipe service host", stopEx); }
                    serviceHost.Dispose();
                }
            }
        }

        /// <summary>
        /// Same parsing rule as the reader's helper: a blank or missing key gives the default, and
        /// any other text must parse.
        /// </summary>
        private static int ReadInt(string key, int defaultValue)
        {
            string raw = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(raw) ? defaultValue : int.Parse(raw);
        }
    }
}
