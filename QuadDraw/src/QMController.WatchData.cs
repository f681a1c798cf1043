/*
 * Collects ADC watch readings per port for each numbered data session, tracks which responses from
 * each QM have arrived, and writes a finished session to JSON files. AddData places a response's
 * points into per-port lists at a position worked out from the sizes of earlier responses, smooths
 * the lists, then marks the response on the matching QMTransfer. The response that completes the
 * transfer starts LogWatchData on the thread pool. LogWatchData can wait for Verified, writes one
 * file per QM with four port arrays, then removes the session from _WatchRequests and
 * _QMTransfers. One static lock, shared by all instances, serializes data insertion and completion
 * checks.
 */
using Newtonsoft.Json;
using static QuadDraw.QuadraMAX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Timers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;

namespace QuadDraw
{
    public static partial class QMController
    {

        #region Classes
        /// <summary>
        /// Individual class for a single watch data session to populate from ADC readings.
        /// </summary>
        public class WatchDataInstance
        {

            /// <summary>
            /// Static, so this one lock serializes AddData across every session, not just this
            /// instance.
            /// </summary>
            private static object AddWatchDataLock = new object();


            private ushort dataNum;
            private QMTransfer wTransferInfo;
            /// <summary>
            /// Keyed by zero-based port index (PortIndex - 1); each list holds that port's points
            /// in response order.
            /// </summary>
            private Dictionary<ushort, List<PointData>> portPoints;
            /// <summary>
            /// Keyed by QM number. Entry rNum - 1 holds how many points response rNum carried, or 0
            /// for a response not yet seen; summing earlier entries gives where a response's points
            /// go.
            /// </summary>
            private Dictionary<ushort, List<Int32>> qmsResponded_Info;
            
            /// <summary>
            /// Zero means not yet set; the first AddData call with a non-zero interval fixes the
            /// value for the session.
            /// </summary>
            private ushort us_between_points = 0;
            private string cableResistance = "";
            /// <summary>
            /// Polled by LogWatchData when a test was running at AddData time; logging waits until
            /// this is set true.
            /// </summary>
            public bool Verified { get; set; }



            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="_dataNum">The data number representing this session</param>
            public WatchDataInstance(ushort _dataNum)
            {
                dataNum = _dataNum;
                Verified = false;
            }
            
            /// <summary>
            /// The QMTransfer instance of which this instance is a child.
            /// </summary>
            public QMTransfer Transfer
            {
                get
                {
                    // Looked up by dataNum and cached only once found; a null result is looked up
                    // again on the next access.
                    if (wTransferInfo == null)
                        wTransferInfo = QMController._QMTransfers.Find(y => y.dataNum == dataNum);
                    return wTransferInfo;
                }
            }

            /// <summary>
            /// The time between each data point read for this session.
            /// </summary>
            public ushort TimeBetween
            {
                get { return us_between_points; }
            }

            /// <summary>
            /// The entire cable resistance string to process when logging data for this instance (only used for advert ping-pong test logging)
            /// </summary>
            public string CableResistance
            {
                get
                { return cableResistance; }
                set
                { cableResistance = value; }
            }



