/*
 * Edits the collection-wide values: the NPoint component name, the reader and writer intervals
 * (milliseconds), the days backups are kept and the event-log switch. Save validates, sets the
 * inherited AnyChanges flag when a value differs, copies the controls into SettingsCollection and
 * closes the form; the file itself is written by the main window.
 */
using Solneno.NPoint.Configuration;
using System;
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    public class NPointGeneralSettingsForm : SettingsForm
    {
        /// <summary>
        /// Whole configuration; only its general values are edited here.
        /// </summary>
        public NPointSettingsCollection SettingsCollection
        {
            get;
            set;
        }

        /// <summary>
        /// Controls are created first, then the collection is stored, then Initialize copies from
        /// it. Initialize reads SettingsCollection, so calling it before the assignment would throw
        /// a NullReferenceException.
        /// </summary>
        public NPointGeneralSettingsForm(bool anyChanges, NPointSettingsCollection settingsCollection)
        {
            InitializeComponent();
            SettingsCollection = settingsCollection;
            Initialize();
        }

        private void Initialize()
        {
            tbComponentName.Text = SettingsCollection.NPointComponentName;
            // NumericUpDown throws ArgumentOutOfRangeException when Value is set outside
            // Minimum..Maximum. All three boxes have Minimum 1, so a stored interval or day count
            // of 0 or below makes the constructor throw, while any positive int fits under Maximum
            // int.MaxValue.
            numReaderInterval.Value = SettingsCollection.ReaderInterval;
            numWriterInterval.Value = SettingsCollection.WriterInterval;
            numDaysToSaveBackup.Value = SettingsCollection.DaysToSaveBackup;
            chkWriteToWindowsEventLog.Checked = SettingsCollection.WriteToWindowsEventLog;
        }

        private void btnSaveGeneralSettings_Click(object sender, EventArgs e)
        {
            // Only the name is checked here: a null, empty or blank name such as "   " shows the
            // warning and returns with nothing written and the form left open.
            if (string.IsNullOrWhiteSpace(tbComponentName.Text))
            {
                MessageBox.Show(" - Component name is missing", "Validation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // This must run before the copying below, which would make every control equal its
            // stored value. It assigns rather than ORs, so pressing Save with nothing altered sets
            // AnyChanges to false.
            AnyChanges = isDirty();
            // A new component name has to be registered with the NPoint service again.
            if (SettingsCollection.NPointComponentName != tbComponentName.Text)
                SettingsCollection.Registered = false;
            SettingsCollection.NPointComponentName = tbComponentName.Text;
            // The cast from decimal cannot overflow, because every box's Maximum is int.MaxValue.
            SettingsCollection.ReaderInterval = (int)numReaderInterval.Value;
            SettingsCollection.WriterInterval = (int)numWriterInterval.Value;
            SettingsCollection.DaysToSaveBackup = (int)numDaysToSaveBackup.Value;
            SettingsCollection.WriteToWindowsEventLog = chkWriteToWindowsEventLog.Checked;
            // Save is the only path that writes; closing the window by other means leaves
            // SettingsCollection and AnyChanges as they were.
            Close();
        }

        /// <summary>
        /// Returns true at the first stored value that differs from its control.
        /// </summary>
        private bool isDirty()
        {
            // The string comparison is ordinal and case-sensitive, so changing only letter case,
            // say "Plant" to "plant", counts as a change here and also clears Registered in Save.
            if (SettingsCollection.NPointComponentName != tbComponentName.Text)
                return true;
            if (SettingsCollection.ReaderInterval != (int)numReaderInterval.Value)
                return true;
            if (SettingsCollection.WriterInterval != (int)numWriterInterval.Value)
                return true;
            if (SettingsCollection.DaysToSaveBackup != (int)numDaysToSaveBackup.Value)
                return true;
            if (SettingsCollection.WriteToWindowsEventLog != chkWriteToWindowsEventLog.Checked)
                return true;
            return false;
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
            groupBox1 = new GroupBox();
            label1 = new Label();
            tbComponentName = new TextBox();
            label2 = new Label();
            numReaderInterval = new NumericUpDown();
            label3 = new Label();
            numWriterInterval = new NumericUpDown();
            label4 = new Label();
            numDaysToSaveBackup = new NumericUpDown();
            chkWriteToWindowsEventLog = new CheckBox();
            btnSaveGeneralSettings = new Button();
            groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(tbComponentName);
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(numReaderInterval);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(numWriterInterval);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(numDaysToSaveBackup);
            groupBox1.Controls.Add(chkWriteToWindowsEventLog);
            groupBox1.Location = new System.Drawing.Point(14, 14);
            groupBox1.Margin = new Padding(4, 3, 4, 3);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new Padding(4, 3, 4, 3);
            groupBox1.Size = new System.Drawing.Size(435, 205);
            groupBox1.TabIndex = 0;
            groupBox1.TabStop = false;
            groupBox1.Text = "NPoint general details";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 30);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(102, 15);
            label1.TabIndex = 1;
            label1.Text = "Component name";
            // 
            // tbComponentName
            // 
            tbComponentName.Location = new System.Drawing.Point(200, 27);
            tbComponentName.Margin = new Padding(4, 3, 4, 3);
            tbComponentName.Name = "tbComponentName";
            tbComponentName.Size = new System.Drawing.Size(220, 23);
            tbComponentName.TabIndex = 2;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(13, 65);
            label2.Margin = new Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(150, 15);
            label2.TabIndex = 3;
            label2.Text = "Reader interval (ms)";
            // 
            // numReaderInterval
            // 
            numReaderInterval.Location = new System.Drawing.Point(200, 62);
            numReaderInterval.Margin = new Padding(4, 3, 4, 3);
            numReaderInterval.Maximum = int.MaxValue;
            numReaderInterval.Minimum = 1;
            numReaderInterval.Name = "numReaderInterval";
            numReaderInterval.Size = new System.Drawing.Size(120, 23);
            numReaderInterval.TabIndex = 4;
            numReaderInterval.Value = 1;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(13, 100);
            label3.Margin = new Padding(4, 0, 4, 0);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(150, 15);
            label3.TabIndex = 5;
            label3.Text = "Writer interval (ms)";
            // 
            // numWriterInterval
            // 
            numWriterInterval.Location = new System.Drawing.Point(200, 97);
            numWriterInterval.Margin = new Padding(4, 3, 4, 3);
            numWriterInterval.Maximum = int.MaxValue;
            numWriterInterval.Minimum = 1;
            numWriterInterval.Name = "numWriterInterval";
            numWriterInterval.Size = new System.Drawing.Size(120, 23);
            numWriterInterval.TabIndex = 6;
            numWriterInterval.Value = 1;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(13, 135);
            label4.Margin = new Padding(4, 0, 4, 0);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(150, 15);
            label4.TabIndex = 7;
            label4.Text = "Days to save backup";
            // 
            // numDaysToSaveBackup
            // 
            numDaysToSaveBackup.Location = new System.Drawing.Point(200, 132);
            numDaysToSaveBackup.Margin = new Padding(4, 3, 4, 3);
            numDaysToSaveBackup.Maximum = int.MaxValue;
            numDaysToSaveBackup.Minimum = 1;
            numDaysToSaveBackup.Name = "numDaysToSaveBackup";
            numDaysToSaveBackup.Size = new System.Drawing.Size(120, 23);
            numDaysToSaveBackup.TabIndex = 8;
            numDaysToSaveBackup.Value = 1;
            // 
            // chkWriteToWindowsEventLog
            // 
            chkWriteToWindowsEventLog.AutoSize = true;
            chkWriteToWindowsEventLog.Location = new System.Drawing.Point(16, 170);
            chkWriteToWindowsEventLog.Margin = new Padding(4, 3, 4, 3);
            chkWriteToWindowsEventLog.Name = "chkWriteToWindowsEventLog";
            chkWriteToWindowsEventLog.Size = new System.Drawing.Size(180, 19);
            chkWriteToWindowsEventLog.TabIndex = 9;
            chkWriteToWindowsEventLog.Text = "Write to Windows event log";
            chkWriteToWindowsEventLog.UseVisualStyleBackColor = true;
            // 
            // btnSaveGeneralSettings
            // 
            btnSaveGeneralSettings.Location = new System.Drawing.Point(251, 232);
            btnSaveGeneralSettings.Margin = new Padding(4, 3, 4, 3);
            btnSaveGeneralSettings.Name = "btnSaveGeneralSettings";
            btnSaveGeneralSettings.Size = new System.Drawing.Size(198, 27);
            btnSaveGeneralSettings.TabIndex = 10;
            btnSaveGeneralSettings.Text = "Save Changes";
            btnSaveGeneralSettings.UseVisualStyleBackColor = true;
            btnSaveGeneralSettings.Click += btnSaveGeneralSettings_Click;
            // 
            // NPointGeneralSettingsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(464, 275);
            Controls.Add(btnSaveGeneralSettings);
            Controls.Add(groupBox1);
            Margin = new Padding(4, 3, 4, 3);
            MaximizeBox = false;
            Name = "NPointGeneralSettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Update NPoint general details";
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbComponentName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown numReaderInterval;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown numWriterInterval;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.NumericUpDown numDaysToSaveBackup;
        private System.Windows.Forms.CheckBox chkWriteToWindowsEventLog;
        private System.Windows.Forms.Button btnSaveGeneralSettings;
    }
}
