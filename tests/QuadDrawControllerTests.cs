using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuadDraw;
using Xunit;
using Settings = QuadDraw.Properties.Settings;

/// <summary>
/// QMController's own rules without an instrument: failure steps and their messages, and the join
/// of watch-data points to a capture. Shares the windows' collection because both use QDView's and
/// QMController's static state.
/// </summary>
[Collection("QuadDraw windows")]
public class QuadDrawControllerTests
{
    /// <summary>A port of no instrument, numbered n.</summary>
    private static QuadraMAX.QMPort Port(ushort n)
    {
        var port = new QuadraMAX.QMPort(null);
        typeof(QuadraMAX.QMPort).GetProperty("PortIndex").SetValue(port, n);
        return port;
    }

    /// <summary>Runs body with a new source result log of that name and returns the log's rows.</summary>
    private static string[][] SourceLogRows(string name, Action body)
    {
        QDView.FrmResults = null;
        QMController.TestStopwatch = Stopwatch.StartNew();
        Logger.CreateSourceResultLog(name);
        try
        {
            body();
            return File.ReadAllLines(Logger.SourceResultDir() + "testLog.csv").Skip(1).Select(l => l.Split(',')).ToArray();
        }
        finally
        {
            Logger.CloseSourceResultLog();
            QMController.TestStopwatch = null;
        }
    }

    [Fact]
    public void SPT4FailNumbersFindTheirFailMessages()
    {
        var numbers = Enum.GetValues(typeof(Log.Failures.SPT_4)).Cast<int>().Distinct().ToList();
        var rows = SourceLogRows("CtrlSPT4", () =>
        {
            numbers.ForEach(n => QMController.PrintFailure(4, 1, n, 0));
            QMController.PrintFailure(4, 3, (int)Log.Failures.SPT_4.GiveBack_NoSourceCaps, 1, 5, 3);
        });
        Assert.Equal(numbers.Count + 1, rows.Length);
        Assert.DoesNotContain(rows, r => r[4] == "Failure Message not found.");
        // GiveBack_NoSourceCaps is step 6.b; its second message tells of changed PDOs
        Assert.Equal(new[] { "6.b", "3", "The Source_Capabilities PDOs received do not match the previously recorded PDOs" }, new[] { rows.Last()[0], rows.Last()[2], rows.Last()[4] });
    }

    [Fact]
    public void PrintFailureSpellsEveryLevelOfTheStep()
    {
        // nibbles 4, 2, 1, 1, 3, 1: number, letter, number, letter, RomanNumeral name, number
        var row = SourceLogRows("CtrlSteps", () => QMController.PrintFailure(1, 2, 0x421131, 0, 9.0, 2.0, null, 7)).Single();
        Assert.Equal(new[] { "4.b.1.a.iii.1", "2", "7", "The Source voltage droop exceeded vSave5VTransition" }, new[] { row[0], row[2], row[3], row[4] });
    }

