using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuadDraw
{
    /// <summary>
    /// Identity, lifecycle, queues and the small data types of one QuadraMAX unit. The byte layouts
    /// chosen here are the ones the instrument answers with (see the comment beside each parser).
    /// </summary>
    public partial class QuadraMAX
    {
        // A bulk read asks for up to 127000 bytes, so every packet buffer is that large.
        private const int BulkBufferSize = 127000;
        // Pipe timeout (ms) for the bulk IN pipe; the unit keeps sending ADC packets when idle.
        private const uint PipeTimeout = 1000;

        private byte[] rxBuffer;
        private byte[] watchData;
        private byte[] adcData;
        private int failToReadCount;
        private bool watchDataReceiving;
        private bool outOfOrderMessage;
        private uint watchDataNextDataIndex;
        private uint watchDataTotalBytes;

        private WinUsbCommunications _myWinUsbCommunications;
        private WinUsbCommunications.DeviceInfo _myQMInfo;

        private readonly object LastRequestLock = new object();
        private readonly object QueueLock = new object();
        private readonly object ticketLock = new object();
        private readonly object interruptTicketLock = new object();
        private ushort ticketNumber = 0;
        private ushort ticketService = 0;
        private List<QM_ControlTransfer> transferQueue;
        private List<QM_ControlTransfer> getInterruptQueue;

        private QuadraMAXResponse lastResponse;

        /// <summary>
        /// wLength of each request, equal to the buffer its caller passes (GetStatus, Calibrate,
        /// SendGeneralMessage and UpdatePDControllerFW take their length elsewhere).
        /// Watch bytes are 6 bytes; GetSourceCap is a 4-byte header plus 7 PDOs.
        /// </summary>
        private static readonly Dictionary<Requests, ushort> ReqLength = new Dictionary<Requests, ushort>()
        {
            [Requests.GetCurrentPDO] = 4, [Requests.GetCurrentRDO] = 4, [Requests.GetInfo] = 44,
            [Requests.MaintenanceMode] = 0, [Requests.SetRawLoad] = 0, [Requests.SetDroopDropMode] = 0,
            [Requests.TestCable] = 0, [Requests.IdentifyUnit] = 0, [Requests.GetDiscoverID] = 28,
            [Requests.UpdatePDControllerFW] = 0, [Requests.SetPortConnect] = 6, [Requests.GetSourceCap] = 32,
            [Requests.SendHardReset] = 6, [Requests.GetStatus] = 40, [Requests.RequestPower] = 11,
            [Requests.EnableLoad] = 6, [Requests.DisableLoad] = 6, [Requests.SetLoad] = 14,
            [Requests.Calibrate] = 0, [Requests.Initialize] = 64, [Requests.SetCalValues] = 64,
            [Requests.MirrorPortCaps] = 0, [Requests.SetSinkCap] = 4, [Requests.SetTypeCConfig] = 0,
            [Requests.SendGeneralMessage] = 0,
        };

        /// <summary>
        /// bmRequestType of each request: the reads are Receive (0xC0), all others Transmit (0x40).
        /// </summary>
        private static readonly Dictionary<Requests, RequestType> ReqType =
            Enum.GetValues(typeof(Requests)).Cast<Requests>().ToDictionary(r => r,
                r => (r == Requests.GetCurrentPDO || r == Requests.GetCurrentRDO || r == Requests.GetInfo ||
                      r == Requests.GetDiscoverID || r == Requests.GetSourceCap || r == Requests.GetStatus ||
                      r == Requests.Initialize) ? RequestType.Receive : RequestType.Transmit);

        /// <summary>
        /// Status the unit reports in a watch-data packet when its trigger timed out; the samples
        /// are still kept.
        /// </summary>
        public enum TriggerFlags : short
        {
            WATCHDATA_TIMEDOUT = 2,
        }

        /// <summary>
        /// General-message function indexes outside GeneralMessages (first unassigned code).
        /// </summary>
        public enum LteCommands
        {
            SetPowerRole = 29,
        }

        /// <summary>
        /// Creates the unit for a PnP id "USB\VID_2887&amp;PID_0061\serial", opens it and registers it
        /// and its four ports with QMController.
        /// </summary>
        public QuadraMAX(string pnpId)
        {
            PNPDeviceID = pnpId;
            serialNumber = pnpId.Split('\\').Last();
            rxBuffer = new byte[BulkBufferSize];
            watchData = new byte[BulkBufferSize];
            adcData = new byte[BulkBufferSize];
            lastResponseQueue = new List<QuadraMAXResponse>();
            requestQueue = new List<QuadraMAXRequest>();
            transferQueue = new List<QM_ControlTransfer>();
            getInterruptQueue = new List<QM_ControlTransfer>();
            AutoPoints = new List<ADCPoint>();
            adcLock = new ReaderWriterLockSlim();
            sysStatus = new SystemStatus();
            sysInfo = new SystemInfo(new byte[ReqLength[Requests.GetInfo]]);
            calValues = new CalibrationValues(this, new byte[ReqLength[Requests.Initialize]]);
            NumPrebufferSamples = 500;
            _myWinUsbCommunications = new WinUsbCommunications();
            _myQMInfo = new WinUsbCommunications.DeviceInfo();
            _winUsbHandle = new WinUsbCommunications.SafeWinUsbHandle();
            Ports = new QMPort[] { Port1 = new QMPort(this), Port2 = new QMPort(this), Port3 = new QMPort(this), Port4 = new QMPort(this) };

            Find();
            QMController.AddQM(this);
            if (QMController.AllQMs().Contains(this))
            {
                // QMIndex is assigned by AddQM; ports carry the global number 4*QMIndex+n.
                for (ushort n = 0; n < Ports.Length; n++)
                {
                    Ports[n].PortIndex = (ushort)(4 * QMIndex + n + 1);
                    QMController.AddPort(Ports[n]);
                }
            }
            else DisposeWindowsHandle();
        }

        public string Identifier { get { return PNPDeviceID; } }
        public string SerialNumber { get { return serialNumber; } }
        public ushort QMIndex { get; set; }
        public bool IsInitialized { get { return isInitialized; } }
        public bool NeedsCalibration { get { return needsCalibration; } set { needsCalibration = value; } }
        public SystemStatus SysStatus { get { return sysStatus; } }
        public SystemInfo SysInfo { get { return sysInfo; } set { sysInfo = value; } }
        public CalibrationValues CalValues { get { return calValues; } set { calValues = value; } }
        /// <summary>Samples the unit keeps before a watch trigger (sent in the watch bytes).</summary>
        public ushort NumPrebufferSamples { get; set; }
        public uint TokenCounter { get { return (uint)tokenCounter; } set { tokenCounter = (int)value; } }

        /// <summary>
        /// The last packet answered by the unit. Control-transfer replies to a registered request
        /// are queued for RequestResponse.
        /// </summary>
        public QuadraMAXResponse LastResponse
        {
            get { return lastResponse; }
            set
            {
                lock (LastRequestLock)
                {
                    lastResponse = value;
                    if (!value.IsWatch && requestQueue.Any(x => x.uniqueToken == value.Token))
                        lastResponseQueue.Add(value);
                }
            }
        }

        /// <summary>
        /// Opens the unit through WinUSB when it is not open yet.
        /// </summary>
        public bool Find()
        {
            if (!Ready)
            {
                _deviceHandle = _myWinUsbCommunications.GetDeviceHandle(@"\\?\usb#vid_2887&pid_0061#" + SerialNumber + "#" + DeviceInterfaceGuid);
                if (!_deviceHandle.IsInvalid)
                {
                    _winUsbHandle = new WinUsbCommunications.SafeWinUsbHandle();
                    Ready = _myWinUsbCommunications.InitializeDevice(_deviceHandle, ref _winUsbHandle, ref _myQMInfo, PipeTimeout);
                    if (!Ready) _myWinUsbCommunications.CloseDeviceHandle(_deviceHandle, _winUsbHandle);
                }
            }
            return Ready;
        }

        /// <summary>
        /// Closes the unit's handles and removes its ports; called when the unit is removed.
        /// </summary>
        public void DisposeWindowsHandle()
        {
            Ready = false;
            isInitialized = false;
            _myWinUsbCommunications.CloseDeviceHandle(_deviceHandle, _winUsbHandle);
            Clean(true);
            adcLock.Dispose();
        }

        /// <summary>
        /// Clears auto data and the ports' state; with removePorts the ports also leave QMController.
        /// </summary>
        public void Clean(bool removePorts)
        {
            adcLock.EnterWriteLock();
            try { AutoPoints.Clear(); }
            finally { adcLock.ExitWriteLock(); }
            foreach (QMPort p in Ports)
            {
                p.Clean();
                if (removePorts) QMController.RemovePort(p);
            }
        }

        /// <summary>
        /// Brings the host's view of the unit up to date after Initialize: its info, the system
        /// status and the status of each port.
        /// </summary>
        public async Task Connect()
        {
            await GetInfo(false);
            for (ushort i = 0; i <= Ports.Length; i++)
                await GetStatus(i, true, false);
        }

        /// <summary>
        /// True while an interrupt request waits in the queue or a port has not yet reported None.
        /// A port's mark does not hold back a next request that clears the marks when it is sent
        /// (Initialize, MaintenanceMode 0): queuing Initialize drops the queued interrupt requests,
        /// so the marks of those would otherwise hold it back for good.
        /// </summary>
        public bool InterruptExists()
        {
            lock (QueueLock)
                return interruptTicketNumber != interruptTicketService || Ports.Any(p => p.InterruptPending)
                    && transferQueue.Find(x => x.Ticket == ticketService)?.QMRequest.startTokenAtZero != true;
        }

        /// <summary>
        /// The reply matching a request, port and token, or a not-yet-full response.
        /// </summary>
        public QuadraMAXResponse RequestResponse(Requests request, ushort portNum, uint token)
        {
            lock (LastRequestLock)
            {
                QuadraMAXResponse r = lastResponseQueue.Find(x => x.Request == request && x.PortNum == (byte)portNum && x.Token == token);
                if (r == null)
                    return new QuadraMAXResponse(request, (byte)portNum, 0, 0, null, (int)StatusCode.QMREQUESTNOTFOUND, token, 0, false, 0, null, 0);
                lastResponseQueue.Remove(r);
                requestQueue.RemoveAll(x => x.uniqueToken == token);
                return r;
            }
        }

        /// <summary>
        /// Drops every pending request and reply and restarts token numbering at zero, as the unit
        /// does on MaintenanceMode mode 0 and on Initialize.
        /// </summary>
        public void ResetControlTransferMessageQueues()
        {
            lock (LastRequestLock)
            {
                requestQueue.Clear();
                lastResponseQueue.Clear();
                TokenCounter = 0;
                foreach (QMPort p in Ports) p.InterruptPending = false;
            }
        }

        /// <summary>
        /// Bits of an ADC packet: a port with pending events is marked and its status (which carries
        /// the next event) is asked on the interrupt queue; the system bit asks the system status.
        /// </summary>
        public void SetPortInterrupts(bool p1, bool p2, bool p3, bool p4, bool sys)
        {
            bool[] bits = { p1, p2, p3, p4 };
            for (ushort i = 0; i < bits.Length; i++)
            {
                if (bits[i] && !Ports[i].InterruptPending)
                {
                    Ports[i].InterruptPending = true;
                    _ = GetStatus((ushort)(i + 1), true, true);
                }
            }
            if (sys) _ = GetStatus(0, true, true);
        }

        /// <summary>
        /// Time of the unit. Wire form (10 bytes): [0..1] reserved, 0 (it is also the high byte of
        /// the test number in test results); [2..9] UInt64 microseconds since the unit's clock start.
        /// </summary>
        public class TimeStamp
        {
            private ulong us;

            public TimeStamp(byte[] ts)
            {
                us = (ts != null && ts.Length >= 10) ? BitConverter.ToUInt64(ts, 2) : 0;
            }
            public TimeStamp(TimeStamp ts)
            {
                us = ts.us;
            }
            public TimeStamp(int hours, int minutes, int seconds, int milliseconds, int microseconds)
            {
                us = (ulong)((((long)hours * 60 + minutes) * 60 + seconds) * 1000000L + milliseconds * 1000L + microseconds);
            }

            /// <summary>A new time, microseconds later.</summary>
            public TimeStamp AddUSeconds(int microseconds)
            {
                return new TimeStamp(this) { us = (ulong)((long)us + microseconds) };
            }

            /// <summary>Seconds.</summary>
            public double ToDouble()
            {
                return us / 1e6;
            }

            /// <summary>
            /// Format tokens hh (hours), mm, ss, ms (milliseconds), us (microseconds); other
            /// characters are kept, e.g. "hh:mm:ss.ms,us" gives "01:02:03.004,005".
            /// </summary>
            public string ToString(string format)
            {
                ulong s = us / 1000000;
                var sb = new StringBuilder();
                for (int i = 0; i < format.Length; i++)
                {
                    string t = i + 1 < format.Length ? format.Substring(i, 2) : "";
                    string v = t == "hh" ? (s / 3600).ToString("D2") : t == "mm" ? (s / 60 % 60).ToString("D2") :
                        t == "ss" ? (s % 60).ToString("D2") : t == "ms" ? (us / 1000 % 1000).ToString("D3") :
                        t == "us" ? (us % 1000).ToString("D3") : null;
                    if (v != null) { sb.Append(v); i++; }
                    else sb.Append(format[i]);
                }
                return sb.ToString();
            }

            public override string ToString()
            {
                return ToString("hh:mm:ss.ms,us");
            }
        }

        /// <summary>
        /// One sample: eight UInt16, ports 1-4 voltage in mV then ports 1-4 current in mA.
        /// </summary>
        public class ADCPoint
        {
            private readonly ushort[] data;

            public ADCPoint(QuadraMAX parent, ushort[] values, TimeStamp time, byte flags)
            {
                Parent = parent;
                data = (ushort[])values.Clone();
                Time = time;
                Flags = flags;
            }

            public QuadraMAX Parent { get; }
            public TimeStamp Time { get; }
            public byte Flags { get; }

            /// <summary>1-4: port voltage in V; 5-8: port current in A.</summary>
            public double this[ushort index]
            {
                get { return data[index - 1] / 1000.0; }
            }
        }

        /// <summary>
        /// System status (7 bytes): [0..1] temperature, bits 0-9 x 0.125 C; [2] fan speed %;
        /// [3] fan mode (0 auto, 1 manual); [4] system LED state; [5] trigger state; [6] flags:
        /// bit 0 calibration write-protected, bit 1 over-temperature.
        /// </summary>
        public class SystemStatus
        {
            public float temperature;
            private byte fanSpeed;
            private bool manualFan;
            private byte ledState;
            private byte triggerState;
            private bool calWriteProtected;
            private bool overTemperature;

            public void Update(byte[] status)
            {
                temperature = (float)((((status[1] & 0x3) << 8) + status[0]) * 0.125);
                fanSpeed = status[2];
                manualFan = status[3] == 1;
                ledState = status[4];
                triggerState = status[5];
                calWriteProtected = (status[6] & 0x1) > 0;
                overTemperature = (status[6] & 0x2) > 0;
            }

            public override string ToString()
            {
                return "System Status:\n Temperature: " + temperature.ToString("F3") + " C\n" +
                    " Fan Speed: " + fanSpeed + " % (" + (manualFan ? "Manual" : "Auto") + ")\n" +
                    " LED State: " + ledState + "\n Trigger State: " + triggerState + "\n" +
                    " Calibration Write Protected: " + calWriteProtected + "\n Over Temperature: " + overTemperature;
            }
        }

        /// <summary>
        /// GetInfo (44 bytes): [0..15] serial number, [16..23] hardware version (ASCII, NUL padded);
        /// [24..33] system (ST) firmware and [34..43] port-1 PD controller (CCG1) firmware, each in
        /// the 10-byte QMPort.Firmware layout.
        /// </summary>
        public class SystemInfo
        {
            public SystemInfo(byte[] info)
            {
                if (info.Length < 44) return;
                SerialNumber = Encoding.ASCII.GetString(info, 0, 16).TrimEnd('\0');
                HardwareVersion = Encoding.ASCII.GetString(info, 16, 8).TrimEnd('\0');
                SystemFirmware = new FirmwareVersion(info.Skip(24).Take(10).ToArray());
                P1Firmware = new FirmwareVersion(info.Skip(34).Take(10).ToArray());
            }

            public string SerialNumber { get; }
            public string HardwareVersion { get; }
            public FirmwareVersion SystemFirmware { get; }
            public FirmwareVersion P1Firmware { get; }

            public override string ToString()
            {
                return "QuadraMAX Info:\n Serial Number: " + SerialNumber + "\n Hardware Version: " + HardwareVersion +
                    "\n System Firmware: " + SystemFirmware?.ToVersionString() + "\n CCG1 Firmware: " + P1Firmware?.ToVersionString();
            }

            /// <summary>A firmware version as reported by the unit.</summary>
            public class FirmwareVersion
            {
                private readonly QMPort.Firmware firmware;

                public FirmwareVersion(byte[] version)
                {
                    firmware = new QMPort.Firmware(version);
                }

                public string ToVersionString()
                {
                    return firmware.ToVersionString();
                }

                public override string ToString()
                {
                    return firmware.ToString();
                }
            }
        }

        /// <summary>
        /// A request as the host registered it; its token is counted on both sides.
        /// </summary>
        public class QuadraMAXRequest
        {
            public Requests request;
            public ushort portNum;
            public string text;
            public uint wflags;
            public bool startTokenAtZero;
            public uint uniqueToken;

            public QuadraMAXRequest(Requests _request, ushort _portNum, string _text, uint _wflags, bool _startTokenAtZero)
            {
                request = _request;
                portNum = _portNum;
                text = _text;
                wflags = _wflags;
                startTokenAtZero = _startTokenAtZero;
            }
        }

        /// <summary>
        /// A reply packet (control transfer or watch data) split into its header fields.
        /// </summary>
        public class QuadraMAXResponse
        {
            public byte[] data;
            public int dataLength;

            public QuadraMAXResponse(Requests request, byte port, ushort rNum, ushort rCount, byte[] ts, int status, uint token,
                ushort dataNum, bool isWatch, byte fromTrigger, byte[] _data, int len)
            {
                Request = request;
                PortNum = port;
                RNum = rNum;
                RCount = rCount;
                Timestamp = new TimeStamp(ts);
                Status = (StatusCode)status;
                Token = token;
                DataNum = dataNum;
                IsWatch = isWatch;
                FromTrigger = fromTrigger;
                data = _data;
                dataLength = len;
            }

            public Requests Request { get; }
            public byte PortNum { get; }
            public ushort RNum { get; }
            public ushort RCount { get; }
            public TimeStamp Timestamp { get; }
            public StatusCode Status { get; }
            public uint Token { get; }
            public ushort DataNum { get; }
            public bool IsWatch { get; }
            public byte FromTrigger { get; }

            /// <summary>True when every piece of the reply has arrived (piece rNum of rCount).</summary>
            public bool FullResponse()
            {
                return RNum > 0 && RNum >= RCount;
            }
        }

        /// <summary>
        /// One queued control transfer; its caller waits while Status is PENDINGCT.
        /// </summary>
        public class QM_ControlTransfer
        {
            public byte[] Buffer;
            public uint BytesReturned;

            public QM_ControlTransfer(QuadraMAXRequest qmRequest, byte requestType, Requests request, ushort value, ushort index,
                ushort length, byte[] buffer, ushort ticket)
            {
                QMRequest = qmRequest;
                RequestType = requestType;
                Request = request;
                Value = value;
                Index = index;
                Length = length;
                Buffer = buffer;
                Ticket = ticket;
                Status = StatusCode.PENDINGCT;
            }

            public QuadraMAXRequest QMRequest { get; }
            public byte RequestType { get; }
            public Requests Request { get; }
            public ushort Value { get; }
            public ushort Index { get; }
            public ushort Length { get; }
            public ushort Ticket { get; }
            public StatusCode Status { get; set; }
            public QuadraMAXResponse QMResponse { get; set; }
        }

        /// <summary>
        /// Calibration values (64 bytes): 4 blocks of 16, port 1-4: [0..1] voltage gain x 0.0001,
        /// [2..3] Int16 voltage offset mV, [4..5] current gain x 0.0001, [6..7] Int16 current offset
        /// mA, [8..9] load gain x 0.0001, [10..11] Int16 load offset mA, [12..13] cable GND drop mOhm,
        /// [14..15] flags (bit 0 calibrated). A copy is kept per serial number in
        /// LocalApplicationData/QuadDraw/Calibration.
        /// </summary>
        public class CalibrationValues
        {
            private readonly QuadraMAX parent;
            private readonly byte[] raw;

            public CalibrationValues(QuadraMAX _parent, byte[] values)
            {
                parent = _parent;
                raw = (byte[])values.Clone();
            }

            /// <summary>Current ADC the unit reads (general message SetCurrentADC).</summary>
            public int CurrentReadADCIndex { get; set; }

            private static string FileName(string serial)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadDraw", "Calibration", serial + ".cal");
            }

            /// <summary>Writes the values as one hex line followed by the readable form.</summary>
            public void WriteCalibrationFile(string serial)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FileName(serial)));
                    File.WriteAllText(FileName(serial), BitConverter.ToString(raw).Replace("-", "") + "\n" + ToString() + "\n");
                }
                catch (Exception e)
                {
                    QDView.DisplayException(e);
                }
            }

            /// <summary>The values saved for the unit, or the current ones when none were saved.</summary>
            public byte[] ReadCalibrationFile(string serial)
            {
                if (!File.Exists(FileName(serial))) return (byte[])raw.Clone();
                string hex = File.ReadLines(FileName(serial)).First().Trim();
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            }

            public override string ToString()
            {
                string str = "Calibration Values " + parent.SerialNumber + " (Current ADC " + CurrentReadADCIndex + "):";
                for (int p = 0; p < raw.Length / 16; p++)
                {
                    int o = p * 16;
                    str += "\n Port " + (p + 1) + ": V gain " + (BitConverter.ToUInt16(raw, o) / 10000.0).ToString("F4") +
                        ", V offset " + BitConverter.ToInt16(raw, o + 2) + " mV, I gain " + (BitConverter.ToUInt16(raw, o + 4) / 10000.0).ToString("F4") +
                        ", I offset " + BitConverter.ToInt16(raw, o + 6) + " mA, Load gain " + (BitConverter.ToUInt16(raw, o + 8) / 10000.0).ToString("F4") +
                        ", Load offset " + BitConverter.ToInt16(raw, o + 10) + " mA, Cable GND drop " + BitConverter.ToUInt16(raw, o + 12) +
                        " mOhm, Calibrated " + ((raw[o + 14] & 1) > 0);
                }
                return str;
            }
        }
    }
}
