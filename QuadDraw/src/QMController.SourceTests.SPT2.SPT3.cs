/*
 * Two async capability tests for the source ports under test; both record each port's previous and
 * current expected voltage and current in the shared voltages and currents arrays, indexed by
 * PortIndex - 1, before every action the checks judge. Test_2_2 connects every port under test,
 * swapping power role where prSwapRequired says so, then gives each contracted port one capability
 * above 5 and up to 20 with a voltage no earlier port used, checks the transition, and steps the
 * load in quarters. Test_2_3 walks every capability up to 20 on each contracted port, ramps the
 * load, and checks a hard reset. Both disconnect everything, undo port 1 ground isolation and
 * report through TestResult in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace QuadDraw
{
	public static partial class QMController
    {
        public static partial class SourceTests
        {

            /// <summary>
            /// Returns false if no port under test reaches a contract, if VIF data marks all
            /// contracted ports Shared, if none offers a suitable capability, or if any check
            /// fails.
            /// </summary>
            public async static Task<bool> Test_2_2(CancellationToken ct)
            {
                bool retVal = true;
                bool valCheck = false;
                ct.ThrowIfCancellationRequested();
                // Banner printed before any hardware call, so a cancellation raised on the next
                // line still leaves the test name on screen.
                QDView.DisplayResults("");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("TD SPT.2 Capabilities Test");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("");
                try
                {
                    
                    // Starts from a known state with every port disconnected and the static loads
                    // set up.
                    await DisconnectAllPorts();
                    await SetupMaxStaticLoads(ct);
                    // Ground isolation on port 1 is enabled with 1 here and disabled with 0 in
                    // finally.
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                    {
                        await SendGeneralMessage(1, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, 1);
                    }
                    // Only ports flagged in underTest take part, and underTest is indexed by the
                    // 1-based PortIndex minus one.
                    foreach (QuadraMAX.QMPort p in AllPorts().Where(x => underTest[x.PortIndex - 1]))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Index 0 holds the previous expected voltage and index 1 the new one, so
                        // attaching is recorded as a rise from 0 to 5.
                        voltages[p.PortIndex - 1][0] = 0;
                        voltages[p.PortIndex - 1][1] = 5;
                        currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1] = 0;
                        // Cleared before connecting, so a contract left over from an earlier run
                        // cannot make the port count as contracted in the checks below.
                        p.Status.ContractExists = false;
                        await SetPortConnect(p.PortIndex, 1);
                        await WaitForContract(p, 5, ct, 3500);
                        // For ports that need it the port is set to UFP and a power role swap to
                        // sink is sent, then the 5 V contract is awaited again; the out value from
                        // GetQMPortNum is not used.
                        if (prSwapRequired[p.PortIndex - 1])
                        {
                            ushort dummy = 0;
                            //Swap to sink
                            await SetTypeCConfig(p.PortIndex, (int)Port_Orientation.UFP);
                            await WaitForInterrupts(p, ct);
                            await SendGeneralMessage(GetQMPortNum(p.PortIndex, out dummy).QMIndex, (ushort)QuadraMAX.GeneralMessages.SendPRSwap, (int)Power_Role.Sink);
                            await WaitForInterrupts(p, ct);
                            await WaitForContract(p, 5, ct, 3500);
                        }
                    }

                    // Settling pause of 3 seconds that the token can still cancel.
                    await Task.Delay(3000, ct);

                    List<float> Vcaps = new List<float>();
                    bool pdPortFound = false;
                    bool not5_or20_exists = false;
                    bool shared_capacity = false;

                    // First gate: at least one port under test must hold a contract.
                    if (AllPorts().FirstOrDefault(x => underTest[x.PortIndex - 1] && x.Status.ContractExists) == null)
                    {
                        retVal = false;
                        QDView.DisplayResults("ERROR: There are no PD ports attached to run the test.");
                    }
                    else if (AllPorts().FirstOrDefault(x => underTest[x.PortIndex - 1] && x.Status.ContractExists && (vifUsed ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true)) == null)
                    {
                        shared_capacity = true;
                        retVal = false;
                        QDView.DisplayResults("ERROR: All PD Ports implement Shared Capacity.  Test is Not Applicable.");
                    }
                    else
                    {
                        pdPortFound = true;

                        // The first port that finds a capability uses the first pair of step
                        // lists, and every later port uses the second pair.
                        bool firstLoopDone = false;

                        foreach (QuadraMAX.QMPort p in AllPorts().Where(x => underTest[x.PortIndex - 1] && x.Status.ContractExists))
                        {
                            ct.ThrowIfCancellationRequested();
                            await GetSourceCapabilities(p.PortIndex);
                            // LastOrDefault takes the last matching entry whose voltage no earlier
                            // port used; with caps 5, 9, 15 and 20 V the first port gets 20 and a
                            // second port with the same list gets 15.
                            QuadraMAX.QMPort.SourceCapability c = testSourceCaps[p.PortIndex - 1].LastOrDefault(x => x.Voltage > 5 && x.Voltage <= 20 && !Vcaps.Contains(x.Voltage));
                            if (c != null)
                            {
                                not5_or20_exists = true;
                                Vcaps.Add(c.Voltage);
                                voltages[p.PortIndex - 1][0] = 5;
                                // Rounded to 3 places away from zero before becoming decimal, so
                                // 14.9995 is stored as 15.000.
                                voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.Voltage, 3, MidpointRounding.AwayFromZero));
                                ct.ThrowIfCancellationRequested();
                                // The position sent is 1-based, hence IndexOf + 1; the returned
                                // key ties the request to the transition check below.
                                ushort key = await RequestPower(p.PortIndex, true, testSourceCaps[p.PortIndex - 1].IndexOf(c) + 1, c.MaxCurrent, c.MaxCurrent, true, 0, true);
                                List<int> stepsTesting;

                                if (!firstLoopDone)
                                {
                                    stepsTesting = new List<int> { 2297856,
                                                                   2301952,
                                                                   2306048,
                                                                   2310144,
                                                                   2314240 };
                                }
                                else
                                {
                                    stepsTesting = new List<int> { 2507008,
                                                                   2507264,
                                                                   2507520,
                                                                   2507776,
                                                                   2508032 };
                                }

                                valCheck = await PosTransitionCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(2, stepsTesting));
                                retVal &= valCheck;
                                ct.ThrowIfCancellationRequested();
                                // The load is enabled only after the voltage transition has been
                                // checked.
                                await EnableLoad(p.PortIndex, VP: false);

                                if (!firstLoopDone)
                                {
                                    stepsTesting = new List<int> { 2428928,
                                                                   2433024 };
                                }
                                else
                                {
                                    stepsTesting = new List<int> { 2515200,
                                                                   2515456 };
                                }

                                // Steps the load through 25, 50, 75 and 100 percent of MaxCurrent;
                                // currents keeps the step before and the step now.
                                for (int i = 0; i < 4; i++)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                    currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.MaxCurrent * .25 * (i + 1), 3, MidpointRounding.AwayFromZero));
                                    // The value sent is 100 times the value recorded in currents:
                                    // with MaxCurrent 3 the steps record 0.75 to 3.0 and send 75
                                    // to 300.
                                    key = await SetLoad(p.PortIndex, true, Convert.ToUInt16(c.MaxCurrent * 25 * (i + 1)));
                                    valCheck = await LoadChangeCheck(key, p.PortIndex, new KeyValuePair<int, List<int>>(2, stepsTesting));
                                    retVal &= valCheck;
                                }
                                // Set only when a capability was found, so a port with none does
                                // not use up the first step lists.
                                firstLoopDone = true;

                            }
                        }

                        // Each contracted port has its load disabled and zeroed before it is
                        // disconnected.
                        foreach (QuadraMAX.QMPort p in AllPorts().Where(x => underTest[x.PortIndex - 1] && x.Status.ContractExists))
                        {
                            ct.ThrowIfCancellationRequested();
                            await DisableLoad(p.PortIndex, VP: false);
                            ct.ThrowIfCancellationRequested();
                            await SetLoad(p.PortIndex, false, 0);
                            ct.ThrowIfCancellationRequested();
                            await SetPortConnect(p.PortIndex, 0);
                        }
                    }

                    // pdPortFound is set only when both gates passed, so this message appears only
                    // if ports were usable but none offered a voltage above 5 and up to 20.
                    if (pdPortFound && !not5_or20_exists)
                    {
                        retVal = false;
                        QDView.DisplayResults("ERROR: The PD ports attached do not support any Source_Capabilities with Voltage > 5 and Voltage <= 20.  Test will not run and is N/A.");
                    }

                }
                catch (OperationCanceledException oce)
                {
                    retVal = false;
                    throw oce;
                }
                catch (Exception e)
                {
                    QDView.DisplayException(e);
                    retVal = false;
                }
                finally
                {
                    // Runs on every exit path, so port 1 isolation is never left on and all ports
                    // end disconnected.
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, 0);
                    await DisconnectAllPorts();
                    TestResult(retVal);
                }
                return retVal;
            }

            /// <summary>
            /// Returns false if no port under test reaches a contract, if a read-back PDO differs
            /// from the request, or if any hard reset check fails.
            /// </summary>
            public async static Task<bool> Test_2_3(CancellationToken ct)
            {

                bool retVal = true;
                bool valCheck = false;
                ct.ThrowIfCancellationRequested();
                QDView.DisplayResults("");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("TD SPT.3 Hard Reset Test");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("");
                // Nullable because it is passed to PrintFailure before the first hard reset; after
                // that it holds the key from the latest reset.
                ushort? key = null;
                
                try
                {
                    await DisconnectAllPorts();
                    await SetupMaxStaticLoads(ct);
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, 1);

                    bool pdPortFound = false;

                    // Ports marked Shared in VIF data are not connected here; without VIF data
                    // every port under test is connected up front.
                    foreach (QuadraMAX.QMPort p in AllPorts().ToList().Where(x => underTest[x.PortIndex - 1] && (vifUsed ? paired.ContainsKey(x.PortIndex) && paired[x.PortIndex].Port_Source_Power_Type != VIF.PowerType.Shared : true)).ToList())
                    {
                        ct.ThrowIfCancellationRequested();
                        voltages[p.PortIndex - 1][0] = 0;
                        voltages[p.PortIndex - 1][1] = 5;
                        currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1] = 0;
                        p.Status.ContractExists = false;
                        await SetPortConnect(p.PortIndex, 1);
                        await WaitForContract(p, 5, ct, 3500);
                        if (prSwapRequired[p.PortIndex - 1])
                        {
                            //Swap to sink
                            await SetTypeCConfig(p.PortIndex, (int)Port_Orientation.UFP);
                            await WaitForInterrupts(p, ct);
                            ushort dummy;
                            await SendGeneralMessage(GetQMPortNum(p.PortIndex, out dummy).QMIndex, (ushort)QuadraMAX.GeneralMessages.SendPRSwap, (int)Power_Role.Sink);
                            await WaitForInterrupts(p, ct);
                            await WaitForContract(p, 5, ct, 3500);
                        }
                    }

                    // Shared ports are connected only when their turn comes in this loop, with the
                    // same connect and role swap steps as above.
                    foreach (QuadraMAX.QMPort p in AllPorts().ToList().Where(x => underTest[x.PortIndex - 1]).ToList())
                    {
                        if (vifUsed ? paired.ContainsKey(p.PortIndex) && paired[p.PortIndex].Port_Source_Power_Type == VIF.PowerType.Shared : false)
                        {
                            ct.ThrowIfCancellationRequested();
                            voltages[p.PortIndex - 1][0] = 0;
                            voltages[p.PortIndex - 1][1] = 5;
                            currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1] = 0;
                            p.Status.ContractExists = false;
                            await SetPortConnect(p.PortIndex, 1);
                            await WaitForContract(p, 5, ct, 3500);
                            if (prSwapRequired[p.PortIndex - 1])
                            {
                                //Swap to sink
                                await SetTypeCConfig(p.PortIndex, (int)Port_Orientation.UFP);
                                await WaitForInterrupts(p, ct);
                                ushort dummy;
                                await SendGeneralMessage(GetQMPortNum(p.PortIndex, out dummy).QMIndex, (ushort)QuadraMAX.GeneralMessages.SendPRSwap, (int)Power_Role.Sink);
                                await WaitForInterrupts(p, ct);
                                await WaitForContract(p, 5, ct, 3500);
                            }
                        }

                        // Ports that never reached a contract are skipped but still disconnected
                        // at the end of the loop.
                        if (p.Status.ContractExists)
                        {
                            pdPortFound = true;
                            ct.ThrowIfCancellationRequested();
                            // With skipGetSourceCaps set, the capabilities already held in
                            // testSourceCaps are used as they are.
                            if (!skipGetSourceCaps) await GetSourceCapabilities(p.PortIndex);
                            // Every capability above 0 and up to 20 is tested in list order;
                            // ToList takes a snapshot before the loop.
                            foreach (QuadraMAX.QMPort.SourceCapability c in testSourceCaps[p.PortIndex - 1].Where(x => x.Voltage > 0 && x.Voltage <= 20).ToList())
                            {
                                // The last target becomes the previous voltage, so each request is
                                // recorded as a move from the prior capability's voltage.
                                voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                                voltages[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.Voltage, 3, MidpointRounding.AwayFromZero));
                                await RequestPower(p.PortIndex, false, testSourceCaps[p.PortIndex - 1].IndexOf(c) + 1, c.MaxCurrent, c.MaxCurrent, true, 0, true);
                                await WaitForContract(p, c.Voltage, ct, 3500);
                                // A 250 ms pause that the token cannot cancel, before the current
                                // PDO is read back.
                                await Task.Delay(250);
                                await GetCurrentPDO(p.PortIndex);
                                // Voltage and MaxCurrent must match the request exactly; a
                                // mismatch prints a failure and fails the test, but testing goes
                                // on.
                                if (!(p.CurrentPDO.Voltage == c.Voltage && p.CurrentPDO.MaxCurrent == c.MaxCurrent))
                                {
                                    PrintFailure(3, p.PortIndex, 2228224, 0, c.Voltage, 0, null, key);
                                    retVal = false;
                                }
                                await EnableLoad(p.PortIndex, VP: false);
                                // With i from 0 to 3 the load stops at 75 percent: with MaxCurrent
                                // 3 it records 0, 0.75, 1.5 and 2.25 and sends 0, 75, 150 and 225.
                                for (int i = 0; i < 4; i++)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                    currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(c.MaxCurrent * .25 * i, 3, MidpointRounding.AwayFromZero));
                                    await SetLoad(p.PortIndex, false, Convert.ToUInt16(c.MaxCurrent * 25 * i));
                                    await Task.Delay(25);
                                }
                                // The hard reset is sent under load, and its key is what
                                // HardResetCheck uses to find the matching events.
                                key = await SendHardReset(p.PortIndex, true);
                                valCheck = await HardResetCheck(key.Value, p.PortIndex, new KeyValuePair<int, List<int>>(3, new List<int> { 2428928,
                                                                                                                                                2433024,
                                                                                                                                                2560000,
                                                                                                                                                2564096 }));
                                retVal &= valCheck;

                                // Records the current falling to 0 before the load is disabled and
                                // zeroed for the next capability.
                                currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                                currents[p.PortIndex - 1][1] = 0;
                                await DisableLoad(p.PortIndex, VP: false);
                                await SetLoad(p.PortIndex, false, 0);
                            }
                            // Also runs when no capability matched, leaving the load disabled
                            // before the port is disconnected.
                            await DisableLoad(p.PortIndex, VP: false);
                        }
                        // Records the voltage falling to 0, whether or not the port had a
                        // contract, before it is disconnected.
                        voltages[p.PortIndex - 1][0] = voltages[p.PortIndex - 1][1];
                        voltages[p.PortIndex - 1][1] = 0;
                        await SetPortConnect(p.PortIndex, 0);
                    }
                    // pdPortFound is set only inside the contract branch, so this fires when no
                    // port under test reached a contract.
                    if (!pdPortFound)
                    {
                        retVal = false;
                        QDView.DisplayResults("ERROR: There are no PD Ports attached.");
                    }


                }
                catch (OperationCanceledException oce)
                {
                    // Same handling as Test_2_2: cancellation fails the result, finally reports
                    // it, then the exception propagates.
                    retVal = false;
                    throw oce;
                }
                catch (Exception e)
                {
                    QDView.DisplayException(e);
                    retVal = false;
                }
                finally
                {
                    if (Properties.Settings.Default.LoadTestIsolateP1)
                        await SendGeneralMessage(1, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, 0);
                    await DisconnectAllPorts();
                    TestResult(retVal);
                }
                return retVal;
            }

        }

    }
    
}
