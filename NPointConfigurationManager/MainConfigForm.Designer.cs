namespace NPointConfigurationManager
{
    partial class MainConfigForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ToolStrip toolStrip1;

        private System.Windows.Forms.ToolStripDropDownButton toolStripDropDownButton1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton btnSaveSingleSite;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton toolStripBtnAddNew;
        private System.Windows.Forms.ToolStripButton toolStripBtnRemove;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbCompanyName;
        private System.Windows.Forms.ComboBox comboSitesList;
        private System.Windows.Forms.TextBox tbComponentName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbSourceID;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbB2BServiceURL;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ListBox lstImportSettings;
        private System.Windows.Forms.ListBox lstExportSettings;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button btnRemoveImportFolder;
        private System.Windows.Forms.Button btnAddNewImportFolder;
        private System.Windows.Forms.Button btnAddNewExportFolder;
        private System.Windows.Forms.Button btnRemoveExportFolder;
        private System.Windows.Forms.ToolStripMenuItem updateNPoingGeneralDetailsToolStripMenuItem;
        private System.Windows.Forms.Button btnRefreshService;
        private System.Windows.Forms.ToolStripMenuItem resetAllSettingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem updateMailSettingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem viewLogsToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton newToolStripButton;
        private System.Windows.Forms.ToolStripButton openToolStripButton;
        private System.Windows.Forms.ToolStripButton saveToolStripButton;
        private System.Windows.Forms.ToolStripButton printToolStripButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator;
        private System.Windows.Forms.ToolStripButton cutToolStripButton;
        private System.Windows.Forms.ToolStripButton copyToolStripButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripDropDownButton tsbHelp;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem updateNPointSoftwareToolStripMenuItem;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.ToolStripButton toolStripButton2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton toolStripButton1;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainConfigForm));
            toolStrip1 = new System.Windows.Forms.ToolStrip();
            toolStripDropDownButton1 = new System.Windows.Forms.ToolStripDropDownButton();
            updateNPoingGeneralDetailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            updateMailSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            resetAllSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            updateNPointSoftwareToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            viewLogsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            btnSaveSingleSite = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            toolStripBtnAddNew = new System.Windows.Forms.ToolStripButton();
            toolStripBtnRemove = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            newToolStripButton = new System.Windows.Forms.ToolStripButton();
            openToolStripButton = new System.Windows.Forms.ToolStripButton();
            saveToolStripButton = new System.Windows.Forms.ToolStripButton();
            printToolStripButton = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            cutToolStripButton = new System.Windows.Forms.ToolStripButton();
            copyToolStripButton = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            toolStripButton2 = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            tsbHelp = new System.Windows.Forms.ToolStripDropDownButton();
            aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            groupBox1 = new System.Windows.Forms.GroupBox();
            tbB2BServiceURL = new System.Windows.Forms.TextBox();
            label5 = new System.Windows.Forms.Label();
            tbSourceID = new System.Windows.Forms.TextBox();
            label3 = new System.Windows.Forms.Label();
            tbComponentName = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            tbCompanyName = new System.Windows.Forms.TextBox();
            comboSitesList = new System.Windows.Forms.ComboBox();
            groupBox2 = new System.Windows.Forms.GroupBox();
            btnRemoveImportFolder = new System.Windows.Forms.Button();
            btnAddNewImportFolder = new System.Windows.Forms.Button();
            btnAddNewExportFolder = new System.Windows.Forms.Button();
            btnRemoveExportFolder = new System.Windows.Forms.Button();
            label7 = new System.Windows.Forms.Label();
            lstImportSettings = new System.Windows.Forms.ListBox();
            lstExportSettings = new System.Windows.Forms.ListBox();
            label6 = new System.Windows.Forms.Label();
            btnRefreshService = new System.Windows.Forms.Button();
            lblVersion = new System.Windows.Forms.Label();
            toolStrip1.SuspendLayout();
            groupBox1.SuspendLayout();
            groupBox2.SuspendLayout();
            SuspendLayout();
            //
            // toolStrip1
            //
            toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripDropDownButton1, btnSaveSingleSite, toolStripSeparator1, toolStripBtnAddNew, toolStripBtnRemove, toolStripSeparator4, newToolStripButton, openToolStripButton, saveToolStripButton, printToolStripButton, toolStripSeparator, cutToolStripButton, copyToolStripButton, toolStripSeparator3, toolStripButton1, toolStripButton2, toolStripSeparator2, tsbHelp });
            toolStrip1.Location = new System.Drawing.Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.Size = new System.Drawing.Size(1085, 25);
            toolStrip1.TabIndex = 0;
            toolStrip1.Text = "toolStrip1";
            //
            // toolStripDropDownButton1
            //
            toolStripDropDownButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            toolStripDropDownButton1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { updateNPoingGeneralDetailsToolStripMenuItem, updateMailSettingsToolStripMenuItem, resetAllSettingsToolStripMenuItem, updateNPointSoftwareToolStripMenuItem, viewLogsToolStripMenuItem, exitToolStripMenuItem });
            toolStripDropDownButton1.Image = (System.Drawing.Image)resources.GetObject("toolStripDropDownButton1.Image");
            toolStripDropDownButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripDropDownButton1.Name = "toolStripDropDownButton1";
            toolStripDropDownButton1.Size = new System.Drawing.Size(38, 22);
            toolStripDropDownButton1.Text = "File";
            //
            // updateNPoingGeneralDetailsToolStripMenuItem
            //
            updateNPoingGeneralDetailsToolStripMenuItem.Name = "updateNPoingGeneralDetailsToolStripMenuItem";
            updateNPoingGeneralDetailsToolStripMenuItem.Size = new System.Drawing.Size(231, 22);
            updateNPoingGeneralDetailsToolStripMenuItem.Text = "Update NPoint general details";
            updateNPoingGeneralDetailsToolStripMenuItem.Click += updateNPoingGeneralDetailsToolStripMenuItem_Click;
            //
            // updateMailSettingsToolStripMenuItem
            //
            updateMailSettingsToolStripMenuItem.Enabled = false;
            updateMailSettingsToolStripMenuItem.Name = "updateMailSettingsToolStripMenuItem";
            updateMailSettingsToolStripMenuItem.Size = new System.Drawing.Size(231, 22);
            updateMailSettingsToolStripMenuItem.Text = "Update Email settings";
            updateMailSettingsToolStripMenuItem.Click += updateMailSettingsToolStripMenuItem_Click;
            //
            // resetAllSettingsToolStripMenuItem
            //
            resetAllSettingsToolStripMenuItem.Name = "resetAllSettingsToolStripMenuItem";
            resetAllSettingsToolStripMenuItem.Size = new System.Drawing.Size(231, 22);
            resetAllSettingsToolStripMenuItem.Text = "Reset all settings";
            resetAllSettingsToolStripMenuItem.Click += resetAllSettingsToolStripMenuItem_Click;
            //
            // updateNPointSoftwareToolStripMenuItem
            //
            updateNPointSoftwareToolStripMenuItem.Name = "updateNPointSoftwareToolStripMenuItem";
            updateNPointSoftwareToolStripMenuItem.Size = new System.Drawing.Size(231, 22);
            updateNPointSoftwareToolStripMenuItem.Text = "Update nPoint software";
            updateNPointSoftwareToolStripMenuItem.Click += updateNPointSoftwareToolStripMenuItem_Click;
            //
            // viewLogsToolStripMenuItem
            //
            viewLogsToolStripMenuItem.Name = "viewLogsToolStripMenuItem";
            viewLogsToolStripMenuItem.Size = new System.Drawing.Size(231, 22);
            viewLogsToolStripMenuItem.Text = "View log files";
            viewLogsToolStripMenuItem.Click += viewLogsToolStripMenuItem_Click;
            //
            // exitToolStripMenuItem
            //
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new System.Drawing.Size(231, 22);
            exitToolStripMenuItem.Text = "Exit";
            exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
            //
            // btnSaveSingleSite
            //
            btnSaveSingleSite.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            btnSaveSingleSite.Image = (System.Drawing.Image)resources.GetObject("btnSaveSingleSite.Image");
            btnSaveSingleSite.ImageTransparentColor = System.Drawing.Color.Magenta;
            btnSaveSingleSite.Name = "btnSaveSingleSite";
            btnSaveSingleSite.Size = new System.Drawing.Size(23, 22);
            btnSaveSingleSite.Text = "toolStripButton1";
            btnSaveSingleSite.Click += btnSaveSingleSite_Click;
            //
            // toolStripSeparator1
            //
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            //
            // toolStripBtnAddNew
            //
            toolStripBtnAddNew.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            toolStripBtnAddNew.Image = (System.Drawing.Image)resources.GetObject("toolStripBtnAddNew.Image");
            toolStripBtnAddNew.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripBtnAddNew.Name = "toolStripBtnAddNew";
            toolStripBtnAddNew.Size = new System.Drawing.Size(23, 22);
            toolStripBtnAddNew.Text = "toolStripButton2";
            toolStripBtnAddNew.Click += toolStripBtnAddNew_Click;
            //
            // toolStripBtnRemove
            //
            toolStripBtnRemove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            toolStripBtnRemove.Image = (System.Drawing.Image)resources.GetObject("toolStripBtnRemove.Image");
            toolStripBtnRemove.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripBtnRemove.Name = "toolStripBtnRemove";
            toolStripBtnRemove.Size = new System.Drawing.Size(23, 22);
            toolStripBtnRemove.Text = "toolStripButton3";
            toolStripBtnRemove.Click += toolStripBtnRemove_Click;
            //
            // toolStripSeparator4
            //
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
            //
            // newToolStripButton
            //
            newToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            newToolStripButton.Image = (System.Drawing.Image)resources.GetObject("newToolStripButton.Image");
            newToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            newToolStripButton.Name = "newToolStripButton";
            newToolStripButton.Size = new System.Drawing.Size(23, 22);
            newToolStripButton.Text = "&New";
            //
            // openToolStripButton
            //
            openToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            openToolStripButton.Image = (System.Drawing.Image)resources.GetObject("openToolStripButton.Image");
            openToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            openToolStripButton.Name = "openToolStripButton";
            openToolStripButton.Size = new System.Drawing.Size(23, 22);
            openToolStripButton.Text = "&Open";
            //
            // saveToolStripButton
            //
            saveToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            saveToolStripButton.Image = (System.Drawing.Image)resources.GetObject("saveToolStripButton.Image");
            saveToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            saveToolStripButton.Name = "saveToolStripButton";
            saveToolStripButton.Size = new System.Drawing.Size(23, 22);
            saveToolStripButton.Text = "&Save";
            //
            // printToolStripButton
            //
            printToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            printToolStripButton.Image = (System.Drawing.Image)resources.GetObject("printToolStripButton.Image");
            printToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            printToolStripButton.Name = "printToolStripButton";
            printToolStripButton.Size = new System.Drawing.Size(23, 22);
            printToolStripButton.Text = "&Print";
            //
            // toolStripSeparator
            //
            toolStripSeparator.Name = "toolStripSeparator";
            toolStripSeparator.Size = new System.Drawing.Size(6, 25);
            //
            // cutToolStripButton
            //
            cutToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            cutToolStripButton.Image = (System.Drawing.Image)resources.GetObject("cutToolStripButton.Image");
            cutToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            cutToolStripButton.Name = "cutToolStripButton";
            cutToolStripButton.Size = new System.Drawing.Size(23, 22);
            cutToolStripButton.Text = "C&ut";
            //
            // copyToolStripButton
            //
            copyToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            copyToolStripButton.Image = (System.Drawing.Image)resources.GetObject("copyToolStripButton.Image");
            copyToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            copyToolStripButton.Name = "copyToolStripButton";
            copyToolStripButton.Size = new System.Drawing.Size(23, 22);
            copyToolStripButton.Text = "&Copy";
            //
            // toolStripSeparator3
            //
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            //
            // toolStripButton1
            //
            toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            toolStripButton1.Image = (System.Drawing.Image)resources.GetObject("toolStripButton1.Image");
            toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButton1.Name = "toolStripButton1";
            toolStripButton1.Size = new System.Drawing.Size(23, 22);
            toolStripButton1.Text = "toolStripButton1";
            //
            // toolStripButton2
            //
            toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            toolStripButton2.Image = (System.Drawing.Image)resources.GetObject("toolStripButton2.Image");
            toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButton2.Name = "toolStripButton2";
            toolStripButton2.Size = new System.Drawing.Size(23, 22);
            toolStripButton2.Text = "toolStripButton2";
            //
            // toolStripSeparator2
            //
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            //
            // tsbHelp
            //
            tsbHelp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            tsbHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { aboutToolStripMenuItem });
            tsbHelp.Image = (System.Drawing.Image)resources.GetObject("tsbHelp.Image");
            tsbHelp.ImageTransparentColor = System.Drawing.Color.Magenta;
            tsbHelp.Name = "tsbHelp";
            tsbHelp.Size = new System.Drawing.Size(45, 22);
            tsbHelp.Text = "Help";
            //
            // aboutToolStripMenuItem
            //
            aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            aboutToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            aboutToolStripMenuItem.Text = "About";
            aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
            //
            // groupBox1
            //
            groupBox1.Controls.Add(tbB2BServiceURL);
            groupBox1.Controls.Add(label5);
            groupBox1.Controls.Add(tbSourceID);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(tbComponentName);
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(tbCompanyName);
            groupBox1.Location = new System.Drawing.Point(14, 32);
            groupBox1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBox1.Size = new System.Drawing.Size(1016, 107);
            groupBox1.TabIndex = 1;
            groupBox1.TabStop = false;
            groupBox1.Text = "NPoint settings";
            //
            // tbB2BServiceURL
            //
            tbB2BServiceURL.Location = new System.Drawing.Point(644, 59);
            tbB2BServiceURL.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tbB2BServiceURL.Name = "tbB2BServiceURL";
            tbB2BServiceURL.Size = new System.Drawing.Size(353, 23);
            tbB2BServiceURL.TabIndex = 9;
            tbB2BServiceURL.TextChanged += tbB2BServiceURL_TextChanged;
            //
            // label5
            //
            label5.AutoSize = true;
            label5.BackColor = System.Drawing.SystemColors.ButtonFace;
            label5.Location = new System.Drawing.Point(542, 62);
            label5.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(83, 15);
            label5.TabIndex = 8;
            label5.Text = "B2B service url";
            //
            // tbSourceID
            //
            tbSourceID.Location = new System.Drawing.Point(644, 29);
            tbSourceID.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tbSourceID.Name = "tbSourceID";
            tbSourceID.Size = new System.Drawing.Size(353, 23);
            tbSourceID.TabIndex = 5;
            tbSourceID.UseSystemPasswordChar = true;
            tbSourceID.TextChanged += tbSourceID_TextChanged;
            //
            // label3
            //
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(542, 30);
            label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(57, 15);
            label3.TabIndex = 4;
            label3.Text = "Source ID";
            //
            // tbComponentName
            //
            tbComponentName.Location = new System.Drawing.Point(113, 61);
            tbComponentName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tbComponentName.Name = "tbComponentName";
            tbComponentName.Size = new System.Drawing.Size(353, 23);
            tbComponentName.TabIndex = 3;
            tbComponentName.TextChanged += tbComponentName_TextChanged;
            //
            // label2
            //
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(10, 62);
            label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(85, 15);
            label2.TabIndex = 2;
            label2.Text = "Account name";
            //
            // label1
            //
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(10, 29);
            label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(92, 15);
            label1.TabIndex = 1;
            label1.Text = "Company name";
            //
            // tbCompanyName
            //
            tbCompanyName.Location = new System.Drawing.Point(113, 27);
            tbCompanyName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tbCompanyName.Name = "tbCompanyName";
            tbCompanyName.Size = new System.Drawing.Size(353, 23);
            tbCompanyName.TabIndex = 0;
            tbCompanyName.TextChanged += tbCompanyName_TextChanged;
            //
            // comboSitesList
            //
            comboSitesList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboSitesList.FormattingEnabled = true;
            comboSitesList.Location = new System.Drawing.Point(129, 2);
            comboSitesList.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            comboSitesList.Name = "comboSitesList";
            comboSitesList.Size = new System.Drawing.Size(195, 23);
            comboSitesList.TabIndex = 2;
            comboSitesList.SelectedIndexChanged += comboSitesList_SelectedIndexChanged;
            //
            // groupBox2
            //
            groupBox2.Controls.Add(btnRemoveImportFolder);
            groupBox2.Controls.Add(btnAddNewImportFolder);
            groupBox2.Controls.Add(btnAddNewExportFolder);
            groupBox2.Controls.Add(btnRemoveExportFolder);
            groupBox2.Controls.Add(label7);
            groupBox2.Controls.Add(lstImportSettings);
            groupBox2.Controls.Add(lstExportSettings);
            groupBox2.Controls.Add(label6);
            groupBox2.Location = new System.Drawing.Point(14, 157);
            groupBox2.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBox2.Name = "groupBox2";
            groupBox2.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            groupBox2.Size = new System.Drawing.Size(1016, 339);
            groupBox2.TabIndex = 3;
            groupBox2.TabStop = false;
            groupBox2.Text = "Folder settings";
            //
            // btnRemoveImportFolder
            //
            btnRemoveImportFolder.Location = new System.Drawing.Point(811, 288);
            btnRemoveImportFolder.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnRemoveImportFolder.Name = "btnRemoveImportFolder";
            btnRemoveImportFolder.Size = new System.Drawing.Size(88, 27);
            btnRemoveImportFolder.TabIndex = 7;
            btnRemoveImportFolder.Text = "Remove";
            btnRemoveImportFolder.UseVisualStyleBackColor = true;
            btnRemoveImportFolder.Click += btnRemoveImportFolder_Click;
            //
            // btnAddNewImportFolder
            //
            btnAddNewImportFolder.Location = new System.Drawing.Point(916, 288);
            btnAddNewImportFolder.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnAddNewImportFolder.Name = "btnAddNewImportFolder";
            btnAddNewImportFolder.Size = new System.Drawing.Size(88, 27);
            btnAddNewImportFolder.TabIndex = 6;
            btnAddNewImportFolder.Text = "Add new";
            btnAddNewImportFolder.UseVisualStyleBackColor = true;
            btnAddNewImportFolder.Click += btnAddNewImportFolder_Click;
            //
            // btnAddNewExportFolder
            //
            btnAddNewExportFolder.Location = new System.Drawing.Point(386, 288);
            btnAddNewExportFolder.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnAddNewExportFolder.Name = "btnAddNewExportFolder";
            btnAddNewExportFolder.Size = new System.Drawing.Size(88, 27);
            btnAddNewExportFolder.TabIndex = 5;
            btnAddNewExportFolder.Text = "Add new";
            btnAddNewExportFolder.UseVisualStyleBackColor = true;
            btnAddNewExportFolder.Click += btnAddNewExportFolder_Click;
            //
            // btnRemoveExportFolder
            //
            btnRemoveExportFolder.Location = new System.Drawing.Point(282, 288);
            btnRemoveExportFolder.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnRemoveExportFolder.Name = "btnRemoveExportFolder";
            btnRemoveExportFolder.Size = new System.Drawing.Size(88, 27);
            btnRemoveExportFolder.TabIndex = 4;
            btnRemoveExportFolder.Text = "Remove";
            btnRemoveExportFolder.UseVisualStyleBackColor = true;
            btnRemoveExportFolder.Click += btnRemoveExportFolder_Click;
            //
            // label7
            //
            label7.AutoSize = true;
            label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
            label7.Location = new System.Drawing.Point(540, 33);
            label7.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(168, 18);
            label7.TabIndex = 3;
            label7.Text = "Import folder settings";
            //
            // lstImportSettings
            //
            lstImportSettings.DisplayMember = "FolderPath";
            lstImportSettings.FormattingEnabled = true;
            lstImportSettings.ItemHeight = 15;
            lstImportSettings.Location = new System.Drawing.Point(544, 65);
            lstImportSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            lstImportSettings.Name = "lstImportSettings";
            lstImportSettings.Size = new System.Drawing.Size(459, 214);
            lstImportSettings.TabIndex = 2;
            lstImportSettings.MouseDoubleClick += lstImportSettings_MouseDoubleClick;
            //
            // lstExportSettings
            //
            lstExportSettings.DisplayMember = "FolderPath";
            lstExportSettings.FormattingEnabled = true;
            lstExportSettings.ItemHeight = 15;
            lstExportSettings.Location = new System.Drawing.Point(14, 65);
            lstExportSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            lstExportSettings.Name = "lstExportSettings";
            lstExportSettings.Size = new System.Drawing.Size(459, 214);
            lstExportSettings.TabIndex = 1;
            lstExportSettings.MouseDoubleClick += lstExportSettings_MouseDoubleClick;
            //
            // label6
            //
            label6.AutoSize = true;
            label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
            label6.Location = new System.Drawing.Point(10, 33);
            label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(169, 18);
            label6.TabIndex = 0;
            label6.Text = "Export folder settings";
            //
            // btnRefreshService
            //
            btnRefreshService.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            btnRefreshService.BackColor = System.Drawing.Color.Transparent;
            btnRefreshService.BackgroundImage = (System.Drawing.Image)resources.GetObject("btnRefreshService.BackgroundImage");
            btnRefreshService.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            btnRefreshService.FlatAppearance.BorderSize = 0;
            btnRefreshService.FlatAppearance.MouseDownBackColor = System.Drawing.Color.White;
            btnRefreshService.FlatAppearance.MouseOverBackColor = System.Drawing.Color.White;
            btnRefreshService.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnRefreshService.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            btnRefreshService.Location = new System.Drawing.Point(14, 503);
            btnRefreshService.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            btnRefreshService.Name = "btnRefreshService";
            btnRefreshService.Size = new System.Drawing.Size(46, 47);
            btnRefreshService.TabIndex = 20;
            btnRefreshService.UseVisualStyleBackColor = true;
            btnRefreshService.Click += btnRefreshService_Click;
            //
            // lblVersion
            //
            lblVersion.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            lblVersion.AutoSize = true;
            lblVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            lblVersion.Location = new System.Drawing.Point(955, 520);
            lblVersion.Name = "lblVersion";
            lblVersion.Size = new System.Drawing.Size(48, 13);
            lblVersion.TabIndex = 21;
            lblVersion.Text = "Version: ";
            lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // MainConfigForm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            ClientSize = new System.Drawing.Size(1085, 587);
            Controls.Add(lblVersion);
            Controls.Add(btnRefreshService);
            Controls.Add(groupBox2);
            Controls.Add(comboSitesList);
            Controls.Add(groupBox1);
            Controls.Add(toolStrip1);
            Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            Name = "MainConfigForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "NPoint Configuration ";
            FormClosing += MainConfigForm_FormClosing;
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