            /// <summary>
            /// Adds watch data points read in for a current session given by dataNum.
            /// </summary>
            /// <param name="qmNum">The number of the current QM supplying data.</param>
            /// <param name="rNum">The response number read in by the supplying QM.</param>
            /// <param name="wData">The data collected: up to 4 possible readings.</param>
            /// <param name="usBetween">The time in microseconds between each data reading.</param>
            /// <param name="captureData">A check to determine what data to capture, indexed by bitmasks</param>
            public void AddData(ushort qmNum, ushort rNum, ADCPoint[] wData, ushort usBetween, byte captureData)
            {

                // Sampled on entry; decides whether the log task started below waits for Verified.
                bool waitForVerify = false;

                if (TestRunning)
                    waitForVerify = true;

                lock(AddWatchDataLock)
                {
                    Int32 dataIndex;
                    ushort pQMIndex;

                    if (portPoints == null)
                        portPoints = new Dictionary<ushort, List<PointData>>();
                    if (qmsResponded_Info == null)
                        qmsResponded_Info = new Dictionary<ushort, List<Int32>>();

                    if (us_between_points == 0)
                        us_between_points = usBetween;



                    if (!qmsResponded_Info.ContainsKey(qmNum))
                    {
                        qmsResponded_Info.Add(qmNum, new List<Int32>());
                    }

                    // Pads with zeros so responses can arrive out of order; rNum is 1-based.
                    while (qmsResponded_Info[qmNum].Count < rNum)
                        qmsResponded_Info[qmNum].Add(0);

                    qmsResponded_Info[qmNum][rNum - 1] = wData.Length;

                    foreach (QMPort port in _Ports)
                    {
                        // Four ports per QM: PortIndex 1–4 belong to QM 0, 5–8 to QM 1, and so on.
                        // For example, PortIndex 6 gives floor(5 / 4) = 1.
                        if (Convert.ToUInt16(Math.Floor((decimal)(port.PortIndex - 1) / 4)) == qmNum)
                        {
                            if (!portPoints.ContainsKey((ushort)(port.PortIndex - 1)))
                                portPoints[(ushort)(port.PortIndex - 1)] = new List<PointData>();

                            pQMIndex =  Convert.ToUInt16((port.PortIndex - 1) % 4);
                            // The insert position is the total size of earlier responses from this
                            // QM. Example with 10 points per response: if response 2 arrives
                            // first, counts are [0,10] and it goes at 0. When response 1 then
                            // arrives, counts are [10,10] and the sum of zero entries is 0, so its
                            // points go ahead of response 2's.
                            dataIndex = qmsResponded_Info[qmNum].Take(rNum - 1).Sum();

                            bool use_current = false;
                            // Bit 0x10 of captureData asks for current as well as voltage
                            // readings.
                            if ((captureData & 0x10) == 0x10 && pQMIndex + 1 > 0 && pQMIndex + 1 < 5)
                                use_current = true;

                            // Bits 0–3 of captureData select the QM's four ports: pQMIndex 0 → 1,
                            // 1 → 2, 2 → 4, 3 → 8. A port whose bit is clear keeps the empty list
                            // created above.
                            ushort portBit = (ushort)Math.Pow(2, pQMIndex);
                            if ((captureData & portBit) == portBit)
                            {
                                // Each ADCPoint supplies this port's reading at index pQMIndex + 1
                                // and, when current is captured, its current at pQMIndex + 5.
                                // dataIndex advances with each insert, so the response's points
                                // stay contiguous and in order.
                                Array.ForEach(wData, x => portPoints[(ushort)(port.PortIndex - 1)].Insert(dataIndex++, use_current ? new PointData(x[(ushort)(pQMIndex + 1)], x[(ushort)(pQMIndex + 5)]) : new PointData(x[(ushort)(pQMIndex + 1)])));

                                // The whole port list is passed to SmoothData after every
                                // response, not just the newly inserted points.
                                SmoothData(portPoints[(ushort)(port.PortIndex - 1)], Smoother.MovingArray5);
                            }
                        }
                    }
                }
                

                // Transfer is updated under the data lock, so only the response that completes it
                // sees it complete; two last responses at once, or a repeated one, start no
                // second log.
                if (Transfer != null)
                lock (AddWatchDataLock)
                {
                    bool wasCompleted = Transfer.Completed;
                    Transfer.AddResponse(qmNum, rNum);

                    // Logging runs on the thread pool under cancelBulkData's token and is not
                    // awaited, so AddData returns without waiting for the file output.
                    if (!wasCompleted && Transfer.Completed)
                        Task.Run(async () => await LogWatchData(cancelBulkData.Token, waitForVerify), cancelBulkData.Token).ConfigureAwait(false);
                        
                }
            }

            /// <summary>
            /// Retrieves the data read for a port indexed by pNum in this session.
            /// </summary>
            /// <param name="pNum">The port number for which to retrieve data for.</param>
            /// <returns>The data points read for the port, or null if the session is not complete.</returns>
            public List<PointData> GetPortData(ushort pNum)
            {
                // Data is withheld until every response of the transfer is recorded, so callers
                // get no partly filled list.
                if (portPoints != null && portPoints.ContainsKey(pNum) && Transfer != null && Transfer.Completed)
                    return portPoints[pNum];
                else
                    return null;
            }

