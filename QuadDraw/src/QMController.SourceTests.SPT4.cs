/*
 * Runs the SPT.4 give-back sequence on the ports under test of a multi-port product, returning
 * true only if no check fails. Each port under test is attached at 5 V. Each contracted port is
 * then raised in turn to its highest source capability above 5 V and up to 20 V, with a
 * constant-current load ramp on ports that keep that power, until one port (px) receives GoToMin.
 * That port re-requests full current and must receive Wait. The test then polls for a GoToMin on
 * any port (py), checks the PS_RDY and source-capability exchanges, gives px full power and ramps
 * its load up and down, then drops px to a zero-current request. Most failures print and clear
 * retVal without stopping the run; cancellation is rethrown, and the finally block undoes
 * isolation, disconnects all ports and records the result.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using static QuadDraw.QuadraMAX;
using static QuadDraw.QuadraMAX.QMPort;
using System.Threading;

namespace QuadDraw
{
    public static partial class QMController
    {
        //Tests
        public static partial class SourceTests
        {
            ///<remarks>
            /// <para>Ports to P2 via Port 4</para>
            /// </remarks>
            public static async Task<bool> Test_2_4(CancellationToken ct) 
            {
                // Stays true only while no check below has printed a failure; every failure path
                // sets it false.
                bool retVal = true;
                ct.ThrowIfCancellationRequested();

                //Print heading for easier report reading
                QDView.DisplayResults("");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("TD SPT.4 GiveBack Test");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("");

                try
                {
                    // Starts from a known state with nothing attached, so contracts seen later
                    // come only from this test's own connects.
                    await DisconnectAllPorts();

                    await SetupMaxStaticLoads(ct);

                    //Do not combine ports in this test
                    if (QuadDraw.Properties.Settings.Default.LoadTestIsolateP1)
                    {
                        // Paired with the value 0 sent in the finally block, so the isolation is
                        // turned off on every exit path, including exceptions and cancellation.
                        await QMController.SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 1);
                    }

                    //"2. Start Test on Ports 2 thru 5"
                    if (underTest.Sum(x => x ? 1 : 0) < 2)
                    {
                        // Fewer than two ports under test: the test is abandoned through the
                        // cancellation path, so the caller sees a cancellation rather than a
                        // printed exception, and the finally block still runs.
                        QDView.DisplayResults("Test is required for multi-port product only.");
                        throw new OperationCanceledException();
                    }

                    //Attach Ports
                    foreach(var p in AllPorts().Where(x=>underTest[x.PortIndex-1]))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Ports are connected one at a time, each waiting for its 5 V contract
                        // before the next connects.
                        await SetPortConnect(p.PortIndex, 1, false);
                        //Wait for contract establishment
                        await WaitForContract(p,5,ct);
                    }

                    //Values saved for reference next step
                    bool pdPortFound = false;
                    // px is the port that receives GoToMin after its own max-power request in step
                    // 4. py is the port found with GoToMin during the step 9 poll; it stays null
                    // if none arrives.
                    QMPort
                        px = null, 
                        py = null;

                    // Indexed by PortIndex - 1, like testSourceCaps; ports not tested here keep null.
                    var MaxCaps = new SourceCapability[numPorts];
                    //4) Update PDO on QMs to transition P2 Source from 5V to Max voltage
                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex-1] && x.Status.ContractExists))
                    {
                        // Set as soon as any port under test has a contract; if it stays false, no
                        // give-back step runs and an error is printed after cleanup.
                        pdPortFound = true;

                        // Clears both entries of this port's current history (previous, latest) so
                        // failure reports never show a value left over from an earlier test.
                        currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1] = decimal.Zero;

                        ct.ThrowIfCancellationRequested();

                        //QM0.1 Receives: Max Source Cap
                        MaxCaps[p.PortIndex - 1] = testSourceCaps[p.PortIndex - 1].Last(x => x.Voltage > 5 && x.Voltage <= 20);

                        // Both flags are cleared before the request, so the checks below only see
                        // messages that arrive in answer to it.
                        p.GoToMinReceived = false;
                        p.ContractEstablished = false;
                        // The PDO position is one-based: if the chosen capability is the third
                        // entry of testSourceCaps, IndexOf gives 2 and position 3 is requested. If
                        // no capability lies above 5 V and at most 20 V, Last throws and the
                        // general catch reports it.
                        await RequestPower(p.PortIndex,
                            false,
                            testSourceCaps[p.PortIndex - 1].IndexOf(MaxCaps[p.PortIndex - 1])+1,
                            0f,
                            MaxCaps[p.PortIndex - 1].MaxCurrent,
                            false,
                            0f,
                            true,
                            false,
                            0,
                            false,
                            false
                            );

                        // Waits for the contract at the chosen capability's voltage rather than
                        // the 5 V used during attach.
                        await WaitForContract(p, MaxCaps[p.PortIndex - 1].Voltage,ct);
                        // CurrentPDO gives the voltage the failure reports below print.
                        await GetCurrentPDO(p.PortIndex);
                        // Refreshes p.SourceCaps, which the voltage comparison that follows reads.
                        await GetSourceCapabilities(p.PortIndex,false);
                        ct.ThrowIfCancellationRequested();

                        //QM0.1 Sends: Max Voltage
                        if (p.SourceCaps.LastOrDefault(x => x.Voltage > 5 && x.Voltage <= 20)?.Voltage != 
                            MaxCaps[p.PortIndex - 1].Voltage)
                        {
                            // Fails when no capability above 5 V and up to 20 V is left, or when
                            // the last one differs in voltage from the capability requested.
                            retVal = false;
                            PrintFailure(4, p.PortIndex, (int)Log.Failures.SPT_4.GiveBack_SourceCapsSetVoltageIncorrect, 0,
                                MaxCaps[p.PortIndex - 1].Voltage);
                        }

                        //QM0.1 Ends: Negotiation
                        await Task.Delay(2000,ct);
                        // ContractEstablished was cleared before the request, so this only passes
                        // if a new contract arrived within the 2 s delay.
                        if (!p.ContractEstablished)
                        {
                            retVal = false;
                            PrintFailure(4, p.PortIndex, (int)Log.Failures.SPT_4.GiveBack_AfterProceedNothingHappened, 0,
                                MaxCaps[p.PortIndex - 1].Voltage);
                        }

                        //QM1 Ends: Receives GoToMin
                        if (p.GoToMinReceived)
                        {
                            // Recorded before the Wait check, so step 9 runs even when the Wait
                            // check fails.
                            px = p;

                            //5) Clone QM1 and reconnect to QM0
                            p.WaitReceived = false;
                            // Clears the flags on every port, not just px, so the step 9 poll and
                            // the PS_RDY and source-capability checks respond only to messages
                            // after this point.
                            _Ports.ForEach(x =>
                            {
                                x.GoToMinReceived = false;
                                x.PS_RDY_Received = false;
                                x.SourceCapsReceived = false;
                            });
                            //QM0.2: Request Max Cap
                            ct.ThrowIfCancellationRequested();
                            // Same PDO position as before, but with the operating current now
                            // equal to the maximum current instead of 0.
                            await RequestPower(p.PortIndex,
                                false,
                                testSourceCaps[p.PortIndex - 1].IndexOf(MaxCaps[p.PortIndex - 1])+1,
                                MaxCaps[p.PortIndex - 1].MaxCurrent,
                                MaxCaps[p.PortIndex - 1].MaxCurrent,
                                false,
                                0f,
                                true,
                                false,
                                0,
                                false,
                                false
                                );

                            //QM0.2: Receive Wait
                            await Task.Delay(2000,ct);
                            //QM0.2: Wait_Rx
                            if (p.WaitReceived)
                                break;
                            //QM0.2 – Failure occurs and ends test
                            retVal = false;
                            // Both outcomes leave the foreach, so ports after px are never raised
                            // or loaded in this step.
                            PrintFailure(4, p.PortIndex, (int)Log.Failures.SPT_4.GiveBack_WaitRxFailure, 0,
                                MaxCaps[p.PortIndex - 1].Voltage);
                            break;
                        }

                        ct.ThrowIfCancellationRequested();

                        //"required current, not greater
                        await EnableLoad(p.PortIndex,false);
                        // Steps the load through 0, 25, 50 and 75 % of the capability's max
                        // current; it never reaches 100 %. With MaxCurrent 3 the steps are 0,
                        // 0.75, 1.5 and 2.25.
                        for (int i = 0; i < 4; i++)
                        {
                            ct.ThrowIfCancellationRequested();

                            // Keeps the previous step's value in slot 0 and the current step's in
                            // slot 1; failure reports print slot 1.
                            currents[p.PortIndex - 1][0] = currents[p.PortIndex - 1][1];
                            currents[p.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(MaxCaps[p.PortIndex - 1].MaxCurrent * (.25 * i), 3, MidpointRounding.AwayFromZero));

                            // The load value is the same step current scaled by 100: MaxCurrent 3
                            // with i = 2 gives 3 × 25 × 2 = 150, matching 1.5 in currents.
                            await SetLoad(p.PortIndex, false, Convert.ToUInt16(MaxCaps[p.PortIndex - 1].MaxCurrent * 25 * (i)), 0, 0, false, SetLoadModes.CC, 0, 0);
                            // This delay takes no token, so cancellation is only seen at the check
                            // at the top of the next iteration.
                            await Task.Delay(25);
                        }

                    }

                    //"9) Wait for QM0.2 and QM1 to transition"
                    // Without a port sent to minimum power in step 4 (px) there is no power to
                    // give back, so none of the steps below can run.
                    if (pdPortFound && px == null)
                    {
                        // Ports had contracts, but none received GoToMin after its max-power
                        // request, so there is nothing to give back.
                        retVal = false;
                        QMController.PrintFailure(4, 0, (int)Log.Failures.SPT_4.GiveBack_GotoMinReceiveProblem, 0);
                    }
                    else if (pdPortFound)
                    {
                        // 40 passes of at least 50 ms give roughly a 2 s floor; each pass can run
                        // longer while a QM reports a pending interrupt.
                        int wait = 40;
                        for (int loop = 0; loop < wait && !_Ports.Any(x => x.GoToMinReceived); loop++)
                        {
                            await Task.Delay(50,ct);
                            // Not bounded by the loop count: it spins until no QM has an interrupt
                            // pending, or until the token is cancelled.
                            while (_QMs.Any(kvp => kvp.Value.InterruptExists()))
                            {
                                await Task.Delay(10,ct);
                                ct.ThrowIfCancellationRequested();
                            }
                        }

                        // Find returns the first flagged port in _Ports order; this can be px
                        // itself, since all flags were cleared earlier.
                        py = _Ports.Find(x => x.GoToMinReceived);

                        if (py != null)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Removes py's load so that it can step down to minimum power.
                            await SetLoad(py.PortIndex, false, 0, 0, 0, false, SetLoadModes.CC, 0, 0);
                        }
                        else
                        {
                            retVal = false;
                            QMController.PrintFailure(4, 0, (int)Log.Failures.SPT_4.GiveBack_GotoMinReceiveProblem, 0);
                        }
                        //Port that Rx'd GTM sends PS_RDY
                        if (py != null && !py.PS_RDY_Received)
                        {
                            retVal = false;
                            // Reports py's present PDO voltage and the last load current commanded
                            // on it.
                            QMController.PrintFailure(4, py.PortIndex, (int)Log.Failures.SPT_4.GiveBack_PsRdyNotReceived, 0, py.CurrentPDO.Voltage, (double)currents[py.PortIndex - 1][1]);
                        }
                        //Port awaiting source cap receives source cap
                        if (!px.SourceCapsReceived)
                        {
                            // px is never null here, because the first branch already handles a
                            // null px.
                            retVal = false;
                            QMController.PrintFailure(4, px.PortIndex, (int)Log.Failures.SPT_4.GiveBack_NoSourceCaps, 0, px.CurrentPDO.Voltage, (double)currents[px.PortIndex - 1][1]);
                        }
                        else
                        {
                            ct.ThrowIfCancellationRequested();
                            await GetSourceCapabilities(px.PortIndex,false);
                            // The renegotiated capabilities must again contain the capability px
                            // requested in step 4.
                            if (!px.SourceCaps.Contains(MaxCaps[px.PortIndex - 1]))
                            {
                                retVal = false;
                                QMController.PrintFailure(4, px.PortIndex, (int)Log.Failures.SPT_4.GiveBack_NoSourceCaps, 1, px.CurrentPDO.Voltage, (double)currents[px.PortIndex - 1][1]);
                            }
                        }
                        // Cleared so that the check after the 2 s delay only passes on a contract
                        // formed by this request.
                        px.ContractEstablished = false;
                        ct.ThrowIfCancellationRequested();
                        await RequestPower(px.PortIndex,
                            false,
                            testSourceCaps[px.PortIndex - 1].IndexOf(MaxCaps[px.PortIndex - 1])+1,
                            MaxCaps[px.PortIndex - 1].MaxCurrent,
                            MaxCaps[px.PortIndex - 1].MaxCurrent,
                            false,
                            0f,
                            true,
                            false,
                            0,
                            false,
                            false
                            );
                        // The outcome is judged only after this fixed wait; the request call
                        // itself is not awaited for a result here.
                        await Task.Delay(2000,ct);
                        if (!px.ContractEstablished)
                        {
                            retVal = false;
                            QMController.PrintFailure(4, px.PortIndex, (int)Log.Failures.SPT_4.GiveBack_MaxCapContractNotEstablished, 0, px.CurrentPDO.Voltage);
                        }
                        else
                        {
                            ct.ThrowIfCancellationRequested();
                            // Ramps px up in the same 0 to 75 % steps as in step 4.
                            await EnableLoad(px.PortIndex, false);
                            for (int i = 0; i < 4; i++)
                            {
                                ct.ThrowIfCancellationRequested();

                                currents[px.PortIndex - 1][0] = currents[px.PortIndex - 1][1];
                                currents[px.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(MaxCaps[px.PortIndex - 1].MaxCurrent * (.25 * i), 3, MidpointRounding.AwayFromZero));

                                await SetLoad(px.PortIndex, false, Convert.ToUInt16(MaxCaps[px.PortIndex - 1].MaxCurrent * 25 * (i)), 0, 0, false, SetLoadModes.CC, 0, 0);
                                await Task.Delay(25);
                            }
                            // Holds the 75 % load for one second before the ramp down.
                            await Task.Delay(1000, ct);
                            // Mirrors the ramp up in reverse, ending with the load set to 0 and
                            // currents slot 1 at 0.
                            for (int i = 3; i >= 0; i--)
                            {
                                ct.ThrowIfCancellationRequested();

                                currents[px.PortIndex - 1][0] = currents[px.PortIndex - 1][1];
                                currents[px.PortIndex - 1][1] = Convert.ToDecimal(Math.Round(MaxCaps[px.PortIndex - 1].MaxCurrent * (.25 * i), 3, MidpointRounding.AwayFromZero));

                                await SetLoad(px.PortIndex, false, Convert.ToUInt16(MaxCaps[px.PortIndex - 1].MaxCurrent * 25 * (i)), 0, 0, false, SetLoadModes.CC, 0, 0);
                                await Task.Delay(25);
                            }
                        }

                        //"11) QM0.1 sends 5V source"
                        px.ContractEstablished = false;
                        // Cleared so that the check below only counts source capabilities sent to
                        // py after px drops its request.
                        if (py != null)
                            py.SourceCapsReceived = false;
                        ct.ThrowIfCancellationRequested();
                        // Same PDO position with both currents at 0, releasing the power px was
                        // holding.
                        await RequestPower(px.PortIndex,
                            false,
                            testSourceCaps[px.PortIndex - 1].IndexOf(MaxCaps[px.PortIndex - 1])+1,
                            0f,
                            0f,
                            false,
                            0f,
                            true,
                            false,
                            0,
                            false,
                            false
                            );
                        // Cancellable wait, after which both the px contract and the py
                        // source-capability checks are made.
                        await Task.Delay(2000,ct);
                        if (!px.ContractEstablished)
                        {
                            retVal = false;
                            QMController.PrintFailure(4, px.PortIndex, (int)Log.Failures.SPT_4.GiveBack_ReturnTPTRxAccept, 0, px.CurrentPDO.Voltage, (double)currents[px.PortIndex-1][1]);
                        }

                        // Skipped when py is null; that case was already reported as a GoToMin
                        // failure.
                        if (py != null && !py.SourceCapsReceived)
                        {
                            retVal = false;
                            QMController.PrintFailure(4, py.PortIndex, (int)Log.Failures.SPT_4.GiveBack_ReqSourceCapsNotReceived, 0, py.CurrentPDO.Voltage, (double)currents[py.PortIndex - 1][1]);
                        }
                        else if (py != null)
                        {
                            ct.ThrowIfCancellationRequested();
                            await GetSourceCapabilities(py.PortIndex,false);

                            // Looks up py's capability in MaxCaps, which was only filled in for
                            // ports handled in step 4 before the loop ended.
                            if (!py.SourceCaps.Contains(MaxCaps[py.PortIndex - 1]))
                            {
                                retVal = false;
                                QMController.PrintFailure(4, py.PortIndex, (int)Log.Failures.SPT_4.GiveBack_ReqSourceCaps, 1, py.CurrentPDO.Voltage, (double)currents[py.PortIndex - 1][1]);
                            }
                        }
                    }

                    //12) Disconnect P2 from REQ
                    await Task.WhenAll(_Ports.Select(x => DisableLoad(x.PortIndex, false)));
                    // Also called in the finally block, so ports are disconnected again even if
                    // this call is reached normally.
                    await DisconnectAllPorts();

                    // Reported after cleanup, so the hardware is already idle when the error is
                    // printed.
                    if (!pdPortFound)
                    {
                        retVal = false;
                        QDView.DisplayResults("ERROR: There are no PD Ports attached.");
                    }
                    
                }
                catch (OperationCanceledException oce)
                {
                    // Marks the result failed before rethrowing; the finally block still records
                    // it through TestResult.
                    retVal = false;
                    throw oce;
                }
                catch (Exception e)
                {
                    // Any other exception ends the test as a failure without reaching the caller.
                    QDView.DisplayException(e);
                    retVal = false;
                }
                finally
                {
                    //"13) Put the load black in safe mode"
                    if (QuadDraw.Properties.Settings.Default.LoadTestIsolateP1)
                        await QMController.SendGeneralMessage(1, (ushort)GeneralMessages.EnablePort1GroundIsolation, 0);
                    // Runs on every exit, success, failure or cancellation, so no port stays
                    // connected after the test.
                    await DisconnectAllPorts();
                    // Records the final outcome; on a rethrown cancellation this is always false.
                    TestResult(retVal);
                }

                // Reached only when no exception was rethrown; it returns the same value already
                // recorded.
                return retVal;
            }
        }
    }
}
