/*
 * Decodes raw byte arrays from a USB Power Delivery port controller into typed values and formats
 * them as text for the user. PortStatus holds one port's state. Its Interrupt and Status setters
 * are where changes take effect: each assigned value is shown through QDView, and most interrupts
 * then set flags on the parent QMPort. When QMController.CollectPowerData is on, some interrupts
 * also log power events. PowerRequest looks up the port's SourceCaps to choose how a request is
 * laid out. SinkCapabilities, Firmware, PPSStatus and DIResponse each decode one kind of message,
 * and most of them fall back to zeroed fields when decoding throws.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;

namespace QuadDraw
{
    public partial class QuadraMAX
    {
        public partial class QMPort
        {
            public partial class PortStatus
            {
                /// <summary>
                /// Raw Type-C current level. The ToString method and the interrupt setter treat it
                /// as three cases: 0, 1, and anything above 1.
                /// </summary>
                public UInt16 TypeCCurrent { get { return typeCCurrentLevel; } }
                /// <summary>
                /// True means the port is acting as Source and false means Sink, which is how
                /// ToString prints it.
                /// </summary>
                public Boolean CurrentRole { get { return currentPortPowerRole; } }
                public Boolean ECableAttached { get { return eCableAttached; } }
                /// <summary>
                /// This is the only one of these port flags with a public setter, so callers can
                /// change the contract state directly. ToString prints the PDP line only while this
                /// is true and pdp is positive.
                /// </summary>
                public Boolean ContractExists { get { return contractState; } set { contractState = value; } }
                public Boolean CCG1Initialized { get { return ccg1Initialized; } }
                public Boolean PortCalibrated { get { return portCalibrated; } }
                /// <summary>
                /// ToString casts this to byte and treats any non-zero value as attached when it
                /// decides whether to print a CC polarity.
                /// </summary>
                public AttachedCode AttachState { get { return attachState; } }
                public Boolean ControllerMode { get { return controllerMode; } }
                public Boolean BootModeReqByFW { get { return bmRequestByFW; } }
                public Boolean ConfigTableInvalid { get { return configTableInvalid; } }
                public Boolean AppImageInvalid { get { return appImageInvalid; } }
                /// <summary>
                /// Assigning an interrupt code is what drives interrupt handling for the port. The
                /// getter just returns the last stored code.
                /// </summary>
                public InterruptCode Interrupt
                {
                    get { return interrupt; }
                    set
                    {
                        // Any exception from the display, the parent port or QMController is
                        // caught and discarded, so assigning an interrupt never throws to the
                        // caller. If a step fails after the new value is stored, the value stays
                        // updated but later flags or power events may be missing.
                        try
                        {
                            // Without a parent port, nothing is recorded or displayed, and even
                            // the interrupt value is left unchanged.
                            if (parent == null)
                                return;

                            // The previous interrupt is saved before it is overwritten, so
                            // lastInterrupt always trails the current value by one assignment.
                            lastInterrupt = interrupt;
                            // Nothing checks for a repeated code. Assigning the same interrupt
                            // twice repeats the display and the flag and event updates.
                            interrupt = value;
                            // The interrupt is displayed before the flags are set, so the display
                            // shows every interrupt, including None.
                            QDView.DisplayResults("Port: " + parent.PortIndex.ToString() + "\nInterrupt:  \n  " +
                                interrupt.ToString() + "\nFW Timestamp: " + itxTimestamp.ToString("hh:mm:ss.ms,us") +
                                "\nSW Timestamp: " + Timestamp.ToString("hh:mm:ss.ms,us") + "\n", true, false, false);
                            // In this switch, the parent's flags are only set to true, apart from
                            // InterruptPending and ContractEstablished, which are also cleared.
                            // This setter never resets the other flags.
                            switch (interrupt)
                            {
                                case InterruptCode.None:
                                    // InterruptCode.None is how a pending interrupt gets
                                    // acknowledged.
                                    parent.InterruptPending = false;
                                    // This is a console trace only. It does not change any state.
                                    Console.Out.WriteLine("Port " + parent.PortIndex.ToString() + " switch case to InterruptCode.None, clear itx");
                                    break;
                                // Marks the parent port as having a contract. Reset, connect and
                                // disconnect below clear this flag again.
                                case InterruptCode.ContractEstablished:
                                    parent.ContractEstablished = true;
                                    if (QMController.CollectPowerData)
                                    {
                                        // The contract timestamp is taken only while power data is
                                        // being collected.
                                        parent.contractTimestamp = new TimeStamp(itxTimestamp);
                                    }
                                    break;
                                case InterruptCode.PS_RDYReceived:
                                    parent.PS_RDY_Received = true;
                                    break;
                                case InterruptCode.GotoMinReceived:
                                    parent.GoToMinReceived = true;
                                    break;
                                // Accept, Reject, Soft Reset, VDM, PR Swap and the error codes
                                // below are displayed by the call above the switch, but they
                                // change no state on the parent port.
                                case InterruptCode.AcceptReceived:
                                    break;
                                case InterruptCode.RejectReceived:
                                    break;
                                case InterruptCode.WaitReceived:
                                    parent.WaitReceived = true;
                                    break;
                                case InterruptCode.SoftResetReceived:
                                    break;
                                // A hard reset records that the reset happened and ends the
                                // contract. Both flags are set, so callers can tell a reset apart
                                // from a disconnect.
                                case InterruptCode.HardResetReceived:
                                    parent.HardResetReceived = true;
                                    parent.ContractEstablished = false;
                                    // After a reset, only Rp is advertised. The power is taken
                                    // from the Type-C current level: above 1 gives 15000, 1 gives
                                    // 7500, and 0 gives 4500.
                                    if (QMController.CollectPowerData)
                                        QMController.AddPowerEvent(QMController.PowerEventType.RpOnly, parent.PortIndex, 0,
                                            (typeCCurrentLevel > 1) ? 15000 : (typeCCurrentLevel == 1 ? 7500 : 4500), itxTimestamp, false);
                                    break;
                                // A new connection ends any contract but sets no reset or
                                // disconnect flag. It logs the same Rp-only power event as a hard
                                // reset. For example, with typeCCurrentLevel 2 the event carries
                                // 15000.
                                case InterruptCode.PortConnectDetected:
                                    parent.ContractEstablished = false;
                                    if (QMController.CollectPowerData)
                                        QMController.AddPowerEvent(QMController.PowerEventType.RpOnly, parent.PortIndex, 0,
                                            (typeCCurrentLevel > 1) ? 15000 : (typeCCurrentLevel == 1 ? 7500 : 4500), itxTimestamp, false);
                                    break;
                                // A disconnect clears the contract, sets DisconnectReceived and,
                                // when collecting, logs a Disconnect event with a power value of
                                // 0.
                                case InterruptCode.PortDisconnectDetected:
                                    parent.ContractEstablished = false;
                                    parent.DisconnectReceived = true;
                                    if (QMController.CollectPowerData)
                                        QMController.AddPowerEvent(QMController.PowerEventType.Disconnect, parent.PortIndex, 0,
                                            0, itxTimestamp, false);
                                    break;
                                case InterruptCode.UndefinedError:
                                    break;
                                case InterruptCode.GoodCRCNotReceived:
                                    break;
                                case InterruptCode.PDCommandFailed:
                                    break;
                                case InterruptCode.CollisionDetected:
                                    break;
                                case InterruptCode.InvalidArguments:
                                    break;
                                case InterruptCode.InvalidCommand:
                                    break;
                                case InterruptCode.CommandNotSupported:
                                    break;
                                // Source capabilities set a flag on the parent port. The parent
                                // port's own code is then expected to use its SourceCaps, which
                                // PowerRequest needs already filled.
                                case InterruptCode.SourceCapabilitiesReceived:
                                    parent.SourceCapsReceived = true;
                                    // The source caps timestamp is always stored, even when power
                                    // data is not being collected.
                                    parent.sourceCapsTimestamp = new TimeStamp(itxTimestamp);
                                    break;
                                case InterruptCode.VDMReceived:
                                    break;
                                case InterruptCode.PRSwapReceived:
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                /// <summary>
                /// Maps the polarity bit straight to a name: false gives "CC1" and true gives
                /// "CC2". Unlike ToString, it does not check the attach state, so a detached port
                /// still reads as "CC1".
                /// </summary>
                public string CCPolarity { get { return ccPolarity ? "CC2" : "CC1"; } }
                public Boolean Connected { get { return connected; } }
                public Boolean LoadEnabled { get { return loadEnabled; } }
                /// <summary>
                /// Assigning a status code stores it and reacts only when the code is an error.
                /// </summary>
                public StatusCode Status
                {
                    get { return status; }
                    set
                    {
                        // The value is stored before any checks, so the getter returns it even
                        // when it is not an error code.
                        status = value;

                        // Only negative status codes are errors. Non-negative values are stored
                        // without being displayed.
                        if ((Int16)status < 0)
                        {
                            // Every negative code is displayed first. Codes that hit the default
                            // case are then also reported a second time as invalid.
                            QDView.DisplayResults("Port: " + parent.PortIndex.ToString() + "\nStatus:  \n  " +
                                status.ToString() + "\n", true, false, false);
                            switch (status)
                            {
                                // Overvoltage, undefined error, overcurrent, needs calibration and
                                // fail are displayed but set no flags here. NeedsCalibration, for
                                // example, has to be set through its own property.
                                case StatusCode.OVERVOLTAGE:
                                    {
                                        break;
                                    }
                                case StatusCode.PDCTRLFWINVALID:
                                    {
                                        // This is the only error code that changes state. It sets
                                        // InvalidFW through the parent port's Status object rather
                                        // than writing the field directly.
                                        parent.Status.InvalidFW = true;
                                        break;
                                    }
                                case StatusCode.UNDEFINEDERROR:
                                    {
                                        break;
                                    }
                                case StatusCode.OVERCURRENT:
                                    {
                                        break;
                                    }
                                case StatusCode.NEEDSCALIBRATION:
                                    {
                                        break;
                                    }
                                case StatusCode.FAIL:
                                    {
                                        break;
                                    }
                                default:
                                    {
                                        // A negative code that no case above handles is reported
                                        // to the user as invalid.
                                        QDView.DisplayErrorCode("Port " + parent.PortIndex.ToString() + " has reported the following invalid error code: " + status.ToString());
                                        break;
                                    }
                            }
                        }
                    }
                }
                /// <summary>
                /// Read-only. It is used in the interrupt display and in the debug part of
                /// ToString.
                /// </summary>
                public TimeStamp Timestamp
                {
                    get { return timestamp; }
                }
                /// <summary>
                /// NeedsCalibration and InvalidFW are the two flags here with public setters.
                /// InvalidFW is also set by the Status setter for PDCTRLFWINVALID.
                /// </summary>
                public Boolean NeedsCalibration { get { return needsCalibration; } set { needsCalibration = value; } }
                public Boolean InvalidFW { get { return invalidFW; } set { invalidFW = value; } }

                /// <summary>
                /// Builds the status text in three blocks. Some lines are always included, and the
                /// rest appear only when the debug mode check below is true.
                /// </summary>
                public override string ToString()
                {
                    string str = "";
                    // The debug-only lines are included when the AppMode setting contains "debug",
                    // compared case-insensitively.
                    Boolean bDEBUG = (System.Convert.ToBoolean(QuadDraw.Properties.Settings.Default.AppMode.ToLower().Contains("debug")));
                    // The measurement lines are always shown. Load Enabled is added only in debug
                    // mode.
                    str = "Port " + parent.PortIndex.ToString() + " Status:\n" +
                        " Voltage: " + this.voltage.ToString() + "\n" +
                        " Current: " + this.current.ToString() + "\n" +
                        " Load: " + this.load.ToString() + "\n" +
                        " Load Mode: " + this.loadMode.ToString() + "\n" +
                        " Load Resistance (ohms): " + this.loadResistance.ToString() + "\n" +
                        " Connected: " + this.connected.ToString() + (bDEBUG ? ("\n" +
                        " Load Enabled: " + this.loadEnabled.ToString()) : "");

                    // The Type-C level is shown as 3 A, 1.5 A or Default. The PDP line is added
                    // only when a contract exists and pdp is positive. For example, pdp 45 with a
                    // contract gives "PDP: 45 W".
                    str += "\n Attached: " + this.attachState.ToString() + "\n" +
                        " E-marked Cable Attached: " + this.eCableAttached.ToString() + "\n" +
                        " Current Port Power Role: " + (this.currentPortPowerRole ? "Source" : "Sink") + "\n" +
                        " Type-C Current Level: " + (this.typeCCurrentLevel > 1 ? "3 A" : (this.typeCCurrentLevel == 1 ? "1.5 A" : "Default")) + "\n" +
                        " Contract Exists: " + this.contractState.ToString() + (!(this.pdp > 0 && this.contractState) ? "" : ("\n" +
                        " PDP: " + this.pdp.ToString() + " W")) + (bDEBUG ? ("\n" +
                        " Interrupt: " + this.interrupt.ToString()) : "");

                    // The CC polarity reads "None" when attachState is 0, so a detached port never
                    // shows CC1. CCG1 Initialized is always printed, and every other line in this
                    // block is debug-only.
                    str += (bDEBUG ? ("\n" +
                            " CC Polarity: " + ((byte)attachState > 0 ? (this.ccPolarity ? "CC2" : "CC1") : "None")) : "") +
                        (bDEBUG ? ("\n" + " Port Calibrated: " + this.portCalibrated.ToString()) : "") + "\n" +
                        " CCG1 Initialized: " + this.ccg1Initialized.ToString() + (bDEBUG ? ("\n" +
                        " Boot Mode: " + this.controllerMode.ToString()) : "") + (bDEBUG ? ("\n" +
                        " Boot Mode Req By FW: " + this.bmRequestByFW.ToString()) : "") + (bDEBUG ? ("\n" +
                        " Config Table Invalid: " + this.configTableInvalid.ToString()) : "") + (bDEBUG ? ("\n" +
                        " App Image Invalid: " + this.appImageInvalid.ToString()) : "") + (bDEBUG ? ("\n" +
                        " Invalid FW: " + this.invalidFW.ToString()) : "") + (bDEBUG ? ("\n" +
                        " Status Code: " + this.status.ToString()) : "") + (bDEBUG ? ("\n" +
                        " Timestamp: " + this.timestamp.ToString("hh:mm:ss:ms:us")) : "");

                    return str;
                }
                
                /* this is just here to keep the IDE from complaining about the aysnc getportstatus call not being awaited */
                private async Task RequestPortStatus()
                {
                    // The task returned by GetPortStatus is awaited here so that it is not left
                    // unobserved.
                    await QMController.GetPortStatus(parent.PortIndex, true, true, false);
                }
            }

            /// <summary>
            /// Decodes a request message from a sink into amps and volts. It uses the owning port's
            /// source capabilities to pick the field layout.
            /// </summary>
            public class PowerRequest
            {
                /// <summary>
                /// Currents are stored in amps and voltage in volts, after the 10 mA, 50 mA and 20
                /// mV units are scaled.
                /// </summary>
                private float maxCurrent;
                private float current;
                private Boolean capMismatch;
                private Boolean giveBack;
                /// <summary>
                /// This is the 1-based position of the selected source capability. A value of 0
                /// means nothing was decoded.
                /// </summary>
                private UInt16 objPos;
                private UInt16 peakCurrent;
                private float voltage;
                /// <summary>
                /// This is only assigned for Fixed and PPS requests. On every other path it keeps
                /// the enum's default value.
                /// </summary>
                private SourceCapability.PDO_Type type;

                /// <summary>
                /// The port p supplies the SourceCaps list that the request indexes into. A null
                /// request throws when its Length is read, and the catch turns that into an
                /// all-zero request.
                /// </summary>
                public PowerRequest(QMPort p, byte[] request)
                {
                    try
                    {
                        // Only a 1 to 4 byte request gets decoded. A longer or empty one leaves
                        // the request all zero, and type keeps its default value.
                        if (request.Length > 4 ||
                            request.Length == 0)
                        {
                            // Both the too-long and the empty case leave every field zero, the
                            // same as a failed decode.
                            voltage = maxCurrent = current = peakCurrent = 0;
                            capMismatch = giveBack = false;
                            objPos = 0;
                        }
                        else
                        {
                            // Bits 4-6 of the last byte hold a 1-based index into SourceCaps, so
                            // objPos 0 makes ElementAt(-1) throw and the catch below zeroes every
                            // field. The mask 0x7A also keeps bits 1 and 3, but the shift by 4
                            // drops them.
                            objPos = (UInt16)((request[3] & 0x7A) >> 4);
                            // The layout of the rest of the request depends on the type of the
                            // source capability it points at, so SourceCaps must already be filled
                            // before a request is decoded.
                            if (p.SourceCaps.ElementAt(objPos - 1).Type == SourceCapability.PDO_Type.Fixed)
                            {
                                // This path handles fixed supplies. The layout holds two 10 mA
                                // current fields plus flags, and no peak current is decoded.
                                type = SourceCapability.PDO_Type.Fixed;
                                peakCurrent = 0;
                                // Bits 0-9 count in 10 mA units. For example, request[0] = 0x2C
                                // with the low bits of request[1] = 0x01 gives 300 * 0.01 = 3.0 A.
                                maxCurrent = Convert.ToSingle(request[0] + ((request[1] & 0x03)
                                    << 8)) * 0.01f;
                                // Bits 10-19 are the second 10 mA field. For example, a raw value
                                // of 150 gives 1.5 A.
                                current = Convert.ToSingle((request[1] >> 2) + ((request[2] & 0x0F)
                                    << 6)) * 0.01f;
                                // Bit 26 is the capability mismatch flag and bit 27 is the
                                // give-back flag.
                                capMismatch = (request[3] & 0x04) > 0;
                                giveBack = (request[3] & 0x08) > 0;
                                // A fixed request carries no voltage of its own, so the voltage is
                                // taken from the source capability it selects.
                                voltage = p.SourceCaps[objPos - 1].Voltage;
                            }
                            else if (p.SourceCaps.ElementAt(objPos - 1).Type == SourceCapability.PDO_Type.PPS)
                            {
                                // This path handles a programmable supply, which asks for a
                                // voltage and a current instead of two currents.
                                type = SourceCapability.PDO_Type.PPS;
                                peakCurrent = 0;
                                capMismatch = (request[3] & 0x04) > 0;
                                // In a PPS request the current field is the low byte in 50 mA
                                // units. For example, 60 gives 3.0 A.
                                maxCurrent = Convert.ToSingle(request[0] & 0xFF) * (0.05f);
                                // Bits 9-19 give the output voltage in 20 mV units. For example, a
                                // raw value of 450 gives 9.0 V.
                                voltage = Convert.ToSingle((request[1] >> 1) + ((request[2] & 0x0F) << 7)) * 0.02f;
                                // A PPS request has no give-back flag or second current field
                                // here, so both are fixed at zero and ToString shows Current as 0.
                                giveBack = false;
                                current = 0;
                            }
                            else
                            {
                                // Capabilities that are neither fixed nor PPS are not decoded.
                                // objPos stays set, and all the other fields are zeroed.
                                voltage = current = maxCurrent = peakCurrent = 0;
                                // type is not assigned on this path, so it keeps its default
                                // value.
                                giveBack = capMismatch = false;
                            }
                        }
                    }
                    catch
                    {
                        // Any decode failure, such as an empty SourceCaps or an out-of-range
                        // objPos, leaves the request all zero.
                        voltage = current = maxCurrent = 0;
                        // objPos is also cleared here. A request whose objPos pointed past
                        // SourceCaps therefore reports position 0, not the value it carried.
                        capMismatch = giveBack = false;
                        peakCurrent = objPos = 0;
                    }
                }
                /// <summary>
                /// Only these four values are public. Current, peak current and give-back can be
                /// seen only through ToString.
                /// </summary>
                public float MaxCurrent { get { return maxCurrent; } }
                public Boolean CapMismatch { get { return capMismatch; } }
                public UInt16 ObjPos { get { return objPos; } }
                public float Voltage { get { return voltage; } }
                
                /// <summary>
                /// The text leaves out voltage and type. Values are printed in the units they are
                /// stored in, amps for currents.
                /// </summary>
                public override string ToString()
                {
                    string str = "";
                    str += " MaxCurrent: " + maxCurrent.ToString() + "\n" +
                        " Current: " + current.ToString() + "\n" +
                        " PeakCurrent: " + peakCurrent.ToString() + "\n" +
                        " Capabilities Mismatch: " + capMismatch.ToString() + "\n" +
                        " Give Back: " + giveBack.ToString() + "\n" +
                        " Object Position: " + objPos.ToString();
                    return str;
                }
            }

            /// <summary>
            /// Holds one sink capability, either decoded from four message bytes or built from
            /// values that are already known.
            /// </summary>
            public class SinkCapabilities
            {
                private Boolean higherCapability;
                private float voltage;
                private float maxCurrent;
                private UInt16 objPos;

                /// <summary>
                /// The object position comes from the caller rather than from the bytes. It is
                /// zeroed along with everything else if decoding throws.
                /// </summary>
                public SinkCapabilities(byte[] capabilities, UInt16 _objPos)
                {
                    try
                    {
                        // Bits 0-9 are in 10 mA units, so 300 gives 3.0 A. Fewer than 4 bytes
                        // throws an exception, and the catch zeroes the object.
                        maxCurrent = Convert.ToSingle(capabilities[0] + ((capabilities[1] & 0x03) << 8)) * 0.01f;
                        // Bits 10-19 are in 50 mV units, so 100 gives 5.0 V.
                        voltage = Convert.ToSingle((capabilities[1] >> 2) + ((capabilities[2] & 0x0F) << 6)) * 0.05f;
                        // Bit 28 is the higher capability flag.
                        higherCapability = (capabilities[3] & 0x10) > 0;
                        objPos = _objPos;
                    }
                    catch
                    {
                        maxCurrent = voltage = 0;
                        higherCapability = false;
                        objPos = 0;
                    }
                }
                /// <summary>
                /// This builds the object from values already in volts and amps. ToString
                /// multiplies both by 1000, so they must not be passed in mV or mA.
                /// </summary>
                public SinkCapabilities(float _voltage, float current, Boolean higherCap, UInt16 _objPos)
                {
                    try
                    {
                        maxCurrent = current;
                        voltage = _voltage;
                        higherCapability = higherCap;
                        objPos = _objPos;
                    }
                    catch
                    {
                        maxCurrent = voltage = 0;
                        higherCapability = false;
                        objPos = 0;
                    }
                }

                public float MaxCurrent { get { return maxCurrent; } }

                public float Voltage { get { return voltage; } }

                public Boolean HigherCapability { get { return higherCapability; } }

                public UInt16 ObjPos { get { return objPos; } }

                public override string ToString()
                {
                    string str = "";
                    // Converts back to milli-units for display. For example, 3.0 A and 5.0 V print
                    // as 3000 mA and 5000 mV.
                    str += " Max Current: " + (this.maxCurrent * 1000).ToString() + " mA \n" +
                        " Voltage: " + (this.voltage * 1000).ToString() + " mV \n" +
                        " Higher Capability: " + (higherCapability ? "Yes" : "No") + "\n" +
                        " Object Position: " + objPos.ToString() + "\n";
                    return str;
                }
            }

            /// <summary>
            /// Holds the port's application and bootloader version details, taken from a 10-byte
            /// record.
            /// </summary>
            public struct Firmware
            {
                private byte majorVersion;
                private byte minorVersion;
                private byte extCircuitVer;
                private string appInitials;
                private byte blMajorVer;
                private byte blMinorVer;
                private string blAppInitials;
                private byte blExternalCircuitSpecVersion;

                /// <summary>
                /// Bytes 0 to 4 describe the application and bytes 5 to 9 describe the bootloader,
                /// with the same field order in each half.
                /// </summary>
                public Firmware(byte[] _firmware)
                {
                    try
                    {
                        // The major, minor and external circuit versions are single raw bytes with
                        // no scaling.
                        majorVersion = _firmware[0];
                        minorVersion = _firmware[1];
                        extCircuitVer = _firmware[2];
                        // The two initial characters are stored in reverse byte order, so byte 4
                        // comes first. An array shorter than 10 bytes zeroes every field and
                        // leaves both initials empty.
                        appInitials = ((char)(_firmware[4])).ToString().ToUpper() + ((char)(_firmware[3])).ToString().ToUpper();
                        // The bootloader half mirrors the application half, including the reversed
                        // order of the two initials.
                        blMajorVer = _firmware[5];
                        blMinorVer = _firmware[6];
                        blAppInitials = ((char)(_firmware[8])).ToString().ToUpper() + ((char)(_firmware[7])).ToString().ToUpper();
                        blExternalCircuitSpecVersion = _firmware[9];
                    }
                    catch
                    {
                        // If any index is out of range, every field is reset here, including ones
                        // already read from the array. A partial record never mixes real and zero
                        // values.
                        majorVersion = minorVersion = extCircuitVer = blMajorVer = blMinorVer = blExternalCircuitSpecVersion = 0;
                        appInitials = blAppInitials = "";
                    }
                }

                public byte MajorVersion { get { return majorVersion; } }
                public byte MinorVersion { get { return minorVersion; } }
                public byte ExtCircuitVersion { get { return extCircuitVer; } }
                public string AppInitials { get { return appInitials; } }
                public byte BootMajorVersion { get { return blMajorVer; } }
                public byte BootMinorVersion { get { return blMinorVer; } }
                public string BootAppInitials { get { return blAppInitials; } }
                public byte BootExtCircuitVersion { get { return blExternalCircuitSpecVersion; } }

                /// <summary>
                /// Prints every field. The initials are shown as the characters decoded, which are
                /// already upper case.
                /// </summary>
                public override string ToString()
                {
                    string str = "";

                    str = "Port FW:\n  Major Version: " + majorVersion.ToString() + " \n" +
                         "  Minor Version: " + minorVersion.ToString() + "\n" +
                         "  External Circuit Version: " + extCircuitVer.ToString() + "\n" +
                         "  ASCII Application Initials: " + appInitials + "\n" +
                         "  Bootloader Major Version: " + blMajorVer.ToString() + "\n" +
                         "  Bootloader Minor Version: " + blMinorVer.ToString() + "\n" +
                         "  Bootloader Application Initials: " + blAppInitials + "\n" +
                         "  Bootloader External Circuit Version: " + blExternalCircuitSpecVersion.ToString();

                    return str;
                }

                public string ToVersionString()
                {
                    // This gives only major.minor. For example, 3 and 12 give "3.12".
                    return majorVersion.ToString() + "." + minorVersion.ToString();
                }
            }

            /// <summary>
            /// Holds the PPS status message: output voltage and current readings plus two status
            /// flags.
            /// </summary>
            public struct PPSStatus
            {
                private UInt16 voltage;
                private byte current;
                private byte ptf;
                private Boolean omf;

                /// <summary>
                /// The fields keep their raw counts. ToString applies the 20 mV and 50 mA scaling.
                /// </summary>
                public PPSStatus(byte[] _ppsStatus)
                {
                    try
                    {
                        // Little-endian 16-bit value. 0xFFFF means not supported, and otherwise
                        // each count is 20 mV, so 250 gives 5000 mV.
                        voltage = Convert.ToUInt16(_ppsStatus[0] | (_ppsStatus[1] << 8));
                        // 0xFF means not supported, and otherwise each count is 50 mA, so 40 gives
                        // 2000 mA.
                        current = _ppsStatus[2];
                        // Bits 1-2 of the fourth byte hold the temperature flag, which the switch
                        // in ToString maps from 0 to 3.
                        ptf = Convert.ToByte((_ppsStatus[3] & 0x6) >> 1);
                        // Bit 3 of the fourth byte is the operating mode flag: set means current
                        // foldback and clear means constant voltage.
                        omf = (_ppsStatus[3] & 0x08) > 0;
                    }
                    catch
                    {
                        // After a failure, voltage 0 prints as 0 mV rather than "Not Supported",
                        // while ptf 0 prints as "Not Supported".
                        voltage = current = ptf = 0;
                        omf = false;
                    }
                }

                public override string ToString()
                {
                    string str = "PPS Status:\n";

                    // Because voltage is 16 bits and current is 8 bits, these comparisons match
                    // only the all-ones values. For example, voltage 250 prints as 5000 mV.
                    str += " Output Voltage: " + (voltage >= 0xFFFF ? "Not Supported" : (voltage * 20).ToString() + " mV") + "\n" +
                        " Output Current: " + (current >= 0xFF ? "Not Supported" : (current * 50).ToString() + " mA") + "\n" +
                        " OMF: " + (omf ? "Current Foldback Mode" : "Constant Voltage Mode") + "\n" +
                        " PTF: ";
                    // ptf comes from a 2-bit field, so it is always in the range 0 to 3 and one
                    // case always matches.
                    switch (ptf)
                    {
                        case 0:
                            {

                                str += "Not Supported";
                                break;
                            }
                        case 1:
                            {

                                str += "Normal";
                                break;
                            }
                        case 2:
                            {

                                str += "Warning";
                                break;
                            }
                        case 3:
                            {

                                str += "Over Temperature";
                                break;
                            }
                    }
                    return str;
                }
                /// <summary>
                /// OMF is the only field with a public accessor, and it can also be set.
                /// </summary>
                public Boolean OMF { get { return omf; } set { omf = value; } }
            }

            public partial class DIResponse
            {
                /// <summary>
                /// These are the decoded parts of a Discover Identity response. vdo1 and vdo2 are
                /// assigned only for the product types that use them.
                /// </summary>
                private IDHeader header;
                private UInt32 certStat;
                private UInt16 bcdDevice;
                private UInt16 usbProductID;
                private ProductTypeVDO vdo1;
                private ProductTypeVDO vdo2;
                private PortProductType type;

                /// <summary>
                /// This decodes the ID header VDO: vendor ID, connector type, UFP and DFP product
                /// types, and a few capability bits.
                /// </summary>
                public struct IDHeader
                {
                    private UInt16 vendorid;
                    private byte connectorType;
                    private byte productTypeUFP;
                    private Boolean alternateModeSupport;
                    private byte productTypeDFP;
                    private Boolean usbCommsAsDevice;
                    private Boolean usbCommsAsHost;

                    public IDHeader(byte[] vdo)
                    {
                        try
                        {
                            // The vendor ID is little-endian. Connector type is bits 21-22, and
                            // the DFP product type is bits 23-25, which straddle bytes 2 and 3.
                            vendorid = Convert.ToUInt16(vdo[0] + (vdo[1] << 8));
                            // Bits 21 and 22 give a connector type of 0 to 3.
                            connectorType = Convert.ToByte((vdo[2] >> 5) & 0x03);
                            productTypeDFP = Convert.ToByte(((vdo[2] >> 7) & 0x01) + ((vdo[3] & 0x03) << 1));
                            alternateModeSupport = (vdo[3] & 0x04) > 0;
                            // The UFP or cable product type is bits 27-29. It is compared against
                            // PortProductType values in the DIResponse constructor.
                            productTypeUFP = Convert.ToByte((vdo[3] >> 3) & 0x07);
                            // Bits 30 and 31 say whether the partner can act as a USB device or
                            // host.
                            usbCommsAsDevice = (vdo[3] & 0x40) > 0;
                            usbCommsAsHost = (vdo[3] & 0x80) > 0;
                        }
                        catch (Exception e)
                        {
                            // Unlike the other decoders in this file, this one reports the
                            // exception to the user before falling back to zeros.
                            QDView.DisplayException(e);
                            vendorid = connectorType = productTypeUFP = productTypeDFP = 0;
                            usbCommsAsDevice = alternateModeSupport = usbCommsAsHost = false;
                        }
                    }
                    public byte ProductTypeUFP { get { return productTypeUFP; } }
                    public byte ProductTypeDFP { get { return productTypeDFP; } }
                    /// <summary>
                    /// The product types are printed in binary, so a value of 2 shows as "10". The
                    /// vendor ID is printed as four hex digits.
                    /// </summary>
                    public override string ToString()
                    {
                        string str = "ID Header VDO:\n";
                        str += "VendorID: 0x" + vendorid.ToString("X4") + "\n" +
                            "Connector Type: " + connectorType.ToString() + "\n" +
                            "Product Type UFP/eMarker: " + Convert.ToString(productTypeUFP, 2) + "\n" +
                            "Alt Mode Support: " + alternateModeSupport.ToString() + "\n" +
                            "Product Type DFP: " + Convert.ToString(productTypeDFP, 2) + "\n" +
                            "USB Comms as a Device: " + usbCommsAsDevice.ToString() + "\n" +
                            "USB Comms as a Host: " + usbCommsAsHost.ToString();
                        return str;
                    }
                }
                /// <summary>
                /// sop_prime selects how the response is read: as a cable when true or as the port
                /// partner when false. A null response throws here because this constructor has no
                /// catch.
                /// </summary>
                public DIResponse(byte[] response, Boolean sop_prime)
                {
                    // type starts as None, and only a branch that fully decodes its VDOs changes
                    // it. ToString uses this to decide which VDOs are safe to print.
                    type = PortProductType.None;

                    // The VDO parsing below needs at least the header VDOs plus one product VDO.
                    // With fewer bytes, type stays None and the header and VDOs keep their default
                    // values.
                    if (response.Length < 20)
                        return;

                    byte[] vdoBytes;

                    // The header array is reused and reassigned before each later VDO copy. This
                    // keeps the decoders from sharing one buffer.
                    vdoBytes = new byte[4];
                    // The ID header VDO starts at offset 4. Bytes 0-3 are skipped here.
                    Array.Copy(response, 4, vdoBytes, 0, 4);
                    header = new IDHeader(vdoBytes);

                    // The cert stat, bcdDevice and product ID are read little-endian by
                    // BitConverter on this platform.
                    certStat = BitConverter.ToUInt32(response, 8);

                    // bcdDevice is at offset 12 and the product ID at offset 14, both 16-bit
                    // values from the product VDO.
                    bcdDevice = BitConverter.ToUInt16(response, 12);

                    usbProductID = BitConverter.ToUInt16(response, 14);

                    /* this is a partner port */
                    if (sop_prime == false)
                    {
                        // When a partner that reports both a UFP type and a DFP type has 28 bytes,
                        // it is treated as DRD. Its DFP VDO is read from offset 24, which skips
                        // the 4 bytes at offset 20.
                        if (header.ProductTypeUFP == (byte)PortProductType.UFP || header.ProductTypeUFP == (byte)PortProductType.Hub)
                        {
                            // The UFP VDO sits at offset 16, straight after the product VDO.
                            vdoBytes = new byte[4];
                            Array.Copy(response, 16, vdoBytes, 0, 4);
                            vdo1 = new UFPvdo(vdoBytes);
                            // If the DFP VDO is absent or the response is too short, the partner
                            // is reported as a plain UFP.
                            if (header.ProductTypeDFP != (byte)PortProductType.None && response.Length >= 28)
                            {
                                vdoBytes = new byte[4];
                                Array.Copy(response, 24, vdoBytes, 0, 4);
                                vdo2 = new DFPvdo(vdoBytes);
                                type = PortProductType.DRD;
                            }
                            else type = PortProductType.UFP;
                        }
                        else if (header.ProductTypeDFP != (byte)PortProductType.None)
                        {
                            // A partner that reports only a DFP type has its DFP VDO at offset 16.
                            // A partner with neither type leaves type as None.
                            vdoBytes = new byte[4];
                            Array.Copy(response, 16, vdoBytes, 0, 4);
                            vdo2 = new DFPvdo(vdoBytes);
                            type = PortProductType.DFP;
                        }
                    }
                    /* this is a cable */
                    else
                    {
                        // For a cable, only the UFP product type field decides the layout. Each
                        // branch copies from offset 16.
                        if (header.ProductTypeUFP == (byte)PortProductType.Passive_Cable)
                        {
                            vdoBytes = new byte[4];
                            Array.Copy(response, 16, vdoBytes, 0, 4);
                            vdo1 = new PassiveVDO(vdoBytes);
                            type = PortProductType.Passive_Cable;
                        }
                        else if (header.ProductTypeUFP == (byte)PortProductType.Active_Cable && response.Length >= 24)
                        {
                            // An active cable has two VDOs, 8 bytes in total, so it needs at least
                            // 24 bytes. A shorter active cable response leaves type as None.
                            vdoBytes = new byte[8];
                            Array.Copy(response, 16, vdoBytes, 0, 8);
                            vdo1 = new ActiveVDO(vdoBytes);
                            type = PortProductType.Active_Cable;
                        }
                        else if (header.ProductTypeUFP == (byte)PortProductType.VPD)
                        {
                            // VPD uses a single 4-byte VDO, the same as a passive cable.
                            vdoBytes = new byte[4];
                            Array.Copy(response, 16, vdoBytes, 0, 4);
                            vdo1 = new VPDvdo(vdoBytes);
                            type = PortProductType.VPD;
                        }
                    }
                }
                /// <summary>
                /// None means the response was too short or its product type did not match a layout
                /// decoded here.
                /// </summary>
                public PortProductType ProductType
                {
                    get { return type; }
                }
                public ProductTypeVDO VDO1
                {
                    get { return vdo1; }
                }
                public ProductTypeVDO VDO2
                {
                    get { return vdo2; }
                }
                /// <summary>
                /// Prints the header fields first, then whichever VDOs match the product type. The
                /// bcdDevice and product ID are shown in lower-case hex.
                /// </summary>
                public override string ToString()
                {
                    string str = "Discover Identity Response:\n";
                    str += "\n" + header.ToString() + "\n\n" +
                        "Certification Status: " + certStat.ToString() + "\n\n" +
                        "bcdDevice ID: 0x" + bcdDevice.ToString("x") + "\n\n" +
                        "Product ID: 0x" + usbProductID.ToString("x");
                    // Each case prints only the VDOs that the constructor assigned for that type,
                    // so a VDO that was never set is not dereferenced.
                    switch (type)
                    {
                        case PortProductType.UFP:
                            str += "\n\n" + vdo1.ToString();
                            break;
                        case PortProductType.DFP:
                            str += "\n\n" + vdo2.ToString();
                            break;
                        case PortProductType.Passive_Cable:
                            str += "\n\n" + vdo1.ToString();
                            break;
                        case PortProductType.Active_Cable:
                            str += "\n\n" + vdo1.ToString();
                            break;
                        case PortProductType.VPD:
                            str += "\n\n" + vdo1.ToString();
                            break;
                        // DRD is the only type that prints both VDOs, UFP first and then DFP.
                        case PortProductType.DRD:
                            str += "\n\n" + vdo1.ToString() + "\n\n" + vdo2.ToString();
                            break;
                        case PortProductType.None:
                            break;
                    }
                    return str;
                }
                /// <summary>
                /// Base class for the product-type VDO decoders. Requiring a ToString override lets
                /// DIResponse print any of them without knowing which subclass it holds.
                /// </summary>
                public abstract class ProductTypeVDO
                {
                    public abstract override string ToString();
                }
                /// <summary>
                /// Decodes a 4-byte UFP VDO into speed, alternate-mode and VBUS/VCONN flags,
                /// connector type, USB capability bits and version.
                /// </summary>
                public class UFPvdo : ProductTypeVDO
                {
                    private byte usbHighestSpeed;
                    private Boolean alternateModeTBT3;
                    private Boolean alternateModeReconfigPins;
                    private Boolean alternateModeNoReconfPins;
                    private Boolean vbusRequired;
                    private Boolean vconnRequired;
                    private byte vconnPower;
                    private byte connectorType;
                    private Boolean usb2Capable;
                    private Boolean usb2BillboardOnly;
                    private Boolean usb3Capable;
                    private Boolean usb4Capable;
                    private byte version;

                    public UFPvdo(byte[] vdo)
                    {
                        // A VDO shorter than 4 bytes gives a UFP VDO that is all zero and false
                        // instead of throwing.
                        if (vdo.Count() >= 4)
                        {
                            // Bits 0-2 hold the highest USB speed, bits 3-5 are the alternate-mode
                            // flags, and bits 6-7 say whether VBUS and VCONN are required.
                            usbHighestSpeed = (byte)(vdo[0] & 0x07);
                            alternateModeTBT3 = (vdo[0] & 0x08) > 0;
                            alternateModeReconfigPins = (vdo[0] & 0x10) > 0;
                            alternateModeNoReconfPins = (vdo[0] & 0x20) > 0;
                            vbusRequired = (vdo[0] & 0x40) > 0;
                            vconnRequired = (vdo[0] & 0x80) > 0;
                            vconnPower = (byte)((vdo[1] & 0x07));
                            // Bits 22-23 hold the connector type, and bits 8-10 hold the VCONN
                            // power.
                            connectorType = (byte)((vdo[2] >> 6) & 0x03);
                            // Bits 24-27 of the fourth byte are the USB 2.0, billboard-only, USB
                            // 3.2 and USB4 capability flags.
                            usb2Capable = (vdo[3] & 0x01) > 0;
                            usb2BillboardOnly = (vdo[3] & 0x02) > 0;
                            usb3Capable = (vdo[3] & 0x04) > 0;
                            usb4Capable = (vdo[3] & 0x08) > 0;
                            // Bits 29-31 hold the VDO version.
                            version = (byte)((vdo[3] >> 5) & 0x07);
                        }
                        else
                        {
                            // Every field is zeroed explicitly here, so a short VDO prints as all
                            // zero and false.
                            usbHighestSpeed = vconnPower = connectorType = version = 0;
                            alternateModeTBT3 = alternateModeReconfigPins = alternateModeNoReconfPins =
                                vbusRequired = vconnRequired = usb2Capable = usb2BillboardOnly =
                                usb3Capable = usb4Capable = false;
                        }
                    }
                    /// <summary>
                    /// VCONN power and version are printed in binary. For example, version 3 shows
                    /// as "11", while the other numbers are shown in decimal.
                    /// </summary>
                    public override string ToString()
                    {
                        string str = "UFP VDO:\n";
                        str += "USB Highest Speed: " + usbHighestSpeed.ToString() + "\n" +
                            "TBT3 Support: " + alternateModeTBT3.ToString() + "\n" +
                            "Non-TBT3 Alt Mode that reconfigures pins Support: " + alternateModeReconfigPins.ToString() + "\n" +
                            "Alt Mode that does not reconfigure pins Support: " + alternateModeNoReconfPins.ToString() + "\n" +
                            "Vbus Required: " + vbusRequired.ToString() + "\n" +
                            "Vconn Required: " + vconnRequired.ToString() + "\n" +
                            "Vconn Power: " + Convert.ToString(vconnPower, 2) + "\n" +
                            "Connector Type: " + connectorType.ToString() + "\n" +
                            "USB 2.0 Capable: " + usb2Capable.ToString() + "\n" +
                            "USB 2.0 Billboard Only: " + usb2BillboardOnly.ToString() + "\n" +
                            "USB 3.2 Capable: " + usb3Capable.ToString() + "\n" +
                            "USB4 Capable: " + usb4Capable.ToString() + "\n" +
                            "VDO Version: " + Convert.ToString(version, 2);
                        return str;
                    }
                }
            }
        }
    }
}
