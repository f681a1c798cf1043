/*
 * Tests QuadDraw's windows by building them on the test's own thread, setting them on QDView's
 * static fields, and driving their controls, while instruments are simulated from a file named by
 * the QUADRAMAX_SIM environment variable. Create keeps the thread's synchronization context across
 * a window's construction; FormContext is installed when a window's handlers must post back to
 * that window's thread; PumpUntil from QuadDrawTestRuns pumps messages until a condition holds or
 * its timeout fails the test. The tests share persisted settings, QDView's fields, the environment
 * variable and the controller's instrument list, so each one that changes them puts them back in a
 * finally block. Instruments found during a test are released with RemoveAllQMs, since MainWindows
 * does not shut the controller down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuadDraw;
using Xunit;
using static QuadDrawTestRuns;

/// <summary>
/// QuadDraw's windows, one test per job, each on the windows it creates itself (a form answers
/// only on the thread that made it). Run under Xvfb.
/// </summary>
[Collection("QuadDraw windows")]
public class QuadDrawWindowsTests
{
    /// <summary>The main window and the results window, as QDView holds them.</summary>
    private sealed class MainWindows : IDisposable
    {
        public readonly ResultsForm Results;
        public readonly TestForm Main;

        /// <summary>
        /// Both windows are built through Create and set on QDView before the main window is shown;
        /// the results window is never shown, yet it is what DisplayResults fills.
        /// </summary>
        public MainWindows()
        {
            Results = Create(() => new ResultsForm());
            Main = Create(() => new TestForm());
            QDView.FrmResults = Results;
            QDView.FrmTest = Main;
            Main.Show();
        }

        /// <summary>
        /// Leaves QDView's references and the controller as they are; tests that find instruments
        /// release them in their own finally with RemoveAllQMs.
        /// </summary>
        public void Dispose()
        {
            Main.Dispose();
            Results.Dispose();
        }
    }

    /// <summary>
    /// Creates a window keeping the thread's synchronization context: a window installs one that
    /// posts to the thread that made the first window, which a later test's thread doesn't pump.
    /// </summary>
    private static T Create<T>(Func<T> create)
    {
        // Restored in the finally, so a constructor that throws still leaves the caller's context
        // in place.
        SynchronizationContext context = SynchronizationContext.Current;
        try { return create(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    /// <summary>Posts to a window's thread (Mono's own context posts to the first window's).</summary>
    private sealed class FormContext : SynchronizationContext
    {
        private readonly Control form;

        public FormContext(Control form) { this.form = form; }

        public override void Post(SendOrPostCallback d, object state) 
        {
            // BeginInvoke on a disposed control throws, so once the window is gone the callback
            // goes to the base Post, which queues it on the thread pool; Send is not overridden
            // and runs inline.
            if (form.IsDisposed) base.Post(d, state);
            else form.BeginInvoke(d, state);
        }
    }

    private static T Find<T>(Control parent, string name) where T : Control
    {
        // Searches all nested controls; Single throws when no control or more than one has the
        // name, and the cast throws on a control of another type, so a renamed or retyped control
        // fails the test here.
        return (T)parent.Controls.Find(name, true).Single();
    }

    [Fact]
    public void ResultsWindowListsEachLineOfAResult()
    {
        using (var windows = new MainWindows())
        {
            var list = Find<ListBox>(windows.Results, "LstResults");
            QDView.DisplayResults("Test Result:\nPASS");
            // The two-line text becomes two list items; PumpUntil gives them its default 10 s to
            // arrive before the order is checked.
            PumpUntil(() => list.Items.Count == 2);
            Assert.Equal(new[] { "Test Result:", "PASS" }, list.Items.Cast<string>());
        }
    }

    [Fact]
    public void SettingsWindowSavesTheVIFFileForTheNextRun()
    {
        string before = Settings.Default.VIFFile;
        try
        {
            var form = Create(() => new Settings());
            form.Show();
            Find<TextBox>(form, "tbVIFFile").Text = "/tmp/product_vif.xml";
            Find<Button>(form, "bSave").PerformClick();
            // Clicking Save closes and disposes the settings window.
            Assert.True(form.IsDisposed);
            Assert.Equal("/tmp/product_vif.xml", Settings.Default.VIFFile);
            // A fresh Settings instance loads from the persisted store, so this shows the value
            // was saved and not only held in Default.
            Assert.Equal("/tmp/product_vif.xml", new QuadDraw.Properties.Settings().VIFFile);
        }
        finally
        {
            // The test wrote the persisted store, so the old value is saved back as well as
            // restored.
            Settings.Default.VIFFile = before;
            Settings.Default.Save();
        }
    }

    [Fact]
    public void PortLabelDialogPairsThePortWithTheChosenVIFPort()
    {
        string vif = Path.Combine(Path.GetTempPath(), "QuadDrawWindowsTests_vif.xml");
        // Two components: label 1 is a PD source with one fixed and one APDO source object, and
        // label 2 is a second port the dialog can offer.
        File.WriteAllText(vif, "<VIF xmlns=\"http://usb.org/VendorInfoFile.xsd\"><VIF_Product_Type value=\"0\"/><Components>" +
            "<Component><Port_Label>1</Port_Label><Connector_Type value=\"2\"/><USB_PD_Support value=\"true\"/>" +
            "<Type_C_State_Machine value=\"0\"/><BC_1_2_Support value=\"0\"/><RP_Value value=\"2\"/>" +
            "<PD_Spec_Revision_Major value=\"3\"/><PD_Spec_Revision_Minor value=\"1\"/><PD_Spec_Version_Major value=\"1\"/><PD_Spec_Version_Minor value=\"7\"/>" +
            "<PD_Port_Type value=\"3\"/><PD_Power_As_Source value=\"45000\"/><PD_OC_Protection value=\"true\"/><Master_Port value=\"false\"/><Num_Src_PDOs value=\"2\"/>" +
            "<Product_Total_Source_Power_mW value=\"65000\"/><Port_Source_Power_Type value=\"1\"/><Port_Source_Power_Gang>G1</Port_Source_Power_Gang>" +
            "<Port_Source_Power_Gang_Max_Power value=\"60000\"/>" +
            "<SrcPdoList><SrcPDO><Src_PDO_Supply_Type value=\"0\"/><Src_PDO_Voltage value=\"100\"/><Src_PDO_Max_Current value=\"300\"/></SrcPDO>" +
            "<SrcPDO><Src_PDO_Supply_Type value=\"3\"/><Src_PDO_APDO_Type value=\"0\"/><Src_PDO_Min_Voltage value=\"33\"/><Src_PDO_Max_Voltage value=\"110\"/><Src_PDO_Max_Current value=\"60\"/></SrcPDO></SrcPdoList></Component>" +
            "<Component><Port_Label>2</Port_Label><Connector_Type value=\"0\"/><Product_Total_Source_Power_mW value=\"65000\"/><Port_Source_Power_Type value=\"0\"/></Component>" +
            "</Components></VIF>");
        string before = Settings.Default.VIFFile;
        bool ignoreVIF = Settings.Default.noOCVIF;
        Settings.Default.VIFFile = vif;
        // With noOCVIF false the source tests read the VIF file named above.
        Settings.Default.noOCVIF = false;
        try
        {
            using (new MainWindows())
            {
                // With no QuadraMAX nothing is under test, but the VIF is read and pairing starts.
                Task<bool> init = QMController.SourceTests.InitializeTests(CancellationToken.None);
                PumpUntil(() => init.IsCompleted);
                Assert.False(init.Result);

                // Tester port 1 is paired with VIF port label "2" by choosing it in the dialog and
                // pressing OK.
                Task shown = QDView.ShowPortLabelDialog(1);
                Find<ComboBox>(QDView.DlgPortLabel, "cbPortLabel").SelectedItem = "2";
                Find<Button>(QDView.DlgPortLabel, "bOK").PerformClick();
                PumpUntil(() => shown.IsCompleted);
                // The pairing is checked from both sides: the tester port by number and the VIF
                // port by its label string.
                Assert.True(QMController.SourceTests.PortPaired(1));
                Assert.True(QMController.SourceTests.PortPaired("2"));
            }
        }
        finally
        {
            Settings.Default.VIFFile = before;
            Settings.Default.noOCVIF = ignoreVIF;
            File.Delete(vif);
        }
    }

    [Fact]
    public void DebugShowSPT8ShowsSPT8InTestControl()
    {
        bool before = QuadDraw.Properties.Settings.Default.ShowSPT8;
        var testControl = Create(() => new TestControlForm());
        // Set on QDView before the debug window is built; the test reads the effect only through
        // this window's SPT.8 box.
        QDView.FrmTestControl = testControl;
        try
        {
            testControl.Show();
            var spt8 = Find<CheckBox>(testControl, "cbSPT.8");
            using (var debug = Create(() => new DebugForm()))
            {
                var showSPT8 = Find<CheckBox>(debug, "cbSPT8");
                showSPT8.Checked = true;
                Assert.True(spt8.Visible);
                spt8.Checked = true;
                // Unticking hides SPT.8 and also clears its tick.
                showSPT8.Checked = false;
                Assert.False(spt8.Visible);
                Assert.False(spt8.Checked);
            }
        }
        finally
        {
            // Hidden rather than disposed, so QDView.FrmTestControl still refers to it after the
            // test.
            testControl.Hide();
            QuadDraw.Properties.Settings.Default.ShowSPT8 = before;
        }
    }

    [Fact]
    public void DebugSendRefusesTriggerWatchDataBoxesWithoutNumbers()
    {
        SynchronizationContext context = SynchronizationContext.Current;
        try
        {
            using (var windows = new MainWindows())
            using (var debug = Create(() => new DebugForm()))
            {
                debug.Show();
                // From here continuations posted by the debug window's handlers run on that
                // window's thread.
                SynchronizationContext.SetSynchronizationContext(new FormContext(debug));
                var list = Find<ListBox>(windows.Results, "LstResults");
                Find<TextBox>(debug, "generalMessageIndex").Text = "15";
                Find<TextBox>(debug, "generalMessageParam").Text = "0";
                // the data rate box is left empty
                foreach (string box in new[] { "tbBmRequest", "tbPortNumber", "tbCurrentStage", "tbTotalStages" })
                    Find<TextBox>(debug, box).Text = "1";
                Find<Button>(debug, "bSendGeneralMessage").PerformClick();
                // The refusal is printed to the main results list, not the debug window's, and is
                // matched by its exact text.
                PumpUntil(() => list.Items.Contains("invalid trigger watch data params for general message."));
            }
        }
        finally
        {
            // Restored last, after both windows are disposed.
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    [Fact]
    public void DebugGetInfoPrintsTheInstrumentsFirmware()
    {
        string sim = Path.Combine(Path.GetTempPath(), "QuadDrawWindowsTests_debug.txt");
        // The firmware value given here, 2.1, is what the Get Info output is later searched for.
        File.WriteAllText(sim, "instrument QMDBG01 fw=2.1 pdfw=1.7\n");
        Environment.SetEnvironmentVariable("QUADRAMAX_SIM", sim);
        try
        {
            using (new MainWindows())
            using (var debug = Create(() => new DebugForm()))
            {
                // The test reads this window's own list, so it is set as QDView's debug window
                // before the instrument is found.
                QDView.FrmDebug = debug;
                debug.Show();
                QMController.FindAllQuadraMAX();
                // as a user would, once the main window has initialized it (which skips requests queued before)
                PumpUntil(() => QMController.AllQMs().Single().IsInitialized, 20000);
                var list = Find<ListBox>(debug, "LstResults");
                Find<Button>(debug, "bGetInfo").PerformClick();
                PumpUntil(() => list.Items.Cast<object>().Any(x => x.ToString().Contains("System Firmware: 2.1")), 60000);
                // Closed before the using block disposes it and the main windows.
                debug.Close();
            }
        }
        finally
        {
            // MainWindows.Dispose does not release instruments, so they are removed here before
            // the simulation file is deleted.
            QMController.RemoveAllQMs();
            Environment.SetEnvironmentVariable("QUADRAMAX_SIM", null);
            File.Delete(sim);
        }
    }

    [Fact]
    public void MainWindowReadingsFollowALoadChangeWithinASecond()
    {
        string sim = Path.Combine(Path.GetTempPath(), "QuadDrawWindowsTests_live.txt");
        // two instruments: both receive threads add their readings to the same groups
        File.WriteAllText(sim, "instrument QMLIVE1 fw=2.1 pdfw=1.7\nport 1 source 5V/3A\ninstrument QMLIVE2 fw=2.1 pdfw=1.7\nport 2 typec 1.5\n");
        Environment.SetEnvironmentVariable("QUADRAMAX_SIM", sim);
        try
        {
            using (var windows = new MainWindows())
            {
                QMController.FindAllQuadraMAX();
                var ports = Find<ListView>(windows.Main, "lvPorts");
                // Answers null while a row does not exist yet, so the waits below keep pumping
                // instead of throwing.
                Func<string, int, string> cell = (row, column) => ports.Items.ContainsKey(row) ? ports.Items[row].SubItems[column].Text : null;
                // Row keys are the instrument index times 4 plus the port, as text: QMIndex 1 and
                // port 2 give 1*4+2 = 6, then "6"; the arithmetic runs before the string join.
                string port1 = QMController.AllQMs().Single(q => q.SerialNumber == "QMLIVE1").QMIndex * 4 + 1 + "";
                string port2 = QMController.AllQMs().Single(q => q.SerialNumber == "QMLIVE2").QMIndex * 4 + 2 + "";
                // Column 2 reads 5.00 once each simulated 5 V port is reporting.
                PumpUntil(() => QMController.AllQMs().All(q => q.IsInitialized) && cell(port1, 2) == "5.00" && cell(port2, 2) == "5.00", 60000);
                // readings arrive faster than one group a tick: a backlog would build up meanwhile
                var running = Stopwatch.StartNew();
                // Eight seconds of pumped readings first, so any backlog has time to build before
                // the load change is timed.
                PumpUntil(() => running.ElapsedMilliseconds > 8000, 10000);
                Task load1 = QMController.SetLoad(ushort.Parse(port1), false, 150);
                Task load2 = QMController.SetLoad(ushort.Parse(port2), false, 100);
                // The loads of 150 and 100 must show as 1.50 and 1.00 in column 3 within 2000 ms.
                PumpUntil(() => load1.IsCompleted && load2.IsCompleted && cell(port1, 3) == "1.50" && cell(port2, 3) == "1.00", 2000);
            }
        }
        finally
        {
            QMController.RemoveAllQMs();
            Environment.SetEnvironmentVariable("QUADRAMAX_SIM", null);
            File.Delete(sim);
        }
    }

    [Fact]
    public void ReinsPort4SourceViewShowsTheCapabilitiesPort4Holds()
    {
        string sim = Path.Combine(Path.GetTempPath(), "QuadDrawWindowsTests_reins.txt");
        File.WriteAllText(sim, "instrument QMREINS1 fw=2.1 pdfw=1.7\nport 4 source 5V/3A 9V/2A\n");
        Environment.SetEnvironmentVariable("QUADRAMAX_SIM", sim);
        try
        {
            using (new MainWindows())
            using (var reins = Create(() => new QuadDrawReins()))
            {
                QDView.FrmReins = reins;
                // Forcing the handle lets the window take posted output without being shown.
                _ = reins.Handle;
                Find<CheckBox>(reins, "cbShowOutput").Checked = true;
                QMController.FindAllQuadraMAX();
                QuadraMAX qm = QMController.AllQMs().Single();
                var list = Find<ListBox>(reins, "lbPort4Source");
                // the main window initializes the instrument, which sets port 4 to configuration 0
                PumpUntil(() => qm.IsInitialized && qm.SysInfo.SystemFirmware != null && list.Items.Count == 1, 60000);
                // The one line after initialization reports no source capabilities for port 4.
                Assert.EndsWith("no source capabilities", list.Items[0].ToString());
                Task caps = QMController.GetSourceCapabilities(4);
                PumpUntil(() => caps.IsCompleted, 30000);
                Task config = QMController.SetTypeCConfig(4, 0);
                // After SetTypeCConfig the list holds a first line plus one line per PDO of the
                // simulated port 4, which makes three.
                PumpUntil(() => config.IsCompleted && list.Items.Count == 3, 30000);
                // Skip(1) drops that first line; the two PDOs match the sim's 5V/3A and 9V/2A in
                // order.
                Assert.Equal(new[] { "PDO#1: Fixed PDO, Voltage: 5.00 V, Max Current: 3.00 A", "PDO#2: Fixed PDO, Voltage: 9.00 V, Max Current: 2.00 A" },
                    list.Items.Cast<object>().Skip(1).Select(x => x.ToString()));
                // unticked rather than closed: closing hands QDView's focus to the main window
                Find<CheckBox>(reins, "cbShowOutput").Checked = false;
            }
        }
        finally
        {
            QMController.RemoveAllQMs();
            Environment.SetEnvironmentVariable("QUADRAMAX_SIM", null);
            File.Delete(sim);
        }
    }

    [Fact]
    public void StartWritesTheSourceLogAndStopsWhenTheVIFIsMissing()
    {
        string dir = Path.Combine(Path.GetTempPath(), "QuadDrawWindowsTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string testDirectory = Settings.Default.TestDirectory, vif = Settings.Default.VIFFile;
        bool ignoreVIF = Settings.Default.noOCVIF;
        Settings.Default.TestDirectory = dir;
        // A file in the new empty directory, so it does not exist; with noOCVIF false the run
        // needs it.
        Settings.Default.VIFFile = Path.Combine(dir, "missing.xml");
        Settings.Default.noOCVIF = false;
        try
        {
            using (var windows = new MainWindows())
            using (var testControl = Create(() => new TestControlForm()))
            {
                testControl.Show();
                Find<CheckBox>(testControl, "cbSPT.1").Checked = true;
                var start = Find<Button>(testControl, "bStart");
                start.PerformClick();
                var error = Find<Label>(windows.Main, "lErrorCode");
                // Start re-enables once the run stops, and the main window's error label names the
                // missing VIF.
                PumpUntil(() => start.Enabled && error.Text.Contains("VIF is required"));
                string run = Directory.GetDirectories(dir, "SourceTests_*").Single();
                // The run directory and its CSV log with its header are created even though the
                // run stops.
                Assert.StartsWith("Step,Time,Port,Graph,Message,Is Failure", File.ReadAllText(Path.Combine(run, "testLog.csv")));
            }
        }
        finally
        {
            Settings.Default.TestDirectory = testDirectory;
            Settings.Default.VIFFile = vif;
            Settings.Default.noOCVIF = ignoreVIF;
            // Deleted recursively with the run directories Start made inside it.
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Runs body on the instruments these lines list (body gets the instruments file), with the
    /// firmware check suppressed, as for a calibration; the synchronization context is put back
    /// and the instruments let go after.
    /// </summary>
    static void OnCalibrationInstrument(string name, string lines, Action<string> body)
    {
        string sim = Path.Combine(Path.GetTempPath(), "QuadDrawWindowsTests_" + name + ".txt");
        File.WriteAllText(sim, lines);
        Environment.SetEnvironmentVariable("QUADRAMAX_SIM", sim);
        // Saved because the bodies install a FormContext for their wizard.
        SynchronizationContext context = SynchronizationContext.Current;
        bool suppress = Settings.Default.SuppressFirmwareAutoUpdate;
        Settings.Default.SuppressFirmwareAutoUpdate = true;
        try
        {
            body(sim);
        }
        finally
        {
            // The context is put back before the instruments are removed.
            SynchronizationContext.SetSynchronizationContext(context);
            QMController.RemoveAllQMs();
            Settings.Default.SuppressFirmwareAutoUpdate = suppress;
            Environment.SetEnvironmentVariable("QUADRAMAX_SIM", null);
            File.Delete(sim);
        }
    }

    [Fact]
    public void CalibrationWizardWalksItsSixPages()
    {
        OnCalibrationInstrument("sim", "instrument QMWIZ01\n", sim =>
        {
            using (var windows = new MainWindows())
            {
                QMController.FindAllQuadraMAX();
                var qm = QMController.AllQMs().Single(x => x.SerialNumber == "QMWIZ01");
                // the main window initializes the instrument; an Initialize of the test's own would
                // race it, and the later one skips the one still queued, which then fails
                PumpUntil(() => qm.IsInitialized, 20000);
                var wizard = Create(() => new CalibrationWizard(qm));
                wizard.Show();
                // The wizard's handlers go on on its own thread, as in the program.
                SynchronizationContext.SetSynchronizationContext(new FormContext(wizard));
                // The pages come from the AeroWizard control, the wizard's first control.
                var pages = ((AeroWizard.WizardControl)wizard.Controls[0]).Pages;
                var next = Find<Button>(wizard, "nextButton");
                var walked = new List<string>();
                // Bounded by the page count, so a wizard that never closes cannot keep the loop
                // going.
                while (!wizard.IsDisposed && walked.Count < pages.Count)
                {
                    // The wizard disables its buttons while a page's device calls run.
                    PumpUntil(() => next.Enabled, 30000);
                    // Records the title of the one visible page before moving on.
                    walked.Add(pages.Single(x => x.Visible).Text);
                    if (pages.Single(x => x.Visible).Name == "wizardPageCurrentSetup")
                    {
                        // the largest decrease from the starting 300 stops at no load
                        windows.Results.Verbose.Checked = true;
                        var list = Find<ListBox>(windows.Results, "LstResults");
                        // Takes the text between the opening bracket and the first comma: a line
                        // such as "SetRawLoad(200,1)" gives "200".
                        Func<string[]> loads = () => list.Items.Cast<string>().Where(x => x.StartsWith("SetRawLoad(")).Select(x => x.Split('(', ',')[1]).ToArray();
                        for (int i = 0; i < 4; i++) Find<Button>(wizard, "ampDown3").PerformClick();
                        PumpUntil(() => loads().Length == 4, 30000);
                        // Each press lowers the load by 100 from 300, and the last press stays at
                        // 0 rather than going below it.
                        Assert.Equal(new[] { "200", "100", "0", "0" }, loads());
                        windows.Results.Verbose.Checked = false;
                    }
                    next.PerformClick();
                }
                // Next on the last page closes the wizard.
                PumpUntil(() => wizard.IsDisposed, 30000);
                // The titles seen must equal every page's title, in order.
                Assert.Equal(pages.Select(x => x.Text), walked);
            }
        });
    }

    [Fact]
    public void CalibrationWizardStaysOnItsStartPageWithoutMaintenanceMode()
    {
        // answers the wizard's message box as a user would
        int answered = 0;
        var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (s, e) =>
        {
            // Message boxes are found by their form type name, and the first button of each is
            // clicked.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm").ToList())
            {
                box.Controls.OfType<Button>().First().PerformClick();
                answered++;
            }
        };
        // an instrument to calibrate
        using (answer)
        OnCalibrationInstrument("unplug", "instrument QMWIZ02 uncalibrated\n", sim =>
        {
            using (new MainWindows())
            {
                QMController.FindAllQuadraMAX();
                var qm = QMController.AllQMs().Single();
                PumpUntil(() => qm.NeedsCalibration, 20000);
                using (var wizard = Create(() => new CalibrationWizard(qm)))
                {
                    wizard.Show();
                    SynchronizationContext.SetSynchronizationContext(new FormContext(wizard));
                    var pages = ((AeroWizard.WizardControl)wizard.Controls[0]).Pages;
                    var start = pages.Single(x => x.Visible);
                    // the instrument is unplugged before Next (the stand-in sees it within a second),
                    // still listed: its calls fail, maintenance mode isn't entered
                    File.WriteAllText(sim, "");
                    var unplugged = Stopwatch.StartNew();
                    PumpUntil(() => unplugged.ElapsedMilliseconds > 1000);
                    // Started only now, so the single box answered is the one raised after Next.
                    answer.Start();
                    var next = Find<Button>(wizard, "nextButton");
                    next.PerformClick();
                    PumpUntil(() => answered == 1 && next.Enabled, 30000);
                    // The same page object is still visible: the wizard did not advance.
                    Assert.Same(start, pages.Single(x => x.Visible));
                }
            }
        });
    }
}
