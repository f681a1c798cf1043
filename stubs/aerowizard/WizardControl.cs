// Stands in for the AeroWizard library's WizardControl, which no package registry serves. It holds
// only what QuadDraw's CalibrationWizard uses: the pages, a header with Title and the page's text,
// and Back, Next/Finish and Cancel buttons. Next (or NextPage) raises the page's Commit and, unless
// cancelled, shows the next page (raising its Enter) or, on the finish page, raises Finished; Cancel
// raises Cancelling.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AeroWizard
{
    public class WizardControl : Control, ISupportInitialize
    {
        private readonly Label titleLabel = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 6, 0, 0) };
        private readonly Label pageLabel = new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(16, 0, 0, 0) };
        private readonly Panel pagePanel = new Panel { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        private readonly Button backButton = new Button { Name = "backButton", Text = "Back" };
        private readonly Button nextButton = new Button { Name = "nextButton", Text = "Next" };
        private readonly Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel" };
        private string title = "";
        private int current = -1;

        public WizardControl()
        {
            Pages = new WizardPageCollection(this);
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(nextButton);
            buttonPanel.Controls.Add(backButton);
            // Docking runs from the last added control, so the page area takes what is left.
            Controls.Add(pagePanel);
            Controls.Add(buttonPanel);
            Controls.Add(pageLabel);
            Controls.Add(titleLabel);
            backButton.Click += (s, e) => { if (current > 0) ShowPage(current - 1); };
            nextButton.Click += (s, e) => NextPage();
            cancelButton.Click += (s, e) => Cancelling?.Invoke(this, new CancelEventArgs());
        }

        public Collection<WizardPage> Pages { get; }

        public string Title
        {
            get { return title; }
            set { title = value; titleLabel.Text = value; }
        }

        public event CancelEventHandler Cancelling;
        public event EventHandler Finished;

        public void BeginInit()
        {
            SuspendLayout();
        }

        public void EndInit()
        {
            ResumeLayout(true);
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            titleLabel.Font = new Font(Font.FontFamily, Font.Size * 1.4f);
            if (current < 0 && Pages.Count > 0) ShowPage(0);
        }

        /// <summary>What Next does: commits the page, then moves on unless the commit was cancelled.</summary>
        public void NextPage()
        {
            WizardPage page = Pages[current];
            var confirm = new WizardPageConfirmEventArgs();
            page.RaiseCommit(confirm);
            if (confirm.Cancel) return;
            if (page.IsFinishPage || current == Pages.Count - 1)
                Finished?.Invoke(this, EventArgs.Empty);
            else
                ShowPage(current + 1);
        }

        private void ShowPage(int index)
        {
            if (current >= 0) Pages[current].Visible = false;
            current = index;
            Pages[current].Visible = true;
            UpdatePage(Pages[current]);
            Pages[current].RaiseEnter();
        }

        internal void UpdatePage(WizardPage page)
        {
            if (current < 0 || Pages[current] != page) return;
            pageLabel.Text = page.Text;
            backButton.Enabled = current > 0;
            nextButton.Text = page.IsFinishPage ? "Finish" : "Next";
            nextButton.Enabled = page.AllowNext;
        }

        private class WizardPageCollection : Collection<WizardPage>
        {
            private readonly WizardControl wizard;

            public WizardPageCollection(WizardControl wizard)
            {
                this.wizard = wizard;
            }

            protected override void InsertItem(int index, WizardPage page)
            {
                base.InsertItem(index, page);
                page.Wizard = wizard;
                page.Dock = DockStyle.Fill;
                page.Visible = false;
                wizard.pagePanel.Controls.Add(page);
            }
        }
    }
}
