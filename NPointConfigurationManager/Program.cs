/*
 * Prepares logging, code-page encodings and Windows Forms rendering, then finds the settings file
 * and decides whether an environment must be chosen before the main settings window opens. When
 * setup is needed, the environment dialog's choice is mapped to a service address, written into
 * the settings file together with the environment, and only a successful save lets startup
 * continue. Cancelling the dialog, an unreadable existing file or a failed save ends the program
 * without showing the main window.
 */
using System;
using System.Windows.Forms;
using Solneno.NPoint.Configuration;
namespace NPointConfigurationManager;

static class Program
{
    private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("ConfigurationManagerLog");

    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // Initialize NPointPaths logging at the absolute start
        NPointPaths.InitializeLogging();
        log4net.Config.XmlConfigurator.Configure();
        // Code-page encodings are not available in .NET 8 until this provider is registered, so it
        // must be added before any code asks for one.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Both rendering settings must be applied before any form is created, including the
        // environment dialog shown below.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        
        // Check if environment setup is needed
        string configPath = GetConfigFilePath();
        
        if (IsEnvironmentSetupNeeded(configPath))
        {
            _log.Info("Environment setup is needed. Showing environment selection form.");
            
            // Returning here skips Application.Run, so the process exits without opening the main
            // window.
            if (!ShowEnvironmentSelection(configPath))
            {
                _log.Warn("Environment selection was cancelled. Exiting application.");
                return;
            }
        }
        
        Application.Run(new MainConfigForm());
    }
    
    /// <summary>
    /// The BinFile app setting wins when present; a missing or empty value falls back to
    /// NPointPaths.ConfigFilePath.
    /// </summary>
    private static string GetConfigFilePath()
    {
        // Priority: 1. BinFile from app.config, 2. NPointPaths location
        string configPath = System.Configuration.ConfigurationManager.AppSettings["BinFile"];
        
        if (string.IsNullOrEmpty(configPath))
        {
            configPath = NPointPaths.ConfigFilePath;
        }
        
        return configPath;
    }
    
    /// <summary>
    /// Setup is needed when the file is missing, cannot be read, or has an empty Environment or
    /// NPointServiceUrl; for example, Environment "qa" with an empty URL still returns true.
    /// </summary>
    private static bool IsEnvironmentSetupNeeded(string configPath)
    {
        if (!System.IO.File.Exists(configPath))
        {
            _log.Info($"data.bin not found at '{configPath}'. Environment setup needed.");
            return true;
        }
        
        try
        {
            // Read existing configuration
            var settings = NPointSettingsCollection.Read(configPath);
            
            // Check if Environment is empty or NPointServiceUrl is empty
            bool environmentEmpty = string.IsNullOrEmpty(settings.Environment);
            bool serviceUrlEmpty = string.IsNullOrEmpty(settings.NPointServiceUrl);
            
            if (environmentEmpty || serviceUrlEmpty)
            {
                _log.Info($"Environment setup needed - Environment empty: {environmentEmpty}, URL empty: {serviceUrlEmpty}");
                return true;
            }
            
            _log.Info($"Environment already configured: {settings.Environment}, URL: {settings.NPointServiceUrl}");
            return false;
        }
        catch (Exception ex)
        {
            _log.Error($"Error reading data.bin: {ex.Message}", ex);
            return true; // If we can't read it, assume setup is needed
        }
    }
    
    private static bool ShowEnvironmentSelection(string configPath)
    {
        using var envForm = new EnvironmentSelectionForm();
        
        if (envForm.ShowDialog() != DialogResult.OK)
        {
            return false;
        }
        
        // Determine the service URL based on environment
        string selectedEnvironment = envForm.SelectedEnvironment;
        string serviceUrl = GetServiceUrlForEnvironment(selectedEnvironment);

        NPointSettingsCollection config;
        
        // An existing file is read first so that its other settings are kept and only the
        // environment and service address change.
        if (System.IO.File.Exists(configPath))
        {
            try
            {
                config = NPointSettingsCollection.Read(configPath);
            }
            catch (Exception ex)
            {
                // Stopping here, instead of starting from a new collection, keeps an unreadable
                // file from being replaced by one that has only these two values.
                _log.Error($"Existing data.bin at '{configPath}' could not be read. It was left unchanged.", ex);
                MessageBox.Show(
                    $"The existing configuration file could not be read, so it was left unchanged:{Environment.NewLine}{Environment.NewLine}{configPath}{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                    "Configuration error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
        }
        else
        {
            // With no file yet, a fresh collection is filled and saved as the new settings file.
            config = new NPointSettingsCollection();
        }

        // Update Environment and NPointServiceUrl
        config.Environment = selectedEnvironment;
        config.NPointServiceUrl = serviceUrl;

        _log.Info($"Setting environment to: {selectedEnvironment}");
        _log.Info($"Setting NPointServiceUrl to: {serviceUrl}");

        // Save the configuration
        try
        {
            config.Create(configPath);

            _log.Info($"Configuration saved to {configPath}");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to save configuration: {ex.Message}", ex);
            MessageBox.Show($"Failed to save environment configuration.\n\n{ex.Message}", "Error", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    
    private static string GetServiceUrlForEnvironment(string environment)
    {
        // Matching is case-insensitive, so "QA" picks the qa address. A null environment yields
        // null and, like any unknown name such as "staging", falls to the production address.
        return environment?.ToLowerInvariant() switch
        {
            "dev" => "http://localhost:5001/NPointService",
            "qa" => "http://b2b-service-qa.example/NPointService",
            "test" => "https://b2b-test.example/NPointService",
            "prod" => "https://b2b.example/NPointService",
            _ => "https://b2b.example/NPointService" // default to production
        };
    }
}
