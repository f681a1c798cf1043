/*
 * Checks sampled port waveforms from one graph against voltage and timing limits for three source
 * events: a load change, a hard reset, and an over-current or under-voltage trip. Each check first
 * awaits GetDataReady for the graph key. It then walks the samples from PortDataList in order,
 * adds the cable drop (cable resistance times measured current) to each voltage, latches phase
 * flags and accumulates time with TimeBetween. Failing samples get IsFailure set, and results go
 * either to PrintFailure with step numbers from testSteps or to QDView.DisplayResults as text.
 * Once data is found, each check stores its verdict in the shared overall_result and calls
 * SetVerified(key) before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using CsvHelper;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Judges a load step on the key port and on every other port marked in underTest. It
            /// returns true only if no port drops below its droop floor and no port stays out of
            /// its band longer than tSrcTransient. When testSteps is given, it needs Value[0] for
            /// key-port failures and Value[1] for neighbour failures.
            /// </summary>
            private static async Task<bool> LoadChangeCheck(ushort key, ushort portNum, KeyValuePair<int, List<int>>? testSteps = null)
            {
                // With no data the method returns false before touching overall_result or
                // SetVerified, so both keep their previous state.
                var retVal = await GetDataReady(key);

                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found", false, false, false);
                    return retVal;
                }

                // Latches once the key port first leaves its band; despite the name, it is set by
                // high readings as well as low ones.
                bool v0RangeLow_passed = false;
                bool vNeighborLow_passed = false;
                // Out-of-band time for the neighbour port being checked; it is reset for each port
                // at the top of the neighbour loop.
                double tNeighborDroop_time = 0;
                // Total out-of-band time on the key port. It is a sum over out-of-band samples,
                // not one continuous run, so a port that dips, recovers and dips again keeps
                // adding to the same total.
                double tSrcDroop_time = 0;
                double cableResistance = GetCableResistanceForPort(portNum);

                // Each _observed flag starts true and only ever turns false, so one bad sample
                // decides that check.
                bool vSrcMaxDroop_observed = true;
                bool tSrcTransient_observed = true;
                bool vNeighborDroop_observed = true;
                bool tNeighborDroop_observed = true;

                // Indices of neighbour ports that failed each check, kept without duplicates so
                // each port is reported once.
                List<ushort> nVDroop_failed = new List<ushort>();
                List<ushort> nTDroop_failed = new List<ushort>();

                // Key Port bounds defined
                double vPort = Convert.ToDouble(voltages[portNum - 1][1]);

                // The configured voltage picks the limits. Exactly 0 uses the safe 0 V band with
                // vSrcNeg as the floor, and exactly 5 uses the safe 5 V band with
                // vSafe5VTransition. Any other value uses the VSrcNew band with VSrcValidMin as
                // the floor. The three flags are mutually exclusive, so exactly one branch sets
                // vMin, vMax and vMaxDroop.
                bool is0V = vPort == 0;
                bool is5V = vPort == 5;
                bool isX = vPort != 0 && vPort != 5;
                double vMin = 0, vMax = 0;
                double vMaxDroop = 0;

                if (is0V)
                {
                    vMin = vSafe0V_min;
                    vMax = vSafe0V_max;
                    vMaxDroop = vSrcNeg;
                }

                if (is5V)
                {
                    vMin = vSafe5V_min;
                    vMax = vSafe5V_max;
                    vMaxDroop = vSafe5VTransition;
                }

                if(isX)
                {
                    vMin = VSrcNewMin(vPort);
                    vMax = VSrcNewMax(vPort);
                    vMaxDroop = VSrcValidMin(vPort);
                }

                // Define Neighbor Port Bounds on Each Port
                ushort us_between = GetTimeBetween(key);

                // Any exception in either sample loop marks all four checks failed instead of
                // propagating, and the method goes on to the report.
                try
                {
                    // Key Port Tests
                    double? voltage = 0;
                    // us_between comes from the graph and goes into every TimeBetween call, paired
                    // with curr_trans_us in this check and hard_reset_us in the other two.
                    foreach (var pd in QMController.PortDataList(key, portNum))
                    {
                        voltage = pd.Value;

                        if (pd.IValue != null)
                        {
                            // Adds back the cable drop. For example, with a resistance of 0.1 and
                            // a current of 2, a reading of 4.8 becomes 5.0. If IValue is null, the
                            // raw reading is used.
                            voltage = voltage + (cableResistance * pd.IValue);
                        }

                        if (voltage < vMin || voltage > vMax)
                        { v0RangeLow_passed = true; }

                        // Because the latch is set on the same sample, this counts every
                        // out-of-band sample from the first one on. Example: if each call adds 0.1
                        // and tSrcTransient is 0.25, the third out-of-band sample is the first
                        // that can fail.
                        if (v0RangeLow_passed && (voltage < vMin || voltage > vMax))
                            tSrcDroop_time += TimeBetween(us_between, curr_trans_us);

                        //SHORT TEST: Verify Voltages have not dropped below Valid Load Step Range
                        if (voltage < vMaxDroop)
                        {
                            vSrcMaxDroop_observed = false;
                            pd.IsFailure = true;
                        }
                        // Checked after the sample's time has been added, so the sample that
                        // pushes the total past tSrcTransient is itself judged; only samples still
                        // outside the band at that point fail.
                        if (tSrcDroop_time > tSrcTransient)
                        {
                            //SHORT TEST: Verify Voltages have transitioned to New or Safe 5V within the maximum allowable transition time.
                            if (voltage < vMin || voltage > vMax)
                            {
                                tSrcTransient_observed = false;
                                pd.IsFailure = true;
                            }
                        }
                    }

                    // Neighbor Port Tests
                    foreach (var p in AllPorts().Where(p => underTest[p.PortIndex - 1] && p.PortIndex != portNum))
                    {
                        // The same vMin, vMax, vMaxDroop and cableResistance variables are reused
                        // for each neighbour, so the rule block below must set all of them for
                        // every port.
                        vPort = Convert.ToDouble(voltages[p.PortIndex - 1][1]);

                        is0V = vPort == 0;
                        is5V = vPort == 5;
                        isX = vPort != 0 && vPort != 5;
                        cableResistance = GetCableResistanceForPort(p.PortIndex);
                        vNeighborLow_passed = false;
                        tNeighborDroop_time = 0;

                        if (is0V)
                        {
                            vMin = vSafe0V_min;
                            vMax = vSafe0V_max;
                            vMaxDroop = vSrcNeg;
                        }

                        if (is5V)
                        {
                            vMin = vSafe5V_min;
                            vMax = vSafe5V_max;
                            vMaxDroop = vSafe5VTransition;
                        }

                        if (isX)
                        {
                            vMin = VSrcNewMin(vPort);
                            vMax = VSrcNewMax(vPort);
                            vMaxDroop = VSrcValidMin(vPort);
                        }

                        foreach (var nPD in PortDataList(key, p.PortIndex))
                        {
                            voltage = nPD.Value;

                            if (nPD.IValue != null)
                            {
                                voltage = voltage + (cableResistance * nPD.IValue);
                            }

                            //Precondition
                            if (voltage < vMin || voltage > vMax)
                            { vNeighborLow_passed = true; }

                            // vNeighborLow_passed and tNeighborDroop_time start again for each
                            // neighbour port, so each port is judged on its own time.
                            if (vNeighborLow_passed && (voltage < vMin || voltage > vMax))
                                tNeighborDroop_time += TimeBetween(us_between, curr_trans_us);
                            //SHORT TEST: Verify Neighbor Voltage has not dropped below Valid Load Step Range
                            if (voltage < vMaxDroop)
                            {
                                vNeighborDroop_observed = false;
                                if (!nVDroop_failed.Contains(p.PortIndex))
                                    nVDroop_failed.Add(p.PortIndex);
                                nPD.IsFailure = true;
                            }

                            // Once the time is exceeded, only a reading below vMin counts here,
                            // whereas the key-port test also flags readings above vMax.
                            if (tNeighborDroop_time > tSrcTransient)
                            {
                                //SHORT TEST: Verify Neighbor Voltages have transitioned to New within the maximum allowable transition time.
                                if (voltage < vMin)
                                {
                                    tNeighborDroop_observed = false;
                                    if (!nTDroop_failed.Contains(p.PortIndex))
                                        nTDroop_failed.Add(p.PortIndex);
                                    nPD.IsFailure = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    tNeighborDroop_observed = vNeighborDroop_observed = tSrcTransient_observed = vSrcMaxDroop_observed = false;
                }

                // overall_result is a shared member, not a local, so it keeps this verdict after
                // the method returns.
                overall_result = vSrcMaxDroop_observed & tSrcTransient_observed & vNeighborDroop_observed & tNeighborDroop_observed;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":", false, false);

                // PrintFailure gets the step group key, the port, the step number and a 0 or 1
                // that separates the droop check from the settle-time check. It also gets the
                // port's configured voltage and current and the graph key. This block is outside
                // the try, so a testSteps list too short for the index used throws here.
                if (testSteps != null)
                {
                    if (!vSrcMaxDroop_observed)
                        QMController.PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), null, key);

                    if (!tSrcTransient_observed)
                        QMController.PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 1, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), null, key);

                    if (!vNeighborDroop_observed)
                        nVDroop_failed.ForEach(x => QMController.PrintFailure(testSteps.Value.Key, x, testSteps.Value.Value[1], 0, Convert.ToDouble(voltages[x - 1][1]), Convert.ToDouble(currents[x - 1][1]), null, key));
                    if (!tNeighborDroop_observed)
                        nTDroop_failed.ForEach(x => QMController.PrintFailure(testSteps.Value.Key, x, testSteps.Value.Value[1], 1, Convert.ToDouble(voltages[x - 1][1]), Convert.ToDouble(currents[x - 1][1]), null, key));
                }
                else
                {
                    // Without testSteps, each failure becomes a text line, and neighbour failures
                    // give one line per failed port.
                    if (!vSrcMaxDroop_observed)
                        QDView.DisplayResults("Port " + portNum + " has dropped below vSrcValid min during load change.\n", false, false);
                    if (!tSrcTransient_observed)
                        QDView.DisplayResults("Port " + portNum + " has not settled to vSrcNew or vSafe5V within tSrcTransient.\n", false, false);
                    if (!vNeighborDroop_observed)
                        nVDroop_failed.ForEach(x => QDView.DisplayResults("Remaining Port " + x + " has dropped below max (330 mV, vSrcNew).\n", false, false));
                    if (!tNeighborDroop_observed)
                        nTDroop_failed.ForEach(x => QDView.DisplayResults("Remaining Port " + x + " has not settled to vSrcNew or vSafe5V within tSrcTransient.\n", false, false));
                }

                // Marks the graph as verified whichever way the checks came out.
                QMController.SetVerified(key);
                return overall_result;
            }

            // END Load Transient Check (Short Circuit Protection)

            private static async Task<bool> HardResetCheck(ushort key, ushort pNum, KeyValuePair<int, List<int>>? testSteps = null)
            {
                // Judges a hard reset on one port. After the voltage rises above and then falls
                // below the VSrcNew minimum, the port must reach vSafe0V within tSafe0V and stay
                // there for between tSrcRecover_min and tSrcRecover_max. It must also never fall
                // below vSrcNeg. With testSteps, Value[0] to Value[3] are used, one per check.
                var retVal = await GetDataReady(key);

                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found", false, false, false);
                    return retVal;
                }

                bool tSafe5V_observed = true;
                bool tSafe0V_observed = true;
                bool tSrcRecover_observed = true;
                bool vSrcNeg_observed = true;

                // These four flags latch and stay true once set. vSrc_start must come before
                // vSrcLow_passed, but vSafe0V_entered latches on any reading below vSafe0V_max,
                // even before the rise.
                bool vSrc_start = false;
                bool vSrcLow_passed = false;
                bool vSafe0V_entered = false;
                bool vSafe0V_exited = false;

                double tSafe5V_time = 0;
                double tSafe0V_time = 0;
                double tSrcRecover_time = 0;
                bool tSrcRecover_started = false;

                bool shortSrcRecover = false;

                // The configured voltage of the port, used only as the argument to VSrcNewMin.
                double vPort = Convert.ToDouble(voltages[pNum - 1][1]);

                double? voltage = 0;
                double cableResistance = GetCableResistanceForPort(pNum);

                ushort us_between = GetTimeBetween(key);

                foreach (var pd in QMController.PortDataList(key, pNum))
                {
                    voltage = pd.Value;
                    // A null reading fails every voltage comparison below, so it latches nothing
                    // and fails no voltage check, while timers already running still advance.
                    if (voltage != null && pd.IValue != null)
                    {
                        voltage = voltage + (cableResistance * pd.IValue);
                    }

                    if (voltage > VSrcNewMin(vPort))
                        vSrc_start = true;

                    // precondition vSrcValid to reach vSrcLow (vUVLO)
                    if (vSrc_start && voltage < VSrcNewMin(vPort))
                        vSrcLow_passed = true;

                    //Precondition
                    if (voltage < vSafe0V_max)
                        vSafe0V_entered = true;

                    // Both deadlines run from the same moment and grow by the same amount, so
                    // tSafe0V_time and tSafe5V_time are always equal; only their limits differ.
                    if (vSrcLow_passed)
                    {
                        // First Port needs to trigger both
                        tSafe0V_time += TimeBetween(us_between, hard_reset_us);
                        tSafe5V_time += TimeBetween(us_between, hard_reset_us);
                    }

                    if (vSafe0V_entered && !vSafe0V_exited)
                    { // tSrcRecover - time Port Voltages colaesce within Safe Ground Range
                        // Counts time from the first sample below vSafe0V_max up to and including
                        // the sample that leaves the band, because the exit test comes after this
                        // addition.
                        tSrcRecover_time += TimeBetween(us_between, hard_reset_us);
                        tSrcRecover_started = true;
                    }

                    if (vSafe0V_entered && voltage > vSafe0V_max)
                        vSafe0V_exited = true;

                    // Can fail only while the port has never been below vSafe0V_max; once it has,
                    // this check is off for good.
                    if (!vSafe0V_entered && tSafe5V_time > tSafe5V && voltage > vSafe5V_max)
                    {
                        //LONG TEST: Verify Voltages have transitioned to Safe 5V within the maximum allowable transition time.
                        tSafe5V_observed = false;
                        pd.IsFailure = true;
                    }
                    // Before the port has left vSafe0V, any reading above vSafe0V_max after
                    // tSafe0V fails; readings after the exit are not judged here.
                    if (!vSafe0V_exited && tSafe0V_time > tSafe0V && voltage > vSafe0V_max)
                    {
                        //LONG TEST: Verify Voltages have transitioned to Safe Ground within the maximum allowable transition time.
                        tSafe0V_observed = false;
                        pd.IsFailure = true;
                    }

                    // Flags every sample from the point where the in-band time passes
                    // tSrcRecover_max until the port leaves vSafe0V.
                    if (!vSafe0V_exited && tSrcRecover_time > tSrcRecover_max)
                    {
                        tSrcRecover_observed = false;
                        pd.IsFailure = true;
                    }

                    // After the exit, tSrcRecover_time no longer grows, so this condition would
                    // stay true; shortSrcRecover limits the failure mark to the exit sample alone.
                    if (vSafe0V_exited && tSrcRecover_time < tSrcRecover_min && !shortSrcRecover)
                    {
                        // LONG TEST: Verify voltages have not transitioned prior to tSrcRecoverMin
                        tSrcRecover_observed = false;
                        shortSrcRecover = true;
                        pd.IsFailure = true;
                    }
                    // Do Not Exceed vSrcNeg (Discharge Limit)
                    if (voltage < vSrcNeg)
                    {
                        vSrcNeg_observed = false;
                        pd.IsFailure = true;
                    }
                }

                // If the port never left vSafe0V, the recovery check fails. This includes the case
                // with no samples at all, so an empty data set fails overall.
                if (!vSafe0V_exited)
                    tSrcRecover_observed = false;

                overall_result = tSafe5V_observed & tSafe0V_observed & tSrcRecover_observed & vSrcNeg_observed;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":", false, false);

                if (testSteps != null)
                {
                    // Every failure here passes 0 as the check code, and the step number from
                    // testSteps tells the checks apart.
                    if (!tSafe5V_observed)
                        QMController.PrintFailure(testSteps.Value.Key, pNum, testSteps.Value.Value[0], 0, Convert.ToDouble(voltages[pNum - 1][1]), Convert.ToDouble(currents[pNum - 1][1]), null, key);
                    if (!tSafe0V_observed)
                        QMController.PrintFailure(testSteps.Value.Key, pNum, testSteps.Value.Value[1], 0, Convert.ToDouble(voltages[pNum - 1][1]), Convert.ToDouble(currents[pNum - 1][1]), null, key);
                    if (!tSrcRecover_observed)
                        QMController.PrintFailure(testSteps.Value.Key, pNum, testSteps.Value.Value[2], 0, Convert.ToDouble(voltages[pNum - 1][1]), Convert.ToDouble(currents[pNum - 1][1]), null, key);
                    if (!vSrcNeg_observed)
                        QMController.PrintFailure(testSteps.Value.Key, pNum, testSteps.Value.Value[3], 0, Convert.ToDouble(voltages[pNum - 1][1]), Convert.ToDouble(currents[pNum - 1][1]), null, key);

                }
                else
                {
                    if (!tSafe5V_observed)
                        QDView.DisplayResults("Port " + pNum + " voltage did not transition to vSafe5V within tSafe5V after starting Hard Reset transition.\n", false, false);
                    if (!tSafe0V_observed)
                        QDView.DisplayResults("Port " + pNum + " voltage did not transition to vSafe0V within tSafe0V after starting Hard Reset transition.\n", false, false);
                    if (!tSrcRecover_observed)
                        QDView.DisplayResults("Port " + pNum + " voltage did not stay within vSafe0V for tSrcRecover.\n", false, false);
                    if (!vSrcNeg_observed)
                        QDView.DisplayResults("Port " + pNum + " voltage fell below vSrcNeg.\n", false, false);

                }

                QMController.SetVerified(key);
                return overall_result;
            }
            // END Hard Reset Check

            private static async Task<bool?[]> OverCurrentCheck(
            ushort key,
            ushort pNum,
            KeyValuePair<int, List<int>>? testSteps = null,
            decimal? oc_curr_threshold = null,
            double? oc_curr_timeout = null,
            decimal? oc_volt_threshold = null,
            double? oc_volt_timeout = null,
            bool? timeout = null)
            {
                // Returns three nullable results. [0] is the verdict when a trip was detected and
                // null otherwise. [1] is true when the verdict passed and the port later left
                // vSafe0V. [2] is true when the readings reached the band within 0.03 of a
                // threshold. Entries [1] and [2] are otherwise left null, never false. With no
                // data it returns null without setting overall_result or calling SetVerified.
                bool?[] retval = new bool?[3];

                if (!await GetDataReady(key))
                {
                    return null;
                }

                // If OC is a Current Trigger
                bool ocVIF = false;
                bool uvVIF = false;

                // A current trigger is under test whenever oc_curr_threshold is given, and a
                // voltage trigger whenever oc_volt_threshold is given; both can be active
                // together.
                if (oc_curr_threshold != null && oc_curr_threshold != null)
                    ocVIF = true;

                // If OC is a Voltage Trigger
                if (oc_volt_threshold != null && oc_volt_threshold != null)
                    uvVIF = true;

                bool tSafe5V_observed = true;
                bool tSafe0V_observed = true;
                bool vSrcNeg_observed = true;

                // triggered_OC latches and starts the tSafe5V and tSafe0V timers; if it never
                // latches, those two deadlines cannot fail.
                bool triggered_OC = false;
                bool start_UVTriggerTimer = false;
                bool start_OCTriggerTimer = false;

                bool vSafe5V_entered = false;
                bool vSafe0V_entered = false;
                bool vSafe0V_exited = false;

                double tSafe5V_time = 0;
                double tSafe0V_time = 0;
                double tSrcRecover_time = 0;
                double tUVTrigger_time = 0;
                double tOCTrigger_time = 0;

                bool dropRange_entered = false;

                // The first non-null compensated reading becomes startVoltage, the reference for
                // VSrcNewMin in the no-threshold branch.
                double startVoltage = 0;
                bool validStartVoltage = false;

                double cableResistance = GetCableResistanceForPort(pNum);
                ushort us_between = GetTimeBetween(key);

                foreach (var pd in QMController.PortDataList(key, pNum))
                {
                    double? voltage = pd.Value;
                    double? current = pd.IValue;

                    if (voltage != null && pd.IValue != null)
                    {
                        voltage = voltage + (cableResistance * pd.IValue);
                    }

                    if (voltage != null && !validStartVoltage)
                    {
                        startVoltage = (double)voltage;
                        validStartVoltage = true;
                        // A port whose first reading is already below vSafe5V_max counts as having
                        // reached vSafe5V, so its tSafe5V check cannot fail.
                        if (startVoltage < vSafe5V_max) vSafe5V_entered = true;
                    }

                    // With neither threshold given, a trip is recognised only when timeout is
                    // false and the voltage drops below VSrcNewMin of the start voltage. A null or
                    // true timeout leaves triggered_OC false, so [0] becomes null.
                    if (!ocVIF && !uvVIF)
                    {
                        // If neither OverCurrent or UnderVoltage is Under Test
                        if (timeout != null && !timeout.Value && voltage < VSrcNewMin(startVoltage))
                            // If a closer to spec criteria is expected (TIME WAS MODIFIED)
                            triggered_OC = true;
                    }
                    else
                    {
                        // If an Over Current or Under Voltage is triggering
                        if (start_OCTriggerTimer)
                            tOCTrigger_time += TimeBetween(us_between, hard_reset_us);

                        if (start_UVTriggerTimer)
                            tUVTrigger_time += TimeBetween(us_between, hard_reset_us);

                        if (ocVIF && current != null)
                        {
                            // If a Current based VIF is to be tested and fulfilled
                            if (Convert.ToDecimal(current) > oc_curr_threshold + 0.03m)
                                start_OCTriggerTimer = true;
                            if (Convert.ToDecimal(current) > oc_curr_threshold - 0.03m)
                                dropRange_entered = true;
                        }
                        if (uvVIF && voltage != null)
                        {
                            // If a Voltage based VIF is to be tested and fulfilled
                            if (Convert.ToDecimal(voltage) < oc_volt_threshold - 0.03m)
                                start_UVTriggerTimer = true;
                            if (Convert.ToDecimal(voltage) < oc_volt_threshold + 0.03m)
                                dropRange_entered = true;
                        }

                        // && binds before ||, so each timeout is paired with its own trigger. A
                        // null timeout makes its comparison false, so that trigger never times
                        // out.
                        if (ocVIF && tOCTrigger_time > oc_curr_timeout || uvVIF && tUVTrigger_time > oc_volt_timeout)
                            // If a Voltage or Current VIF is to be tested and times out
                            triggered_OC = true;
                    }

                    // vSafe5V counts a reading equal to its maximum, while vSafe0V counts only
                    // readings strictly below.
                    if (voltage <= vSafe5V_max)
                        vSafe5V_entered = true;

                    if (voltage < vSafe0V_max)
                        vSafe0V_entered = true;

                    if (triggered_OC)
                    {
                        // First Port needs to trigger both
                        tSafe0V_time += TimeBetween(us_between, hard_reset_us);
                        tSafe5V_time += TimeBetween(us_between, hard_reset_us);
                    }

                    if (vSafe0V_entered && !vSafe0V_exited)
                    { // tSrcRecover - time Port Voltages colaesce within Safe Ground Range
                        tSrcRecover_time += TimeBetween(us_between, hard_reset_us);
                    }

                    // The port counts as having left vSafe0V only if it rises more than 0.010
                    // above vSafe0V_max after more than 0.002 of in-band time. The exit affects
                    // only retval[1], not the verdict.
                    if (vSafe0V_entered && voltage - vSafe0V_max > 0.010 && tSrcRecover_time > 0.002)
                    {
                        vSafe0V_exited = true;
                    }

                    // Fails on elapsed time alone, without looking at the current reading, and
                    // marks every sample after the deadline until the port first reaches vSafe5V.
                    if (!vSafe5V_entered && tSafe5V_time > tSafe5V)
                    {
                        // LONG TEST: Verify Voltages have transitioned to Safe 5V within the maximum allowable transition time.
                        tSafe5V_observed = false;
                        pd.IsFailure = true;
                    }

                    if (!vSafe0V_entered && tSafe0V_time > tSafe0V)
                    {
                        // LONG TEST: Verify Voltages have transitioned to Safe Ground within the maximum allowable transition time.
                        tSafe0V_observed = false;
                        pd.IsFailure = true;
                    }
                    // Do Not Exceed vSrcNeg (Discharge Limit)
                    if (voltage < vSrcNeg)
                    {
                        vSrcNeg_observed = false;
                        pd.IsFailure = true;
                    }
                }
                // A port that never tripped always passes, even if a reading fell below vSrcNeg.
                overall_result = !triggered_OC || (tSafe5V_observed & tSafe0V_observed & vSrcNeg_observed);

                if (triggered_OC)
                    retval[0] = overall_result;
                else
                    retval[0] = null;

                if (overall_result && vSafe0V_exited)
                    retval[1] = true;

                if (dropRange_entered)
                    retval[2] = true;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":", false, false);

                // testSteps needs at least five entries when vSrcNeg fails, since Value[4] is
                // read. These prints depend only on the flags, so a vSrcNeg failure is printed
                // even when no trip made overall_result true, while the text branch below stays
                // silent in that case.
                if (testSteps != null)
                {
                    if (!tSafe5V_observed)
                        QMController.PrintFailure(testSteps.Value.Key, pNum, testSteps.Value.Value[1], 0, Convert.ToDouble(voltages[pNum - 1][1]), Convert.ToDouble(currents[pNum - 1][1]), null, key);
                    if (!tSafe0V_observed)
                        QMController.PrintFailure(testSteps.Value.Key, pNum, testSteps.Value.Value[2], 0, Convert.ToDouble(voltages[pNum - 1][1]), Convert.ToDouble(currents[pNum - 1][1]), null, key);
                    if (!vSrcNeg_observed)
                        QMController.PrintFailure(testSteps.Value.Key, pNum, testSteps.Value.Value[4], 0, Convert.ToDouble(voltages[pNum - 1][1]), Convert.ToDouble(currents[pNum - 1][1]), null, key);
                }
                else
                {
                    if (!overall_result)
                    {
                        if (!tSafe5V_observed)
                            QDView.DisplayResults("Port " + pNum + " voltage did not transition to vSafe5V within tSafe5V after Over Current event.\n", false, false);
                        if (!tSafe0V_observed)
                            QDView.DisplayResults("Port " + pNum + " voltage did not transition to vSafe0V within tSafe0V after Over Current event.\n", false, false);
                        if (!vSrcNeg_observed)
                            QDView.DisplayResults("Port " + pNum + " voltage fell below vSrcNeg.\n", false, false);
                    }
                }

                // Marks the graph as verified whether or not a trip was seen.
                QMController.SetVerified(key);
                return retval;
            }

            // END Over Current Check / Under Voltage Check
        }

        // END SourceTests Class
    }
}
