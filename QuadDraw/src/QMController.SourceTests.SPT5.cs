/*
 * Runs an over-current protection test on each port under test and reports a single pass or fail.
 * All ports are disconnected first, static loads are set up, and port 1 can be ground-isolated.
 * Ports whose VIF power type is not Shared are connected and given contracts together; Shared
 * ports are connected only when the second loop reaches them. For each contract the test requests
 * every source PDO up to 20 V and checks it under rated load. It then raises the load step by step
 * with triggered captures until OverCurrentCheck reports a trip or a limit ends the search. The
 * finally block always undoes the isolation, resets prebuffer sizes, disconnects and prints the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;

using static QuadDraw.QuadraMAX;
using CsvHelper;
using static QuadDraw.QDView;
using static QuadDraw.QMController;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Returns false once any check clears retVal. Cancellation is rethrown after the
            /// finally block reports the result; any other exception is displayed and also yields
            /// false.
            /// </summary>
            public async static Task<bool> Test_2_5(CancellationToken ct)
            {
                bool retVal = true;
                // Holds the most recent OverCurrentCheck result. It starts as a three-slot array
                // of nulls, so valCheck[0] reads as "no verdict" until a check replaces it.
                bool?[] valCheck = new bool?[3];

                // Reset to true for each PDO and cleared once a capture's minimum voltage falls to
                // the OC trigger threshold. This is how a port that cut its output is told apart
                // from one that never reacted.
                bool maintainedPDO = true;

                ct.ThrowIfCancellationRequested();
                DisplayResults();
                DisplayResults("--------------------------------------------");
                DisplayResults("TD SPT.5 Over Current Test");
                DisplayResults("--------------------------------------------");
                DisplayResults();

                // Identifies the last triggered capture and stays null until one is made; null is
                // printed as "None" in the result graph line.
                ushort? key = null;

                try
                {
                    // Starts from a fully disconnected state so every contract below is negotiated
                    // fresh.
                    await DisconnectAllPorts();

                    await SetupMaxStaticLoads(ct);

                    // The finally block turns this isolation off again under the same setting, so
                    // it is undone even when the test throws.
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 1);

                    var v_vals = new List<double>();
                    var i_vals = new List<double>();

                    // Receives GetQMPortNum's out value, which this method never reads.
                    ushort dummy;

                    // Get the power negotiated for each port.
                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1] && (vifUsed ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true)))
                    {
                        // Ports reach here if they are under test and, when a VIF is used, are
                        // paired with a non-Shared power type; without a VIF every port under test
                        // qualifies.
                        if (p.SourceCaps.Count == 0)
                        {
                            // A port with no source capabilities has no PDO to request, so it is
                            // skipped in both loops.
                            DisplayResults($"INFORMATION: Port {p.PortIndex} is a Legacy or Type-C Only port and will not be tested for OCP.");
                            continue;
                        }

                        ct.ThrowIfCancellationRequested();
                        await SetPortConnect(p.PortIndex, 1);
                        // Waits for a contract at the highest voltage in this port's
                        // testSourceCaps list.
                        await WaitForContract(p, testSourceCaps[p.PortIndex - 1].Max(y => y.Voltage), ct);

                        // For ports that need a power role swap, the port is set to UFP and a PR
                        // swap is sent, then a 5 V contract is awaited.
                        if (prSwapRequired[p.PortIndex - 1])
                        {
                            await SetTypeCConfig(p.PortIndex, (int)Port_Orientation.UFP);
                            await WaitForInterrupts(p, ct);
                            await SendGeneralMessage(GetQMPortNum(p.PortIndex, out dummy).QMIndex, (ushort)GeneralMessages.SendPRSwap, (int)Power_Role.Sink);
                            await WaitForInterrupts(p, ct);
                            await WaitForContract(p, 5, ct);
                        }
                    }

                    bool pdPortFound = false;
                    ushort current = 0;

                    // Lets the contracts of all connected non-Shared ports settle for three
                    // seconds before any load is applied.
                    await Task.Delay(3000, ct);

                    // Use the power negotiatied for each port.
                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1]))
                    {
                        // Shared-power ports get the same connect and swap sequence here, only
                        // when their turn comes. Because every port is disconnected at the end of
                        // its pass, Shared ports are never connected at the same time.
                        if (vifUsed && paired.ContainsKey(p.PortIndex) && paired[p.PortIndex].Port_Source_Power_Type == VIF.PowerType.Shared)
                        {
                            if (p.SourceCaps.Count == 0)
                            {
                                DisplayResults($"INFORMATION: Port {p.PortIndex} is a Legacy or Type-C Only port and will not be tested for OCP.");
                                continue;
                            }
                            ct.ThrowIfCancellationRequested();
                            await SetPortConnect(p.PortIndex, 1);
                            await WaitForContract(p, testSourceCaps[p.PortIndex - 1].Max(y => y.Voltage), ct);

                            if (prSwapRequired[p.PortIndex - 1])
                            {
                                await SetTypeCConfig(p.PortIndex, (int)Port_Orientation.UFP);
                                await WaitForInterrupts(p, ct);
                                await SendGeneralMessage(GetQMPortNum(p.PortIndex, out dummy).QMIndex, (ushort)GeneralMessages.SendPRSwap, (int)Power_Role.Sink);
                                await WaitForInterrupts(p, ct);
                                await WaitForContract(p, 5, ct);
                            }
                        }

                        // Only ports holding a contract are tested; finding one is what prevents
                        // the "no PD Ports" error at the end.
                        if (p.Status.ContractExists)
                        {
                            pdPortFound = true;
                            ct.ThrowIfCancellationRequested();
                            await GetSourceCapabilities(p.PortIndex);
                            // VIF check for OCP

                            if (vifUsed && !paired[p.PortIndex].PD_OC_Protection)
                            {
                                // A VIF that declares no OCP fails the port without applying any
                                // load.
                                DisplayErrorCode($"FAILURE: VIF indicates that OCP is not supported on this port.  This concludes testing on this port.");
                                retVal = false;
                            }
                            else
                            for (int testLoad = 0; testLoad < (Properties.Settings.Default.OCSingleLoad ? 1 : 2); testLoad++)
                            {
                                // Without OCSingleLoad there are two passes: pass 0 writes
                                // OverCurrentUseCC true (CC load) and pass 1 writes it false (CR
                                // load), so the setting is left false afterwards. In single-load
                                // mode the stored setting is used unchanged.
                                if (!Properties.Settings.Default.OCSingleLoad)
                                    switch (testLoad)
                                    {
                                        case 0:
                                            Properties.Settings.Default.OverCurrentUseCC = true;
                                            break;
                                        case 1:
                                            Properties.Settings.Default.OverCurrentUseCC = false;
                                            break;
                                    }
                                else
                                {
                                    DisplayResults($"Warning: Test is in debug mode using {(Properties.Settings.Default.OverCurrentUseCC ? "CC" : "CR")} load only.");
                                }
                                


                                // Only PDOs above 0 V and no higher than 20 V are exercised.
                                foreach (var c in testSourceCaps[p.PortIndex - 1].Where(x => x.Voltage > 0 && x.Voltage <= 20))
                                {
                                    maintainedPDO = true;

                                    // Cleared for each PDO so that a hard reset can be attributed
                                    // to this PDO's run.
                                    p.HardResetReceived = false;
                                    ct.ThrowIfCancellationRequested();
                                    // Re-establishes the highest-voltage contract before each
                                    // request, since the previous PDO may have ended with a trip
                                    // and lost its contract.
                                    await WaitForContract(p, testSourceCaps[p.PortIndex - 1].Max(y => y.Voltage), ct);
                                    // Index 0 keeps the previous value and index 1 the current
                                    // one; the shift here and below lets the report print the last
                                    // reading before a trip.
                                    voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                                    voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.Voltage,3, MidpointRounding.AwayFromZero));
                                    // The PDO position is 1-based (IndexOf + 1), and MaxCurrent is
                                    // requested as both operating and maximum current.
                                    await RequestPower(p.PortIndex, false, testSourceCaps[p.PortIndex - 1].IndexOf(c) + 1, c.MaxCurrent, c.MaxCurrent);
                                    await GetCurrentPDO(p.PortIndex);
                                    // Exact equality is required for both voltage and current; on
                                    // a mismatch the PDO fails and is skipped.
                                    if (p.CurrentPDO.Voltage != c.Voltage || p.CurrentPDO.MaxCurrent != c.MaxCurrent)
                                    {
                                        DisplayResults($"FAILURE: Port {p.PortIndex} Device failed to deliver requested PDO");
                                        DisplayResults($"    Target PDO: {c.Voltage}V {c.MaxCurrent}A ");
                                        DisplayResults($"    Actual PDO: {p.CurrentPDO.Voltage}V {p.CurrentPDO.MaxCurrent}A ");
                                        retVal = false;
                                        continue;
                                    }


                                    DisplayResults($"\nVoltage: {c.Voltage}  Current: {c.MaxCurrent}");

                                    // Zeroes the load in CC mode before the ramp, so the ramp
                                    // always starts from no load.
                                    await SetLoad(p.PortIndex, false, 0, 0, 0, mode: SetLoadModes.CC);
                                    await EnableLoad(p.PortIndex, false);

                                    // Soft-starts the load at 0, 25, 50 and 75 of c.MaxCurrent *
                                    // 100, then sets the full value below. For example, a 3 A PDO
                                    // steps through 0, 75, 150 and 225, then 300; in CC mode these
                                    // are hundredths of an amp, as current / 100f is later shown
                                    // in amps.
                                    for (int i = 0; i < 4; i++)
                                    {
                                        ct.ThrowIfCancellationRequested();
                                        if (!Properties.Settings.Default.OverCurrentUseCC)
                                            await SetLoad(p.PortIndex, false, Convert.ToUInt16(c.MaxCurrent * 25 * i), 0, 0, mode: SetLoadModes.CR);
                                        else
                                            await SetLoad(p.PortIndex, false, Convert.ToUInt16(c.MaxCurrent * 25 * i), 0, 0, mode: SetLoadModes.CC);
                                        // Each ramp step waits 25 ms; this delay does not observe
                                        // the cancellation token.
                                        await Task.Delay(25);
                                    }
                                    if (!Properties.Settings.Default.OverCurrentUseCC)
                                        await SetLoad(p.PortIndex, false, Convert.ToUInt16(c.MaxCurrent * 100), 0, 0, mode: SetLoadModes.CR);
                                    else
                                        await SetLoad(p.PortIndex, false, Convert.ToUInt16(c.MaxCurrent * 100), 0, 0, mode: SetLoadModes.CC);

                                    await GetPortStatus(p.PortIndex);

                                    // Under rated load the bus must stay within ±15% of the PDO
                                    // voltage; a 9 V PDO allows 7.65 V to 10.35 V. Outside that
                                    // window the load is zeroed and the PDO is skipped.
                                    if (p.Status.Voltage < (c.Voltage * 0.85) || p.Status.Voltage > (c.Voltage * 1.15))
                                    {
                                        DisplayResults($"FAILURE: Port {p.PortIndex} Device failed to deliver requested PDO voltage");
                                        DisplayResults($"    Target PDO: {c.Voltage}V {c.MaxCurrent}A ");
                                        DisplayResults($"    Actual PDO: {p.Status.Voltage.ToString("0.00")}V {p.Status.Current.ToString("0.00")}A ");
                                        retVal = false;
                                        await SetLoad(p.PortIndex, false, 0, 0, 0, mode: SetLoadModes.CC);
                                        continue;
                                    }

                                    // Enlarges the pre-trigger buffer for the captures below; the
                                    // finally block sets every QM back to 500.
                                    GetQMPortNum(p.PortIndex, out dummy).NumPrebufferSamples = 7700;

                                    bool maintainedCurrent = true;
                                    double min_voltage = c.Voltage;
                                    double min_current = c.MaxCurrent;
                                    decimal target_resistance = Math.Round(Convert.ToDecimal(c.Voltage / c.MaxCurrent), 2);
                                    voltages[p.PortIndex - 1][1] = Convert.ToDecimal(c.Voltage);
                                    currents[p.PortIndex - 1][1] = Convert.ToDecimal(c.MaxCurrent);
                                    // The CC search starts 0.10 A above the PDO's rated current,
                                    // e.g. 3 A gives 310, and rises by 10 per step.
                                    current = Convert.ToUInt16(p.CurrentPDO.MaxCurrent * 100 + 10);

                                    // In CC mode the search stops above 550 (5.50 A). In CR mode
                                    // it runs until maintainedCurrent is cleared, which only a
                                    // load dropout does; the breaks inside also end it.
                                    while (Properties.Settings.Default.OverCurrentUseCC ? current <= 550 : maintainedCurrent)
                                    {
                                        ct.ThrowIfCancellationRequested();
                                        // Measured current of 5.5 A or more ends the search in
                                        // either mode.
                                        if (p.Status.Current >= 5.5)
                                        {
                                            break;
                                        }
                                        // The low trigger uses the OCTriggerValue setting; the
                                        // same setting divided by 1000 is compared with volts
                                        // further down.
                                        ushort triggerHigh = 30000;
                                        ushort triggerLow = Convert.ToUInt16(Properties.Settings.Default.OCTriggerValue);

                                        // CR mode sends a fixed increment of 10 each step through
                                        // CrAdjustIncrement, while CC mode sends the absolute
                                        // current for this step.
                                        if (!Properties.Settings.Default.OverCurrentUseCC)
                                            key = await SetLoad(p.PortIndex, true, 10, 10, 0,
                                                true, mode: SetLoadModes.CrAdjustIncrement, trigLow: triggerLow, trigHigh: triggerHigh);
                                        else
                                            key = await SetLoad(p.PortIndex, true, current, current, 0,
                                                true, mode: SetLoadModes.CC, trigLow: triggerLow, trigHigh: triggerHigh);

                                        // If the capture is not ready, the minimums and the stored
                                        // voltage and current keep their values from the previous
                                        // step.
                                        var ready = await GetDataReady(key.Value);

                                        if (ready)
                                        {
                                            v_vals = PortDataList(key.Value, p.PortIndex).ToList().Select(x => x.Value.Value).ToList();
                                            i_vals = PortDataList(key.Value, p.PortIndex).ToList().Select(x => x.IValue.Value).ToList();

                                            min_voltage = v_vals.Min();
                                            min_current = i_vals.Min();

                                            voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                                            currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];


                                            // Averages 1000 samples ending one before the last
                                            // (indices Count - 1001 to Count - 2). A capture with
                                            // fewer than 1001 samples makes GetRange throw, and
                                            // the outer catch then ends the whole test.
                                            voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(v_vals.GetRange(v_vals.Count - 1001, 1000).Average(), 2));
                                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(i_vals.GetRange(i_vals.Count - 1001, 1000).Average(), 2));
                                            // Resistance is computed from the previous step's
                                            // readings as V / (I + 0.1), which also keeps the
                                            // divisor above zero. For example, 5.00 V and 3.10 A
                                            // give 5 / 3.20 = 1.5625, shown as 1.56.
                                            target_resistance = Math.Round(voltages[p.PortIndex - 1][0] / (currents[p.PortIndex - 1][0] + 0.1m), 2);
                                        }
                                        // The timeout flag is true when the QM's last response
                                        // status was TIMEOUT.
                                        valCheck = await OverCurrentCheck(key.Value, p.PortIndex, testSteps: new KeyValuePair<int, List<int>>(5, new List<int>() { 0x241000, 0x242000, 0x243000, 0x244000, 0x245000 }), timeout: GetQMPortNum(p.PortIndex, out dummy).LastResponse.Status == StatusCode.TIMEOUT);
                                        await GetPortStatus(p.PortIndex);

                                        // This helps ensure that we don't fail if the first OC test is very close over the limit.
                                        if (min_voltage <= Convert.ToDouble(Properties.Settings.Default.OCTriggerValue / 1000m))
                                            maintainedPDO = false;

                                        // A null result is treated as the tester failing to see
                                        // OCP and ends the search for this PDO.
                                        if (valCheck == null)
                                        {
                                            DisplayResults($"TESTER FAILURE: Port {p.PortIndex} Device failed to detect OCP.");
                                            DisplayResults($"    Target Load: {(Properties.Settings.Default.OverCurrentUseCC ? $"{(current / 100f):0.00}A " : $"{target_resistance}Ω")}\n Last Voltage: {voltages[p.PortIndex - 1][0]} V, Last Current: {currents[p.PortIndex - 1][0]} A");

                                            retVal = false;
                                            break;
                                        }
                                        else if (valCheck[0] == null)
                                        {
                                            // No verdict while the voltage held and the current
                                            // fell below 0.3 A means the load itself dropped out.
                                            if (maintainedPDO && min_current < 0.3)
                                            {
                                                maintainedCurrent = false;

                                                DisplayResults($"TESTER FAILURE: Port {p.PortIndex} Load dropped out.  Please run test with external load.");
                                                DisplayResults($"    Target Load: {(Properties.Settings.Default.OverCurrentUseCC ? $"{(current / 100f):0.00}A " : $"{target_resistance}Ω")}\n Last Voltage: {voltages[p.PortIndex - 1][0]} V, Last Current: {currents[p.PortIndex - 1][0]} A");
                                                retVal = false;
                                                break;
                                            }
                                        }
                                        else if (!maintainedPDO) // valCheck has seen a trip
                                        {
                                            // After a trip, if the bus is still above vSafe0V_max,
                                            // the port must form a new contract; if the bus fell
                                            // to vSafe0V or below, the search ends without that
                                            // check.
                                            if (p.Status.Voltage > vSafe0V_max)
                                            {


                                                await WaitForContract(p, testSourceCaps[p.PortIndex - 1].Max(y => y.Voltage), ct);
                                                if (!p.Status.ContractExists)
                                                {
                                                    DisplayResults($"FAILURE: Port {p.PortIndex} device did not establish a contract after resuming default operation after an OC.");
                                                    retVal = false;
                                                }
                                            }
                                            break;
                                        }
                                        // In CR mode this counter still rises but only affects the
                                        // CC text, because the report prints target_resistance
                                        // instead.
                                        current += 10;
                                    }

                                    // With no verdict, a held voltage means no over-current was
                                    // detected and the port fails. A dropped voltage is reported
                                    // as a trip.
                                    if (valCheck == null || valCheck[0] == null)
                                    {
                                        if (maintainedPDO)
                                        {
                                            retVal = false;
                                            DisplayResults($"FAILURE: Port {p.PortIndex} did not detect OverCurrent on {(Properties.Settings.Default.OverCurrentUseCC ? $"{(current / 100f):0.00}A " : $"{target_resistance}Ω")} load");
                                        }
                                        else
                                        {
                                            DisplayResults($"Result Graph #{(key == null ? "None" : key.ToString())}");
                                            DisplayResults($"Port {p.PortIndex} triggered OC condition at {(Properties.Settings.Default.OverCurrentUseCC ? $"{(current / 100f)} A " : $"{target_resistance} Ω")} load\n Last Voltage: {voltages[p.PortIndex - 1][0]} V, Last Current: {currents[p.PortIndex - 1][0]} A");
                                        }
                                    }
                                    else
                                    {
                                        DisplayResults($"Result Graph #{(key == null ? "None" : key.ToString())}");
                                        DisplayResults($"Port {p.PortIndex} triggered OC condition at {(Properties.Settings.Default.OverCurrentUseCC ? $"{(current / 100f)} A " : $"{target_resistance} Ω")} load\n Last Voltage: {voltages[p.PortIndex - 1][0]} V, Last Current: {currents[p.PortIndex - 1][0]} A");
                                        // Here a verdict exists, so its first value decides this
                                        // PDO's contribution to the overall result.
                                        retVal &= (bool)valCheck[0];
                                    }


                                    // Zeroes the load after every PDO, whichever branch ended the
                                    // search.
                                    await SetLoad(p.PortIndex, false, 0, 0, 0, mode: SetLoadModes.CC);

                                    // Unless overcurrentContinue is set, a modal prompt is shown
                                    // on FrmTest's thread through Invoke, and the test waits until
                                    // the operator power-cycles the device and clicks OK.
                                    if (!Properties.Settings.Default.overcurrentContinue)
                                    {
                                        FrmTest.Invoke(new Action(() =>
                                        {
                                            MessageBox.Show("Unplug the POWER from the Device Under Test, and after 15 seconds plug it back in. (This is to discharge and reset the device).\r\rClick \"OK\" when ready.");
                                        }));
                                    }
                                }
                            }
                        }

                        // Disconnects the port once all its passes finish, including ports skipped
                        // for having no contract.
                        await SetPortConnect(p.PortIndex, 0);
                    }

                    // Fails the test when no port under test held a contract.
                    if (!pdPortFound)
                    {
                        retVal = false;
                        DisplayResults("ERROR: There are no PD Ports attached.");
                    }
                }
                catch (OperationCanceledException oce)
                {
                    // Cancellation still counts as a failure; the finally block prints that result
                    // before the exception leaves the method.
                    retVal = false;
                    throw oce;
                }
                catch (Exception e)
                {
                    // Any other exception is displayed and swallowed, so the caller receives false
                    // instead of an exception.
                    DisplayException(e);
                    retVal = false;
                }
                finally
                {
                    // status and prebuffer can have been changed during SPT.5 and we need to make sure it's restored.
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 0);
                    // Every QM is reset to 500 prebuffer samples, not only the ones this run
                    // changed.
                    foreach (var q in AllQMs()) q.NumPrebufferSamples = 500;
                    await DisconnectAllPorts();

                    // Print TD compliant Pass/Fail result
                    TestResult(retVal);
                }
                // Not reached after a cancellation, because the exception is rethrown once the
                // finally block has run.
                return retVal;

            }
        }
    }
}
