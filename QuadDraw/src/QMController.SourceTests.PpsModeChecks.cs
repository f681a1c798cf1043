/*
 * Three checks score one port's recorded graph after a PPS setpoint step: the CV-to-CL current
 * transition, a CL current step, and the CL-to-CV voltage transition. Each awaits GetDataReady,
 * then walks PortDataList sample by sample against limits from the IPps/VPps helper functions. It
 * marks failing samples and latches one pass flag per rule, printing breach details only the first
 * time each flag drops. Elapsed time is built from GetTimeBetween on each sample. Each check
 * writes the shared overall_result field, reports through PrintFailure when test steps are given
 * or plain messages otherwise, and calls SetVerified(key) once the data was found.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using static System.Math;
using System.Linq;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Checks a CV-to-CL step from old_c to c. It fails if any sample exceeds the higher of
            /// old_c's iPpsCLNew maximum and c's transient maximum, or exceeds the transient
            /// maximum alone. It also fails if the current is outside c's iPpsCLNew band after
            /// tPpsCvClTransient_max has elapsed since it first left that band.
            /// </summary>
            private static async Task<Boolean> PpsCvClTransitionCheck(UInt16 key, Double c, Double old_c, Double loadStep,
                                    UInt16 portNum, KeyValuePair<Int32, List<Int32>>? testSteps = null)
            {
                var retVal = await GetDataReady(key);

                // A missing graph returns false before the graph counter is bumped and before
                // SetVerified, so the key stays unverified.
                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found");
                    return retVal;
                }

                Boolean iPpsCvClTransient_passed = false;

                Boolean iPpsNewRange_passed = false;

                // Latched true once a sample lies strictly inside c's band. Exits are only timed
                // after that, so samples taken before the current first settles into the band
                // never start the timer.
                Boolean iPpsNewRange_entered = false;

                // Seconds since the first exit after entry. It keeps growing after the current
                // comes back, so a later exit is judged against the total elapsed time, not the
                // time spent outside.
                Double iPpsNewRange_pass_time = 0;

                Boolean increasing = c > old_c;

                // Pass flags start true and can only go false during the walk.
                Boolean iPpsCvClTransient_observed = true, tPpsCvClTransient_observed = true, iPpsCLNew_observed = true;

                // graph_c_max tolerates overshoot up to the higher of the old setpoint's iPpsCLNew
                // maximum and the new transient maximum. c_transient_min is only printed, never
                // compared.
                Double c_min = IPpsCLNewMin(c), c_max = IPpsCLNewMax(c),

                        c_transient_min = IPpsCvClTransientMin(c), c_transient_max = IPpsCvClTransientMax(c, loadStep),

                        graph_c_max = Max(IPpsCLNewMax(old_c), c_transient_max);

                UInt16 us_between = 0;

                try
                {
                    Int32 i = 0;

                    // graphAnalysisNum is shared by all three checks, so graph numbering runs on
                    // across them.
                    QDView.DisplayResults("::::  Graph Num: " + (++graphAnalysisNum) + "  ::::", true, true);

                    foreach (var pd in PortDataList(key, portNum))
                    {
                        var current = pd.IValue;

                        // The interval is re-read for every sample; multiplied by 1e-6, it is what
                        // each sample adds to the elapsed time.
                        us_between = GetTimeBetween(key);

                        // This failure marks the sample but prints no details of its own.
                        if (current > graph_c_max)
                        {
                            iPpsCLNew_observed = false;
                            pd.IsIFailure = true;
                        }

                        if (current > c_min && current < c_max)
                        {
                            iPpsNewRange_entered = true;
                        }

                        if (iPpsNewRange_entered && (current < c_min || current > c_max))
                        {
                            iPpsNewRange_passed = true;

                            // The limit is compared before this sample's interval is added. With
                            // 100 per sample and a limit of 0.0005, the first possible breach is
                            // six samples after the first exit (0.0006 > 0.0005), and only if the
                            // current is still outside then.
                            if (iPpsNewRange_pass_time > tPpsCvClTransient_max)
                            {
                                if (tPpsCvClTransient_observed)
                                {
                                    QDView.DisplayResults("tPpsCvClTransient breach observed: ", true, true);
                                    QDView.DisplayResults("Current = " + current + " A, outside iPpsCLNew range.", true, true);
                                    QDView.DisplayResults("Max iPpsCLNew = " + c_max, true, true);
                                    QDView.DisplayResults("Min iPpsCLNew = " + c_min, true, true);
                                }

                                tPpsCvClTransient_observed = false;
                                pd.IsIFailure = true;
                            }
                        }

                        if (iPpsNewRange_passed)
                        {
                            iPpsNewRange_pass_time += Convert.ToDouble(us_between) * 1e-6;
                        }

                        // Tested on every sample, before or after entry into the band; only the
                        // upper transient bound is compared.
                        if (current > c_transient_max)
                        {
                            if (iPpsCvClTransient_observed)
                            {
                                QDView.DisplayResults("iPpsCvClTransient breach observed: ", true, true);
                                QDView.DisplayResults("Current = " + current + ", outside iPpsClCvTransition range.", true, true);
                                QDView.DisplayResults("Max iPpsCvClTransient = " + c_transient_max, true, true);
                                QDView.DisplayResults("Min iPpsCvClTransient = " + c_transient_min, true, true);
                            }

                            iPpsCvClTransient_observed = false;
                            pd.IsIFailure = true;
                        }

                        ++i;
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails the transient and timing checks but leaves
                    // iPpsCLNew_observed as it was.
                    tPpsCvClTransient_observed = iPpsCvClTransient_observed = false;
                }

                // Writes the shared overall_result field; & combines the three flags.
                overall_result = iPpsCvClTransient_observed & tPpsCvClTransient_observed & iPpsCLNew_observed;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":");

                // Value[0] of the step list is reported for a transient or iPpsCLNew failure and
                // Value[1] for a timing failure, so the list needs two entries whenever timing can
                // fail. voltages and currents are indexed by portNum - 1, so ports count from 1.
                if (testSteps != null)
                {
                    // rule 32  - Full report on failure (with steps to repeat the test in case the failing step is not already recorded)
                    if (!iPpsCvClTransient_observed || !iPpsCLNew_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key);

                    if (!tPpsCvClTransient_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[1], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key);
                }
                else
                {
                    // Without test steps only the transient and timing failures get a port
                    // message; an iPpsCLNew failure alone shows just the result header.
                    if(!iPpsCvClTransient_observed)
                        QDView.DisplayResults("Port " + portNum + " current droop or overshoot exceeded iPpsCvClTransient range.\n");

                    if(!tPpsCvClTransient_observed)
                        QDView.DisplayResults("Port " + portNum + " current droop or overshoot exceeded iPpsCLNew range for longer than tPpsCvClTransient.\n");
                }

                // The graph data will no longer be required by testing.
                SetVerified(key);

                return overall_result;
            }

            /// <summary>
            /// Checks a CL current step from old_c to c. Every sample must stay within an
            /// iPpsCLTransient envelope spanning both setpoints. Any sample outside c's iPpsCLNew
            /// band after tPpsCLSettle_max has elapsed fails the settle check.
            /// </summary>
            private static async Task<Boolean> PpsCLModeCheck(UInt16 key, Double c, Double old_c, Double loadStep,
                                UInt16 portNum, KeyValuePair<Int32, List<Int32>>? testSteps = null)
            {
                var retVal = await GetDataReady(key);

                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found");
                    return retVal;
                }

                Boolean iPpsCLTransient_passed = false;

                Boolean iPpsNewRange_passed = false;

                Double iPpsNewRange_pass_time = 0;

                Boolean increasing = c > old_c;

                Boolean iPpsCLTransient_observed = true, tPpsCLSettle_observed = true, vPpsCLMax_observed = true;

                // Minimums take the lower setpoint and maximums the higher, so the envelope spans
                // both. For old_c 2.0 and c 3.0, increasing is true and the minimums use 2.0 while
                // the maximums use 3.0. A step from 3.0 down to 2.0 picks the same setpoints. The
                // loop tests only against c, not c_min and c_max.
                Double c_min = IPpsCLNewMin(increasing ? old_c : c), c_max = IPpsCLNewMax(increasing ? c : old_c),

                        c_transient_min = IPpsCLTransientMin(increasing ? old_c : c, loadStep), c_transient_max = IPpsCLTransientMax(increasing ? c : old_c, loadStep);

                UInt16 us_between = 0;

                Dictionary<Double, Int32> counts = new Dictionary<Double, Int32>();

                try
                {
                    Int32 i = 0;

                    QDView.DisplayResults("::::  Graph Num: " + (++graphAnalysisNum) + "  ::::", true, true);

                    foreach (var pd in PortDataList(key, portNum))
                    {
                        var current = pd.IValue;

                        us_between = GetTimeBetween(key);

                        // There is no entry latch here. The settle timer starts at the first
                        // sample outside c's band, which may be a sample taken before the current
                        // moved.
                        if (current < IPpsCLNewMin(c) || current > IPpsCLNewMax(c))
                        {
                            iPpsNewRange_passed = true;

                            // As in the CV-to-CL check, the limit is compared before the current
                            // sample's interval is added, and the timer never resets.
                            if (iPpsNewRange_pass_time > tPpsCLSettle_max)
                            {
                                if (tPpsCLSettle_observed)
                                {
                                    QDView.DisplayResults("tPpsCLSettle breach observed: ", true, true);
                                    QDView.DisplayResults("Current = " + current + " A, outside iPpsCLNew range.", true, true);
                                    QDView.DisplayResults("Max iPpsCLNew = " + IPpsCLNewMax(c), true, true);
                                    QDView.DisplayResults("Min iPpsCLNew = " + IPpsCLNewMin(c), true, true);

                                    tPpsCLSettle_observed = false;
                                }

                                pd.IsIFailure = true;
                            }
                        }

                        if (iPpsNewRange_passed)
                        {
                            iPpsNewRange_pass_time += Convert.ToDouble(us_between) * 1e-6;
                        }

                        // use min and max of new and old ranges to get broadest range possible.
                        if (current < c_transient_min || current > c_transient_max)
                        {
                            if (iPpsCLTransient_observed)
                            {
                                QDView.DisplayResults("iPpsCLTransient breach observed: ", true, true);
                                QDView.DisplayResults("Current = " + current + ", outside iPpsCLTransient range.", true, true);
                                QDView.DisplayResults("Max iPpsCLTransient = " + c_transient_max, true, true);
                                QDView.DisplayResults("Min iPpsCLTransient = " + c_transient_min, true, true);

                                iPpsCLTransient_observed = false;

                            }

                            pd.IsIFailure = true;
                        }

                        ++i;
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails both checks, so overall_result becomes false.
                    tPpsCLSettle_observed = iPpsCLTransient_observed = false;
                }

                overall_result = iPpsCLTransient_observed & tPpsCLSettle_observed;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":");

                // Both failures report Value[0]. The fourth argument, 0 for the transient and 1
                // for settle, is the only difference between the two calls.
                if (testSteps != null)
                {
                    // rule 32  - Full report on failure (with steps to repeat the test in case the failing step is not already recorded)
                    if (!iPpsCLTransient_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key);
                    
                    if (!tPpsCLSettle_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 1, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key);
                }
                else
                {
                    if (!iPpsCLTransient_observed)
                        QDView.DisplayResults("Port " + portNum + " current droop or overshoot exceeded iPpsCLTransient range.\n");

                    if (!tPpsCLSettle_observed)
                        QDView.DisplayResults("Port " + portNum + " current droop or overshoot exceeded iPpsCLNew range for longer than tPpsCLSettle.\n");
                }

                // The graph data will no longer be required by testing.
                SetVerified(key);

                return overall_result;
            }

            /// <summary>
            /// Checks a CL-to-CV step from vOld to vNew on cable-compensated voltage. A 20-sample
            /// moving average detects when the voltage starts to move. After that, the voltage must
            /// be inside vNew's vPpsNew band once tPpsClCvTransient has elapsed, and at no point
            /// may it exceed the higher of the two setpoints' transient maximums.
            /// </summary>
            private static async Task<Boolean> PpsCLCVTransitionCheck(UInt16 key, Double vNew, Double vOld, UInt16 portNum,
                                                                             KeyValuePair<Int32, List<Int32>>? testSteps = null)
            {
                var retVal = await GetDataReady(key);

                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found");
                    return retVal;
                }

                Double cableResistance = GetCableResistanceForPort(portNum);

                Boolean vPpsNewRange_passed = false;

                Double vPpsNewRange_pass_time = 0;

                Boolean voltage_changed = false;

                Double tVoltage_change = 0;

                Boolean vPpsCLCVTransient_observed = true, tPpsCVCLTransient_observed = true;

                // v0_max takes the higher transient maximum of the two setpoints; v0_min is only
                // printed.
                Double v_min = VPpsNewMin(vNew), v_max = VPpsNewMax(vNew),

                        v0_min = Min(VPpsClCvTransientMin(vNew), VPpsClCvTransientMin(vOld)), v0_max = Max(VPpsClCvTransientMax(vNew), VPpsClCvTransientMax(vOld));

                // Ring buffer of the last 20 compensated voltages, written at index i % 20.
                var vfilter = new double?[20];

                // Starting the maximum at 0 and the minimum at 50 keeps the spread negative, so no
                // change can be detected until the first full window seeds both.
                double voltage_filtered = 0, maxVoltage_filtered = 0, minVoltage_filtered = 50, early_voltage_avg = 0, late_voltage_avg = 0;

                double? voltage = null;

                Int32 v_change_pts_index = 0;

                UInt16 us_between = 0;

                try
                {
                    Int32 i = 0;

                    QDView.DisplayResults("::::  Graph Num: " + (++graphAnalysisNum) + "  ::::", true, true);

                    foreach (var pd in PortDataList(key, portNum))
                    {
                        // Adds current times cable resistance to the measured voltage: 5.00 V, 3 A
                        // and 0.05 ohm give 5.15. If either value is null, voltage and its filter
                        // slot keep their previous contents.
                        if (pd.Value != null && pd.IValue != null)
                            voltage = vfilter[i % vfilter.Count()] = pd.Value + pd.IValue * cableResistance;

                        // The average stops updating once a change is latched, so the minimum and
                        // maximum freeze at the values that triggered it.
                        if (!voltage_changed)
                        {
                            // The 20th sample (i == 19) completes the first window, and its
                            // average seeds the filtered value, minimum and maximum.
                            if (i == vfilter.Count() - 1)
                            {
                                minVoltage_filtered = maxVoltage_filtered = voltage_filtered = Convert.ToDouble(vfilter.Sum(x => x)) / Convert.ToDouble(vfilter.Count());
                            }
                            else if (!voltage_changed && i >= vfilter.Count())
                            {
                                // Sum skips null slots but the divisor stays 20, so slots never
                                // filled count as zero in the average.
                                voltage_filtered = Convert.ToDouble(vfilter.Sum(x => x)) / Convert.ToDouble(vfilter.Count());
                                maxVoltage_filtered = Max(maxVoltage_filtered, voltage_filtered);
                                minVoltage_filtered = Min(minVoltage_filtered, voltage_filtered);
                            }
                        }
                        // Make sure voltage_changed flag is latched after detecting change occurred.
                        if (!voltage_changed && (maxVoltage_filtered - minVoltage_filtered) > vPpsValid)
                        {
                            // A spread between the extreme averages larger than vPpsValid latches
                            // the change. For example, averages from 5.00 to 5.20 give 0.20, which
                            // latches only if vPpsValid is below 0.20.
                            voltage_changed = true;
                        }

                        us_between = GetTimeBetween(key);

                        // Change occurred, start timing the max range violation.
                        if (voltage_changed)
                        {
                            // Time accrues from the sample that latched the change, that sample
                            // included; both counters grow by the same amount.
                            tVoltage_change += Convert.ToDouble(us_between) * 1e-6;
                            vPpsNewRange_pass_time += Convert.ToDouble(us_between) * 1e-6;
                        }

                        // Here the limit is compared after this sample's interval was added.
                        // Comparisons with a null voltage are false, so nothing can fail before a
                        // sample with both readings.
                        if (vPpsNewRange_pass_time > tPpsClCvTransient && (voltage < v_min || voltage > v_max))
                        {
                            if (tPpsCVCLTransient_observed)
                            {
                                QDView.DisplayResults("tPpsCvClTransient breach observed: ", true, true);
                                QDView.DisplayResults("Voltage = " + voltage.GetValueOrDefault().ToString("0.00") + ", outside vPpsNew range.", true, true);
                                QDView.DisplayResults("Max vPpsNew = " + v_max, true, true);
                                QDView.DisplayResults("Min vPpsNew = " + v_min, true, true);

                                tPpsCVCLTransient_observed = false;
                            }

                            // Voltage breaches set IsFailure, whereas the current checks set
                            // IsIFailure.
                            pd.IsFailure = true;
                        }

                        // use max and min of vold and vnew to get broadest range possible.
                        if (voltage > v0_max)
                        {
                            // Only overshoot above v0_max is tested.
                            if (vPpsCLCVTransient_observed)
                            {
                                QDView.DisplayResults("vPpsClCvTransient breach observed: ", true, true);
                                QDView.DisplayResults("Voltage = " + voltage.GetValueOrDefault().ToString("0.00") + ", outside vPpsValid range.", true, true);
                                QDView.DisplayResults("Max vPpsClCvTransient = " + v0_max, true, true);
                                QDView.DisplayResults("Min vPpsClCvTransient = " + v0_min, true, true);

                                vPpsCLCVTransient_observed = false;
                            }

                            pd.IsFailure = true;
                        }

                        ++i;
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails both voltage checks.
                    tPpsCVCLTransient_observed = vPpsCLCVTransient_observed = false;
                }

                overall_result = tPpsCVCLTransient_observed & vPpsCLCVTransient_observed;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":");

                if (testSteps != null)
                {
                    // rule 32  - Full report on failure (with steps to repeat the test in case the failing step is not already recorded)
                    if (!tPpsCVCLTransient_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[1], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key);
                    
                    // The overshoot failure reports Value[0] of the step list, while the timing
                    // failure above reports Value[1].
                    if (!vPpsCLCVTransient_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key);
                }
                else
                {
                    if (!tPpsCVCLTransient_observed)
                    {
                        QDView.DisplayResults("Port " + portNum + " voltage droop or overshoot exceeded vPpsNew range for longer than tPpsCLCVTransient.\n");
                    }
                    if (!vPpsCLCVTransient_observed)
                    {
                        QDView.DisplayResults("Port " + portNum + " voltage droop or overshoot exceeded vPpsCLCVTransient range.\n");
                    }
                }

                // The graph data will no longer be required by testing.
                SetVerified(key);

                return overall_result;
            }
        }
    }
}
