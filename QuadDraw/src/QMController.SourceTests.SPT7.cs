/*
 * Runs the TD SPT.7 PPS current-limit test on every port marked in underTest, driving the
 * QuadraMAX load and the PPS requests through QMController helpers and grading each capture.
 * RequestPower and SetLoad start captures and return a Key. GetDataReady waits on that Key,
 * PortDataList yields its voltage and current samples, and SetVerified is then called on it. The
 * shared voltages and currents arrays keep a previous [0] and present [1] value per port, which
 * the failure reports and transition checks read. Every check folds into one result, which the
 * finally block passes to TestResult after restoring the hardware and settings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// TD SPT.7 PPS current-limit test. For each port under test and each PPS APDO, the
            /// test covers three voltages and three current checks. For each combination it finds
            /// the trigger point, steps the load across the current-limit knee and back, and sweeps
            /// the voltage or the current limit where it applies. Returns false if any check
            /// failed. Cancellation marks a failure and rethrows.
            /// </summary>
            public static async Task<bool> Test_PPSCurrentLimit(CancellationToken ct)
            {
                // Starts as a pass. Every check either clears it directly or is ANDed in through
                // valCheck, and nothing sets it back to true, so one failed check fails the whole
                // run.
                bool retVal = true; // failed if 'false', otherwise passing
                // Reused for each awaited transition or mode check. Its value matters only at the
                // retVal &= valCheck that follows each call.
                bool valCheck = false; // result check in subcall

                // This check sits before both try blocks. A cancellation already requested here
                // throws without reaching the finally block, so no isolation message, RateLoad
                // write or TestResult call happens.
                ct.ThrowIfCancellationRequested();

                // The blank lines and rule lines frame the test title in the results view.
                QDView.DisplayResults("");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("TD SPT.7 PPS Current Limit Test");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("");

                // Clear_key runs once, before any request or load command in this test produces a
                // Key.
                Clear_key();

                // Index 0 is fixed at 1 A. Indices 1 and 2 are filled in for each APDO as max/2 +
                // 0.5 A and the max current. Example: a 3 A APDO gives checks of 1.0, 2.0 and 3.0
                // A.
                float[] current_checks = new float[] { (float)1.000, (float)0.000, (float)0.000 };
                // The load step sizes are 500, 100 and 50 mA. Each current check runs one pass for
                // each of them.
                float[] current_steps = new float[] { (float)0.500, (float)0.100, (float)0.050 };
                
                // Holds the minimum, snapped midpoint and maximum voltage of the APDO under test.
                // v_index walks them in that order, so the minimum-voltage check always comes
                // first.
                float[] voltage_checks = new float[3];
                // Used only by the downward voltage sweep. The upward sweep steps by
                // current_steps[0], which has the same 0.5 value.
                float vTestStep = (float)0.500;

                float l_max = (float)0.0;
                bool clear_max = true;
                // The 'b' and 'e' points are the two ends of the line the iPpsCLTolerance check
                // interpolates along. They are set only during the 50 mA pass (i == 2).
                bool bPointFound = false;
                bool ePointFound = false;
                decimal bPointVoltage = 0;
                decimal bPointCurrent = 0;
                decimal ePointVoltage = 0;
                decimal ePointCurrent = 0;
                // Each entry is the drop between two consecutive averaged voltages. The list is
                // cleared and restarted with a 0 before each knee pass and before the
                // current-limit sweep.
                List<double> v_diff = new List<double>();
                // At each current check these MaxValue entries are replaced with MinValue entries,
                // before any comparison reads them.
                double[] v_low = new double[3] { double.MaxValue, double.MaxValue, double.MaxValue };
                // v_vals and i_vals hold the raw voltage and current samples of the latest
                // capture. They are refilled after every GetDataReady that succeeds.
                List<double> v_vals;
                List<double> i_vals;

                // The outer try is there for its finally block, which undoes the isolation and
                // load-rate changes and reports the result however the test ends.
                try
                {
                    // The inner try only marks the run failed before an exception escapes. The
                    // exception still propagates after the finally block has run.
                    try
                    {
                    // All ports start disconnected. Each port under test is then connected on its
                    // own inside the loop and disconnected again at its end.
                    await DisconnectAllPorts();

                    // The load rate is raised for this test and restored in the finally block.
                    QuadDraw.Properties.Settings.Default.RateLoad = 45;

                    // The static loads are set up once, after RateLoad has been raised to 45.
                    await SetupMaxStaticLoads(ct);

                    // Port 1 ground isolation is switched on here and always switched off in the
                    // finally block.
                    if (QuadDraw.Properties.Settings.Default.LoadTestIsolateP1)
                    {
                        // The final argument 1 switches the isolation on. The finally block sends
                        // the same message with 0.
                        await QMController.SendGeneralMessage(1, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, 1);
                        QDView.DisplayResults("\nIMPORTANT: Port 1 Ground Isolated");
                    }

                    // underTest is indexed from 0 while PortIndex starts at 1, hence the - 1 on
                    // this array and on every per-port array below.
                    foreach (var port in QMController.AllPorts().Where(x => underTest[x.PortIndex - 1]))
                    {
                        // Checked before each port, so a cancellation requested during one port
                        // stops the run before the next port is connected.
                        ct.ThrowIfCancellationRequested();

                        // Each port starts from a clean 0 V to 5 V history and zero current, with
                        // no contract assumed.
                        voltages[port.PortIndex - 1][0] = 0;
                        // In both voltages and currents, [0] is the previous value and [1] the
                        // present one. The failure reports and the CL-to-CV checks read the pair.
                        voltages[port.PortIndex - 1][1] = (decimal)5.0;
                        // Both current entries are zeroed so that the first report for this port
                        // shows no load.
                        currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1] = (decimal)0;
                        port.Status.ContractExists = false;

                        // Argument 1 connects the port. Every reconnect sequence below sends 0,
                        // waits 500 ms and sends 1 again.
                        await QMController.SetPortConnect(port.PortIndex, 1);
                        // The first contract is awaited at 5.0 V, matching the 5 V entry placed in
                        // voltages above.
                        await QMController.WaitForContract(port, (float)5.0, ct);

                        // Check for APDO
                        bool apdo_found = false;
                        // The cable resistance is in ohms: it is shown ×1000 as mΩ, and every
                        // later voltage check adds back resistance × current. Example: 0.05 Ω at 3
                        // A adds 0.15 V.
                        double cableResistance = GetCableResistanceForPort(port.PortIndex);
                        // PDP is read once per port. It is divided by a voltage to give amps, so
                        // it is used as watts.
                        ushort pdp = port.Status.PDP;

                        // get version
                        bool version_1_8_or_higher = false;
                        // Compares revision major, then revision minor, then version major, then
                        // version minor, each level deciding only on a tie above it. Example: R3.1
                        // V1.8 and R3.2 V1.0 count as 1.8 or higher, and R3.1 V1.7 does not.
                        // Without a VIF pairing for the port the older rules apply.
                        if (vifUsed && paired.ContainsKey(port.PortIndex))
                        {
                            // version number
                            if (paired[port.PortIndex].PD_Spec_Revision_Major > 3)
                                version_1_8_or_higher = true;
                            else if (paired[port.PortIndex].PD_Spec_Revision_Major == 3)
                            {
                                // Only revision 3 reaches this level. Any minor above 1 is enough,
                                // and only minor 1 goes on to compare the version numbers.
                                if (paired[port.PortIndex].PD_Spec_Revision_Minor > 1)
                                    version_1_8_or_higher = true;
                                else if (paired[port.PortIndex].PD_Spec_Revision_Minor == 1)
                                {
                                    if (paired[port.PortIndex].PD_Spec_Version_Major > 1)
                                        version_1_8_or_higher = true;
                                    else if (paired[port.PortIndex].PD_Spec_Version_Major == 1)
                                    {
                                        if (paired[port.PortIndex].PD_Spec_Version_Minor >= 8)
                                            version_1_8_or_higher = true;
                                    }
                                }
                            }
                        }
                        // Min voltage check
                        if (version_1_8_or_higher)
                        {
                            // Should not have 5V APDO
                            if (testSourceCaps[port.PortIndex - 1].Any(x => Math.Abs(x.MaxVoltage - 5.9F) < 0.1F))
                            {
                                // Both checks here scan the port's full capability list, Fixed and
                                // PPS objects alike. The min-voltage check below skips objects
                                // whose MinVoltage is -1 or lower.
                                QDView.DisplayResults("FAILURE: PD ports supporting PD R3.1 V1.8 and above must not have the 5V APDO");
                                retVal = false;
                            }
                            // Should not have min voltage below 5V
                            if (testSourceCaps[port.PortIndex - 1].Any(x => x.MinVoltage > -1 && x.MinVoltage < 5))
                            {
                                QDView.DisplayResults("FAILURE: PD ports supporting PD R3.1 V1.8 and above must not support APDOs with Min Voltage less than 5V");
                                retVal = false;
                            }
                        }
                        // should have min voltage of 3.3
                        else
                        {
                            // The older rule requires every APDO minimum to equal exactly 3.3F.
                            if (testSourceCaps[port.PortIndex - 1].Any(x => x.MinVoltage > -1 && x.MinVoltage != 3.3F))
                            {
                                // Unlike the 5.9 V test above, no tolerance band is applied to
                                // this comparison.
                                QDView.DisplayResults("FAILURE: PD ports supporting PD 3.1 V1.7 and below must support APDOs with Min Voltage 3.3V");
                                retVal = false;
                            }
                        }

                        // The capability list and the cable resistance are printed before any
                        // check, so each port's results begin with what the port advertises.
                        QDView.DisplayResults("APDO Capabilities:");
                        foreach (var apdo in testSourceCaps[port.PortIndex - 1].Where(x => x.Type == QuadraMAX.QMPort.SourceCapability.PDO_Type.PPS))
                        {
                            // The number printed is the 0-based IndexOf, while the requests below
                            // send IndexOf + 1: object #4 here is requested as position 5. PDP is
                            // appended only for power-limited APDOs.
                            QDView.DisplayResults("\nSource Capability Object #: " + (testSourceCaps[port.PortIndex - 1].IndexOf(apdo)).ToString() + "\n" + apdo.ToString() + (apdo.PowerLimited? "\n PDP: " + pdp.ToString() : ""));
                        }

                        // Example: 0.045 Ω prints as 45 mΩ.
                        QDView.DisplayResults("\nCable Resistance: " + (cableResistance * 1000).ToString() + " mΩ");
                        // Only the modes that are on add a block. PpsSingleVoltageStep is not part
                        // of this banner.
                        QDView.DisplayResults((QuadDraw.Properties.Settings.Default.PpsTestSingleAPDO ? "\nIMPORTANT: Single APDO Mode\n Testing only APDO #" + QuadDraw.Properties.Settings.Default.PpsSingleApdoIndex.ToString() + "\n" : "") +
                                              (QuadDraw.Properties.Settings.Default.PpsTestSingleCurrent ? "\nIMPORTANT: Single Current Mode\n Testing only Current Check #" + QuadDraw.Properties.Settings.Default.PpsSingleCurrentIndex.ToString() + "\n" : "") +
                                              (QuadDraw.Properties.Settings.Default.PpsTestSingleVoltage ? "\nIMPORTANT: Single Voltage Mode\n Testing only Voltage Check #" + QuadDraw.Properties.Settings.Default.PpsSingleVoltageIndex.ToString() + "\n" : "") +
                                              (QuadDraw.Properties.Settings.Default.PpsSingleCurrentStep ? "\nIMPORTANT: Single Current Step Mode\n Testing only Current Step #" + QuadDraw.Properties.Settings.Default.PpsSingleCurrentStepIndex.ToString() + "\n" : ""));

                        // Only PPS objects are walked. The Fixed and AVS_SPR objects stay in the
                        // list and still count toward IndexOf.
                        foreach (var apdo in testSourceCaps[port.PortIndex - 1].Where(x => x.Type == QuadraMAX.QMPort.SourceCapability.PDO_Type.PPS))
                        {
                            // In single-APDO mode the setting counts only the PPS APDOs, starting
                            // at 1. The Fixed and AVS_SPR objects that precede them are added to
                            // turn it into a 1-based position in the full capability list.
                            // Example: four Fixed PDOs and a setting of 1 selects the object whose
                            // IndexOf + 1 equals 5.
                            if ( (QuadDraw.Properties.Settings.Default.PpsTestSingleAPDO && (decimal)testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1 != QuadDraw.Properties.Settings.Default.PpsSingleApdoIndex + testSourceCaps[port.PortIndex - 1].Count(x => x.Type == QuadraMAX.QMPort.SourceCapability.PDO_Type.Fixed) + testSourceCaps[port.PortIndex - 1].Count(x => x.Type == QuadraMAX.QMPort.SourceCapability.PDO_Type.AVS_SPR)) )
                                continue;


                            // Checked per APDO and after the single-APDO filter, so skipped APDOs
                            // cost no check.
                            ct.ThrowIfCancellationRequested();

                            apdo_found = true;

                            // voltage list
                            float max_voltage = voltage_checks[2] = apdo.MaxVoltage;
                            // min_voltage is a working copy that the setup loop may raise in 100
                            // mV steps. apdo.MinVoltage keeps the advertised value, which the knee
                            // loop and the sweep bounds use.
                            float min_voltage = voltage_checks[0] = apdo.MinVoltage;
                            // The middle voltage check is the APDO midpoint snapped to a 20 mV
                            // grid, because 50 steps of 0.02 V make one volt. Math.Round uses
                            // banker's rounding here. Example: 3.3 to 11.0 V gives (7.7 / 2) * 50
                            // = 192.5, which rounds to 192, so the check is 3.3 + 192 / 50 = 7.14
                            // V.
                            voltage_checks[1] = apdo.MinVoltage + Convert.ToSingle(Math.Round(50 * ((apdo.MaxVoltage - apdo.MinVoltage) / 2))) / 50;

                            // current list
                            current_checks[2] = apdo.MaxCurrent;
                            // Example: a 5 A APDO gives a middle check of 3.0 A.
                            current_checks[1] = (apdo.MaxCurrent / 2) + (float)0.500;

                            // set to minimum voltage
                            float v_curr = min_voltage;

                            // The flags are cleared so that only resets occurring during this
                            // APDO's steps are seen.
                            port.HardResetReceived = false;
                            port.DisconnectReceived = false;

                            // For each voltage check the current checks run in order. Each one
                            // does a trigger search and three knee passes, then the voltage sweep
                            // or the limit sweep where they apply.
                            for (int v_index = 0; v_index < voltage_checks.Length; v_index++)
                            {

                                // description #5 Set RDO Voltage to each value
                                if (QuadDraw.Properties.Settings.Default.PpsTestSingleVoltage && v_index != QuadDraw.Properties.Settings.Default.PpsSingleVoltageIndex-1)
                                    continue;


                                // description #6
                                v_curr = voltage_checks[v_index];

                                // Starts at -1 and is incremented first thing, so it equals the
                                // position of op_current in current_checks. It is logged with each
                                // iPpsCLTolerance result.
                                int current_checksIndex = -1;
                                // for each pdp
                                foreach (var op_current in current_checks)
                                {
                                    // Incremented before the single-current filter, so skipped
                                    // checks still advance it. Duplicate values all run in
                                    // single-current mode. Example: a 1 A APDO gives checks 1.0,
                                    // 1.0 and 1.0, and every one equals the selected entry.
                                    current_checksIndex++;

                                    // In single-current mode, only the check whose value equals
                                    // the selected 1-based entry runs.
                                    if (QuadDraw.Properties.Settings.Default.PpsTestSingleCurrent && op_current != current_checks[(int)QuadDraw.Properties.Settings.Default.PpsSingleCurrentIndex-1])
                                        continue;



                                    // v_low is reset for each current check. It is indexed by step
                                    // pass, so it holds one entry for each of the three step
                                    // sizes.
                                    v_low = new double[3] { double.MinValue, double.MinValue, double.MinValue };
                                    // Declared per current check, so each check's search starts
                                    // fresh. It counts steps taken before the trigger, only in the
                                    // 500 mA pass while use_500 is set or the 100 mA pass while
                                    // use_100 is set. Later passes replay that many coarse steps
                                    // before using their own step.
                                    int steps_to_take = 0;
                                    // Stays true through all three passes as long as steps_to_take
                                    // is non-zero. Example: if the 500 mA pass triggers on its
                                    // first step, steps_to_take stays 0 and use_500 turns off at i
                                    // == 1. That pass then starts 250 mA below max_load with 100
                                    // mA steps.
                                    bool use_500 = true;
                                    // Set only when the 100 mA branch is chosen, which is what
                                    // lets the 100 mA pass extend steps_to_take.
                                    bool use_100 = false;
                                    bool reset_occurred = false;
                                    // Counts the increments of the present pass. It is compared
                                    // with steps_to_take to choose between the coarse step and
                                    // iLoadStep.
                                    int load_steps_past_init = 0;

                                    // For a power-limited APDO the largest load to test is the
                                    // smaller of PDP / voltage and the requested current. Example:
                                    // PDP 27 W at 11 V gives 2.4545 A, which caps a 3 A check. For
                                    // an APDO that is not power-limited it is simply op_current.
                                    float max_load = apdo.PowerLimited ? Math.Min((pdp / voltage_checks[v_index]), op_current) : op_current;

                                    // A power-limited APDO that reports PDP 0 would give a zero
                                    // max_load. The full requested current is used instead, and a
                                    // warning is printed.
                                    if (apdo.PowerLimited && pdp == 0)
                                    {
                                        // The warning gives the elapsed time from TestStopwatch
                                        // and the current that will be used instead.
                                        QDView.DisplayResults("WARNING: " + QuadDraw.QMController.TestStopwatch.Elapsed.ToString(@"hh\:mm\:ss\.fff") + " -- PDP field incorrectly set to 0 while 'Power Limited' is set. Tester will use max load: " + op_current.ToString() + "\n");
                                        max_load = op_current;
                                    }


                                    // v_min and i_min are the lowest raw samples of the latest
                                    // capture. They are declared per current check and shared by
                                    // the search, knee and sweep sections.
                                    double v_min = 0;
                                    double i_min = 0;

                                    // description #8
                                    for (int i = 0; i < current_steps.Count(); i++)
                                    {
                                        // In single-step mode, only the selected 1-based step pass
                                        // runs. The same filter applies to the knee passes below.
                                        if (QuadDraw.Properties.Settings.Default.PpsSingleCurrentStep && i != Convert.ToInt32(QuadDraw.Properties.Settings.Default.PpsSingleCurrentStepIndex)-1)
                                            continue;

                                        // Cleared at the start of each search pass. An 'e' point
                                        // found in the 50 mA search pass is kept through the knee
                                        // passes that follow, where the 'b' point is taken.
                                        bPointFound = false;
                                        ePointFound = false;
                                        bPointVoltage = 0;
                                        bPointCurrent = 0;
                                        ePointVoltage = 0;
                                        ePointCurrent = 0;

                                        // point 3 of test
                                        await GetPortStatus(port.PortIndex);
                                        // Status is refreshed and the contract awaited before each
                                        // search pass, since an earlier pass may have ended with a
                                        // hard reset.
                                        await WaitForContract(port.PortIndex);

                                        // Reset per pass so that the replay of coarse steps starts
                                        // over.
                                        load_steps_past_init = 0;
                                        float iLoadStep = current_steps[i];
                                        // l_curr tracks the total load the tester has applied, in
                                        // amps. The ramp and the reports use it.
                                        float l_curr = 0;
                                        float step = 0;

                                        // if on next current test, do not use 500
                                        // after first run, never use 500
                                        if (i != 0 && steps_to_take == 0)
                                            use_500 = false;


                                        //using .5 first
                                        if (use_500)
                                        {
                                            // The starting load sits below max_load by 350, 250 or
                                            // 200 mA, depending on the step size in use. The first
                                            // increment then lands just under the limit, not on or
                                            // above it.
                                            l_curr = max_load - (float)0.350;
                                            use_100 = false;
                                            step = (float)0.500;
                                        }
                                        //Using .1 after first time or
                                        else if (i == 1 || steps_to_take > 0)
                                        {
                                            // Reached when use_500 is off: always for the 100 mA
                                            // pass, and for the 50 mA pass when steps_to_take is
                                            // non-zero.
                                            use_100 = true;
                                            l_curr = max_load - (float)0.250;
                                            step = (float)0.100;
                                        }
                                        // using .05 before first trigger
                                        else
                                        {
                                            // Reached only for the 50 mA pass when no step has
                                            // been counted. It starts 200 mA below max_load with
                                            // 50 mA steps.
                                            l_curr = max_load - (float)0.200;
                                            use_100 = false;
                                            step = (float)0.050;
                                        }


                                        // point 3 of test loop back
                                        if (v_curr != Convert.ToSingle(Math.Round(voltages[port.PortIndex - 1][1], 3, MidpointRounding.AwayFromZero)))
                                        {
                                            // The pair changes only when the request changes, so
                                            // [0] keeps the last different voltage. Example: a
                                            // move from 5.0 V to 3.3 V stores 5.0 in [0] and 3.300
                                            // in [1], and a repeat of 3.3 V leaves both as they
                                            // are.
                                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                                            voltages[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v_curr, 3, MidpointRounding.AwayFromZero));
                                        }

                                        // With enable false and zero levels the load is switched
                                        // off, so the status read next is taken unloaded.
                                        await SetLoad(port.PortIndex, enable: false, ld: 0, hd: 0, toff: 0, softReset: false, QuadraMAX.SetLoadModes.CC);

                                        // description #7
                                        await GetPortStatus(port.PortIndex);
                                        // Counts setup attempts. Only attempts after the first
                                        // report a failure and raise min_voltage.
                                        int setup_count = 0;

                                        // Setup repeats while the port reads near-zero voltage or
                                        // current, meaning the contract or the load did not take.
                                        // Every retry after the first is reported as a failure and
                                        // raises min_voltage by 100 mV (and the requested voltage
                                        // with it in the minimum-voltage check), until it would
                                        // pass the APDO's maximum. The raised value also moves the
                                        // 85 % and 105 % thresholds used later for this APDO.
                                        while (VoltageRange(port.Status.Voltage, 0) || VoltageRange(port.Status.Current, 0))
                                        {
                                            // Each attempt records the measured voltage as
                                            // previous and the target as present, so a failure
                                            // report shows both.
                                            voltages[port.PortIndex - 1][0] = Convert.ToDecimal(Math.Round(port.Status.Voltage, 3, MidpointRounding.AwayFromZero));
                                            voltages[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v_curr, 3, MidpointRounding.AwayFromZero));

                                            // The first pass through the loop is the normal setup.
                                            // From the second pass on, the port has already failed
                                            // to take the request once.
                                            if (setup_count > 0)
                                            {
                                                // The PDO number reported is IndexOf + 1, the same
                                                // position sent in the request.
                                                QDView.DisplayResults("Result Graph #" + Key + "\nFAILURE: Port " + port.PortIndex + " device can not support PDO " +
                                                    (testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1) + " when\n Voltage = " + voltages[port.PortIndex - 1][1] + " V, Current = " + currents[port.PortIndex - 1][1] + " A");
                                                // The break leaves the setup loop with the port
                                                // still reading near zero. Example: with min_voltage
                                                // at 5.85 V and a 5.9 V maximum, 5.95 V would pass
                                                // the maximum, so the loop breaks.
                                                if (min_voltage + (float)0.100 > apdo.MaxVoltage)
                                                    break;
                                                min_voltage += (float)0.100;
                                                // Only the minimum-voltage check follows the raised
                                                // minimum. The midpoint and maximum checks keep
                                                // their requested voltage.
                                                if (v_index == 0)
                                                    v_curr = min_voltage;
                                            }

                                            // With no contract, the port is reconnected at the
                                            // first source capability before the APDO is requested
                                            // again. The failure is printed only while Key is
                                            // below UInt16.MaxValue and the voltage reads near
                                            // zero.
                                            if (!port.Status.ContractExists)
                                            {
                                                if (Key < UInt16.MaxValue && VoltageRange(port.Status.Voltage, 0))
                                                {
                                                    // The report uses the present voltage and current
                                                    // entries, the values this attempt aimed at.
                                                    PrintFailure(7, port.PortIndex, 0x005A1000, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), null, Key, false);
                                                    retVal = false;
                                                }

                                                // A disconnect, a 500 ms pause and a reconnect force
                                                // a new negotiation.
                                                await SetPortConnect(port.PortIndex, 0);
                                                await Task.Delay(500);
                                                await SetPortConnect(port.PortIndex, 1);
                                                // The contract is awaited at the first capability's
                                                // voltage. The APDO request further down then moves
                                                // the port to v_curr.
                                                await WaitForContract(port, testSourceCaps[port.PortIndex - 1][0].Voltage, ct);
                                            }
                                            else if (!VoltageRange(port.Status.Voltage, voltage_checks[v_index]) && VoltageRange(port.Status.Current, 0))
                                            {
                                                // Current limit reached due to min voltage too high for load setting, try again
                                                await SetPortConnect(port.PortIndex, 0);
                                                // The same reconnect sequence as above, used when
                                                // the port holds a voltage other than the check
                                                // voltage but draws no current.
                                                await Task.Delay(500);
                                                await SetPortConnect(port.PortIndex, 1);
                                                await WaitForContract(port, testSourceCaps[port.PortIndex - 1][0].Voltage, ct);
                                            }
                                            else
                                                await SetLoad(port.PortIndex, enable: false, ld: 0, hd: 0, toff: 0, softReset: false, QuadraMAX.SetLoadModes.CC);

                                            // With no current flowing, wait for any hard reset and
                                            // clear its flag. This keeps a stale reset from being
                                            // read later as a fresh event.
                                            if (VoltageRange(port.Status.Current, 0))
                                            {
                                                await WaitForHardReset(port, ct);
                                                if (port.HardResetReceived)
                                                    port.HardResetReceived = false;
                                            }


                                            // point 2, point 4 in loop
                                            Key = await RequestPower(port.PortIndex, true, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, v_curr);

                                            // The transition check grades the capture started by
                                            // the APDO request, and its list holds the three
                                            // failure codes this step can report.
                                            valCheck = await TransitionToAPDOCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00531000, 0x00532000, 0x00533000 }));
                                            retVal &= valCheck;

                                            // The present current is set 200 mA below op_current
                                            // for the reports, before the quarter-step ramp
                                            // overwrites it.
                                            currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                            currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(op_current - (float)0.200, 3, MidpointRounding.AwayFromZero));

                                            // point 1 loop
                                            // description #12
                                            for (int x = 0; x < 4; x++)
                                            {
                                                // Each quarter first moves the present value into
                                                // [0]. After the ramp, [0] holds three quarters and
                                                // [1] the full l_curr.
                                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                                // The load is brought up in quarters of l_curr so
                                                // the source never sees the whole load as a single
                                                // step. Example: l_curr 2.65 A sets 0.663, 1.325,
                                                // 1.988 and 2.650 A. The value is sent in 10 mA
                                                // units, so 2.650 becomes 265.
                                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(l_curr * (float).25 * (x + 1), 3, MidpointRounding.AwayFromZero));
                                                // The ramp uses CR mode. The step loops later adjust
                                                // the same load with CrAdjustIncrement and
                                                // CrAdjustDecrement.
                                                Key = await QMController.SetLoad(port.PortIndex, true,
                                                    Convert.ToUInt16(currents[port.PortIndex - 1][1] * 100),
                                                    Convert.ToUInt16(currents[port.PortIndex - 1][1] * 100),
                                                    0, false, QuadraMAX.SetLoadModes.CR);
                                                // Each ramp capture is marked verified without a
                                                // GetDataReady, so none of them is graded.
                                                QMController.SetVerified(Key);
                                            }

                                            // The refreshed status decides whether the setup loop
                                            // runs again.
                                            await GetPortStatus(port.PortIndex);
                                            // Counted after the attempt, so the next pass through
                                            // the loop is a retry and reports a failure.
                                            setup_count += 1;
                                        }

                                        // v_low starts at the settled voltage before any step, so
                                        // every later minimum is taken against it.
                                        v_low[i] = Math.Round(port.Status.Voltage, 3);

                                        //description #13
                                        double last_current = Math.Round(port.Status.Current, 2);

                                        // v_low only takes an average that is lower than the
                                        // present one and at least 2.7 V minus the cable drop.
                                        // Example: 0.05 Ω at 3 A gives a 2.55 V floor, and lower
                                        // averages are left out.
                                        double temp_v_low = v_low[i];
                                        double temp_last_current = last_current;
                                        // Counts search steps so that the APDO is re-requested on
                                        // every third step, starting with the first.
                                        int request_time = 0;
                                        bool current_chance = false;

                                        if (VoltageRange(port.Status.Current, op_current - (float)0.350))
                                            current_chance = false;
                                        else
                                            current_chance = true;


                                        // Step the load until the port falls under 2 V, or until
                                        // the trigger check below breaks out after sending a hard
                                        // reset.
                                        while (port.Status.Voltage >= 2)
                                        {
                                            // Checked every step, since this loop has no step
                                            // limit and ends only on a voltage under 2 V or on a
                                            // trigger.
                                            ct.ThrowIfCancellationRequested();

                                            // keep PDP requests going
                                            if (request_time % 3 == 0)
                                                await RequestPower(port.PortIndex, false, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, v_curr);
                                            request_time++;

                                            // For the first steps_to_take increments the coarse
                                            // step is replayed, which quickly reaches the knee
                                            // found earlier. After that the finer iLoadStep of
                                            // this pass is used. l_curr tracks the sum so the
                                            // reports stay in step with the load.
                                            l_curr += (load_steps_past_init < steps_to_take ? step : iLoadStep);

                                            // Only the increment is sent, in 10 mA units: a 500 mA
                                            // step sends 50, a 100 mA step 10 and a 50 mA step 5.
                                            Key = await SetLoad(port.PortIndex, true, Convert.ToUInt16((load_steps_past_init < steps_to_take ? step : iLoadStep) * 100), 
                                                Convert.ToUInt16((load_steps_past_init < steps_to_take ? step : iLoadStep) * 100), toff: 0, softReset: false, 
                                                QuadraMAX.SetLoadModes.CrAdjustIncrement);

                                            // Status is refreshed before the wait on the capture,
                                            // so the trigger test below reads the voltage after
                                            // this step.
                                            await QMController.GetPortStatus(port.PortIndex);
                                            // Waits on the capture for this Key, with 3500 as the
                                            // limit.
                                            bool ready = await GetDataReady(Key, 3500);

                                            // Without data, the temp values and v_min keep their
                                            // last values, and the trigger test below uses them
                                            // with a fresh status read.
                                            if (ready)
                                            {
                                                v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                                // The voltage average skips the first half of the
                                                // capture, which holds the transient after the step,
                                                // and also skips the final sample. Example: 10
                                                // samples average indices 5 to 8. A one-sample
                                                // capture gives an empty range, and Average then
                                                // throws InvalidOperationException. An empty capture
                                                // gives a negative count, and GetRange throws
                                                // ArgumentException.
                                                temp_v_low = v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average();

                                                i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();

                                                // The current average uses the 1000 samples just
                                                // before the last one. Example: 5000 samples use
                                                // indices 3999 to 4998. A capture shorter than 1001
                                                // samples makes GetRange throw ArgumentException.
                                                temp_last_current = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);

                                                // set lowest voltage observed as v_low
                                                if (temp_v_low >= (2.7 - (cableResistance * last_current)) && temp_v_low < v_low[i])
                                                    v_low[i] = temp_v_low;
                                                
                                                // Captures under 500 mA are treated as the load
                                                // dropping out, so the last good current is kept for
                                                // resistance and reports.
                                                if (temp_last_current >= 0.500)
                                                    last_current = temp_last_current;

                                                // Moves the present current into [0] and stores
                                                // last_current, rounded to 1 mA.
                                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(last_current, 3, MidpointRounding.AwayFromZero));

                                                // The minima come from the whole capture, including
                                                // the transient that the averages skip. v_min feeds
                                                // the trigger test below.
                                                v_min = v_vals.Min();
                                                i_min = i_vals.Min();

                                                // get "e" point
                                                if (i == 2 && !ePointFound && (temp_v_low + cableResistance * last_current) < (min_voltage * 1.05) && !VoltageRange(port.Status.Current, 0))
                                                {
                                                    // 'e' is taken only in the 50 mA pass, at the first
                                                    // step whose source-side voltage falls below 105 %
                                                    // of min_voltage while current still flows. Example:
                                                    // min_voltage 3.3 V gives 3.465 V.
                                                    ePointFound = true;
                                                    ePointCurrent = currents[port.PortIndex - 1][1];
                                                    ePointVoltage = Convert.ToDecimal(temp_v_low + cableResistance * last_current);
                                                }

                                                // A source-side voltage under 85 % of min_voltage
                                                // while current still flows counts as a failure at
                                                // this step.
                                                if ((temp_v_low + cableResistance * last_current) < (min_voltage * 0.85) && !VoltageRange(port.Status.Current, 0))
                                                {
                                                    // The resistance argument is the average voltage
                                                    // divided by the last good current.
                                                    QDView.DisplayResults("Result Graph #" + Key);
                                                    PrintFailure(7, port.PortIndex, 0x005C0000, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), temp_v_low / last_current, port.PPS_Status.OMF, showOCP: true);
                                                    retVal = false;
                                                }
                                            }
                                            else
                                            {
                                                // A missing capture is reported here but does not
                                                // clear retVal in this loop.
                                                QDView.DisplayResults("FAILURE: Graph #" + Key + " data not found.");
                                            }
                                            // Marked verified whether or not the capture could be
                                            // read.
                                            SetVerified(Key);

                                            // The trigger is any of these: status voltage under
                                            // 0.8 V, the averaged or minimum captured voltage at
                                            // or below vSafe0V_max, or zero current. The source is
                                            // hard-reset and this pass ends.
                                            if ( ((port.Status.Voltage < 0.800) || (temp_v_low < vSafe0V_max) || VoltageRange(port.Status.Current, 0)) || v_min <= vSafe0V_max)
                                            {
                                                // The report prints v_low[i], the lowest accepted
                                                // average of this pass, and its ratio to
                                                // last_current as the load resistance.
                                                QDView.DisplayResults("Result Graph #" + Key + "\nStep 5.j, Port " + port.PortIndex + " Under APDO Voltage triggered for \n RDO Voltage: " + v_curr.ToString() + " V, RDO Current: " + op_current + " A, Current Step: " + iLoadStep + " A" +
                                                "\n Last Voltage: " + v_low[i].ToString("0.00") + " V, Last Current: " + last_current.ToString("0.00") + " A" + 
                                                "\n Last Resistance: " + (v_low[i]/last_current).ToString("0.00") + " Ω\n");

                                                // get the "e" point
                                                if (i == 2 && !ePointFound)
                                                {
                                                    // If no step met the 105 % rule, the trigger step
                                                    // becomes the 'e' point, built from v_low[i] rather
                                                    // than from this step's average.
                                                    ePointFound = true;
                                                    ePointCurrent = currents[port.PortIndex - 1][1];
                                                    ePointVoltage = Convert.ToDecimal(v_low[i] + cableResistance * last_current);
                                                }

                                                // The flags are cleared before the reset the tester
                                                // sends itself, so it is not counted as one raised
                                                // by the source.
                                                port.DisconnectReceived = false;
                                                port.HardResetReceived = false;

                                                // The pass ends right after the reset without
                                                // awaiting a new contract. The next search pass or
                                                // the knee pass awaits it at its start.
                                                await SendHardReset(port.PortIndex, false);

                                                break;
                                            }

                                            // Counted after the trigger test, so the step that
                                            // triggers is never counted. Example: if the fourth
                                            // 500 mA step triggers, steps_to_take ends at 3, and
                                            // later passes replay three 500 mA steps before their
                                            // own.
                                            load_steps_past_init++;

                                            // Only the 500 mA pass (i == 0) and the 100 mA pass (i
                                            // == 1) extend steps_to_take. This makes later passes
                                            // reuse the number of coarse steps those passes took
                                            // before triggering.
                                            if ((use_500 && i == 0) || (use_100 && i == 1))
                                                steps_to_take++;
                                        }
                                    }

                                    // A one-second pause separates the trigger search from the
                                    // knee passes that follow.
                                    await Task.Delay(1000);

                                    // v_avg and i_avg hold the previous [0] and present [1]
                                    // averaged voltage and current. MinValue marks that no capture
                                    // has been read yet, and the values carry over between the
                                    // knee passes and into the sweeps.
                                    double[] v_avg = new double[2] { double.MinValue, double.MinValue };
                                    double[] i_avg = new double[2] { double.MinValue, double.MinValue };
                                    // The cable resistance times the latest average current,
                                    // recomputed after every capture that is read.
                                    double cableIRDrop = 0;
                                    double resistance = 0;
                                    // Starts at 0 for each current check. If the first jump
                                    // capture is not ready, the knee loop of that pass does not
                                    // run.
                                    double new_resistance = 0;
                                    // point 8 , description #17 loop
                                    for (int i = 0; i < current_steps.Count(); i++)
                                    {
                                        if (QuadDraw.Properties.Settings.Default.PpsSingleCurrentStep && i != Convert.ToInt32(QuadDraw.Properties.Settings.Default.PpsSingleCurrentStepIndex)-1)
                                            continue;

                                        float iLoadStep = current_steps[i];
                                        // The search may have ended with a hard reset, so the
                                        // contract is re-established before this pass.
                                        if (!port.Status.ContractExists || port.Status.Voltage < 0.8)
                                            await WaitForContract(port, voltage_checks[v_index], ct);
                                        // Status is refreshed after the possible wait, so the test
                                        // below sees its outcome.
                                        await GetPortStatus(port.PortIndex);

                                        // Both must hold here, no contract and under 0.8 V, while
                                        // either one alone only triggered the wait above.
                                        if (!port.Status.ContractExists && port.Status.Voltage < 0.800)
                                        {
                                            PrintFailure(7, port.PortIndex, 0x00620000, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                            retVal = false;

                                            // The port is reconnected and the contract rebuilt at
                                            // the first capability's voltage. The APDO request
                                            // below moves the port back to v_curr.
                                            await SetPortConnect(port.PortIndex, 0);
                                            await Task.Delay(500);
                                            await SetPortConnect(port.PortIndex, 1);
                                            await WaitForContract(port, testSourceCaps[port.PortIndex - 1][0].Voltage, ct);
                                        }

                                        ct.ThrowIfCancellationRequested();
                                        
                                        // Start below max_load by 350, 250 or 200 mA for the 500,
                                        // 100 and 50 mA passes.
                                        float l_curr = max_load - (i == 0 ? (float).35 : i == 1 ? (float).25 : (float).2);
                                        // Holds the OMF flag read before each step, so each step
                                        // can be classed as entering, staying in or leaving
                                        // current limit.
                                        bool last_omf = false;
                                        // Marks the step that entered current limit. The baseline
                                        // is latched from it at the end of that step.
                                        bool first_cl_step = false;
                                        // Both stay 0 until a step enters current limit. The 0
                                        // test in the drift checks keeps them out of use until
                                        // then.
                                        double iFirstClStep = 0;
                                        double iHighCLStep = 0;
                                        float last_l_curr = 0;

                                        load_steps_past_init = 0;
                                        if (v_curr != Convert.ToSingle(voltages[port.PortIndex - 1][1]))
                                        {
                                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                                            voltages[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v_curr, 3, MidpointRounding.AwayFromZero));
                                        }

                                        // Request APDO
                                        Key = await RequestPower(port.PortIndex, false, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, v_curr);

                                        // The APDO request's capture is waited on and marked
                                        // verified but not graded.
                                        bool ready = await GetDataReady(Key, 3500);

                                        QMController.SetVerified(Key);

                                        currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                        currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(l_curr, 3, MidpointRounding.AwayFromZero));
                                        // jump to last step, turn on
                                        await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CR);
                                        // l_curr * 25 is a quarter of l_curr in 10 mA units. One
                                        // CR set and two increments here, plus the enabled
                                        // increment below, build the load in four quarters.
                                        // Example: l_curr 2.65 A sends 66 each time, 264 in all.
                                        for (int x = 1; x < 3; x++)
                                        {
                                            await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CrAdjustIncrement);
                                        }

                                        // Only this last quarter is sent with enable true, and its
                                        // Key is the capture graded below.
                                        Key = await SetLoad(port.PortIndex, true, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CrAdjustIncrement);

                                        await GetPortStatus(port.PortIndex);
                                        ready = await GetDataReady(Key, 3500);

                                        if (ready)
                                        {
                                            // The previous capture's values shift into [0] before
                                            // the new capture fills [1].
                                            v_avg[0] = v_avg[1];
                                            i_avg[0] = i_avg[1];

                                            v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                            // Same sampling windows as the search loop: the
                                            // voltage comes from the second half of the capture
                                            // minus the last sample, rounded to 10 mV. The current
                                            // comes from the 1000 samples before the last one,
                                            // rounded to 1 mA. Captures shorter than 1001 samples
                                            // throw.
                                            v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);

                                            i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                            i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);


                                            // The minima cover the whole capture, including the
                                            // transient that the averages skip.
                                            v_min = v_vals.Min();
                                            i_min = i_vals.Min();
                                            // resistance is the present load. new_resistance
                                            // predicts the load one step further on, and it drives
                                            // the loop condition below.
                                            resistance = v_avg[1] / i_avg[1];

                                            // Example: 5.0 V at 2.0 A with a 100 mA step gives
                                            // resistance 2.5 Ω and new_resistance 5.0 / 2.1 ≈ 2.38
                                            // Ω.
                                            new_resistance = v_avg[1] / (i_avg[1] + iLoadStep);


                                        }
                                        else
                                        {
                                            // Without data the earlier averages stay, so the loop
                                            // below starts from the last good prediction.
                                            QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                            retVal = false;
                                        }
                                        QMController.SetVerified(Key);

                                        // A minimum under 0.8 V straight after the jump means the
                                        // port dropped. The remaining step passes for this current
                                        // check are abandoned.
                                        if (v_min < (float)0.800)
                                        {
                                            // The same code as the contract-loss report above,
                                            // told apart by sub-index 1.
                                            PrintFailure(7, port.PortIndex, 0x00620000, 1, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                            retVal = false;
                                            // The flags are cleared so that this drop is not read
                                            // later as a new event.
                                            port.DisconnectReceived = false;
                                            port.HardResetReceived = false;
                                            reset_occurred = true;
                                            // The break leaves the knee passes for this current
                                            // check. The voltage sweep or limit sweep below still
                                            // runs.
                                            break;
                                        }

                                        // PPS status is read once before stepping, so last_omf on
                                        // the first step holds the state at the starting load.
                                        await GetPPSStatus(port.PortIndex);

                                        // v_diff restarts with a 0 placeholder so that entry n
                                        // holds the voltage drop caused by step n.
                                        v_diff.Clear();
                                        v_diff.Add(0);

                                        // Point 10-22 loop
                                        int request_time = 0;
                                        // Keep stepping the load up while the resistance predicted
                                        // for the next step would still hold the source above 105
                                        // % of the APDO minimum voltage at 95 % of max_load.
                                        // Example: 3.0 Ω and max_load 3 A give 8.55 V against
                                        // 3.465 V for a 3.3 V minimum, so the loop continues. The
                                        // loop stops once the predicted knee would pull the source
                                        // voltage down near the minimum.
                                        while (new_resistance * (max_load * 0.95) > (apdo.MinVoltage * 1.05))
                                        {
                                            // Checked each step, because this loop ends only
                                            // through its resistance condition.
                                            ct.ThrowIfCancellationRequested();

                                            // keep PDP requests going
                                            if (request_time % 3 == 0)
                                                await RequestPower(port.PortIndex, false, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, v_curr);
                                            request_time++;
                                            
                                            last_l_curr = l_curr;
                                            l_curr += iLoadStep;
                                            // OMF is read before this step's load change. The PPS
                                            // status read further down gives the value after it.
                                            last_omf = port.PPS_Status.OMF;
                                            // The increment in 10 mA units: 50, 10 or 5 for the
                                            // three passes.
                                            Key = await SetLoad(port.PortIndex, true, Convert.ToUInt16(iLoadStep * 100), Convert.ToUInt16(iLoadStep * 100),
                                                0, false, QuadraMAX.SetLoadModes.CrAdjustIncrement);

                                            await GetPortStatus(port.PortIndex);
                                            ready = await GetDataReady(Key, 3500);

                                            if (ready)
                                            {
                                                v_avg[0] = v_avg[1];
                                                i_avg[0] = i_avg[1];

                                                v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                                v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);

                                                // Entry n is the drop caused by step n, positive
                                                // when the voltage fell.
                                                v_diff.Add(v_avg[0] - v_avg[1]);

                                                i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                                i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);
                                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                                // The present current is the measured average, not
                                                // the commanded l_curr, so reports quote what the
                                                // port delivered.
                                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(i_avg[1]);

                                                // Adding the cable drop back estimates the voltage
                                                // at the source connector, and every voltage
                                                // threshold in this loop uses that value.
                                                cableIRDrop = cableResistance * i_avg[1];

                                                v_min = v_vals.Min();
                                                i_min = i_vals.Min();

                                                // After the first current-limit step, iHighCLStep
                                                // tracks the highest average current seen while in
                                                // current limit.
                                                if (iFirstClStep != 0 && i_avg[1] > iHighCLStep)
                                                    iHighCLStep = i_avg[1];

                                                // Recomputed only from a good capture. A missed
                                                // capture leaves the earlier prediction, and the
                                                // loop condition is tested with it again.
                                                new_resistance = v_avg[1] / (i_avg[1] + iLoadStep);
                                            }
                                            else
                                            {
                                                QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                                retVal = false;
                                            }
                                            // should have port disconnect or OCP
                                            if (port.Status.Voltage < 0.800 || v_min < vSafe0V_max)
                                            {
                                                // No break follows: the loop keeps stepping, and its
                                                // condition decides when it stops.
                                                QMController.SetVerified(Key);
                                                // The report quotes v_avg[0], the last average
                                                // before this step, and v_low[i] from the search
                                                // pass with the same index.
                                                QDView.DisplayResults("Result Graph #" + Key + ":\nINCONSISTENT: Port " + port.PortIndex + " disconnected after tester stepped load in " + (iLoadStep * 1000).ToString() +
                                                        " mA until voltage reached " + (v_avg[0]).ToString("0.00") + " V.\nLast time " + v_low[i].ToString("0.00") +
                                                        " V was recorded.\n RDO Voltage: " + v_curr + " V, Current: " + op_current + " A.\nCould not step around knee and back.\n");
                                                retVal = false;
                                                port.HardResetReceived = port.DisconnectReceived = false;
                                            }
                                            else
                                            {
                                                // The 'b' point and the iPpsCLTolerance check apply
                                                // only to sources below PD R3.1 V1.8.
                                                if (!version_1_8_or_higher)
                                                {
                                                    // description 18 loop
                                                    if (i == 2 && !bPointFound && (v_avg[1] + cableIRDrop) < (v_curr * 0.95))
                                                    {
                                                        // The first 50 mA step whose source-side voltage
                                                        // falls below 95 % of v_curr becomes the 'b' point.
                                                        // Example: v_curr 5.0 V gives 4.75 V.
                                                        bPointFound = true;
                                                        bPointVoltage = Convert.ToDecimal(v_avg[1] + cableIRDrop);
                                                        bPointCurrent = Convert.ToDecimal(i_avg[1]);
                                                        if (!ePointFound)
                                                        {
                                                            // Finding 'b' with no 'e' from the search pass is
                                                            // reported as a failure at that step.
                                                            PrintFailure(7, port.PortIndex, 0x00626600, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), new_resistance, port.PPS_Status.OMF, Key, true, "", true);
                                                            retVal = false;
                                                        }
                                                    }

                                                    // we have all points
                                                    if (ePointFound && bPointFound)
                                                    {
                                                        // test for e and b point
                                                        decimal percentLerp = (bPointVoltage - Convert.ToDecimal(v_avg[1] + cableIRDrop)) / (bPointVoltage - ePointVoltage);
                                                        // Example: b at (2.00 A, 4.75 V), e at (2.10 A, 3.45
                                                        // V) and a measured 4.10 V give a ratio of 0.65 /
                                                        // 1.30 = 0.5. centerI is then 2.05 A, and the
                                                        // allowed band is 2.025 to 2.075 A. Equal 'b' and
                                                        // 'e' voltages make the decimal division above throw
                                                        // DivideByZeroException.
                                                        decimal centerI = bPointCurrent * (1 - percentLerp) + ePointCurrent * percentLerp;

                                                        // One flag covers both limits, so the CSV log below
                                                        // records a single outcome per evaluation.
                                                        bool fail = false;
                                                        string message = "";
                                                        // The band is ±25 mA for both spec versions.
                                                        if (Convert.ToDecimal(i_avg[1]) > centerI + (decimal)(version_1_8_or_higher ? 0.025 : 0.025))
                                                        {
                                                            message = "FAIL: iPpsCLTolerance breached high. Actual average current: " + i_avg[1].ToString() + "A is above allowed: " + (centerI + (decimal)(version_1_8_or_higher ? 0.025 : 0.025)).ToString("0.000") +
                                                                "\n'b' point: (" + bPointCurrent.ToString() + "A, " + bPointVoltage.ToString("0.000") + "V), 'e' point: (" + ePointCurrent.ToString() + "A, " + ePointVoltage.ToString("0.000") +
                                                                "V), measured (" + i_avg[1].ToString() + "A, " + v_avg[1].ToString() + "V) \n";
                                                            // The message carries both points and the measured
                                                            // pair, so the breach can be traced from the report.
                                                            PrintFailure(7, port.PortIndex, 0x00626610, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), new_resistance, port.PPS_Status.OMF, Key, true, message, true);
                                                            fail = true;
                                                        }
                                                        if (Convert.ToDecimal(i_avg[1]) < centerI - (decimal)(version_1_8_or_higher ? 0.025 : 0.025))
                                                        {
                                                            message = "FAIL: iPpsCLTolerance breached low. Actual average current: " + i_avg[1].ToString() + "A is below allowed: " + (centerI - (decimal)(version_1_8_or_higher ? 0.025 : 0.025)).ToString("0.000") +
                                                                "\n'b' point: (" + bPointCurrent.ToString() + "A, " + bPointVoltage.ToString("0.000") + "V), 'e' point: (" + ePointCurrent.ToString() + "A, " + ePointVoltage.ToString("0.000") +
                                                                "V), measured (" + i_avg[1].ToString() + "A, " + v_avg[1].ToString() + "V) \n";
                                                            PrintFailure(7, port.PortIndex, 0x00626620, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), new_resistance, port.PPS_Status.OMF, Key, true, message, true);
                                                            fail = true;
                                                        }

                                                        // Every tolerance evaluation is logged with its
                                                        // limits, pass or fail, whether or not it failed.
                                                        Logger.LogToIPpsCLToleranceCSV(Key, testSourceCaps[port.PortIndex-1].IndexOf(apdo), v_index, current_checksIndex, fail ? "fail" : "pass", (v_avg[1] + cableIRDrop), centerI - (decimal)(version_1_8_or_higher ? 0.025 : 0.025), i_avg[1], centerI + (decimal)(version_1_8_or_higher ? 0.025 : 0.025));
                                                        // Folds this evaluation into the result. The check
                                                        // runs again at every later 50 mA step while both
                                                        // points are held.
                                                        retVal &= !fail;
                                                    }
                                                }
                                                // description 19 loop
                                                if ((v_avg[1] + cableIRDrop) < min_voltage * 0.85)
                                                {
                                                    // The same 85 % rule as the search loop, applied to
                                                    // the cable-corrected average. Example: min_voltage
                                                    // 3.3 V fails below 2.805 V.
                                                    PrintFailure(7, port.PortIndex, 0x00627200, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), new_resistance, port.PPS_Status.OMF, Key, true, "", true);
                                                    retVal = false;
                                                }

                                                // does indicate ocp
                                                if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr) && i_avg[1] < IPpsCLNewMin(max_load))
                                                {
                                                    // Both thresholds come from the requested voltage
                                                    // and from max_load. A voltage below the minimum
                                                    // while the current is still under the limit range
                                                    // is reported.
                                                    PrintFailure(7, port.PortIndex, 0x00627100, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), new_resistance, port.PPS_Status.OMF, Key, true, "", true);
                                                    retVal = false;
                                                }

                                                // Read after the capture, so OMF here is the state
                                                // after this step, while last_omf is the state
                                                // before it.
                                                await GetPPSStatus(port.PortIndex);

                                                // Load Transition Check
                                                if (i_avg[1] < IPpsCLNewMin(max_load))
                                                {
                                                    // Below the current-limit range, the step is graded
                                                    // as an ordinary load transition.
                                                    valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00624100 }));
                                                    retVal &= valCheck;

                                                    // OMF set while the current is still below the limit
                                                    // range is a failure after the transition check.
                                                    if (port.PPS_Status.OMF)
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x00624300, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }
                                                }
                                                else if (i_avg[1] >= IPpsCLNewMin(max_load) && (v_avg[1] + cableIRDrop) >= VPpsNewMin(v_curr))
                                                {
                                                    // From here the four combinations of last_omf and
                                                    // OMF choose the check: staying out of limit,
                                                    // entering it, staying in it or leaving it.
                                                    if (!last_omf && !port.PPS_Status.OMF) {
                                                        valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00625300 }));
                                                        retVal &= valCheck;
                                                    }
                                                    // When the source enters current limit, the next
                                                    // pass sets the first current-limit baseline (see
                                                    // the end of this loop).
                                                    if (!last_omf && port.PPS_Status.OMF)
                                                    {
                                                        // Entering current limit. Both current arguments are
                                                        // max_load because the limit itself does not move
                                                        // during load steps.
                                                        valCheck = await PpsCvClTransitionCheck(Key, max_load, max_load, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00625410, 0x00625420 }));
                                                        retVal &= valCheck;
                                                        first_cl_step = true;
                                                    }

                                                    if (last_omf && port.PPS_Status.OMF)
                                                    {
                                                        // Staying in current limit: the step is checked in
                                                        // CL mode, with max_load as both limits and
                                                        // iLoadStep as the step.
                                                        valCheck = await PpsCLModeCheck(Key, max_load, max_load, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00625500 }));
                                                        retVal &= valCheck;
                                                    }
                                                    if (last_omf && !port.PPS_Status.OMF)
                                                    {
                                                        // Leaving current limit is graded with the present
                                                        // and previous request voltages.
                                                        valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00625610, 0x00625620 }));
                                                        retVal &= valCheck;
                                                    }
                                                }
                                                else if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr))
                                                {
                                                    // Under VPpsNewMin the source is expected to be in
                                                    // current limit. The step is graded as a CL step or
                                                    // as a CV-to-CL entry, and OMF clear afterwards is a
                                                    // failure.
                                                    if (last_omf)
                                                    {
                                                        valCheck = await PpsCLModeCheck(Key, max_load, max_load, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00626200 }));
                                                        retVal &= valCheck;
                                                    }
                                                    else
                                                    {
                                                        valCheck = await PpsCvClTransitionCheck(Key, max_load, max_load, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00626110, 0x00626120 }));
                                                        retVal &= valCheck;
                                                        
                                                        first_cl_step = true;
                                                    }

                                                    if (!port.PPS_Status.OMF)
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x00626400, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }
                                                }

                                                // description 26 loop
                                                if (port.PPS_Status.OMF && (v_avg[1] + cableIRDrop) > VPpsNewMax(v_curr))
                                                {
                                                    // In current limit, the source-side voltage must not
                                                    // exceed VPpsNewMax of the request. Both this report
                                                    // and the one below use the same code, with
                                                    // sub-index 0 here and 1 below.
                                                    PrintFailure(7, port.PortIndex, 0x00628000, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF);
                                                    retVal = false;
                                                }
                                                // Out of current limit, the average current must not
                                                // exceed IPpsCLNewMax of max_load.
                                                if (!port.PPS_Status.OMF && i_avg[1] > IPpsCLNewMax(max_load))
                                                {
                                                    PrintFailure(7, port.PortIndex, 0x00628000, 1, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF);
                                                    retVal = false;
                                                }

                                                // The two drift checks below apply only below R3.1
                                                // V1.8, like the 'b' point.
                                                if (!version_1_8_or_higher)
                                                {
                                                    // description 20 loop
                                                    if (port.PPS_Status.OMF && iFirstClStep != 0)
                                                    {
                                                        // Once a baseline exists, a CL step averaging above
                                                        // 100 mA fails if it sits more than 25 mA under the
                                                        // first or the highest CL step. Example: first 3.050
                                                        // A, highest 3.080 A and present 3.050 A fails on
                                                        // the highest (30 mA).
                                                        if (i_avg[1] > 0.100 && ((iFirstClStep - i_avg[1]) > 0.025 || (iHighCLStep - i_avg[1]) > 0.025))
                                                        {
                                                            string message = " Avg Voltage: " + v_avg[1].ToString("0.00") + " V, Last Step Avg Voltage: " + v_avg[0].ToString("0.00") + " V" +
                                                                         "\n Avg Current: " + i_avg[1].ToString("0.000") + " A, Last Step Avg Current: " + i_avg[0].ToString("0.000") + " A" +
                                                                         "\n First CL Step Avg Current: " + iFirstClStep.ToString("0.000") + "A\n Highest CL Step Avg Current: " + iHighCLStep.ToString("0.000") + "A\n";
                                                            PrintFailure(7, port.PortIndex, 0x00626500, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key, true, message);
                                                            retVal = false;
                                                        }

                                                        // description 21 loop
                                                        if (i_avg[1] - 0.100 > iFirstClStep)
                                                        {
                                                            // A current more than 100 mA above the first CL step
                                                            // also fails. Example: a first step of 3.050 A
                                                            // allows up to 3.150 A.
                                                            string message = " Avg Voltage: " + v_avg[1].ToString("0.00") + " V, RDO Voltage: " + v_curr.ToString() + " V" +
                                                                             "\n Avg Current: " + i_avg[1].ToString("0.000") + " A, First CL Step Avg Current: " + iFirstClStep.ToString("0.000") + " A\n";
                                                            PrintFailure(7, port.PortIndex, 0x00626500, 1, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key, true, message);
                                                            retVal = false;
                                                        }
                                                    }
                                                }

                                                // description 28 loop
                                                if (last_omf && port.PPS_Status.OMF)
                                                {
                                                    // While the port stays in current limit across the
                                                    // step, the transient minimum current must stay
                                                    // above the allowed minimum.
                                                    if(i_min < IPpsCLTransientMin(max_load, iLoadStep)) {
                                                        PrintFailure(7, port.PortIndex, 0x00637000, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key, true, "Min Current: " + i_min.ToString("0.00") + " A\n");
                                                        retVal = false;
                                                    }
                                                }

                                                // The baseline is latched after all of this step's
                                                // checks, so the step that first entered current
                                                // limit is not compared against itself.
                                                if (first_cl_step)
                                                {
                                                    // Example: entering current limit at 3.05 A sets
                                                    // both the first and the highest CL currents to 3.05
                                                    // A, and later steps are measured against them.
                                                    iFirstClStep = iHighCLStep = i_avg[1];
                                                    first_cl_step = false;
                                                }
                                            }
                                        }

                                        // GetPortStatus is called with true before the load steps
                                        // back down, and the loop condition reads the current it
                                        // returns.
                                        await GetPortStatus(port.PortIndex, true);
                                        // iLowCLStep starts at the highest current-limit current
                                        // and tracks the lowest current seen while the load steps
                                        // back down.
                                        double iLowCLStep = iHighCLStep;
                                        // Counts down-steps so that the APDO is re-requested on
                                        // every second step, starting with the first.
                                        int request_RDO = 0;
                                        // Point 8 from top , description 23 loop
                                        while (port.Status.Current > (max_load - (iLoadStep == current_steps[0] ? (float).35 : (float).25)))
                                        {
                                            // The loop runs while the port current stays above
                                            // max_load less 350 mA in the 500 mA pass, or less 250
                                            // mA otherwise. Example: max_load 3 A in the 100 mA
                                            // pass stops once the current is 2.75 A or less.
                                            ct.ThrowIfCancellationRequested();

                                            // keep PDP requests going
                                            if (request_RDO % 2 == 0)
                                                await RequestPower(port.PortIndex, false, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, v_curr);
                                            request_RDO++;

                                            // l_curr follows the load after each decrement, for
                                            // the reports.
                                            l_curr -= iLoadStep;
                                            last_omf = port.PPS_Status.OMF;

                                            currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                            currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(l_curr, 3, MidpointRounding.AwayFromZero));

                                            // The decrement is sent in 10 mA units, like the
                                            // increments on the way up.
                                            Key = await SetLoad(port.PortIndex, true, Convert.ToUInt16(iLoadStep * 100), Convert.ToUInt16(iLoadStep * 100), 0, false, QuadraMAX.SetLoadModes.CrAdjustDecrement);

                                            // This refresh supplies the current that the loop
                                            // condition tests next.
                                            await GetPortStatus(port.PortIndex);
                                            ready = await GetDataReady(Key, 3500);

                                            if (ready)
                                            {
                                                v_avg[0] = v_avg[1];
                                                i_avg[0] = i_avg[1];

                                                v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                                v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);

                                                i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                                i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);

                                                cableIRDrop = cableResistance * i_avg[1];

                                                // Example: CL currents of 3.06, 3.04 and 3.05 A
                                                // leave iLowCLStep at 3.04 A.
                                                if (i_avg[1] < iLowCLStep)
                                                    iLowCLStep = i_avg[1];
                                            }
                                            else
                                            {
                                                QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                                retVal = false;
                                            }

                                            await GetPPSStatus(port.PortIndex);

                                            // Load Transition Check
                                            if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr))
                                            {
                                                // Under VPpsNewMin on the way down, the source must
                                                // still be in current limit, and OMF clear fails
                                                // below.
                                                valCheck = await PpsCLModeCheck(Key, max_load, max_load, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00634100 }));
                                                retVal &= valCheck;
                                                if (!port.PPS_Status.OMF)
                                                {
                                                    PrintFailure(7, port.PortIndex, 0x00634300, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                    retVal = false;
                                                }
                                            }
                                            if ((v_avg[1] + cableIRDrop) >= VPpsNewMin(v_curr) && i_avg[1] >= IPpsCLNewMin(max_load))
                                            {
                                                // The four OMF combinations choose the check, as on
                                                // the rising side, each with codes of its own.
                                                if (last_omf && port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsCLModeCheck(Key, max_load, max_load, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00635300 }));
                                                    retVal &= valCheck;
                                                }
                                                if (last_omf && !port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00635410, 0x00635420 }));
                                                    retVal &= valCheck;
                                                }
                                                if (!last_omf && port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsCvClTransitionCheck(Key, max_load, max_load, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00635510, 0x00635520 }));
                                                    retVal &= valCheck;
                                                }
                                                if (!last_omf && !port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00635610 }));
                                                    retVal &= valCheck;
                                                }
                                            }
                                            // These are separate ifs rather than else-ifs. A step
                                            // with voltage under VPpsNewMin and current under
                                            // IPpsCLNewMin is graded by both this block and the
                                            // first one.
                                            if (i_avg[1] < IPpsCLNewMin(max_load))
                                            {
                                                if (last_omf)
                                                {
                                                    valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00636210, 0x00636220 }));
                                                    retVal &= valCheck;
                                                }
                                                else
                                                {
                                                    valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00636100 }));
                                                    retVal &= valCheck;
                                                }

                                                if (port.PPS_Status.OMF)
                                                {
                                                    PrintFailure(7, port.PortIndex, 0x00636400, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                    retVal = false;
                                                }
                                            }
                                            if (!version_1_8_or_higher)
                                            {
                                                // On the way down in current limit, the current must
                                                // not rise more than 25 mA above the lowest
                                                // current-limit step or above the previous step.
                                                if (port.PPS_Status.OMF && (i_avg[1] - iLowCLStep > 0.025 || i_avg[1] - i_avg[0] > 0.025))
                                                {
                                                    // Example: lowest 3.040 A, previous 3.050 A and
                                                    // present 3.070 A fails on the lowest (30 mA) but
                                                    // not on the previous (20 mA).
                                                    string message = " Avg Voltage: " + v_avg[1].ToString("0.00") + " V, Last Step Avg Voltage: " + v_avg[0].ToString("0.00") + " V" +
                                                                     "\n Avg Current: " + i_avg[1].ToString("0.000") + " A, Last Step Avg Current: " + i_avg[0].ToString("0.000") + " A" +
                                                                     "\n Lowest CL Step Avg Current (during resistance increase steps): " + iLowCLStep.ToString("0.000") + "A\n";
                                                    PrintFailure(7, port.PortIndex, 0x00634400, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key, true, message);
                                                    retVal = false;
                                                }
                                            }

                                        }
                                    }

                                    // The voltage sweep runs only for the minimum-voltage check,
                                    // using the 500 mA step value as a 0.5 V voltage increment.
                                    if (v_curr == min_voltage)
                                    {
                                        // The 500 mA step value doubles as the 0.5 V voltage
                                        // increment and as the step passed to the mode checks.
                                        float iLoadStep = current_steps[0];
                                        // Used only as the v_low index in the disconnect report,
                                        // so that report quotes the first pass's value.
                                        int step_index = 0;

                                        // If the knee passes ended without a contract, the loss is
                                        // reported and the port reconnected before the sweep.
                                        if (!port.Status.ContractExists)
                                        {
                                            PrintFailure(7, port.PortIndex, 0x00660000, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                            retVal = false;

                                            await SetPortConnect(port.PortIndex, 0);
                                            await Task.Delay(500);
                                            await SetPortConnect(port.PortIndex, 1);
                                            await WaitForContract(port, testSourceCaps[port.PortIndex - 1][0].Voltage, ct);
                                        }

                                        ct.ThrowIfCancellationRequested();
                                        

                                        // The sweep load starts 350 mA below op_current, not below
                                        // max_load. Example: op_current 3 A gives 2.65 A.
                                        float l_curr = op_current - (float)0.350;
                                        // Starts false, so the first step is graded as if the
                                        // source had been out of current limit.
                                        bool last_omf = false;

                                        if (v_curr != Convert.ToSingle(voltages[port.PortIndex - 1][1]))
                                        {
                                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                                            voltages[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v_curr, 3, MidpointRounding.AwayFromZero));
                                        }

                                        // The Key of this request is not kept, so its capture is
                                        // not graded.
                                        await RequestPower(port.PortIndex, false, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, v_curr);

                                        currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                        currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(l_curr, 3, MidpointRounding.AwayFromZero));
                                        // jump to last step, turn on
                                        await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CR);
                                        // One CR set and three increments of l_curr * 25 build
                                        // l_curr in quarters, all sent with enable false.
                                        for (int x = 1; x < 4; x++)
                                        {
                                            await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CrAdjustIncrement);
                                        }


                                        await GetPortStatus(port.PortIndex);
                                        await GetPPSStatus(port.PortIndex);

                                        // The starting average is the status voltage, not a
                                        // capture, so the first step's [0] is that reading.
                                        v_avg[1] = port.Status.Voltage;

                                        // description #14 loop
                                        float new_v_curr = v_curr;
                                        // new_op_current is op_current cut to PDP / voltage as the
                                        // voltage rises on power-limited APDOs. last_op_current
                                        // keeps the previous step's value.
                                        float new_op_current = op_current;
                                        float last_op_current = op_current;
                                        while (new_v_curr < apdo.MaxVoltage)
                                        {
                                            // The loop stops once new_v_curr reaches
                                            // apdo.MaxVoltage. Since the step is clamped, the
                                            // maximum itself is always requested.
                                            ct.ThrowIfCancellationRequested();

                                            // If the load dropped out (zero current), it is
                                            // reprogrammed in the same four quarter-steps before
                                            // the next voltage step.
                                            if (VoltageRange(port.Status.Current, 0))
                                            {
                                                // The zero-current test uses the status read after
                                                // the previous step.
                                                await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CR);
                                                for (int x = 1; x < 4; x++)
                                                {
                                                    await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CrAdjustIncrement);
                                                }
                                            }

                                            // The voltage is clamped to the APDO maximum. Example:
                                            // 3.3 V rises in 0.5 V steps to 10.8 V and then to
                                            // 11.0 V.
                                            new_v_curr = Math.Min(new_v_curr + iLoadStep, apdo.MaxVoltage);

                                            // update PDP
                                            if (apdo.PowerLimited && pdp > 0)
                                            {
                                                last_op_current = new_op_current;
                                                // Example: PDP 27 W with op_current 3 A keeps 3 A
                                                // through 8.8 V, then gives 27 / 9.3 ≈ 2.90 A at 9.3
                                                // V.
                                                new_op_current = Math.Min((pdp/new_v_curr), op_current);
                                            }


                                            last_omf = port.PPS_Status.OMF;
                                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                                            // Each step stores the new request voltage with the
                                            // previous one in [0], and the CV transition checks
                                            // compare the two.
                                            voltages[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(new_v_curr, 3, MidpointRounding.AwayFromZero));
                                            // The request keeps op_current as its current even on
                                            // power-limited APDOs. new_op_current serves only the
                                            // thresholds and checks.
                                            Key = await RequestPower(port.PortIndex, true, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, new_v_curr, false);

                                            await GetPortStatus(port.PortIndex);
                                            bool ready = await GetDataReady(Key, 3500);

                                            if (ready)
                                            {
                                                v_avg[0] = v_avg[1];
                                                i_avg[0] = i_avg[1];

                                                v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                                v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);

                                                i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                                i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);
                                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(i_avg[1]);

                                                cableIRDrop = cableResistance * i_avg[1];
                                            }
                                            else
                                            {
                                                QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                                retVal = false;
                                            }

                                            // Step 5.k
                                            if (port.Status.Voltage < 0.800 || v_avg[1] < vSafe0V_max)
                                            {
                                                QMController.SetVerified(Key);
                                                // The step is quoted in mV here because it is a
                                                // voltage step, and the last voltage is
                                                // v_low[step_index] from the first search pass.
                                                QDView.DisplayResults("Result Graph #" + Key + ":\nINCONSISTENT: Port " + port.PortIndex + " disconnected after tester stepped voltage in " + (iLoadStep * 1000).ToString() +
                                                        " mV until voltage reached " + (v_avg[0]).ToString("0.00") + " V.\nLast time " + v_low[step_index].ToString("0.00") +
                                                        " V was recorded.\n RDO Voltage: " + v_curr + " V, Current: " + op_current + " A.\nCould not step around knee and back.\n");
                                                retVal = false;
                                                port.HardResetReceived = port.DisconnectReceived = false;
                                            }
                                            else
                                            {
                                                // description #19 loop
                                                if ((v_avg[1] + cableIRDrop) < min_voltage * 0.85)
                                                {
                                                    // min_voltage is the value the setup loop left, so a
                                                    // raised minimum also raises this limit.
                                                    PrintFailure(7, port.PortIndex, 0x00668200, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                    retVal = false;
                                                }

                                                // description #22 loop
                                                if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr) && i_avg[1] < IPpsCLNewMin(new_op_current))
                                                {
                                                    PrintFailure(7, port.PortIndex, 0x00668100, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                    retVal = false;
                                                }

                                                await GetPPSStatus(port.PortIndex);

                                                // Load Transition Check
                                                if (i_avg[1] < IPpsCLNewMin(new_op_current))
                                                {
                                                    // Out of current limit, the voltage step is graded
                                                    // as a CV transition between the present and
                                                    // previous request voltages, with five failure
                                                    // codes.
                                                    valCheck = await PpsCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00665110, 0x00665120, 0x00665130, 0x00665140, 0x00665150 }));
                                                    retVal &= valCheck;

                                                    // description #28 loop
                                                    if (port.PPS_Status.OMF)
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x00665300, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }
                                                }
                                                // description #29 loop
                                                else if (i_avg[1] >= IPpsCLNewMin(new_op_current) && (v_avg[1] + cableIRDrop) >= VPpsNewMin(v_curr))
                                                {
                                                    // Between the two thresholds, the OMF pair before
                                                    // and after the step chooses the check, as in the
                                                    // knee passes. A CV-to-CV step gets the five-code CV
                                                    // transition check.
                                                    if (!last_omf && !port.PPS_Status.OMF)
                                                    {
                                                        valCheck = await PpsCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00666310, 0x00666320, 0x00666330, 0x00666340, 0x00666350 }));
                                                        retVal &= valCheck;
                                                    }
                                                    if (!last_omf && port.PPS_Status.OMF)
                                                    {
                                                        // The limit checks get the present and previous
                                                        // power-limited currents, which differ only on
                                                        // power-limited APDOs.
                                                        valCheck = await PpsCvClTransitionCheck(Key, new_op_current, last_op_current, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00666410, 0x00666420 }));
                                                        retVal &= valCheck;
                                                    }
                                                    if (last_omf && port.PPS_Status.OMF)
                                                    {
                                                        valCheck = await PpsCLModeCheck(Key, new_op_current, last_op_current, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00666500 }));
                                                        retVal &= valCheck;
                                                    }
                                                    if (last_omf && !port.PPS_Status.OMF)
                                                    {
                                                        valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00666610, 0x00666620 }));
                                                        retVal &= valCheck;
                                                    }
                                                }
                                                // description #30 loop
                                                else if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr))
                                                {
                                                    if (last_omf)
                                                    {
                                                        valCheck = await PpsCLModeCheck(Key, new_op_current, last_op_current, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00667200 }));
                                                        retVal &= valCheck;
                                                    }
                                                    else
                                                    {
                                                        valCheck = await PpsCvClTransitionCheck(Key, new_op_current, last_op_current, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00667110, 0x00667120 }));
                                                        retVal &= valCheck;
                                                    }

                                                    if (!port.PPS_Status.OMF)
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x00667400, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }
                                                }
                                            }
                                        }

                                        // Point 8 from top (just like in load)
                                        // description #31 loop
                                        await GetPortStatus(port.PortIndex, true);
                                        float load_setting = op_current - (iLoadStep == current_steps[0] ? (float).35 : (float).25);

                                        while (new_v_curr > v_curr)
                                        {
                                            // The downward sweep retraces from where the upward
                                            // sweep stopped back to v_curr, on its own grid.
                                            // Example: from 11.0 V it requests 10.5, 10.0 … 4.0
                                            // and 3.5 V, then 3.3 V.
                                            ct.ThrowIfCancellationRequested();

                                            // Step back down by 0.5 V, clamped so the last request
                                            // is exactly v_curr.
                                            new_v_curr = Math.Max(new_v_curr - vTestStep, v_curr);

                                            // update PDP
                                            if (apdo.PowerLimited && pdp > 0)
                                            {
                                                // The power-limited current is recomputed at each
                                                // lower voltage, so it climbs back toward
                                                // op_current.
                                                last_op_current = new_op_current;
                                                new_op_current = Math.Min((pdp / new_v_curr), op_current);
                                            }
                                            
                                            last_omf = port.PPS_Status.OMF;
                                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                                            voltages[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(new_v_curr, 3, MidpointRounding.AwayFromZero));

                                            // The request keeps op_current as its current
                                            // argument, as on the way up.
                                            Key = await RequestPower(port.PortIndex, true, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, new_v_curr, false);

                                            await GetPortStatus(port.PortIndex);
                                            bool ready = await GetDataReady(Key, 3500);

                                            if (ready)
                                            {
                                                v_avg[0] = v_avg[1];
                                                i_avg[0] = i_avg[1];

                                                v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                                v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);

                                                i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                                i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);

                                                cableIRDrop = cableResistance * i_avg[1];
                                            }
                                            else
                                            {
                                                QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                                retVal = false;
                                            }

                                            await GetPPSStatus(port.PortIndex);

                                            // description #32 loop
                                            if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr))
                                            {
                                                // On the way down, a voltage under VPpsNewMin of
                                                // v_curr must still be current limit, and OMF clear
                                                // fails below.
                                                valCheck = await PpsCLModeCheck(Key, new_op_current, last_op_current, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00675100 }));
                                                retVal &= valCheck;
                                                
                                                if (!port.PPS_Status.OMF)
                                                {
                                                    PrintFailure(7, port.PortIndex, 0x00675300, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                    retVal = false;
                                                }
                                            }
                                            // description #32 loop
                                            if ((v_avg[1] + cableIRDrop) >= VPpsNewMin(v_curr) && i_avg[1] >= IPpsCLNewMin(new_op_current))
                                            {
                                                if (last_omf && port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsCLModeCheck(Key, new_op_current, last_op_current, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00676310 }));
                                                    retVal &= valCheck;
                                                }
                                                if (last_omf && !port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00676410, 0x00676420 }));
                                                    retVal &= valCheck;
                                                }
                                                if (!last_omf && port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsCvClTransitionCheck(Key, new_op_current, last_op_current, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00676510, 0x00676520 }));
                                                    retVal &= valCheck;
                                                }
                                                if (!last_omf && !port.PPS_Status.OMF)
                                                {
                                                    valCheck = await PpsCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00676610, 0x00676620, 0x00676630, 0x00676640, 0x00676650 }));
                                                    retVal &= valCheck;
                                                }
                                            }
                                            // description #33 loop
                                            if(i_avg[1] < IPpsCLNewMin(new_op_current))
                                            {
                                                if (last_omf)
                                                {
                                                    valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00677210, 0x00677220 }));
                                                    retVal &= valCheck;
                                                }
                                                else
                                                {
                                                    valCheck = await PpsCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x00677110, 0x00677120, 0x00677130, 0x00677140, 0x00677150 }));
                                                    retVal &= valCheck;
                                                }
                                                
                                                if (port.PPS_Status.OMF)
                                                {
                                                    PrintFailure(7, port.PortIndex, 0x00677400, 0, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                    retVal = false;
                                                }
                                            }
                                        }
                                    }

                                    // The current-limit sweep runs only for the maximum-current
                                    // check.
                                    if (op_current == apdo.MaxCurrent)
                                    {
                                        // The limit sweep steps the requested current limit rather
                                        // than the load, in 500 mA steps.
                                        float iLoadStep = current_steps[0];
                                        int step_index = 0;

                                        // setup load to point 2
                                        if (!port.Status.ContractExists)
                                        {
                                            PrintFailure(7, port.PortIndex, 0x006A0000, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                            retVal = false;

                                            await SetPortConnect(port.PortIndex, 0);
                                            await Task.Delay(500);
                                            await SetPortConnect(port.PortIndex, 1);
                                            await WaitForContract(port, testSourceCaps[port.PortIndex - 1][0].Voltage, ct);
                                        }

                                        ct.ThrowIfCancellationRequested();
                                        
                                        // The load again starts 350 mA below op_current, which
                                        // here equals the APDO maximum.
                                        float l_curr = op_current - (float)0.350;
                                        bool last_omf = false;
                                        if (v_curr != Convert.ToSingle(voltages[port.PortIndex - 1][1]))
                                        {
                                            voltages[port.PortIndex - 1][0] = voltages[port.PortIndex - 1][1];
                                            voltages[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v_curr, 3, MidpointRounding.AwayFromZero));
                                        }

                                        // As in the voltage sweep, this request's capture is not
                                        // graded.
                                        await RequestPower(port.PortIndex, false, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, op_current, op_current, false, v_curr);

                                        currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                        currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(l_curr, 3, MidpointRounding.AwayFromZero));
                                        // jump to last step, turn on
                                        await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CR);
                                        // Two increments here plus the enabled one below make four
                                        // quarters, as in the knee passes.
                                        for (int x = 1; x < 3; x++)
                                        {
                                            await SetLoad(port.PortIndex, false, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CrAdjustIncrement);
                                        }

                                        Key = await SetLoad(port.PortIndex, true, Convert.ToUInt16(l_curr * 25), Convert.ToUInt16(l_curr * 25), 0, false, QuadraMAX.SetLoadModes.CrAdjustIncrement);

                                        await GetPortStatus(port.PortIndex);
                                        bool ready = await GetDataReady(Key, 3500);

                                        if (ready)
                                        {
                                            v_avg[0] = v_avg[1];
                                            i_avg[0] = i_avg[1];

                                            v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                            v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);
                                            v_min = v_vals.Min();

                                            i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                            i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);
                                            currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                            currents[port.PortIndex - 1][1] = Convert.ToDecimal(i_avg[1]);

                                            cableIRDrop = cableResistance * i_avg[1];

                                            // This entry joins whatever the last knee pass left in
                                            // v_diff, until the list is cleared below.
                                            v_diff.Add(v_avg[0] - v_avg[1]);
                                        }
                                        else
                                        {
                                            QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                            retVal = false;
                                        }
                                        QMController.SetVerified(Key);

                                        // A drop under 0.8 V after the jump is reported, and the
                                        // contract is re-established at the voltage under test.
                                        // The limit sweep is skipped in that case.
                                        if (port.Status.Voltage < 0.800)
                                        {
                                            // This WaitForContract call also receives 3500 and the
                                            // voltage under test. The drop is then reported and
                                            // the sweep is skipped.
                                            await WaitForContract(port, 5, ct, 3500, voltage_checks[v_index]);
                                            PrintFailure(7, port.PortIndex, 0x006A0000, 1, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                            retVal = false;
                                            port.HardResetReceived = port.DisconnectReceived = false;
                                        }
                                        else
                                        {
                                            await GetPPSStatus(port.PortIndex);

                                            // The load resistance at the starting point, which
                                            // bounds the first lower limit.
                                            resistance = v_avg[1] / i_avg[1];

                                            v_diff.Clear();
                                            v_diff.Add(0);

                                            // esr loop
                                            float new_op_current = op_current;
                                            // description #15 loop
                                            while (Convert.ToDouble(new_op_current-iLoadStep)*resistance > (apdo.MinVoltage+apdo.MinVoltage*.05) && Math.Round(new_op_current-iLoadStep, 3, MidpointRounding.AwayFromZero)>=1)
                                            {
                                                // The limit drops while (limit − step) × resistance
                                                // stays above 105 % of the advertised minimum and
                                                // the next limit, rounded, is at least 1 A. Example:
                                                // 3 A, 2.0 Ω and a 3.3 V minimum step to 2.5 A and
                                                // 2.0 A, then stop because 1.5 × 2.0 = 3.0 V is
                                                // under 3.465 V.
                                                ct.ThrowIfCancellationRequested();
                                                
                                                new_op_current -= iLoadStep;
                                                // The current limit that takes effect is the
                                                // requested limit or max_load, whichever is lower.
                                                // Transition checks compare against it and against
                                                // the limit one step away.
                                                float current_limit = Math.Min(new_op_current, max_load);
                                                last_omf = port.PPS_Status.OMF;

                                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(new_op_current, 3, MidpointRounding.AwayFromZero));
                                                // The request carries the new limit as its current,
                                                // at the unchanged voltage v_curr.
                                                Key = await RequestPower(port.PortIndex, true, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, new_op_current, new_op_current, false, v_curr, false);

                                                await GetPortStatus(port.PortIndex);
                                                ready = await GetDataReady(Key, 3500);

                                                if (ready)
                                                {
                                                    v_avg[0] = v_avg[1];
                                                    i_avg[0] = i_avg[1];

                                                    v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                                    v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);
                                                    
                                                    i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                                    i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);

                                                    cableIRDrop = cableResistance * i_avg[1];

                                                    v_diff.Add(v_avg[0] - v_avg[1]);
                                                    // Recomputed from each capture, so the loop bound
                                                    // follows the load as the source goes into limit.
                                                    resistance = v_avg[1] / i_avg[1];
                                                }
                                                else
                                                {
                                                    QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                                    retVal = false;
                                                }

                                                // A port under 0.8 V, or an average under
                                                // vSafe0V_max, is reported as a disconnect. The loop
                                                // still continues to its own bound.
                                                if (port.Status.Voltage < 0.800 || v_avg[1] < vSafe0V_max)
                                                {
                                                    QMController.SetVerified(Key);
                                                    QDView.DisplayResults("Result Graph #" + Key + ":\nINCONSISTENT: Port " + port.PortIndex + " disconnected after tester stepped Current Limit set-point in " + (iLoadStep * 1000).ToString() +
                                                            " mA until voltage reached " + (v_avg[0]).ToString("0.00") + " V.\nLast time " + v_low[step_index].ToString("0.00") +
                                                            " V was recorded.\n RDO Voltage: " + v_curr + " V, Current: " + op_current + " A.\nCould not step around knee and back.\n");
                                                    retVal = false;
                                                    port.HardResetReceived = port.DisconnectReceived = false;
                                                }
                                                else
                                                {
                                                    // description #19 loop
                                                    if ((v_avg[1] + cableIRDrop) < min_voltage * 0.85)
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x006A8200, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }
                                                    // description #22 loop
                                                    if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr) && i_avg[1] < IPpsCLNewMin(current_limit))
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x006A8100, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }

                                                    await GetPPSStatus(port.PortIndex);

                                                    // Load Transition Check
                                                    if (i_avg[1] < IPpsCLNewMin(current_limit))
                                                    {
                                                        valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006A5100 }));
                                                        retVal &= valCheck;

                                                        // description #28 loop
                                                        if (port.PPS_Status.OMF)
                                                        {
                                                            PrintFailure(7, port.PortIndex, 0x006A5300, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                            retVal = false;
                                                        }
                                                    }
                                                    // description #29 loop
                                                    else if (i_avg[1] >= IPpsCLNewMin(current_limit) && (v_avg[1] + cableIRDrop) >= VPpsNewMin(v_curr))
                                                    {
                                                        // CV <=> IL
                                                        if (!last_omf && !port.PPS_Status.OMF)
                                                        {
                                                            valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006A6300 }));
                                                            retVal &= valCheck;
                                                        }
                                                        if (!last_omf && port.PPS_Status.OMF)
                                                        {
                                                            // A CV-to-CL entry is graded against the present
                                                            // limit and the limit one step higher, which was in
                                                            // force before this step.
                                                            valCheck = await PpsCvClTransitionCheck(Key, current_limit, current_limit + iLoadStep, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006A6410, 0x006A6420 }));
                                                            retVal &= valCheck;    
                                                        }

                                                        // CL mode check
                                                        if (last_omf && port.PPS_Status.OMF)
                                                        {
                                                            // The step argument is 0 here, while the load-step
                                                            // sections pass iLoadStep. In this sweep the load
                                                            // stays fixed.
                                                            valCheck = await PpsCLModeCheck(Key, current_limit, current_limit + iLoadStep, 0, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006A6500 }));
                                                            retVal &= valCheck;
                                                        }

                                                        // CL <=> CV
                                                        if (last_omf && !port.PPS_Status.OMF)
                                                        {
                                                            valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006A6610, 0x006A6620 }));
                                                            retVal &= valCheck;
                                                        }
                                                    }
                                                    // description #30 loop
                                                    else if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr))
                                                    {
                                                        if (last_omf)
                                                        {
                                                            valCheck = await PpsCLModeCheck(Key, current_limit, current_limit + iLoadStep, 0, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006A7200 }));
                                                            retVal &= valCheck;
                                                        }
                                                        else
                                                        {
                                                            valCheck = await PpsCvClTransitionCheck(Key, current_limit, current_limit + iLoadStep, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006A7110, 0x006A7120 }));
                                                            retVal &= valCheck;
                                                        }

                                                        if (!port.PPS_Status.OMF)
                                                        {
                                                            PrintFailure(7, port.PortIndex, 0x006A7400, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                            retVal = false;
                                                        }
                                                    }
                                                }
                                            }

                                            // return to op_current
                                            await GetPortStatus(port.PortIndex, true);
                                            // Pending interrupts are settled before the limit is
                                            // stepped back up to op_current.
                                            await WaitForInterrupts(port, ct);
                                            // description #17 loop
                                            float load_setting = op_current - (iLoadStep == current_steps[2] ? (float).35 : (float).25);



                                            // Raise the requested limit in 500 mA steps until it
                                            // reaches op_current again.
                                            while (new_op_current < op_current)
                                            {
                                                ct.ThrowIfCancellationRequested();

                                                // Example: after stopping at 2.0 A, the requests are
                                                // 2.5 A and then 3.0 A, ending at op_current.
                                                new_op_current += iLoadStep;
                                                // current_limit − iLoadStep is the limit in force
                                                // before this step, and the checks below pass it as
                                                // the previous limit.
                                                float current_limit = Math.Min(new_op_current, max_load);
                                                last_omf = port.PPS_Status.OMF;

                                                currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                                                currents[port.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(new_op_current, 3, MidpointRounding.AwayFromZero));
                                                Key = await RequestPower(port.PortIndex, true, testSourceCaps[port.PortIndex - 1].IndexOf(apdo) + 1, new_op_current, new_op_current, false, v_curr, false);

                                                await GetPortStatus(port.PortIndex);
                                                ready = await GetDataReady(Key, 3500);

                                                if (ready)
                                                {
                                                    v_avg[0] = v_avg[1];
                                                    i_avg[0] = i_avg[1];

                                                    v_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.Value.Value).ToList();
                                                    v_avg[1] = Math.Round(v_vals.GetRange(v_vals.Count / 2, v_vals.Count - (v_vals.Count / 2 + 1)).Average(), 2);

                                                    i_vals = QuadDraw.QMController.PortDataList(Key, port.PortIndex).Select(x => x.IValue.Value).ToList();
                                                    i_avg[1] = Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 3);

                                                    cableIRDrop = cableResistance * i_avg[1];
                                                }
                                                else
                                                {
                                                    QDView.DisplayResults("FAILURE: Graph #" + Key + " data not ready.");
                                                    retVal = false;
                                                }

                                                await GetPPSStatus(port.PortIndex);

                                                // Load Transition Check
                                                if ((v_avg[1] + cableIRDrop) < VPpsNewMin(v_curr))
                                                {
                                                    valCheck = await PpsCLModeCheck(Key, current_limit, current_limit - iLoadStep, 0, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006B5100 }));
                                                    retVal &= valCheck;
                                                    if (!port.PPS_Status.OMF)
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x006B5300, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }
                                                }
                                                // description #32 loop
                                                if ((v_avg[1] + cableIRDrop) >= VPpsNewMin(v_curr) && i_avg[1] >= IPpsCLNewMin(current_limit))
                                                {
                                                    if (last_omf && port.PPS_Status.OMF)
                                                    {
                                                        valCheck = await PpsCLModeCheck(Key, current_limit, current_limit - iLoadStep, 0, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006B6300 }));
                                                        retVal &= valCheck;
                                                    }
                                                    if (last_omf && !port.PPS_Status.OMF)
                                                    {
                                                        valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006B6410, 0x006B6420 }));
                                                        retVal &= valCheck;
                                                    }
                                                    if (!last_omf && port.PPS_Status.OMF)
                                                    {
                                                        valCheck = await PpsCvClTransitionCheck(Key, current_limit, current_limit - iLoadStep, iLoadStep, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006B6510, 0x006B6520 }));
                                                        retVal &= valCheck;
                                                    }
                                                    if (!last_omf && !port.PPS_Status.OMF)
                                                    {
                                                        valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006B6610 }));
                                                        retVal &= valCheck;
                                                    }
                                                }
                                                // description #33 loop
                                                if (i_avg[1] < IPpsCLNewMin(current_limit))
                                                {

                                                    if (last_omf)
                                                    {
                                                        valCheck = await PpsCLCVTransitionCheck(Key, Convert.ToDouble(voltages[port.PortIndex - 1][1]), Convert.ToDouble(voltages[port.PortIndex - 1][0]), port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006B7210, 0x006B7220 }));
                                                        retVal &= valCheck;
                                                    }
                                                    else
                                                    {
                                                        valCheck = await PpsLoadTransitionCheck(Key, port.PortIndex, new KeyValuePair<int, List<int>>(7, new List<int>() { 0x006B7100 }));
                                                        retVal &= valCheck;
                                                    }

                                                    if (port.PPS_Status.OMF)
                                                    {
                                                        PrintFailure(7, port.PortIndex, 0x006B7400, 0, Convert.ToSingle(voltages[port.PortIndex - 1][1]), Convert.ToSingle(currents[port.PortIndex - 1][1]), port.PPS_Status.OMF, Key);
                                                        retVal = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // The load is switched off after each voltage check, so the next
                                // voltage starts unloaded.
                                await SetLoad(port.PortIndex, enable: false, ld: 0, hd: 0, toff: 0, softReset: false, QuadraMAX.SetLoadModes.CC);
                            }
                        }

                        // The last current pair ends at 0 A, since the load was switched off after
                        // the final voltage check.
                        currents[port.PortIndex - 1][0] = currents[port.PortIndex - 1][1];
                        currents[port.PortIndex - 1][1] = 0;

                        // The port is disconnected before the next port is tested.
                        await SetPortConnect(port.PortIndex, 0);
                    }
                    }
                    catch (OperationCanceledException oce)
                    {
                        // Cancellation counts as a failure and is passed on to the caller.
                        retVal = false;
                        // The finally block runs before the exception reaches the caller, so
                        // TestResult still receives false.
                        throw oce;
                    }
                    catch (Exception)
                    {
                        // Any other exception also counts as a failure and is rethrown unchanged.
                        retVal = false;
                        throw;
                    }
                }
                finally
                {
                    // The off message is sent under the same setting test that sent the on
                    // message.
                    if (QuadDraw.Properties.Settings.Default.LoadTestIsolateP1)
                        await QMController.SendGeneralMessage(1, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, 0);

                    // The default load rate is restored and the result is recorded, even on
                    // cancellation or error.
                    QuadDraw.Properties.Settings.Default.RateLoad = 15;

                    // TestResult gets the final retVal, which is false for any exception that
                    // reached a catch block.
                    TestResult(retVal);
                }

                // Reached only when no exception escaped. Cancellations and errors leave through
                // the rethrows instead, after the finally block.
                return retVal;
            }
        }
    }
}
