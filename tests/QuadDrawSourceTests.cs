using System;
using System.IO;
using System.Linq;
using QuadDraw;
using Settings = QuadDraw.Properties.Settings;
using Xunit;

/// <summary>
/// The source tests (QMController.SourceTests) run from the test control window against
/// a compliant or a faulty source the instrument stand-in (stubs/winusb) simulates, and the
/// shipped VIF they are measured against.
/// </summary>
[Collection("QuadDraw windows")]
public class QuadDrawSourceTests
{
    /// <summary>
    /// Runs a source test without a VIF unless the settings given in pairs say otherwise. An
    /// exception the test shows in a message box fails the run: the box is closed rather than left
    /// to hold the run up.
    /// </summary>
    private static (string log, int graphs) RunFromTestControl(string ports, string box, params object[] settings)
    {
        (string log, int graphs) run = default;
        int shown = QuadDrawTestRuns.ErrorBoxes(() => run = QuadDrawTestRuns.RunFromTestControl(ports, box, "SourceTests", 240000, new object[] { "noOCVIF", true }.Concat(settings).ToArray()));
        Assert.False(shown > 0, "The test showed an unexpected exception (its details are in DevLog.txt).");
        return run;
    }

    [Fact]
    public void SPT1LoadTestPassesOnACompliantSource()
    {
        // beside it a Type-C source on port 1 that gives no more than the 1.5 A it advertises:
        // each port is loaded at its own Type-C current when the voltage departs
        var run = RunFromTestControl("port 1 typec 1.5 ilimit=1.5\nport 2 source 5V/3A 9V/3A\n", "cbSPT.1");
        Assert.EndsWith("Test Result:\nPASS\n", run.log);
        // the connect, the 9 V request and each load step are captured
        Assert.True(run.graphs > 10);
    }

    [Fact]
    public void SPT1LoadTestFailsOnASourceWhoseVoltageSags()
    {
        var run = RunFromTestControl("port 1 source 5V/3A vfault=-0.8\n", "cbSPT.1");
        // each load step on the 5 V contract finds VBUS below vSrcValid
        Assert.Contains("FAIL Step 3.b.2.a on Port 1:", run.log);
        Assert.Contains("Message: The Source voltage droop exceeded vSrcValid min", run.log);
        Assert.EndsWith("Test Result:\nFAIL\n", run.log);
    }

    [Fact]
    public void SPT6PpsVoltageStepPassesOnACompliantApdoAndFailsWhenItMissesTheRequestedVoltage()
    {
        // one current (1 A) and one voltage step (0.5 V) keep the run short
        object[] oneSweep = { "PpsTestSingleCurrent", true, "PpsSingleCurrentIndex", 1m, "PpsSingleVoltageStep", true, "PpsSingleVoltageStepIndex", 3m };
        var good = RunFromTestControl("port 1 source 5V/3A pps:3.3-5.9V/3A\n", "cbSPT.6", oneSweep);
        Assert.EndsWith("Test Result:\nPASS\n", good.log);
        // 3.3 V, up in 0.5 V steps to 5.9 V and back down: each request is captured
        Assert.True(good.graphs >= 13);

        var bad = RunFromTestControl("port 1 source 5V/3A pps:3.3-5.9V/3A vfault=-0.4\n", "cbSPT.6", oneSweep);
        Assert.EndsWith("Test Result:\nFAIL\n", bad.log);
        Assert.Contains("Message: Voltage did not stay within vPpsValid.", bad.log);
    }

    [Fact]
    public void SPT6EndsOnAnApdoThatNeverSettlesNearItsMinimum()
    {
        // VBUS 0.7 V over every request: each setup retry raises the minimum by 0.1 V, up to the
        // APDO's maximum, and no further
        object[] oneSweep = { "PpsTestSingleCurrent", true, "PpsSingleCurrentIndex", 1m, "PpsSingleVoltageStep", true, "PpsSingleVoltageStepIndex", 3m };
        var run = RunFromTestControl("port 1 source 5V/3A pps:3.3-3.6V/3A vfault=0.7\n", "cbSPT.6", oneSweep);
        Assert.Contains("RDO Voltage: 3.60 V   Current: 0.15 A\nTime:", run.log);
        Assert.Contains("Message: PUT did not maintain voltage under tester load.", run.log);
        Assert.DoesNotContain("RDO Voltage: 3.70 V", run.log);
        Assert.EndsWith("Test Result:\nFAIL\n", run.log);
    }

