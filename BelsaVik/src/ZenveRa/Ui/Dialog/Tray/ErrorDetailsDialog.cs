/*
 * Shows an error text with the given title and the system error icon in a read-only box, with
 * buttons to close the form and copy the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenveRa.Ui.Dialog.Tray
{
    public partial class ErrorDetailsDialog: Form
    {
        readonly string _title;
        readonly string _text;

        public ErrorDetailsDialog(String desc, String title)
        {
            _title = title;
            _text = desc;
            InitializeComponent();
        }

        /// <summary>
        /// The title, icon and text are applied on Load, after InitializeComponent has created the
        /// controls.
        /// </summary>
        private void ErrorDetailsDialog_Load(object sender, EventArgs e)
        {
            Text = _title;
            Icon = SystemIcons.Error;
            errorDescription.Text = _text;
            errorDescription.ReadOnly = true;
        }

        private void errorDescription_TextChanged(object sender, EventArgs e)
        {

        }

        private void close_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void copy_Click(object sender, EventArgs e)
        {
            // Clipboard.SetText throws when the text is empty.
            Clipboard.SetText(errorDescription.Text);
        }
    }
}
