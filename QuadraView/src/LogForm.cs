/*
 * Shows one text file in a read-only, monospaced, non-wrapping box; ShowFile can be called again
 * on the same instance to replace the text and bring the window forward.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuadraView
{
    /// <summary>
    /// Read-only window showing a test log as text.
    /// </summary>
    public class LogForm : Form
    {
        private TextBox tbLog;

        public LogForm()
        {
            this.tbLog = new TextBox();
            this.tbLog.Dock = DockStyle.Fill;
            this.tbLog.Multiline = true;
            this.tbLog.ReadOnly = true;
            this.tbLog.ScrollBars = ScrollBars.Both;
            this.tbLog.WordWrap = false;
            this.tbLog.Font = new Font(FontFamily.GenericMonospace, 9f);
            this.Controls.Add(this.tbLog);
            this.ClientSize = new Size(640, 360);
        }

        public void ShowFile(string path)
        {
            this.Text = path;
            // The whole file is read at once, and exceptions from File.ReadAllText reach the
            // caller before the window is shown.
            this.tbLog.Text = File.ReadAllText(path);
            this.Show();
            this.Activate();
            // This leaves the caret at the start with no text selected.
            this.tbLog.Select(0, 0);
        }
    }
}