            /// <summary>
            /// Writes the session to one JSON file per QM, taking ports in AllPorts order, then
            /// removes the session from the shared collections. Cancellation ends it quietly and
            /// leaves both entries in place.
            /// </summary>
            public async Task LogWatchData(CancellationToken ct, bool waitForVerify = false)
            {
                StreamWriter file = null;
                try
                {
                    if (waitForVerify)
                    {
                        int timeout = 0;
                        // Polls every 100 ms with no upper bound; only Verified becoming true or
                        // cancellation ends the wait.
                        while (!Verified)
                        {
                            if (ct.IsCancellationRequested)
                                ct.ThrowIfCancellationRequested();

                            timeout++;
                            await Task.Delay(100);
                        }
                    }


                    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                    // Holds one comma-separated entry per port, in the same order as AllPorts;
                    // cr_index tracks the position.
                    string[] cable_resistance = cableResistance.Split(',');
                    int cr_index = -1;
                    double portCableResistance = Double.NaN;

                    foreach (QMPort p in AllPorts())
                    {
                        if (ct.IsCancellationRequested)
                            ct.ThrowIfCancellationRequested();

                        cr_index++;
                        // Entries are divided by 1000, so "150" becomes 0.15; a missing or empty
                        // entry gives 0, which leaves values uncorrected.
                        portCableResistance = cable_resistance.Length > cr_index && cable_resistance[cr_index] != "" ? Convert.ToDouble(cable_resistance[cr_index]) / 1000 : 0;

                        ushort pqIndex = (ushort)((p.PortIndex - 1) % 4);
                        int i = 0;
                        // The first port of each QM opens that QM's file; the next three ports
                        // append to it.
                        if (pqIndex == 0)
                        {
                            ushort qNum = (ushort)Math.Floor((decimal)((p.PortIndex - 1) / 4));
                            // The name is the result directory, dataNum, "_", the master
                            // description if this QM registered as master or "Triggered"
                            // otherwise, the transfer's portIndex, "_", and the QM number.
                            // Example: dataNum 7, non-master QM 1, portIndex 3 gives
                            // 7_Triggered3_1.json.
                            string logName = Logger.SourceResultDir() + Transfer.dataNum.ToString() + "_" + (Transfer.masterQM == qNum ? Transfer.masterdescription : "Triggered") + Transfer.portIndex.ToString() + "_" + qNum.ToString() + ".json";
                            file = new StreamWriter(logName);
                            file.WriteLine("{\"points_between\":" + us_between_points.ToString() + ",");
                            // num_points takes the first port's count, so it describes the other
                            // ports only when they hold the same number of points.
                            file.Write("\"num_points\":" + portPoints[(ushort)(p.PortIndex - 1)].Count.ToString());
                        }

                        // Ends the previous key, so every port array is preceded by a comma.
                        file.WriteLine(",");

                        file.Write("\"port" + (pqIndex + 1).ToString() + "\":[");
                        i = 0;
                        string point = "";
                        foreach (PointData pd in portPoints[(ushort)(p.PortIndex - 1)] ?? new List<PointData>())
                        {
                            if (ct.IsCancellationRequested)
                                ct.ThrowIfCancellationRequested();

                            // Points after the first start with a comma. The string is reset here,
                            // so the first point starts from the empty string set above.
                            if (i > 0)
                                point = ",";

                            point += "[" + pd.OGVal.ToString("F3") + ",";


                            // Value is read with .Value, so it must be set by now; the constructor
                            // leaves it null. Current times cable resistance is added: Value 5.0,
                            // IValue 2.0 and entry "100" give 5.0 + 0.1 × 2.0 = 5.200.
                            point += (pd.Value.Value + portCableResistance * (pd.IValue ?? 0)).ToString("F3") + ",";

                            // Warning wins when both flags are set; an empty string means neither.
                            if (pd.IsWarning)
                            {
                                point += "\"warning\"";
                            }
                            else if (pd.IsFailure)
                            {
                                point += "\"fail\"";
                            }
                            else
                                point += "\"\"";

                            // Current and its flag are appended only for points that carry
                            // current, so each array has three or five elements.
                            if(pd.IValue.HasValue)
                            {
                                point += "," + pd.IValue.Value.ToString("F3") + ",";
                                point += pd.IsIWarning ? "\"warning\"" : pd.IsIFailure ? "\"fail\"" : "\"\"";
                            }

                            file.Write(point + "]");

                            i++;
                        }

                        file.Write("]");

                        // The fourth port of a QM closes the JSON object and releases the writer.
                        if (pqIndex == 3)
                        {
                            if (ct.IsCancellationRequested)
                                ct.ThrowIfCancellationRequested();

                            file.WriteLine("}");
                            file.Flush();
                            file.Dispose();
                        }

                    }

                    WatchDataInstance dummyInstance;
                    // Removal happens only after all files are written; a cancelled run skips it,
                    // so the session stays registered.
                    bool wasRemoved = QMController._WatchRequests.TryRemove(dataNum, out dummyInstance);



                    if (_QMTransfers.FirstOrDefault(x => x.dataNum == dataNum) != null)
                    {
                        _QMTransfers.Remove(_QMTransfers.First(x => x.dataNum == dataNum));
                    }

                }
                catch (OperationCanceledException)
                {

                }
                finally
                {
                    // Covers a writer left open by cancellation or an exception; disposing one
                    // already closed at the fourth port does no harm.
                    if (file != null)
                        file.Dispose();
                }
            }
        }

