/*
 * Edits the persisted application settings. The constructor copies each Properties.Settings value
 * into its control. Save writes every control back, persists the values and closes the window,
 * while Cancel closes without writing. AddPathRow and AddCheckBox lay out one labelled row each at
 * the given top offset and add its controls to the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuadDraw
{
    /// <summary>
    /// The Settings window: the product's VIF file (or "ignore VIF"), where results and exception
    /// logs go, and the test options. Save stores them for this and later runs.
    /// </summary>
    public class Settings : Form
    {
        /// <summary>
        /// Inside namespace QuadDraw this form hides Properties.Settings, so the bare
        /// Settings.Default elsewhere reaches the settings through here.
        /// </summary>
        public static Properties.Settings Default => Properties.Settings.Default;

        private TextBox tbVIFFile;
        private TextBox tbTestDirectory;
        private TextBox tbExceptionDirectory;
        private CheckBox cbIgnoreVIF;
        private CheckBox cbSuppressFirmwareAutoUpdate;
        private CheckBox cbMaxLoadExistingConnections;
        private CheckBox cbLoadTestIsolateP1;
        private Button bSave;
        private Button bCancel;

        public Settings()
        {
            InitializeComponent();
            // Runs after InitializeComponent, because the controls must already exist.
            tbVIFFile.Text = Default.VIFFile;
            cbIgnoreVIF.Checked = Default.noOCVIF;
            tbTestDirectory.Text = Default.TestDirectory;
            tbExceptionDirectory.Text = Default.ExceptionDirectory;
            cbSuppressFirmwareAutoUpdate.Checked = Default.SuppressFirmwareAutoUpdate;
            cbMaxLoadExistingConnections.Checked = Default.MaxLoadExistingConnections;
            cbLoadTestIsolateP1.Checked = Default.LoadTestIsolateP1;
        }

        private void InitializeComponent()
        {
            tbVIFFile = AddPathRow("VIF File", 12, "VIF files (*.xml)|*.xml");
            cbIgnoreVIF = AddCheckBox("Ignore VIF (results are informational only)", 40);
            tbTestDirectory = AddPathRow("Test Results Folder", 72, null);
            tbExceptionDirectory = AddPathRow("Exception Log Folder", 100, null);
            cbSuppressFirmwareAutoUpdate = AddCheckBox("Suppress firmware auto update", 132);
            cbMaxLoadExistingConnections = AddCheckBox("Keep existing connections at maximum static load", 156);
            cbLoadTestIsolateP1 = AddCheckBox("Isolate Port 1 in load tests", 180);
            bSave = new Button { Name = "bSave", Text = "Save", Location = new Point(312, 216), Size = new Size(75, 25) };
            bCancel = new Button { Name = "bCancel", Text = "Cancel", Location = new Point(397, 216), Size = new Size(75, 25) };
            bSave.Click += bSave_Click;
            bCancel.Click += (s, e) => Close();
            Controls.Add(bSave);
            Controls.Add(bCancel);
            AcceptButton = bSave;
            CancelButton = bCancel;
            ClientSize = new Size(484, 252);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Name = "Settings";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Settings";
        }

        /// <summary>
        /// A labelled path box with a browse button: a file of the filter's type, or a folder when
        /// filter is null.
        /// </summary>
        private TextBox AddPathRow(string text, int top, string filter)
        {
            var label = new Label { Text = text, Location = new Point(12, top + 3), AutoSize = true };
            // The name is the label text without spaces, so "VIF File" gives "tbVIFFile".
            var box = new TextBox { Name = "tb" + text.Replace(" ", ""), Location = new Point(140, top), Size = new Size(296, 20) };
            var browse = new Button { Text = "...", Location = new Point(442, top - 1), Size = new Size(30, 22) };
            browse.Click += (s, e) =>
            {
                // A filter means a file is wanted. A null filter opens a folder picker instead.
                if (filter != null)
                {
                    // The dialog starts from the current text. The box changes only on OK, so
                    // cancelling keeps whatever was typed.
                    using (var dialog = new OpenFileDialog { Filter = filter, FileName = box.Text })
                        if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName;
                }
                else
                {
                    // The folder dialog likewise starts at the typed path and writes back only on
                    // OK.
                    using (var dialog = new FolderBrowserDialog { SelectedPath = box.Text })
                        if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
                }
            };
            Controls.Add(label);
            Controls.Add(box);
            Controls.Add(browse);
            return box;
        }

        private CheckBox AddCheckBox(string text, int top)
        {
            var box = new CheckBox { Text = text, Location = new Point(12, top), AutoSize = true };
            Controls.Add(box);
            return box;
        }

        private void bSave_Click(object sender, EventArgs e)
        {
            // Each setting is written back from the same control it was loaded into in the
            // constructor.
            Default.VIFFile = tbVIFFile.Text;
            Default.noOCVIF = cbIgnoreVIF.Checked;
            Default.TestDirectory = tbTestDirectory.Text;
            Default.ExceptionDirectory = tbExceptionDirectory.Text;
            Default.SuppressFirmwareAutoUpdate = cbSuppressFirmwareAutoUpdate.Checked;
            Default.MaxLoadExistingConnections = cbMaxLoadExistingConnections.Checked;
            Default.LoadTestIsolateP1 = cbLoadTestIsolateP1.Checked;
            // Save persists the values, so later runs start with them. If Save throws, Close is
            // not reached and the window stays open.
            Default.Save();
            Close();
        }
    }
}
