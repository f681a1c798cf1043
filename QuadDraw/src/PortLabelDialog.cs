/*
 * Shows a small form that lists the VIF's port labels. On OK it pairs the chosen label with the
 * QuadraMAX port given to the constructor, through SourceTests.PairPort.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuadDraw
{
    /// <summary>
    /// Asks which of the VIF's ports a QuadraMAX port is connected to and pairs them. The tests
    /// wait until it closes (QDView.ShowPortLabelDialog); closing without OK pairs nothing.
    /// </summary>
    public class PortLabelDialog : Form
    {
        private readonly UInt16 portNum;
        private Label lPrompt;
        private ComboBox cbPortLabel;
        private Button bOK;
        private Button bCancel;

        public PortLabelDialog(UInt16 portNum)
        {
            this.portNum = portNum;
            InitializeComponent();
            // The labels come from the VIF's port keys. With none, nothing is selected and OK does
            // nothing.
            cbPortLabel.Items.AddRange(QMController.VIF.Ports.Keys.ToArray());
            if (cbPortLabel.Items.Count > 0) cbPortLabel.SelectedIndex = 0;
        }

        private void InitializeComponent()
        {
            lPrompt = new Label { Name = "lPrompt", Location = new Point(12, 12), Size = new Size(290, 32), Text = "Which VIF port is QuadraMAX Port " + portNum + " connected to?" };
            cbPortLabel = new ComboBox { Name = "cbPortLabel", Location = new Point(12, 48), Size = new Size(290, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            bOK = new Button { Name = "bOK", Text = "OK", Location = new Point(146, 82), Size = new Size(75, 25) };
            bCancel = new Button { Name = "bCancel", Text = "Cancel", Location = new Point(227, 82), Size = new Size(75, 25) };
            bOK.Click += bOK_Click;
            bCancel.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { lPrompt, cbPortLabel, bOK, bCancel });
            AcceptButton = bOK;
            CancelButton = bCancel;
            ClientSize = new Size(314, 119);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PortLabelDialog";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Port Label";
            TopMost = true;
        }

        private void bOK_Click(object sender, EventArgs e)
        {
            // With nothing selected the form stays open, and only Cancel or closing the window
            // ends it.
            if (cbPortLabel.SelectedItem != null)
            {
                QMController.SourceTests.PairPort(portNum, (string)cbPortLabel.SelectedItem);
                Close();
            }
        }
    }
}
