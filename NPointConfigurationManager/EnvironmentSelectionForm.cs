/*
 * Asks which environment this installation belongs to. OK closes with DialogResult.OK and
 * SelectedEnvironment holds the chosen name, one of those Program.GetServiceUrlForEnvironment maps;
 * Cancel closes with DialogResult.Cancel.
 */
using System;
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    public class EnvironmentSelectionForm : Form
    {
        public EnvironmentSelectionForm()
        {
            InitializeComponent();
            comboEnvironment.SelectedIndex = 0;
        }

        /// <summary>
        /// Environment chosen in the list.
        /// </summary>
        public string SelectedEnvironment => comboEnvironment.SelectedItem?.ToString();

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
            label1 = new Label();
            comboEnvironment = new ComboBox();
            btnOK = new Button();
            btnCancel = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(14, 20);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(200, 15);
            label1.TabIndex = 0;
            label1.Text = "Select the NPoint service environment";
            // 
            // comboEnvironment
            // 
            comboEnvironment.DropDownStyle = ComboBoxStyle.DropDownList;
            comboEnvironment.FormattingEnabled = true;
            comboEnvironment.Items.AddRange(new object[] { "dev", "qa", "test", "prod" });
            comboEnvironment.Location = new System.Drawing.Point(17, 45);
            comboEnvironment.Margin = new Padding(4, 3, 4, 3);
            comboEnvironment.Name = "comboEnvironment";
            comboEnvironment.Size = new System.Drawing.Size(330, 23);
            comboEnvironment.TabIndex = 1;
            // 
            // btnOK
            // 
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new System.Drawing.Point(165, 84);
            btnOK.Margin = new Padding(4, 3, 4, 3);
            btnOK.Name = "btnOK";
            btnOK.Size = new System.Drawing.Size(88, 27);
            btnOK.TabIndex = 2;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(259, 84);
            btnCancel.Margin = new Padding(4, 3, 4, 3);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(88, 27);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            // 
            // EnvironmentSelectionForm
            // 
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(364, 126);
            Controls.Add(btnCancel);
            Controls.Add(btnOK);
            Controls.Add(comboEnvironment);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(4, 3, 4, 3);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EnvironmentSelectionForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Select environment";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox comboEnvironment;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
    }
}
