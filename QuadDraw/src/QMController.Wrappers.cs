using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuadDraw
{
    public static partial class QMController
    {
        #region Command Keys

        /// <summary>
        /// General message indexes of the PD controller commands (free codes after
        /// QuadraMAX.LteCommands.SetPowerRole).
        /// </summary>
        public enum GenCmdType : ushort
        {
            PDCmdResume = 30,        // parameter 0 holds the PD controller, 1 lets it run again
            PDCmdEPCLoadCal = 31,    // parameter: cable test load in 10 mA units, 0 ends the calibration load
        }

        /// <summary>
        /// Security keys sent in the low nibble of a keyed request.
        /// </summary>
        public enum MessageKeys : byte
        {
            CableCal = 0b1101,
        }

        /// <summary>
        /// General message index of the development commands, whose parameter is a TestCommands value.
        /// </summary>
        public enum MessageType : ushort
        {
            DevelopmentTestCommands = 32,
        }

        /// <summary>
        /// Sink tests run by the instrument; the result comes back as a SINK_TEST_RESULTS packet.
        /// </summary>
        public enum TestCommands : ushort
        {
            SVDM_Compliance = 1,
            CableCurrentLimit = 2,
        }

        #endregion

        #region Device Commands

        /// <summary>
        ///  Maps a global port number (1-based, four per QuadraMAX) to its QuadraMAX and local port
        ///  and runs the command there. With no QuadraMAX for the port a search runs instead.
        /// </summary>
        private static async Task OnPort(ushort portNum, Func<QuadraMAX, ushort, Task> command, bool suppressExceptions = false)
        {
            QuadraMAX q = GetQMPortNum(portNum, out ushort qmPort);
            if (q == null)
                FindAllQuadraMAX();
            else
            {
                try
                {
                    await command(q, qmPort);
                }
                catch (Exception ex)
                {
                    if (suppressExceptions) return;
                    QDView.DisplayException(ex);
                    throw;
                }
            }
        }

        /// <summary>
        ///  Runs the command on the QuadraMAX with index qmNum, or on every listed QuadraMAX when
        ///  qmNum is null.
        /// </summary>
        private static async Task OnQM(ushort? qmNum, Func<QuadraMAX, Task> command)
        {
            QuadraMAX q = (qmNum != null) ? GetQuadraMAX((ushort)qmNum) : null;
            if (_QMs.Count == 0 || (qmNum != null && q == null))
                FindAllQuadraMAX();
            foreach (var qm in AllQMs().ToList())
            {
                if (qmNum == null || qm.Equals(q))
                {
                    try
                    {
                        await command(qm);
                    }
                    catch (Exception ex)
                    {
                        QDView.DisplayException(ex);
                        throw;
                    }
                }
            }
        }

        public static async Task<ushort> SetPortConnect(ushort portNum, ushort enabled, bool watch = false, byte pdoMask = 0)
        {
            ushort key = 0;
            await OnPort(portNum, (q, qmPort) => q.SetPortConnect(qmPort, enabled, pdoMask, Watch(watch), WatchBytes(q, portNum, watch, QuadraMAX.Requests.SetPortConnect, out key)));
            return key;
        }

        /// <summary>
        ///  Connects every port whose bit (PortIndex - 1) is set in portMask with one command per
        ///  QuadraMAX, all watched under one key.
        /// </summary>
        public static async Task<ushort> SetPortsConnect(ushort portMask)
        {
            ushort key = 0;
            byte[] watchBytes = null;
            await OnQM(null, q =>
            {
                ushort qmMask = (ushort)((portMask >> (4 * q.QMIndex)) & 0x0F);
                if (qmMask == 0) return Task.CompletedTask;
                // The first QuadraMAX with ports in the mask starts the capture (on its lowest
                // port); the others join it
                if (watchBytes == null)
                {
                    ushort firstPort = (ushort)(q.QMIndex * 4 + 1);
                    while ((qmMask & (1 << ((firstPort - 1) % 4))) == 0) firstPort++;
                    watchBytes = WatchBytes(q, firstPort, true, QuadraMAX.Requests.SendGeneralMessage, out key);
                }
                return q.SendGeneralMessage((ushort)QuadraMAX.GeneralMessages.TriggerPortConnect, qmMask, watchBytes);
            });
            return key;
        }

        public static async Task<ushort> SetLoad(ushort portNum, bool enable, ushort ld = 0, ushort hd = 0, byte toff = 0, bool softReset = false, QuadraMAX.SetLoadModes mode = QuadraMAX.SetLoadModes.CC, ushort trigLow = 0, ushort trigHigh = 0)
        {
            ushort key = 0;
            await OnPort(portNum, (q, qmPort) => q.SetLoad(qmPort, Watch(enable), ld, hd, toff, softReset, mode, WatchBytes(q, portNum, enable, QuadraMAX.Requests.SetLoad, out key), trigLow, trigHigh));
            return key;
        }

        public static async Task<ushort> EnableLoad(ushort portNum, bool VP = true)
        {
            ushort key = 0;
            await OnPort(portNum, (q, qmPort) => q.EnableLoad(qmPort, Watch(VP), WatchBytes(q, portNum, VP, QuadraMAX.Requests.EnableLoad, out key)));
            return key;
        }

        public static async Task<ushort> DisableLoad(ushort portNum, bool VP = true)
        {
            ushort key = 0;
            await OnPort(portNum, (q, qmPort) => q.DisableLoad(qmPort, Watch(VP), WatchBytes(q, portNum, VP, QuadraMAX.Requests.DisableLoad, out key)));
            return key;
        }

        public static async Task<ushort> SendHardReset(ushort portNum, bool watch)
        {
            ushort key = 0;
            await OnPort(portNum, (q, qmPort) => q.SendHardReset(qmPort, Watch(watch), WatchBytes(q, portNum, watch, QuadraMAX.Requests.SendHardReset, out key)));
            return key;
        }

        /// <summary>
        ///  Requests power from the source on the port. With waitForTransition it returns once the
        ///  source sent PS_RDY for the request, or after 1 s.
        /// </summary>
        public static async Task<ushort> RequestPower(ushort portNum, bool watch, int objPos, float opCurrent, float maxCurrent, bool useMask = false, float voltage = 0, bool waitForTransition = true, bool giveBack = false, float peak = 0, bool misMatch = false, bool suppressInvokeExceptions = false)
        {
            ushort key = 0;
            await OnPort(portNum, async (q, qmPort) =>
            {
                QuadraMAX.QMPort p = q.Ports[qmPort - 1];
                p.PS_RDY_Received = false;
                await q.RequestPower(qmPort, Watch(watch), (byte)peak, giveBack, misMatch, objPos, opCurrent, maxCurrent, voltage, WatchBytes(q, portNum, watch, QuadraMAX.Requests.RequestPower, out key), useMask);
                for (int t = 0; waitForTransition && !p.PS_RDY_Received && t < 1000; t += 10)
                    await Task.Delay(10);
            }, suppressInvokeExceptions);
            return key;
        }

        /// <summary>
        ///  Waits until the port has a contract and its voltage is within vSrcValid of voltage (or
        ///  of altVoltage when given), reading the port status every 100 ms for at most wait ms.
        /// </summary>
        public static async Task<bool> WaitForContract(QuadraMAX.QMPort p, float voltage, CancellationToken ct, int wait = 3500, float altVoltage = 0)
        {
            for (int t = 0; t < wait; t += 100)
            {
                ct.ThrowIfCancellationRequested();
                await GetPortStatus(p.PortIndex, true);
                if (p.Status.ContractExists && (SourceTests.VoltageRange(p.Status.Voltage, voltage) || (altVoltage > 0 && SourceTests.VoltageRange(p.Status.Voltage, altVoltage))))
                    return true;
                await Task.Delay(100, ct);
            }
            return false;
        }

        /// <summary>
        ///  Gives the port up to 3.5 s to settle into a contract; returns whether a partner is
        ///  attached (the contract itself is read from the port status).
        /// </summary>
        public static async Task<bool> WaitForContract(ushort portNum)
        {
            QuadraMAX.QMPort p = GetPort(portNum);
            if (p == null) return false;
            for (int t = 0; t < 3500; t += 100)
            {
                await GetPortStatus(portNum, true);
                if (p.Status.ContractExists) break;
                await Task.Delay(100);
            }
            return p.Status.AttachState != QuadraMAX.QMPort.AttachedCode.Nothing;
        }

        public static async Task GetPortStatus(ushort portNum, bool noDisplay = false, bool gettingInterrupt = false, bool pps = false)
        {
            await OnPort(portNum, (q, qmPort) => q.GetStatus(qmPort, noDisplay, gettingInterrupt, pps));
        }

        public static async Task GetPPSStatus(ushort portNum)
        {
            await GetPortStatus(portNum, false, false, true);
        }

        public static async Task GetSystemStatus()
        {
            await OnQM(null, q => q.GetStatus(0, false, false));
        }

        public static async Task GetSourceCapabilities(ushort portNum, bool isInterrupt = false)
        {
            await OnPort(portNum, (q, qmPort) => q.GetSourceCapabilities(qmPort, isInterrupt));
        }

        public static async Task GetCurrentPDO(ushort portNum, bool isInterrupt = false)
        {
            await OnPort(portNum, (q, qmPort) => q.GetCurrentPDO(qmPort, isInterrupt));
        }

        public static async Task GetDiscoverID(ushort portNum, byte sopType = 0)
        {
            await OnPort(portNum, (q, qmPort) => q.GetDiscoverID(qmPort, sopType));
        }

        public static async Task MirrorSourceCapabilities(ushort portNum, bool max = false)
        {
            await OnPort(portNum, (q, qmPort) => q.MirrorSourceCapabilities(qmPort, max));
        }

        public static async Task SetSinkCap(ushort portNum, ushort objPos, bool higherCap, float capVoltage, float maxCurrent)
        {
            await OnPort(portNum, (q, qmPort) => q.SetSinkCap(qmPort, objPos, higherCap, capVoltage, maxCurrent));
        }

        public static async Task SetTypeCConfig(ushort portNum, ushort config)
        {
            await OnPort(portNum, (q, qmPort) => q.SetTypeCConfig(qmPort, config));
        }

        public static async Task SetRawLoad(ushort portNum, ushort load, byte overrideKey)
        {
            await OnPort(portNum, (q, qmPort) => q.SetRawLoad(qmPort, load, overrideKey));
        }

        /// <summary>
        ///  Sends a general message to one QuadraMAX, or to all when qmNum is null; returns the
        ///  status of the last one.
        /// </summary>
        public static async Task<QuadraMAX.StatusCode> SendGeneralMessage(ushort? qmNum, ushort functionIndex, ushort functionParameter, byte[] triggerWatchDataParams = null)
        {
            var retStatus = QuadraMAX.StatusCode.FAIL;
            await OnQM(qmNum, async q => retStatus = await q.SendGeneralMessage(functionIndex, functionParameter, triggerWatchDataParams));
            return retStatus;
        }

        public static async Task Initialize(ushort? qmNum = null)
        {
            await OnQM(qmNum, q => q.Initialize());
        }

        public static async Task GetInfo(ushort? qmNum, bool displayResults = true)
        {
            await OnQM(qmNum, q => q.GetInfo(displayResults));
        }

        public static async Task IdentifyUnit(ushort? qmNum)
        {
            await OnQM(qmNum, q => q.IdentifyUnit());
        }

        public static async Task TestCable(ushort? qmNum, ushort testNum, bool calibration = false)
        {
            await OnQM(qmNum, q => q.TestCable(testNum, calibration));
        }

        /// <summary>
        ///  portNum is the controller's own port selection (0x0F for all), passed on unchanged.
        /// </summary>
        public static async Task UpdateCCG1Firmware(ushort? qmNum, ushort portNum, ushort state, byte key, byte[] firmware = null)
        {
            await OnQM(qmNum, q => q.UpdateCCG1Firmware(portNum, state, key, firmware));
        }

        #endregion

        #region Watch Data

        private static uint Watch(bool watch) => watch ? 1u : 0u;

        /// <summary>
        ///  Bytes 0-5 of a request that can start a watch-data capture. When watching, the next
        ///  DataNum becomes the capture's key: a WatchDataInstance and a QMTransfer (this QuadraMAX
        ///  as master, one response expected from every QuadraMAX) wait for its points.
        ///  Layout: [0..1] key, [2..3] prebuffer samples, [4] channels (0x1F: voltage and current of
        ///  ports 1-4; 0: no capture), [5] 0.
        /// </summary>
        private static byte[] WatchBytes(QuadraMAX q, ushort portNum, bool watch, QuadraMAX.Requests request, out ushort key)
        {
            key = 0;
            if (!watch) return new byte[6];
            lock (_QMTransfers)
            {
                ushort newKey = DataNum;
                DataNum++;
                _QMTransfers.RemoveAll(x => x.dataNum == newKey);
                _QMTransfers.Add(new QMTransfer(newKey, q.QMIndex, portNum, request, 1, request.ToString(), false));
                _WatchRequests[newKey] = new WatchDataInstance(newKey);
                key = newKey;
            }
            return new byte[] { (byte)key, (byte)(key >> 8), (byte)q.NumPrebufferSamples, (byte)(q.NumPrebufferSamples >> 8), 0x1F, 0 };
        }

        /// <summary>
        ///  Takes the points of one watch-data response. A capture no request here started (set up
        ///  through a general message) is collected and logged as a triggered one.
        /// </summary>
        public static void AddWatchData(ushort dataNum, ushort qmIndex, ushort rNum, QuadraMAX.ADCPoint[] points, ushort usBetween, byte flags)
        {
            WatchDataInstance w;
            // The response just parsed tells how many pieces this QuadraMAX sends for the capture
            QuadraMAX.QuadraMAXResponse response = GetQuadraMAX(qmIndex)?.LastResponse;
            ushort rCount = (response != null && response.IsWatch && response.DataNum == dataNum) ? Math.Max(response.RCount, rNum) : rNum;
            lock (_QMTransfers)
            {
                w = _WatchRequests.GetOrAdd(dataNum, k => new WatchDataInstance(k));
                QMTransfer t = _QMTransfers.Find(x => x.dataNum == dataNum);
                if (t == null)
                    _QMTransfers.Add(t = new QMTransfer(dataNum, qmIndex, 0, 0, rCount, "", true));
                if (!t.responsesReceived.ContainsKey(qmIndex))
                    t.Update(dataNum, qmIndex, 0, 0, rCount, "", true);
                while (t.responsesReceived[qmIndex].Count < rCount)
                    t.responsesReceived[qmIndex].Add(false);
            }
            w.AddData(qmIndex, rNum, points, usBetween, flags);
        }

        /// <summary>
        ///  True once every response of the capture has arrived.
        /// </summary>
        public static bool Ready(ushort key)
        {
            return _WatchRequests.TryGetValue(key, out WatchDataInstance w) && w.Transfer != null && w.Transfer.Completed;
        }

        /// <summary>
        ///  The captured points of a global port, empty until the capture is ready.
        /// </summary>
        public static IEnumerable<PointData> PortDataList(ushort key, ushort portNum)
        {
            if (Ready(key) && _WatchRequests.TryGetValue(key, out WatchDataInstance w))
                return w.GetPortData((ushort)(portNum - 1)) ?? new List<PointData>();
            return new List<PointData>();
        }

        public static ushort GetTimeBetween(ushort key)
        {
            return _WatchRequests.TryGetValue(key, out WatchDataInstance w) ? w.TimeBetween : (ushort)0;
        }

        /// <summary>
        ///  Marks the capture checked, so that while a test runs its graph may now be logged.
        /// </summary>
        public static void SetVerified(ushort key)
        {
            if (_WatchRequests.TryGetValue(key, out WatchDataInstance w))
                w.Verified = true;
        }

        #endregion
    }
}
