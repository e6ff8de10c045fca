/*
 * Builds a fixed-size dialog that shows the executing assembly's name and version in a label above
 * an OK button. The same name also goes into the title bar. The caller decides how the dialog is
 * shown and closed.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace DspMonitor
{
    /// <summary>
    /// Shows the program's name and version, read from its assembly.
    /// </summary>
    class AboutBox : Form
    {
        public AboutBox()
        {
            var name = Assembly.GetExecutingAssembly().GetName();
            // Because DialogResult is OK, a click closes a dialog opened with ShowDialog and
            // returns OK. Setting it as AcceptButton makes Enter do the same.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };

            // The Fill label takes whatever space the bottom-docked button leaves.
            this.Controls.Add(new Label { Text = string.Format("{0} {1}", name.Name, name.Version), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill });
            this.Controls.Add(ok);
            this.AcceptButton = ok;
            this.Text = "About " + name.Name;
            this.ClientSize = new Size(284, 100);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
        }
    }
}