        /// <summary>
        /// Tracks one flag per expected response from each QM for a data session, plus which QM
        /// started it as master; Completed turns true once every flag is set.
        /// </summary>
        public class QMTransfer
        {
            public ushort dataNum;

            public ushort portIndex;

            public Requests bRequest;

            /// <summary>
            /// Per QM, flag rNum - 1 is set when response rNum arrives.
            /// </summary>
            public Dictionary<ushort, List<bool>> responsesReceived = new Dictionary<ushort, List<bool>>();

            /// <summary>
            /// When true, Completed reports true without checking the flags.
            /// </summary>
            public bool completed = false;

            public string masterdescription = "";
            public ushort masterQM = 0;
            private bool masterIsRegistered = false;

            /// <summary>
            /// A non-triggered caller is the master, so its QM and description are recorded. Every
            /// QM from AllQMs gets rNumAll unset flags: two QMs with rNumAll 3 need six responses
            /// before completion.
            /// </summary>
            public QMTransfer(ushort _dataNum, ushort q, ushort p, Requests bReq, ushort rNumAll, string ctDescription, bool isTriggered)
            {
                dataNum = _dataNum;
                portIndex = p;
                bRequest = bReq;

                if (!isTriggered)
                {
                    masterIsRegistered = true;
                    masterQM = q;
                    masterdescription = ctDescription;
                }

                foreach (QuadraMAX qm in AllQMs())
                {
                    responsesReceived.Add(qm.QMIndex, new List<bool>(rNumAll));

                    for (int i = 0; i < rNumAll; i++)
                        responsesReceived[qm.QMIndex].Add(false);
                }
            }

            /// <summary>
            /// Merges another QM's announcement of the same session. The port index is replaced
            /// only while it is above 12, the request only while it is zero, and a second master
            /// throws. A QM missing from the table gets rNumAll unset flags; existing lists keep
            /// their length.
            /// </summary>
            public void Update(ushort _dataNum, ushort q, ushort p, Requests bReq, ushort rNumAll, string ctDescription, bool isTriggered)
            {
                if (portIndex > 12)
                    portIndex = p;

                if (bRequest == 0)
                    bRequest = bReq;


                if (!isTriggered)
                {
                    if (masterIsRegistered)
                    {
                        throw new Exception("ERROR: Master QM response already received");
                    }

                    masterIsRegistered = true;
                    masterQM = q;
                    masterdescription = ctDescription;
                }

                if (!responsesReceived.ContainsKey(q))
                {
                    responsesReceived.Add(q, new List<bool>(rNumAll));
                    while (responsesReceived[q].Count < rNumAll)
                        responsesReceived[q].Add(false);
                }
            }

            public void AddResponse(ushort q, ushort rNum)
            {
                // Pads when rNum exceeds the list's length; the padded slots below rNum stay unset
                // and must also arrive before completion. A QM not in the table throws
                // KeyNotFoundException.
                while (responsesReceived[q].Count < rNum)
                    responsesReceived[q].Add(false);

                responsesReceived[q][rNum - 1] = true;
            }

            public bool Completed
            {
                get 
                {
                    // All over an empty dictionary is true, so a transfer with no QMs reads as
                    // complete.
                    if ((completed ? completed : responsesReceived.All(q => q.Value.All(x => x))) == true)
                        return true;
                    else
                        return false;
                }
            }



        }

        /// <summary>
        /// One sample. OGVal is the raw reading, Value starts null, and IValue is the optional
        /// current; separate flags mark warnings and failures for voltage and current.
        /// </summary>
        public class PointData
        {
            public PointData(double og, double? curr = null)
            {
                OGVal = og;
                Value = null;
                IValue = curr;
                IsFailure = false;
                IsWarning = false;
                IsIFailure = false;
                IsIWarning = false;
            }

            public double? Value { get; set; }
            public double? IValue { get; set; }
            public bool IsFailure { get; set; }
            public bool IsWarning { get; set; }
            public double OGVal { get; set; }
            public bool IsIFailure { get; set; }
            public bool IsIWarning { get; set; }

        }