    [Fact]
    public void PowerTrackerStartedAgainWithTheSameStepsPrintsItsFailure()
    {
        // the two-port charger's VIF, its port 1 paired with the instrument's port 1
        string vif = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(vif, "stubs", "winusb", "TwoPortCharger_VIF.xml"))) vif = Path.GetDirectoryName(vif);
        string before = Settings.Default.VIFFile;
        Settings.Default.VIFFile = Path.Combine(vif, "stubs", "winusb", "TwoPortCharger_VIF.xml");
        var port = Port(1);
        QMController.AddPort(port);
        try
        {
            Assert.True(QMController.VIF.Read() && QMController.VIF.ValidatePower());
            QMController.VIF.Ports["1"].PairedQMPort = port;
            QMController.PowerTracker.Clean();
            Assert.True(QMController.PowerTracker.Pair());
            var steps = new List<int> { 0x422100, 0x422200, 0x422300 };
            var rows = SourceLogRows("CtrlTracker", () =>
            {
                QMController.PowerTracker.Start(default, true, "First", steps);
                Assert.True(QMController.PowerTracker.Verify());
                QMController.PowerTracker.Start(default, true, "Second", steps);
                // source capabilities under 7.5 W fail the first step
                QMController.PowerTracker.Update(new QMController.PowerEvent(QMController.PowerEventType.SourceCaps, 1, 1, 5000, new QuadraMAX.TimeStamp(0, 0, 1, 0, 0)));
                Assert.False(QMController.PowerTracker.Verify());
            });
            Assert.Equal(3, steps.Count);
            Assert.Equal("4.b.2.a", rows.Single()[0]);
        }
        finally
        {
            QMController.PowerTracker.Clean();
            QMController.VIF.Clear();
            QMController.PowerTracker.Pair();
            QMController.RemovePort(port);
            Settings.Default.VIFFile = before;
        }
    }

    [Fact]
    public void PowerEventOfAnUnpairedPortIsLoggedWithItsNumber()
    {
        string row = null;
        SourceLogRows("CtrlPower", () =>
        {
            Logger.CreatePowerEventLog();
            try
            {
                Logger.LogToPowerEventCSV(new QMController.PowerEvent(QMController.PowerEventType.Contract, 9, 1, 15000, new QuadraMAX.TimeStamp(0, 0, 1, 2, 3)));
                row = File.ReadAllLines(Directory.GetFiles(Logger.SourceResultDir(), "SPT8_PowerEvents*.csv").Single())[1];
            }
            finally
            {
                Logger.ClosePowerLog();
            }
        });
        // no VIF port is paired with port 9: its number stands for the label, the VIF fields are blank
        Assert.Equal("1,Contract,9,1,,\"00:00:01.002,003\",15000,,,,,,,", row);
    }

    [Fact]
    public void WatchDataPointsReachTheirPortsAndTheGraphIsLoggedOnceVerified()
    {
        var ports = Enumerable.Range(1, 4).Select(n => Port((ushort)n)).ToList();
        ushort key = 32000;
        ports.ForEach(QMController.AddPort);
        QMController.StartQuadraMAXTasks();     // graphs are logged under the device tasks' token
        QMController.TestRunning = true;
        Logger.CreateSourceResultLog("CtrlWatch");
        try
        {
            // eight points 10 us apart: port 1 at 5 V, 1.5 A
            var points = Enumerable.Range(0, 8).Select(i => new QuadraMAX.ADCPoint(null, new ushort[] { 5000, 0, 0, 0, 1500, 0, 0, 0 },
                new QuadraMAX.TimeStamp(0, 0, 0, 0, i * 10), 0x1F)).ToArray();
            QMController.AddWatchData(key, 0, 1, points, 10, 0x1F);

            Assert.True(QMController.Ready(key));
            Assert.Equal(10, QMController.GetTimeBetween(key));
            var data = QMController.PortDataList(key, 1).ToList();
            Assert.Equal(8, data.Count);
            Assert.All(data, d => { Assert.Equal(5.0, d.Value.Value, 3); Assert.Equal(1.5, d.IValue.Value, 3); });

            // While a test runs the graph waits for its check; once verified it is written and released
            Thread.Sleep(300);
            Assert.True(QMController.Ready(key));
            QMController.SetVerified(key);
            for (int t = 0; t < 50 && QMController.Ready(key); t++) Thread.Sleep(100);
            Assert.False(QMController.Ready(key));
            string graph = File.ReadAllText(Logger.SourceResultDir() + key + "_0_0.json");
            Assert.Contains("\"points_between\":10,", graph);
            Assert.Contains("\"num_points\":8", graph);
            Assert.Contains("\"port1\":[[5.000,5.000,\"\",1.500,\"\"]", graph);
        }
        finally
        {
            Logger.CloseSourceResultLog();
            QMController.TestRunning = false;
            ports.ForEach(QMController.RemovePort);
        }
    }

    private static ushort checkKey = 32100;

    /// <summary>
    /// Hands samples (ports 1-4 in mV, then in mA, 10 us apart) in as the capture of an instrument of
    /// the stand-in and runs a check of the source tests on it (a private QMController.SourceTests
    /// method taking the capture's key, then args), as a test run does with its ports 1 to
    /// portsUnderTest under test at 5 V; returns the check's result.
    /// </summary>
    private static async Task<object> CheckCapture(string check, int portsUnderTest, ushort[][] samples, params object[] args)
    {
        var fields = new[] { "underTest", "voltages", "currents" }.Select(f => typeof(QMController.SourceTests).GetField(f, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).ToList();
        var saved = fields.Select(f => f.GetValue(null)).ToList();
        object result = null;
        try
        {
            await QuadDrawTestRuns.OnInstruments("instrument QMCHECK1\n", async file =>
            {
                QuadraMAX qm = QMController.AllQMs().Single();
                int ports = 4 * (qm.QMIndex + 1);
                fields[0].SetValue(null, Enumerable.Range(0, ports).Select(i => i >= 4 * qm.QMIndex && i < 4 * qm.QMIndex + portsUnderTest).ToArray());
                fields[1].SetValue(null, Enumerable.Range(0, ports).Select(i => new decimal[] { 5, 5 }).ToArray());
                fields[2].SetValue(null, Enumerable.Range(0, ports).Select(i => new decimal[] { 0, 0 }).ToArray());
                QMController.TestRunning = true;    // the capture stays until the check has verified it
                Logger.CreateSourceResultLog("CtrlCheck");
                try
                {
                    ushort key = checkKey++;
                    QMController.AddWatchData(key, qm.QMIndex, 1, samples.Select((x, i) => new QuadraMAX.ADCPoint(qm, x, new QuadraMAX.TimeStamp(0, 0, 0, 0, i * 10), 0x1F)).ToArray(), 10, 0x1F);
                    var task = (Task)typeof(QMController.SourceTests).GetMethod(check, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { key }.Concat(args).ToArray());
                    await task;
                    result = task.GetType().GetProperty("Result").GetValue(task);
                }
                finally
                {
                    Logger.CloseSourceResultLog();
                    QMController.TestRunning = false;
                }
            }, check);
        }
        finally
        {
            for (int i = 0; i < fields.Count; i++) fields[i].SetValue(null, saved[i]);
        }
        return result;
    }

    /// <summary>
    /// 15 ms of samples: ports 1-3 at 5 V and 1 A, but port 2 at 4.6 V (under vSafe5V's 4.75 V)
    /// from 3 ms to 6 ms and port 3 from 9 ms to 12 ms.
    /// </summary>
    private static ushort[][] TwoNeighboursEachDipping3ms()
    {
        return Enumerable.Range(0, 1500).Select(i => new ushort[] { 5000, (ushort)(i >= 300 && i < 600 ? 4600 : 5000), (ushort)(i >= 900 && i < 1200 ? 4600 : 5000), 0, 1000, 1000, 1000, 0 }).ToArray();
    }

    /// <summary>
    /// Five samples of ports 1 and 2 at 5 V and 1 A: too few to smooth, so the voltages stay
    /// without a value while the currents are there.
    /// </summary>
    private static ushort[][] TwoPortsForFiveSamples()
    {
        return Enumerable.Range(0, 5).Select(i => new ushort[] { 5000, 5000, 0, 0, 1000, 1000, 0, 0 }).ToArray();
    }

    [Fact]
    public async Task LoadChangeCheckGivesEachNeighbourItsOwnTimeOutsideItsRange()
    {
        // 3 ms each is inside tSrcTransient's 5 ms; together they are not
        Assert.Equal(true, await CheckCapture("LoadChangeCheck", 3, TwoNeighboursEachDipping3ms(), (ushort)1, null));
    }

    [Fact]
    public async Task LoadChangeCheckPassesACaptureTooShortToSmoothItsVoltages()
    {
        Assert.Equal(true, await CheckCapture("LoadChangeCheck", 2, TwoPortsForFiveSamples(), (ushort)1, null));
    }

    [Fact]
    public async Task PosTransitionCheckGivesEachNeighbourItsOwnTimeBelowItsRange()
    {
        Assert.Equal(true, await CheckCapture("PosTransitionCheck", 3, TwoNeighboursEachDipping3ms(), (ushort)1, null));
    }

    [Fact]
    public async Task PosTransitionCheckPassesACaptureTooShortToSmoothItsVoltages()
    {
        Assert.Equal(true, await CheckCapture("PosTransitionCheck", 2, TwoPortsForFiveSamples(), (ushort)1, null));
    }

    [Fact]
    public async Task UnderVoltageCheckSeesNoTripInACaptureWithoutVoltages()
    {
        // an under-voltage trigger at 4 V after 20 us, on five samples whose voltages stay unsmoothed
        var samples = Enumerable.Range(0, 5).Select(i => new ushort[] { 5000, 0, 0, 0, 1000, 0, 0, 0 }).ToArray();
        var result = (bool?[])await CheckCapture("OverCurrentCheck", 1, samples, (ushort)1, null, null, null, (decimal?)4m, (double?)20e-6, null);
        Assert.Equal(new bool?[] { null, null, null }, result);
    }

    [Fact]
    public void AGraphWhoseLastResponseComesTwiceIsLoggedOnce()
    {
        var ports = Enumerable.Range(1, 4).Select(n => Port((ushort)n)).ToList();
        ushort key = 32001;
        ports.ForEach(QMController.AddPort);
        QMController.StartQuadraMAXTasks();
        QMController.TestRunning = true;
        Logger.CreateSourceResultLog("CtrlWatchTwice");
        try
        {
            var points = Enumerable.Range(0, 8).Select(i => new QuadraMAX.ADCPoint(null, new ushort[] { 5000, 0, 0, 0, 1500, 0, 0, 0 },
                new QuadraMAX.TimeStamp(0, 0, 0, 0, i * 10), 0x1F)).ToArray();
            // the last response, and the same one again half a check of the waiting log later
            QMController.AddWatchData(key, 0, 1, points, 10, 0x1F);
            Thread.Sleep(50);
            QMController.AddWatchData(key, 0, 1, points, 10, 0x1F);
            QMController.SetVerified(key);
            for (int t = 0; t < 500 && QMController.Ready(key); t++) Thread.Sleep(10);
            Assert.False(QMController.Ready(key));
            // once logged and released, no second log writes the graph again
            string graph = Logger.SourceResultDir() + key + "_0_0.json";
            Assert.True(File.Exists(graph));
            File.Delete(graph);
            Thread.Sleep(500);
            Assert.False(File.Exists(graph));
        }
        finally
        {
            Logger.CloseSourceResultLog();
            QMController.TestRunning = false;
            ports.ForEach(QMController.RemovePort);
        }
    }

    [Fact]
    public void PortDataOfACaptureNoPointsHaveReachedIsNull()
    {
        Assert.Null(new QMController.WatchDataInstance(32002).GetPortData(0));
    }

    [Fact]
    public void ReadingsOfOneMomentFromTwoInstrumentsMakeOneWholeGroup()
    {
        // two receive threads add a reading of the same moment at once, round after round; between
        // rounds, while both wait, the round's groups are taken as the main window takes them
        var qms = new[] { (ushort)0, (ushort)1 }.Select(i =>
        {
            var q = (QuadraMAX)FormatterServices.GetUninitializedObject(typeof(QuadraMAX));
            q.QMIndex = i;
            return q;
        }).ToArray();
        var faults = new List<string>();
        int round = 0;
        QMController.ClearAutoPoints();
        using (var barrier = new Barrier(2, b =>
        {
            var groups = new List<QMController.AutoPoints>();
            for (var g = QMController.GetAutoPoint(); g != null; g = QMController.GetAutoPoint()) groups.Add(g);
            string seen = string.Join(" | ", groups.Select(g => string.Join(",", g.points.Select(kv => kv.Key + (kv.Value == null ? "=null" : "")))));
            if (round > 0 && seen != "0,1" && seen != "1,0")
                faults.Add("round " + (round - 1) + ": " + seen);
            round++;
        }))
        {
            var threads = qms.Select(qm => new Thread(() =>
            {
                for (int r = 0; r < 5000; r++)
                {
                    barrier.SignalAndWait();
                    var point = new QuadraMAX.ADCPoint(qm, new ushort[8], new QuadraMAX.TimeStamp(0, 0, r / 1000, r % 1000, 0), 0);
                    try { QMController.AddAutoData(point); }
                    catch (Exception e) { lock (faults) faults.Add("round " + r + ": " + e.GetType().Name); }
                }
                barrier.SignalAndWait();
            })).ToList();
            threads.ForEach(t => { t.IsBackground = true; t.Start(); });
            // a broken dictionary can also leave a thread looping for good
            Assert.True(threads.TrueForAll(t => t.Join(30000)), "adding readings hangs after round " + round);
        }
        Assert.Equal(new string[0], faults.Take(5));
    }
}
