/*
 * Prepares source power tests. It checks the VIF unless the ignore setting is on, notes which
 * ports were connected, reinitializes the controller and runs PortTestSetup on each port. It then
 * pairs the ports under test with VIF ports, mirrors their source capabilities and disconnects
 * every port. Setup and mirroring run one port at a time when a VIF port has shared power, and
 * setup also runs serially when more than one VIF port lacks PD; otherwise they run concurrently.
 * Arrays indexed by port number minus one, and a pairing map keyed by port number, are static
 * state rebuilt on each InitializeTests call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using static QuadDraw.QuadraMAX;
using QuadDraw;
using System.Timers;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static partial class SourceTests
        {
            /// <summary>
            /// True for ports that will be tested, at index port number minus one; InitializeTests
            /// reads it after every PortTestSetup has finished.
            /// </summary>
            private static bool[] underTest;
            private static bool[] prSwapRequired;
            private static decimal[][] voltages;
            public static decimal[][] currents;
            /// <summary>
            /// Set true for ports that were connected before QMController.Initialize ran, sized
            /// from the port count read at that time.
            /// </summary>
            private static bool[] maximizeStaticLoad;
            /// <summary>
            /// Keyed by port number minus one; MirrorCapabilities skips ports whose list is empty.
            /// </summary>
            private static Dictionary<int,List<QMPort.SourceCapability>> testSourceCaps;
            private static int numPorts;
            private static int graphAnalysisNum;
            private static bool overall_result;
            private static bool vifUsed;
            private static bool vifValidated;
            private static bool vifPaired;
            /// <summary>
            /// Keyed by 1-based port number and mapped to the VIF port it stands for;
            /// CheckAllPaired needs an entry for every port under test.
            /// </summary>
            private static Dictionary<int,VIF.Port> paired;
            /// <summary>
            /// Counts VIF ports with Type-A connectors or Type-C without PD. It is recomputed only
            /// when a VIF is used, so otherwise it keeps its earlier value.
            /// </summary>
            private static int numNoPDPorts;

            #region Constants

            private const double volt_trans_us = 45e-6;
            private const double curr_trans_us = 15e-6;
            private const double hard_reset_us = 240e-6;
            private const double CL_mode_us = 75e-6;


            private const double tSrcSettle = 275e-3;
            private const double tSrcReady = 285e-3;
            private const double tSafe5V = 275e-3;
            private const double tSafe0V = 650e-3;
            private const double tSrcRecover_min = 660e-3;
            private const double tSrcRecover_max = 1;
            private const double tSrcTransient = 5e-3;

            private const double vSrcNeg = -0.4;
            private const double vSrcNew = 0.05;
            private const double vSrcValid = 0.5;
            private const double vSafe0V_max = 0.8;
            private const double vSafe0V_min = -0.1;
            private const double vSafe5VTransition = 4.25;
            private const double vSafe5V_max = 5.5;
            private const double vSafe5V_min = 4.75;
            private const double vSafe5V_maxDroop = 0.33;

            private const double vSrcSlewPos = 30e-3;
            private const double vSrcSlewNeg = -30e-3;

            private const double vPpsNew = 0.05;
            private const double vPpsValid = 0.1;
            private const double vPpsSlewPos = 30e-3;
            private const double vPpsSlewNeg = -30e-3;

            private const double iPpsCLNew = 0.15;
            private const double iPpsCLTransient = 0.1;
            private const double iPpsCVCLTransient_min = -0.1;
            private const double iPpsCVCLTransient_max = 0.5;

            private const double tSrcTransition_min = 25e-3;
            private const double tSrcTransition_max = 35e-3;
            private const double tPSTransition_min = .45;
            private const double tPSTransition_max = .55;

            private const double tPpsSrcTransSmall = 25e-3;
            private const double tPpsSrcTransLarge = 275e-3;
            private const double vPpsSmallStep = .5;

            private const double tPpsSrcTransition = 25e-3;
            private const double tPpsTransient = 5e-3;
            private const double tPpsClCvTransient = 275e-3;
            private const double tPpsCvClTransient_min = 125e-3;
            private const double tPpsCvClTransient_max = 250e-3;


            private const double tPpsCLSettle_min = 125e-3;
            private const double tPpsCLSettle_max = 250e-3;
            private const double tPpsCLProgramSettle_min = 125e-3;
            private const double tPpsCLProgramSettle_max = 250e-3;
            #endregion
            
            /// <summary>
            /// Setting Key moves the current value into last_key; reading Key gives 0xFFFF while no
            /// value has been set.
            /// </summary>
            private static ushort? _key;
            private static ushort? last_key;
            public static ushort Key
            {
                set
                {
                    last_key = _key;
                    _key = value;
                }
                get
                {
                    if (_key.HasValue) return _key.Value;
                    else return 0xFFFF;
                }
            }
            /// <summary>
            /// After this, Key reads 0xFFFF until it is set again.
            /// </summary>
            public static void Clear_key()
            {
                last_key = _key = null;
            }
            /// <summary>
            /// Matches on Port_Label among the VIF ports already paired, so a label counts as
            /// paired whichever port took it.
            /// </summary>
            public static bool PortPaired(string label)
            {
                if (paired.Values.Any((x) => x.Port_Label == label))
                    return true;
                else
                    return false;
            }
            /// <summary>
            /// portNum is the 1-based port number used as the key of the pairing map.
            /// </summary>
            public static bool PortPaired(int portNum)
            {
                if (paired.Keys.ToList().Contains(portNum))
                    return true;
                else
                    return false;
            }
            /// <summary>
            /// Links both ways: the map gets the VIF port and that VIF port gets the controller
            /// port. Pairing the same port number again replaces its entry.
            /// </summary>
            public static void PairPort(ushort portNum, string label)
            {
                paired[portNum] = VIF.Ports[label];
                VIF.Ports[label].PairedQMPort = GetPort(portNum);
            }
            /// <summary>
            /// The local flag hides the field of the same name, hence SourceTests.paired.
            /// PowerTracker.Pair is consulted only when every port under test (index x, key x + 1)
            /// has an entry.
            /// </summary>
            private static void CheckAllPaired()
            {
                bool paired = true;
                for (int x = 0; x < underTest.Length; x++)
                {
                    if (underTest[x] && !SourceTests.paired.ContainsKey(x + 1))
                        paired = false;
                }
                paired = paired ? QMController.PowerTracker.Pair() : paired;
                vifPaired = paired;

            }
            /// <summary>
            /// Connects the port, waits a fixed 1000 ms, mirrors its source capabilities and
            /// disconnects it again.
            /// </summary>
            public static async Task MirrorPortForTestInit(ushort x)
            {
                await QMController.SetPortConnect(x, 1, false);
                await Task.Delay(1000);
                await QMController.MirrorSourceCapabilities(x);
                await QMController.SetPortConnect(x, 0, false);
            }
            /// <summary>
            /// Returns true when at least one port is under test. Cancellation is rethrown; any
            /// other exception is shown, and the method returns whatever runTest held, so a failure
            /// after ports were found still returns true.
            /// </summary>
            public static async Task<bool> InitializeTests(CancellationToken ct)
            {

                
                bool runTest = false;
                graphAnalysisNum = 0;
                Clear_key();
                vifUsed = vifPaired = vifValidated = false;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // A VIF is used only if the ignore setting is off and the file exists.
                    // Ignoring it gives a warning and the test goes on; a missing file cancels.
                    vifUsed = !Properties.Settings.Default.noOCVIF && File.Exists(Properties.Settings.Default.VIFFile);
                    if(!vifUsed)
                    {
                        if(Properties.Settings.Default.noOCVIF)
                        {
                            QDView.DisplayErrorCode("You have checked 'ignore VIF' in the Settings window. Please be advised that the test results without a VIF are informational only and tests may not operate the their full extent.");
                        }
                        else if (!File.Exists(Properties.Settings.Default.VIFFile))
                        {
                            QDView.DisplayErrorCode("Please enter a VIF for this product!  The VIF is required to run Source Tests.");
                            throw new OperationCanceledException("A VIF is required to run these tests.", ct);
                        }
                    }
                    if (vifUsed)
                    {
                        // Both VIF.Read and VIF.ValidatePower must succeed; either failure cancels
                        // the run through OperationCanceledException.
                        vifValidated = VIF.Read();
                        if (!vifValidated)
                        {
                            QDView.DisplayErrorCode("The VIF is invalid.");
                            throw new OperationCanceledException(ct);
                        }
                        vifValidated = VIF.ValidatePower();
                        if (!vifValidated)
                        {
                            QDView.DisplayErrorCode("The VIF values need to be reviewed.  Cannot run tests with the current settings.");
                            throw new OperationCanceledException(ct);
                        }
                    }
                    // Connection status is read before QMController.Initialize, since connected
                    // ports must be noted first. The count is read again after Initialize to size
                    // the arrays below.
                    numPorts = GetPortCount();
                    maximizeStaticLoad = new bool[numPorts];
                    foreach (QMPort p in QMController.AllPorts())
                    {
                        await QMController.GetPortStatus(p.PortIndex);
                    }
                    foreach (QMPort p in QMController.AllPorts())
                    {
                        if (p.Status.Connected)
                        {
                            // PortIndex is 1-based, so port 1 sets index 0.
                            maximizeStaticLoad[p.PortIndex - 1] = true;
                        }
                    }
                    
                    await QMController.Initialize();
                    numPorts = GetPortCount();
                    underTest = new bool[numPorts];
                    prSwapRequired = new bool[numPorts];
                    voltages = new decimal[numPorts][];
                    currents = new decimal[numPorts][];
                    testSourceCaps = new Dictionary<int, List<QMPort.SourceCapability>>();
                    paired = new Dictionary<int, VIF.Port>();
                    if (vifUsed)
                    {
                        numNoPDPorts = VIF.Ports.Values.Count(x => x.Connector_Type == VIF.ConnectorType.TypeA
                        || (x.Connector_Type == VIF.ConnectorType.TypeC && !x.USB_PD_Support));
                    }
                    // Serial setup runs when any VIF port has shared power or more than one port
                    // lacks PD; otherwise every port is set up at once.
                    if (vifUsed && (VIF.Ports.Any(x => x.Value.Port_Source_Power_Type == VIF.PowerType.Shared)
                        || numNoPDPorts > 1))
                    {
                        for (int i = 1; i <= QMController.GetPortCount(); i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            await PortTestSetup(i, ct);
                        }
                    }
                    else
                    {
                        List<Task> init = new List<Task>();
                        for (int i = 1; i <= QMController.GetPortCount(); i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            init.Add(PortTestSetup(i, ct));
                        }
                        // If any setup task throws, Task.WhenAll rethrows once all of them have
                        // finished.
                        await Task.WhenAll(init);

                    }
                    
                    runTest = underTest.Any(x => x);
                    if (runTest)
                    {
						if (vifUsed)
						{
							CheckAllPaired();
							if (!vifPaired)
							{
								QDView.DisplayResults("Failure: Ports under test could not be paired with VIF ports.\n Attempting port pairing with dialog.\n Test is now Information Only", false, false, false);
								// Each pass resumes one index after where the last pass stopped
								// and opens the label dialog for the next unpaired port under
								// test. It repeats while pairing is incomplete and the last pass
								// added a pairing. Example: ports 1 and 3 under test: port 1 gets
								// paired (count 0 to 1), then port 3 (count 2), and the loop ends.
								// A dialog that adds nothing stops the loop and the test is
								// aborted.
								int numPaired = paired.Count;
								int i = -1;
								int oldNumPaired;
								do
								{
									oldNumPaired = numPaired;
									i++;
									for (; i < underTest.Length; i++)
									{
										if (underTest[i] && !paired.ContainsKey(i + 1))
										{
											await QDView.ShowPortLabelDialog(Convert.ToUInt16(i + 1));
											break;
										}
                                    }
									numPaired = paired.Count;
									CheckAllPaired();
								} while (!vifPaired && numPaired > oldNumPaired);
								if (!vifPaired)
								{
									QDView.DisplayErrorCode("Cannot pair all ports!  Test aborted.");
									throw new OperationCanceledException(ct);
								}
							}
						}
						// With shared power, each port under test is connected, given 500 ms,
						// mirrored and disconnected in turn, so only one is connected at a time.
						if (vifUsed && VIF.Ports.Any(x => x.Value.Port_Source_Power_Type == VIF.PowerType.Shared))
						{
							for (ushort z = 0; z < underTest.Length; z++)
							{
                                ct.ThrowIfCancellationRequested();
                                if (underTest[z])
								{
									ushort pNum = Convert.ToUInt16(z + 1);
									await QMController.SetPortConnect(pNum, 1);
									await Task.Delay(500);

									await QMController.MirrorSourceCapabilities(pNum);
									await QMController.SetPortConnect(pNum, 0);
								}
							}
						}
						else
						{
                            // Otherwise each QuadraMAX unit marked in useQuadraMAX mirrors its own
                            // ports, and all units run at once.
                            List<Task> mirrorCaps = new List<Task>();
                            for (ushort z = 0; z < useQuadraMAX.Length; z++ )
                            { 
                                ct.ThrowIfCancellationRequested();
                                if (useQuadraMAX[z])
                                    mirrorCaps.Add(MirrorCapabilities(z, ct));
                                
                           }
                            await Task.WhenAll(mirrorCaps);
                         }

                            // All ports are disconnected after mirroring, whichever branch ran.
                            await DisconnectAllPorts();
                    }
                    
                }
                catch (OperationCanceledException oce)
                {
                    // Rethrown so the caller sees the cancellation instead of a false result.
                    runTest = false;
                    throw oce;
                }
                catch (Exception e)
                {
                    QDView.DisplayException(e);
                }
                return runTest;
            }
        

            /// <summary>
            /// Unit qmNum owns the ports whose zero-based index divided by 4 equals qmNum; qmNum 1
            /// covers ports 5-8. Only ports under test with at least one source capability are
            /// mirrored, and they are mirrored concurrently.
            /// </summary>
            public static async Task MirrorCapabilities(ushort qmNum, CancellationToken ct)
            {
                int rem = 0;
                List<Task> mirrorSourceCaps = new List<Task>();
                foreach (QMPort p in AllPorts().Where(x => Math.DivRem(x.PortIndex -1, 4, out rem) == qmNum
                    && underTest[x.PortIndex -1] && testSourceCaps[x.PortIndex -1].Count > 0))
                {
                    ct.ThrowIfCancellationRequested();
                    mirrorSourceCaps.Add(MirrorPortForTestInit(p.PortIndex));

                }
                await Task.WhenAll(mirrorSourceCaps);
            }

            
        }
    }
}