        /// <summary>
        /// Groups ADC points under one timestamp, keeping the first point per QM index; later
        /// points from the same QM are ignored.
        /// </summary>
        public class AutoPoints
        {
            public Dictionary<ushort, ADCPoint> points;
            public TimeStamp time;

            public AutoPoints(TimeStamp _time)
            {
                time = _time;
                points = new Dictionary<ushort, ADCPoint>();
            }

            public void AddData(ADCPoint p)
            {
                if (!points.ContainsKey(p.Parent.QMIndex))
                    points[p.Parent.QMIndex] = p;
            }
        }

        public class PowerEvent
        {
            /// <summary>
            /// A new TimeStamp is built from _time rather than storing the argument. Each event
            /// takes the current PowerTracker.EventIndex and then advances it, so construction
            /// order fixes the index.
            /// </summary>
            public PowerEvent(PowerEventType _pe, ushort _port, Int32 _pdo, Int32 _power, TimeStamp _time, bool _cap = false)
            {
                powerType = _pe;
                portNum = _port;
                pdoNum = _pdo;
                time = new TimeStamp(_time);
                power = _power;
                verified = fail1 = fail2 = fail3 = false;
                index = PowerTracker.EventIndex;
                PowerTracker.EventIndex++;
                capMismatch = _cap;
            }


            private PowerEventType powerType;
            private TimeStamp time;
            private ushort portNum;
            private Int32 pdoNum;
            private Int32 power;
            private bool verified;
            private bool fail1;
            private bool fail2;
            private bool fail3;
            private Int32 index;
            private bool capMismatch;


            public PowerEventType PowerType { get { return powerType; } }
            public Int32 Power { get { return power; } }
            public ushort PortNumber { get { return portNum; } }
            public TimeStamp TimeStamp { get { return time; } }
            public Int32 PDONumber { get { return pdoNum; } }
            public bool Verified { get { return verified; } set { verified = value; } }
            public bool Fail1 { get { return fail1; } set { fail1 = value; } }
            public bool Fail2 { get { return fail2; } set { fail2 = value; } }
            public bool Fail3 { get { return fail3; } set { fail3 = value; } }
            public Int32 Index { get { return index; } set { index = value; } }
            public bool CapMismatch { get { return capMismatch; } }

            public override string ToString()
            {
                // PDO number appears only for contracts and requests, and CapMismatch only for
                // requests. RpOnly, not named in the chain, falls through to the last label.
                string ret = "\n" +
                    (powerType == PowerEventType.SourceCaps ? "Power Advert" :
                    powerType == PowerEventType.Contract ? "Power Contract" :
                    powerType == PowerEventType.Disconnect ? "Disconnect" :
                    powerType == PowerEventType.RDO ? "Power Request" :
                    "USB Default or Type-C Current Level");

                ret += "\nPort Number: " + PortNumber.ToString() + 
                    ((powerType == PowerEventType.Contract || powerType == PowerEventType.RDO) ? "\nPDO Number: " + PDONumber.ToString() : "") +
                    (powerType == PowerEventType.RDO ? "\nCapMismatch: " + CapMismatch.ToString() : "") + 
                    "\nPower: " + Power.ToString() +
                    "\nTimestamp: " + TimeStamp.ToString("hh:mm:ss.ms,us");

                return ret;
            }
        }



        #endregion

        #region Public Enums

        public enum PowerEventType
        {
            SourceCaps,
            Contract,
            RpOnly,
            Disconnect,
            RDO
        }

        /// <summary>
        /// MovingArray5 is the smoother AddData applies to every port list.
        /// </summary>
        public enum Smoother : byte
        {
            LowPass50,
            LowPass70,
            LowPass80,
            LowPass90,
            MovingArray5,
            MovingArray7,
            MovingArray9,
            MovingArray11
        }

        public enum WmiDeviceProperties
        {
            Caption,
            Description,
            Manufacturer,
            Name,
            CompatibleID,
            PNPDeviceID,
            DeviceID,
            ClassGUID,
            Availability
        }

        #endregion

        #region Private Enums

        /// <summary>
        /// Values run from i = 1 to x = 10, so casting an integer from 1 to 10 gives the matching
        /// numeral's name.
        /// </summary>
        private enum RomanNumeral
        {
            i = 1,
            ii,
            iii,
            iv,
            v,
            vi,
            vii,
            viii,
            ix,
            x
        }

        #endregion
    }
}
