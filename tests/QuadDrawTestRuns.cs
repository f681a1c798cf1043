using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuadDraw;
using Settings = QuadDraw.Properties.Settings;
using Xunit;

/// <summary>
/// Runs a test from the test control window, as a user would, on a new instrument of the stand-in
/// (stubs/winusb), shared by the source, sink and cable tests; and runs a body on the controller
/// over the stand-in's instruments, shared by the device and controller tests; and closes the error
/// boxes either program shows while a step runs.
/// </summary>
internal static class QuadDrawTestRuns
{
    // the settings a run may change, put back after it
    private static readonly string[] options = { "noOCVIF", "VIFFile", "ShowSPT8", "TestDirectory", "SuppressFirmwareAutoUpdate", "PpsTestSingleCurrent", "PpsSingleCurrentIndex", "PpsSingleVoltageStep", "PpsSingleVoltageStepIndex", "overcurrentContinue", "OCSingleLoad", "OverCurrentUseCC", "PpsTestSingleVoltage", "PpsSingleVoltageIndex", "PpsSingleCurrentStep", "PpsSingleCurrentStepIndex" };
    private static int runs;

    public static void PumpUntil(Func<bool> done, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < timeoutMs)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    // Runs a step, closing each error box (DisplayException's message box) it shows; answers how many it showed.
    public static int ErrorBoxes(Action step)
    {
        int shown = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Unexpected Exception").ToList())
            {
                shown++;
                box.Close();
            }
        };
        timer.Start();
        try { step(); } finally { timer.Dispose(); }
        return shown;
    }

    /// <summary>
    /// Runs body with the controller on the instruments these lines list (found by a search, under
    /// main windows that pump no messages), given the instruments file.
    /// </summary>
    public static async Task OnInstruments(string lines, Func<string, Task> body, [CallerMemberName] string name = null)
    {
        string file = Path.Combine(Path.GetTempPath(), "QuadDrawTestRuns_" + name + ".txt");
        File.WriteAllText(file, lines);
        Environment.SetEnvironmentVariable("QUADRAMAX_SIM", file);
        try
        {
            using (new UnpumpedMainWindows())
            {
                QMController.FindAllQuadraMAX();
                await body(file);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUADRAMAX_SIM", null);
            File.Delete(file);
        }
    }

    /// <summary>
    /// Starts an instrument with the given port lines (and any further instruments they list),
    /// ticks the test control window's box and presses Start, with the settings given in pairs;
    /// returns the text of the result log of that kind ("SourceTests", "SinkTests", "CableTests")
    /// and the number of graphs saved.
    /// </summary>
    public static (string log, int graphs) RunFromTestControl(string ports, string box, string logKind, int timeoutMs, params object[] settings)
    {
        string dir = Path.Combine(Path.GetTempPath(), "QuadDrawTestRuns_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string simFile = Path.Combine(dir, "sim.txt");
        // a new serial each run: the stand-in sees a new instrument, not a changed one
        File.WriteAllText(simFile, "instrument QMRUN" + Interlocked.Increment(ref runs) + "\n" + ports);
        Environment.SetEnvironmentVariable("QUADRAMAX_SIM", simFile);
        var saved = options.ToDictionary(x => x, x => Settings.Default[x]);
        Settings.Default.TestDirectory = dir;
        Settings.Default.SuppressFirmwareAutoUpdate = true;
        for (int i = 0; i < settings.Length; i += 2) Settings.Default[(string)settings[i]] = settings[i + 1];
        var results = new ResultsForm();
        var main = new TestForm();
        // The results window stays QDView's after the run: the instrument's receive thread may
        // still print (and would raise a message box without one) while it winds down.
        QDView.FrmResults = results;
        QDView.FrmTest = main;
        try
        {
            using (var testControl = new TestControlForm())
            {
                main.Show();
                testControl.Show();
                QMController.FindAllQuadraMAX();
                Assert.Equal(ports.Split('\n').Count(l => l.StartsWith("instrument ")) + 1, QMController.AllQMs().Count());
                // as a user would: start once the instruments have been initialized and read
                PumpUntil(() => QMController.AllQMs().All(qm => qm.IsInitialized && qm.SysInfo.SystemFirmware != null));
                ((CheckBox)testControl.Controls.Find(box, true).Single()).Checked = true;
                var start = (Button)testControl.Controls.Find("bStart", true).Single();
                start.PerformClick();
                PumpUntil(() => start.Enabled, timeoutMs);
                string run = Directory.GetDirectories(dir, logKind + "_*").Single();
                return (File.ReadAllText(Directory.GetFiles(run, "*.txt").Single()).Replace("\r", ""), Directory.GetFiles(run, "*.json").Length);
            }
        }
        finally
        {
            QMController.Shutdown();
            QDView.FrmTest = null;
            main.Dispose();
            foreach (var x in saved) Settings.Default[x.Key] = x.Value;
            Environment.SetEnvironmentVariable("QUADRAMAX_SIM", null);
            Directory.Delete(dir, true);
        }
    }
}

/// <summary>
/// The results and main windows as QDView holds them, for a test that awaits instead of pumping:
/// messages are posted to the windows, so they get their handles, and the awaits keep the test's
/// own context rather than the one creating a window sets. Disposing shuts the controller down.
/// </summary>
internal sealed class UnpumpedMainWindows : IDisposable
{
    private readonly ResultsForm results;
    private readonly TestForm main;

    public UnpumpedMainWindows()
    {
        SynchronizationContext context = SynchronizationContext.Current;
        results = new ResultsForm();
        main = new TestForm();
        _ = results.Handle;
        _ = main.Handle;
        SynchronizationContext.SetSynchronizationContext(context);
        QDView.FrmResults = results;
        QDView.FrmTest = main;
    }

    public void Dispose()
    {
        QMController.Shutdown();
        QDView.FrmTest = null;
        QDView.FrmResults = null;
        main.Dispose();
        results.Dispose();
    }
}
