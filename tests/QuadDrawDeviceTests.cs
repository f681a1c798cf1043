using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using QuadDraw;
using Xunit;
using static QuadDrawTestRuns;

/// <summary>
/// QuadDraw's controller against the instrument and WMI stand-ins (stubs/winusb, stubs/management),
/// which simulate the instruments listed in the file named by QUADRAMAX_SIM.
/// </summary>
[Collection("QuadDraw windows")]
public class QuadDrawDeviceTests
{
    [Fact]
    public Task ControllerFindsTheInstrumentAndReadsTheSourceCapabilitiesOfItsPort()
    {
        return OnInstruments("instrument QMDEV001\nport 2 source 5V/3A 9V/3A 20V/2.25A pps:3.3-11V/5A\n", async file =>
        {
            QuadraMAX qm = QMController.AllQMs().Single();
            Assert.Equal("QMDEV001", qm.SerialNumber);

            ushort port = (ushort)(4 * qm.QMIndex + 2);
            await QMController.GetSourceCapabilities(port);
            Assert.Equal(new[] { "Fixed 5-5V 3A", "Fixed 9-9V 3A", "Fixed 20-20V 2.25A", "PPS 3.3-11V 5A" },
                QMController.GetPort(port).SourceCaps.Select(c => FormattableString.Invariant(
                    $"{c.Type} {(c.Type == QuadraMAX.QMPort.SourceCapability.PDO_Type.PPS ? c.MinVoltage : c.Voltage)}-{(c.Type == QuadraMAX.QMPort.SourceCapability.PDO_Type.PPS ? c.MaxVoltage : c.Voltage)}V {c.MaxCurrent}A")));
        });
    }

    [Fact]
    public Task InitializeAskedJustAfterAPortInterruptGoesOut()
    {
        return OnInstruments("instrument QMDEV002\nport 1 source 5V/3A\n", async file =>
        {
            QuadraMAX qm = QMController.AllQMs().Single();
            // as an ADC packet marking port 1 just before a test run initializes: Initialize
            // skips the queued status request of that port
            qm.SetPortInterrupts(true, false, false, false, false);
            Task initialize = QMController.Initialize(qm.QMIndex);
            Assert.Same(initialize, await Task.WhenAny(initialize, Task.Delay(20000)));
            Assert.True(qm.IsInitialized);
        });
    }

    [Fact]
    public Task RequestsStillQueuedWhenInitializeIsAskedReturn()
    {
        return OnInstruments("instrument QMDEV003\n", async file =>
        {
            QuadraMAX qm = QMController.AllQMs().Single();
            // a window's requests, the second still queued when a test run initializes
            Task all = Task.WhenAll(qm.GetInfo(false), qm.GetInfo(false), QMController.Initialize(qm.QMIndex));
            Assert.Same(all, await Task.WhenAny(all, Task.Delay(20000)));
            Assert.True(qm.IsInitialized);
        });
    }

    [Fact]
    public Task SetSinkCapListsTheCapabilitySentOnce()
    {
        return OnInstruments("instrument QMDEV004\n", async file =>
        {
            ushort port = (ushort)(4 * QMController.AllQMs().Single().QMIndex + 1);
            // as Debug's Shared Sink Caps sends port 1's second object
            await QMController.SetSinkCap(port, 2, false, 9.0f, 0.83f);
            QuadraMAX.QMPort.SinkCapabilities cap = Assert.Single(QMController.GetPort(port).SinkCaps);
            Assert.Equal(9.0, cap.Voltage, 3);
            Assert.Equal(0.83, cap.MaxCurrent, 3);
        });
    }

    [Fact]
    public Task WaitingForAHardResetThatDoesNotComeTakesItsTimeout()
    {
        return OnInstruments("instrument QMDEV005\nport 1 source 5V/3A\n", async file =>
        {
            QuadraMAX.QMPort port = QMController.GetPort((ushort)(4 * QMController.AllQMs().Single().QMIndex + 1));
            // the source tests' wait (SPT.6, SPT.7) on a port that sees no hard reset
            var wait = typeof(QMController.SourceTests).GetMethod("WaitForHardReset", BindingFlags.NonPublic | BindingFlags.Static);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.False(await (Task<bool>)wait.Invoke(null, new object[] { port, CancellationToken.None, 1000 }));
            Assert.InRange(watch.ElapsedMilliseconds, 950, 10000);
        });
    }
}
