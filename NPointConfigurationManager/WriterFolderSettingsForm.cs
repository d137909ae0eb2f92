/*
 * Edits one write (import) folder entry of the configuration and, optionally, appends it to the
 * caller's list; the counterpart of ReaderFolderSettingsForm. The constructor either loads an
 * existing WriteDataFolderSettings into the controls or starts a blank one. Attachment folders are
 * edited in a side panel whose list box is bound to _attachFolders, with each change written into
 * tmpWriteDataSettings.AttachmentFolderSettings. Add, Update and Cancel form a small edit mode that
 * locks the list until it ends. Save validates the fields, including a path-conflict scan of every
 * site in SettingsCollection, sets the inherited AnyChanges flag, copies the controls into
 * WriteDataSettings and closes the form.
 */
using Solneno.NPoint.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    /// <summary>
    /// Derives from SettingsForm, which supplies the AnyChanges flag this form sets on save and on
    /// attachment updates and removals.
    /// </summary>
    public class WriterFolderSettingsForm : SettingsForm
    { 
        /// <summary>
        /// Bound list behind lstAttachmentFolders, kept in the same order as the attachment
        /// settings list, so the list box's SelectedIndex indexes this list directly.
        /// </summary>
        private BindingList<AttachFolderListItem> _attachFolders;

        /// <summary>
        /// Entry being edited. It is null for a new folder until save creates it, and
        /// IsPathExistInImportSettings skips this exact reference so a folder never conflicts with
        /// itself.
        /// </summary>
        public WriteDataFolderSettings WriteDataSettings
        {
            get; set;
        }


        /// <summary>
        /// Holds the attachment list while the dialog is open. When editing, the constructor
        /// assigns the same object as WriteDataSettings, so attachment edits land in that entry's
        /// list at once. For a new folder it is a separate object whose list is handed to the new
        /// entry on save.
        /// </summary>
        public WriteDataFolderSettings tmpWriteDataSettings
        {
            get; set;
        }

        /// <summary>
        /// Set only by the constructor when no settings are passed; makes save create the entry and
        /// append it to WriteSettingsList.
        /// </summary>
        public bool IsNewFolder
        {
            get; set;
        }      
        
        /// <summary>
        /// Set by Add and cleared by Cancel and after a successful Update; decides whether Update
        /// creates a new attachment entry or edits the selected one.
        /// </summary>
        public bool IsNewAttFolder
        {
            get; set;
        }

        /// <summary>
        /// Caller's list of write folders; only a newly created entry is appended, existing entries
        /// are changed in place.
        /// </summary>
        public List<WriteDataFolderSettings> WriteSettingsList
        {
            get;
            set;
        }
        /// <summary>
        /// Every site's settings, scanned by the path-conflict checks.
        /// </summary>
        public NPointSettingsCollection SettingsCollection
        {
            get;
            set;
        }

        public string CurrentSiteID
        {
            get;
            set;
        }

        /// <summary>
        /// Works in two modes: given settings, it edits them; given null, it prepares a new folder
        /// with the attachment editor disabled until Add is pressed.
        /// </summary>
        public WriterFolderSettingsForm(bool anyChanges, string currentSiteID, NPointSettingsCollection settingsCollection, 
            List<WriteDataFolderSettings> settingsList , WriteDataFolderSettings settings = null)
        {
            InitializeComponent();
            // The encoding lists must be filled before Initialize sets comboFileEncoding.Text,
            // because a DropDownList combo can only show text that matches an existing item.
            InitStaticControls();
            _attachFolders = new BindingList<AttachFolderListItem>();
            // Bound before Initialize adds items, so the BindingList's change notifications fill
            // the list box as folders are loaded.
            lstAttachmentFolders.DataSource = _attachFolders;
            WriteSettingsList = settingsList;
            SettingsCollection = settingsCollection;
            CurrentSiteID = currentSiteID;
            if (settings != null)
            {
                WriteDataSettings = settings;
                tmpWriteDataSettings = settings;
                Initialize();
            }
            else
            {
                // A fresh working object collects attachment folders until save moves its list
                // onto the new entry.
                tmpWriteDataSettings = new WriteDataFolderSettings();
                IsNewFolder = true;
                EnableDisableAttachemntFolderUpdate(false);
            }
        }

        /// <summary>
        /// Copies the stored values into the controls; it needs WriteDataSettings to be set, so only
        /// the edit path of the constructor calls it.
        /// </summary>
        private void Initialize()
        {
            tbPath.Text = WriteDataSettings.FolderPath;                    
            tbTransactionType.Text = WriteDataSettings.TransactionType;
            tbSessionName.Text = WriteDataSettings.Session;
            comboFileEncoding.Text = WriteDataSettings.Encoding;
            InitAttachmentsFolders();
        }

        private void InitStaticControls()
        {           
            comboAttachmentEncoding.DataSource = UtilMethods.GetEncodingNames();
            comboFileEncoding.DataSource = UtilMethods.GetEncodingNames();
        }

        /// <summary>
        /// With no attachment folders the editor is disabled and nothing is selected; otherwise
        /// each folder gets a wrapper and the first row is selected so the editor shows a folder.
        /// </summary>
        private void InitAttachmentsFolders()
        {
            if (WriteDataSettings.AttachmentFolderSettings.Count == 0)
            {
                EnableDisableAttachemntFolderUpdate(false);
                return;
            }
            foreach (var folder in WriteDataSettings.AttachmentFolderSettings)
            {
                _attachFolders.Add(new AttachFolderListItem(folder.FolderPath, folder));                
            }
            lstAttachmentFolders.SelectedIndex = 0;
            EnableDisableAttachemntFolderUpdate(true);
        }

        /// <summary>
        /// Runs on selection changes and is also called directly by Cancel to redraw the editor. It
        /// returns early when nothing is selected, as with an empty list, and reads the values from
        /// the wrapped settings object rather than the wrapper's display path.
        /// </summary>
        private void lstAttachmentFolders_SelectedIndexChanged(object sender, EventArgs e)
        {            
            if (lstAttachmentFolders.SelectedItem == null)
                return;
            WriteAttachmentFolderSettings selectedFolder = ((AttachFolderListItem)lstAttachmentFolders.SelectedItem).FolderObject;
            if (selectedFolder != null)
            {
                tbAttachmentPath.Text = selectedFolder.FolderPath;
                numSavingDataOptions.Value = selectedFolder.SavingDataOptions;
                comboAttachmentEncoding.SelectedItem = selectedFolder.Encoding;
            }
            EnableDisableAttachemntFolderUpdate(true);
        }

        /// <summary>
        /// Toggles the attachment editor controls as a group; the Add button, Cancel button and
        /// list box are left to the callers.
        /// </summary>
        private void EnableDisableAttachemntFolderUpdate(bool enabled)
        {
            btnUpdateAttFolder.Enabled = enabled;
            btnRemove.Enabled = enabled;
            numSavingDataOptions.Enabled = enabled;
            tbAttachmentPath.Enabled = enabled;
            comboAttachmentEncoding.Enabled = enabled;
            btnAttBrowse.Enabled = enabled;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive path; returns the first match, or null when no
        /// folder has that path.
        /// </summary>
        private WriteAttachmentFolderSettings GetAttachmentFolderBySelectedPath(string path)
        {
            foreach (var folder in tmpWriteDataSettings.AttachmentFolderSettings)
            {
                if (folder.FolderPath == path)
                    return folder;
            }
            return null;
        }


        /// <summary>
        /// Enters add mode: clears the editor and picks the first encoding. Remove is disabled
        /// after EnableDisableAttachemntFolderUpdate has turned it on, so this order matters, and
        /// the list and Add button are locked so the selection cannot change until Update or
        /// Cancel.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            IsNewAttFolder = true;
            numSavingDataOptions.Value = 0;
            tbAttachmentPath.Text = "";
            comboAttachmentEncoding.SelectedIndex = 0;
            EnableDisableAttachemntFolderUpdate(true);
            btnAdd.Enabled = false;
            lstAttachmentFolders.Enabled = false;
            btnRemove.Enabled = false;
            btnCancelAttachmentUpdate.Enabled = true;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            tbPath.Text = UtilMethods.GetPathFromBrowseDialog();
            // Repaints at once so the chosen path shows before the handler returns.
            this.Refresh();
        }

        private void btnSaveWriterSettings_Click(object sender, EventArgs e)
        {
            string validationMessage = string.Empty;            
            // Nothing is written when validation fails; the dialog stays open with all problems
            // listed together.
            if (!IsWriteFolderSettingsValid(ref validationMessage))
            {
                MessageBox.Show(validationMessage, "Validation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (IsNewFolder)
            {
                // The new entry is appended before its fields are filled; the list holds the
                // reference, so the assignments below still reach it.
                WriteDataSettings = new WriteDataFolderSettings();
                AnyChanges = true;
                WriteSettingsList.Add(WriteDataSettings);
            }
            else
            {
                // Computed before the fields are copied, because isDirty compares the stored
                // values with the controls and would find no difference afterwards. A flag already
                // set by attachment changes is kept, since isDirty cannot see them.
                AnyChanges = AnyChanges || isDirty();
            }            
            WriteDataSettings.FolderPath = tbPath.Text;           
            WriteDataSettings.Encoding = comboFileEncoding.Text;             
            WriteDataSettings.Session = tbSessionName.Text;
            WriteDataSettings.TransactionType = tbTransactionType.Text;
            // Moves the working attachment list reference onto the entry.
            WriteDataSettings.AttachmentFolderSettings = tmpWriteDataSettings.AttachmentFolderSettings;
            Close();
        }

        /// <summary>
        /// Collects every failure instead of stopping at the first, one line each. An empty path
        /// yields two lines, since Directory.Exists also returns false for it. Session, transaction
        /// type and encoding are not checked here; the "default" session rule is checked by the
        /// main window when the site is saved.
        /// </summary>
        private bool IsWriteFolderSettingsValid(ref string message)
        {
            StringBuilder sb = new StringBuilder();
            bool isValid = true;

            if (string.IsNullOrEmpty(tbPath.Text))
            {
                sb.AppendLine("- Folder path is missing");
                isValid = false;
            }
            if (!Directory.Exists(tbPath.Text))
            {
                sb.AppendLine("- Folder path '" + tbPath.Text + "' does not exist");
                isValid = false;
            }

            // Exact string comparison, so "C:\In" and "C:\In\" are treated as different folders.
            if (IsPathExistInImportSettings(tbPath.Text))
            {
                sb.AppendLine(" - Folder path '" + tbPath.Text + "' already exist in the NPoint Import Settings configuration. please change your selection.");
                isValid = false;
            }           

            message = sb.ToString();
            return isValid;
        }

        /// <summary>
        /// Validates the editor, then either builds a new attachment entry or takes the selected
        /// wrapper's object. In both cases the settings object is updated in place from the editor,
        /// and the list is reselected and redrawn afterwards.
        /// </summary>
        private void btnUpdateAttFolder_Click(object sender, EventArgs e)
        {
            string validationMessage = string.Empty;
            int indexChange = 0;

            if (!IsAttFolderValid(ref validationMessage))
            {
                MessageBox.Show(validationMessage, "Validation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            WriteAttachmentFolderSettings currentSettings;
            if (IsNewAttFolder)
            {
                AnyChanges = true;
                currentSettings = new WriteAttachmentFolderSettings();
            }
            else
            {
                currentSettings = ((AttachFolderListItem)lstAttachmentFolders.SelectedItem).FolderObject;
                // The wrapper keeps its own copy of the path for display, so it must be updated
                // next to the settings object.
                _attachFolders[lstAttachmentFolders.SelectedIndex].FolderPath = tbAttachmentPath.Text;
                // Taken before the fields below are overwritten, or the comparison would always
                // find them equal; an earlier change stays flagged.
                AnyChanges = AnyChanges || isAttFolderDirty(currentSettings);
            }
            currentSettings.FolderPath = tbAttachmentPath.Text;
            currentSettings.SavingDataOptions = (int)numSavingDataOptions.Value;
            currentSettings.Encoding = comboAttachmentEncoding.Text;

            // Remembers the edited row so it can be reselected; a newly added folder instead takes
            // the last index.
            if (lstAttachmentFolders.SelectedIndex != -1)
            {
                indexChange = lstAttachmentFolders.SelectedIndex;
            }

            if (IsNewAttFolder)
            {                
                tmpWriteDataSettings.AttachmentFolderSettings.Add(currentSettings);
                _attachFolders.Add(new AttachFolderListItem(currentSettings.FolderPath, currentSettings));
                indexChange = _attachFolders.Count - 1;
            }
            lstAttachmentFolders.SelectedItem = lstAttachmentFolders.Items[indexChange];            
            // The wrapper raises no change notification when its path changes, so the list box
            // must be told to re-read every item's text.
            _attachFolders.ResetBindings();            
            IsNewAttFolder = false;
            // Reuses the Cancel handler to unlock the list and Add button and to redraw the editor
            // from the selected row.
            btnCancelAttachmentUpdate_Click(this, new EventArgs());            
        }


        /// <summary>
        /// Same path checks as the write folder, without the conflict scan; an empty path again gives
        /// two lines.
        /// </summary>
        private bool IsAttFolderValid(ref string message)
        {
            StringBuilder sb = new StringBuilder();
            bool isValid = true;

            if (string.IsNullOrEmpty(tbAttachmentPath.Text))
            {
                sb.AppendLine(" - Folder path is missing");
                isValid = false;
            }
            if (!Directory.Exists(tbAttachmentPath.Text))
            {
                sb.AppendLine("- Folder path '" + tbAttachmentPath.Text + "' does not exist");
                isValid = false;
            }
            message = sb.ToString();
            return isValid;
        }

        private void btnAttBrowse_Click(object sender, EventArgs e)
        {
            // Repaints at once so the chosen path shows before the handler returns.
            tbAttachmentPath.Text = UtilMethods.GetPathFromBrowseDialog();
            this.Refresh();
        }

        /// <summary>
        /// After confirmation, flags the change and removes the folder from both the settings list
        /// and the bound list so the two stay in step. It then selects the first remaining row, or
        /// clears and disables the whole editor, including Cancel, when none are left.
        /// </summary>
        private void btnRemove_Click(object sender, EventArgs e)
        {        
            if (lstAttachmentFolders.SelectedItem == null)
                return;
            if (MessageBox.Show(String.Format("Folder {0} is been chosen for deletion, are you sure?", lstAttachmentFolders.Text), "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {              
                AnyChanges = true;
                WriteAttachmentFolderSettings folder = ((AttachFolderListItem)lstAttachmentFolders.SelectedItem).FolderObject;
                tmpWriteDataSettings.AttachmentFolderSettings.Remove(folder);
                _attachFolders.Remove((AttachFolderListItem)lstAttachmentFolders.SelectedItem);
                if (lstAttachmentFolders.Items.Count == 0)
                {                      
                    ClearAttFolderControls();
                }          
                lstAttachmentFolders.Refresh();
                if (lstAttachmentFolders.Items.Count > 0)
                {
                    lstAttachmentFolders.SelectedIndex = 0;
                }
                else
                {
                    tbAttachmentPath.Enabled = false;
                    btnAttBrowse.Enabled = false;
                    numSavingDataOptions.Enabled = false;
                    comboAttachmentEncoding.Enabled = false;
                    btnUpdateAttFolder.Enabled = false;
                    btnRemove.Enabled = false;
                    btnCancelAttachmentUpdate.Enabled = false;
                }
            }            
        }

      

        /// <summary>
        /// Setting SelectedIndex to 0 needs the encoding list to contain at least one name.
        /// </summary>
        private void ClearAttFolderControls()
        {
            numSavingDataOptions.Value = 0;
            tbAttachmentPath.Text = "";
            comboAttachmentEncoding.SelectedIndex = 0;
        }        

        /// <summary>
        /// Returns true at the first stored field that differs from its control. The attachment
        /// lists are compared by reference, not by contents.
        /// </summary>
        private bool isDirty()
        {
            if (this.WriteDataSettings.FolderPath != tbPath.Text)
                return true;
            if (WriteDataSettings.Encoding != comboFileEncoding.Text)
                return true;                         
            if (WriteDataSettings.Session != tbSessionName.Text)
                return true;            
            if (WriteDataSettings.TransactionType != tbTransactionType.Text)
                return true;
            if (WriteDataSettings.AttachmentFolderSettings != tmpWriteDataSettings.AttachmentFolderSettings)
                return true;
           return false;                                       
        }

        /// <summary>
        /// Compares the attachment entry with the editor. The encoding check calls ToString on
        /// SelectedItem, so the combo must have a selection.
        /// </summary>
        private bool isAttFolderDirty(WriteAttachmentFolderSettings attFolder)
        {
            if (attFolder.FolderPath != tbAttachmentPath.Text)
                return true;
            if (attFolder.SavingDataOptions != (int)numSavingDataOptions.Value)
                return true;
            if (attFolder.Encoding != comboAttachmentEncoding.SelectedItem.ToString())
                return true;
            return false;
        }

        /// <summary>
        /// Walks every site's write folders except the one being edited, matching the path against
        /// each folder and each of its attachment folders. For a new folder WriteDataSettings is
        /// null, so no entry is skipped.
        /// </summary>
        private bool IsPathExistInImportSettings(string path)
        {
            foreach (NPointSettings setings in SettingsCollection.NPointSettings.Values)
            {
                foreach (WriteDataFolderSettings writeFolder in setings.WriteFolderSettings)
                {
                    if (writeFolder != WriteDataSettings)
                    {
                        if (writeFolder.FolderPath == path)
                            return true;
                        foreach (WriteAttachmentFolderSettings attFolder in writeFolder.AttachmentFolderSettings)
                        {
                            if (attFolder.FolderPath == path)
                                return true;
                        }
                    }            
                }
            }
            return false;
        }

        /// <summary>
        /// Leaves add mode: clears IsNewAttFolder, restores Add, Remove and the list box, then
        /// redraws the editor from the current selection by calling the selection handler directly.
        /// </summary>
        private void btnCancelAttachmentUpdate_Click(object sender, EventArgs e)
        {
            IsNewAttFolder = false;
            btnCancelAttachmentUpdate.Enabled = false;
            btnAdd.Enabled = true;
            btnRemove.Enabled = true;
            lstAttachmentFolders.Enabled = true;
            lstAttachmentFolders_SelectedIndexChanged(this, new EventArgs());
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            openFileDialog1 = new OpenFileDialog();
            btnSaveWriterSettings = new Button();
            grpAttachments = new GroupBox();
            btnCancelAttachmentUpdate = new Button();
            label1 = new Label();
            btnRemove = new Button();
            btnAdd = new Button();
            btnUpdateAttFolder = new Button();
            comboAttachmentEncoding = new ComboBox();
            label11 = new Label();
            numSavingDataOptions = new NumericUpDown();
            btnAttBrowse = new Button();
            tbAttachmentPath = new TextBox();
            label7 = new Label();
            label8 = new Label();
            label9 = new Label();
            lstAttachmentFolders = new ListBox();
            groupBox2 = new GroupBox();
            label3 = new Label();
            tbSessionName = new TextBox();
            comboFileEncoding = new ComboBox();
            label6 = new Label();
            groupBox1 = new GroupBox();
            tbTransactionType = new TextBox();
            btnBrowse = new Button();
            tbPath = new TextBox();
            label4 = new Label();
            label2 = new Label();
            grpAttachments.SuspendLayout();
            groupBox2.SuspendLayout();
            groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            openFileDialog1.FileName = "openFileDialog1";
            // 
            // btnSaveWriterSettings
            // 
            btnSaveWriterSettings.Location = new System.Drawing.Point(653, 410);
            btnSaveWriterSettings.Margin = new Padding(4, 3, 4, 3);
            btnSaveWriterSettings.Name = "btnSaveWriterSettings";
            btnSaveWriterSettings.Size = new System.Drawing.Size(198, 27);
            btnSaveWriterSettings.TabIndex = 6;
            btnSaveWriterSettings.Text = "Save Changes";
            btnSaveWriterSettings.UseVisualStyleBackColor = true;
            btnSaveWriterSettings.Click += btnSaveWriterSettings_Click;
            // 
            // grpAttachments
            // 
            grpAttachments.Controls.Add(btnCancelAttachmentUpdate);
            grpAttachments.Controls.Add(label1);
            grpAttachments.Controls.Add(btnRemove);
            grpAttachments.Controls.Add(btnAdd);
            grpAttachments.Controls.Add(btnUpdateAttFolder);
            grpAttachments.Controls.Add(comboAttachmentEncoding);
            grpAttachments.Controls.Add(label11);
            grpAttachments.Controls.Add(numSavingDataOptions);
            grpAttachments.Controls.Add(btnAttBrowse);
            grpAttachments.Controls.Add(tbAttachmentPath);
            grpAttachments.Controls.Add(label7);
            grpAttachments.Controls.Add(label8);
            grpAttachments.Controls.Add(label9);
            grpAttachments.Controls.Add(lstAttachmentFolders);
            grpAttachments.Location = new System.Drawing.Point(14, 170);
            grpAttachments.Margin = new Padding(4, 3, 4, 3);
            grpAttachments.Name = "grpAttachments";
            grpAttachments.Padding = new Padding(4, 3, 4, 3);
            grpAttachments.Size = new System.Drawing.Size(838, 222);
            grpAttachments.TabIndex = 5;
            grpAttachments.TabStop = false;
            grpAttachments.Text = "Attachments folders";
            // 
            // btnCancelAttachmentUpdate
            // 
            btnCancelAttachmentUpdate.Enabled = false;
            btnCancelAttachmentUpdate.Location = new System.Drawing.Point(642, 174);
            btnCancelAttachmentUpdate.Margin = new Padding(4, 3, 4, 3);
            btnCancelAttachmentUpdate.Name = "btnCancelAttachmentUpdate";
            btnCancelAttachmentUpdate.Size = new System.Drawing.Size(88, 27);
            btnCancelAttachmentUpdate.TabIndex = 25;
            btnCancelAttachmentUpdate.Text = "Cancel";
            btnCancelAttachmentUpdate.UseVisualStyleBackColor = true;
            btnCancelAttachmentUpdate.Click += btnCancelAttachmentUpdate_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, 177);
            label1.Location = new System.Drawing.Point(453, 37);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(155, 13);
            label1.TabIndex = 24;
            label1.Text = "Attachment folder settings";
            // 
            // btnRemove
            // 
            btnRemove.Location = new System.Drawing.Point(336, 174);
            btnRemove.Margin = new Padding(4, 3, 4, 3);
            btnRemove.Name = "btnRemove";
            btnRemove.Size = new System.Drawing.Size(88, 27);
            btnRemove.TabIndex = 23;
            btnRemove.Text = "Remove";
            btnRemove.UseVisualStyleBackColor = true;
            btnRemove.Click += btnRemove_Click;
            // 
            // btnAdd
            // 
            btnAdd.Location = new System.Drawing.Point(7, 25);
            btnAdd.Margin = new Padding(4, 3, 4, 3);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new System.Drawing.Size(191, 27);
            btnAdd.TabIndex = 22;
            btnAdd.Text = "Add new attachment folder";
            btnAdd.UseVisualStyleBackColor = true;
            btnAdd.Click += btnAdd_Click;
            // 
            // btnUpdateAttFolder
            // 
            btnUpdateAttFolder.Location = new System.Drawing.Point(736, 174);
            btnUpdateAttFolder.Margin = new Padding(4, 3, 4, 3);
            btnUpdateAttFolder.Name = "btnUpdateAttFolder";
            btnUpdateAttFolder.Size = new System.Drawing.Size(88, 27);
            btnUpdateAttFolder.TabIndex = 21;
            btnUpdateAttFolder.Text = "Update";
            btnUpdateAttFolder.UseVisualStyleBackColor = true;
            btnUpdateAttFolder.Click += btnUpdateAttFolder_Click;
            // 
            // comboAttachmentEncoding
            // 
            comboAttachmentEncoding.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            comboAttachmentEncoding.AutoCompleteSource = AutoCompleteSource.ListItems;
            comboAttachmentEncoding.DropDownStyle = ComboBoxStyle.DropDownList;
            comboAttachmentEncoding.FormattingEnabled = true;
            comboAttachmentEncoding.Location = new System.Drawing.Point(530, 136);
            comboAttachmentEncoding.Margin = new Padding(4, 3, 4, 3);
            comboAttachmentEncoding.Name = "comboAttachmentEncoding";
            comboAttachmentEncoding.Size = new System.Drawing.Size(293, 23);
            comboAttachmentEncoding.TabIndex = 13;
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Location = new System.Drawing.Point(451, 140);
            label11.Margin = new Padding(4, 0, 4, 0);
            label11.Name = "label11";
            label11.Size = new System.Drawing.Size(57, 15);
            label11.TabIndex = 20;
            label11.Text = "Encoding";
            // 
            // numSavingDataOptions
            // 
            numSavingDataOptions.Location = new System.Drawing.Point(530, 99);
            numSavingDataOptions.Margin = new Padding(4, 3, 4, 3);
            numSavingDataOptions.Maximum = int.MaxValue;
            numSavingDataOptions.Name = "numSavingDataOptions";
            numSavingDataOptions.Size = new System.Drawing.Size(60, 23);
            numSavingDataOptions.TabIndex = 18;
            // 
            // btnAttBrowse
            // 
            btnAttBrowse.Location = new System.Drawing.Point(761, 63);
            btnAttBrowse.Margin = new Padding(4, 3, 4, 3);
            btnAttBrowse.Name = "btnAttBrowse";
            btnAttBrowse.Size = new System.Drawing.Size(63, 27);
            btnAttBrowse.TabIndex = 17;
            btnAttBrowse.Text = "...";
            btnAttBrowse.UseVisualStyleBackColor = true;
            btnAttBrowse.Click += btnAttBrowse_Click;
            // 
            // tbAttachmentPath
            // 
            tbAttachmentPath.Location = new System.Drawing.Point(530, 66);
            tbAttachmentPath.Margin = new Padding(4, 3, 4, 3);
            tbAttachmentPath.MaxLength = 248;
            tbAttachmentPath.Name = "tbAttachmentPath";
            tbAttachmentPath.Size = new System.Drawing.Size(223, 23);
            tbAttachmentPath.TabIndex = 16;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(355, 153);
            label7.Margin = new Padding(4, 0, 4, 0);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(0, 15);
            label7.TabIndex = 14;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(453, 103);
            label8.Margin = new Padding(4, 0, 4, 0);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(51, 15);
            label8.TabIndex = 13;
            label8.Text = "Saving option";
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(454, 67);
            label9.Margin = new Padding(4, 0, 4, 0);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(31, 15);
            label9.TabIndex = 12;
            label9.Text = "Path";
            // 
            // lstAttachmentFolders
            // 
            lstAttachmentFolders.DisplayMember = "FolderPath";
            lstAttachmentFolders.FormattingEnabled = true;
            lstAttachmentFolders.ItemHeight = 15;
            lstAttachmentFolders.Location = new System.Drawing.Point(7, 58);
            lstAttachmentFolders.Margin = new Padding(4, 3, 4, 3);
            lstAttachmentFolders.Name = "lstAttachmentFolders";
            lstAttachmentFolders.Size = new System.Drawing.Size(416, 109);
            lstAttachmentFolders.TabIndex = 0;
            lstAttachmentFolders.ValueMember = "FolderObject";
            lstAttachmentFolders.SelectedIndexChanged += lstAttachmentFolders_SelectedIndexChanged;
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(label3);
            groupBox2.Controls.Add(tbSessionName);
            groupBox2.Controls.Add(comboFileEncoding);
            groupBox2.Controls.Add(label6);
            groupBox2.Location = new System.Drawing.Point(485, 16);
            groupBox2.Margin = new Padding(4, 3, 4, 3);
            groupBox2.Name = "groupBox2";
            groupBox2.Padding = new Padding(4, 3, 4, 3);
            groupBox2.Size = new System.Drawing.Size(366, 135);
            groupBox2.TabIndex = 4;
            groupBox2.TabStop = false;
            groupBox2.Text = "File settings";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(18, 76);
            label3.Margin = new Padding(4, 0, 4, 0);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(46, 15);
            label3.TabIndex = 15;
            label3.Text = "Session";
            // 
            // tbSessionName
            // 
            tbSessionName.Location = new System.Drawing.Point(92, 73);
            tbSessionName.Margin = new Padding(4, 3, 4, 3);
            tbSessionName.Name = "tbSessionName";
            tbSessionName.Size = new System.Drawing.Size(254, 23);
            tbSessionName.TabIndex = 14;
            // 
            // comboFileEncoding
            // 
            comboFileEncoding.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            comboFileEncoding.AutoCompleteSource = AutoCompleteSource.ListItems;
            comboFileEncoding.DropDownStyle = ComboBoxStyle.DropDownList;
            comboFileEncoding.FormattingEnabled = true;
            comboFileEncoding.Location = new System.Drawing.Point(91, 33);
            comboFileEncoding.Margin = new Padding(4, 3, 4, 3);
            comboFileEncoding.Name = "comboFileEncoding";
            comboFileEncoding.Size = new System.Drawing.Size(255, 23);
            comboFileEncoding.TabIndex = 12;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(14, 36);
            label6.Margin = new Padding(4, 0, 4, 0);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(57, 15);
            label6.TabIndex = 11;
            label6.Text = "Encoding";
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(tbTransactionType);
            groupBox1.Controls.Add(btnBrowse);
            groupBox1.Controls.Add(tbPath);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(label2);
            groupBox1.Location = new System.Drawing.Point(14, 14);
            groupBox1.Margin = new Padding(4, 3, 4, 3);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new Padding(4, 3, 4, 3);
            groupBox1.Size = new System.Drawing.Size(435, 137);
            groupBox1.TabIndex = 3;
            groupBox1.TabStop = false;
            groupBox1.Text = "Folder settings";
            // 
            // tbTransactionType
            // 
            tbTransactionType.Location = new System.Drawing.Point(130, 61);
            tbTransactionType.Margin = new Padding(4, 3, 4, 3);
            tbTransactionType.Name = "tbTransactionType";
            tbTransactionType.Size = new System.Drawing.Size(293, 23);
            tbTransactionType.TabIndex = 8;
            // 
            // btnBrowse
            // 
            btnBrowse.Location = new System.Drawing.Point(360, 30);
            btnBrowse.Margin = new Padding(4, 3, 4, 3);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new System.Drawing.Size(63, 27);
            btnBrowse.TabIndex = 7;
            btnBrowse.Text = "...";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += btnBrowse_Click;
            // 
            // tbPath
            // 
            tbPath.Location = new System.Drawing.Point(130, 30);
            tbPath.Margin = new Padding(4, 3, 4, 3);
            tbPath.MaxLength = 248;
            tbPath.Name = "tbPath";
            tbPath.Size = new System.Drawing.Size(223, 23);
            tbPath.TabIndex = 6;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(13, 65);
            label4.Margin = new Padding(4, 0, 4, 0);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(94, 15);
            label4.TabIndex = 3;
            label4.Text = "Transaction type";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(13, 30);
            label2.Margin = new Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(31, 15);
            label2.TabIndex = 1;
            label2.Text = "Path";
            // 
            // WriterFolderSettingsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(870, 462);
            Controls.Add(btnSaveWriterSettings);
            Controls.Add(grpAttachments);
            Controls.Add(groupBox2);
            Controls.Add(groupBox1);
            Margin = new Padding(4, 3, 4, 3);
            MaximizeBox = false;
            Name = "WriterFolderSettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "WriterFolderSettingsForm";
            grpAttachments.ResumeLayout(false);
            grpAttachments.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// List-box row: DisplayMember shows FolderPath, and FolderObject is the live settings
        /// entry that Update and Remove act on. The path is a separate copy, which Update keeps in
        /// step with the entry.
        /// </summary>
        private class AttachFolderListItem
        {
            public AttachFolderListItem(string folderPath, WriteAttachmentFolderSettings folderObject)
            {
                FolderPath = folderPath;
                FolderObject = folderObject;
            }
            public string FolderPath { get; set; }
            public WriteAttachmentFolderSettings FolderObject { get; set; }
        }


        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox grpAttachments;
        private System.Windows.Forms.ComboBox comboAttachmentEncoding;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.NumericUpDown numSavingDataOptions;
        private System.Windows.Forms.Button btnAttBrowse;
        private System.Windows.Forms.TextBox tbAttachmentPath;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ListBox lstAttachmentFolders;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ComboBox comboFileEncoding;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox tbTransactionType;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.TextBox tbPath;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button btnUpdateAttFolder;
        private System.Windows.Forms.TextBox tbSessionName;
        private System.Windows.Forms.Button btnSaveWriterSettings;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnCancelAttachmentUpdate;
    }
}
