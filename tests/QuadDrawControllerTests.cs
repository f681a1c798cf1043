using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
}
