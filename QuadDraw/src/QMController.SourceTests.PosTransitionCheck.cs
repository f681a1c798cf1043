/*
 * Checks one port's recorded voltage through a source voltage transition, and checks that the
 * other ports under test hold their levels while it happens. After waiting for the graph's data,
 * it picks old and new voltage ranges from the port's stored old/new voltage pair. It then walks
 * the port's samples once, adding cable drop, latching threshold crossings, adding up time out of
 * range and marking failing points. Next it walks each other port under test against that port's
 * own new level. Eight pass flags combine into the shared overall_result, failures are reported
 * through PrintFailure or as plain messages, and the graph is marked verified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static QuadDraw.QuadraMAX;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Returns false at once when the data is not ready, otherwise the combined result.
            /// When testSteps is given, its Key and list entries 0 to 4 are passed to PrintFailure;
            /// an entry is read only when its check failed.
            /// </summary>
            private static async Task<bool> PosTransitionCheck(ushort key, ushort portNum, KeyValuePair<int, List<int>>? testSteps = null)
            {
                bool retVal = await GetDataReady(key, 3500);
                // With no ready data no check runs, overall_result is left as it was and the graph
                // is not marked verified.
                if (!retVal)
                {
                    QDView.DisplayResults("Graph " + key + ": Data not found", false, false, false);
                    return retVal;
                }

                // Each of these latches true the first time its threshold is crossed and never
                // resets within one call; vNeighborLow_passed resets for each neighbour port.
                bool v0Low_passed = false, v0High_passed = false, v1Low_passed = false;
                bool vNeighborLow_passed = false;

                // Time spent below v0Min and above v0Max after each latch, one sample interval
                // added per sample; they gate the transient and settle checks below.
                double v0Low_pass_time = 0;
                double v0High_pass_time = 0;
                // Time below range on the neighbour port being checked; reset for each neighbour.
                double tNeighborDroop_time = 0;

                // Used to add the cable drop (resistance times sample current) to each measured
                // voltage.
                double cableResistance = GetCableResistanceForPort(portNum);

                // Each flag starts true and only ever goes false, so a single failing sample fails
                // that check for the whole graph.
                bool vSrcMaxDroop_observed = true;
                bool tSrcTransient_observed = true;
                bool slew_observed = true;
                bool monotonicity_observed = true;
                bool v1Range_observed = true;
                bool v1Settle_observed = true;
                bool vNeighborDroop_observed = true;
                bool tNeighborDroop_observed = true;

                // Neighbour ports that failed the droop level or the droop duration; each port is
                // added once, in the order its first failure is seen.
                List<ushort>
                    nVDroop_failed = new List<ushort>(),
                    nTDroop_failed = new List<ushort>();

                // Index 0 of a port's voltages entry is the old level and index 1 the new one;
                // portNum is one-based, so 0 would index -1 and throw before the try.
                double vOld = Convert.ToDouble(voltages[portNum - 1][0]);
                double vNew = Convert.ToDouble(voltages[portNum - 1][1]);

                // Exact comparisons choose the case: old 0 and new 5 is from0to5, old 5 is
                // from5toX whatever the new level, and any other old level, e.g. 3.3, is
                // fromX1toX2. Old 0 with a new level other than 5 matches no branch, so every
                // range below stays 0.
                bool from0to5 = vOld == 0 && vNew == 5;
                bool from5toX = vOld == 5;
                bool fromX1toX2 = vOld != 0 && vOld != 5;

                /* testing range variables */
                double v0Min = 0;
                double v0Max = 0;
                double v1Min = 0;
                double v1Max = 0;
                double v1MinNew = 0;
                double v1MaxNew = 0;
                double vMaxDroop = 0;

                // v0Min/v0Max bound the old level, v1Min/v1Max the valid band of the new level,
                // v1MinNew/v1MaxNew the band it must settle into, and vMaxDroop the floor that no
                // sample may go below.
                if (from0to5)
                {
                    /* FROM Vol = 0V (DUT is used as a safety relay to prevent damage to an unused instrument) 
                     * TO Vol = 5.0V and OPTIONAL anti-chatter function until Voh. */
                    v0Min = vSafe0V_min;
                    v0Max = vSafe0V_max;
                    v1MinNew = vSafe5V_min;
                    v1Min = vSafe5V_min;
                    v1MaxNew = vSafe5V_max;
                    v1Max = vSafe5V_max;
                    vMaxDroop = vSrcNeg;
                }
                else if (from5toX)
                {
                    /* FROM 5V 
                     * TO 5V-to-1.6V anti-chatter function until VilMax 
                     * THEN TO 1.6V to 3.45V.*/
                    v0Min = vSafe5V_min;
                    v0Max = vSafe5V_max;
                    v1Min = VSrcValidMin(vNew);
                    v1Max = VSrcValidMax(vNew);
                    v1MinNew = VSrcNewMin(vNew);
                    v1MaxNew = VSrcNewMax(vNew);
                    vMaxDroop = vSafe5VTransition;
                }
                else if (fromX1toX2)
                {
                    /* FROM 1.6V to 3.45V (QUA driving at a valid HIGH input for 3.3 V CMOS) 
                     * TO 1.6V to 3.45V (QUA driving at a valid HIGH input for 3.3 V CMOS). */
                    v0Min = VSrcNewMin(vOld);
                    v0Max = VSrcNewMax(vOld);
                    v1Min = VSrcValidMin(vNew);
                    v1Max = VSrcValidMax(vNew);
                    v1MinNew = VSrcNewMin(vNew);
                    v1MaxNew = VSrcNewMax(vNew);
                    vMaxDroop = VSrcValidMin(vOld);
                }

                /* analysis corollary variables */
                double? voltage = null;
                // The graph's sample spacing; TimeBetween(us_between, volt_trans_us) gives the
                // per-sample interval that every timer and the slew limit use.
                ushort us_between = GetTimeBetween(key);
                // The message cap is shared by all source checks on this port, so at most ten
                // message groups are shown in total.
                int message_count = 0;
                int message_max = 10;

                List<double?> v1ms = PortDataList(key, portNum).ToList().Select(x => x.Value).ToList();

                // Samples per millisecond, rounded up; e.g. an interval of 0.0003 gives 3.33,
                // which becomes 4.
                int n1ms = Convert.ToInt32(Math.Ceiling(1.0e-3 / TimeBetween(us_between, volt_trans_us)));

                try
                {
                    int i = 0;
                    // The shared graphAnalysisNum is incremented before it is shown, so each
                    // analysed graph gets the next number.
                    QDView.DisplayResults("::::  Graph Num: " + ++graphAnalysisNum + "  ::::", true, true, false);

                    /* Graph points */
                    foreach (PointData pd in PortDataList(key, portNum))
                    {
                        /* lastVoltage keeps track with the last in transition to detect very large slew rate breaches, but applies mostly to bursty transitions */
                        double? lastVoltage = voltage;

                        // A null sample stays null, and lifted comparisons with null are false, so
                        // such a sample trips no check. Compensation example: 4.8 V measured with
                        // 0.05 ohm and 2 A becomes 4.9 V.
                        voltage = pd.Value;
                        if (voltage != null && pd.IValue != null)
                            voltage += (cableResistance * pd.IValue);

                        /************************** VSOURCE TESTS *******************************/

                        if (!v0Low_passed && voltage < v0Min) 
                        {
                            v0Low_passed = true;
                            if (message_count < message_max)
                            {
                                QDView.DisplayResults("v0 Low Passed. Point: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + voltage.Value.ToString("0.00"), true, true, false);
                                QDView.DisplayResults("v0 Low = " + v0Min, true, true, false);
                                message_count++;
                            }
                        }
                        // The message comes before the latch here, unlike the other two checks;
                        // either order gives the same result.
                        if (!v0High_passed && voltage > v0Max) 
                        {
                            if (message_count < message_max)
                            {
                                QDView.DisplayResults("v0 High Passed. Point: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + voltage.Value.ToString("0.00"), true, true, false);
                                QDView.DisplayResults("v0 High = " + v0Max, true, true, false);
                                message_count++;
                            }
                            v0High_passed = true;
                        }
                        if (!v1Low_passed && voltage > v1Min) 
                        {
                            v1Low_passed = true;
                            if (message_count < message_max)
                            {
                                QDView.DisplayResults("v1 Low Passed. Point: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + voltage.Value.ToString("0.00"), true, true, false);
                                QDView.DisplayResults("v1 Low = " + v1Min, true, true, false);
                                message_count++;
                            }
                        }

                        // The latches above are set before these timers run, so the sample that
                        // trips a latch already adds its own interval.
                        if (v0Low_passed && voltage < v0Min) { v0Low_pass_time += TimeBetween(us_between, volt_trans_us); }
                        if (v0High_passed && voltage > v0Max) { v0High_pass_time += TimeBetween(us_between, volt_trans_us); }
                        // Checked on every sample, with or without a latch; in the from5toX case
                        // the floor is vSafe5VTransition, and in the fromX1toX2 case it is the
                        // valid minimum of the old level.
                        if (voltage < vMaxDroop) 
                        {
                            vSrcMaxDroop_observed = false;
                            if (message_count < message_max)
                            {
                                QDView.DisplayResults("Src Max Droop observed: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + voltage.Value.ToString("0.00"), true, true, false);
                                QDView.DisplayResults("Max Droop = " + vMaxDroop, true, true, false);
                                message_count++;
                            }
                            pd.IsFailure = true;
                        }
                        // Once the low time passes tSrcTransient, every later sample below v0Min is
                        // marked failed.
                        if (v0Low_passed && v0Low_pass_time > tSrcTransient && voltage < v0Min) 
                        { 
                            tSrcTransient_observed = false;
                            if (message_count < message_max)
                            {
                                QDView.DisplayResults("Src Max Transient observed: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + voltage.Value.ToString("0.00"), true, true, false);
                                QDView.DisplayResults("Transient Time = " + tSrcTransient, true, true, false);
                                message_count++;
                            }
                            pd.IsFailure = true;
                        }
                        // Applies only after the old range's high bound is crossed and before the
                        // new range's low bound is. The allowed rise per sample is vSrcSlewPos
                        // times the interval times 1e6. On the first sample lastVoltage is null,
                        // so the difference is null and the test is false.
                        if (v0High_passed && !v1Low_passed && (voltage - lastVoltage) > (vSrcSlewPos * TimeBetween(us_between, volt_trans_us) * 1e6)) 
                        { 
                            slew_observed = false;
                            if (message_count < message_max)
                            {
                                QDView.DisplayResults("Slew breach observed: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + voltage.Value.ToString("0.00") +", Last Voltage = " + lastVoltage, true, true, false);
                                QDView.DisplayResults("Slew = " + (voltage - lastVoltage).Value.ToString("0.00"), true, true, false);
                                string maxSlewRate = ((vSrcSlewPos * TimeBetween(us_between, volt_trans_us) * 1e6)).ToString();
                                QDView.DisplayResults("Max Slew = " + maxSlewRate, true, true, false);
                                message_count++;
                            }
                            pd.IsFailure = true;
                        }
                        // v0High_pass_time grows only on samples above v0Max after that latch.
                        // Once it exceeds tSrcSettle, every later sample outside v1MinNew to
                        // v1MaxNew fails, and the timer keeps growing on later samples above
                        // v0Max.
                        if ((v0High_pass_time > tSrcSettle) && (voltage < v1MinNew || voltage > v1MaxNew))
                        { 
                            v1Settle_observed = false;
                            if (message_count < message_max)
                            {
                                QDView.DisplayResults("vSrcSettle breach observed: " + i, true, true, false);
                                QDView.DisplayResults("Voltage = " + voltage.Value.ToString("0.00"), true, true, false);
                                QDView.DisplayResults("v1 Min = " + v1MinNew, true, true, false);
                                QDView.DisplayResults("v1 Max = " + v1MaxNew, true, true, false);
                                message_count++;
                            }
                            pd.IsFailure = true; 
                        }

                        // The sample index is used only in messages.
                        i++;
                    }

                    double vPort = 0;

                    // Neighbours are the ports flagged in underTest (looked up by one-based
                    // PortIndex), excluding the port under test.
                    foreach (QMPort p in AllPorts().Where(
                        p => underTest[p.PortIndex - 1] &&
                        p.PortIndex != portNum)
                    )
                    {
                        // Each neighbour is judged against its own new level. Only v0Min, v0Max
                        // and vMaxDroop are rewritten; the v1 bounds play no part in this loop.
                        vPort = Convert.ToDouble(voltages[p.PortIndex - 1][1]);
                        bool
                            is0V = vPort == 0,
                            is5V = vPort == 5,
                            isX = vPort != 0 && vPort != 5;

                        if (is0V)
                        {
                            v0Min = vSafe0V_min;
                            v0Max = vSafe0V_max;
                            vMaxDroop = vSrcNeg;
                        }
                        else if (is5V)
                        {
                            v0Min = vSafe5V_min;
                            v0Max = vSafe5V_max;
                            vMaxDroop = vSafe5VTransition;
                        }
                        else if (isX)
                        {
                            v0Min = VSrcNewMin(vPort);
                            v0Max = VSrcNewMax(vPort);
                            vMaxDroop = VSrcValidMin(vPort);
                        }

                        // The point index restarts so neighbour messages count from 0 for each
                        // port.
                        i = 0;

                        double? nVoltage = 0;
                        // The neighbour's own cable resistance, applied the same way as for the
                        // tested port.
                        double ncableResistance = GetCableResistanceForPort(p.PortIndex);
                        // The message cap, the latch and the time below range start fresh for each
                        // neighbour port.
                        message_count = 0;
                        vNeighborLow_passed = false;
                        tNeighborDroop_time = 0;

                        foreach (PointData nPD in PortDataList(key, p.PortIndex))
                        {
                            /********** Testing variables **********/
                            nVoltage = nPD.Value;
                            if ((nVoltage != null) && nPD.IValue != null)
                            {
                                nVoltage += (ncableResistance * nPD.IValue);
                            }

                            // Any sample below the lower bound marks the point failed but clears
                            // no flag; it does latch the duration timer, which already counts this
                            // sample on the next line.
                            if ((nVoltage < v0Min))
                            {
                                vNeighborLow_passed = true;
                                if (message_count < message_max)
                                {
                                    QDView.DisplayResults("v Low Passed." +
                                        "Point: " + i +
                                        "\nVoltage = " + nVoltage.Value.ToString("0.00") +
                                        "\nv Low = " + v0Min +
                                        "\nPort = " + p.PortIndex, true, true, false);
                                    message_count++;
                                }
                                nPD.IsFailure = true;
                            }
                            if (vNeighborLow_passed && (nVoltage < v0Min)) tNeighborDroop_time += TimeBetween(us_between, volt_trans_us);
                            // Falling below the floor fails the droop-level check and records this
                            // port for the per-port report.
                            if ((nVoltage < vMaxDroop))
                            {
                                vNeighborDroop_observed = false;
                                if (!nVDroop_failed.Contains(p.PortIndex)) nVDroop_failed.Add(p.PortIndex);
                                if (message_count < message_max)
                                {
                                    QDView.DisplayResults("Max Droop breach observed: " + i +
                                        "\nVoltage = " + nVoltage.Value.ToString("0.00") +
                                        "\nMax Droop = " + vMaxDroop +
                                        "\nPort = " + p.PortIndex, true, true, false);
                                    message_count++;
                                }
                                nPD.IsFailure = true;
                            }
                            // Only this port's own time below range counts.
                            if ((tNeighborDroop_time > tSrcTransient))
                            {
                                // Past tSrcTransient only samples still below v0Min fail; samples
                                // that have recovered are left unmarked.
                                if (nVoltage < v0Min)
                                {
                                    tNeighborDroop_observed = false;
                                    if (message_count < message_max)
                                    {
                                        QDView.DisplayResults("Max Droop Length breach observed: " + i +
                                            "\nTime = " + tNeighborDroop_time +
                                            "\nMax Droop Time = " + tSrcTransient +
                                            "\nPort = " + p.PortIndex, true, true, false);
                                        message_count++;
                                    }
                                    nPD.IsFailure = true;
                                    if (!nTDroop_failed.Contains(p.PortIndex)) nTDroop_failed.Add(p.PortIndex);
                                }
                            }

                            i++;
                        }
                    }
                }
                catch (Exception)
                {
                    // An exception from any check clears all eight flags, so the graph fails as a
                    // whole. Points already marked failed stay marked.
                    tNeighborDroop_observed = vNeighborDroop_observed =
                        v1Settle_observed = v1Range_observed = monotonicity_observed =
                        slew_observed = tSrcTransient_observed = vSrcMaxDroop_observed = false;
                }

                // overall_result is shared state: it is assigned here and also returned.
                overall_result = vSrcMaxDroop_observed && tSrcTransient_observed && slew_observed && monotonicity_observed
                    && v1Range_observed && v1Settle_observed && vNeighborDroop_observed && tNeighborDroop_observed;

                // The header line is shown only when something failed, ahead of the per-check
                // reports.
                if (!overall_result) QDView.DisplayResults("Result Graph # " + key + ":", false, false, false);

                // The list entry and the 0/1 selector passed to PrintFailure are: entry 0 with 0
                // for droop level and with 1 for transient time, entry 1 with 1 for slew and with
                // 0 for monotonicity, entry 2 for range, entry 3 for settle, and entry 4 with 0 or
                // 1 for neighbour droop level or duration.
                if (testSteps != null)
                {
                    // Source failures report the tested port's new voltage and current from index
                    // 1 of its entries.
                    if (!vSrcMaxDroop_observed) 
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 0,
                        Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), key: key);

                    if (!tSrcTransient_observed) 
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[0], 1, 
                        Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum-1][1]), key: key);

                    if (!slew_observed) 
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[1], 1,
                        Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), key: key);

                    if (!monotonicity_observed) 
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[1], 0, 
                        Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), key: key);
                    if (!v1Range_observed) 
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[2], 0, 
                        Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), key: key);

                    if (!v1Settle_observed) 
                        PrintFailure(testSteps.Value.Key, portNum, testSteps.Value.Value[3], 0, 
                        Convert.ToDouble(voltages[portNum - 1][1]), Convert.ToDouble(currents[portNum - 1][1]), key: key);

                    // Neighbour failures are reported per port, with that port's voltage and
                    // current.
                    if (!vNeighborDroop_observed) 
                        nVDroop_failed.ForEach(x => PrintFailure(testSteps.Value.Key, x, testSteps.Value.Value[4], 0,
                        Convert.ToDouble(voltages[x - 1][1]), Convert.ToDouble(currents[x - 1][1]), key: key));

                    if (!tNeighborDroop_observed) 
                        nTDroop_failed.ForEach(x => PrintFailure(testSteps.Value.Key, x, testSteps.Value.Value[4], 1,
                        Convert.ToDouble(voltages[x - 1][1]), Convert.ToDouble(currents[x - 1][1]), key: key));
                }
                else
                {
                    // Without test steps each failed check prints one line; neighbour failures
                    // print one line per recorded port.
                    if (!vSrcMaxDroop_observed) QDView.DisplayResults("Port " + portNum + " voltage exceeded droop of max (330 mV, vSrcValid_min).\n", false, false, false);
                    if (!tSrcTransient_observed) QDView.DisplayResults("Port " + portNum + " voltage droop existed for longer than tSrcTransient.\n", false, false, false);
                    if (!slew_observed) QDView.DisplayResults("Port " + portNum + " voltage transition has exceeded max slew rate (tSrcSlewPos).\n", false, false, false);
                    if (!monotonicity_observed) QDView.DisplayResults("Port " + portNum + " voltage did not increase monotonically from vOld range max to vNew range min.\n", false, false, false);
                    if (!v1Range_observed) QDView.DisplayResults("Port " + portNum + " voltage did not remain within vSrcValid or vSafe5V once it crossed into range.\n", false, false, false);
                    if (!v1Settle_observed) QDView.DisplayResults("Port " + portNum + " voltage did not settle to vSrcNew or vSafe5V within tSrcSettle.\n", false, false, false);
                    if (!vNeighborDroop_observed) nVDroop_failed.ForEach(x => QDView.DisplayResults("Remaining Port " + x + " voltage exceeded droop of max (330 mV, vSrcNew_min).\n", false, false, false));
                    if (!tNeighborDroop_observed) nTDroop_failed.ForEach(x => QDView.DisplayResults("Remaining Port " + x + " droop existed for longer than tSrcTransient.\n", false, false, false));
                }

                // Reached after either reporting path, including after a caught exception, so each
                // graph whose data arrived is marked verified.
                SetVerified(key);
                return overall_result;
            }
        }
    }
}
