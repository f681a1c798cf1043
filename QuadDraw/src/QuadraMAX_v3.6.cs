/*
 * Declares the numeric codes used to talk to and interpret a QuadraMAX unit, and decodes
 * product-type VDO bytes into readable text. Each decoder class takes a raw byte array in its
 * constructor, pulls bit fields out once into private fields, and exposes them mainly through its
 * ToString override. The decoders share no state and need no call order beyond constructing before
 * formatting. The enums give names to byte, short and int codes for attachment state, interrupts,
 * status results, request types, requests, load modes and general messages, nested under QuadraMAX
 * and its QMPort and DIResponse classes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using static QuadDraw.QuadraMAX.QMPort.DIResponse;

namespace QuadDraw
{
    public partial class QuadraMAX
    {

        public partial class QMPort
        {
            /// <summary>
            /// Byte-backed, with values 0 to 6. A default-initialized field of this type reads as
            /// Nothing because that member is 0.
            /// </summary>
            public enum AttachedCode : byte
            {
                Nothing = 0,
                UFP = 1,
                DFP = 2,
                Debug_Accessory = 3,
                Audio_Accessory = 4,
                Power_Accessory = 5,
                Unsupported_Accessory = 6,
            }

            /// <summary>
            /// Byte-backed, with values 0 to 22 and no gaps. None is 0, so it is also the default
            /// value.
            /// </summary>
            public enum InterruptCode : byte
            {
                None = 0,
                ContractEstablished = 1,
                PS_RDYReceived = 2,
                GotoMinReceived = 3,
                AcceptReceived = 4,
                RejectReceived = 5,
                WaitReceived = 6,
                SoftResetReceived = 7,
                HardResetReceived = 8,
                PortConnectDetected = 9,
                PortDisconnectDetected = 10,
                UndefinedError = 11,
                GoodCRCNotReceived = 12,
                PDCommandFailed = 13,
                CollisionDetected = 14,
                InvalidArguments = 15,
                InvalidCommand = 16,
                CommandNotSupported = 17,
                SourceCapabilitiesReceived = 18,
                VDMReceived = 19,
                PRSwapReceived = 20,
                PPSStatusReceived = 21,
                ExtendedSourceCapReceived = 22
            }

            public partial class DIResponse
            {
                /// <summary>
                /// Values run 0 to 7 with no gaps; this enum has no explicit underlying type, so it
                /// is int-backed.
                /// </summary>
                public enum PortProductType
                {
                    None = 0,
                    UFP = 1,
                    DFP = 2,
                    DRD = 3,
                    Passive_Cable = 4,
                    Active_Cable = 5,
                    VPD = 6,
                    Hub = 7,
                }

                /// <summary>
                /// Decodes one Downstream Facing Port product-type VDO from raw bytes. The fields
                /// are fixed at construction and only PortNumber is exposed.
                /// </summary>
                public class DFPvdo : ProductTypeVDO
                {
                    /// <summary>
                    /// Bits 0-4 of the VDO, so the range is 0 to 31.
                    /// </summary>
                    byte portNumber;
                    byte connectorType;
                    bool usb2Capable;
                    bool usb3Capable;
                    bool usb4Capable;
                    byte version;
                    /// <summary>
                    /// Count() here is the LINQ extension on the array, so a null array throws
                    /// rather than taking the zero-field branch.
                    /// </summary>
                    public DFPvdo(byte[] vdo)
                    {
                        // Needs at least 4 bytes, read as little-endian: vdo[0] holds bits 0-7 of
                        // the 32-bit VDO and vdo[3] holds bits 24-31. A shorter array leaves every
                        // field at zero or false.
                        if (vdo.Count() >= 4)
                        {
                            // The 0x1F mask keeps the low five bits. For example, vdo[0]=0x23
                            // gives port number 3.
                            portNumber = (byte)(vdo[0] & 0x1F);
                            // Bits 22-23 of the VDO.
                            connectorType = (byte)((vdo[2] >> 6) & 0x3);
                            // Bits 24, 25 and 26 of the VDO map to USB 2.0, USB 3.2 and USB4
                            // capability in that order.
                            usb2Capable = (vdo[3] & 0x1) > 0;
                            usb3Capable = (vdo[3] & 0x2) > 0;
                            usb4Capable = (vdo[3] & 0x4) > 0;
                            // Bits 29-31 of the VDO, shown in binary by ToString. For example,
                            // 0b001 prints as "1".
                            version = (byte)((vdo[3] >> 5) & 0x7);
                        }
                        else
                        {
                            // Chained assignment gives all three byte fields the same value of 0.
                            portNumber = connectorType = version = 0;
                            usb2Capable = usb3Capable = usb4Capable = false;
                        }
                    }
                    /// <summary>
                    /// This is the only public accessor. The other decoded fields can be read only
                    /// through the ToString text.
                    /// </summary>
                    public byte PortNumber
                    {
                        get
                        {
                            return portNumber;
                        }
                    }
                    /// <summary>
                    /// Builds a multi-line string with one field per line. Connector type prints in
                    /// decimal, and the version prints in binary without leading zeros.
                    /// </summary>
                    public override string ToString()
                    {
                        string result = "DFP VDO:\n";
                        result += "Port Number:" + portNumber.ToString() + "\n" +
                                  "Connector Type: " + connectorType.ToString() + "\n" +
                                  "USB 2.0 Capable: " + usb2Capable.ToString() + "\n" +
                                  "USB 3.2 Capable: " + usb3Capable.ToString() + "\n" +
                                  "USB4 Capable: " + usb4Capable.ToString() + "\n" +
                                  "VDO Version: " + Convert.ToString(version, 2);
                        return result;
                    }

                }
                /// <summary>
                /// Decodes a passive cable VDO. It uses the same little-endian byte order and
                /// 4-byte minimum as DFPvdo.
                /// </summary>
                public class PassiveVDO : ProductTypeVDO
                {
                    /// <summary>
                    /// Bits 0-2 of the VDO, range 0 to 7, printed in decimal.
                    /// </summary>
                    byte usbHighestSpeed;
                    byte maxVbusCurrent;
                    byte maxVbusVoltage;
                    bool vconnRequired;
                    byte cableLatency;
                    bool captive;
                    byte version;
                    byte fwVersion;
                    byte hwVersion;
                    public PassiveVDO(byte[] vdo)
                    {
                        if (vdo.Count() >= 4)
                        {
                            usbHighestSpeed = (byte)(vdo[0] & 0x7);
                            // Bits 5-6. ToString prints "5A" only for the value 2, and every other
                            // value, including 0, prints "3A".
                            maxVbusCurrent = (byte)((vdo[0] >> 5) & 0x3);
                            // Bits 9-10, range 0 to 3, printed in binary by ToString. For example,
                            // 2 prints as "10".
                            maxVbusVoltage = (byte)((vdo[1] >> 1) & 0x3);
                            // Bit 11 of the VDO.
                            vconnRequired = ((vdo[1] & 0x8) > 0);
                            // Latency spans a byte boundary. Bits 5-7 of vdo[1] are the low three
                            // bits and bit 0 of vdo[2] is the high bit. For example, vdo[1]=0xA0
                            // and vdo[2]=0x01 give 5 + 8 = 13.
                            cableLatency = (byte)(((vdo[1] >> 5) & 0x7) + ((vdo[2] & 0x1) << 3));
                            // Bit 18 of the VDO, which is bit 2 of vdo[2].
                            captive = ((vdo[2] & 0x4) > 0);
                            // Bits 21-23 of the VDO, printed in binary.
                            version = (byte)((vdo[2] >> 5) & 0x7);
                            // FW version comes from bits 24-27 and HW version from bits 28-31.
                            // Each is range 0 to 15 and printed in decimal.
                            fwVersion = (byte)(vdo[3] & 0xF);
                            hwVersion = (byte)((vdo[3] >> 4) & 0xF);
                        }
                        else
                        {
                            // Chained assignment zeroes all seven byte fields at once.
                            usbHighestSpeed = maxVbusCurrent = maxVbusVoltage = cableLatency = version = fwVersion = hwVersion = 0;
                            vconnRequired = captive = false;
                        }
                    }
                    /// <summary>
                    /// Latency prints in binary, so the value 13 from the constructor example
                    /// appears as "1101".
                    /// </summary>
                    public override string ToString()
                    {
                        string result = "Passive Cable VDO:\n";
                        result += "USB Highest Speed: " + usbHighestSpeed.ToString() + "\n" +
                                  "Max Vbus Current: " + ((maxVbusCurrent == 2)? "5A" : "3A") + "\n" +
                                  "Max Vbus Voltage: " + Convert.ToString(maxVbusVoltage, 2) + "\n" +
                                  "Vconn Required: " + vconnRequired.ToString() + "\n" +
                                  "Cable Latency: " + Convert.ToString(cableLatency, 2) + "\n" +
                                  "Captive Cable: " + captive.ToString() + "\n" +
                                  "VDO Version: " + Convert.ToString(version, 2) + "\n" +
                                  "FW Version: " + fwVersion.ToString() + "\n" +
                                  "HW Version: " + hwVersion.ToString(); 
                        return result;
                    }
                }


                /// <summary>
                /// Decodes an active cable as two consecutive VDOs. Bytes 0-3 hold the first VDO
                /// and bytes 4-7 the second, so 8 bytes are required. Anything shorter zeroes
                /// everything, including the first-VDO fields.
                /// </summary>
                public class ActiveVDO : ProductTypeVDO
                {
                    byte usbHighestSpeed;
                    bool sopPPController;
                    byte maxVbusCurrent;
                    bool sbuActive;
                    bool sbuSupported;
                    byte maxVbusVoltage;
                    bool vconnBothEnds;
                    byte cableLatency;
                    bool captive;
                    byte version;
                    byte fwVersion;
                    byte hwVersion;
                    bool usbGen;
                    bool oiac;
                    bool numLanes;
                    bool usb3Support;
                    bool usb2Support;
                    byte usb2HopsConsumed;
                    bool usb4Support;
                    bool repeaterType;
                    bool phyConnection;
                    bool u3TransitionMode;
                    byte lpStatePower;
                    byte shutdownTemp;
                    byte maxOperatingTemp;
                    /// <summary>
                    /// The 8-byte check covers both VDOs. A 4-byte array, which is enough for
                    /// PassiveVDO, still takes the all-zero branch here.
                    /// </summary>
                    public ActiveVDO(byte[] vdo)
                    {
                        if (vdo.Count() >= 8)
                        {
                            // These first-VDO fields use the same bit positions as PassiveVDO:
                            // speed in bits 0-2 and current in bits 5-6.
                            usbHighestSpeed = (byte)(vdo[0] & 0x7);
                            // Bit 3 of the first VDO.
                            sopPPController = ((vdo[0] & 0x8) > 0);
                            maxVbusCurrent = (byte)((vdo[0] >> 5) & 0x3);
                            // The bit is inverted: a clear bit 0 of vdo[1] means SBU is supported.
                            sbuSupported = (vdo[1] & 0x1) == 0;
                            // SBU Active is only reported true when SBU is supported, whatever bit
                            // 7 of vdo[0] holds.
                            sbuActive = sbuSupported && ((vdo[0] & 0x80) > 0);
                            // Voltage is bits 9-10 and Vconn-both-ends is bit 11, the same
                            // positions PassiveVDO uses for voltage and Vconn-required.
                            maxVbusVoltage = (byte)((vdo[1] >> 1) & 0x3);
                            vconnBothEnds = ((vdo[1] & 0x8) > 0);
                            // Same split latency field as in PassiveVDO: 3 low bits from vdo[1]
                            // and 1 high bit from vdo[2].
                            cableLatency = (byte)(((vdo[1] >> 5) & 0x7) + ((vdo[2] & 0x1) << 3));
                            // Captive, version, FW version and HW version use the same positions
                            // as in PassiveVDO.
                            captive = ((vdo[2] & 0x4) > 0);
                            version = (byte)((vdo[2] >> 5) & 0x7);
                            fwVersion = (byte)(vdo[3] & 0xF);
                            hwVersion = (byte)((vdo[3] >> 4) & 0xF);
                            // Fields from here on come from the second VDO, bytes 4-7.
                            usbGen = ((vdo[4] & 0x1) > 0);
                            // Bit 2 of the second VDO; bit 1 of vdo[4] is not read.
                            oiac = ((vdo[4] & 0x4) > 0);
                            // ToString prints a set bit as "2" lanes and a clear bit as "1".
                            numLanes = ((vdo[4] & 0x8) > 0);
                            usb3Support = ((vdo[4] & 0x10) > 0);
                            usb2Support = ((vdo[4] & 0x20) > 0);
                            // Bits 6-7 of the second VDO, range 0 to 3.
                            usb2HopsConsumed = (byte)((vdo[4] >> 6) & 0x3);
                            // Bits 8-11 of the second VDO map to the USB4, repeater-type,
                            // physical-connection and U3 transition-mode flags in that order.
                            usb4Support = ((vdo[5] & 0x1) > 0);
                            repeaterType = ((vdo[5] & 0x2) > 0);
                            phyConnection = ((vdo[5] & 0x4) > 0);
                            u3TransitionMode = ((vdo[5] & 0x8) > 0);
                            // Bits 12-14 of the second VDO, range 0 to 7. Bit 15, the top bit of
                            // vdo[5], is not read.
                            lpStatePower = (byte)((vdo[5] >> 4) & 0x7);
                            // Whole bytes, printed as raw numbers with no unit conversion.
                            shutdownTemp = vdo[6];
                            maxOperatingTemp = vdo[7];
                        }
                        else
                        {
                            // One chained statement zeroes every byte field, and the next two set
                            // every bool field to false.
                            usbHighestSpeed = maxVbusCurrent = maxVbusVoltage = cableLatency = version = fwVersion = hwVersion = usb2HopsConsumed = lpStatePower = shutdownTemp = maxOperatingTemp = 0;
                            vconnBothEnds = sbuActive = sbuSupported = sopPPController = false;
                            usbGen = oiac = numLanes = usb3Support = usb2Support = usb4Support = repeaterType = phyConnection = u3TransitionMode = captive = false;
                        }
                    }
                    /// <summary>
                    /// A blank line in the output separates the first-VDO fields from the
                    /// second-VDO fields. Boolean fields with two named meanings print as words
                    /// such as "Re-Timer"/"Redriver" or "Optical"/"Copper" instead of True/False.
                    /// </summary>
                    public override string ToString()
                    {
                        string result = "Active Cable VDOs:\n";
                        result += "USB Highest Speed: " + usbHighestSpeed.ToString() + "\n" +
                                  "SOP PP Controller: " + sopPPController.ToString() + "\n" +
                                  "Max Vbus Current: " + ((maxVbusCurrent == 2) ? "5A" : "3A") + "\n" +
                                  "SBU Supported: " + sbuSupported.ToString() + "\n" +
                                  "SBU Active: " + sbuActive.ToString() + "\n" +
                                  "Max Vbus Voltage: " + Convert.ToString(maxVbusVoltage, 2) + "\n" +
                                  "Vconn Both Ends: " + vconnBothEnds.ToString() + "\n" +
                                  "Cable Latency: " + Convert.ToString(cableLatency, 2) + "\n" +
                                  "Captive Cable: " + captive.ToString() + "\n" +
                                  "VDO Version: " + Convert.ToString(version, 2) + "\n" +
                                  "FW Version: " + fwVersion.ToString() + "\n" +
                                  "HW Version: " + hwVersion.ToString() + 
                                  "\n\nUSB Gen: " + (usbGen ? "Gen 2 or Higher" : "Gen 1") + "\n" +
                                  "Optically Isolated Active Cable: " + oiac.ToString() + "\n" +
                                  "USB Lanes Supported: " + (numLanes ? "2" : "1") + "\n" +
                                  "USB 3.2 Supported: " + usb3Support.ToString() + "\n" +
                                  "USB 2.0 Supported: " + usb2Support.ToString() + "\n" +
                                  "USB 2.0 Hub Hops Consumed: " + usb2HopsConsumed.ToString() + "\n" +
                                  "USB4 Supported: " + usb4Support.ToString() + "\n" +
                                  "Active Element: " + (repeaterType? "Re-Timer" : "Redriver") + "\n" +
                                  "Physical Connection: " + (phyConnection? "Optical" : "Copper") + "\n" +
                                  "U3S Implemented: " + u3TransitionMode.ToString() + "\n" +
                                  "U3/CLd Power: " + lpStatePower.ToString() + "\n" +
                                  "Shut Down Temp: " + shutdownTemp.ToString() + "\n" +
                                  "Max Operating Temp: " + maxOperatingTemp.ToString();
                        return result;
                    }

                }
                /// <summary>
                /// Decodes a VCONN-powered device VDO using the little-endian byte order and 4-byte
                /// minimum.
                /// </summary>
                public class VPDvdo : ProductTypeVDO
                {
                    bool chargeThrough;
                    byte gndImpedance;
                    byte vbusImpedance;
                    bool chargeThroughCurrent;
                    byte maxVbusVoltage;
                    byte version;
                    byte fwVersion;
                    byte hwVersion;
                    /// <summary>
                    /// Unlike the cable decoders, this one can override a decoded bit:
                    /// charge-through current is forced off when charge-through is clear.
                    /// </summary>
                    public VPDvdo(byte[] vdo)
                    {
                        if (vdo.Count() >= 4)
                        {
                            // Bit 0 of the VDO. It gates chargeThroughCurrent below.
                            chargeThrough = ((vdo[0] & 0x1) > 0);
                            // Bits 1-6 of the VDO, range 0 to 63. ToString prints it unscaled with
                            // an mOhms suffix, unlike vbusImpedance, which it doubles.
                            gndImpedance = (byte)((vdo[0] >> 1) & 0x3F);
                            // Bit 7 of vdo[0] is the low bit and bits 0-4 of vdo[1] fill bits 1-5.
                            // For example, vdo[0]=0x80 and vdo[1]=0x03 give 1 + 6 = 7, which
                            // ToString doubles to 14 mOhms.
                            vbusImpedance = (byte)(((vdo[0] >> 7) & 0x1) + ((vdo[1] & 0x1F) << 1));
                            // Only reported true when charge-through is set; otherwise ToString
                            // prints "3A".
                            chargeThroughCurrent = chargeThrough && ((vdo[1] & 0x40) > 0);
                            // Bit 7 of vdo[1] is the low bit and bit 0 of vdo[2] the high bit,
                            // giving a range of 0-3.
                            maxVbusVoltage = (byte)(((vdo[1] >> 7) & 0x1) + ((vdo[2] & 0x1) << 1));
                            // Bits 21-23 of the VDO. Bits 1-4 of vdo[2] are not read.
                            version = (byte)((vdo[2] >> 5) & 0x7);
                            fwVersion = (byte)(vdo[3] & 0xF);
                            hwVersion = (byte)((vdo[3] >> 4) & 0xF);
                        }
                        else
                        {
                            // Chained assignment zeroes the six byte fields, and the next line
                            // clears both flags.
                            gndImpedance = vbusImpedance = maxVbusVoltage = version = fwVersion = hwVersion = 0;
                            chargeThrough = chargeThroughCurrent = false;
                        }
                    }
                    /// <summary>
                    /// Vbus impedance is multiplied by 2 as an int before printing, so the largest
                    /// 5-bit-plus-1 value, 63, prints as 126.
                    /// </summary>
                    public override string ToString()
                    {
                        string result = "VPD VDO:\n";
                        result += "Charge Through Support: " + chargeThrough.ToString() + "\n" +
                                  "Ground Impedance: " + gndImpedance.ToString() + " mOhms\n" +
                                  "Vbus Impedance: " + (vbusImpedance * 2).ToString() + " mOhms\n" +
                                  "CT Current Support: " + ((chargeThroughCurrent) ? "5A" : "3A") + "\n" +
                                  "Max Vbus Voltage: " + Convert.ToString(maxVbusVoltage, 2) + "\n" +
                                  "VDO Version: " + Convert.ToString(version, 2) + "\n" +
                                  "FW Version: " + fwVersion.ToString() + "\n" +
                                  "HW Version: " + hwVersion.ToString();
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Zero means success and negative values are errors. DDMODE is the only positive code.
        /// </summary>
        public enum StatusCode : short
        {
            /// <summary>
            /// Positive, so a check of "less than zero means error" treats DDMODE as a non-error.
            /// </summary>
            DDMODE = 1,
            STATUSOK = 0,
            FAIL = -1,
            NEEDSCALIBRATION = -2,
            INVALIDPORT = -3,
            NEEDSPOWERCYCLE = -4,
            INVALIDCALVALUE = -5,
            OVERTEMP = -6,
            OVERCURRENT = -7,
            INVALIDVALUE = -8,
            COMMUNICATIONFAIL = -9,
            TIMEOUT = -10,
            MEMORYACCESSFAIL = -11,
            OVERVOLTAGE = -12,
            INSUFFICIENTPOWER = -13,
            TCABLEINCORRECT = -14,
            PDCTRLFWINVALID = -15,
            ACCESSDENIED = -16,
            HARDWAREERROR = -17,
            UNDEFINEDERROR = -18,
            BUFFEROVERRUN = -19,
            RESETFAILED = -20,
            DEBUGMODE = -21,
            NOPDCONTRACT = -22,
            NOTYPECRESPONSE = -23,
            OVERPOWER = -24,
            PROTECTFAIL = -25,
            /// <summary>
            /// These three codes sit apart from the contiguous range 0 to -25, so code that assumes
            /// a continuous range of values will miss them.
            /// </summary>
            INCOMPLETECT = -100,
            QMREQUESTNOTFOUND = -101,
            PENDINGCT = -102,
        }

        /// <summary>
        /// Values 64 and 192 differ only in bit 7, 0x40 versus 0xC0. The small values are the
        /// type byte [0] of the bulk packets the unit sends.
        /// </summary>
        private enum RequestType
        {
            Transmit = 64,
            Receive = 192,
            /// <summary>
            /// These small type codes do not collide with 64 or 192, so both sets fit in one enum.
            /// </summary>
            GET_ADC_DATA = 1,
            GET_WATCH_DATA = 2,
            CONTROL_TRANSFER = 3,
            CABLE_TEST_RESULTS = 4,
            SINK_TEST_RESULTS = 5,
        }

        /// <summary>
        /// Values 55 to 79 with no gaps.
        /// </summary>
        public enum Requests
        {
            GetCurrentPDO = 55,
            GetCurrentRDO = 56,
            GetInfo = 57,
            MaintenanceMode = 58,
            SetRawLoad = 59,
            SetDroopDropMode = 60,
            TestCable = 61,
            IdentifyUnit = 62,
            GetDiscoverID = 63,
            UpdatePDControllerFW = 64,
            SetPortConnect = 65,
            GetSourceCap = 66,
            SendHardReset = 67,
            GetStatus = 68,
            RequestPower = 69,
            EnableLoad = 70,
            DisableLoad = 71,
            SetLoad = 72,
            Calibrate = 73,
            Initialize = 74,
            SetCalValues = 75,
            MirrorPortCaps = 76,
            SetSinkCap = 77,
            SetTypeCConfig = 78,
            SendGeneralMessage = 79,
        }

        /// <summary>
        /// No member has the value 1, so casting 1 to this enum gives an unnamed value.
        /// </summary>
        public enum SetLoadModes
        {
            CC = 0,
            CR = 2,
            CrAdjustIncrement = 3,
            CrAdjustDecrement = 4,
        }
        /// <summary>
        /// Values 0 to 28 are contiguous before the gap noted on TogglePDSupported.
        /// </summary>
        public enum GeneralMessages
        {
            SetSystemLEDState = 0,
            SetPortErrorState = 1,
            SetTriggerState = 2,
            SetSbuState = 3,
            Set7SegmentDecodeMode = 4,
            Set7SegmentValueAll = 5,
            Set7SegmentValueSingle = 6,
            Set7SegmentDecimalPoint = 7,
            EnableManualFanSpeed = 8,
            SetManualFanSpeed = 9,
            DisplayManualFanSpeed = 10,
            Set7SegmentDisplayMode = 11,
            ResetSTFirmware = 12,
            SetBistMode = 13,
            GetDiscoverID = 14,
            SetupTrigger = 15,
            TriggerClockReset = 16,
            SetInrushSlewLimiter = 17,
            EnableCalibrationWriteProtection = 18,
            WritePermanentData = 19,
            DEBUGClearFlashSector23 = 20,
            EnableFlashSectorLock = 21,
            EnablePort1GroundIsolation = 22,
            EnablePort1GroundMeasurement = 23,
            SendPRSwap = 24,
            SetCableIRDropTestLoad = 25,
            EraseCalibrationData = 26,
            GetADC3CurrentCapture = 27,
            SetCurrentADC = 28,
            /// <summary>
            /// Values 29-35 are not assigned, so these codes are not contiguous with the ones
            /// above.
            /// </summary>
            TogglePDSupported = 36,
            /// <summary>
            /// Follows TogglePDSupported directly as 37, so 36 and 37 form their own small
            /// contiguous block.
            /// </summary>
            TriggerPortConnect = 37,
        }
    }
}
