/*
 * Three async checks that judge a captured graph of port voltage and current samples after a power
 * change, mark failing samples and report the outcome. Each one waits for the graph through
 * GetDataReady and adds the cable drop (cable resistance × current) to every voltage. It then
 * walks the samples, building elapsed time from GetTimeBetween microseconds, and keeps pass flags
 * that start true and clear on the first breach, which prints its details once. At the end it
 * writes the shared overall_result field and reports through PrintFailure or plain messages. Every
 * path past the data check ends in SetVerified(key); voltages and currents are indexed [portNum -
 * 1], with [0] for the old request and [1] for the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Checks that the port voltage, once it has left the valid band around the old
            /// voltage, reaches the new vPpsNew band and stays there once tSrcReady has passed.
            /// Returns false straight away, without SetVerified, when no data arrives.
            /// </summary>
            async static Task<bool> TransitionToAPDOCheck(ushort key, ushort portNum, KeyValuePair<int, List<int>>? testSteps = null)
            {
                // Gets the readiness result for this key, passing 3500 as the limit; a false
                // result prints "Data not found" and is returned as is.
                bool retVal = await GetDataReady(key, 3500);
                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found", false, false, false);
                    return retVal;
                }

                // Used below to add the cable drop to each measured voltage: with 20.00 V read, 3
                // A drawn and 0.05 Ω, the checked voltage is 20.15 V.
                double cableResistance = GetCableResistanceForPort(portNum);

                bool voltage_changed = false;
                double tVoltage_change = 0;
                bool new_voltage_reached = false;
                bool tSrcTransition_observed = true;
                bool tSrcReady_observed = true;
                bool vPDOatStart_observed = true;

                // Valid band around the old requested voltage, index [0].
                double v0Min = VSrcValidMin(Convert.ToDouble(voltages[portNum - 1][0]));
                double v0Max = VSrcValidMax(Convert.ToDouble(voltages[portNum - 1][0]));

                // Band the voltage must reach, taken from the new requested voltage, index [1].
                double v1Min = VPpsNewMin(Convert.ToDouble(voltages[portNum - 1][1]));
                double v1Max = VPpsNewMax(Convert.ToDouble(voltages[portNum - 1][1]));

                double?[] vfilter = new double?[10];
                double voltage_filtered = 0,
                    maxVoltage_filtered = 0,
                    minVoltage_filtered = 0;

                double? voltage = null;

                // Sample spacing in microseconds, read once for the whole graph; multiplying by
                // 0.000001 turns it into seconds.
                ushort us_between = GetTimeBetween(key);

                double tStarterTicker = 0;
                try
                {
                    // The pre-increment gives each analysed graph the next running number in the
                    // shared counter.
                    QDView.DisplayResults("::::  Graph Num: " + (++graphAnalysisNum) + "  ::::", true, true, false);

                    // Both the count and the current point come from a fresh ToList of
                    // PortDataList on every pass, so points are read in PortDataList order.
                    for (int i = 0; i < PortDataList(key, portNum).ToList().Count; i++)
                    {
                        PointData pd = PortDataList(key, portNum).ToList()[i];


                        double? lastVoltage = voltage ?? null;
                        // With no current reading the raw voltage is kept; with no voltage reading
                        // voltage becomes null.
                        voltage = pd.Value; //Voltage
                        if (voltage != null && pd.IValue != null)
                        {
                            voltage += cableResistance * (pd.IValue);

                        }

                        // Total elapsed seconds since the first sample.
                        tStarterTicker += Convert.ToDouble(us_between) * 0.000001;

                        // Once the voltage leaves the valid band around the old voltage,
                        // voltage_changed latches and stays true. A null voltage fails the lifted
                        // < comparison but then makes voltage.Value throw, which sends the graph
                        // to the catch.
                        if (voltage < VPpsValidMin((double)voltages[portNum - 1][0]) ||
                            voltage.Value > VPpsValidMax((double)voltages[portNum - 1][0]))
                        {
                            voltage_changed = true;
                        }

                        if (voltage_changed)
                        {
                            // Counts seconds from the first sample outside the old band, that
                            // sample included: with 100 µs spacing, 50 samples give 0.005 s.
                            tVoltage_change += Convert.ToDouble(us_between) * 0.000001;
                        }

                        // Reaching the new band once is enough to set new_voltage_reached. A
                        // sample outside the band only counts as a breach after more than
                        // tSrcReady seconds since the change. The first such breach prints its
                        // details, and every breaching point is marked.
                        if (voltage > v1Min && voltage.Value < v1Max)
                        {
                            new_voltage_reached = true;
                        }
                        else if (tVoltage_change > tSrcReady)
                        {
                            if (tSrcReady_observed)
                            {
                                QDView.DisplayResults("tPSTransition breach observed: ", true, true, false);
                                QDView.DisplayResults("Voltage = " + ((double)voltage).ToString("0.00") + ", outside vPpsNew range.", true, true, false);
                                QDView.DisplayResults("Max vPpsNew = " + v1Max, true, true, false);
                                QDView.DisplayResults("Min vPpsNew = " + v1Min, true, true, false);
                            }
                            tSrcReady_observed = false;
                            pd.IsFailure = true;
                        }
                    }

                    // If no sample ever fell inside the new band, the graph fails and the last
                    // point is marked; a null final voltage makes the cast throw into the catch.
                    if (!new_voltage_reached)
                    {
                        tSrcReady_observed = false;
                        QDView.DisplayResults("tSrcReady breach observed: ", true, true, false);
                        QDView.DisplayResults("Voltage = " + ((double)voltage).ToString("0.00") + ", outside vPpsNew range.", true, true, false);
                        QDView.DisplayResults("Max vPpsNew = " + v1Max, true, true, false);
                        QDView.DisplayResults("Min vPpsNew = " + v1Min, true, true, false);
                        PortDataList(key, portNum).Last().IsFailure = true;
                    }
                }
                catch (Exception)
                {
                    // Any exception fails all three flags, so a broken graph never passes.
                    new_voltage_reached = tSrcTransition_observed = tSrcReady_observed = false;
                }
                // overall_result is a shared field, overwritten by each check that runs.
                overall_result = tSrcReady_observed && tSrcTransition_observed && new_voltage_reached;
                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":", false, false, false);
                // The Key of testSteps is passed through, and list entries [1] and [2] name the
                // failed step, so the list needs at least three entries. The reported voltage and
                // current are the new requested values.
                if (testSteps != null)
                {
                    if (!tSrcTransition_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[1], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                    if (!tSrcReady_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[2], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                }
                else
                {
                    // Without test steps, failures are explained as plain text instead.
                    if (!tSrcTransition_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage did not leave the old negotiated voltage range within tSrcTransition.\n", false, false, false);
                    if (!tSrcReady_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage did not complete its transition from the previous negotiated range within tPSTransition.", false, false, false);
                }
                // Reached on every path after the data check, including after an exception.
                SetVerified(key);

                return overall_result;
            }

            /// <summary>
            /// Checks a load change at a fixed requested voltage. The voltage may leave vPpsNew
            /// only within the tPpsTransient grace period and must never leave vPpsValid.
            /// Over-current after tSrcReady is only printed.
            /// </summary>
            async static Task<bool> PpsLoadTransitionCheck(ushort key, ushort portNum, KeyValuePair<int, List<int>>? testSteps = null)
            {
                bool retVal = await GetDataReady(key, 3500);
                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found", false, false, false);
                    return retVal;
                }

                double cableResistance = GetCableResistanceForPort(portNum);

                bool vPpsNewRange_passed = false;
                double vPpsNewRange_pass_time = 0;
                bool vPpsValid_observed = true;
                bool tPpsTransient_observed = true;
                bool iPpsCfValid_observed = true;

                // All bands here come from the new requested voltage, index [1].
                double v = Convert.ToDouble(voltages[portNum - 1][1]);
                double v_min = VPpsNewMin(v);
                double v_max = VPpsNewMax(v);
                double v_min_valid = VPpsValidMin(v);
                double v_max_valid = VPpsValidMax(v);

                ushort us_between = GetTimeBetween(key);

                double time_passed = 0;

                try
                {
                    QDView.DisplayResults("::::  Graph Num: " + (++graphAnalysisNum) + "  ::::", true, true, false);

                    for (int i = 0; i < PortDataList(key, portNum).ToList().Count; i++)
                    {
                        PointData pd = PortDataList(key, portNum).ToList()[i];
                        double? voltage = pd.Value;
                        if (voltage != null && pd.IValue != null)
                        {
                            voltage += cableResistance * (pd.IValue);

                        }

                        // Seconds since the first sample, advanced before this sample's checks.
                        time_passed += us_between * 0.000001;
                        if (time_passed > tSrcReady)
                        {
                            // Once tSrcReady has passed, current above the allowed maximum for the
                            // requested current prints a message for each such point. It sets no
                            // flag, so it does not change the result. A null current makes the
                            // cast throw into the catch.
                            if ((double)pd.IValue > IPpsCLNewMax(Convert.ToDouble(currents[portNum - 1][1])))
                            {
                                QDView.DisplayResults("tSrcReady breach observed: ", true, true, false);
                                QDView.DisplayResults("Current = " + (pd.IValue) + " A, outside iPpsNew range.", true, true, false);
                                QDView.DisplayResults("Max iPpsNew = " + IPpsCLNewMax(Convert.ToDouble(currents[portNum - 1][1])) + " A", true, true, false);
                            }
                        }

                        // The first sample outside vPpsNew starts a timer that runs on every later
                        // sample, even after the voltage comes back. The comparison sees the time
                        // before this sample is added, so the first excursion sees 0. With 1 ms
                        // spacing and a 5 ms limit, out-of-band samples count as breaches from
                        // roughly the sixth sample after the first excursion. A null voltage fails
                        // both lifted comparisons and is skipped.
                        if (voltage < v_min || voltage > v_max)
                        {
                            vPpsNewRange_passed = true;
                            if (vPpsNewRange_pass_time > tPpsTransient)
                            {
                                if (tPpsTransient_observed)
                                {
                                    QDView.DisplayResults("tPpsTransient breach observed: ", true, true, false);
                                    QDView.DisplayResults("Voltage = " + (voltage)?.ToString("0.00") + " V, outside vPpsNew range.", true, true, false);
                                    QDView.DisplayResults("Max vPpsNew = " + v_max + " V", true, true, false);
                                    QDView.DisplayResults("Min vPpsNew = " + v_min + " V", true, true, false);
                                }
                                tPpsTransient_observed = false;
                                pd.IsFailure = true;
                            }
                        }

                        if (vPpsNewRange_passed)
                        {
                            vPpsNewRange_pass_time += Convert.ToDouble(us_between) * 0.000001;
                        }

                        // vPpsValid has no grace period: any sample outside it fails the graph and
                        // is marked.
                        if (voltage < v_min_valid || voltage > v_max_valid)
                        {
                            if (vPpsValid_observed)
                            {

                                QDView.DisplayResults("vPpsValid breach observed: ", true, true, false);
                                QDView.DisplayResults("Voltage = " + ((double)voltage).ToString("0.00") + " V, outside vPpsValid range.", true, true, false);
                                QDView.DisplayResults("Max vPpsValid = " + v_max_valid + " V", true, true, false);
                                QDView.DisplayResults("Min vPpsValid = " + v_min_valid + " V", true, true, false);
                            }
                            vPpsValid_observed = false;
                            pd.IsFailure = true;
                        }
                    }
                }
                catch (Exception)
                {
                    // An exception fails both voltage checks and prints a banner.
                    vPpsValid_observed = tPpsTransient_observed = false;
                    QDView.DisplayResults("===========Load Transition Exception!!!!!!!===========", false, false, false);
                }

                // Only the transient and vPpsValid results decide the outcome.
                overall_result = tPpsTransient_observed && vPpsValid_observed;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":", false, false, false);
                // Both failures are reported against list entry [0] and are told apart by the
                // fourth argument, 1 for the transient and 0 for vPpsValid.
                if (testSteps != null)
                {
                    if (!tPpsTransient_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 1, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                    if (!vPpsValid_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                }
                else
                {
                    if (!tPpsTransient_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage droop or overshoot exceeded vPpsNew range for longer than tPpsTransient.\n", false, false, false);
                    if (!vPpsValid_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage droop or overshoot exceeded vPpsValid range.\n", false, false, false);
                }
                SetVerified(key);
                return overall_result;
            }

            /// <summary>
            /// Checks a step from vOld to vNew. A 20-sample moving average finds where the change
            /// starts; after that the new band must be reached within the small or large transition
            /// time. The voltage must stay inside the combined old and new valid bands, keep within
            /// the slew limit, and move in the requested direction. skipIncDecCheck excuses the
            /// last of these.
            /// </summary>
            async static Task<bool> PpsCVTransitionCheck(ushort key, double vNew, double vOld, ushort portNum, KeyValuePair<int, List<int>>? testSteps = null, bool bPpsSrcTransSmall = true, bool skipIncDecCheck = false)
            {
                bool retVal = await GetDataReady(key, 3500);
                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found", false, false, false);
                    return retVal;
                }

                double cableResistance = GetCableResistanceForPort(portNum);

                bool voltage_changed = false;
                double tVoltage_change = 0;
                bool new_voltage_reached = false;
                bool tPpsSrcTransition_observed = true;
                bool vPpsValid_observed = true;
                bool slew_observed = true;
                bool opCurrent_observed = true;
                bool vChange_observed = true;

                bool increasing = vNew > vOld;

                // The allowed band runs from the lower to the higher of the two valid bands: valid
                // bands of 4.8–5.2 and 8.8–9.2 give 4.8–9.2.
                double v0Min = Math.Min(VPpsValidMin(vOld), VPpsValidMin(vNew));
                double v0Max = Math.Max(VPpsValidMax(vOld), VPpsValidMax(vNew));

                double v1Min = VPpsNewMin(vNew);
                double v1Max = VPpsNewMax(vNew);

                // Ring buffer written at i % 20. Null slots count as 0 in the sum, and the sum is
                // always divided by 20.
                double?[] vfilter = new double?[20];
                // The starting values matter little, because at i == 19 all three are reset to the
                // first full average.
                double voltage_filtered = 0,
                    maxVoltage_filtered = 0,
                    minVoltage_filtered = 50;

                double early_voltage_avg = 0, late_voltage_avg = 0;
                int v_change_pts_index = 0;


                double? voltage = null;

                // Spacing is fetched again for each sample in this method.
                ushort us_between = 0;

                try
                {
                    QDView.DisplayResults("::::  Graph Num: " + (++graphAnalysisNum) + "  ::::", true, true, false);

                    int i;
                    for (i = 0; i < PortDataList(key, portNum).ToList().Count; i++)
                    {
                        PointData pd = PortDataList(key, portNum).ToList()[i];


                        double? lastVoltage = voltage ?? null;
                        // If either reading is null, voltage keeps the previous sample's value and
                        // the buffer slot is left unchanged.
                        if (pd.Value != null && pd.IValue != null)
                        {
                            //remove noise
                            voltage = vfilter[i % vfilter.Count()] = pd.Value + cableResistance * (pd.IValue);
                        }

                        if (!voltage_changed)
                        {
                            // At i == 19 the buffer is full for the first time, so its average
                            // seeds the filtered value and both extremes. From i == 20 on, each
                            // new average widens the running min/max.
                            if (i == vfilter.Count() - 1)
                            {
                                voltage_filtered = minVoltage_filtered = maxVoltage_filtered = vfilter.Sum(x => x ?? 0) / vfilter.Count();
                            }
                            else if (!voltage_changed && i >= vfilter.Count())
                            {
                                voltage_filtered = vfilter.Sum(x => x ?? 0) / vfilter.Count();
                                maxVoltage_filtered = Math.Max(maxVoltage_filtered, voltage_filtered);
                                minVoltage_filtered = Math.Min(minVoltage_filtered, voltage_filtered);
                            }

                            // Sums voltages up to and including the sample where the change is
                            // detected, since this block runs before the detection test below.
                            early_voltage_avg += voltage ?? 0;
                        }

                        // The start of the change is detected only after index 400, and only when
                        // the spread of the moving average passes 0.015 for steps over 0.04, or
                        // 0.008 otherwise. For example, vOld 5.00 and vNew 5.02 differ by 0.02, so
                        // the 0.008 threshold applies.
                        if (i > 400 && !voltage_changed && (maxVoltage_filtered - minVoltage_filtered) > (Math.Abs(vOld - vNew) > 0.04 ? 0.015 : 0.008))
                        {
                            v_change_pts_index = i;
                            // Indices 0 to v_change_pts_index are v_change_pts_index + 1 samples,
                            // which is the count of the summed early voltages.
                            early_voltage_avg /= (v_change_pts_index + 1);
                            voltage_changed = true;

                        }

                        us_between = GetTimeBetween(key);

                        if (voltage_changed)
                        {
                            // The detection sample also opens the late sum, because
                            // voltage_changed was set just above.
                            tVoltage_change += Convert.ToDouble(us_between) * 0.000001;
                            late_voltage_avg += voltage ?? 0;
                        }

                        // Once the small or large transition time has passed since detection, any
                        // sample outside the new band fails. Only the first failure prints its
                        // details.
                        if (tVoltage_change > (bPpsSrcTransSmall ? tPpsSrcTransSmall : tPpsSrcTransLarge))
                        {

                            if (voltage < v1Min || voltage.Value > v1Max)
                            {
                                if (tPpsSrcTransition_observed)
                                {
                                    tPpsSrcTransition_observed = false;
                                    QDView.DisplayResults("No overall voltage transition observed: " + i, true, true, false);
                                    QDView.DisplayResults("Voltage = " + (voltage)?.ToString("0.00"), true, true, false);
                                    QDView.DisplayResults("vPpsValid Max = " + VPpsValidMax(vNew), true, true, false);
                                    QDView.DisplayResults("vPpsValid Min = " + VPpsValidMin(vNew), true, true, false);
                                }

                                pd.IsFailure = true;
                            }
                        }

                        // The combined valid band holds for the whole graph, before and after
                        // detection.
                        if (voltage < v0Min || voltage > v0Max)
                        {
                            if (vPpsValid_observed)
                            {

                                vPpsValid_observed = false;
                                QDView.DisplayResults("Voltage left vPpsValid range: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + (voltage)?.ToString("0.00"), true, true, false);
                                QDView.DisplayResults("vPpsValid Max = " + VPpsValidMax(vNew), true, true, false);
                                QDView.DisplayResults("vPpsValid Min = " + VPpsValidMin(vNew), true, true, false);
                            }

                            pd.IsFailure = true;
                        }

                        // Step from the previous sample; it is zero on the first sample. A voltage
                        // still null here makes the cast throw into the catch.
                        double v_diff = Math.Abs((double)voltage - (lastVoltage == null ? (double)voltage : (double)lastVoltage));

                        // Because v_diff is absolute, rises and falls are both held to the
                        // vPpsSlewPos-based limit for the current spacing.
                        if (v_diff > vPpsSlewPos * TimeBetween(us_between, volt_trans_us) * 1000000)
                        {
                            if (slew_observed)
                            {

                                slew_observed = false;
                                QDView.DisplayResults("Slew breach observed: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + (voltage)?.ToString("0.00") + ", Last Voltage = " + (lastVoltage), true, true, false);
                                QDView.DisplayResults("Slew = " + v_diff, true, true, false);
                                QDView.DisplayResults("Max Slew = " + vPpsSlewPos * TimeBetween(us_between, volt_trans_us) * 1000000, true, true, false);
                            }
                            pd.IsFailure = true;
                        }
                    }

                    // With no change detected, i equals the point count and late is set equal to
                    // early. Equal averages fail the direction test unless vOld == vNew.
                    if (!voltage_changed)
                    {
                        early_voltage_avg /= i;
                        late_voltage_avg = early_voltage_avg;
                    }
                    else
                    {
                        // Points from v_change_pts_index to the end number Count -
                        // v_change_pts_index, which matches the late sum.
                        late_voltage_avg /= PortDataList(key, portNum).Count() - v_change_pts_index;
                    }


                    // A rise needs a late average above the early one, and a fall needs it below.
                    // For example, vOld 5 and vNew 9 with averages 5.01 then 8.7 pass.
                    if (((increasing && early_voltage_avg >= late_voltage_avg)) ||
                        (vOld > vNew && early_voltage_avg <= late_voltage_avg))
                    {
                        vChange_observed = false;
                        QDView.DisplayResults("Voltage Change breach observed: " + i, true, true, false);
                        QDView.DisplayResults("Original RDO Operating Voltage = " + vOld, true, true, false);
                        QDView.DisplayResults("New RDO Operating Voltage = " + vNew, true, true, false);
                        QDView.DisplayResults("Original Measured Voltage = " + early_voltage_avg, true, true, false);
                        QDView.DisplayResults("New Measured Voltage = " + late_voltage_avg, true, true, false);
                        PortDataList(key, portNum).Last().IsFailure = true;
                    }

                }
                catch (Exception)
                {
                    // Any exception fails all five flags; opCurrent_observed is cleared only here.
                    tPpsSrcTransition_observed = vPpsValid_observed = slew_observed = opCurrent_observed = vChange_observed = false;
                }

                // Applied after the catch, so the direction check is excused even when an
                // exception occurred.
                if (skipIncDecCheck)
                    vChange_observed = true;

                overall_result = tPpsSrcTransition_observed && vPpsValid_observed && slew_observed && opCurrent_observed && vChange_observed;

                if (!overall_result)
                    QDView.DisplayResults("Result Graph # " + key + ":", false, false, false);
                // The five failure kinds map to list entries [0] to [4]. An entry is read only
                // when its flag failed, so the list must be long enough for the failures that can
                // occur.
                if (testSteps != null)
                {
                    if (!tPpsSrcTransition_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                    if (!vPpsValid_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[1], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                    if (!slew_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[2], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                    if (!opCurrent_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[3], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                    if (!vChange_observed)
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[4], 0, Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), GetPort(portNum).PPS_Status.OMF, key, false, "", false);
                }
                else
                {
                    if (!tPpsSrcTransition_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage did not leave the old negotiated voltage range and enter vPpsNew within tPpsTransition.\n", false, false, false);
                    if (!vPpsValid_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage did not remain within vPpsValid for the duration of the transition.\n", false, false, false);
                    if (!slew_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage rate did not remain within vPpsSlewPos and vPpsSlewNeg.\n", false, false, false);
                    if (!opCurrent_observed)
                        QDView.DisplayResults("Port " + portNum + " current exceeded operating current.\n", false, false, false);
                    if (!vChange_observed)
                        QDView.DisplayResults("Port " + portNum + " voltage did not increase or decrease compared to before the voltage transition request.\n", false, false, false);
                }
                // Marks the graph as analysed whatever the result.
                SetVerified(key);

                return overall_result;
            }
        }
    }
}
