/*
 * Builds three groups of check boxes, each paired with an async test delegate, and runs the
 * checked ones when Start is clicked. A run goes through the source, sink and cable kinds in that
 * order, and each kind runs its tests one after another on the UI thread through await. The
 * product name text box is passed to each kind's log creator. The QuadraMAX number is read only
 * when each sink or cable delegate is invoked. QMController.TestRunning and TestStopwatch are
 * shared state that stay set for the whole run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuadDraw
{
    /// <summary>
    /// Runs the chosen source, sink and cable tests. Each kind gets its own result log. Source
    /// tests set up the ports under test first (InitializeTests) and restore them after
    /// (TestTakedown); Stop cancels the run. SPT.8 shows only while ShowSPT8 is set.
    /// </summary>
    public class TestControlForm : Form
    {
        /// <summary>
        /// Each entry pairs a check box with the delegate it runs, and list order is run order
        /// because Chosen keeps it.
        /// </summary>
        private readonly List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>> sourceTests = new List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>>();
        private readonly List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>> sinkTests = new List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>>();
        private readonly List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>> cableTests = new List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>>();
        private CheckBox cbSPT8;
        private TextBox tbProductName;
        private NumericUpDown numQuadraMAX;
        private Button bStart;
        private Button bStop;
        /// <summary>
        /// A new source is made on every Start, and the Stop handler cancels whichever one is
        /// current.
        /// </summary>
        private CancellationTokenSource cts;

        public TestControlForm()
        {
            InitializeComponent();
            RefreshSPT8Visible();
            FormClosing += TestControlForm_Closing;
        }

        /// <summary>
        /// The lambdas read this at call time, so changing the number mid-run affects later tests;
        /// the default minimum and Maximum 15 keep it within 0 to 15.
        /// </summary>
        private ushort QMNum { get { return (ushort)numQuadraMAX.Value; } }

        private void InitializeComponent()
        {
            var source = AddGroup("Source Tests", new Rectangle(12, 12, 230, 290));
            AddTest(source, sourceTests, "SPT.1 Load", QMController.SourceTests.Test_2_1);
            AddTest(source, sourceTests, "SPT.2 Capabilities", QMController.SourceTests.Test_2_2);
            AddTest(source, sourceTests, "SPT.3 Hard Reset", QMController.SourceTests.Test_2_3);
            AddTest(source, sourceTests, "SPT.4 GiveBack", QMController.SourceTests.Test_2_4);
            AddTest(source, sourceTests, "SPT.5 Over Current", QMController.SourceTests.Test_2_5);
            AddTest(source, sourceTests, "SPT.6 PPS Voltage Step", QMController.SourceTests.Test_PPSVoltageStep);
            AddTest(source, sourceTests, "SPT.7 PPS Current Limit", QMController.SourceTests.Test_PPSCurrentLimit);
            cbSPT8 = AddTest(source, sourceTests, "SPT.8 Shared Capacity", QMController.SourceTests.Test_SharedCapacity);
            AddTest(source, sourceTests, "Power Delivery Single Port Check", QMController.SourceTests.Test_PD_WS);
            AddTest(source, sourceTests, "Port Cycle (Debug)", QMController.SourceTests.Test_PortCycle);
            var sink = AddGroup("Sink Tests", new Rectangle(254, 12, 210, 76));
            AddTest(sink, sinkTests, "Standard VDMs Check", ct => QMController.SinkTests.SVDM_Check(QMNum, ct));
            AddTest(sink, sinkTests, "PDO Check", ct => QMController.SinkTests.PDO_Check(QMNum, ct));
            var cable = AddGroup("Cable Tests", new Rectangle(254, 96, 210, 100));
            AddTest(cable, cableTests, "EPC.1 Standard VDMs", ct => QMController.CableTests.EPC1(QMNum, ct));
            AddTest(cable, cableTests, "EPC.2 IR Drop", ct => QMController.CableTests.EPC2(QMNum, ct));
            AddTest(cable, cableTests, "EPC.3 Stress", ct => QMController.CableTests.EPC3(QMNum, ct));
            tbProductName = new TextBox { Name = "tbProductName", Location = new Point(354, 206), Size = new Size(110, 20) };
            numQuadraMAX = new NumericUpDown { Name = "numQuadraMAX", Location = new Point(354, 234), Size = new Size(110, 20), Maximum = 15 };
            bStart = new Button { Name = "bStart", Text = "Start", Location = new Point(254, 272), Size = new Size(100, 30) };
            bStop = new Button { Name = "bStop", Text = "Stop", Location = new Point(364, 272), Size = new Size(100, 30), Enabled = false };
            bStart.Click += bStart_Click;
            bStop.Click += (s, e) => cts?.Cancel();
            Controls.AddRange(new Control[] {
                new Label { Text = "Product Name", Location = new Point(254, 209), AutoSize = true }, tbProductName,
                new Label { Text = "Sink/Cable QM", Location = new Point(254, 237), AutoSize = true }, numQuadraMAX,
                bStart, bStop });
            ClientSize = new Size(476, 314);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "TestControlForm";
            Text = "Test Control";
        }

        private FlowLayoutPanel AddGroup(string text, Rectangle bounds)
        {
            var group = new GroupBox { Text = text, Bounds = bounds };
            var tests = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            group.Controls.Add(tests);
            Controls.Add(group);
            return tests;
        }

        private CheckBox AddTest(FlowLayoutPanel group, List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>> tests, string text, Func<CancellationToken, Task<bool>> test)
        {
            // The name is "cb" plus the text up to the first space, e.g. "SPT.1 Load" gives
            // "cbSPT.1", while "Port Cycle (Debug)" gives "cbPort".
            var box = new CheckBox { Name = "cb" + text.Split(' ')[0], Text = text, AutoSize = true };
            group.Controls.Add(box);
            tests.Add(new KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>(box, test));
            return box;
        }

        public void RefreshSPT8Visible()
        {
            cbSPT8.Visible = Properties.Settings.Default.ShowSPT8;
            // Unchecking matters because Chosen looks only at Checked, so a hidden box that stayed
            // checked would still run.
            if (!Properties.Settings.Default.ShowSPT8) cbSPT8.Checked = false;
        }

        private void TestControlForm_Closing(object sender, FormClosingEventArgs e)
        {
            // QDView creates this window once, so closing it only hides it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Other close reasons, such as application shutdown, are not cancelled.
                e.Cancel = true;
                Hide();
            }
        }

        private static List<Func<CancellationToken, Task<bool>>> Chosen(List<KeyValuePair<CheckBox, Func<CancellationToken, Task<bool>>>> tests)
        {
            return tests.Where(x => x.Key.Checked).Select(x => x.Value).ToList();
        }

        private async void bStart_Click(object sender, EventArgs e)
        {
            var source = Chosen(sourceTests);
            var sink = Chosen(sinkTests);
            var cable = Chosen(cableTests);
            // With nothing checked, nothing is created or disabled.
            if (source.Count + sink.Count + cable.Count == 0) return;

            cts = new CancellationTokenSource();
            bStart.Enabled = false;
            bStop.Enabled = true;
            QMController.TestStopwatch = Stopwatch.StartNew();
            QMController.TestRunning = true;
            try
            {
                // A cancellation or exception inside one kind skips all the kinds after it.
                if (source.Count > 0) await RunSourceTests(source, cts.Token);
                if (sink.Count > 0) await RunTests(sink, QMController.SinkTests.InitializeTests, Logger.CreateSinkResultLog, Logger.CloseSinkResultLog, cts.Token);
                if (cable.Count > 0) await RunTests(cable, QMController.CableTests.InitializeTests, Logger.CreateCableResultLog, Logger.CloseCableResultLog, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Raised by ThrowIfCancellationRequested between tests, or by a test that honours
                // the token.
                QDView.DisplayResults("Tests stopped.");
            }
            catch (Exception ex)
            {
                QDView.DisplayException(this.Name, ex);
            }
            finally
            {
                QMController.TestRunning = false;
                QMController.TestStopwatch.Stop();
                bStart.Enabled = true;
                bStop.Enabled = false;
            }
        }

        private async Task RunSourceTests(List<Func<CancellationToken, Task<bool>>> tests, CancellationToken ct)
        {
            Logger.CreateSourceResultLog(tbProductName.Text);
            // This stays false if InitializeTests throws or returns false, so TestTakedown runs
            // only after a successful setup.
            bool ready = false;
            try
            {
                QDView.FrmTest?.AccessForm("ClearPortsUnderTest", "");
                ready = await QMController.SourceTests.InitializeTests(ct);
                if (!ready)
                {
                    QDView.DisplayErrorCode("Source tests not run: no port is under test.");
                    return;
                }
                foreach (var test in tests)
                {
                    // Cancellation is checked only between tests, so a running test stops early
                    // only if it watches ct itself.
                    ct.ThrowIfCancellationRequested();
                    // The bool result is ignored here, so a failed test does not stop the ones
                    // after it.
                    await test(ct);
                }
            }
            finally
            {
                // Takedown runs before the log is closed, including after a cancellation.
                if (ready) await QMController.SourceTests.TestTakedown();
                Logger.CloseSourceResultLog();
            }
        }

        /// <summary>
        /// Sink and cable tests only need a QuadraMAX present.
        /// </summary>
        private async Task RunTests(List<Func<CancellationToken, Task<bool>>> tests, Func<bool> initialize, Action<string> createLog, Action closeLog, CancellationToken ct)
        {
            createLog(tbProductName.Text);
            try
            {
                // This is called synchronously, and the log opened above is still closed by the
                // finally block when it fails.
                if (!initialize())
                {
                    QDView.DisplayErrorCode("No QuadraMAX found.");
                    return;
                }
                foreach (var test in tests)
                {
                    ct.ThrowIfCancellationRequested();
                    await test(ct);
                }
            }
            finally
            {
                closeLog();
            }
        }
    }
}
