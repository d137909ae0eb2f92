/*
 * Lists the log files of the installation's logs folder (NPointPaths.LogsFolder) and shows the
 * chosen one. Files are opened with sharing, so a log that log4net is still writing can be read.
 */
using Solneno.NPoint.Configuration;
using System;
using System.IO;
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    public class ViewLogsForm : Form
    {
        public ViewLogsForm()
        {
            InitializeComponent();
            // This runs only once, so files created while the form is open do not appear until it
            // is reopened.
            LoadLogFiles();
        }

        /// <summary>
        /// File names of the logs folder, newest first; a missing folder leaves the list empty.
        /// </summary>
        private void LoadLogFiles()
        {
            lstLogFiles.Items.Clear();
            if (!Directory.Exists(NPointPaths.LogsFolder))
                return;
            // GetFiles without a pattern returns every file directly in the folder, not those in
            // subfolders.
            var files = new DirectoryInfo(NPointPaths.LogsFolder).GetFiles();
            // Comparing b to a gives descending order: a file written later sorts before one
            // written earlier. Array.Sort is not stable, so files with equal times may come in any
            // order.
            Array.Sort(files, (a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
            foreach (var file in files)
            {
                // Only the bare name is listed; the selection handler rebuilds the full path by
                // combining it with LogsFolder again.
                lstLogFiles.Items.Add(file.Name);
            }
        }

        private void lstLogFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstLogFiles.SelectedItem == null)
                return;
            string path = Path.Combine(NPointPaths.LogsFolder, lstLogFiles.SelectedItem.ToString());
            try
            {
                // FileShare.Delete also lets another process delete or rename the file while it is
                // open here.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    tbLogContent.Text = reader.ReadToEnd();
                }
                // Moves the caret to the end and scrolls there, so the last lines of the log are
                // in view.
                tbLogContent.SelectionStart = tbLogContent.TextLength;
                tbLogContent.ScrollToCaret();
            }
            catch (Exception ex)
            {
                // Any failure, such as a file deleted since the list was loaded, is shown in the
                // content box instead of being thrown.
                tbLogContent.Text = $"Failed reading log file {path}.{Environment.NewLine}{ex.Message}";
            }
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
            lstLogFiles = new ListBox();
            tbLogContent = new TextBox();
            btnClose = new Button();
            this.SuspendLayout();
            // 
            // lstLogFiles
            // 
            lstLogFiles.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            lstLogFiles.FormattingEnabled = true;
            lstLogFiles.ItemHeight = 15;
            lstLogFiles.Location = new System.Drawing.Point(14, 14);
            lstLogFiles.Margin = new Padding(4, 3, 4, 3);
            lstLogFiles.Name = "lstLogFiles";
            lstLogFiles.Size = new System.Drawing.Size(250, 439);
            lstLogFiles.TabIndex = 0;
            lstLogFiles.SelectedIndexChanged += lstLogFiles_SelectedIndexChanged;
            // 
            // tbLogContent
            // 
            tbLogContent.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tbLogContent.Location = new System.Drawing.Point(272, 14);
            tbLogContent.Margin = new Padding(4, 3, 4, 3);
            tbLogContent.Multiline = true;
            tbLogContent.Name = "tbLogContent";
            tbLogContent.ReadOnly = true;
            tbLogContent.ScrollBars = ScrollBars.Both;
            tbLogContent.Size = new System.Drawing.Size(684, 439);
            tbLogContent.TabIndex = 1;
            tbLogContent.WordWrap = false;
            // 
            // btnClose
            // 
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new System.Drawing.Point(868, 460);
            btnClose.Margin = new Padding(4, 3, 4, 3);
            btnClose.Name = "btnClose";
            btnClose.Size = new System.Drawing.Size(88, 27);
            btnClose.TabIndex = 2;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            // 
            // ViewLogsForm
            // 
            CancelButton = btnClose;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(970, 497);
            Controls.Add(btnClose);
            Controls.Add(tbLogContent);
            Controls.Add(lstLogFiles);
            Margin = new Padding(4, 3, 4, 3);
            Name = "ViewLogsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "View log files";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListBox lstLogFiles;
        private System.Windows.Forms.TextBox tbLogContent;
        private System.Windows.Forms.Button btnClose;
    }
}
