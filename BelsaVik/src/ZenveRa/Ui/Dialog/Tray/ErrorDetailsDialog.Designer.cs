using System;

namespace ZenveRa.Ui.Dialog.Tray
{
    partial class ErrorDetailsDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.RichTextBox errorDescription;
        private System.Windows.Forms.Button close;
        private System.Windows.Forms.Button copy;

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

        private void InitializeComponent()
        {
            this.errorDescription = new System.Windows.Forms.RichTextBox();
            this.close = new System.Windows.Forms.Button();
            this.copy = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // errorDescription
            // 
            this.errorDescription.Location = new System.Drawing.Point(12, 12);
            this.errorDescription.Name = "errorDescription";
            this.errorDescription.Size = new System.Drawing.Size(453, 183);
            this.errorDescription.TabIndex = 0;
            this.errorDescription.Text = "";
            this.errorDescription.TextChanged += new System.EventHandler(this.errorDescription_TextChanged);
            // 
            // close
            // 
            this.close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.close.Location = new System.Drawing.Point(240, 212);
            this.close.Name = "close";
            this.close.Size = new System.Drawing.Size(75, 23);
            this.close.TabIndex = 1;
            this.close.Text = "Close";
            this.close.UseVisualStyleBackColor = true;
            this.close.Click += new System.EventHandler(this.close_Click);
            // 
            // copy
            // 
            this.copy.Location = new System.Drawing.Point(341, 212);
            this.copy.Name = "copy";
            this.copy.Size = new System.Drawing.Size(124, 23);
            this.copy.TabIndex = 2;
            this.copy.Text = "Copy to clipboard";
            this.copy.UseVisualStyleBackColor = true;
            this.copy.Click += new System.EventHandler(this.copy_Click);
            // 
            // ErrorDetailsDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(489, 272);
            this.Controls.Add(this.copy);
            this.Controls.Add(this.close);
            this.Controls.Add(this.errorDescription);
            this.Name = "ErrorDetailsDialog";
            this.Load += new System.EventHandler(this.ErrorDetailsDialog_Load);
            this.ResumeLayout(false);

        }
    }
}
