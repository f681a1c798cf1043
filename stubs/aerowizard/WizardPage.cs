// Stands in for the AeroWizard library's WizardPage and WizardPageConfirmEventArgs, which no package
// registry serves; only what QuadDraw's CalibrationWizard uses. Enter is raised by the WizardControl
// each time the page becomes current (not when focus moves inside the page); Commit is raised by
// Next, and setting Cancel keeps the page.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AeroWizard
{
    public class WizardPage : Control
    {
        private bool allowNext = true;
        private bool becomingCurrent;

        internal WizardControl Wizard { get; set; }

        /// <summary>Enables the Next/Finish button while this page is shown.</summary>
        public bool AllowNext
        {
            get { return allowNext; }
            set { allowNext = value; Wizard?.UpdatePage(this); }
        }

        public bool IsFinishPage { get; set; }

        public event EventHandler<WizardPageConfirmEventArgs> Commit;

        internal void RaiseCommit(WizardPageConfirmEventArgs e)
        {
            Commit?.Invoke(this, e);
        }

        internal void RaiseEnter()
        {
            becomingCurrent = true;
            try { OnEnter(EventArgs.Empty); }
            finally { becomingCurrent = false; }
        }

        protected override void OnEnter(EventArgs e)
        {
            if (becomingCurrent) base.OnEnter(e);
        }
    }

    /// <summary>Commit's arguments: Cancel keeps the wizard on the page.</summary>
    public class WizardPageConfirmEventArgs : CancelEventArgs
    {
    }
}
