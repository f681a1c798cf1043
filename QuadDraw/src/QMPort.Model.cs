using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuadDraw
{
    public partial class QuadraMAX
    {
        /// <summary>
        /// One port of a QuadraMAX. PortIndex is the global 1-based number, four per unit.
        /// </summary>
        public partial class QMPort
        {
            private TimeStamp contractTimestamp = new TimeStamp(0, 0, 0, 0, 0);
            private TimeStamp sourceCapsTimestamp = new TimeStamp(0, 0, 0, 0, 0);

            public QMPort(QuadraMAX parent)
            {
                ParentQM = parent;
                Status = new PortStatus(this);
                SourceCaps = new List<SourceCapability>();
                SinkCaps = new List<SinkCapabilities>();
            }

            public ushort PortIndex { get; internal set; }
            public QuadraMAX ParentQM { get; }
            public PortStatus Status { get; }
            public PPSStatus PPS_Status { get; set; }
            public List<SourceCapability> SourceCaps { get; }
            public List<SinkCapabilities> SinkCaps { get; }
            public SourceCapability CurrentPDO { get; set; }
            public PowerRequest CurrentRDO { get; set; }
            public PowerRequest LastPRequest { get; set; }
            public DIResponse DiscoverID { get; set; }
            public bool LoadEnabled { get; set; }
            /// <summary>Load set on the port, in A.</summary>
            public float Load { get; set; }
            /// <summary>Last calibration type the port accepted.</summary>
            public ushort Calibration { get; set; }
            public TimeStamp SourceCapsTimestamp { get { return sourceCapsTimestamp; } }

            public bool InterruptPending { get; set; }
            public bool ContractEstablished { get; set; }
            public bool PS_RDY_Received { get; set; }
            public bool GoToMinReceived { get; set; }
            public bool WaitReceived { get; set; }
            public bool HardResetReceived { get; set; }
            public bool DisconnectReceived { get; set; }
            public bool SourceCapsReceived { get; set; }

            /// <summary>
            /// GetSourceCap reply (32 bytes): [0..1] Int16 status, [2] number of PDOs, [3] 0,
            /// [4..] 4-byte PDOs; only the PDOs within bytesReturned are taken.
            /// </summary>
            public void UpdateSourceCapabilities(uint bytesReturned, byte[] caps)
            {
                SourceCaps.Clear();
                for (int i = 0; i < caps[2] && 4 + 4 * i + 4 <= Math.Min(bytesReturned, caps.Length); i++)
                {
                    byte[] pdo = new byte[4];
                    Array.Copy(caps, 4 + 4 * i, pdo, 0, 4);
                    SourceCaps.Add(new SourceCapability(pdo));
                }
            }

            /// <summary>Forgets what the port learned from the unit.</summary>
            internal void Clean()
            {
                SourceCaps.Clear();
                SinkCaps.Clear();
                CurrentPDO = null;
                InterruptPending = ContractEstablished = PS_RDY_Received = GoToMinReceived = WaitReceived =
                    HardResetReceived = DisconnectReceived = SourceCapsReceived = LoadEnabled = false;
                Load = 0;
            }

            /// <summary>
            /// Port status (40 bytes): [0..9] TimeStamp; [10..11] Int16 StatusCode; [12..13] VBUS mV;
            /// [14..15] Int16 current mA; [16..17] load x 10 mA; [18..19] load resistance x 10 mOhm;
            /// [20] load mode; [21] AttachedCode; [22] Type-C current level (0 default, 1 1.5 A, 2 3 A);
            /// [23] bit 0 connected, 1 load enabled, 2 contract, 3 e-cable, 4 source role, 5 CC2,
            /// 6 port calibrated, 7 CCG1 initialized; [24] bit 0 boot mode, 1 boot requested by FW,
            /// 2 config table invalid, 3 app image invalid, 4 needs calibration, 5 invalid FW;
            /// [26..27] PDP in W. Interrupt record (reply data): [0] InterruptCode, [1..10] TimeStamp.
            /// </summary>
            public partial class PortStatus
            {
                private readonly QMPort parent;
                private UInt16 typeCCurrentLevel;
                private AttachedCode attachState;
                private InterruptCode interrupt;
                private InterruptCode lastInterrupt;
                private TimeStamp itxTimestamp = new TimeStamp(0, 0, 0, 0, 0);
                private TimeStamp timestamp = new TimeStamp(0, 0, 0, 0, 0);
                private StatusCode status;
                private float voltage;
                private float current;
                private float load;
                private float loadResistance;
                private SetLoadModes loadMode;
                private ushort pdp;
                private bool connected, loadEnabled, contractState, eCableAttached, currentPortPowerRole, ccPolarity,
                    portCalibrated, ccg1Initialized, controllerMode, bmRequestByFW, configTableInvalid, appImageInvalid,
                    needsCalibration, invalidFW;

                public PortStatus(QMPort _parent)
                {
                    parent = _parent;
                }

                /// <summary>VBUS in V.</summary>
                public float Voltage { get { return voltage; } }
                /// <summary>Port current in A.</summary>
                public float Current { get { return current; } }
                /// <summary>Power the partner declares, in W.</summary>
                public ushort PDP { get { return pdp; } }

                public void Update(byte[] s)
                {
                    byte[] ts = new byte[10];
                    Array.Copy(s, 0, ts, 0, 10);
                    timestamp = new TimeStamp(ts);
                    voltage = BitConverter.ToUInt16(s, 12) / 1000f;
                    current = BitConverter.ToInt16(s, 14) / 1000f;
                    load = BitConverter.ToUInt16(s, 16) / 100f;
                    loadResistance = BitConverter.ToUInt16(s, 18) / 100f;
                    loadMode = (SetLoadModes)s[20];
                    attachState = (AttachedCode)s[21];
                    typeCCurrentLevel = s[22];
                    connected = (s[23] & 0x01) > 0;
                    loadEnabled = (s[23] & 0x02) > 0;
                    contractState = (s[23] & 0x04) > 0;
                    eCableAttached = (s[23] & 0x08) > 0;
                    currentPortPowerRole = (s[23] & 0x10) > 0;
                    ccPolarity = (s[23] & 0x20) > 0;
                    portCalibrated = (s[23] & 0x40) > 0;
                    ccg1Initialized = (s[23] & 0x80) > 0;
                    controllerMode = (s[24] & 0x01) > 0;
                    bmRequestByFW = (s[24] & 0x02) > 0;
                    configTableInvalid = (s[24] & 0x04) > 0;
                    appImageInvalid = (s[24] & 0x08) > 0;
                    needsCalibration = (s[24] & 0x10) > 0;
                    invalidFW = (s[24] & 0x20) > 0;
                    pdp = BitConverter.ToUInt16(s, 26);
                    Status = (StatusCode)BitConverter.ToInt16(s, 10);
                }

                /// <summary>
                /// Takes the interrupt a port status reply carries; after any event but None the
                /// status is asked again, until the unit reports None.
                /// </summary>
                public void UpdatePDInterrupt(byte[] data, int len)
                {
                    if (data == null || len < 1) return;
                    if (len >= 11)
                    {
                        byte[] ts = new byte[10];
                        Array.Copy(data, 1, ts, 0, 10);
                        itxTimestamp = new TimeStamp(ts);
                    }
                    Interrupt = (InterruptCode)data[0];
                    if (interrupt != InterruptCode.None) _ = RequestPortStatus();
                }
            }

            /// <summary>
            /// A source PDO (USB PD, 4 bytes LE). Fixed: bits 19-10 V x 50 mV, 9-0 I x 10 mA.
            /// PPS APDO (bits 31-28 = 1100): bit 27 power limited, 24-17 max V x 100 mV, 15-8 min V
            /// x 100 mV, 6-0 I x 50 mA. SPR AVS APDO (1110): 19-10 I 9-15 V, 9-0 I 15-20 V, x 10 mA.
            /// MinVoltage and MaxVoltage are a PPS APDO's only, -1 for the other kinds (so range
            /// checks skip them); Voltage is a fixed PDO's only, 0 for an APDO (so loops over the
            /// fixed voltages skip it).
            /// </summary>
            public class SourceCapability
            {
                public enum PDO_Type { Fixed, PPS, AVS_SPR }

                public SourceCapability(byte[] pdo)
                {
                    Raw = new byte[4];
                    Array.Copy(pdo, Raw, 4);
                    uint v = BitConverter.ToUInt32(Raw, 0);
                    MinVoltage = MaxVoltage = -1;
                    if (v >> 30 == 3 && ((v >> 28) & 3) == 2)
                    {
                        Type = PDO_Type.AVS_SPR;
                        Current9Vto15V = ((v >> 10) & 0x3FF) / 100f;
                        Current15Vto20V = (v & 0x3FF) / 100f;
                        MaxCurrent = Current9Vto15V;
                    }
                    else if (v >> 30 == 3)
                    {
                        Type = PDO_Type.PPS;
                        PowerLimited = (v & 0x08000000) > 0;
                        MaxVoltage = ((v >> 17) & 0xFF) / 10f;
                        MinVoltage = ((v >> 8) & 0xFF) / 10f;
                        MaxCurrent = (v & 0x7F) / 20f;
                    }
                    else
                    {
                        Type = PDO_Type.Fixed;
                        Voltage = ((v >> 10) & 0x3FF) / 20f;
                        MaxCurrent = (v & 0x3FF) / 100f;
                    }
                }

                /// <summary>
                /// From a VIF Src_PDO: supply type "0" fixed (p2 voltage x 50 mV, p3 current x 10 mA)
                /// or "3" APDO: PPS (p1 min, p2 max x 100 mV, p3 current x 50 mA) or, with p3
                /// "SPR AVS", AVS (p1, p2 currents x 10 mA). Built as the PDO a source would send.
                /// </summary>
                public SourceCapability(string sType, string p1, string p2, string p3)
                    : this(BitConverter.GetBytes(sType == "0" ? (Convert.ToUInt32(p2) & 0x3FF) << 10 | (Convert.ToUInt32(p3) & 0x3FF)
                        : p3 == "SPR AVS" ? 0xE0000000 | (Convert.ToUInt32(p1) & 0x3FF) << 10 | (Convert.ToUInt32(p2) & 0x3FF)
                        : 0xC0000000 | (Convert.ToUInt32(p2) & 0xFF) << 17 | (Convert.ToUInt32(p1) & 0xFF) << 8 | (Convert.ToUInt32(p3) & 0x7F)))
                {
                }

                public PDO_Type Type { get; }
                public float Voltage { get; }
                public float MinVoltage { get; }
                public float MaxVoltage { get; }
                public float MaxCurrent { get; }
                public float Current9Vto15V { get; }
                public float Current15Vto20V { get; }
                public bool PowerLimited { get; }
                public byte[] Raw { get; }

                /// <summary>Two capabilities are the same object when their PDOs are (SPT.4 looks for a
                /// capability it kept among those read again).</summary>
                public override bool Equals(object obj)
                {
                    return obj is SourceCapability c && BitConverter.ToInt32(c.Raw, 0) == GetHashCode();
                }

                public override int GetHashCode()
                {
                    return BitConverter.ToInt32(Raw, 0);
                }

                public override string ToString()
                {
                    CultureInfo c = CultureInfo.InvariantCulture;
                    switch (Type)
                    {
                        case PDO_Type.PPS:
                            return " PPS APDO\n Voltage: " + MinVoltage.ToString("F2", c) + " - " + MaxVoltage.ToString("F2", c) + " V\n Max Current: " +
                                MaxCurrent.ToString("F2", c) + " A" + (PowerLimited ? "\n Power Limited" : "");
                        case PDO_Type.AVS_SPR:
                            return " SPR AVS APDO\n Max Current 9-15 V: " + Current9Vto15V.ToString("F2", c) + " A\n Max Current 15-20 V: " +
                                Current15Vto20V.ToString("F2", c) + " A";
                        default:
                            return " Fixed PDO\n Voltage: " + Voltage.ToString("F2", c) + " V\n Max Current: " + MaxCurrent.ToString("F2", c) + " A";
                    }
                }

                /// <summary>The PDO with the VIF's field names.</summary>
                public string ToStringVIF()
                {
                    switch (Type)
                    {
                        case PDO_Type.PPS:
                            return "Src_PDO_Supply_Type: APDO (PPS)\nSrc_PDO_Min_Voltage: " + MinVoltage + " V\nSrc_PDO_Max_Voltage: " + MaxVoltage +
                                " V\nSrc_PDO_Max_Current: " + MaxCurrent + " A";
                        case PDO_Type.AVS_SPR:
                            return "Src_PDO_Supply_Type: APDO (SPR AVS)\nSrc_PDO_Max_Current_9V_To_15V: " + Current9Vto15V +
                                " A\nSrc_PDO_Max_Current_15V_To_20V: " + Current15Vto20V + " A";
                        default:
                            return "Src_PDO_Supply_Type: Fixed\nSrc_PDO_Voltage: " + Voltage + " V\nSrc_PDO_Max_Current: " + MaxCurrent + " A";
                    }
                }
            }
        }
    }
}
