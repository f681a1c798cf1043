/*
 * Acts as the Windows Forms application context, with a TestForm as its main form. It keeps static
 * references to the secondary forms so any code can reach them through QDView's static members.
 * The setters for the debug, reins, settings and port-label forms attach close handlers that set
 * the reference back to null, so callers can test for null to know whether a form is open. Static
 * display methods send text and refresh requests to whichever forms exist, serialised by
 * DisplayLock. The test form's Load and FormClosing events start and stop QMController, and Focus
 * tracks which of the debug and test forms is active.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;

namespace QuadDraw
{
    public class QDView : ApplicationContext
    {
        private static QDView view = null;
        /// <summary>
        /// Starts as None. The Focus getter treats every value other than DebugForm as the test
        /// form, and frmTest_FormClosed resets it to None.
        /// </summary>
        private static FormType focusWindow = FormType.None;
        protected static TestForm frmTest = null;
        protected static TestControlForm frmTestControl = null;
        protected static ResultsForm frmResults = null;
        protected static DebugForm frmDebug = null;
        protected static Settings frmSettings = null;
        protected static QuadDrawReins frmQuadDrawReins = null;
        protected static PortLabelDialog dlgPortLabel = null;
        public static QDView View { get { return view; } }
        public enum FormType { TestForm, DebugForm, Settings, QuadDrawReins, ResultsForm, PortLabelForm,None};
        /// <summary>
        /// Each initializer boxes its own int, so these five lock objects are distinct. They are
        /// public so code outside this class can take the same lock as the matching setter.
        /// </summary>
        public static object DebugFormLock = 0;
        public static object QuadDrawReinsLock = 0;
        public static object ResultsFormLock = 0;
        public static object SettingsLock = 0;
        public static object PortLabelLock = 0;
        private static Object LoggerLock = new Object();
        /// <summary>
        /// Held by DisplayResults, DisplayWatchData, DisplayAutoData, DisplayErrorCode and
        /// DisplayPort4Source so that their calls into the forms do not interleave.
        /// </summary>
        private static Object DisplayLock = new Object();

        /// <summary>
        /// The base call constructs the TestForm before this body runs, so View does not yet refer
        /// to this instance while TestForm's constructor executes. The results and test-control
        /// forms are created but not shown here. The reins form goes through its setter so its
        /// handlers are attached, while the debug, settings and port-label forms stay null until
        /// assigned.
        /// </summary>
        public QDView() : base(new TestForm())
        {
            view = this;
            FrmTest = (TestForm)MainForm;
            FrmResults = new ResultsForm();
            FrmTestControl = new TestControlForm();
            FrmReins = new QuadDrawReins();

            // FrmTest's setter attaches no handlers, so the test form's events are wired here.
            // Load starts QMController, FormClosing stops it and FormClosed closes the secondary
            // forms.
            FrmTest.FormClosed += new FormClosedEventHandler(frmTest_FormClosed);
            FrmTest.FormClosing += new FormClosingEventHandler(frmTest_FormClosing);
            FrmTest.Load += new EventHandler(frmTest_Load);
            FrmTest.Activated += new EventHandler(frmTest_GotFocus);
        }

        public static TestForm FrmTest
        {
            get
            {
                return frmTest;
            }
            set
            {
                frmTest = value;
            }
        }

        public static TestControlForm FrmTestControl
        {
            get
            {
                return frmTestControl;
            }
            set
            {
                frmTestControl = value;
            }
        }

        public static ResultsForm FrmResults
        {
            get
            {
                return frmResults;
            }
            set
            {
                lock (ResultsFormLock)
                {
                    frmResults = value;
                }
            }
        }

        public static QuadDrawReins FrmReins
        {
            get
            {
                return frmQuadDrawReins;
            }
            set
            {
                // The handlers are attached to the assigned form inside the lock. When that form
                // closes they clear frmQuadDrawReins again, which ShowReinsOutput then reads as
                // output being off.
                lock (QuadDrawReinsLock)
                {
                    frmQuadDrawReins = value;
                    frmQuadDrawReins.FormClosed += new FormClosedEventHandler(frmQuadDrawReins_FormClosed);
                    frmQuadDrawReins.FormClosing += new FormClosingEventHandler(frmQuadDrawReins_FormClosing);
                    frmQuadDrawReins.Activated += new EventHandler(frmQuadDrawReins_GotFocus);
                    frmQuadDrawReins.Deactivate += new EventHandler(frmQuadDrawReins_LostFocus);
                }
            }
        }

        public static DebugForm FrmDebug
        {
            get
            {
                return frmDebug;
            }
            set
            {
                lock (DebugFormLock)
                {
                    frmDebug = value;
                    frmDebug.FormClosed += new FormClosedEventHandler(frmDebug_FormClosed);
                    frmDebug.FormClosing += new FormClosingEventHandler(frmDebug_FormClosing);
                    frmDebug.Activated += new EventHandler(frmDebug_GotFocus);
                    frmDebug.Deactivate += new EventHandler(frmDebug_LostFocus);
                }
            }
        }

        public static Settings FrmSettings
        {
            get
            {
                return frmSettings;
            }
            set
            {
                lock (SettingsLock)
                {
                    frmSettings = value;
                    frmSettings.FormClosed += new FormClosedEventHandler(frmSettings_FormClosed);
                    frmSettings.FormClosing += new FormClosingEventHandler(frmSettings_FormClosing);
                }
            }
        }

        public static PortLabelDialog DlgPortLabel
        {
            get
            {
                return dlgPortLabel;
            }
            set
            {
                lock (PortLabelLock)
                {
                    dlgPortLabel = value;
                    dlgPortLabel.FormClosed += new FormClosedEventHandler(dlgPortLabel_FormClosed);
                    dlgPortLabel.FormClosing += new FormClosingEventHandler(dlgPortLabel_FormClosing);
                }
            }
        }

        /// <summary>
        /// The returned task completes only after the dialog closes: the FormClosing and FormClosed
        /// handlers set dlgPortLabel to null, which ends the 100 ms polling loop. If a dialog is
        /// already open it is reused, and portNum is then ignored. Awaiting Task.Delay instead of
        /// blocking returns control to the caller between checks.
        /// </summary>
        public static async Task ShowPortLabelDialog(UInt16 portNum)
        {
            if (DlgPortLabel == null)
            {
                DlgPortLabel = new PortLabelDialog(portNum);
            }
            DlgPortLabel.Show();
            DlgPortLabel.Focus();

            while (DlgPortLabel != null)
            {
                await Task.Delay(100);
            }
        }

        public static bool ShowReinsOutput()
        {
            // Returns false when the reins form is closed; the null check short-circuits before
            // ShowReinsOutputChecked is called.
            return FrmReins != null && FrmReins.ShowReinsOutputChecked();
        }

        public static PDForm Focus
        {
            get
            {
                // Only the debug form can take precedence over the test form here. A focusWindow
                // of QuadDrawReins, ResultsForm or None still returns the test form, and null is
                // returned when the test form is gone or disposing.
                try
                {
                    if (focusWindow == FormType.DebugForm && FrmDebug != null && !FrmDebug.IsDisposed && !FrmDebug.Disposing) return FrmDebug;
                    else if (FrmTest != null && !FrmTest.IsDisposed && !FrmTest.Disposing) return FrmTest;
                    else return null;
                }
                catch (Exception e1)
                {
                    DisplayException(e1);
                    throw;
                }
            }
            set
            {
                // Maps the form's typeForm() name onto FormType, and any unrecognised name,
                // including the test form's, becomes TestForm. For example, a form reporting
                // "DebugForm" makes the getter return FrmDebug for as long as that form is alive.
                switch (value.typeForm())
                {
                    case "DebugForm":
                        focusWindow = FormType.DebugForm;
                        break;
                    case "QuadDrawReins":
                        focusWindow = FormType.QuadDrawReins;
                        break;
                    case "ResultsForm":
                        focusWindow = FormType.ResultsForm;
                        break;
                    default:
                        focusWindow = FormType.TestForm;
                        break;
                }
            }
        }

        public static void DisplayResults(string result = "", bool debugOnly = false, bool quadrawreins = false, bool isFailure = false)
        {
            try
            {
                lock (DisplayLock)
                {
                    // Routing example: with debugOnly true and Verbose and Prolix unchecked, text
                    // goes only to the debug form, unless this is a reins message and the reins
                    // form is visible with its output enabled. Messages logged from the first two
                    // branches are never marked as failures; isFailure is used only by the normal
                    // branch.
                    if (debugOnly)
                    {
                        if (FrmDebug != null) FrmDebug.Marshal("AddItemToListBox", result);
                        if ((quadrawreins && ShowReinsOutput() && FrmReins?.Visible == true) || FrmResults.Verbose.Checked || FrmResults.Prolix.Checked)
                        {
                            if (FrmResults != null) FrmResults.Marshal("AddItemToListBox", result);
                            Logger.LogResult(result, false);
                        }
                    }
                    else if (quadrawreins)
                    {
                        // Reins messages reach the results list and the log only when the reins
                        // form is visible with output enabled or Verbose is checked. They always
                        // go to an open debug form.
                        if ((ShowReinsOutput() && FrmReins?.Visible == true) || FrmResults.Verbose.Checked)
                        {
                            FrmResults.Marshal("AddItemToListBox", result);
                            Logger.LogResult(result, false);
                        }
                        if (FrmDebug != null) FrmDebug.Marshal("AddItemToListBox", result);
                    }
                    else   // Normal display - test results and debug
                    {
                        // Without a FrmResults, neither log nor display the message
                        if (FrmResults != null)
                        {
                            // first, log it in the Logger file
                            Logger.LogResult(result, isFailure);
                            // The results form gets every normal message, and the debug form
                            // mirrors it when open.
                            FrmResults.Marshal("AddItemToListBox", result);
                            if (FrmDebug != null)
                            {
                                FrmDebug.Marshal("AddItemToListBox", result);
                            }
                        }
                       
                    }

                }
            }
            catch (System.ObjectDisposedException)
            {
                // A form disposed during shutdown can throw here; the message is dropped rather
                // than propagated.
                System.Console.WriteLine("PDView :: Display Results :: Object Disposed Exception");
            }	// just ignore it
            catch (Exception e1)
            {
                System.Console.WriteLine("PDView :: Display Results :: Exception");
                // Other failures are shown to the user and then rethrown to the caller.
                DisplayException(e1);
                throw;
            }
        }

        public static void DisplayWatchData()
        {
            lock (DisplayLock)
            {
                if (FrmTest != null) FrmTest.Marshal("DisplayWatchData", "");
            }
        }


        public static void DisplayAutoData(UInt16? qmNum = null)
        {
            // Nothing is displayed unless qmNum is given and QMController returns a unit for it;
            // the number is passed to the form as text.
            if (qmNum.HasValue && QMController.GetQuadraMAX(qmNum.Value) != null)
            {
                lock (DisplayLock)
                {
                    if (FrmTest != null) FrmTest.Marshal("DisplayAutoData", qmNum.ToString());
                }
            }
            else
            {
                Console.WriteLine("ERROR: DisplayAutoData called without a valid qmNum");
            }
        }

        public static void DisplayErrorCode(string message)
        {
            lock (DisplayLock)
            {
                if (FrmTest != null) { FrmTest.Marshal("DisplayErrorCode", message); }
            }
        }

        public static void DisplayPort4Source()
        {
            lock (DisplayLock)
            {
                // Skipped when the reins form is closed or its output option is off.
                if (ShowReinsOutput()) { FrmReins?.Marshal("DisplayPort4Source", ""); }
            }
        }

        public static void DisplayException(Exception e)
        {
            // Reports the exception under the module name "Internal".
            DisplayException("Internal", e);
        }


        public static void DisplayException(String Name, Exception e)
        {
            try
            {
                String qmDebug = "";
                // Builds one line per controller, holding the serial number, hardware revision and
                // the system and P1 firmware versions. A missing value is written as empty text.
                foreach (var qm in QMController.AllQMs())
                {
                    qmDebug += qm.SerialNumber.ToString() + " HWRev:" + (qm.SysInfo.HardwareVersion == null ? "" : qm.SysInfo.HardwareVersion) +
                        " FWST:" + (qm.SysInfo.SystemFirmware == null ? "" : qm.SysInfo.SystemFirmware.ToVersionString()) +
                        " FWCCG1:" + (qm.SysInfo.P1Firmware == null ? "" : qm.SysInfo.P1Firmware.ToVersionString()) + "\n";
                }

                // Pull the version # from our executing Assembly
                String version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Pull the machine name to correlate with UserIDName
                string sMachineName = string.Empty;
                sMachineName = Dns.GetHostName();
                // Fetch our public IP, which will be loaded, but truncated at 45 characters.
                // This can throw exceptions if Internet is not connected.
                String sipaddress = "";
                try
                {
                    String url = Settings.Default.IPLookupURL;
                    WebRequest req = WebRequest.Create(url);
                    // The 3-second limit keeps an unreachable lookup service from holding up the
                    // report for long. Any failure in this block leaves sipaddress empty, and the
                    // report continues.
                    req.Timeout = 3000;
                    using WebResponse resp = req.GetResponse();
                    using StreamReader sr = new StreamReader(resp.GetResponseStream());
                    String ipaddress = sr.ReadToEnd().Trim();
                    // Keeps only the text before the first '<', so a response such as "abc<br>"
                    // yields "abc".
                    sipaddress = ipaddress.Split('<')[0];
                    if (sipaddress.Length > 45) sipaddress = sipaddress.Substring(0, 45);
                }
                catch (System.Exception) { };

                // e.TargetSite can be null for some exceptions; the method name is then left blank.
                // A log that cannot be written still leaves the message box to show the error.
                try { Logger.LogException(e.Message, e.ToString(), e.Source, e.LineNumber(), e.StackTrace, Name, e.TargetSite?.Name,qmDebug,version,sipaddress,sMachineName); }
                catch (System.Exception) { };
                // An exception from the controller loop or the host-name lookup goes straight to
                // the outer catch, so no message box appears. That catch swallows everything, so
                // this method never throws to DisplayResults, Focus or its other callers.
                string exceptionString = "Exception: " + e.Message + Environment.NewLine + "Module: " + Name + Environment.NewLine + "Method: " + e.TargetSite?.Name;
                MessageBox.Show(exceptionString, "Unexpected Exception", MessageBoxButtons.OK);
            }
            catch (Exception)
            {

            }
        }

        private static void frmDebug_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Both the closing and closed handlers clear the field, so it is already null by the
            // time FormClosed runs; focus falls back to the test form.
            lock (DebugFormLock)
            {
                frmDebug = null;
                Focus = FrmTest;
            }
        }

        /// <summary>
        /// Runs before FormClosed, so the debug form stops receiving DisplayResults output as soon
        /// as closing starts.
        /// </summary>
        private static void frmDebug_FormClosing(object sender, FormClosingEventArgs e)
        {
            lock (DebugFormLock)
            {
                frmDebug = null;
                Focus = FrmTest;
            }

        }
        private static void frmDebug_GotFocus(object sender, EventArgs e)
        {
            Focus = FrmDebug;
        }

        /// <summary>
        /// Deactivating the debug form hands focus back to the test form, so the debug form counts
        /// as Focus only while it is active.
        /// </summary>
        private static void frmDebug_LostFocus(object sender, EventArgs e)
        {
            Focus = FrmTest;
        }

        private static void frmQuadDrawReins_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (QuadDrawReinsLock)
            {
                frmQuadDrawReins = null;
                Focus = FrmTest;
            }
        }

        private static void frmQuadDrawReins_FormClosing(object sender, FormClosingEventArgs e)
        {
            lock (QuadDrawReinsLock)
            {
                frmQuadDrawReins = null;
                Focus = FrmTest;
            }

        }

        /// <summary>
        /// Empty, so activating the reins form leaves focusWindow unchanged.
        /// </summary>
        private static void frmQuadDrawReins_GotFocus(object sender, EventArgs e)
        {
        }

        private static void frmQuadDrawReins_LostFocus(object sender, EventArgs e)
        {
        }

        private static void frmSettings_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (SettingsLock)
            {
                frmSettings = null;
            }
        }

        private static void frmSettings_FormClosing(object sender, FormClosingEventArgs e)
        {
            lock (SettingsLock)
            {
                frmSettings = null;
            }
        }

        /// <summary>
        /// Clearing dlgPortLabel here is what lets the waiting loop in ShowPortLabelDialog finish.
        /// </summary>
        private static void dlgPortLabel_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (SettingsLock)
            {
                dlgPortLabel = null;
                Focus = FrmTest;
            }
        }

        private static void dlgPortLabel_FormClosing(object sender, FormClosingEventArgs e)
        {
            lock (SettingsLock)
            {
                dlgPortLabel = null;
                Focus = FrmTest;
            }
        }

        /// <summary>
        /// Closes the debug, reins and settings forms, but not the results, test-control or
        /// port-label forms. Afterwards the Focus getter returns null.
        /// </summary>
        private static void frmTest_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (frmDebug != null) frmDebug.Close();
            if (frmQuadDrawReins != null) frmQuadDrawReins.Close();
            if (frmSettings != null) frmSettings.Close();
            frmTest = null;
            focusWindow = FormType.None;
        }

        private static void frmTest_GotFocus(object sender, EventArgs e)
        {
            Focus = frmTest;
        }

        private static void frmTest_Load(object sender, EventArgs e)
        {
            // Controllers are initialised when the test form first loads, not when QDView is
            // constructed.
            QMController.InitializeClass();
        }

        private static void frmTest_FormClosing(object sender, FormClosingEventArgs e)
        {
            // FormClosing fires before FormClosed, so QMController shuts down while the secondary
            // forms are still open.
            QMController.Shutdown();
        }
    }
}