    [Fact]
    public void SPT3HardResetPassesWhenVBUSGoesToVSafe0VAndFailsWhenItIsNotDischarged()
    {
        // each object is loaded, then hard reset: VBUS must reach vSafe0V and come back in time
        var good = RunFromTestControl("port 1 source 5V/3A 9V/3A\n", "cbSPT.3");
        Assert.EndsWith("Test Result:\nPASS\n", good.log);
        // a second unit captures under the same trigger, at the same point spacing
        var twoUnits = RunFromTestControl("port 1 source 5V/3A 9V/3A\ninstrument QMSECOND\nport 2 sink 5V/3A\n", "cbSPT.3");
        Assert.EndsWith("Test Result:\nPASS\n", twoUnits.log);

        var bad = RunFromTestControl("port 1 source 5V/3A nodischarge\n", "cbSPT.3");
        Assert.Contains("Message: The Source voltage did not remain within vSafe0V for tSrcRecover", bad.log);
        Assert.EndsWith("Test Result:\nFAIL\n", bad.log);
    }

    [Fact]
    public void SPT4GiveBackPassesWhenTheSharedSourceTakesPowerBackAndGivesItAgain()
    {
        // two ports on one 60 W pool, each offering 20 V / 3 A, on ports 2 and 3 of the unit: port
        // 3's full request waits while port 2 goes to minimum, then its capabilities (the kept 20 V
        // object among them) come back
        var run = RunFromTestControl("port 2 source 5V/3A 20V/3A shared=60\nport 3 source 5V/3A 20V/3A shared=60\n", "cbSPT.4");
        Assert.EndsWith("Test Result:\nPASS\n", run.log);
    }

    [Fact]
    public void SPT4GiveBackFailsWhenNoPortIsSentToMinimumPower()
    {
        // two ports with power of their own: both get 20 V / 3 A, so nothing is given back
        var run = RunFromTestControl("port 1 source 5V/3A 20V/3A\nport 2 source 5V/3A 20V/3A\n", "cbSPT.4");
        Assert.Contains("Message: No GoToMin message received on port Py", run.log);
        Assert.EndsWith("Test Result:\nFAIL\n", run.log);
    }

    // SPT.5's settings for the CC sweep only, and no operator prompt to power-cycle between objects
    static readonly object[] CCOnly = { "overcurrentContinue", true, "OCSingleLoad", true, "OverCurrentUseCC", true };

    [Fact]
    public void SPT5OverCurrentPassesWhenTheSourceTripsAndFailsWithoutProtection()
    {
        var good = RunFromTestControl("port 1 source 5V/3A\n", "cbSPT.5", CCOnly);
        Assert.Contains("Port 1 triggered OC condition at 3.4 A", good.log);
        Assert.EndsWith("Test Result:\nPASS\n", good.log);

        var bad = RunFromTestControl("port 1 source 5V/3A noocp\n", "cbSPT.5", CCOnly);
        Assert.Contains("FAILURE: Port 1 did not detect OverCurrent", bad.log);
        Assert.EndsWith("Test Result:\nFAIL\n", bad.log);
    }

    [Fact]
    public void SPT5TakesTheLoadOffAnObjectWhoseVoltageSagsBeforeRequestingTheNext()
    {
        // 3 A at 5 V pulls VBUS under the 15 % band of a source giving 2.5 A at most; 9 V / 2 A is
        // then requested unloaded (a 3 A load left on would trip it at once) and trips at 2.3 A
        var run = RunFromTestControl("port 1 source 5V/3A 9V/2A ilimit=2.5\n", "cbSPT.5", CCOnly);
        Assert.Contains("FAILURE: Port 1 Device failed to deliver requested PDO voltage\n    Target PDO: 5V 3A", run.log);
        Assert.DoesNotContain("Target PDO: 9V 2A", run.log);
        Assert.Contains("Port 1 triggered OC condition at 2.3 A", run.log);
    }

