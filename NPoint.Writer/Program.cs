/*
 * Starts the writer process. It sets up logging and code-page encodings, reads the settings and
 * builds the error-mail engine. It then hosts a named-pipe command service around the same
 * NPointWriter instance whose Run executes on the main thread. A configuration failure stops
 * startup, while a failure of the error engine or the pipe host is only logged and the writer
 * still runs. The pipe host is stopped and disposed once Run returns or throws.
 */
using System;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.ErrorMessaging;
using log4net.Config;
using System.Text;
using log4net;
using CoreWCF;
using CoreWCF.Channels;
using CoreWCF.Configuration;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using NPoint.ModuleInterface;
using NPoint.Communication;

namespace NPoint.Writer;

class Program
{

    private static ILog _logger = LogManager.GetLogger("WriterLog");

    static void Main(string[] args)
    {
        NPointPaths.InitializeLogging();
        XmlConfigurator.Configure();
        // Makes code-page encodings available so that Encoding.GetEncoding in the writer can
        // resolve names that .NET does not include by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        NPointSettingsCollection settings;
        // Stays null if construction fails, and the writer is then created with a null engine.
        ErrorMessagingEngine errorMessaging = null;

        _logger.Info("Initializing configuration...");
        string configPath = ResolveConfigPath(args);
        _logger.Info("Using config path: " + configPath);
        try
        {
            settings = NPointSettingsCollection.Read(configPath);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed reading configuration. Writer will not be started.", ex);
            return;
        }

        _logger.Info("Initializing error messaging engine...");
        try
        {
            errorMessaging = new ErrorMessagingEngine(settings.SMTPServerAddress, settings.SMTPServerPort, settings.SMTPServerUser, settings.SMTPServerPassword,
                                                      settings.ErrorEmailRecipientList, settings.ComponentID, settings.NPointComponentName, settings.WriteToWindowsEventLog,
                                                      settings.SendEmailReport, settings.SendErrorEmailInterval, (url, srcId, tgtId, txId, compName, errXml) =>
                                                      {
                                                          // The callback opens a fresh client for each error
                                                          // it sends to the service and returns the result of
                                                          // SetError; the err text is discarded.
                                                          string err = String.Empty;
                                                          using (var b2bClient = new B2BHttpClient(url, null, B2BHttpClient.DefaultChunkSize, B2BHttpClient.DefaultChunkThreshold, B2BHttpClient.DefaultStreamingMaxReceivedMessageSize))
                                                          {
                                                              return b2bClient.SetError(srcId, tgtId, txId, compName, errXml, ref err);
                                                          }
                                                      });
        }
        catch (Exception ex)
        {
            _logger.Error("Failed initializing error messaging engine. Emails will not be sent", ex);
        }

        RunWriter(settings, errorMessaging);
    }

    /// <summary>
    /// Precedence is a non-blank first argument, then the ConfigFilePath app setting, then
    /// NPointPaths.ConfigFilePath.
    /// </summary>
    private static string ResolveConfigPath(string[] args)
    {
        if (args != null && args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
        {
            return args[0];
        }

        string appSettingPath = System.Configuration.ConfigurationManager.AppSettings["ConfigFilePath"];
        if (!string.IsNullOrWhiteSpace(appSettingPath))
        {
            return appSettingPath;
        }

        return NPointPaths.ConfigFilePath;
    }

    /// <summary>
    /// The host is started before Run so that commands can arrive while transactions are being
    /// processed. Run blocks this thread, and the finally block stops the host however Run ends.
    /// </summary>
    private static void RunWriter(NPointSettingsCollection settings, ErrorMessagingEngine errorMessaging)
    {
        NPointWriter writer = new NPointWriter(settings, errorMessaging);

        // Named Pipe service host for IPC commands (Status, Stop) from NPoint Manager
        string npEndpoint = System.Configuration.ConfigurationManager.AppSettings["WriterServiceAddress"] ?? @"net.pipe://localhost/NPointWriter";

        IWebHost commandHost = null;
        try
        {
            commandHost = WebHost.CreateDefaultBuilder()
                // Use random ports to avoid conflicts with Net Ambassador on port 80
                .UseUrls("http://127.0.0.1:0")
                .UseNetNamedPipe(options =>
                {
                    // A trailing slash is appended to the configured address before listening.
                    options.Listen(new Uri(npEndpoint + "/"));
                })
                .ConfigureServices(services =>
                {
                    // Register required services
                    services.AddServiceModelServices();
                    // Registering the existing instance means the service added below resolves
                    // this same writer from the container, so pipe commands act on the one that is
                    // running.
                    services.AddSingleton(writer);
                })
                .Configure(app =>
                {
                    app.UseServiceModel(builder =>
                    {
                        builder.AddService<NPointWriter>();
                        // The empty address places the endpoint at the pipe base address itself.
                        builder.AddServiceEndpoint<NPointWriter, INPointModule>(new NetNamedPipeBinding(), "");
                    });
                })
                .SuppressStatusMessages(true)
                .Build();
            commandHost.Start();

            _logger.Info("Named Pipe service host started at: " + npEndpoint);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed starting Named Pipe service host. Manager will not be able to shut down the writer gracefully.", ex);
        }

        try
        {
            writer.Run();
        }
        catch (Exception ex)
        {
            _logger.Error("Exception in writer", ex);
        }
        finally
        {
            if (commandHost != null)
            {
                try
                {
                    // StopAsync is waited on synchronously because this method is not async.
                    commandHost.StopAsync().GetAwaiter().GetResult();
                    _logger.Info("Named Pipe service host stopped");
                }
                catch (Exception ex)
                {
                    _logger.Warn("Error stopping Named Pipe service host", ex);
                }
                commandHost.Dispose();
            }
        }
    }
}
