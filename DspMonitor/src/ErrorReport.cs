/*
 * Collects a free-text problem description in a rich text box above a row of OK and Cancel
 * buttons. The caller shows the form, reads the DialogResult that the pressed button sets, and
 * then calls SaveFile to store the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DspMonitor
{
    /// <summary>
    /// Asks the user what went wrong.
    /// </summary>
    class ErrorReport : Form
    {
        private RichTextBox description = new RichTextBox { Dock = DockStyle.Fill };

        public ErrorReport()
        {
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom };

            // In a right-to-left flow the first control added sits rightmost, so Cancel ends up at
            // the right and OK just to its left.
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            this.Controls.Add(description);
            this.Controls.Add(buttons);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            this.Text = "Report Problem - describe what went wrong";
            this.ClientSize = new Size(400, 250);
        }

        /// <summary>
        /// Saves the description as RTF.
        /// </summary>
        public void SaveFile(string path)
        {
            // RichTextBox.SaveFile with only a path writes RTF and replaces any file already
            // there.
            description.SaveFile(path);
        }
    }
}
