/*
 * Tests of the settings tool through its own forms and helpers, run under Mono and Xvfb. The
 * handlers and rules are private, so they are reached by name; a handler that opens a modal box is
 * tested in the code under it, or with the box answered through Answer. MainConfigForm reads the
 * data.bin of this test folder's NPointConfiguration, which each test writes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NPointConfigurationManager;
using Solneno;
using Solneno.NPoint.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NPointConfigurationManager.Tests
{
    /// <summary>
    /// Each test gets a new instance, so the constructor and Dispose give every test its own empty
    /// temporary folder. The tests also share NPointPaths.ConfigFilePath and Application.OpenForms,
    /// which is why the assembly attribute above runs them one at a time.
    /// </summary>
    public class ConfigurationManagerTests : IDisposable
    {
        /// <summary>
        /// Site passes this key to Cryptographer.Encrypt for both the site id and the source id.
        /// </summary>
        private const string SettingsKey = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no dashes) makes the name unique per instance, so
        /// folders of separate tests never meet.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "npoint-cm-tests-" + Guid.NewGuid().ToString("N"));

        public ConfigurationManagerTests()
        {
            // The folder must exist before the test body runs, because tests use it as a real
            // FolderPath and create subfolders in it; the folder forms check whether a path
            // exists.
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the subfolders a test made, such as "attachments",
            // "other" and "used".
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Invokes a method by name, whether public, private, static or instance. The name must
        /// match exactly one method, because GetMethod throws on overloads and returns null when
        /// nothing matches. Arguments are positional. Out parameters are written back into the args
        /// array, which the validation tests read. An exception thrown inside arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            // A Type passed as target means "call a static method of this type", which is how the
            // internal Program class is reached. Anything else is searched by its runtime type.
            var type = target as Type ?? target.GetType();
            var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            // Static methods are invoked with a null instance; instance methods are invoked on the
            // target itself.
            return method.Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// Reads a non-public instance field, such as a designer-made control like "tbCompanyName",
        /// from the form's runtime type. The cast throws if T is not the field's actual type.
        /// </summary>
        private static T Control<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Answers the modal boxes the code under test opens, in turn: a timer of the test's thread
        /// ticks inside each box's modal loop, and each answer may fill its box before returning
        /// the result that closes it.
        /// </summary>
        private static Timer Answer(params Func<Form, DialogResult>[] answers)
        {
            // Holds the boxes already given an answer, so a box still closing on a later tick is
            // not answered twice and the next answer goes to the next box.
            var answered = new List<Form>();
            // A Windows Forms timer ticks on the thread that created it, through the message loop.
            // ShowDialog pumps that loop, so ticks arrive while the code under test is blocked in
            // the modal call.
            var timer = new Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                // The main window is not modal, so only boxes opened with ShowDialog are
                // candidates; the first unanswered one is taken.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !answered.Contains(f));
                // Once every answer is used, later boxes stay open and ShowDialog keeps waiting.
                // Each call needs one answer per box it opens.
                if (box != null && answered.Count < answers.Length)
                {
                    answered.Add(box);
                    // After Add, answered.Count is the number of this box, so the second box gets
                    // answers[1]. The answer runs first, so it can fill the box's controls. Its
                    // result, set as DialogResult, then ends ShowDialog with that value.
                    box.DialogResult = answers[answered.Count - 1](box);
                }
            };
            timer.Start();
            // The caller disposes the timer in a using block once the call under test returns,
            // which stops the ticks.
            return timer;
        }

        /// <summary>
        /// Builds a site with a fresh random GUID as its id. IDEncrypted is the dictionary key that
        /// WriteInstalledDataBin and the tests use to find the site. The source id is kept both
        /// plain and encrypted.
        /// </summary>
        private static NPointSettings Site(string company, string sourceId)
        {
            return new NPointSettings
            {
                IDEncrypted = new Cryptographer().Encrypt(Guid.NewGuid().ToString(), SettingsKey),
                SourceSiteIDEncrypted = new Cryptographer().Encrypt(sourceId, SettingsKey),
                SourceSiteID = sourceId,
                CompanyName = company,
                ComponentName = "account",
                B2BServiceUrl = "http://localhost:5001/B2B"
            };
        }

        /// <summary>
        /// Writes the data.bin MainConfigForm opens: named component, dev environment, one site.
        /// </summary>
        private static NPointSettingsCollection WriteInstalledDataBin(NPointSettings site)
        {
            // This service URL is the same value the first test gets from
            // GetServiceUrlForEnvironment("dev"). With both environment and URL saved,
            // IsEnvironmentSetupNeeded reports false for the file.
            var collection = new NPointSettingsCollection
            {
                NPointComponentName = "Test component",
                Environment = "dev",
                NPointServiceUrl = "http://localhost:5001/NPointService"
            };
            // The site is keyed by its encrypted id, matching the collection indexer the tests
            // call with CurrentSiteIDEncrypt.
            collection.NPointSettings.Add(site.IDEncrypted, site);
            // The folder holding the config path may not exist yet on the first run.
            Directory.CreateDirectory(Path.GetDirectoryName(NPointPaths.ConfigFilePath));
            // Create replaces an existing file, as the first test shows by reading back a changed
            // URL after a second Create on the same path.
            collection.Create(NPointPaths.ConfigFilePath);
            return collection;
        }

        /// <summary>
        /// The check is traced over three states of one file: no file at all, then environment
        /// only, then environment plus service URL. Only the last state counts as set up.
        /// </summary>
        [Fact]
        public void EnvironmentSetupIsNeededUntilEnvironmentAndServiceUrlAreSaved()
        {
            // The class is looked up by its full name; a null result here would make Call throw.
            var program = typeof(MainConfigForm).Assembly.GetType("NPointConfigurationManager.Program");
            string path = Path.Combine(_folder, "data.bin");
            // Nothing has been written to data.bin in the fresh folder yet.
            Assert.True((bool)Call(program, "IsEnvironmentSetupNeeded", path));

            new NPointSettingsCollection { Environment = "dev" }.Create(path);
            Assert.True((bool)Call(program, "IsEnvironmentSetupNeeded", path));

            var collection = NPointSettingsCollection.Read(path);
            collection.NPointServiceUrl = (string)Call(program, "GetServiceUrlForEnvironment", "dev");
            collection.Create(path);
            Assert.False((bool)Call(program, "IsEnvironmentSetupNeeded", path));
            Assert.Equal("http://localhost:5001/NPointService", NPointSettingsCollection.Read(path).NPointServiceUrl);
        }

        /// <summary>
        /// SetNewSite gives the form a new site id, which must be a GUID. After a save, reading the
        /// file back yields that id and the decrypted source id. A successful save also clears
        /// AnyChanges.
        /// </summary>
        [Fact]
        public void NewSiteSavedByTheMainWindowIsReadBackWithItsDecryptedIds()
        {
            WriteInstalledDataBin(Site("Existing company", "SRC-1"));
            using (var form = new MainConfigForm())
            {
                // The new site's id is read now, before the save, so it can be compared with what
                // the file holds afterwards.
                Call(form, "SetNewSite");
                string newSiteId = form.CurrentSiteID;
                Control<TextBox>(form, "tbCompanyName").Text = "New company";
                Control<TextBox>(form, "tbComponentName").Text = "new account";
                Control<TextBox>(form, "tbSourceID").Text = "SRC-42";
                Control<TextBox>(form, "tbB2BServiceURL").Text = "http://localhost:5001/B2B";
                Call(form, "btnSaveSingleSite_Click", null, EventArgs.Empty);

                var saved = NPointSettingsCollection.Read(NPointPaths.ConfigFilePath);
                var site = saved.NPointSettings.Values.Single(s => s.CompanyName == "New company");
                Assert.Equal(newSiteId, site.NPointSettingsID);
                Assert.True(Guid.TryParse(site.NPointSettingsID, out _));
                Assert.Equal("SRC-42", site.SolnenoSettingsSourceSiteID);
                // This is an identity check, not an equality check: the indexer, given the
                // encrypted form of the new id, must return the very object found by company name.
                Assert.Same(site, saved[UtilMethods.GetEncryptedValue(newSiteId)]);
                Assert.False(form.AnyChanges);
            }
        }

        /// <summary>
        /// In this form the import list holds WriteFolderSettings and the export list holds
        /// ReadFolderSettings. Removing either one must not undo text box edits that have not been
        /// saved.
        /// </summary>
        [Fact]
        public void RemovingAnImportOrExportFolderKeepsTheUnsavedFieldEdits()
        {
            var site = Site("Existing company", "SRC-1");
            site.WriteFolderSettings.Add(new WriteDataFolderSettings { FolderPath = _folder, Session = "default" });
            site.ReadFolderSettings.Add(new ReadDataFolderSettings { FolderPath = _folder });
            WriteInstalledDataBin(site);
            using (var form = new MainConfigForm())
            {
                Control<TextBox>(form, "tbComponentName").Text = "edited account";
                // The site has one folder of each kind, so index 0 selects it; the remove handler
                // acts on the selection.
                Control<ListBox>(form, "lstImportSettings").SelectedIndex = 0;
                // Yes answers the confirmation box that the remove handler opens before it deletes
                // anything.
                using (Answer(_ => DialogResult.Yes))
                {
                    Call(form, "btnRemoveImportFolder_Click", null, EventArgs.Empty);
                }
                // The removal shows in the form's in-memory collection, not yet in the file.
                Assert.Empty(form.SettingsCollection[form.CurrentSiteIDEncrypt].WriteFolderSettings);
                Assert.Equal("edited account", Control<TextBox>(form, "tbComponentName").Text);

                Control<TextBox>(form, "tbCompanyName").Text = "Edited company";
                Control<ListBox>(form, "lstExportSettings").SelectedIndex = 0;
                using (Answer(_ => DialogResult.Yes))
                {
                    Call(form, "btnRemoveExportFolder_Click", null, EventArgs.Empty);
                }
                Assert.Empty(form.SettingsCollection[form.CurrentSiteIDEncrypt].ReadFolderSettings);
                Assert.Equal("Edited company", Control<TextBox>(form, "tbCompanyName").Text);
                Assert.Equal("edited account", Control<TextBox>(form, "tbComponentName").Text);
            }
        }

        /// <summary>
        /// Switching away from an unsaved new site loads the chosen site but keeps the new one in
        /// the collection. Closing a folder dialog that made no changes must not reload the site
        /// over edits in the text boxes.
        /// </summary>
        [Fact]
        public void ChoosingAnotherSiteLoadsItWhetherTheSiteLeftIsNewOrEditedInADialog()
        {
            var site = Site("Existing company", "SRC-1");
            site.ReadFolderSettings.Add(new ReadDataFolderSettings { FolderPath = _folder });
            WriteInstalledDataBin(site);
            using (var form = new MainConfigForm())
            {
                var sites = Control<ComboBox>(form, "comboSitesList");
                Call(form, "SetNewSite");
                Control<TextBox>(form, "tbCompanyName").Text = "New company";
                Control<TextBox>(form, "tbComponentName").Text = "new account";
                Control<TextBox>(form, "tbSourceID").Text = "SRC-42";
                Control<TextBox>(form, "tbB2BServiceURL").Text = "http://localhost:5001/B2B";
                // Setting SelectedIndex raises SelectedIndexChanged at once, which runs the form's
                // site switching; index 0 is the existing site.
                sites.SelectedIndex = 0;
                Assert.Equal(site.NPointSettingsID, form.CurrentSiteID);
                Assert.Equal("Existing company", Control<TextBox>(form, "tbCompanyName").Text);
                // The new site was never saved with the button, yet the switch has kept it in the
                // collection.
                Assert.Contains(form.SettingsCollection.NPointSettings.Values, s => s.CompanyName == "New company");

                // A folder dialog closed without changes must not clear the site's own edits.
                Control<TextBox>(form, "tbCompanyName").Text = "Edited company";
                // This reference is taken before the next switch, so the asserts below can see
                // what the switch wrote into the site being left.
                var current = form.SettingsCollection[form.CurrentSiteIDEncrypt];
                // The dialog is built over the same collection and folder list, with the existing
                // first folder, but is never shown.
                using (var dialog = new ReaderFolderSettingsForm(form.AnyChangesInSite, form.CurrentSiteID, form.SettingsCollection, current.ReadFolderSettings, current.ReadFolderSettings[0]))
                {
                    // The dialog is passed as the sender, with null as the event args.
                    Call(form, "BackFromChildForm", dialog, null);
                }
                // Index 1 is the new site, so the text boxes now show its company name.
                sites.SelectedIndex = 1;
                // Leaving the site stored the edited text box value into its settings object.
                Assert.Equal("Edited company", current.CompanyName);
                Assert.Equal("New company", Control<TextBox>(form, "tbCompanyName").Text);
            }
        }

        [Fact]
        public void StartupThatEndsTheProgramClosesTheWindowOnlyOnceItLoads()
        {
            // No sites, and the user declines to create one.
            Directory.CreateDirectory(Path.GetDirectoryName(NPointPaths.ConfigFilePath));
            new NPointSettingsCollection { NPointComponentName = "Test component", Environment = "dev", NPointServiceUrl = "http://localhost:5001/NPointService" }.Create(NPointPaths.ConfigFilePath);
            MainConfigForm form;
            // Cancel declines the box offered at start when the file holds no sites.
            using (Answer(_ => DialogResult.Cancel))
            {
                form = new MainConfigForm();
            }
            // The constructor must not close the window itself; closing is expected only once the
            // form is shown and loads.
            Assert.False(form.IsDisposed);
            form.Show();
            Assert.True(form.IsDisposed);

            // A component named at the first start, whose file then cannot be written.
            var collection = WriteInstalledDataBin(Site("Existing company", "SRC-1"));
            // With the component name cleared and the file rewritten, startup first asks for a
            // name in a box.
            collection.NPointComponentName = null;
            collection.Create(NPointPaths.ConfigFilePath);
            try
            {
                using (Answer(box =>
                {
                    Control<TextBox>(box, "tbComponentName").Text = "Named component";
                    // A directory of the same name replaces the file, so the write that follows
                    // the named box fails. The second answer, OK, closes the error box that the
                    // failure brings.
                    File.Delete(NPointPaths.ConfigFilePath);
                    Directory.CreateDirectory(NPointPaths.ConfigFilePath);
                    return DialogResult.OK;
                }, _ => DialogResult.OK))
                {
                    form = new MainConfigForm();
                }
                Assert.False(form.IsDisposed);
                // No site is loaded, and the id is an empty string, not null.
                Assert.Equal("", form.CurrentSiteID);
                form.Show();
                Assert.True(form.IsDisposed);
            }
            finally
            {
                // Removes the directory standing at the config path; otherwise later tests could
                // not write their data.bin there.
                Directory.Delete(NPointPaths.ConfigFilePath);
            }
        }

        /// <summary>
        /// A failed save must show an error box and leave AnyChanges set. ExitFromApplication must
        /// then return false rather than discard the unsaved changes.
        /// </summary>
        [Fact]
        public void AFailedWriteOfTheSettingsFileIsShownAndLeavesTheChangesUnsaved()
        {
            WriteInstalledDataBin(Site("Existing company", "SRC-1"));
            using (var form = new MainConfigForm())
            {
                // A folder stands where the file should go, so writing it fails.
                form.ConfigFilePath = _folder;
                Control<TextBox>(form, "tbCompanyName").Text = "Edited company";
                using (Answer(_ => DialogResult.OK))
                {
                    Call(form, "btnSaveSingleSite_Click", null, EventArgs.Empty);
                }
                Assert.True(form.AnyChanges);

                // The first box is answered Yes and the error box that follows is answered OK.
                using (Answer(_ => DialogResult.Yes, _ => DialogResult.OK))
                {
                    Assert.False((bool)Call(form, "ExitFromApplication"));
                }
                Assert.True(form.AnyChanges);
            }
        }

        /// <summary>
        /// IsSiteValid takes the site and an out message. Its message lists every failed check, not
        /// just the first one.
        /// </summary>
        [Fact]
        public void SiteWithoutSourceIdAndWithABadUrlIsRefusedWithEveryProblemListed()
        {
            var site = Site("Existing company", "SRC-1");
            WriteInstalledDataBin(site);
            using (var form = new MainConfigForm())
            {
                Control<TextBox>(form, "tbSourceID").Text = "";
                Control<TextBox>(form, "tbB2BServiceURL").Text = "not a url";
                // The second slot receives the out message. The site object still holds SRC-1, so
                // the test expects the check to use the edited text boxes.
                var args = new object[] { form.SettingsCollection[form.CurrentSiteIDEncrypt], null };

                Assert.False((bool)Call(form, "IsSiteValid", args));
                string message = (string)args[1];
                Assert.Contains("SourceID is missing.", message);
                Assert.Contains("B2B service URL is not valid.", message);
                // The company name box still holds its loaded value, so that check passes and is
                // not reported.
                Assert.DoesNotContain("Company name is missing.", message);
            }
        }

        /// <summary>
        /// A site with import folders needs at least one whose session is "Default". The second Add
        /// shows that the match ignores case.
        /// </summary>
        [Fact]
        public void SiteWhoseImportFoldersHaveNoDefaultSessionIsRefused()
        {
            WriteInstalledDataBin(Site("Existing company", "SRC-1"));
            using (var form = new MainConfigForm())
            {
                var site = form.SettingsCollection[form.CurrentSiteIDEncrypt];
                site.WriteFolderSettings.Add(new WriteDataFolderSettings { FolderPath = _folder, Session = "Main" });
                // The same args array is reused: the out slot is overwritten by each call.
                var args = new object[] { site, null };
                Assert.False((bool)Call(form, "IsSiteValid", args));
                Assert.Contains("'Default'", (string)args[1]);

                site.WriteFolderSettings.Add(new WriteDataFolderSettings { FolderPath = _folder, Session = "DEFAULT" });
                Assert.True((bool)Call(form, "IsSiteValid", args));
            }
        }

        /// <summary>
        /// Built without a folder argument, the form edits a new, blank entry. Its validation lists
        /// a missing path, a missing transaction type and a missing file type together.
        /// </summary>
        [Fact]
        public void ReadFolderWithAMissingPathIsRefusedWithEveryProblemListed()
        {
            var collection = new NPointSettingsCollection();
            var site = Site("Company", "SRC-1");
            collection.NPointSettings.Add(site.IDEncrypted, site);
            using (var form = new ReaderFolderSettingsForm(false, site.NPointSettingsID, collection, site.ReadFolderSettings))
            {
                string missing = Path.Combine(_folder, "missing");
                Control<TextBox>(form, "tbPath").Text = missing;
                // The message slot starts as an empty string; the method writes the full list into
                // it.
                var args = new object[] { string.Empty };

                Assert.False((bool)Call(form, "IsReadFolderSettingsValid", args));
                string message = (string)args[0];
                Assert.Contains("'" + missing + "' does not exist", message);
                Assert.Contains("Transaction type is missing", message);
                Assert.Contains("File type is missing", message);
            }
        }

        /// <summary>
        /// A read folder may not use a path that another site already reads from, even across
        /// sites. Saving adds the folder, with its attachment folder, straight into the list the
        /// form was given.
        /// </summary>
        [Fact]
        public void ReadFolderIsAddedWithItsAttachmentFolderAndRefusedWhereAnotherSiteReads()
        {
            var collection = new NPointSettingsCollection();
            var site = Site("Company", "SRC-1");
            var other = Site("Other company", "SRC-2");
            string otherFolder = Directory.CreateDirectory(Path.Combine(_folder, "other")).FullName;
            other.ReadFolderSettings.Add(new ReadDataFolderSettings { FolderPath = otherFolder });
            collection.NPointSettings.Add(site.IDEncrypted, site);
            collection.NPointSettings.Add(other.IDEncrypted, other);
            string attachments = Directory.CreateDirectory(Path.Combine(_folder, "attachments")).FullName;
            using (var form = new ReaderFolderSettingsForm(false, site.NPointSettingsID, collection, site.ReadFolderSettings))
            {
                // Starts a new folder entry, so that the attachment added next belongs to it.
                Call(form, "btnAdd_Click", null, EventArgs.Empty);
                Control<TextBox>(form, "tbAttachmentPath").Text = attachments;
                Control<TextBox>(form, "tbAttachmentFileType").Text = "*.pdf";
                // Adds the attachment from the text boxes to the pending entry, before the main
                // folder fields are even filled.
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                Control<TextBox>(form, "tbTransactionType").Text = "ORDERS";
                Control<TextBox>(form, "tbFileType").Text = "*.xml";
                Control<TextBox>(form, "tbPath").Text = otherFolder;
                var args = new object[] { string.Empty };
                Assert.False((bool)Call(form, "IsReadFolderSettingsValid", args));
                // Read folders are called Export Settings in this message.
                Assert.Contains("already exist in the NPoint Export Settings", (string)args[0]);

                Control<TextBox>(form, "tbPath").Text = _folder;
                Call(form, "btnSaveReaderSettings_Click", null, EventArgs.Empty);

                Assert.True(form.AnyChanges);
                var folder = Assert.Single(site.ReadFolderSettings);
                Assert.Equal(_folder, folder.FolderPath);
                Assert.Equal("ORDERS", folder.TransactionType);
                var attachment = Assert.Single(folder.AttachmentFolderSettings);
                Assert.Equal(attachments, attachment.FolderPath);
                Assert.Equal("*.pdf", attachment.FileTypeToRead);
            }
        }

        /// <summary>
        /// Mirrors the read folder test for write folders. Here the clash is with an import folder
        /// of the same site, and an unset encoding is expected to come out as "utf-8".
        /// </summary>
        [Fact]
        public void WriteFolderIsAddedWithItsAttachmentFolderAndRefusedWhereAnotherImportFolderWrites()
        {
            var collection = new NPointSettingsCollection();
            var site = Site("Company", "SRC-1");
            string usedFolder = Directory.CreateDirectory(Path.Combine(_folder, "used")).FullName;
            var existing = new WriteDataFolderSettings { FolderPath = usedFolder, Session = "default" };
            site.WriteFolderSettings.Add(existing);
            collection.NPointSettings.Add(site.IDEncrypted, site);
            string attachments = Directory.CreateDirectory(Path.Combine(_folder, "attachments")).FullName;
            using (var form = new WriterFolderSettingsForm(false, site.NPointSettingsID, collection, site.WriteFolderSettings))
            {
                Call(form, "btnAdd_Click", null, EventArgs.Empty);
                Control<TextBox>(form, "tbAttachmentPath").Text = attachments;
                // The attachment's SavingDataOptions is taken from this numeric control, so 1 here
                // is expected back below.
                Control<NumericUpDown>(form, "numSavingDataOptions").Value = 1;
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                Control<TextBox>(form, "tbSessionName").Text = "S1";
                Control<TextBox>(form, "tbTransactionType").Text = "ORDERS";
                Control<TextBox>(form, "tbPath").Text = usedFolder;
                var args = new object[] { string.Empty };
                Assert.False((bool)Call(form, "IsWriteFolderSettingsValid", args));
                Assert.Contains("already exist in the NPoint Import Settings", (string)args[0]);

                Control<TextBox>(form, "tbPath").Text = _folder;
                Call(form, "btnSaveWriterSettings_Click", null, EventArgs.Empty);

                Assert.True(form.AnyChanges);
                // The new entry is appended after the existing one, at index 1.
                Assert.Equal(2, site.WriteFolderSettings.Count);
                var folder = site.WriteFolderSettings[1];
                Assert.Equal(_folder, folder.FolderPath);
                Assert.Equal("S1", folder.Session);
                Assert.Equal("ORDERS", folder.TransactionType);
                Assert.Equal("utf-8", folder.Encoding);
                var attachment = Assert.Single(folder.AttachmentFolderSettings);
                Assert.Equal(attachments, attachment.FolderPath);
                Assert.Equal(1, attachment.SavingDataOptions);
            }
            // The fifth argument opens the existing entry for editing. Its own path, which is
            // usedFolder, must not count as a clash with itself.
            using (var form = new WriterFolderSettingsForm(false, site.NPointSettingsID, collection, site.WriteFolderSettings, existing))
            {
                var args = new object[] { string.Empty };
                Assert.True((bool)Call(form, "IsWriteFolderSettingsValid", args));
            }
        }

        /// <summary>
        /// btnAdd_Click followed by cancelling the attachment edit must leave an update editing the
        /// selected attachment, not adding one. Saving afterwards keeps AnyChanges set.
        /// </summary>
        [Fact]
        public void ReadFolderAttachmentUpdatesAfterCancelEditTheSelectedEntryAndKeepTheChangeFlag()
        {
            var collection = new NPointSettingsCollection();
            var site = Site("Company", "SRC-1");
            collection.NPointSettings.Add(site.IDEncrypted, site);
            string attachments = Directory.CreateDirectory(Path.Combine(_folder, "attachments")).FullName;
            var folder = new ReadDataFolderSettings { FolderPath = _folder, Session = "", TransactionType = "ORDERS", FileTypeToRead = "*.xml", Encoding = "utf-8" };
            folder.AttachmentFolderSettings.Add(new ReadAttachmentFolderSettings { FolderPath = attachments, FileTypeToRead = "*.pdf", Encoding = "utf-8" });
            site.ReadFolderSettings.Add(folder);
            using (var form = new ReaderFolderSettingsForm(false, site.NPointSettingsID, collection, site.ReadFolderSettings, folder))
            {
                // The new-entry step and its cancel come before the update; the update below must
                // then change the single existing attachment.
                Call(form, "btnAdd_Click", null, EventArgs.Empty);
                Call(form, "btnCancelAttachmentUpdate_Click", null, EventArgs.Empty);
                Control<TextBox>(form, "tbAttachmentFileType").Text = "*.txt";
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                // The attachment is still single, with its file type changed from *.pdf to *.txt,
                // so the update edited rather than added.
                Assert.Equal("*.txt", Assert.Single(folder.AttachmentFolderSettings).FileTypeToRead);

                Call(form, "btnAdd_Click", null, EventArgs.Empty);
                Control<TextBox>(form, "tbAttachmentPath").Text = _folder;
                Control<TextBox>(form, "tbAttachmentFileType").Text = "*.pdf";
                // This is a true add, so there are two attachments.
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                Control<ListBox>(form, "lstAttachmentFolders").SelectedIndex = 0;
                // With index 0 selected, the update edits that entry, so the count stays at 2.
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                Assert.True(form.AnyChanges);

                Call(form, "btnSaveReaderSettings_Click", null, EventArgs.Empty);
                Assert.True(form.AnyChanges);
                Assert.Equal(2, folder.AttachmentFolderSettings.Count);
            }
        }

        /// <summary>
        /// The write folder form is traced through the same steps, with SavingDataOptions going
        /// from 1 to 2 as the edited value.
        /// </summary>
        [Fact]
        public void WriteFolderAttachmentUpdatesAfterCancelEditTheSelectedEntryAndKeepTheChangeFlag()
        {
            var collection = new NPointSettingsCollection();
            var site = Site("Company", "SRC-1");
            collection.NPointSettings.Add(site.IDEncrypted, site);
            string attachments = Directory.CreateDirectory(Path.Combine(_folder, "attachments")).FullName;
            var folder = new WriteDataFolderSettings { FolderPath = _folder, Session = "default", TransactionType = "ORDERS", Encoding = "utf-8" };
            folder.AttachmentFolderSettings.Add(new WriteAttachmentFolderSettings { FolderPath = attachments, SavingDataOptions = 1, Encoding = "utf-8" });
            site.WriteFolderSettings.Add(folder);
            using (var form = new WriterFolderSettingsForm(false, site.NPointSettingsID, collection, site.WriteFolderSettings, folder))
            {
                Call(form, "btnAdd_Click", null, EventArgs.Empty);
                Call(form, "btnCancelAttachmentUpdate_Click", null, EventArgs.Empty);
                Control<NumericUpDown>(form, "numSavingDataOptions").Value = 2;
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                Assert.Equal(2, Assert.Single(folder.AttachmentFolderSettings).SavingDataOptions);

                Call(form, "btnAdd_Click", null, EventArgs.Empty);
                Control<TextBox>(form, "tbAttachmentPath").Text = _folder;
                // The second attachment is added after only its path is set.
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                Control<ListBox>(form, "lstAttachmentFolders").SelectedIndex = 0;
                Call(form, "btnUpdateAttFolder_Click", null, EventArgs.Empty);
                Assert.True(form.AnyChanges);

                Call(form, "btnSaveWriterSettings_Click", null, EventArgs.Empty);
                Assert.True(form.AnyChanges);
                Assert.Equal(2, folder.AttachmentFolderSettings.Count);
            }
        }

        /// <summary>
        /// Saving without edits changes nothing and keeps the component registered. Renaming it
        /// saves the new values into the collection and clears Registered, so the component must
        /// register again.
        /// </summary>
        [Fact]
        public void GeneralDetailsAreSavedIntoTheCollectionAndAReNamedComponentRegistersAgain()
        {
            var collection = new NPointSettingsCollection { NPointComponentName = "Old", ReaderInterval = 60000, WriterInterval = 60000, DaysToSaveBackup = 7, Registered = true };
            using (var form = new NPointGeneralSettingsForm(false, collection))
            {
                Call(form, "btnSaveGeneralSettings_Click", null, EventArgs.Empty);
                Assert.False(form.AnyChanges);
                // Registered is still true because nothing changed.
                Assert.True(collection.Registered);
            }
            using (var form = new NPointGeneralSettingsForm(false, collection))
            {
                Control<TextBox>(form, "tbComponentName").Text = "New";
                Control<NumericUpDown>(form, "numReaderInterval").Value = 120000;
                Call(form, "btnSaveGeneralSettings_Click", null, EventArgs.Empty);
                Assert.True(form.AnyChanges);
                Assert.Equal("New", collection.NPointComponentName);
                Assert.Equal(120000, collection.ReaderInterval);
                // A new component name clears Registered.
                Assert.False(collection.Registered);
            }
        }

        /// <summary>
        /// The rule traced here is that the scheme must be http or https and the address absolute;
        /// no scheme, another scheme, or free text is refused.
        /// </summary>
        [Fact]
        public void IsValidUrlAcceptsOnlyAbsoluteHttpAddresses()
        {
            Assert.True(UtilMethods.IsValidUrl("http://localhost:5001/B2B"));
            Assert.True(UtilMethods.IsValidUrl("https://localhost/B2B"));
            Assert.False(UtilMethods.IsValidUrl("localhost:5001/B2B"));
            Assert.False(UtilMethods.IsValidUrl("ftp://localhost/B2B"));
            Assert.False(UtilMethods.IsValidUrl("not a url"));
        }
    }
}