    [Fact]
    public void SPT7PpsCurrentLimitPassesOnASourceThatLimitsUnderTheApdoMinimumAndFailsWithoutProtection()
    {
        // the RDO at the APDO's minimum voltage (3.3 V) and its maximum current, one load step:
        // the source keeps limiting the current while VBUS falls under 3.3 V, then cuts VBUS
        object[] one = { "PpsTestSingleCurrent", true, "PpsSingleCurrentIndex", 3m, "PpsTestSingleVoltage", true, "PpsSingleVoltageIndex", 1m, "PpsSingleCurrentStep", true, "PpsSingleCurrentStepIndex", 1m };
        var good = RunFromTestControl("port 1 source 5V/3A pps:3.3-5.9V/3A\n", "cbSPT.7", one);
        Assert.Contains("RDO Voltage: 3.3 V, RDO Current: 3 A, Current Step: 0.5 A\n Last Voltage: 3.14 V, Last Current: 3.00 A", good.log);
        Assert.EndsWith("Test Result:\nPASS\n", good.log);

        var bad = RunFromTestControl("port 1 source 5V/3A pps:3.3-5.9V/3A noocp\n", "cbSPT.7", one);
        Assert.Contains("FAIL Step 5.l on Port 1:", bad.log);
        Assert.Contains("Message: Voltage 15% below APDO minimum.", bad.log);
        Assert.EndsWith("Test Result:\nFAIL\n", bad.log);
    }

    [Fact]
    public void SPT8SharedCapacityOverTwoPortsPassesWhenThePoolCoversTheVIFAndFailsWhenItDoesNot()
    {
        // each port reports its own number on the charger and is paired with that VIF port
        string vif = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(vif, "stubs", "winusb", "TwoPortCharger_VIF.xml"))) vif = Path.GetDirectoryName(vif);
        vif = Path.Combine(vif, "stubs", "winusb", "TwoPortCharger_VIF.xml");
        string ports = "port 1 source 5V/3A 9V/3A 15V/3A 20V/2.25A shared={0} portnum=1\nport 2 source 5V/3A 9V/3A 15V/3A 20V/2.25A shared={0} portnum=2\n";
        var good = RunFromTestControl(string.Format(ports, 90), "cbSPT.8", "noOCVIF", false, "VIFFile", vif, "ShowSPT8", true);
        Assert.Contains("Port Number:2", good.log);
        Assert.Contains("Step 14 : Load Ports", good.log);
        Assert.EndsWith("Test Result:\nPASS\n", good.log);

        // 60 W: with both ports at 45 W the pool's VBUS sags under the load
        var bad = RunFromTestControl(string.Format(ports, 60), "cbSPT.8", "noOCVIF", false, "VIFFile", vif, "ShowSPT8", true);
        Assert.Contains("FAIL Step 10.d", bad.log);
        Assert.EndsWith("Test Result:\nFAIL\n", bad.log);
    }

    // where the build puts the shipped VIF, and the VIFFile setting points by default
    private static readonly string shippedVIF = (string)Settings.Default.Properties["VIFFile"].DefaultValue;

    [Fact]
    public void DefaultVIFIsTheShippedOneDescribingTheSampleSourceWhosePowerAddsUp()
    {
        string before = Settings.Default.VIFFile;
        Settings.Default.VIFFile = shippedVIF;
        try
        {
            Assert.True(QMController.VIF.Read());
            Assert.True(QMController.VIF.ValidatePower());
            var port = QMController.VIF.Ports["1"];
            Assert.True(port.USB_PD_Support && port.PD_OC_Protection);
            Assert.Equal(45000, port.PDP);
            Assert.Equal(new[] { "Fixed 5 3", "Fixed 9 3", "Fixed 15 3", "Fixed 20 2.25", "PPS 5.9 3" },
                port.SourceCaps.Select(c => FormattableString.Invariant($"{c.Type} {(c.Type == QuadraMAX.QMPort.SourceCapability.PDO_Type.PPS ? c.MaxVoltage : c.Voltage)} {c.MaxCurrent}")));
            Assert.Equal(3.3f, port.SourceCaps.Last().MinVoltage);
        }
        finally
        {
            QMController.VIF.Clear();
            Settings.Default.VIFFile = before;
        }
    }

    [Fact]
    public void VIFWhoseTotalPowerIsBelowItsAssuredPortsPowerIsRejected()
    {
        string file = Path.Combine(Path.GetTempPath(), "QuadDrawSourceTests_VIF.xml");
        File.WriteAllText(file, File.ReadAllText(shippedVIF).Replace("<Product_Total_Source_Power_mW value=\"45000\"/>", "<Product_Total_Source_Power_mW value=\"30000\"/>"));
        string before = Settings.Default.VIFFile;
        Settings.Default.VIFFile = file;
        try
        {
            Assert.True(QMController.VIF.Read());
            Assert.False(QMController.VIF.ValidatePower());
        }
        finally
        {
            QMController.VIF.Clear();
            Settings.Default.VIFFile = before;
            File.Delete(file);
        }
    }
}
