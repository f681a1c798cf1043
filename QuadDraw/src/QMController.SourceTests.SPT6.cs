/*
 * Runs a programmable-supply step test on each port under test. For every PPS capability the port
 * advertises, it forms a contract at the capability's minimum voltage under several load currents.
 * It then walks the requested voltage up to the maximum and back down in fixed steps, checking
 * measured voltage averages and transition timings along the way. Each RequestPower or SetLoad
 * call returns a graph key: the samples behind that key feed the monotonic-voltage checks, and the
 * same key goes to the transition-check helpers. The shared per-port voltages and currents arrays
 * carry the previous and new setpoint pairs that failure reports print. A failed check clears
 * retVal but the test goes on; cancellation or any other exception marks failure and rethrows, and
 * the finally block removes port 1 ground isolation and records the result.
 */
namespace QuadDraw
{
    #region Standard Namespaces
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using System.Threading;
    using System.Threading.Tasks;
    #endregion

    #region External Namespaces
    using static QuadraMAX;
    using QuadDraw.Properties;
    #endregion

    public static partial class QMController
    {
        /// <summary>Source Tests Class</summary>
        public static partial class SourceTests
        {
            /// <summary>PPS Voltage Step Test</summary>
            public static async Task<bool> Test_PPSVoltageStep(CancellationToken ct)
            {
                // initialize variables
                Boolean retVal = true;
                // valCheck holds each helper check's result. It is folded into retVal with &=, so
                // one failure stays recorded while every later check still runs.
                Boolean valCheck = false;

                // Cancellation is checked before any results are printed or any hardware command
                // is sent.
                ct.ThrowIfCancellationRequested();

                // begin results
                QDView.DisplayResults("");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("TD SPT.6 PPS Voltage Step Test");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("");

                // key is the graph key returned by the most recent RequestPower or SetLoad call.
                // It selects the capture that PortDataList and GetDataReady work on, and it is
                // printed in result and failure messages.
                UInt16 key = 0;
                // The whole up and down sweep is repeated once for each step size, so small steps
                // cost many requests. For example, from 5.0 V to 21.0 V a 0.02 V step issues 800
                // upward requests alone.
                float[] voltage_steps = { 0.02f, 0.1f, 0.5f }; // in Volts
                // Only entry 0 keeps its value. Entries 1 and 2 are rewritten for every APDO from
                // that APDO's current limit before the current loop reads them.
                float[] current_checks = { 1.0f, 0.0f, 0.0f }; // in Amps
                // ready tells whether GetDataReady saw the capture complete within its timeout;
                // only a ready capture is averaged.
                Boolean ready = false;
                // Both averages cover the later half of a capture. Each voltage step compares the
                // new average with the previous one, and both are reset to zero at the start of
                // every current.
                double last_v_avg = 0.0f;
                double curr_v_avg = 0.0f;
                // v_vals receives the sample values of one capture, taken from the value part of
                // each PortDataList item.
                List<double> v_vals;

                try
                {
                    // All ports are disconnected and static loads are set up before any port is
                    // connected, so each port under test starts from a disconnected state.
                    await DisconnectAllPorts();
                    await SetupMaxStaticLoads(ct);

                    // When the setting is on, port 1 ground isolation is enabled for the whole
                    // test and turned off again in the finally block, including when the test
                    // throws.
                    if (Settings.Default.LoadTestIsolateP1)
                    {
                        await SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 1);// disable AUX port for P1
                        QDView.DisplayResults("\nIMPORTANT: Port 1 Ground Isolated");
                    }

                    // underTest and the per-port arrays are indexed from zero while PortIndex
                    // counts from one, hence PortIndex - 1 everywhere below.
                    foreach (QMPort p in AllPorts().Where(x => underTest[x.PortIndex - 1]))
                    {
                        ct.ThrowIfCancellationRequested();

                        // voltages and currents hold one pair per port: element 0 is the previous
                        // setpoint and element 1 the new one. Every step copies [1] into [0]
                        // before writing the new target. PrintFailure and the CV transition checks
                        // read these pairs. They start at a 0 to 5 V step with zero current.
                        voltages[p.PortIndex - 1][0] = 0;
                        voltages[p.PortIndex - 1][1] = 5;
                        currents[p.PortIndex - 1][0] = 0;
                        currents[p.PortIndex - 1][1] = 0;

                        // These flags are cleared before SetPortConnect, so any true value read
                        // later was set after this connect.
                        p.Status.ContractExists = false;

                        bool lastAPDO = false;
                        int lastAPDOindex = -1;

                        p.HardResetReceived = p.DisconnectReceived = false;
                        await SetPortConnect(p.PortIndex, 1);
                        await WaitForContract(p, 5.0f, ct);

                        bool apdo_found = false;

                        // The cable resistance is only shown in the message below; it is
                        // multiplied by 1000 there to print it in milliohms.
                        double cableResistance = GetCableResistanceForPort(p.PortIndex);

                        // pdp is read once, right after the first contract. It caps the highest
                        // test current of power-limited APDOs and is printed beside each of them.
                        ushort pdp = p.Status.PDP;

                        // print all APDO's at the start
                        QDView.DisplayResults("APDO Capabilities:");
                        // Lists every PPS capability with its zero-based position in
                        // testSourceCaps. lastAPDOindex ends as the position of the last PPS
                        // entry, which later decides which APDO also runs the middle current.
                        foreach (QMPort.SourceCapability apdo in testSourceCaps[p.PortIndex - 1].Where(x => x.Type == QMPort.SourceCapability.PDO_Type.PPS))
                        {
                            lastAPDOindex = (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo);
                            // The PDP suffix is added only for power-limited APDOs; the position
                            // printed here is zero-based, while requests below send position + 1.
                            QDView.DisplayResults("\nSource Capability Object #: " + (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + "\n" + apdo.ToString() + (apdo.PowerLimited ? "\n PDP: " + pdp:""));
                        }

                        QDView.DisplayResults("\nCable Resistance: " + cableResistance * 1000.0 + " mΩ");
                        // One message reports which single-item modes are on. Each part is empty
                        // when its setting is off, so with all three off only an empty line is
                        // shown.
                        QDView.DisplayResults(
                            (Settings.Default.PpsTestSingleAPDO ?
                            "\nIMPORTANT: Single APDO Mode\n Testing only APDO #" + Settings.Default.PpsSingleApdoIndex + "\n" : "") +
                            (Settings.Default.PpsTestSingleCurrent ?
                            "\nIMPORTANT: Single Current Mode\n Testing only Current Check #" + Settings.Default.PpsSingleCurrentIndex + "\n" : "") +
                            (Settings.Default.PpsSingleVoltageStep ?
                            "\nIMPORTANT: Single Voltage Step Mode\n Testing only Voltage Step #" + Settings.Default.PpsSingleVoltageStepIndex + "\n" : ""));

                        // Compares (revision major, revision minor, version major, version minor)
                        // in that order against 3, 1, 1, 8. For example, 3.1 with version 1.7
                        // gives false, 3.1 with version 1.8 gives true, and revision 3.2 gives
                        // true whatever the version. Without vifUsed or a paired entry for the
                        // port, the flag stays false and the older rule below applies.
                        bool version_1_8_or_higher = false;
                        if (vifUsed && paired.ContainsKey(p.PortIndex)) {
                            if (paired[p.PortIndex].PD_Spec_Revision_Major > 3)
                                version_1_8_or_higher = true;
                            else if (paired[p.PortIndex].PD_Spec_Revision_Major == 3) {
                                if (paired[p.PortIndex].PD_Spec_Revision_Minor > 1)
                                    version_1_8_or_higher = true;
                                else if (paired[p.PortIndex].PD_Spec_Revision_Minor == 1) {
                                    if (paired[p.PortIndex].PD_Spec_Version_Major > 1)
                                        version_1_8_or_higher = true;
                                    else if (paired[p.PortIndex].PD_Spec_Version_Major == 1) {
                                        if (paired[p.PortIndex].PD_Spec_Version_Minor >= 8)
                                            version_1_8_or_higher = true;
                                    }
                                }
                            }
                        }

                        if (version_1_8_or_higher) {
                            // Both checks scan every entry in testSourceCaps, not only PPS ones.
                            // Any MaxVoltage within 0.1 of 5.9, such as 5.9 or 5.95, counts as the
                            // 5 V APDO.
                            if(testSourceCaps[p.PortIndex - 1].Any(x => Math.Abs(x.MaxVoltage - 5.9f) < 0.1f)) {
                                QDView.DisplayResults("FAILURE: PD ports supporting PD R3.1 V1.8 and above must not have the 5V APDO");
                                retVal = false;
                            }
                            // The > -1 test leaves out entries with MinVoltage of -1 or less, so
                            // only entries that carry a minimum voltage are judged; any such entry
                            // below 5 V fails.
                            if (testSourceCaps[p.PortIndex - 1].Any(x => x.MinVoltage > -1 && x.MinVoltage < 5.0f)) {
                                QDView.DisplayResults("FAILURE: PD ports supporting PD R3.1 V1.8 and above must not support " +
                                    "APDOs with Min Voltage less than 5V");
                                retVal = false;
                            }
                        } else {
                            // For ports below 1.8, or whose version is unknown, every entry that
                            // carries a minimum voltage must have exactly 3.3; any other value
                            // fails the test.
                            if (testSourceCaps[p.PortIndex - 1].Any(x => x.MinVoltage > -1 && x.MinVoltage != 3.3f)) {
                                QDView.DisplayResults("FAILURE: PD ports supporting PD 3.1 V1.7 and below must support " +
                                    "APDOs with Min Voltage 3.3V");
                                retVal = false;
                            }
                        }

                        // Each PPS capability runs the full current and voltage sequence below
                        // unless single APDO mode selects another one.
                        foreach ( QMPort.SourceCapability apdo in testSourceCaps[p.PortIndex - 1].Where(x => x.Type == QMPort.SourceCapability.PDO_Type.PPS))
                        {
                            // if using single APDO mode and not this APDO, skip this APDO
                            if (Settings.Default.PpsTestSingleAPDO && 
                                (testSourceCaps[p.PortIndex - 1].IndexOf(apdo)+1) != Convert.ToInt32(Settings.Default.PpsSingleApdoIndex 
                                    + Convert.ToDecimal(testSourceCaps[p.PortIndex - 1].Count(x => x.Type == QMPort.SourceCapability.PDO_Type.Fixed)) 
                                    + Convert.ToDecimal(testSourceCaps[p.PortIndex - 1].Count(x => x.Type == QMPort.SourceCapability.PDO_Type.AVS_SPR))))
                            {
                                // skip this APDO
                            }
                            else
                            {
                                // lastAPDO becomes true at the last PPS entry and enables the
                                // middle current check for that APDO.
                                if (testSourceCaps[p.PortIndex - 1].IndexOf(apdo) == lastAPDOindex)
                                {
                                    lastAPDO = true;
                                }

                                float min_voltage_for_test_loops = apdo.MinVoltage;

                                // Cancellation is checked once per APDO here, and again inside
                                // every current, step and ramp loop.
                                ct.ThrowIfCancellationRequested();
                                // used to mark if an APDO was found at current F1 load
                                apdo_found = true;
                                // These are per-APDO working copies. The setup loop may raise
                                // min_voltage by 0.1 V per retry, and the power limit at each step
                                // size may lower max_voltage. Both changes carry over to the later
                                // currents of the same APDO.
                                float max_voltage = apdo.MaxVoltage;
                                float min_voltage = apdo.MinVoltage;

                                // compute max current for F1
                                current_checks[2] = Convert.ToSingle(Math.Truncate((Convert.ToDouble(apdo.PowerLimited && pdp!=0 ? Math.Min(pdp / apdo.MaxVoltage, apdo.MaxCurrent) : apdo.MaxCurrent))*100)/100 );
                                // The middle current is half the highest plus 0.07, but never
                                // below 1.0. For 2.14 it is 1.14; for 1.5 it would be max(0.82,
                                // 1.0) = 1.0.
                                current_checks[1] = Math.Max(current_checks[2] / 2 + 0.07f, 1.0f);

                                // setup result graph we can use for the PPS Current Setup Check
                                Boolean low_pass = true;
                                // Starts at -1 and is incremented before any continue, so it
                                // always matches the position of op_current in current_checks,
                                // skipped entries included.
                                int currentLoopIndex = -1;
                                foreach (float op_current in current_checks)
                                {
                                    currentLoopIndex++;

                                    // Resetting both averages makes the setup capture below the
                                    // first baseline for each current.
                                    curr_v_avg = last_v_avg = 0.0f;

                                    // if using single current mode and not this current value, skip
                                    if (Settings.Default.PpsTestSingleCurrent && !(op_current == current_checks[Convert.ToInt32(Settings.Default.PpsSingleCurrentIndex - 1)]))
                                    {
                                        continue;
                                    }

                                    // The intermediate current is used if this is the last APDO
                                    // and not in single current steps mode
                                    if((currentLoopIndex != 0) && op_current == current_checks[1] 
                                        && !lastAPDO && !Settings.Default.PpsTestSingleCurrent )
                                    {
                                        continue;
                                    }

                                    ct.ThrowIfCancellationRequested();

                                    // Status and current PDO are refreshed so the while condition
                                    // reads the port's present contract, not one left from the
                                    // previous current.
                                    await GetPortStatus(p.PortIndex);
                                    await GetCurrentPDO(p.PortIndex);
                                    int setup_count = 0;
                                    // The body always runs at least once. It repeats until the
                                    // port holds a PPS contract whose measured voltage is in range
                                    // of the contract's minimum, or until min_voltage, raised on
                                    // each repeat, would pass the APDO's maximum. Each repeat is
                                    // counted as a failure.
                                    while (setup_count == 0 ||
                                        !((p.Status.ContractExists && p.CurrentPDO.Type == QMPort.SourceCapability.PDO_Type.PPS)
                                        && VoltageRange(p.Status.Voltage, p.CurrentPDO.MinVoltage)))
                                    {
                                        // Stores the measured voltage as the previous value and
                                        // min_voltage as the new target, both rounded to three
                                        // decimals, for failure reports.
                                        voltages[p.PortIndex - 1][0] = Convert.ToDecimal(Math.Round(p.Status.Voltage, 3, MidpointRounding.AwayFromZero));
                                        voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(min_voltage, 3, MidpointRounding.AwayFromZero));

                                        // Final result graph before the loop resets (or na if -1)
                                        if(setup_count > 0)
                                        {
                                            // Getting here means the previous attempt did not
                                            // leave an in-range PPS contract, so the graph is
                                            // reported as failed and retVal is cleared.
                                            QDView.DisplayResults("Result Graph #" + key);
                                            PrintFailure(6, p.PortIndex, 0x280000, 2, Convert.ToDouble(voltages[p.PortIndex - 1][1]), Convert.ToDouble(currents[p.PortIndex - 1][1]));
                                            retVal = false;

                                            // With no contract, the port is disconnected, left off
                                            // for 500 ms, reconnected, and waits for a contract at
                                            // the first listed capability's voltage. With a
                                            // contract, the test waits for a hard reset and clears
                                            // the flag so a later wait sees only a new one.
                                            if(!p.Status.ContractExists)
                                            {
                                                PrintFailure(6, p.PortIndex, 0x280000, 3, Convert.ToDouble(voltages[p.PortIndex - 1][1]), Convert.ToDouble(currents[p.PortIndex - 1][1]));
                                                retVal = false;
                                                await SetPortConnect(p.PortIndex, 0);
                                                await Task.Delay(500);
                                                await SetPortConnect(p.PortIndex, 1);
                                                await WaitForContract(p, testSourceCaps[p.PortIndex - 1][0].Voltage, ct); // 0 was originally hard coded => USB 5V
                                            }
                                            else
                                            {
                                                await WaitForHardReset(p, ct);
                                                if (p.HardResetReceived)
                                                {
                                                    p.HardResetReceived = false;
                                                }
                                                else
                                                {
                                                    // Only a console log is written when the wait ends
                                                    // without HardResetReceived; the retry goes ahead
                                                    // either way.
                                                    Console.Out.WriteLine("+++++++++  SourceTests Line 1646 +++++++++");
                                                    Console.Out.WriteLine("+++ +++ +++ \"Wait for Hard Reset\" Timed out +++ +++ +++");
                                                }
                                            }

                                            // increment the min voltage so the test only runs once for this APDO
                                            if (min_voltage + 0.1f > apdo.MaxVoltage)
                                                break;
                                            min_voltage = min_voltage+0.1f;
                                        }

                                        // A contract is awaited before requesting power, since the
                                        // first pass or a failed retry can leave the port without
                                        // one.
                                        if (!p.Status.ContractExists)
                                            await WaitForContract(p, testSourceCaps[p.PortIndex - 1][0].Voltage, ct); // 0 was originally hard coded => USB 5V
                                    
                                        // Sends the capability's one-based position, op_current
                                        // twice and min_voltage. The eighth argument, the slot
                                        // where the sweeps pass waitForTransition, is true only
                                        // when the port's present voltage is out of range of
                                        // min_voltage.
                                        key = await QMController.RequestPower(p.PortIndex, true, 
                                            (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, false, min_voltage, 
                                            !VoltageRange(min_voltage, p.Status.Voltage), false, 0.0f, false, false);
                                        // Transition Times Check
                                        valCheck = await TransitionToAPDOCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(6, new List<int> { 0x261000, 0x262000, 0x263000 }));
                                        // TransitionToAPDOCheck judges the capture of this request
                                        // against the listed codes.
                                        retVal &= valCheck;

                                        // set low_pass for first step and first current
                                        if (Settings.Default.PpsTestSingleCurrent && Settings.Default.PpsSingleCurrentIndex != 1)
                                            low_pass = false;

                                        // The previous load is kept in [0] before [1] gets the new
                                        // target that PrintFailure and the load checks read.
                                        currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                        if (low_pass)
                                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(0.15);
                                        else
                                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(op_current - 0.2f, 3, MidpointRounding.AwayFromZero));
                                        // A single 0.15 A step is sent to SetLoad scaled by 100,
                                        // so the value passed is 15.
                                        if (low_pass)
                                        {
                                            currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(0.15);
                                            key = await QMController.SetLoad(p.PortIndex, true,
                                            Convert.ToUInt16(currents[p.PortIndex - 1][1] * 100), Convert.ToUInt16(currents[p.PortIndex - 1][1] * 100),
                                            0, false, SetLoadModes.CC);
                                            valCheck = await PpsLoadTransitionCheck(key, p.PortIndex,
                                                new KeyValuePair<int, List<int>>(6, new List<int> { 0x280000 }));
                                            retVal &= valCheck;
                                        }
                                        else
                                        {
                                            // Four equal steps up to op_current - 0.2, each
                                            // checked. Example for op_current 2.14: 0.485, 0.97,
                                            // 1.455 and 1.94 A, with 1.94 sent as 194.
                                            for (int i = 0; i < 4; i++)
                                            {
                                                currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                                currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round((op_current - 0.2f) * 0.25f * (i + 1), 3, MidpointRounding.AwayFromZero));
                                                key = await QMController.SetLoad(p.PortIndex, true,
                                                    Convert.ToUInt16(currents[p.PortIndex - 1][1] * 100), Convert.ToUInt16(currents[p.PortIndex - 1][1] * 100),
                                                    0, false, SetLoadModes.CC);
                                                // PPSTestSetup Transition Times Check - change over 150ms step transitions
                                                 valCheck = await PpsLoadTransitionCheck(key, p.PortIndex,
                                                    new KeyValuePair<int, List<int>>(6, new List<int> { 0x280000 }));
                                                retVal &= valCheck;
                                            }
                                        }

                                        // The capture of the last load step gives the baseline
                                        // last_v_avg that the first voltage step is compared with.
                                        v_vals = QMController.PortDataList(key, p.PortIndex) // retrieve the datalist
                                                .Select(x => x.Value.Value) // select the value from the items
                                                .ToList(); // store as a list
                                        // The window starts at Count / 2 and takes Count - (Count
                                        // / 2 + 1) samples: the later half without the last
                                        // sample. For 10 samples that is indices 5 to 8. At least
                                        // three samples are needed; with fewer, GetRange or
                                        // Average throws.
                                        last_v_avg = v_vals.GetRange(Convert.ToInt32(v_vals.Count / 2), v_vals.Count - (Convert.ToInt32(v_vals.Count / 2) + 1)) // retrieve the last half of the data
                                                .Average(); // compute and store the average of the subset of the step
                                        
                                        // Status is read again for the while condition.
                                        // setup_count rises, so any further pass counts as a
                                        // failure.
                                        await GetPortStatus(p.PortIndex);
                                        await GetCurrentPDO(p.PortIndex);
                                        setup_count++;
                                    }
                                    
                                    
                                    // The up sweep, the move to maximum, the down sweep and the
                                    // return to minimum all repeat for each step size at this
                                    // current.
                                    foreach (float v_step in voltage_steps)
                                    {
                                        // if using single voltage step mode and not this step value, skip
                                        if (Settings.Default.PpsSingleVoltageStep && 
                                            !(v_step == voltage_steps[Convert.ToInt32(Settings.Default.PpsSingleVoltageStepIndex - 1)]))
                                        {
                                            continue;
                                        }

                                        //-----------------Voltage Steps------------------

                                        Boolean waitForTransition = false;

                                        // For power-limited APDOs with nonzero pdp, the top
                                        // voltage is capped at PDP / op_current. Example: PDP 45
                                        // at 2.14 A gives 21.03, so a 21.0 maximum stays. The cap
                                        // only ever lowers max_voltage, and the lower value
                                        // carries to later step sizes and currents.
                                        max_voltage = (apdo.PowerLimited && pdp > 0) ? Math.Min(Convert.ToSingle(p.Status.PDP / op_current), max_voltage) : max_voltage;


                                        // decimal keeps repeated additions exact, so step counts
                                        // do not drift as they would with float. Example: min 5.0,
                                        // step 0.5, max 21.0 request 5.5 through 20.5. The loop
                                        // stops below max_voltage, which is requested separately
                                        // afterwards.
                                        for (decimal v = Convert.ToDecimal(min_voltage + v_step); v < Convert.ToDecimal(max_voltage); v += Convert.ToDecimal(v_step))
                                        {
                                            ct.ThrowIfCancellationRequested();

                                            // The previous target moves to [0] so the transition
                                            // check and failure report see both ends of this step.
                                            voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                                            voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v, 3, MidpointRounding.AwayFromZero));

                                            // waitForTransition stays false through the sweeps;
                                            // only the large jumps in the load block further down
                                            // pass true.
                                            key = await QMController.RequestPower(p.PortIndex, true, 
                                                (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, false, 
                                                Convert.ToSingle(v), waitForTransition, false, 0.0f, false, false);
                                            // If the capture is not ready within the timeout, only
                                            // a message is printed. last_v_avg keeps its old value
                                            // and the transition check still runs on the key.
                                            ready = await GetDataReady(key, 2 * 1750);
                                            if (ready)
                                            {
                                                v_vals = QMController.PortDataList(key, p.PortIndex) // retrieve the datalist
                                                .Select(x => x.Value.Value) // select the value from the items
                                                .ToList(); // store as a list
                                                curr_v_avg = v_vals.GetRange(Convert.ToInt32(v_vals.Count / 2), v_vals.Count - (Convert.ToInt32(v_vals.Count / 2) + 1)) // retrieve the last half of the data
                                                    .Average(); // compute and store the average of the subset of the step

                                                // average voltage measured should be monotomically increasing
                                                // currVinAvg(vIn_step,i-1)<=currVinAvg(vIn_step,i)
                                                if (curr_v_avg < last_v_avg) {
                                                    if (curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                        retVal = false;
                                                    else
                                                        QDView.DisplayResults("WARNING:");
                                                    PrintFailure(6, p.PortIndex, 0x2B1250, 0, Convert.ToDouble(voltages[p.PortIndex - 1][1]),
                                                    Convert.ToDouble(currents[p.PortIndex - 1][1]), null, key, true);
                                                }

                                                // Only for 1.8+ ports, a rise of more than two steps
                                                // fails, with the same 9.9 to 10.1 exception.
                                                // Example: step 0.1 from 9.0 V flags any average
                                                // above 9.2.
                                                if (version_1_8_or_higher && curr_v_avg > (last_v_avg + Convert.ToDouble(v_step * 2.0f))) {
                                                    if (curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                        retVal = false;
                                                    else
                                                        QDView.DisplayResults("WARNING:");
                                                    PrintFailure(6, p.PortIndex, 0x2B1260, 0, Convert.ToDouble(voltages[p.PortIndex - 1][1]),
                                                    Convert.ToDouble(currents[p.PortIndex - 1][1]), null, key, true);
                                                }

                                                // Only a ready capture updates the baseline for the
                                                // next step.
                                                last_v_avg = curr_v_avg;
                                            }
                                            else
                                            {
                                                QDView.DisplayResults("Failure:  Graph " + key + " not ready.");
                                            }

                                            // PPSTest_StepTransition Check
                                            valCheck = await PpsCVTransitionCheck(key, Convert.ToDouble(voltages[p.PortIndex - 1][1]), 
                                                Convert.ToDouble(voltages[p.PortIndex - 1][0]), p.PortIndex,
                                                new KeyValuePair<int, List<int>>(6, new List<int> { 0x2B1210, 0x2B1220, 0x2B1230, 0x2B1240, 0x2B1250 }),
                                                true, true);
                                            retVal &= valCheck;
                                        }

                                        //------------------------------------Move to maximum voltage-------------------------------
                                        voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];

                                        float powerLimit_max_voltage = 0.0f;     // powerLimit mode -- maximum
                                        // max_voltage is requested on its own because the up sweep
                                        // ends short of it. Example: with a 0.5 step to 21.0, the
                                        // loop stops at 20.5 and this sends 21.0.
                                        voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(max_voltage, 3, MidpointRounding.AwayFromZero));
                                        key = await QMController.RequestPower(p.PortIndex, true, 
                                            (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, false,
                                            Convert.ToSingle(voltages[p.PortIndex - 1][1]), waitForTransition, false, 0.0f, false, false);
                                        ready = await GetDataReady(key, 1750 * 2);
                                        if (ready)
                                        {
                                            v_vals = QMController.PortDataList(key, p.PortIndex) // retrieve the datalist
                                                .Select(x => x.Value.Value) // select the value from the items
                                                .ToList(); // store as a list
                                            curr_v_avg = v_vals.GetRange(Convert.ToInt32(v_vals.Count / 2), v_vals.Count - (Convert.ToInt32(v_vals.Count / 2) + 1)) // retrieve the last half of the data
                                                .Average(); // compute and store the average of the subset of the step

                                            // average voltage measured should be monotomically increasing
                                            // currVinAvg(vIn_step,i-1)<=currVinAvg(vIn_step,i)
                                            if (curr_v_avg < last_v_avg) {
                                                if (curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                    retVal = false;
                                                else
                                                    QDView.DisplayResults("WARNING:");
                                                PrintFailure(6, p.PortIndex, 0x2B1250, 0, Convert.ToDouble(voltages[p.PortIndex - 1][1]), 
                                                    Convert.ToDouble(currents[p.PortIndex - 1][1]), null, key, true);
                                            }
                                            // see comments above
                                            if (version_1_8_or_higher && curr_v_avg > (last_v_avg + Convert.ToDouble(v_step * 2.0f))) {
                                                if (curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                    retVal = false;
                                                else
                                                    QDView.DisplayResults("WARNING:");
                                                PrintFailure(6, p.PortIndex, 0x2B1260, 0, Convert.ToDouble(voltages[p.PortIndex - 1][1]), 
                                                    Convert.ToDouble(currents[p.PortIndex - 1][1]), null, key, true);
                                            }

                                            last_v_avg = curr_v_avg;
                                        }
                                        else
                                        {
                                            QDView.DisplayResults("Failure:  Graph " + key + " not ready.");
                                        }
                                        // PPSTest_StepTransition Check
                                        valCheck = await PpsCVTransitionCheck(key, Convert.ToDouble(voltages[p.PortIndex - 1][1]), 
                                            Convert.ToDouble(voltages[p.PortIndex - 1][0]), p.PortIndex,
                                            new KeyValuePair<int, List<int>>(6, new List<int> { 0x2B3100, 0x2B3200, 0x2B3300, 0x312400, 0x2B3400 }),
                                            true, true);
                                        retVal &= valCheck;

                                        // ------Current Supply Current OMF Check------
                                        // Added to original plan
                                        await GetPPSStatus(p.PortIndex);
                                        // The OMF flag is read once the port sits at the top
                                        // voltage; if it is set, the failure is reported and
                                        // retVal cleared.
                                        if (p.PPS_Status.OMF)
                                        {
                                            PrintFailure(6, p.PortIndex, 0x2B5000, 0, Convert.ToDouble(voltages[p.PortIndex - 1][1]),
                                            Convert.ToDouble(currents[p.PortIndex - 1][1]), p.PPS_Status.OMF, key, true);
                                            retVal = false;
                                        }

                                        //-----------------Voltage Steps Down-----------------------
                                        for (float v = Convert.ToSingle(voltages[p.PortIndex - 1][1]) - v_step; v > min_voltage; v = Convert.ToSingle(Math.Round((decimal)(v - v_step), 3, MidpointRounding.AwayFromZero)))
                                        {
                                            ct.ThrowIfCancellationRequested();

                                            voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                                            voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v, 3, MidpointRounding.AwayFromZero));
                                            key = await QMController.RequestPower(p.PortIndex, true, 
                                                (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, false,
                                                v, waitForTransition, false, 0.0f, false, false);
                                            ready = await GetDataReady(key, 1750 * 2);
                                            if (ready)
                                            {
                                                v_vals = QMController.PortDataList(key, p.PortIndex) // retrieve the datalist
                                                .Select(x => x.Value.Value) // select the value from the items
                                                .ToList(); // store as a list
                                                curr_v_avg = v_vals.GetRange(Convert.ToInt32(v_vals.Count / 2), v_vals.Count - (Convert.ToInt32(v_vals.Count / 2) + 1)) // retrieve the last half of the data
                                                    .Average(); // compute and store the average of the subset of the step

                                                // average voltage measured should be monotonically decreasing or in the range of the variation allowed
                                                if(curr_v_avg > last_v_avg) {
                                                    if(curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                        retVal = false;
                                                    else
                                                        QDView.DisplayResults("WARNING:");
                                                    PrintFailure(6, p.PortIndex, 0x2B6250, 0, Convert.ToDouble(voltages[p.PortIndex - 1][1]), 
                                                        Convert.ToDouble(currents[p.PortIndex - 1][1]), null, key, true);
                                                }

                                                // if version is 1.8 or above and is decremented by more than 2 times the step should fail
                                                if( version_1_8_or_higher && curr_v_avg < (last_v_avg - Convert.ToDouble(v_step * 2.0f))) {
                                                    if(curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                        retVal = false;
                                                    else
                                                        QDView.DisplayResults("WARNING:");
                                                    PrintFailure(6, p.PortIndex, 0x2B6260, 0, Convert.ToDouble(voltages[p.PortIndex - 1][1]), 
                                                        Convert.ToDouble(currents[p.PortIndex - 1][1]), null, key, true);
                                                }

                                                last_v_avg = curr_v_avg;
                                            }
                                            else
                                            {
                                                QDView.DisplayResults("Failure:  Graph " + key + " not ready.");
                                            }
                                            
                                            // PPSTest_StepTransition Check
                                            valCheck = await PpsCVTransitionCheck(key, Convert.ToDouble(voltages[p.PortIndex-1][1]), 
                                                Convert.ToDouble(voltages[p.PortIndex-1][0]), p.PortIndex,
                                                new KeyValuePair<int, List<int>>(6, new List<int> { 0x2B6210, 0x2B6220, 0x2B6230, 0x2B6240, 0x2B6250 }),
                                                true, true);
                                            retVal &= valCheck;
                                        }
                                        voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                                        // The minimum itself is requested after the loop, because
                                        // the loop stops above min_voltage.
                                        voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(min_voltage, 3, MidpointRounding.AwayFromZero));

                                        key = await QMController.RequestPower(p.PortIndex, true, 
                                            (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, false,
                                            min_voltage, waitForTransition, false, 0.0f, false, false);
                                        ready = await GetDataReady(key, 1750 * 2);
                                        if (ready)
                                        {
                                            v_vals = QMController.PortDataList(key, p.PortIndex) // retrieve the datalist
                                                .Select(x => x.Value.Value) // select the value from the items
                                                .ToList(); // store as a list
                                            curr_v_avg = v_vals.GetRange(Convert.ToInt32(v_vals.Count / 2), v_vals.Count - (Convert.ToInt32(v_vals.Count / 2) + 1)) // retrieve the last half of the data
                                                .Average(); // compute and store the average of the subset of the step

                                            // average voltage measured should be monotonically decreasing
                                            if (curr_v_avg > last_v_avg) {
                                                if (curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                    retVal = false;
                                                else
                                                    QDView.DisplayResults("WARNING:");
                                                PrintFailure(6, p.PortIndex, 0x2B6250, 0, Convert.ToDouble(voltages[p.PortIndex-1][1]), 
                                                    Convert.ToDouble(currents[p.PortIndex - 1][1]), null, key, true);
                                            }

                                            // if version is 1.8 or above and is decremented by more than 2 times the step should fail
                                            if( version_1_8_or_higher && curr_v_avg < (last_v_avg - Convert.ToDouble(v_step * 2.0f))) {
                                                if(curr_v_avg < 9.9 || curr_v_avg > 10.1)
                                                    retVal = false;
                                                else
                                                    QDView.DisplayResults("WARNING:");
                                                PrintFailure(6, p.PortIndex, 0x2B6260, 0, Convert.ToDouble(voltages[p.PortIndex-1][1]), 
                                                    Convert.ToDouble(currents[p.PortIndex-1][1]), null, key, true);
                                            }

                                            last_v_avg = curr_v_avg;
                                        }
                                        else
                                        {
                                            QDView.DisplayResults("Failure:  Graph " + key + " not ready.");
                                        }
                                        // PPSTest_StepTransition Check
                                        valCheck = await PpsCVTransitionCheck(key, Convert.ToDouble(voltages[p.PortIndex-1][1]), 
                                            Convert.ToDouble(voltages[p.PortIndex-1][0]), p.PortIndex,
                                            new KeyValuePair<int, List<int> >(6, new List<int> { 0x2B8100, 0x2B8200, 0x2B8300, 0x2B8400, 0x2B8500 }),
                                            true, true);
                                        retVal &= valCheck;

                                        // ------Current Supply Current OMF Check------
                                        // Added to original plan
                                        await GetPPSStatus(p.PortIndex);
                                        // The OMF flag is checked again once the port is back at
                                        // the minimum voltage.
                                        if (p.PPS_Status.OMF)
                                        {
                                            PrintFailure(6, p.PortIndex, 0x2D0000, 0, Convert.ToDouble(voltages[p.PortIndex-1][1]),
                                            Convert.ToDouble(currents[p.PortIndex-1][1]), p.PPS_Status.OMF, key, true);
                                            retVal = false;
                                        }
                                        //-----------------------CV Tran Check----------------
                                        ct.ThrowIfCancellationRequested();
                                        // min_voltage is requested again with the second argument
                                        // false. Its return value is not kept and no check reads
                                        // it.
                                        await RequestPower(p.PortIndex, false, 
                                            (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, 
                                            false, min_voltage, false, false, 0.0f, false, false);
                                        // last loop
                                        if (current_checks[current_checks.Length - 1] == op_current &&
                                           voltage_steps[voltage_steps.Length - 1] == v_step)
                                        {
                                            // ramp down I to op max from current
                                            for (int i = 4; i > 0; i--)
                                            {
                                                // The present load is ramped down to 75%, 50%, 25%
                                                // and then 0 of currents[1], in hundredths, with 25
                                                // ms between steps.
                                                await SetLoad(p.PortIndex, false,
                                                    Convert.ToUInt16(currents[p.PortIndex - 1][1] * 25 * (i - 1)), 
                                                    Convert.ToUInt16(currents[p.PortIndex - 1][1] * 25 * (i - 1)), 
                                                       0, false, SetLoadModes.CC);
                                                await Task.Delay(25, ct);
                                            }

                                            // At min_voltage the load rises to op_current - 0.2 in
                                            // quarter steps, each load transition checked.
                                            for (int i = 0; i < 4; i++)
                                            {
                                                ct.ThrowIfCancellationRequested();

                                                currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                                currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round((op_current - 0.2f) * 0.25 * (i + 1), 3, MidpointRounding.AwayFromZero));
                                                key = await QMController.SetLoad(p.PortIndex, true,
                                                    Convert.ToUInt16(currents[p.PortIndex-1][1] * 100), Convert.ToUInt16(currents[p.PortIndex-1][1] * 100),
                                                    0, false, SetLoadModes.CC);
                                                // Transition Times Check
                                                valCheck = await PpsLoadTransitionCheck(key, p.PortIndex,
                                                    new KeyValuePair<int, List<int>>(6, new List<int> { 0x2E3000 }));
                                                retVal &= valCheck;
                                            }

                                            voltages[p.PortIndex-1][0] = voltages[p.PortIndex-1][1];
                                            voltages[p.PortIndex-1][1] = Convert.ToDecimal(Math.Round(max_voltage, 3, MidpointRounding.AwayFromZero));
                                            // Jumps from min_voltage to max_voltage with the full
                                            // load applied, passing true in the waitForTransition
                                            // slot. The check that follows passes false for both
                                            // trailing flags.
                                            key = await QMController.RequestPower(p.PortIndex, true, 
                                                (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1,op_current, op_current, 
                                                false, max_voltage, true, false, 0.0f, false, false);

                                            // Transition Times Check
                                            valCheck = await PpsCVTransitionCheck(key, Convert.ToDouble(voltages[p.PortIndex-1][1]), 
                                                Convert.ToDouble(voltages[p.PortIndex-1][0]), p.PortIndex,
                                                new KeyValuePair<int, List<int>>(6, new List<int> { 0x2E5100, 0x2E5200, 0x2E5300, 0x2E5400, 0x2E5500 }),
                                                false, false);
                                            retVal &= valCheck;

                                            // At max_voltage the load is ramped to zero in quarter
                                            // steps, the last target being 0.
                                            for (int i = 4; i > 0; i--)
                                            {
                                                ct.ThrowIfCancellationRequested();

                                                currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                                currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round((op_current - 0.2f) * 0.25 * (i - 1), 3, MidpointRounding.AwayFromZero));
                                                key = await QMController.SetLoad(p.PortIndex, true,
                                                    Convert.ToUInt16(currents[p.PortIndex-1][1] * 100), Convert.ToUInt16(currents[p.PortIndex-1][1] * 100),
                                                    0, false, SetLoadModes.CC);
                                                // Transition Times Check
                                                valCheck = await PpsLoadTransitionCheck(key, p.PortIndex,
                                                    new KeyValuePair<int, List<int>>(6, new List<int> { 0x2E9000 }));
                                                retVal &= valCheck;
                                            }

                                            // max_voltage is requested again with the second
                                            // argument false before the load is raised again.
                                            await RequestPower(p.PortIndex, false, 
                                                (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, false,
                                                max_voltage, true, false, 0.0f, false, false);

                                            // The load ramps back up to op_current - 0.2 in
                                            // quarter steps at max_voltage.
                                            for (int i = 0; i < 4; i++)
                                            {
                                                currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                                currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round((op_current - 0.2f) * 0.25 * (i + 1), 3, MidpointRounding.AwayFromZero));
                                                key = await QMController.SetLoad(p.PortIndex, true,
                                                    Convert.ToUInt16(currents[p.PortIndex-1][1] * 100), Convert.ToUInt16(currents[p.PortIndex-1][1] * 100),
                                                    0, false, SetLoadModes.CC);
                                                // Transition Times Check
                                                valCheck = await PpsLoadTransitionCheck(key, p.PortIndex,
                                                    new KeyValuePair<int, List<int>>(6, new List<int> { 0x2E3000 }));
                                                retVal &= valCheck;
                                            }

                                            voltages[p.PortIndex-1][0] = voltages[p.PortIndex-1][1];
                                            voltages[p.PortIndex-1][1] = Convert.ToDecimal(Math.Round(min_voltage, 3, MidpointRounding.AwayFromZero));
                                            // The loaded jump back from max_voltage to
                                            // min_voltage, checked with its own set of codes.
                                            key = await QMController.RequestPower(p.PortIndex, true, 
                                                (testSourceCaps[p.PortIndex - 1]).IndexOf(apdo) + 1, op_current, op_current, false,
                                                min_voltage, true, false, 0.0f, false, false);

                                            // Transition Times Check
                                            valCheck = await PpsCVTransitionCheck(key, Convert.ToDouble(voltages[p.PortIndex-1][1]), 
                                                Convert.ToDouble(voltages[p.PortIndex-1][0]), p.PortIndex,
                                                new KeyValuePair<int, List<int>>(6, new List<int> { 0x2EB100, 0x2EB200, 0x2EB300, 0x2EB400, 0x2EB500 }),
                                                false, false);
                                            retVal &= valCheck;
                                        }
                                    }

                                    // After every step size at this current, the load is removed.
                                    // On the low_pass path it goes from 0.15 A straight to 0;
                                    // otherwise it steps down in quarters to 0.
                                    if (low_pass){
                                        currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                        currents[p.PortIndex - 1][1] = 0;
                                        key = await QMController.SetLoad(p.PortIndex, true,
                                        Convert.ToUInt16(currents[p.PortIndex-1][1] * 100), Convert.ToUInt16(currents[p.PortIndex-1][1] * 100),
                                        0, false, SetLoadModes.CC);
                                        // Transition Times Check
                                        valCheck = await PpsLoadTransitionCheck(key, p.PortIndex,
                                            new KeyValuePair<int, List<int>>(6, new List<int> { 0x2F0000 }));
                                        retVal &= valCheck;
                                    }
                                    else
                                    {
                                        for (int i = 4; i > 0; i--)
                                        {
                                            currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round((op_current - 0.2f) * 0.25 * (i - 1), 3, MidpointRounding.AwayFromZero));
                                            key = await QMController.SetLoad(p.PortIndex, true,
                                                Convert.ToUInt16(currents[p.PortIndex-1][1] * 100), Convert.ToUInt16(currents[p.PortIndex-1][1] * 100),
                                                0, false, SetLoadModes.CC);
                                            // Transition Times Check
                                            valCheck = await PpsLoadTransitionCheck(key, p.PortIndex,
                                                new KeyValuePair<int, List<int>>(6, new List<int> { 0x2F0000 }));
                                            retVal &= valCheck;
                                        }
                                    }
                                    // After the first current that is not skipped, low_pass is
                                    // false, so every later current of this APDO uses the
                                    // quarter-step ramps.
                                    low_pass = false;
                                }
                            }
                        }

                        // The port is disconnected after all its APDOs, before the next port is
                        // tested. An exception skips this line.
                        await SetPortConnect(p.PortIndex, 0);
                    }
                }
                catch (OperationCanceledException oce)
                {
                    // A cancellation marks the test failed and is rethrown; the finally block
                    // still runs.
                    retVal = false;
                    throw oce;
                }
                catch (Exception)
                {
                    // Any other exception also marks failure and is rethrown unchanged after the
                    // finally block.
                    retVal = false;
                    throw;
                }
                finally
                {
                    // The setting is read again here, and port 1 isolation is turned off whenever
                    // it is on, whether the test finished or threw.
                    if (Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 0);// Enable AUX port

                    // The result is recorded on every path, and it is false whenever an exception
                    // ended the test.
                    TestResult(retVal);
                }

                // This line is reached only on normal completion; retVal is false if any check
                // failed for any port.
                return retVal;
            }
        }
    }
}
