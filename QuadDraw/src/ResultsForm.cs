/*
 * Shows test output as a scrolling list of lines. Text arrives through Marshal, which passes
 * AccessForm to FormMarshal, or through AddItemToListBox directly. Each call splits its text into
 * rows, selects the last row and trims the oldest rows once the list grows long. ListBoxLock
 * guards every change to the items: adding, trimming and Clear. Verbose and Prolix are public so
 * that other code can read their state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuadDraw
{
    /// <summary>
    /// The test results list. Verbose adds reins and debug lines to it, Prolix debug lines only
    /// (QDView.DisplayResults). Closing only hides it, since QDView creates it once.
    /// </summary>
    public class ResultsForm : Form
    {
        private ListBox LstResults;
        public CheckBox Verbose;
        public CheckBox Prolix;
        private Button bClear;
        private Panel panel1;
        /// <summary>
        /// Shared by Clear, AddItemToListBox and the trimming in ScrollToBottomOfListBox.
        /// </summary>
        private object ListBoxLock = new object();

        public ResultsForm()
        {
            InitializeComponent();
            FormClosing += ResultsForm_Closing;
        }

        private void InitializeComponent()
        {
            LstResults = new ListBox();
            Verbose = new CheckBox();
            Prolix = new CheckBox();
            bClear = new Button();
            panel1 = new Panel();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // LstResults
            // 
            LstResults.Dock = DockStyle.Fill;
            LstResults.Font = new Font("Courier New", 8.25f);
            LstResults.HorizontalScrollbar = true;
            LstResults.IntegralHeight = false;
            LstResults.Name = "LstResults";
            // 
            // Verbose
            // 
            Verbose.AutoSize = true;
            Verbose.Location = new Point(8, 8);
            Verbose.Name = "Verbose";
            Verbose.Text = "Verbose";
            // 
            // Prolix
            // 
            Prolix.AutoSize = true;
            Prolix.Location = new Point(90, 8);
            Prolix.Name = "Prolix";
            Prolix.Text = "Prolix";
            // 
            // bClear
            // 
            bClear.Location = new Point(170, 4);
            bClear.Name = "bClear";
            bClear.Size = new Size(75, 23);
            bClear.Text = "Clear";
            bClear.Click += (s, e) => { lock (ListBoxLock) LstResults.Items.Clear(); };
            // 
            // panel1
            // 
            panel1.Controls.Add(Verbose);
            panel1.Controls.Add(Prolix);
            panel1.Controls.Add(bClear);
            panel1.Dock = DockStyle.Top;
            panel1.Height = 32;
            // 
            // ResultsForm
            // 
            ClientSize = new Size(640, 480);
            Controls.Add(LstResults);
            Controls.Add(panel1);
            Name = "ResultsForm";
            StartPosition = FormStartPosition.Manual;
            Location = new Point(660, 0);
            Text = "Test Results";
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }

        private void ResultsForm_Closing(object sender, FormClosingEventArgs e)
        {
            // Only a close made by the user is cancelled. Closes for other reasons, such as the
            // application exiting, go ahead.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        public void Marshal(string action, string textToDisplay)
        {
            FormMarshal.Marshal(this, AccessForm, action, textToDisplay);
        }

        public void AccessForm(string action, string formText)
        {
            try
            {
                switch (action)
                {
                    case "AddItemToListBox":
                        AddItemToListBox(formText);
                        break;
                    case "ScrollToBottomOfListBox":
                        ScrollToBottomOfListBox();
                        break;
                }
            }
            catch (Exception failed)
            {
                QDView.DisplayException(this.Name, failed);
                throw;
            }
        }

        public void AddItemToListBox(string result)
        {
            this.SuspendLayout();
            // One row per line, so "a\nb" adds two rows.
            foreach (var testLine in result.Split('\n'))
            {
                lock (ListBoxLock)
                {
                    LstResults.Items.Add(testLine);
                }
            }
            this.ResumeLayout();
            ScrollToBottomOfListBox();
        }

        public void ScrollToBottomOfListBox()
        {
            // Selecting the last row scrolls it into view.
            LstResults.SelectedIndex = LstResults.Items.Count - 1;
            // Past 1500 rows, the loop removes 401 of the oldest (i runs 0 through 400), so 1501
            // rows drop to 1100.
            if (LstResults.Items.Count > 1500)
            {
                this.SuspendLayout();
                lock (ListBoxLock)
                {
                    for (int i = 0; i <= 400; i++)
                    {
                        LstResults.Items.RemoveAt(0);
                    }
                }
                this.ResumeLayout();
            }
        }
    }
}
