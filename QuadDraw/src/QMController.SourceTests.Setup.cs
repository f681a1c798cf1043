using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static QuadDraw.QuadraMAX;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            // Retrieves DUT caps and marks attached ports as under test
            private static async Task PortTestSetup(int portNum, System.Threading.CancellationToken ct)
            {
                var p = QMController.GetPort((ushort)portNum);
                ushort qmPort = 0;
                ushort qmNum = 0;
                int pIndex = p.PortIndex - 1;

                // Index 0 holds the previous target and index 1 the present one. Fresh arrays are
                // made for every call, so values from an earlier run never carry over.
                voltages[pIndex] = new decimal[2];
                currents[pIndex] = new decimal[2];

                await QMController.SetPortConnect(p.PortIndex, 1);
                var currentQM = QMController.GetQMPortNum(p.PortIndex, out qmPort);

                // This fixed pause lets the attach settle before the status is read.
                await Task.Delay(1000);

                await WaitForInterrupts(p, ct);
                await QMController.GetPortStatus(p.PortIndex);
                // if port is receptacle on side B of quadraMAX, inserter may be flipped, try orientation
                if ( (qmPort - 1) % 4 == 3 && p.Status.AttachState != QMPort.AttachedCode.DFP )
                {
                    await QMController.SetTypeCConfig(qmPort, (int)Port_Orientation.UFP);
                    await WaitForInterrupts(p, ct);

                    await QMController.GetPortStatus(p.PortIndex);
                    // if instead now connected, quadrmax expects host, send UFP Attached (LS) and wait for contract
                    if (p.Status.AttachState == QMPort.AttachedCode.UFP)
                    {
                        await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)GeneralMessages.SendPRSwap, (int)Power_Role.Sink);
                        await WaitForInterrupts(p, ct);
                    }

                    await QMController.GetPortStatus(p.PortIndex);

                    if (p.Status.AttachState != QMPort.AttachedCode.DFP)
                    {
                        // If the flip did not produce a DFP attach, the orientation is set back so
                        // the port is left in its original configuration.
                        await QMController.SetTypeCConfig(qmPort, 0);
                    }
                    else
                        prSwapRequired[pIndex] = true;
                        

                }

                await QMController.GetPortStatus(p.PortIndex);

                bool attached = p.Status.AttachState == QMPort.AttachedCode.DFP;
                // if existing connections should always have max static load, and port should have max static load, skip tests for current port
                if (!(QuadDraw.Properties.Settings.Default.MaxLoadExistingConnections && maximizeStaticLoad[pIndex]))
                {
                    underTest[pIndex] = attached;
                    if (prSwapRequired[pIndex]) prSwapRequired[pIndex] = attached;

                    if (attached)
                    {
                        voltages[pIndex][0] = 0; voltages[pIndex][1] = 5;
                        currents[pIndex][0] = currents[pIndex][1] = 0;
                        // Four tester ports map to one QuadraMAX, so integer division selects the
                        // unit.
                        useQuadraMAX[pIndex / 4] = true;

                        ct.ThrowIfCancellationRequested();

                        List<QMPort.SourceCapability> receivedCaps = new List<QMPort.SourceCapability>();

                        // if an explicit contract exists, reset and reconnect the port, then read SRCAP
                        if (p.Status.ContractExists) 
                        {
                            // The value is 2304 plus the 0-based port index, which addresses this
                            // port. The teardown uses 2560 plus the index with the same message.
                            await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)GeneralMessages.SetBistMode, (ushort)(2304 + (p.PortIndex - 1)));
                            await WaitForInterrupts(p, ct);
                            await QMController.SetPortConnect(p.PortIndex, 0);

                            // The port stays disconnected long enough to drop the old contract
                            // before it reconnects.
                            await Task.Delay(660);

                            await WaitForInterrupts(p, ct);
                            await QMController.SetPortConnect(p.PortIndex, 1);
                            await Task.Delay(500);
                            await WaitForInterrupts(p, ct);
                            

                            await QMController.WaitForContract(p.PortIndex);

                            await QMController.GetPortStatus(p.PortIndex);
                            await Task.Delay(500);
                            if (p.Status.ContractExists)
                            {
                                await QMController.GetSourceCapabilities(p.PortIndex);
                                foreach ( var tempsc in p.SourceCaps )
                                {
                                    // Each capability is rebuilt from its raw value into a
                                    // separate list, so what is saved does not depend on later
                                    // reads of p.SourceCaps.
                                    receivedCaps.Add(new QMPort.SourceCapability(tempsc.Raw));
                                }

                                // for srcap tests: check vif pairing based on received SRCAP
                                if( vifUsed )
                                {
                                    await QMController.GetDiscoverID(p.PortIndex);
                                    // if received DFP VDO message 
                                    if ( p.DiscoverID != null && (p.DiscoverID.ProductType == QMPort.DIResponse.PortProductType.DFP || p.DiscoverID.ProductType == QMPort.DIResponse.PortProductType.DRD))
                                    {
                                        // The cast assumes VDO2 is a DFP VDO whenever the product
                                        // type is DFP or DRD.
                                        string dfp_vdo_port_number = Convert.ToString(((QMPort.DIResponse.DFPvdo)p.DiscoverID.VDO2).PortNumber);

                                        // check for port with port_label matching PortNumber, pair up if exists, otherwise fail test
                                        if( QMController.VIF.Ports.Any( x => x.Key == dfp_vdo_port_number))
                                            PairPort(p.PortIndex, dfp_vdo_port_number);
                                        else
                                        {
                                            QDView.DisplayErrorCode($"Error: VIF does not contain a port with Port_Label matching this port's DFP VDO Port Number ({dfp_vdo_port_number})");
                                            // A mismatched port label stops the whole test run
                                            // through cancellation, rather than just recording a
                                            // failure.
                                            throw new OperationCanceledException(ct);
                                        }
                                    }
                                    // device didn't respond to Disc ID with DFP VDO and PN, one pd port on box in VIF, just pair
                                    else
                                    {
                                        // With several PD ports and no port number there is no way
                                        // to choose a pairing. The port stays unpaired and also
                                        // fails the label check below.
                                        if (QMController.VIF.Ports.Count(x => x.Value.USB_PD_Support) > 1)
                                            QDView.DisplayResults($"Failure: Port {p.PortIndex} is PD Port under test but does not respond to Discover Identity request with DFP VDO and Port Number.", false);
                                        // just pair to only PD Port
                                        else if (QMController.VIF.Ports.Count(x => x.Value.USB_PD_Support) == 1)
                                        {
                                            PairPort(p.PortIndex, QMController.VIF.Ports.Values.ToList<VIF.Port>().Find(x => x.USB_PD_Support).Port_Label);
                                        }
                                    }
                                    

                                    VIF.Port port;
                                    if (paired.ContainsKey(p.PortIndex))
                                    {
                                        port = paired[p.PortIndex];
                                    }
                                    else
                                        port = null;

                                    // check received srcap message vs port fields in vif
                                    if (port != null)
                                    {
                                        // This count check and the per-PDO check can both report
                                        // the same mismatch, so a single difference may appear
                                        // more than once.
                                        if (port.SourceCaps.Count != receivedCaps.Count)
                                            QDView.DisplayResults("Failure: VIF PDOs list does not match Source Capabilities received.", false);

                                        foreach (var tsc in receivedCaps)
                                           if (!port.SourceCaps.Any(x => x.Type == tsc.Type && x.Voltage == tsc.Voltage && x.MaxVoltage == tsc.MaxVoltage && x.MaxCurrent == tsc.MaxCurrent && x.Current9Vto15V == tsc.Current9Vto15V && x.Current15Vto20V == tsc.Current15Vto20V))
                                                QDView.DisplayResults("Failure: VIF PDOs list does not match Source Capabilities received.", false);
                                    }
                                    else
                                    {
                                        QDView.DisplayResults("Failure: VIF port label fields do not match Port " + p.PortIndex + " Discover Identity DFP VDO Port Number response.", false);
                                    }
                                }
                            }
                            else 
                            {
                                QDView.DisplayResults("Failure: Port " + p.PortIndex + " is PD Port under test but has no contract after setting Shared Mode!", false);
                            }
                            QDView.FrmTest.AccessForm("MarkPortUnderTest", p.PortIndex.ToString());
                        }
                        else    // port attached but no pd contract, only type-c if pd vif 
                        {
                            QDView.FrmTest.AccessForm("MarkPortUnderTestTypeCOnly", p.PortIndex.ToString());

                            if (vifUsed)
                            {
                                // assign port a port from vif
                                if (QMController.VIF.ProductHasTypeA || QMController.VIF.ProductHasTypeCOnly)
                                {
                                    if (numNoPDPorts == 1)
                                    {
                                        // The port is paired to the first Type-A or non-PD Type-C
                                        // port that is not already paired. Find returns null when
                                        // none is left, and reading Port_Label then throws.
                                        PairPort(p.PortIndex, QMController.VIF.Ports.Values.ToList<VIF.Port>().Find(x => (x.Connector_Type == VIF.ConnectorType.TypeA || (x.Connector_Type == VIF.ConnectorType.TypeC && !x.USB_PD_Support)) && !paired.Any(y => y.Value != null && y.Value.Port_Label == x.Port_Label)).Port_Label);
                                    }
                                    else if (numNoPDPorts > 1)
                                    {
                                        await QDView.ShowPortLabelDialog(p.PortIndex);
                                    }
                                    // The count is decremented even when no pairing happened, so
                                    // later ports take the auto-pair branch only when exactly one
                                    // non-PD port remains.
                                    numNoPDPorts--;
                                }
                                else
                                    QDView.DisplayResults("Failure: VIF does not contain any Type-A or Type-C Only ports.", false);
                            }
                        }

                        // save source caps for use later
                        testSourceCaps[pIndex] = receivedCaps;
                        
                    }
                }

                // all ports set to disconnect after source capablities fetched
                await QMController.SetPortConnect(p.PortIndex, 0);
            }

            // cleanup after tests are done, reconnects ports under test, resets existing contracts and disconnects them again
            internal static async Task TestTakedown(bool endTests = true)
            {
                if (endTests)
                {
                    PowerTracker.Clean();
                }
                for (ushort i = 0; i < underTest.Length; i++)
                {
                    if (underTest[i])
                    {
                        ushort portIndex = Convert.ToUInt16(i + 1);

                        await SetPortConnect(portIndex, 1);
                        // wait for contract if attached
                        if (await WaitForContract(portIndex))
                        {
                            if (GetPort(portIndex).Status.ContractExists)
                            {
                                ushort dummy;
                                var qmNum = GetQMPortNum(portIndex, out dummy).QMIndex;
                                // i is 0-based, so 2560 + i addresses the same port as portIndex -
                                // 1.
                                await SendGeneralMessage(qmNum, (ushort)GeneralMessages.SetBistMode, (ushort)(2560 + i));
                            }
                        }

                        await SetPortConnect(portIndex, 0);
                    }
                }
            }

            private static async Task SetupMaxStaticLoads(System.Threading.CancellationToken ct)
            {
                // A shared-capacity VIF cannot be loaded per port automatically, so it falls back
                // to a manual step.
                bool sharedCapVIF = vifUsed && QMController.VIF.Ports.Any(x => x.Value.Port_Source_Power_Type == VIF.PowerType.Shared);
                if (QuadDraw.Properties.Settings.Default.MaxLoadExistingConnections)
                {
                    // if max static load for existing connections and is shared cap device, display message that manual max load must be done first
                    if (sharedCapVIF)
                    {
                        Action messageAction = () => { MessageBox.Show("Shared Capacity Device: \nManually Set \"Max Static Load\" on all applicable ports and click \"Ok\"", "Max Static Load", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly); };
                        Task message = new Task(messageAction);
                        
                        message.Start();
                        // Polling keeps the caller waiting until the message box closes. The box
                        // itself runs on a pool thread.
                        while (!message.IsCompleted) { await Task.Delay(1); }
                    }
                    else
                    {
                        // otherwise, if max static load for connections needed, go get present state and set i/v to values prior to disconnection of port
                        // call function of port to assign values to port obj
                        foreach (var p in QMController.AllPorts().Where(x => maximizeStaticLoad[x.PortIndex - 1]))
                            await MaximizeStaticLoad(p, ct, true);
                    }
                }
            }

            private static async Task DisconnectAllPorts()
            {
                List<Task> disconnectPort = new List<Task>();

                foreach (QMPort p in QMController.AllPorts())
                    disconnectPort.Add(SetPortConnect(p.PortIndex, 0));

                // All the disconnects run concurrently. WhenAll rethrows if any of them fails.
                await Task.WhenAll(disconnectPort);

            }

            public static bool VoltageRange(float measured, float setting)
            {
                bool retVal = false;
                float diff = Math.Abs(measured - setting);
                // The range check is inclusive at both ends, and the limits come from VSrcValidMin
                // and VSrcValidMax for the given setting. diff is not used in the result.
                if (measured >= VSrcValidMin(setting) && measured <= VSrcValidMax(setting))
                {
                    retVal = true;
                }
                return retVal;
            }

            // wait for send PR Swap to send responses or ready for procedures
            private static async Task WaitForInterrupts(QMPort qmPort, System.Threading.CancellationToken ct)
            {
                int wait = 20;
                int loop = 0;

                // The outer loop ends after 20 passes or once a contract is seen. Each pass waits
                // out any pending interrupts in 10 ms steps, so the total time has no fixed limit
                // while interrupts keep arriving.
                while (loop++ < (wait) && !qmPort.Status.ContractExists)
                {
                    while (GetQMPortNum(qmPort.PortIndex, out ushort dummy).InterruptExists())
                        await Task.Delay(10, ct);
                }
            }

            // wait until hrd received or timeout
            private static async Task<bool> WaitForHardReset(QMPort qmPort, System.Threading.CancellationToken ct, int timeout = 3500)
            {
                int wait = 20;
                int loop = 0;

                // Every pass counts as 100 ms against the timeout and waits 100 ms, besides the
                // 10 ms steps while interrupts are pending. With the default 3500 there are at
                // most 35 passes.
                while ((loop++ * 100) < timeout)
                {
                    while (GetQMPortNum(qmPort.PortIndex, out ushort dummy).InterruptExists())
                        await Task.Delay(10, ct);

                    if (qmPort.HardResetReceived) return true;
                    await Task.Delay(100, ct);
                }
                return false;
            }

            // gets cable resistance based on serial number of qm mapped to port and port_index of qm
            // port first converted to qmPortNum to access result from dict, split on comma, convert to value
            private static double GetCableResistanceForPort(int portNum)
            {
                ushort qmPortNum;
                // The dictionary is keyed by serial number and holds one comma-separated value per
                // tester port. qmPortNum is the 1-based port on that tester, hence the -1. The value
                // is divided by 1000, so a stored 50 becomes 0.05.
                return (Convert.ToDouble(((string)Properties.Settings.Default.SrcTestCableIRDropDict[GetQMPortNum(portNum, out qmPortNum).SerialNumber]).Split(',')[qmPortNum - 1])) / 1000;
            }

            // gets typeA custom load setting based on serial number of qm mapped to port and port_index of qm
            // port first converted to qmPortNum to access result from dict, split on comma, convert to value
            public static int GetTypeACustomLoadForPort(int portNum)
            {
                ushort qmPortNum;
                // This uses the same layout as the resistance dictionary, but the entry is
                // returned as a whole integer with no scaling. A serial with no entry reads as 0
                // on every port; a short list throws.
                return Convert.ToInt32(((string)Properties.Settings.Default.SrcTestTypeALoadDict[GetQMPortNum(portNum, out qmPortNum).SerialNumber]).Split(',')[qmPortNum - 1]);
            }

            // provdes workflow for generating an increasing or descending load in 25% increments, w/ verify checks each load change, returns false if a check failed
            private static async Task<bool> LoadIn25PercentIncDec(ushort portNum, decimal targetI, bool inc, System.Threading.CancellationToken ct, bool verify, ushort? key = null, KeyValuePair<int, List<int>> message = default)
            {
                bool valCheck = true;
                if ( inc )
                {
                    // 4 steps from 25% start w/ inc of 25% of target
                    for (int j = 0; j < 4; j++)
                    {
                        ct.ThrowIfCancellationRequested();
                        // update current targets for port
                        currents[portNum - 1][0] = currents[portNum - 1][1];
                        // Quarter steps of the target, rounded to 3 places away from zero; for a 3
                        // A target the steps go 0.75, 1.5, 2.25, 3.0. Index 0 keeps the previous
                        // step's value so the pair holds the from and to currents.
                        currents[portNum - 1][1] = Convert.ToDecimal(Math.Round(targetI * (25e-2M * (j + 1)), 3, MidpointRounding.AwayFromZero));
                        if (verify)
                        {
                            // The load is sent as targetI * 25 * step, which is the same quarter
                            // step scaled by 100; for a 3 A target the second step sends 150.
                            // Convert.ToUInt16 throws if the product is negative or above 65535.
                            key = await SetLoad(portNum, true, Convert.ToUInt16(targetI * 25 * (j + 1)), 0, 0, false, SetLoadModes.CC);
                            // Because of the short-circuit, once one check fails LoadChangeCheck
                            // is not run for the later steps, but the loads are still set. The
                            // method then returns false.
                            valCheck = valCheck && await LoadChangeCheck(key.Value, portNum, message);
                        }
                        else
                            await SetLoad(portNum, false, Convert.ToUInt16(targetI * 25 * (j + 1)), 0, 0, false, SetLoadModes.CC);
                    }
                }
                else
                {
                    // Descending order goes 100%, 75%, 50%, 25%, so the load never drops to zero
                    // here.
                    for (int j = 4; j > 0; j--)
                    {
                        ct.ThrowIfCancellationRequested();
                        // update current targets for port
                        currents[portNum - 1][0] = currents[portNum - 1][1];
                        currents[portNum - 1][1] = Convert.ToDecimal(Math.Round(targetI * (25e-2M * j), 3, MidpointRounding.AwayFromZero));
                        if (verify)
                        {
                            key = await SetLoad(portNum, true, Convert.ToUInt16(targetI * 25 * j), 0, 0, false, SetLoadModes.CC);
                            valCheck = valCheck && await LoadChangeCheck(key.Value, portNum, message);
                        }
                        else
                            await SetLoad(portNum, false, Convert.ToUInt16(targetI * 25 * j), 0, 0, false, SetLoadModes.CC);


                    }
                }
                return valCheck;
            }
        }
    }
}
