using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using QuadDraw;
using Xunit;

/// <summary>
/// QMController's own rules without an instrument: failure steps and their messages, and the join
/// of watch-data points to a capture. Shares the windows' collection because both use QDView's and
/// QMController's static state.
/// </summary>
[Collection("QuadDraw windows")]
public class QuadDrawControllerTests
{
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
        // nibbles 4, 2, 1, 1, 3, 1: number, letter, number, letter, Level5 name, number
        var row = SourceLogRows("CtrlSteps", () => QMController.PrintFailure(1, 2, 0x421131, 0, 9.0, 2.0, null, 7)).Single();
        Assert.Equal(new[] { "4.b.1.a.iii.1", "2", "7", "The Source voltage droop exceeded vSave5VTransition" }, new[] { row[0], row[2], row[3], row[4] });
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
        var ports = Enumerable.Range(1, 4).Select(n =>
        {
            var p = new QuadraMAX.QMPort(null);
            typeof(QuadraMAX.QMPort).GetProperty("PortIndex").SetValue(p, (ushort)n);
            return p;
        }).ToList();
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
