/*
 * Drives Power Delivery test sequences on the controller's ports and reports each step and a PASS
 * or FAIL line through QDView.DisplayResults. Test_PortCycle repeatedly connects every port, reads
 * system status, waits for the QuadraMAX interrupt to clear, mirrors source capabilities on ports
 * flagged in underTest, then disconnects all ports. Test_PD_WS connects each flagged port until a
 * contract exists, requests every test source capability that has a matching sink capability, and
 * steps the load up in quarters of the matched current. Each request, connect and load command
 * returns a key that the transition and load-change checks take. The Stabilizing Times region
 * turns a nominal voltage or current into minimum and maximum bounds.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable AccessToDisposedClosure

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// Prints a fixed header and then PASS or FAIL, the same format the finally blocks of
            /// both tests print.
            /// </summary>
            public static void TestResult(bool result)
            {
                QDView.DisplayResults("Test Result:");
                if (result) QDView.DisplayResults("PASS");
                else        QDView.DisplayResults("FAIL");
            }

            public static async Task<bool> Test_PortCycle(CancellationToken ct)
            {
                var retVal          = false;
                ct.ThrowIfCancellationRequested();
                QDView.DisplayResults("");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("Port Cycle Test (Debug)");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("");
                try
                {
                    // The opening delay takes the token, so cancelling here ends the test before
                    // any port is touched.
                    await Task.Delay(3000, ct);
                    var wait = 50;
                    var loop = 0;
                    var continuePortCycleTest = true;
                    var watchDataEnabled      = false;
                    // The loop has no exit of its own; it ends only when an exception escapes,
                    // such as the one from ThrowIfCancellationRequested at the top of each cycle.
                    while (continuePortCycleTest)
                    {
                        ct.ThrowIfCancellationRequested();
                        foreach (var p in AllPorts())
                        {
                            var portNum = p.PortIndex;
                            // Here 1 connects the port and 0 disconnects it in the loop below;
                            // watch data stays false for the whole test.
                            await SetPortConnect(portNum, 1, watchDataEnabled, 0);
                            await Task.Delay(1);
                        }

                        await GetSystemStatus();
                        await Task.Delay(1);

                        // Polls the default QuadraMAX every 10 ms until no interrupt is pending,
                        // so mirroring waits for the connect and status traffic to settle; this
                        // wait ignores the token.
                        while (GetQuadraMAX().InterruptExists())
                            await Task.Delay(10);

                        // underTest is indexed from zero while PortIndex starts at 1, so port 1
                        // reads underTest[0].
                        foreach (var p in AllPorts().Where(x => underTest[x.PortIndex-1]))
                        {
                            var portNum = p.PortIndex;
                            await MirrorSourceCapabilities(portNum);
                            await Task.Delay(1);
                        }

                        // Every port is disconnected, not only flagged ones, so each cycle starts
                        // from all ports off.
                        foreach (var p in AllPorts())
                        {
                            var portNum = p.PortIndex;
                            await SetPortConnect(portNum, 0, watchDataEnabled, 0);
                            await Task.Delay(10);
                        }
                    }
                }
                catch (OperationCanceledException oce)
                {
                    retVal = false;
                    throw oce;
                }
                finally
                {
                    QDView.DisplayResults("Test Result:");
                    if (retVal) QDView.DisplayResults("PASS");
                    else        QDView.DisplayResults("FAIL");
                }
                return retVal;
            }

            public static async Task<bool> Test_PD_WS(CancellationToken ct)
            {
                var retVal          = true;
                bool valCheck       = false;
                ct.ThrowIfCancellationRequested();
                QDView.DisplayResults("");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("Power Delivery Single Port Check");
                QDView.DisplayResults("--------------------------------------------");
                QDView.DisplayResults("");
                try
                {
                    foreach (var p in AllPorts().Where(x => underTest[x.PortIndex - 1]))
                    {
                        ct.ThrowIfCancellationRequested();
                        var portNum = p.PortIndex;
                        // Each QuadraMAX serves four ports: port 6 gives (6-1)/4 = 1, and port 4
                        // gives 0.
                        var qm = GetQuadraMAX((ushort)((portNum - 1) / 4));
                        var timeout = 2000;
                        // Clearing the flag forces at least one connect attempt even if an earlier
                        // run left a contract recorded.
                        p.Status.ContractExists = false;
                        while (!GetPort(portNum).Status.ContractExists)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Sets the expected transition, 0 V to 5 V, that PosTransitionCheck
                            // compares against using the key from the connect.
                            voltages[portNum - 1][0] = 0M;
                            voltages[portNum - 1][1] = 5M;
                            var key = await SetPortConnect(portNum, 1, true, 0);
                            await Task.Delay(3000, ct);
                            //Check Positive Transition
                            retVal &= await PosTransitionCheck(key, portNum);
                            while (qm.InterruptExists()) { await Task.Delay(10, ct); ct.ThrowIfCancellationRequested(); }
                            // timeout drops by 10 per attempt, so the port is marked failed after
                            // 200 attempts, each of which also waits over 3 s.
                            if (timeout == 0)
                            {
                                retVal = false;
                                break;
                            }
                            await Task.Delay(10);
                            timeout -= 10;
                        }
                        await GetSourceCapabilities(portNum);
                        foreach (var sourceCap in testSourceCaps[p.PortIndex-1])
                        {
                            ct.ThrowIfCancellationRequested();
                            await Task.Delay(3000, ct);
                            QDView.DisplayResults("Port " + p.PortIndex + " Source Capability Object " + testSourceCaps[p.PortIndex - 1].IndexOf(sourceCap) + sourceCap.ToString());
                            int sinkCapNum = -1;
                            var current = -1f;
                            // Keeps the sink capability at the same voltage with the largest
                            // MaxCurrent not above the source's: against sinks of 9 V 2 A, 9 V 3 A
                            // and 9 V 5 A, a 9 V 3 A source picks 3 A. The strict comparison keeps
                            // the first of equal currents, and sinkCapNum stays -1 when nothing
                            // matches.
                            foreach (var sinkCap in p.SinkCaps)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (sinkCap.Voltage == sourceCap.Voltage)
                                {
                                    if ((sinkCap.MaxCurrent <= sourceCap.MaxCurrent) && (sinkCap.MaxCurrent > current))
                                    {
                                        current = sinkCap.MaxCurrent;
                                        sinkCapNum = p.SinkCaps.IndexOf(sinkCap);
                                    }
                                }
                            }
                            if (sinkCapNum >= 0)
                            {
                                QDView.DisplayResults("Matched Sink Capability:\n Voltage: " + p.SinkCaps[sinkCapNum].Voltage + " V\n Current: " + p.SinkCaps[sinkCapNum].MaxCurrent + " A\n");
                                voltages[portNum - 1][0] = 5M;
                                // Expected transition runs from 5 V to the source voltage rounded
                                // to three places away from zero, so 9.0005 becomes 9.001.
                                voltages[portNum - 1][1] = Convert.ToDecimal(Math.Round(sourceCap.Voltage, 3, MidpointRounding.AwayFromZero));
                                // Object positions count from 1, hence IndexOf + 1; IndexOf
                                // returns the first equal entry, so duplicate capability entries
                                // all request the same position.
                                var key = await RequestPower(portNum, true, testSourceCaps[p.PortIndex - 1].IndexOf(sourceCap) + 1, current, current);
                                await Task.Delay(3000, ct);
                                //Check Positive Voltage Transition
                                retVal &= await PosTransitionCheck(key, portNum);

                                ct.ThrowIfCancellationRequested();
                                //Set Load
                                QDView.DisplayResults("Set Load to 0\n");
                                await SetLoad(portNum, false);
                                await Task.Delay(3000, ct);

                                key = await EnableLoad(portNum);
                                await Task.Delay(3000, ct);

                                //Check Negative Transition
                                valCheck = await LoadChangeCheck(key, portNum);
                                retVal = retVal && valCheck;

                                //Set Load to 25% Max Current
                                if (retVal)
                                {
                                    QDView.DisplayResults("Set Load to 25% MaxCurrent\n");
                                    // For a 3 A match the four steps send 75, 150, 225 and 300;
                                    // the ushort cast drops fractions, so 1.5 A gives 37 here.
                                    key = await SetLoad(portNum, true, (ushort)(current * 25), (ushort)(current * 25));
                                    await Task.Delay(3000, ct);

                                    //Check Positive Transition
                                    valCheck = await LoadChangeCheck(key, portNum);
                                    retVal = retVal && valCheck;
                                }
                                //Set Load to 50% Max Current
                                if (retVal)
                                {
                                    QDView.DisplayResults("Set Load to 50% MaxCurrent\n");
                                    key = await SetLoad(portNum, true, (ushort)(current * 50), (ushort)(current * 50));
                                    await Task.Delay(3000, ct);

                                    //Check Positive Transition
                                    valCheck = await LoadChangeCheck(key, portNum);
                                    retVal = retVal && valCheck;
                                }
                                //Set Load to 75% Max Current
                                if (retVal)
                                {
                                    QDView.DisplayResults("Set Load to 75% MaxCurrent\n");
                                    key = await SetLoad(portNum, true, (ushort)(current * 75), (ushort)(current * 75));
                                    await Task.Delay(3000, ct);

                                    //Check Positive Transition
                                    valCheck = await LoadChangeCheck(key, portNum);
                                    retVal = retVal && valCheck;
                                }

                                //Set Load to 100% Max Current
                                if (retVal)
                                {
                                    QDView.DisplayResults("Set Load to MaxCurrent\n");
                                    key = await SetLoad(portNum, true, (ushort)(current * 100), (ushort)(current * 100));
                                    await Task.Delay(3000, ct);

                                    //Check Positive Transition
                                    valCheck = await LoadChangeCheck(key, portNum);
                                    retVal = retVal && valCheck;
                                }
                                // The load is disabled and zeroed whatever the step checks
                                // returned.
                                await DisableLoad(portNum, false);
                                await SetLoad(portNum, false);
                                await Task.Delay(3000, ct);
                            }
                            else
                            {
                                QDView.DisplayResults("The QuadraMAX has no matching Sink Capability!\n");
                            }
                        }
                        // The port is disconnected only after all its capabilities are tried, then
                        // the next flagged port starts.
                        await SetPortConnect(portNum, 0);
                        await Task.Delay(1000, ct);
                    }
                }
                catch (OperationCanceledException oce)
                {
                    retVal = false;
                    throw oce;
                }
                finally
                {
                    QDView.DisplayResults("Test Result:");
                    if (retVal) QDView.DisplayResults("PASS");
                    else QDView.DisplayResults("FAIL");
                    QDView.DisplayResults("");
                }
                return retVal;
            }

            /// <summary>
            /// Polls Ready every 100 ms and reports whether it became ready before the budget ran
            /// out; the default 3500 allows 35 polls. Ready is not checked again once timeout
            /// reaches zero, so a non-positive timeout returns false even if the key is already
            /// ready.
            /// </summary>
            private static async Task<bool> GetDataReady(ushort key, int timeout = 3500)
            {
                while (!Ready(key) && timeout > 0)
                {
                    await Task.Delay(100);
                    timeout -= 100;
                }
                return timeout > 0;
            }

            #region Stabilizing Times

            /// <summary>
            /// Lower bound is the CL new minimum plus iPpsCVCLTransient_min; the upper bound adds
            /// the load step and iPpsCVCLTransient_max to the CL new maximum.
            /// </summary>
            private static double IPpsCvClTransientMin(double current) => IPpsCLNewMin(current) + iPpsCVCLTransient_min;
            private static double IPpsCvClTransientMax(double current, double loadStep) => IPpsCLNewMax(current) + loadStep + iPpsCVCLTransient_max;

            private static double IPpsCLTransientMax(double current, double loadStep) => IPpsCLNewMax(current) + loadStep + iPpsCLTransient;

            /// <summary>
            /// Widens downward by both the load step and iPpsCLTransient, mirroring the upper bound
            /// above.
            /// </summary>
            private static double IPpsCLTransientMin(double current, double loadStep) => IPpsCLNewMin(current) - (loadStep + iPpsCLTransient);

            /// <summary>
            /// Above 3 A the tolerance is 5 percent, so 4 A gives 4.2 max and 3.8 min; at 3 A or
            /// below the fixed iPpsCLNew applies on each side.
            /// </summary>
            private static double IPpsCLNewMax(double current) => current + (current > 3.0 ? current * 0.05 : iPpsCLNew);
            private static double IPpsCLNewMin(double current) => current - (current > 3.0 ? current * 0.05 : iPpsCLNew);

            /// <summary>
            /// Five percent plus 0.1 V on each side: 20 V gives 21.1 max and 18.9 min.
            /// </summary>
            private static double VPpsClCvTransientMax(double voltage) => (voltage * 1.05) + 0.1;
            private static double VPpsClCvTransientMin(double voltage) => (voltage * 0.95) - 0.1;

            /// <summary>
            /// The valid window is the new window, vPpsNew as a fraction of nominal, widened by the
            /// fixed vPpsValid on each side.
            /// </summary>
            private static double VPpsValidMin(double voltage) => VPpsNewMin(voltage) - vPpsValid;
            private static double VPpsValidMax(double voltage) => VPpsNewMax(voltage) + vPpsValid;
            private static double VPpsNewMin(double voltage) => voltage - (voltage * vPpsNew);

            /// <summary>
            /// Ninety percent of the nominal voltage, so 20 V gives 18 V.
            /// </summary>
            private static double APDOVoltageMinCutoff(double voltage) => voltage - (voltage * 0.1);

            private static double VPpsNewMax(double voltage) => voltage + (voltage * vPpsNew);


            /// <summary>
            /// Same shape as the PPS window: vSrcNew is a fraction of nominal and vSrcValid a fixed
            /// widening on each side.
            /// </summary>
            private static double VSrcValidMin(double voltage) => VSrcNewMin(voltage) - vSrcValid;
            private static double VSrcValidMax(double voltage) => VSrcNewMax(voltage) + vSrcValid;
            private static double VSrcNewMin(double voltage) => voltage - (voltage * vSrcNew);
            private static double VSrcNewMax(double voltage) => voltage + (voltage * vSrcNew);

            /// <summary>
            /// The literal passes through float before widening to double, so the result is float's
            /// nearest value to 4.67 rather than the double one.
            /// </summary>
            private static double VSafe5VMaxDroop() => (float) 4.67;
            #endregion
        }
    }
}
