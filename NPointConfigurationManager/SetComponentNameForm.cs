/*
 * Asks for the NPoint component name on first start. ComponentName is the typed text; the caller
 * decides by it alone, whatever way the dialog was closed.
 */
using System;
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    public class SetComponentNameForm : Form
    {
        public SetComponentNameForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Name typed in the box.
        /// </summary>
        public string ComponentName => tbComponentName.Text;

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
            tbComponentName = new TextBox();
            btnOK = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(14, 20);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(180, 15);
            label1.TabIndex = 0;
            label1.Text = "Enter the NPoint component name";
            // 
            // tbComponentName
            // 
            tbComponentName.Location = new System.Drawing.Point(17, 45);
            tbComponentName.Margin = new Padding(4, 3, 4, 3);
            tbComponentName.Name = "tbComponentName";
            tbComponentName.Size = new System.Drawing.Size(330, 23);
            tbComponentName.TabIndex = 1;
            // 
            // btnOK
            // 
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new System.Drawing.Point(259, 84);
            btnOK.Margin = new Padding(4, 3, 4, 3);
            btnOK.Name = "btnOK";
            btnOK.Size = new System.Drawing.Size(88, 27);
            btnOK.TabIndex = 2;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            // 
            // SetComponentNameForm
            // 
            AcceptButton = btnOK;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(364, 126);
            Controls.Add(btnOK);
            Controls.Add(tbComponentName);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(4, 3, 4, 3);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SetComponentNameForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Set component name";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbComponentName;
        private System.Windows.Forms.Button btnOK;
    }
}
