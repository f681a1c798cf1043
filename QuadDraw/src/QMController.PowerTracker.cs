/*
 * Tracks power use across groups of ports that the loaded VIF marks as sharing one power source,
 * and checks each power event against the group's budget and timing limits. Pair builds the Gang
 * records from the VIF. Start resets the verification state when asked, opens a power event log
 * and raises the controller flags for power data collection; Stop lowers those flags. Update takes
 * one PowerEvent at a time, updating port and gang power under TrackerLock and, when verifying,
 * latching each failure kind so it prints once. Verify stops tracking and folds the latched
 * results into one pass or fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using Newtonsoft.Json;
using QuadDraw;

namespace QuadDraw
{
    public static partial class QMController
    {
        /// <summary>
        /// All state is static, so there is one tracker for the whole program; Start and Stop do
        /// nothing until Pair has succeeded.
        /// </summary>
        public static class PowerTracker
        {
            /// <summary>
            /// Set only by a successful Pair; Start and Stop return false while it is false.
            /// </summary>
            private static bool pairedToVIF = false;
            /// <summary>
            /// The six resultFail flags latch a failure kind, so PrintFailure runs once per kind
            /// until CleanVerify clears them.
            /// </summary>
            private static bool resultFail1 = false;
            private static bool resultFail2 = false;
            private static bool resultFail3 = false;
            private static bool resultFail4 = false;
            private static bool resultFail5 = false;
            private static bool resultFail6 = false;
            /// <summary>
            /// Per-port start time of the capability-mismatch timer, indexed by port number minus
            /// one; null means no timer runs. CleanVerify sizes it from _Ports.
            /// </summary>
            private static QuadraMAX.TimeStamp[] resultTime0 = null;
            /// <summary>
            /// Per-port flag set once a mismatch timer has run past the allowed time; it stays set
            /// until a new timer starts or the port disconnects.
            /// </summary>
            private static bool[] timeElapsed = new bool[1];
            public static bool verified = false;
            /// <summary>
            /// Number of the power event log made by Start, shown in failure messages; CleanVerify
            /// sets it to -1.
            /// </summary>
            public static int Index = 0;
            public static int EventIndex = 0;
            private static object TrackerLock = new object();
            /// <summary>
            /// Step numbers handed to PrintFailure, picked by position for each failure kind.
            /// </summary>
            private static List<int> failSteps = new List<int>();
            private static bool[] lastReqMismatch = new bool[1];

            /* Approximate Port Power Mapping */
            public static List<Gang> Gangs = new List<Gang>();
            /// <summary>
            /// One power-sharing group: TotalPower is the group budget from VIF.Gangs, and
            /// AvailablePower is what remains after each port's share, where a port always counts
            /// as at least 7500.
            /// </summary>
            public class Gang
            {
                public string Name;
                public int TotalPower;
                public int AvailablePower;
                public Dictionary<int, Port> Ports;

                /// <summary>
                /// Creating a Gang also adds it to PowerTracker.Gangs, so a caller checks for an
                /// existing gang of the same name first, as Pair does.
                /// </summary>
                public Gang(string name)
                {
                    Name = name;
                    TotalPower = VIF.Gangs[name][0];
                    AvailablePower = TotalPower;

                    PowerTracker.Gangs.Add(this);
                    Ports = new Dictionary<int, Port>();
                }
                /// <summary>
                /// Reserves 7500 from AvailablePower for each new port, the same floor Update
                /// charges; a port already present is ignored, so its reservation is never taken
                /// twice. Example: TotalPower 45000 with three ports leaves 22500.
                /// </summary>
                public void AddPort(int portNum)
                {
                    if (Ports.Keys.Contains(portNum)) return;

                    Ports.Add(portNum, new Port(portNum));
                    AvailablePower -= 7500;
                }
                /// <summary>
                /// Last known power of one port and whether its last request flagged a capability
                /// mismatch.
                /// </summary>
                public class Port
                {
                    public int Power;
                    public bool CapMismatch;
                    public int PortNum;

                    public Port(int portNum)
                    {
                        PortNum = portNum;
                        Power = 0;
                        CapMismatch = false;
                    }
                }
            }
            public enum Check
            {
                PD_7_5_W,
                PD_PDP_3s,
                PD_OverPowerBudget,
                TypeC_1_5_A_Current,
                TypeC_3A_Current_1s,
                TypeC_OverPowerBudget,
                Assured_PDP_2s,
            }
            /// <summary>
            /// Records each VIF port of shared power type that has a paired QuadraMAX port in the
            /// gang named by its VIF entry, creating gangs as needed. Existing gangs are kept and
            /// ports already recorded are skipped. Returns false, with nothing paired, when no VIF
            /// is loaded.
            /// </summary>
            public static bool Pair()
            {
                pairedToVIF = false;
                if (QMController.VIF.Loaded)
                {
                    /* Get VIF Ports in Shared Ganging Mode */
                    foreach (KeyValuePair<string,VIF.Port> kvp in QMController.VIF.Ports.Where(x => x.Value.Port_Source_Power_Type == VIF.PowerType.Shared && x.Value.PairedQMPort != null))
                    {
                        /* Setup to Add Ports to Ganging Record */
                        string gang_name = QMController.VIF.Ports[kvp.Key].Port_Source_Power_Gang;
                        QuadraMAX.QMPort port = QMController.VIF.Ports[kvp.Key].PairedQMPort;                        
                        if (port == null) return false;

                        Gang portGang;
                        if (!Gangs.Any(x => x.Name == gang_name)) // gang doesn't already exist
                        {
                            portGang = new Gang(gang_name); // create a new gang
                        }
                        else
                        {
                            portGang = PowerTracker.Gangs.FirstOrDefault(x => x.Name == gang_name); // find the existing gang
                        }

                        portGang.AddPort(port.PortIndex);
                    }

                    pairedToVIF = true;
                }                
                return pairedToVIF;
            }

            /// <summary>
            /// Give the PDO tracker a clean start
            /// </summary>
            public static void Clean()
            {
                // CleanVerify runs before the gangs are dropped; until Pair runs again, Update
                // finds no gang and returns false.
                CleanVerify();
                Gangs.Clear();
            }
            /// <summary>
            /// Resets verification for a new run: clears all six failure latches and the step list,
            /// and sizes the per-port timer arrays from the current _Ports count, so it has to run
            /// before Update verifies any event.
            /// </summary>
            public static void CleanVerify()
            {
                resultFail3 = resultFail2 = resultFail1 = false;
                resultFail6 = resultFail5 = resultFail4 = false;
                resultTime0 = new QuadraMAX.TimeStamp[QMController._Ports.Count];
                timeElapsed = new bool[QMController._Ports.Count];
                lastReqMismatch = new bool[QMController._Ports.Count];
                verified = false;
                Index = -1;
                failSteps.Clear();
            }

            /// <summary>
            /// Enable PDO monitor - Starts async task (LogPowerTrackerTask) to capture data
            /// </summary>
            /// <param name="ct">Cancellation Token</param>
            /// <param name="verify">Enable verification or not</param>
            /// <param name="step">Step to be verified by power tracker</param>
            /// <param name="verifications">This allows for multiple values to be captured in the powerevent log</param>
            /// <returns></returns>
            public static bool Start(CancellationToken ct = default, bool verify = false, string step = "", List<int> verifications = null)
            {
                if (!pairedToVIF) return false;

                if (verify) CleanVerify();
                // When no list is given, the previous step list is kept. An empty list leaves
                // failSteps empty, and the first failure print will then throw. The steps are
                // copied, as CleanVerify empties failSteps and the caller may give its list again.
                if (verifications != null && verifications.Count > 0) failSteps = new List<int>(verifications);
                // A result of -1 leaves EventIndex as it was; only a new log restarts it at zero.
                Index = Logger.CreatePowerEventLog(step);
                if (Index != -1) EventIndex = 0;                
                
                // Shared-capability checking follows the verify argument, while data collection is
                // switched on in every case before LogPowerTrackerTask is called with the token.
                QMController.CheckSharedCaps = verify;
                QMController.CollectPowerData = true;
                QMController.LogPowerTrackerTask(ct);
                
                return true;
            }

            /// <summary>
            /// Stop PDO monitor.
            /// </summary>
            /// <returns></returns>
            public static bool Stop()
            {
                if (!pairedToVIF) return false;
                
                QMController.CheckSharedCaps = false;
                QMController.CollectPowerData = false;
                return true;
            }       
            /// <summary>
            /// Stops tracking and returns true only if none of the first three failure latches is
            /// set; verified becomes true whether the run passed or not.
            /// </summary>
            public static bool Verify()
            {
                bool Verified = true;
                Stop();

                Verified = !resultFail1 && !resultFail2 && !resultFail3;
                verified = true;
                return Verified;
            }
            /// <summary>
            /// Applies one power event to its port and gang under TrackerLock and, when verify is
            /// true, checks minimum power, the gang budget and how long a capability mismatch
            /// lasts. Returns false without change when the event's port has no paired VIF entry or
            /// no gang; otherwise returns true and marks the event Verified. pe.PortNumber is
            /// one-based, since the timer arrays use it minus one.
            /// </summary>
            public static bool Update(PowerEvent pe, bool verify = true)
            {
                bool retVal = true;
                KeyValuePair<string, VIF.Port> kvp;
                Gang AssociatedGang;
                int oldPower, oldGangPower, maxGangPower;
                bool oldCapMismatch;
                int maxPDO;
                double mismatchTimeDelta;

                lock(TrackerLock)
                {
                    kvp = QMController.VIF.Ports.FirstOrDefault(x => x.Value != null && x.Value.PairedQMPort != null && x.Value.PairedQMPort.PortIndex == pe.PortNumber);
                    VIF.Port vif = kvp.Value;

                    AssociatedGang = vif == null ? null : Gangs.Find(x => x.Name == vif.Port_Source_Power_Gang);
                    // Ports[pe.PortNumber] relies on Pair having added this port to the gang.
                    oldPower = (AssociatedGang == null) ? -1 : AssociatedGang.Ports[pe.PortNumber].Power;
                    oldGangPower = (AssociatedGang == null) ? -1 : AssociatedGang.AvailablePower;
                    maxGangPower = (AssociatedGang == null) ? -1 : AssociatedGang.TotalPower;
                    oldCapMismatch = (AssociatedGang == null) ? false : AssociatedGang.Ports[pe.PortNumber].CapMismatch;

                    if (vif == null || AssociatedGang == null || oldPower == -1 || oldGangPower == -1 || maxGangPower == -1) return false;

                    bool contractEstablished = (QMController.GetPort(pe.PortNumber).ContractEstablished);
                    // Allowed power per port: the VIF PDP once a contract exists, otherwise at
                    // least 30000. Example: PDP 15000 gives 15000 with a contract and 30000
                    // without.
                    maxPDO = (contractEstablished) ? vif.PDP : Math.Max(vif.PDP, 30000);
                    mismatchTimeDelta = 0;
                    bool inCheckedCapMismatch = false;
                    // How long a capability mismatch may last: 2.0 for assured-power ports, else
                    // 3.0 with a contract and 1.0 without; the failure branch below picks its step
                    // by this value.
                    if (vif.Port_Source_Power_Type == VIF.PowerType.Assured) mismatchTimeDelta = 2.0;
                    else
                    {
                        if (contractEstablished) mismatchTimeDelta = 3.0;
                        else mismatchTimeDelta = 1.0;
                    }

                    // RDO events leave the port's recorded power as it is and only set CapMismatch
                    // below.
                    if (pe.PowerType != PowerEventType.RDO) AssociatedGang.Ports[pe.PortNumber].Power = pe.Power;
                    // Old and new power both count as at least 7500, matching the reservation in
                    // AddPort. Example: a port going from 0 to 15000 takes 15000 - 7500 = 7500
                    // more from the gang; going back to 0 returns that 7500.
                    AssociatedGang.AvailablePower += (Math.Max(oldPower, 7500) - Math.Max(AssociatedGang.Ports[pe.PortNumber].Power, 7500));
                    // A disconnect or an Rp-only event ends any capability mismatch on the port.
                    if (AssociatedGang.Ports[pe.PortNumber].CapMismatch && (pe.PowerType == PowerEventType.Disconnect || pe.PowerType == PowerEventType.RpOnly)) AssociatedGang.Ports[pe.PortNumber].CapMismatch = false;
                    if (pe.PowerType == PowerEventType.RDO)
                    {
                        AssociatedGang.Ports[pe.PortNumber].CapMismatch = pe.CapMismatch;
                    }

                    if (verify)
                    {
                        // Source capabilities under 7500 fail the first check and are reported
                        // with the first step number.
                        if (pe.PowerType == PowerEventType.SourceCaps && pe.Power < 7500)
                        {
                            if (!resultFail1)
                            {
                                QMController.PrintFailure(8, 0, failSteps[0], 0, 0, 0, null, null, false, "Power Tracker #" + Index.ToString() + ", Line Item: " + pe.Index.ToString() + "\n");
                                resultFail1 = true;
                            }
                            pe.Fail1 = true;
                        }
                        // An Rp-only event under 7500 is the fourth kind, reported with the fourth
                        // step when more than three steps were given, else with the first.
                        if (pe.PowerType == PowerEventType.RpOnly && pe.Power < 7500)
                        {
                            if (!resultFail4)
                            {
                                QMController.PrintFailure(8, 0, ((failSteps.Count > 3) ? failSteps[3] : failSteps[0]), 0, 0, 0, null, null, false, "Power Tracker #" + Index.ToString() + ", Line Item: " + pe.Index.ToString() + "\n");
                                resultFail4 = true;
                            }
                            pe.Fail1 = true;
                        }
                        // Over budget means the gang is overdrawn or the port exceeds maxPDO. Only
                        // Rp-only and source-capability events print, each once, yet any event
                        // type sets Fail3.
                        if (AssociatedGang.AvailablePower < 0 || AssociatedGang.Ports[pe.PortNumber].Power > maxPDO)
                        {
                            if (!resultFail6 && pe.PowerType == PowerEventType.RpOnly)
                            {
                                QMController.PrintFailure(8, 0, ((failSteps.Count > 3) ? failSteps[5] : failSteps[2]), 0, 0, 0, null, null, false, "Power Tracker #" + Index.ToString() + ", Line Item: " + pe.Index.ToString() + "\n");
                                resultFail6 = true;
                            }
                            else if (!resultFail3 && pe.PowerType == PowerEventType.SourceCaps)
                            {
                                QMController.PrintFailure(8, 0, failSteps[2], 0, 0, 0, null, null, false, "Power Tracker #" + Index.ToString() + ", Line Item: " + pe.Index.ToString() + "\n");
                                resultFail3 = true;
                            }
                            pe.Fail3 = true;
                        }

                        // The mismatch timer restarts from this event when the mismatch is new, or
                        // when it persists while the gang has just regained power.
                        if (oldGangPower < AssociatedGang.AvailablePower && AssociatedGang.Ports[pe.PortNumber].CapMismatch || 
                            !oldCapMismatch && AssociatedGang.Ports[pe.PortNumber].CapMismatch)
                        {
                            resultTime0[pe.PortNumber - 1] = new QuadraMAX.TimeStamp(pe.TimeStamp);
                            timeElapsed[pe.PortNumber - 1] = false;
                        }
                        // A disconnect stops the timer.
                        if (resultTime0[pe.PortNumber - 1] != null && pe.PowerType == PowerEventType.Disconnect)
                        {
                            timeElapsed[pe.PortNumber - 1] = false;
                            resultTime0[pe.PortNumber - 1] = null;
                        }
                        if (resultTime0[pe.PortNumber - 1] != null && !timeElapsed[pe.PortNumber - 1])
                        {
                            // Example: a timer started at 10.0 and an event at 13.2 with a limit
                            // of 3.0 give 3.2 >= 3.0, so the port is marked elapsed.
                            if (pe.TimeStamp.ToDouble() - resultTime0[pe.PortNumber-1].ToDouble() >= mismatchTimeDelta) timeElapsed[pe.PortNumber - 1] = true;
                        }                       
                        if (timeElapsed[pe.PortNumber - 1])
                        {
                            // A late mismatch fails only if the gang had power left before this
                            // event and the port was not already at maxPDO. The 3.0 limit prints
                            // with the second step and the 1.0 limit with the fifth or second; the
                            // 2.0 limit prints nothing, but every case sets Fail2.
                            if (oldGangPower > 0 && oldPower != maxPDO)
                            {
                                
                                if (!resultFail2 && mismatchTimeDelta == 3.0)
                                {
                                    QMController.PrintFailure(8, 0, ((failSteps.Count > 3) ? failSteps[1] : failSteps[1]), 0, 0, 0, null, null, false, "Power Tracker #" + Index.ToString() + ", Line Item: " + pe.Index.ToString() + "\n");
                                    resultFail2 = true;
                                }
                                else if (!resultFail5 && mismatchTimeDelta == 1.0)
                                {
                                    QMController.PrintFailure(8, 0, ((failSteps.Count > 3) ? failSteps[4] : failSteps[1]), 0, 0, 0, null, null, false, "Power Tracker #" + Index.ToString() + ", Line Item: " + pe.Index.ToString() + "\n");
                                    resultFail5 = true;
                                }
                                pe.Fail2 = true;
                            }
                        }
                    }

                    pe.Verified = true;
                }

                return retVal;
            }
        }
    }
}
