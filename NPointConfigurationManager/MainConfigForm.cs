/*
 * Main window of a Windows Forms editor. It loads an NPointSettingsCollection from the file at
 * NPointPaths.ConfigFilePath, shows one site at a time in text boxes and two folder lists, and
 * writes the whole collection back with Create. Sites sit in a dictionary keyed by encrypted ID,
 * while the form tracks the plain CurrentSiteID, so every lookup goes through
 * CurrentSiteIDEncrypt. Edits first land in the text boxes and child dialogs; SaveCurrentSite
 * copies the boxes into the site object, and SaveConfigurationToFile writes everything to disk.
 * The flags AnyChanges, AnyChangesInSite, PreventSelectSite and IsFirstLoad steer the combo box
 * selection handler, so selection changes made by the code itself do not trigger validation or
 * saving. Refresh and update requests go to a local manager service over a WCF named pipe, with
 * the address and timeouts taken from app settings.
 */
using log4net;
using Solneno;
using Solneno.NPoint.Configuration;
using Solneno.NPoint.Manager.Interface;
using NorleRia;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    public partial class MainConfigForm : Form
    {
        /// <summary>
        /// Static logger fetched by the fixed name ConfigurationManagerLog rather than by type, so
        /// its output follows whatever log4net settings exist for that name.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger("ConfigurationManagerLog");
        /// <summary>
        /// Whole configuration held in memory. Every edit lands here first, and nothing reaches
        /// disk until Create is called on it; Initialize replaces the instance by re-reading the
        /// file.
        /// </summary>
        public NPointSettingsCollection SettingsCollection { get; set; }

        public NPointSettingsCollection EncryptSettingsCollection { get; set; }

        /// <summary>
        /// Computed on each access from CurrentSiteID, so it always follows the shown site. The
        /// settings dictionary is keyed by this encrypted form, and lookups rely on it equalling
        /// the IDEncrypted key the site was added under.
        /// </summary>
        public string CurrentSiteIDEncrypt => UtilMethods.GetEncryptedValue(CurrentSiteID);

        /// <summary>
        /// Plain ID of the site shown in the form; the empty string means no site is loaded yet,
        /// which the TextChanged handlers check before flagging changes.
        /// </summary>
        public string CurrentSiteID { get; set; } = string.Empty;

        /// <summary>
        /// True from SetNewSite until the first successful SaveCurrentSite, while the new site's
        /// combo entry still carries an empty name at NewSiteIndex.
        /// </summary>
        public bool IsNewSite { get; set; }

        /// <summary>
        /// Unsaved changes anywhere in the configuration; drives the save prompts before a service
        /// refresh and when the window closes.
        /// </summary>
        public bool AnyChanges { get; set; }

        /// <summary>
        /// Unsaved changes to the site currently shown; when true, switching to another site
        /// validates this one and copies it into memory first.
        /// </summary>
        public bool AnyChangesInSite { get; set; }

        /// <summary>
        /// Set just before the code changes comboSitesList.SelectedIndex itself; the selection
        /// handler consumes it once, records the index and skips loading or validation.
        /// </summary>
        public bool PreventSelectSite { get; set; }

        /// <summary>
        /// True between Initialize and the first selection event, so that first selection loads a
        /// site without any save checks.
        /// </summary>
        public bool IsFirstLoad { get; set; }

        /// <summary>
        /// Combo position of the entry added for the site being created; UpdateNewSiteName replaces
        /// that entry once the site is saved under its company name.
        /// </summary>
        public int NewSiteIndex { get; set; }

        /// <summary>
        /// Combo position of the site last loaded; used to undo a selection that fails validation
        /// and to rename that site's entry.
        /// </summary>
        public int LastSiteIndex { get; set; }

        /// <summary>
        /// config file path
        /// </summary>
        public string ConfigFilePath { get; set; }

        public MainConfigForm()
        {
            InitializeComponent();
            // The path must be set before Initialize, which reads or creates the file there.
            SetConfigFilePath();
            _logger.Info($"Config file path: {ConfigFilePath}");
            Console.WriteLine("Config file path: " + ConfigFilePath);
            SetVersionLabel();
            // Initialize may return false after scheduling the window to close; the constructor
            // ignores the result, so the window is still built and then closes on its Load event.
            Initialize();
        }

        private void SetVersionLabel()
        {
            try
            {
                // Location is empty when the assembly has no file on disk; the label then falls
                // back to N/A instead of reading version info.
                var location = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(location) && File.Exists(location))
                {
                    FileVersionInfo version = FileVersionInfo.GetVersionInfo(location);
                    // ProductVersion is preferred, then FileVersion, then the text N/A when both
                    // are null.
                    lblVersion.Text = $"version: {version.ProductVersion ?? version.FileVersion ?? "N/A"}";
                }
                else
                {
                    lblVersion.Text = "version: N/A";
                }
            }
            catch (Exception ex)
            {
                // A failure reading the version only downgrades the label; startup continues.
                _logger.Warn("Failed to read assembly version for version label", ex);
                lblVersion.Text = "version: N/A";
            }
        }

        /// <summary>
        /// Loads the configuration into the form. It creates a blank file first if none exists,
        /// makes sure a component name is set, then fills the site combo box. Returns false when
        /// the user gives up on creating the file or on naming the component, or the name cannot be
        /// written; closing has already been scheduled in that case. The reset menu item also calls
        /// it to discard in-memory edits by re-reading the file.
        /// </summary>
        private bool Initialize()
        {
            _logger.Info($"Initializing — config file: {ConfigFilePath}");

            if (!File.Exists(ConfigFilePath))
            {
                // Repeats until the blank file is created or the user picks Cancel; Retry just
                // loops to try Create again.
                while (true)
                {
                    try
                    {
                        _logger.Info($"Config file not found — creating blank configuration at: {ConfigFilePath}");
                        SettingsCollection = new NPointSettingsCollection();
                        SettingsCollection.Create(ConfigFilePath);
                        _logger.Info("Blank configuration created successfully.");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed creating configuration file at: {ConfigFilePath}", ex);
                        var retry = MessageBox.Show(
                            $"Could not create the configuration file at:{Environment.NewLine}{ConfigFilePath}{Environment.NewLine}{Environment.NewLine}" +
                            $"This usually means the folder does not have write permissions for the current user.{Environment.NewLine}{Environment.NewLine}" +
                            $"To fix this:{Environment.NewLine}" +
                            $"  • Run NPoint Migration first, or{Environment.NewLine}" +
                            $"  • Ask an administrator to grant write permission to{Environment.NewLine}" +
                            $"    {Path.GetDirectoryName(ConfigFilePath)} for the Users group.{Environment.NewLine}{Environment.NewLine}" +
                            $"Click Retry to try again, or Cancel to close.",
                            "Cannot Create Configuration File", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                        if (retry == DialogResult.Retry)
                        {
                            continue;
                        }

                        // Without a window handle the form is still being constructed, so the
                        // close is attached to Load; with a handle, BeginInvoke runs it after the
                        // current message has been handled.
                        if (IsHandleCreated)
                        {
                            BeginInvoke(new Action(Close));
                        }
                        else
                        {
                            Load += (s, ev) => Close();
                        }

                        return false;
                    }

                    break;
                }
            }

            // All flags are reset before loading, so a reset from the menu also discards the
            // unsaved-change state and lets the next selection load without save checks.
            AnyChanges = false;
            PreventSelectSite = false;
            AnyChangesInSite = false;
            IsFirstLoad = true;

            // The file is read back even right after creating it, so both paths end with the
            // collection exactly as stored on disk.
            SettingsCollection = NPointSettingsCollection.Read(ConfigFilePath);

            _logger.Info("Configuration file read successfully.");

            // False here means the name dialog was dismissed or the name could not be written, and
            // closing is already scheduled.
            if (!SetComponentName())
            {
                return false;
            }

            // The first dictionary key becomes the current site; SetSitesComboBox adds entries in
            // the same key order and selects index 0, so both point at the same site.
            if (SettingsCollection.NPointSettings.Keys.Count > 0)
            {
                CurrentSiteID = SettingsCollection.NPointSettings[SettingsCollection.NPointSettings.Keys.First()].NPointSettingsID;
                LastSiteIndex = 0;
            }

            SetSitesComboBox();
            DisableSaveButton();

            return true;
        }

        /// <summary>
        /// Runs only when the collection has no component name, and asks for one; an empty or
        /// whitespace answer schedules closing and returns false. A valid name clears Registered,
        /// fills a missing ComponentID with a new GUID and a missing ConfigurationVersion with a
        /// fixed default string. The file is then written at once, so these values persist even if
        /// the user never presses save; a failed write is shown, schedules closing and returns
        /// false.
        /// </summary>
        private bool SetComponentName()
        {
            if (string.IsNullOrEmpty(SettingsCollection.NPointComponentName))
            {
                _logger.Info("Component name is not set — prompting user to set it for the first time.");
                using (var componentNameForm = new SetComponentNameForm())
                {
                    // The dialog result is not checked; only ComponentName decides, so closing the
                    // dialog in any way with a name typed counts as accepting it.
                    componentNameForm.ShowDialog();

                    if (string.IsNullOrWhiteSpace(componentNameForm.ComponentName))
                    {
                        _logger.Warn("Component name dialog was dismissed without a valid name — closing application.");
                        // Same deferred close as in Initialize, since this also runs during
                        // construction.
                        if (IsHandleCreated)
                        {
                            BeginInvoke(new Action(Close));
                        }
                        else
                        {
                            Load += (s, ev) => Close();
                        }

                        return false;
                    }

                    SettingsCollection.NPointComponentName = componentNameForm.ComponentName;
                    SettingsCollection.Registered = false;
                    _logger.Info($"Component name set to: {SettingsCollection.NPointComponentName}");

                    if (string.IsNullOrEmpty(SettingsCollection.ComponentID))
                    {
                        SettingsCollection.ComponentID = Guid.NewGuid().ToString();
                    }

                    if (string.IsNullOrEmpty(SettingsCollection.ConfigurationVersion))
                    {
                        // Only set when absent, so an existing version string from the file is
                        // never overwritten here.
                        SettingsCollection.ConfigurationVersion = "50.0.0.0";
                    }

                    try
                    {
                        SettingsCollection.Create(ConfigFilePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed writing configuration to path {ConfigFilePath}.", ex);
                        MessageBox.Show($"Failed writing configuration to path {ConfigFilePath}.{Environment.NewLine}{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        if (IsHandleCreated)
                        {
                            BeginInvoke(new Action(Close));
                        }
                        else
                        {
                            Load += (s, ev) => Close();
                        }

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Check if environment needs to be configured or was changed, then prompt if needed
        /// </summary>
        /// <returns>true if environment was configured or already set up, false if user cancelled</returns>
        private bool SetEnvironment()
        {
            // Check if we need to show the environment dialog
            if (!ShouldShowEnvironmentDialog())
            {
                _logger.Info("Environment already configured. Skipping environment selection.");
                return true;
            }

            // Show environment selection dialog
            _logger.Info("Environment not configured or mismatched. Prompting user to select environment.");
            // Cancelling the selection dialog schedules the same deferred close and returns false.
            using (var environmentForm = new EnvironmentSelectionForm())
            {
                if (environmentForm.ShowDialog() != DialogResult.OK)
                {
                    _logger.Warn("Environment selection cancelled by user — closing application.");
                    if (IsHandleCreated)
                    {
                        BeginInvoke(new Action(Close));
                    }
                    else
                    {
                        Load += (s, ev) => Close();
                    }

                    return false;
                }

                // The service URL is derived from the chosen environment rather than entered,
                // which keeps the pair consistent for ShouldShowEnvironmentDialog on later runs.
                var selectedEnvironment = environmentForm.SelectedEnvironment;
                var serviceUrl = GetServiceUrlForEnvironment(selectedEnvironment);

                SettingsCollection.Environment = selectedEnvironment;
                SettingsCollection.NPointServiceUrl = serviceUrl;

                _logger.Info($"Environment set to: {selectedEnvironment}");
                _logger.Info($"NPointServiceUrl set to: {serviceUrl}");

                try
                {
                    // Written immediately; a write failure is shown and reported as false, while
                    // the new values stay in memory.
                    SettingsCollection.Create(ConfigFilePath);
                    _logger.Info("Configuration saved successfully with environment settings.");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to save configuration to {ConfigFilePath}", ex);
                    MessageBox.Show($"Failed to save configuration.{Environment.NewLine}{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Check if environment dialog should be shown based on current settings
        /// </summary>
        /// <returns>true if dialog should be shown, false otherwise</returns>
        private bool ShouldShowEnvironmentDialog()
        {
            if (string.IsNullOrEmpty(SettingsCollection.NPointServiceUrl))
            {
                _logger.Info("NPointServiceUrl is not set — will show environment dialog.");
                return true;
            }

            // Check if environment field itself is not filled
            if (string.IsNullOrEmpty(SettingsCollection.Environment))
            {
                _logger.Info("Environment property is not set — will show environment dialog.");
                return true;
            }

            // Verify that NPointServiceUrl matches the expected URL for the environment
            var expectedUrl = GetServiceUrlForEnvironment(SettingsCollection.Environment);
            // Compared ignoring case, so a stored URL that differs from the expected one only in
            // letter case still counts as configured.
            if (!string.Equals(SettingsCollection.NPointServiceUrl, expectedUrl, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Warn($"Environment/URL mismatch detected. Environment: {SettingsCollection.Environment}, " +
                             $"Expected URL: {expectedUrl}, Actual URL: {SettingsCollection.NPointServiceUrl} — will show environment dialog.");
                return true;
            }

            _logger.Info($"Environment properly configured: {SettingsCollection.Environment}, URL: {SettingsCollection.NPointServiceUrl}");
            return false;
        }

        /// <summary>
        /// Test in any letter case maps to the test service URL; anything else, including null or
        /// an unknown name, maps to the other URL.
        /// </summary>
        private string GetServiceUrlForEnvironment(string environment)
        {
            return string.Equals(environment, "Test", StringComparison.OrdinalIgnoreCase) ? "https://b2b-test.example/NPointService" : "https://b2b.example/NPointService";
        }

        /// <summary>
        /// Rebuilds the site combo from the settings dictionary, one KeyValuePair of plain site ID
        /// and company name per site, with Key as value and Value as display text. Selecting index
        /// 0 raises the selection handler, which loads that site because IsFirstLoad is set. With
        /// no sites, the user either creates a blank one or the window closes.
        /// </summary>
        private void SetSitesComboBox()
        {
            // Any data source is detached first, because Items cannot be changed while the control
            // is data-bound.
            comboSitesList.DataSource = null;

            comboSitesList.Items.Clear();
            foreach (string siteID in SettingsCollection.NPointSettings.Keys)
            {
                var site = SettingsCollection.NPointSettings[siteID];
                comboSitesList.Items.Add(new KeyValuePair<string, string>(site.NPointSettingsID, site.CompanyName));
            }

            comboSitesList.ValueMember = "Key";
            comboSitesList.DisplayMember = "Value";

            if (comboSitesList.Items.Count > 0)
            {
                comboSitesList.SelectedIndex = 0;
            }
            else
            {
                if (MessageBox.Show($"No sites settings found! would you like to create new site?", "Alert", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    SetNewSite();
                }
                else if (IsHandleCreated)
                {
                    BeginInvoke(new Action(Close));
                }
                else
                {
                    Load += (s, ev) => Close();
                }
            }
        }

        /// <summary>
        /// Central point for switching sites, and the order of its checks matters. A null item
        /// occurs while entries are cleared or removed. A pending PreventSelectSite means the code
        /// moved the selection itself, so only the index is recorded. Otherwise unsaved edits of
        /// the site being left are validated and copied into memory. A failed validation puts the
        /// previous index back and stays on that site.
        /// </summary>
        private void comboSitesList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboSitesList.SelectedItem == null)
            {
                return;
            }

            if (PreventSelectSite)
            {
                LastSiteIndex = comboSitesList.SelectedIndex;
                PreventSelectSite = false;
                return;
            }

            if (IsFirstLoad)
            {
                LoadSelectedSiteInfo();
                IsFirstLoad = false;
                LastSiteIndex = comboSitesList.SelectedIndex;
                return;
            }

            // CurrentSiteID still names the site being left here, because LoadSelectedSiteInfo has
            // not run yet.
            if (AnyChangesInSite)
            {
                var siteSettings = SettingsCollection.NPointSettings[CurrentSiteIDEncrypt];

                if (!IsSiteValid(siteSettings, out var message))
                {
                    // Set before reverting, so the selection event raised by the revert is
                    // swallowed instead of validating again.
                    PreventSelectSite = true;
                    comboSitesList.SelectedIndex = LastSiteIndex;
                    MessageBox.Show(message, "Validation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Copies the boxes into the site object only; the file is not written until an
                // explicit save. Saving a new site selects its renamed entry, so the site the user
                // chose is selected again.
                int selectedIndex = comboSitesList.SelectedIndex;
                SaveCurrentSite(out siteSettings);
                AnyChangesInSite = false;
                comboSitesList.SelectedIndex = selectedIndex;
            }
            else
            {
                AnyChangesInSite = false;
            }

            LoadSelectedSiteInfo();
        }

        /// <summary>
        /// Makes the combo's selected entry the current site and fills the form from the stored
        /// settings.
        /// </summary>
        private void LoadSelectedSiteInfo()
        {
            // Get the site ID from the combo box selected item
            CurrentSiteID = ((KeyValuePair<string, string>)comboSitesList.SelectedItem).Key;
            LastSiteIndex = comboSitesList.SelectedIndex;
            SetSiteDetailsByID();
        }

        /// <summary>
        /// Fills the text boxes and both folder lists from the current site's stored object.
        /// Setting the company, component and URL boxes raises their TextChanged handlers, but the
        /// text then matches the stored value, so no change is flagged.
        /// </summary>
        private void SetSiteDetailsByID()
        {
            // Get settings for the selected site
            NPointSettings siteSettings = SettingsCollection[CurrentSiteIDEncrypt];

            tbCompanyName.Text = siteSettings.CompanyName;
            tbComponentName.Text = siteSettings.ComponentName;
            tbB2BServiceURL.Text = siteSettings.B2BServiceUrl;
            tbSourceID.Text = siteSettings.SourceSiteID;

            lstExportSettings.Items.Clear();
            foreach (var exportSetting in siteSettings.ReadFolderSettings)
            {
                lstExportSettings.Items.Add(exportSetting);
            }

            lstImportSettings.Items.Clear();
            foreach (var importSetting in siteSettings.WriteFolderSettings)
            {
                lstImportSettings.Items.Add(importSetting);
            }
        }

        /// <summary>
        /// Opens the import folder editor for the double-clicked entry, passing the site's
        /// WriteFolderSettings list and the entry itself; BackFromChildForm handles what the dialog
        /// reports when it closes.
        /// </summary>
        private void lstImportSettings_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (lstImportSettings.SelectedItem == null)
            {
                return;
            }

            var folder = (WriteDataFolderSettings)lstImportSettings.SelectedItem;
            var siteToUpdate = SettingsCollection[CurrentSiteIDEncrypt];

            var writerForm = new WriterFolderSettingsForm(AnyChangesInSite, CurrentSiteID, SettingsCollection, siteToUpdate.WriteFolderSettings, folder);
            writerForm.FormClosed += new FormClosedEventHandler(BackFromChildForm);
            writerForm.ShowDialog(this);
        }

        /// <summary>
        /// General settings cover the whole collection, so the dialog is seeded with AnyChanges
        /// rather than the site flag; its result still lands in AnyChangesInSite through
        /// BackFromChildForm.
        /// </summary>
        private void updateNPoingGeneralDetailsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var generalSettingsForm = new NPointGeneralSettingsForm(AnyChanges, SettingsCollection);
            generalSettingsForm.FormClosed += new FormClosedEventHandler(BackFromChildForm);
            generalSettingsForm.ShowDialog(this);
        }

        /// <summary>
        /// Creating a site first requires the shown site to pass validation, even when it has no
        /// unsaved edits. If that site is new or edited, the user must agree to save it; Yes copies
        /// it into memory and writes the whole file, and a failed save aborts. The new site then
        /// clears Registered.
        /// </summary>
        private void toolStripBtnAddNew_Click(object sender, EventArgs e)
        {
            var siteSettings = SettingsCollection.NPointSettings[CurrentSiteIDEncrypt];

            if (!IsSiteValid(siteSettings, out var message))
            {
                MessageBox.Show(message, "Validation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (IsNewSite || AnyChangesInSite)
            {
                var saveSite = MessageBox.Show("There are unsaved changes in the current site. " +
                   "Save and create a new site?", "Unsaved changes", MessageBoxButtons.YesNo);

                // No keeps the current site and creates nothing.
                if (saveSite == DialogResult.No)
                {
                    return;
                }

                if (saveSite == DialogResult.Yes)
                {
                    if (SaveCurrentSite(out siteSettings) && SaveConfigurationToFile())
                    {
                        AnyChanges = AnyChangesInSite = false;
                        DisableSaveButton();
                    }
                    else
                    {
                        return;
                    }
                }
            }

            SetNewSite();
            SettingsCollection.Registered = false;
        }

        /// <summary>
        /// Adds a blank site to the dictionary under its encrypted ID, makes it current, appends
        /// its combo entry and clears every field. Both change flags are set at once, so leaving
        /// the site or closing the window prompts about the still empty site.
        /// </summary>
        private void SetNewSite()
        {
            // Create new site settings
            var siteSettings = GetNewDefaultSiteSettings();
            SettingsCollection.NPointSettings.Add(siteSettings.IDEncrypted, siteSettings);
            CurrentSiteID = siteSettings.NPointSettingsID;

            // Add site to website combo box - and refresh structure
            AddNewSiteToComboBox(siteSettings);

            // set empty combo box text
            comboSitesList.Text = "";

            IsNewSite = true;
            AnyChanges = AnyChangesInSite = true;

            // Enable save button
            EnableSaveButton();

            // Clear UI - Site settings
            tbCompanyName.Text = string.Empty;
            tbComponentName.Text = string.Empty;
            tbSourceID.Text = string.Empty;
            tbB2BServiceURL.Text = string.Empty;

            // Clear UI - Folders settings
            lstExportSettings.Items.Clear();
            lstImportSettings.Items.Clear();
        }

        /// <summary>
        /// The entry is appended with the empty company name. PreventSelectSite makes the selection
        /// event from this assignment only record the index, so the blank site is neither validated
        /// nor loaded. Example: with 4 sites the entry lands at index 4, which becomes
        /// NewSiteIndex.
        /// </summary>
        private void AddNewSiteToComboBox(NPointSettings newSite)
        {
            comboSitesList.Items.Add(new KeyValuePair<string, string>(newSite.NPointSettingsID, newSite.CompanyName));

            NewSiteIndex = comboSitesList.Items.Count - 1;
            PreventSelectSite = true;
            comboSitesList.SelectedIndex = comboSitesList.Items.Count - 1;
        }

        /// <summary>
        /// Swaps the placeholder entry for one carrying the real company name; Items.Add returns
        /// the position of the appended entry, which the caller then selects. Removing first shifts
        /// later entries down, so the renamed site ends up last in the list.
        /// </summary>
        private int UpdateNewSiteName(string siteID, string siteName)
        {
            // Update combobox value with new site name
            comboSitesList.Items.RemoveAt(NewSiteIndex);
            return comboSitesList.Items.Add(new KeyValuePair<string, string>(siteID, siteName));
        }

        /// <summary>
        /// Builds a blank site whose ID is a fresh GUID encrypted with Cryptographer, with empty
        /// names and a fixed TargetID.
        /// </summary>
        private NPointSettings GetNewDefaultSiteSettings()
        {
            return new NPointSettings
            {
                IDEncrypted = new Cryptographer().Encrypt(Guid.NewGuid().ToString(), "ENCRYPTION_KEY_PLACEHOLDER"),
                ComponentName = "",
                CompanyName = "",
                TargetID = "ProcessManager_e4e833cc-0002-405f-a6ba-9292151879dfxxx"
            };
        }

        /// <summary>
        /// After confirmation, removes the shown site from memory and from the combo; when it was
        /// the last site, a blank one replaces it so the form always has a current site. The file
        /// is not touched here; the save button is enabled so the removal can be written later, and
        /// Registered is cleared.
        /// </summary>
        private void toolStripBtnRemove_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Removing site can not be undone!" + Environment.NewLine + "Are you sure?", "Attention!", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
            {
                RemoveCurrentSite();

                // If no sites in config - create new site
                if (SettingsCollection.NPointSettings.Count == 0)
                {
                    SetNewSite();
                }

                MessageBox.Show("Site removed successfully.");
                SettingsCollection.Registered = false;

                EnableSaveButton();
            }
        }

        private void RemoveCurrentSite()
        {
            // Read before removal, because removing the selected entry changes the selection.
            int lastSiteIndex = comboSitesList.SelectedIndex;
            if (comboSitesList.Items.Count != 0)
            {
                // Remove from configuration settings
                SettingsCollection.NPointSettings.Remove(CurrentSiteIDEncrypt);
                RemoveCurrentSiteFromComboBox();
            }

            AnyChanges = true;
            // Must be false before the selection below: the removed site's key is gone, and the
            // handler's save branch would look it up.
            AnyChangesInSite = false;
            IsNewSite = false;

            if (comboSitesList.Items.Count > 0)
            {
                // Selects the entry before the removed one, or the new first entry when the first
                // was removed; removing index 2 selects 1, removing index 0 selects 0.
                comboSitesList.SelectedIndex = lastSiteIndex != 0 ? lastSiteIndex - 1 : 0;
            }
        }

        private void RemoveCurrentSiteFromComboBox()
        {
            comboSitesList.Items.RemoveAt(comboSitesList.SelectedIndex);
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Writes the entire collection, every site included, to ConfigFilePath; a failure is
        /// logged, shown to the user and reported as false.
        /// </summary>
        private bool SaveConfigurationToFile()
        {
            _logger.Info($"Saving configuration to file: {ConfigFilePath}");

            try
            {
                SettingsCollection.Create(ConfigFilePath);
                _logger.Info("Configuration saved successfully.");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed saving configuration to file: {ConfigFilePath}", ex);
                MessageBox.Show($"Failed writing configuration to path {ConfigFilePath}.{Environment.NewLine}{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Save active site info
        /// </summary>
        private bool SaveCurrentSite(out NPointSettings currentSite)
        {
            // Get current site
            currentSite = SettingsCollection.NPointSettings[CurrentSiteIDEncrypt];

            // Validation reads the text boxes rather than currentSite, except for its import
            // folder list, so it checks exactly what is about to be copied; on failure nothing is
            // copied.
            if (IsSiteValid(currentSite, out var validationMessages))
            {
                currentSite.ComponentName = tbComponentName.Text;
                currentSite.B2BServiceUrl = tbB2BServiceURL.Text;
                // The source ID is stored twice, once encrypted with Cryptographer and once as
                // typed.
                currentSite.SourceSiteIDEncrypted = new Cryptographer().Encrypt(tbSourceID.Text, "ENCRYPTION_KEY_PLACEHOLDER");
                currentSite.SourceSiteID = tbSourceID.Text;

                // Update site name in site combobox and configuration
                if (currentSite.CompanyName != tbCompanyName.Text)
                {
                    // A rename updates the stored name and the combo entry at LastSiteIndex before
                    // the assignment below repeats the stored part.
                    UpdateSiteNameInSitesComboBox(tbCompanyName.Text);
                }

                currentSite.CompanyName = tbCompanyName.Text;

                int newSiteIndex = -1;
                if (IsNewSite)
                {
                    newSiteIndex = UpdateNewSiteName(currentSite.NPointSettingsID, currentSite.CompanyName);
                    IsNewSite = false;
                }

                // Cleared before the selection change below, so the selection handler this may
                // raise takes its reload branch instead of validating and saving again.
                AnyChangesInSite = false;
                if (newSiteIndex != -1)
                {
                    comboSitesList.SelectedIndex = newSiteIndex;
                }

                return true;
            }

            MessageBox.Show(validationMessages, "Validation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            return false;
        }

        /// <summary>
        /// Relies on LastSiteIndex pointing at the current site's entry, which holds because each
        /// load and each programmatic selection records it.
        /// </summary>
        private void UpdateSiteNameInSitesComboBox(string newCompanyName)
        {
            // Set in configuration
            SettingsCollection[CurrentSiteIDEncrypt].CompanyName = newCompanyName;

            // Set in combobox
            comboSitesList.Items[LastSiteIndex] = new KeyValuePair<string, string>(SettingsCollection[CurrentSiteIDEncrypt].NPointSettingsID, newCompanyName);
        }

        /// <summary>
        /// Copies the shown site into memory and then writes the whole file; on validation failure
        /// nothing is written, and on either failure the button stays enabled.
        /// </summary>
        private void btnSaveSingleSite_Click(object sender, EventArgs e)
        {
            if (SaveCurrentSite(out var currentSite) && SaveConfigurationToFile())
            {
                AnyChanges = AnyChangesInSite = false;
                DisableSaveButton();
            }
        }

        /// <summary>
        /// Collects every failure rather than stopping at the first, one line each, so the message
        /// lists all problems at once; message is an empty string when the site is valid. The field
        /// checks read the text boxes, and only the import folder rule reads siteSettings.
        /// Example: an empty Source ID plus a URL rejected by UtilMethods.IsValidUrl yields two
        /// lines.
        /// </summary>
        private bool IsSiteValid(NPointSettings siteSettings, out string message)
        {
            bool isValid = true;

            StringBuilder sb = new StringBuilder();

            // Site level validation
            if (string.IsNullOrEmpty(tbSourceID.Text))
            {
                sb.AppendLine("SourceID is missing.");
                isValid = false;
            }

            // An empty URL gets only the missing message; the format check runs on non-empty text
            // only.
            if (string.IsNullOrEmpty(tbB2BServiceURL.Text))
            {
                sb.AppendLine("B2B service URL is missing.");
                isValid = false;
            }
            else if (!UtilMethods.IsValidUrl(tbB2BServiceURL.Text))
            {
                sb.AppendLine("B2B service URL is not valid.");
                isValid = false;
            }

            // Company name is mandatory
            if (string.IsNullOrEmpty(tbCompanyName.Text))
            {
                sb.AppendLine("Company name is missing.");
                isValid = false;
            }

            // Component name is mandatory
            if (string.IsNullOrEmpty(tbComponentName.Text))
            {
                sb.AppendLine("Component name is missing.");
                isValid = false;
            }

            if (!IsAnyOfTheWriterFoldersIsDefault(siteSettings.WriteFolderSettings))
            {
                sb.AppendLine(" - At least one of the Import folders must have 'Default' as it's session");
                isValid = false;
            }

            message = sb.ToString();

            return isValid;
        }

        /// <summary>
        /// An empty list passes, so a site with no import folders is valid; otherwise one folder
        /// whose Session equals default in any letter case is enough. Example: sessions Main and
        /// DEFAULT pass, while Main alone fails.
        /// </summary>
        private bool IsAnyOfTheWriterFoldersIsDefault(List<WriteDataFolderSettings> writeSettingsList)
        {
            if (writeSettingsList.Count == 0)
            {
                return true;
            }

            foreach (var writeSetting in writeSettingsList)
            {
                if (writeSetting.Session.ToLower() == "default")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The button stays disabled for the whole call, so a second click cannot start another
        /// refresh. Yes saves through the save button handler, No skips saving, and either way the
        /// refresh follows; Cancel, or a save that fails, re-enables the button and stops.
        /// </summary>
        private void btnRefreshService_Click(object sender, EventArgs e)
        {
            btnRefreshService.Enabled = false;

            if (AnyChanges)
            {
                var saveResult = MessageBox.Show("There are unsaved changes in the configuration. would you like to save the changes before refreshing?", "Pay attention", MessageBoxButtons.YesNoCancel);

                if (saveResult == DialogResult.Yes)
                {
                    btnSaveSingleSite_Click(sender, e);
                }

                // A save that failed leaves AnyChanges set and stops like Cancel.
                if (saveResult == DialogResult.Cancel || (saveResult == DialogResult.Yes && AnyChanges))
                {
                    btnRefreshService.Enabled = true;
                    return;
                }
            }

            RefreshNPointService();
            btnRefreshService.Enabled = true;
        }

        /// <summary>
        /// Asks the manager service over a named pipe to reload, showing a splash while the call
        /// blocks. The pipe address is the ManagerServiceAddress app setting, and each timeout has
        /// its own app setting with a default in seconds; the receive default is 600, ten minutes.
        /// A false reply and an exception are both reported to the user.
        /// </summary>
        private void RefreshNPointService()
        {
            _logger.Info("Refreshing NPoint service...");
            var splash = new SplashScreen(this, "Refreshing...", Color.Aquamarine);
            splash.Show();

            var binding = new NetNamedPipeBinding
            {
                CloseTimeout = GetNamedPipeTimeout("NamedPipe close timeout seconds", 60),
                OpenTimeout = GetNamedPipeTimeout("NamedPipe open timeout seconds", 60),
                ReceiveTimeout = GetNamedPipeTimeout("NamedPipe receive timeout seconds", 600),
                SendTimeout = GetNamedPipeTimeout("NamedPipe send timeout seconds", 60)
            };
            var serverFactory = new ChannelFactory<INPointManager>(binding);
            try
            {
                var managerServiceAddress = ConfigurationManager.AppSettings["ManagerServiceAddress"];
                var managerProxy = serverFactory.CreateChannel(new EndpointAddress(managerServiceAddress));
                var refreshResult = managerProxy.RefreshService();
                if (refreshResult)
                {
                    _logger.Info("NPoint service refreshed successfully.");
                    splash.Close();
                    MessageBox.Show("NPoint service has been successfully refreshed");
                }
                else
                {
                    _logger.Warn("NPoint service refresh returned false — service may have failed to refresh.");
                    splash.Close();
                    MessageBox.Show("Failed to refresh NPoint service. Please refer to service log for details");
                }
            }
            catch (Exception ex)
            {
                splash.Close();
                var sb = new StringBuilder();
                sb.AppendLine("Failed to refresh NPoint service. Error:");
                _logger.Error("Failed to refresh NPoint service.", ex);
                // Each level of the InnerException chain adds its message and stack trace,
                // outermost first.
                while (ex != null)
                {
                    sb.AppendLine();
                    sb.AppendLine(ex.Message);
                    sb.AppendLine(ex.StackTrace);
                    ex = ex.InnerException;
                }

                MessageBox.Show(sb.ToString());
                // After a failure, Abort tears the factory down without a graceful close.
                serverFactory.Abort();
            }
            finally
            {
                // Close is attempted only on a factory still in a usable state; after Abort the
                // state is Closed, so this step is skipped.
                if (serverFactory.State != CommunicationState.Closed &&
                    serverFactory.State != CommunicationState.Faulted &&
                    serverFactory.State != CommunicationState.Closing)
                {
                    serverFactory.Close();
                }

                serverFactory = null;
            }
        }

        /// <summary>
        /// Reset all settings to default
        /// </summary>
        private void resetAllSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you would like to reset all settings?", "", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Re-reads the file, so every edit not yet saved is discarded; false means closing
                // has been scheduled.
                if (!Initialize())
                {
                    return;
                }

                // No unsaved new site survives the reload, so IsNewSite is cleared and
                // NewSiteIndex points at the last entry.
                NewSiteIndex = comboSitesList.Items.Count - 1;
                IsNewSite = false;
                comboSitesList.SelectedIndex = 0;
                MessageBox.Show("Settings reset successfully");
            }
        }

        private void EnableSaveButton()
        {
            btnSaveSingleSite.Enabled = true;
        }

        private void DisableSaveButton()
        {
            btnSaveSingleSite.Enabled = false;
        }

        /// <summary>
        /// Shared FormClosed handler for all child dialogs, and the sender must be a SettingsForm.
        /// Its AnyChanges sets AnyChangesInSite but never clears it, so a dialog closed without
        /// changes keeps the site's unsaved edits. On changes the folder lists are reloaded from
        /// the collection so that additions and edits appear, and the whole configuration is
        /// marked unsaved.
        /// </summary>
        private void BackFromChildForm(object sender, FormClosedEventArgs e)
        {
            AnyChangesInSite = AnyChangesInSite || ((SettingsForm)sender).AnyChanges;

            if (AnyChangesInSite)
            {
                EnableSaveButton();
                LoadImportExportLists();
                AnyChanges = true;
            }
        }

        /// <summary>
        /// Cancelling FormClosing keeps the window open when the user picks Cancel, the shown
        /// site fails validation or the file cannot be written.
        /// </summary>
        private void MainConfigForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!ExitFromApplication())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Returns whether the window may close. With unsaved changes, Cancel keeps it open and No
        /// closes without saving. Yes saves the shown site if it was edited, writes the file,
        /// confirms, and asks the service to refresh before closing; a failed write keeps it open.
        /// </summary>
        private bool ExitFromApplication()
        {
            if (AnyChanges)
            {
                var saveResult = MessageBox.Show("Configuration has been changed, yet you have not saved it. Would you like to save it now ?", "", MessageBoxButtons.YesNoCancel);

                switch (saveResult)
                {
                    case DialogResult.Cancel:
                        return false;
                    case DialogResult.Yes:

                        if (AnyChangesInSite && !SaveCurrentSite(out var currentSite))
                        {
                            return false;
                        }

                        if (!SaveConfigurationToFile())
                        {
                            return false;
                        }

                        AnyChanges = false;
                        MessageBox.Show("Configuration has been successfully saved.");
                        RefreshNPointService();
                        break;
                    default:
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Marks the configuration changed only when the box differs from the stored company name.
        /// The both-empty check exists because a stored null compared with an empty box would
        /// otherwise count as a change. Example: stored null with an empty box returns early, while
        /// stored X and typed X1 sets both flags.
        /// </summary>
        private void tbCompanyName_TextChanged(object sender, EventArgs e)
        {
            // do not enable save if no site is loaded yet.
            if (CurrentSiteID == "")
            {
                return;
            }

            // no changes
            if (string.IsNullOrEmpty(SettingsCollection[CurrentSiteIDEncrypt].CompanyName) && string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                return;
            }

            if (((TextBox)sender).Text != SettingsCollection[CurrentSiteIDEncrypt].CompanyName)
            {
                AnyChanges = AnyChangesInSite = true;
                EnableSaveButton();
            }
        }

        /// <summary>
        /// Same rule as the company name handler, compared against the stored ComponentName.
        /// </summary>
        private void tbComponentName_TextChanged(object sender, EventArgs e)
        {
            // do not enable save if no site is loaded yet.
            if (CurrentSiteID == "")
            {
                return;
            }

            // no changes
            if (string.IsNullOrEmpty(SettingsCollection[CurrentSiteIDEncrypt].ComponentName) && string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                return;
            }

            if (((TextBox)sender).Text != SettingsCollection[CurrentSiteIDEncrypt].ComponentName)
            {
                AnyChanges = AnyChangesInSite = true;
                EnableSaveButton();
            }
        }

        /// <summary>
        /// Same pattern, compared against the source site ID property stored on the site.
        /// </summary>
        private void tbSourceID_TextChanged(object sender, EventArgs e)
        {
            // do not enable save if no site is loaded yet.
            if (CurrentSiteID == "")
            {
                return;
            }

            // no changes
            if (string.IsNullOrEmpty(SettingsCollection[CurrentSiteIDEncrypt].SolnenoSettingsSourceSiteID) && string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                return;
            }

            if (((TextBox)sender).Text != SettingsCollection[CurrentSiteIDEncrypt].SolnenoSettingsSourceSiteID)
            {
                AnyChanges = AnyChangesInSite = true;
                EnableSaveButton();
            }
        }

        /// <summary>
        /// Same pattern, compared against the stored B2BServiceUrl.
        /// </summary>
        private void tbB2BServiceURL_TextChanged(object sender, EventArgs e)
        {
            // do not enable save if no site is loaded yet.
            if (CurrentSiteID == "")
            {
                return;
            }

            // no changes
            if (string.IsNullOrEmpty(SettingsCollection[CurrentSiteIDEncrypt].B2BServiceUrl) && string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                return;
            }

            if (((TextBox)sender).Text != SettingsCollection[CurrentSiteIDEncrypt].B2BServiceUrl)
            {
                AnyChanges = AnyChangesInSite = true;
                EnableSaveButton();
            }
        }

        /// <summary>
        /// Get the NamedPipe timeout from config, for a given key and if not set - default timeout value
        /// </summary>
        private static TimeSpan GetNamedPipeTimeout(string key, int defaultSeconds)
        {
            // A missing or empty setting uses the default. Any other value must parse as whole
            // seconds, so 90 gives 90 seconds, and non-numeric text throws FormatException from
            // int.Parse.
            var value = ConfigurationManager.AppSettings[key];
            return TimeSpan.FromSeconds(string.IsNullOrEmpty(value) ? defaultSeconds : int.Parse(value));
        }

        /// <summary>
        /// Set configuration file path
        /// </summary>
        public void SetConfigFilePath()
        {
            // Taken from NPointPaths, so every part of the form reads and writes the same file.
            ConfigFilePath = NPointPaths.ConfigFilePath;
        }

        private void btnAddNewImportFolder_Click(object sender, EventArgs e)
        {
            // Passing null as the folder opens the import editor without an existing entry, unlike
            // the double-click path, which passes the selected one.
            var writerForm = new WriterFolderSettingsForm(AnyChangesInSite, CurrentSiteID, SettingsCollection, SettingsCollection[CurrentSiteIDEncrypt].WriteFolderSettings, null);
            writerForm.FormClosed += new FormClosedEventHandler(BackFromChildForm);
            writerForm.ShowDialog(this);
        }

        /// <summary>
        /// Same folder list refresh as SetSiteDetailsByID but without touching the text boxes, so
        /// unsaved field edits survive a child dialog.
        /// </summary>
        private void LoadImportExportLists()
        {
            // Get settings for the selected site
            NPointSettings siteSettings = SettingsCollection[CurrentSiteIDEncrypt];

            lstExportSettings.Items.Clear();
            foreach (var exportSetting in siteSettings.ReadFolderSettings)
            {
                lstExportSettings.Items.Add(exportSetting);
            }

            lstImportSettings.Items.Clear();
            foreach (var importSetting in siteSettings.WriteFolderSettings)
            {
                lstImportSettings.Items.Add(importSetting);
            }
        }

        private void btnRemoveImportFolder_Click(object sender, EventArgs e)
        {
            if (lstImportSettings.SelectedItem == null)
            {
                return;
            }

            // The selected folder object itself is removed from the site's list, and then the
            // display is refreshed.
            if (MessageBox.Show($"You are about to delete import path {lstImportSettings.Text}, are you sure ?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var folder = (WriteDataFolderSettings)lstImportSettings.SelectedItem;

                // Remove from site selected site
                SettingsCollection[CurrentSiteIDEncrypt].WriteFolderSettings.Remove(folder);

                // A new site's combo entry shows its empty company name, so empty Text marks an
                // unsaved new site; for that site only the list box entry is removed.
                if (!string.IsNullOrEmpty(comboSitesList.Text))
                {
                    LoadImportExportLists();
                }
                else
                {
                    // Remove from list
                    lstImportSettings.Items.Remove(lstImportSettings.SelectedItem);
                }

                AnyChanges = AnyChangesInSite = true;
                EnableSaveButton();
            }
        }

        private void lstExportSettings_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (lstExportSettings.SelectedItem == null)
            {
                return;
            }

            // Mirrors the import double-click for the site's ReadFolderSettings list and the
            // export editor.
            var folder = (ReadDataFolderSettings)lstExportSettings.SelectedItem;
            var siteToUpdate = SettingsCollection[CurrentSiteIDEncrypt];

            var readerForm = new ReaderFolderSettingsForm(AnyChangesInSite, CurrentSiteID, SettingsCollection, siteToUpdate.ReadFolderSettings, folder);
            readerForm.FormClosed += new FormClosedEventHandler(BackFromChildForm);
            readerForm.ShowDialog(this);
        }

        private void btnRemoveExportFolder_Click(object sender, EventArgs e)
        {
            if (lstExportSettings.SelectedItem == null)
            {
                return;
            }

            // Mirrors the import removal for ReadFolderSettings, including the empty-Text case for
            // an unsaved new site.
            if (MessageBox.Show($"You are about to delete export path {lstExportSettings.Text}, are you sure ?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var folder = (ReadDataFolderSettings)lstExportSettings.SelectedItem;

                // Remove from site selected site
                SettingsCollection[CurrentSiteIDEncrypt].ReadFolderSettings.Remove(folder);

                if (!string.IsNullOrEmpty(comboSitesList.Text))
                {
                    LoadImportExportLists();
                }
                else
                {
                    // Remove from list
                    lstExportSettings.Items.Remove(lstExportSettings.SelectedItem);
                }

                AnyChanges = AnyChangesInSite = true;
                EnableSaveButton();
            }
        }

        private void btnAddNewExportFolder_Click(object sender, EventArgs e)
        {
            // Null folder opens the export editor without an existing entry.
            var readerForm = new ReaderFolderSettingsForm(AnyChangesInSite, CurrentSiteID, SettingsCollection, SettingsCollection[CurrentSiteIDEncrypt].ReadFolderSettings, null);
            readerForm.FormClosed += new FormClosedEventHandler(BackFromChildForm);
            readerForm.ShowDialog(this);
        }

        private void updateMailSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Seeded with AnyChanges like the general settings dialog; the designer leaves this
            // menu item disabled.
            var emailSettingsForm = new EmailSettingsForm(AnyChanges, SettingsCollection);
            emailSettingsForm.FormClosed += new FormClosedEventHandler(BackFromChildForm);
            emailSettingsForm.ShowDialog(this);
        }

        private void viewLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Modal log viewer that reports nothing back, so no change flags are touched.
            var viewLogsForm = new ViewLogsForm();
            viewLogsForm.ShowDialog(this);
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The three module executables are looked up next to this program. A missing file
            // shows N/A, while a file whose version cannot be read shows an error and cancels the
            // dialog.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string managerExePath = Path.Combine(baseDir, "NPointManager.exe");
            string readerExePath = Path.Combine(baseDir, "NPointReader.exe");
            string writerExePath = Path.Combine(baseDir, "NPointWriter.exe");

            if (!GetModuleExeFileInfo(managerExePath, out var managerExe))
            {
                return;
            }

            if (!GetModuleExeFileInfo(readerExePath, out var readerExe))
            {
                return;
            }

            if (!GetModuleExeFileInfo(writerExePath, out FileVersionInfo writerExe))
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Solneno NPoint");
            sb.AppendLine();

            if (!string.IsNullOrEmpty(SettingsCollection.NPointComponentName))
            {
                sb.AppendLine($"Component name: {SettingsCollection.NPointComponentName}");
                sb.AppendLine();
            }

            sb.AppendFormat("Manager version: {0}{1}", managerExe?.ProductVersion ?? "N/A", Environment.NewLine);
            sb.AppendFormat("Reader version: {0}{1}", readerExe?.ProductVersion ?? "N/A", Environment.NewLine);
            sb.AppendFormat("Writer version: {0}{1}", writerExe?.ProductVersion ?? "N/A", Environment.NewLine);
            sb.AppendFormat("Configuration version: {0}{1}", SettingsCollection.ConfigurationVersion ?? "N/A", Environment.NewLine);

            // The file's last write time, so the dialog shows when the configuration was last
            // saved.
            var npointDataFileTimestamp = GetConfigFileTimestamp();
            sb.AppendFormat("Configuration file updated: {0}", npointDataFileTimestamp);

            MessageBox.Show(sb.ToString(), "About Solneno NPoint", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Formats the config file's last write time in local time as day-month-year hours:minutes;
        /// a missing file and a read error give distinct texts.
        /// </summary>
        private string GetConfigFileTimestamp()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var fileInfo = new FileInfo(ConfigFilePath);
                    var lastModified = fileInfo.LastWriteTime;
                    return lastModified.ToString("dd-MM-yyyy HH:mm");
                }

                return "File not found";
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to read data.bin timestamp", ex);
                return "N/A";
            }
        }

        /// <summary>
        /// Returns true with a null result when the file is absent, so callers print N/A; returns
        /// false only when reading the version fails, after telling the user.
        /// </summary>
        private bool GetModuleExeFileInfo(string exePath, out FileVersionInfo moduleExe)
        {
            if (!File.Exists(exePath))
            {
                _logger.Warn($"Executable not found, version will show as N/A: {exePath}");
                moduleExe = null;
                return true;
            }

            try
            {
                moduleExe = FileVersionInfo.GetVersionInfo(exePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed reading executable file version from: {exePath}", ex);
                MessageBox.Show($"Failed reading executable file version from path {exePath}.{Environment.NewLine}Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                moduleExe = null;
                return false;
            }

            return true;
        }

        private void updateNPointSoftwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Sends UpdateNow over a named pipe built like the one used for refresh and reports
            // only that the request was sent; no result is read back.
            if (MessageBox.Show("Are you sure you would like to update nPoint software?", "", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                var binding = new NetNamedPipeBinding
                {
                    CloseTimeout = GetNamedPipeTimeout("NamedPipe close timeout seconds", 60),
                    OpenTimeout = GetNamedPipeTimeout("NamedPipe open timeout seconds", 60),
                    ReceiveTimeout = GetNamedPipeTimeout("NamedPipe receive timeout seconds", 600),
                    SendTimeout = GetNamedPipeTimeout("NamedPipe send timeout seconds", 60)
                };
                var serverFactory = new ChannelFactory<INPointManager>(binding);
                try
                {
                    var managerServiceAddress = ConfigurationManager.AppSettings["ManagerServiceAddress"];
                    var managerProxy = serverFactory.CreateChannel(new EndpointAddress(managerServiceAddress));
                    managerProxy.UpdateNow();
                    serverFactory.Close();
                    MessageBox.Show("Update process started on NPoint Manager");
                }
                catch (Exception ex)
                {
                    serverFactory.Abort();
                    MessageBox.Show($"Error trying to update nPoint software: {ex.Message}");
                }
            }
        }
    }
}
