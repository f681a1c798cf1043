/*
 * Turns raw byte arrays from the tester into readable result structs: cable IR drop figures, the
 * parts of a USB Power Delivery Discover Identity response, and numbered test failures. Each
 * byte-array constructor parses inside a try block, and when the array is too short or a read
 * throws, it zeroes its fields instead of passing the error on. DiscoverID cuts its response into
 * blocks and hands them to VDMHeader, IDHeader, ProductVDO and CableVDO, then joins their ToString
 * text. Failure packs five step bytes into a long that keys CableTests.FailMessages and builds a
 * dotted step label. IDHeader reads a JSON vendor list from disk on every construction.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace QuadDraw
{
    public static partial class QMController
    {

        public partial class EPCResult
        {
            public partial struct IRDropResult
            {
                /// <summary>
                /// Reads four little-endian 32-bit values at offsets 0, 4, 8 and 12, so it needs at
                /// least 16 bytes. The last two are divided by 1000 to give the mΩ figures that
                /// ToString prints. Example: raw values 12500 and 7300 give 12.5 and 7.3, and the
                /// combined resistance is Round(19800 / 1000) = Round(19.8) = 20.
                /// </summary>
                public IRDropResult(byte[] _result)
                {
                    // BitConverter throws on a null array or one shorter than 16 bytes, and the
                    // catch below turns that into an all-zero result.
                    try
                    {
                        vbusDrop = BitConverter.ToUInt32(_result, 0);
                        groundDrop = BitConverter.ToUInt32(_result, 4);
                        vbusResistance = (decimal)BitConverter.ToUInt32(_result, 8) / 1000;
                        groundResistance = (decimal)BitConverter.ToUInt32(_result, 12) / 1000;
                        // Summing the raw values before dividing means rounding happens once.
                        // Math.Round on a decimal rounds halves to even, so a raw sum of 20500
                        // gives 20, not 21.
                        resistance = Convert.ToUInt32(Math.Round((decimal)(BitConverter.ToUInt32(_result, 8)
                            + BitConverter.ToUInt32(_result, 12)) / 1000));
                    }
                    catch
                    {
                        vbusDrop = groundDrop = resistance = 0;
                        vbusResistance = groundResistance = 0;
                    }
                }

                public uint VBUSDrop
                {
                    get { return vbusDrop; }
                }
                public uint GroundDrop
                {
                    get { return groundDrop; }
                }
                public uint Resistance
                {
                    get { return resistance; }
                }
                /// <summary>
                /// Verbose.Checked is read on each call, so the same result prints differently
                /// depending on the checkbox at that moment. Per-line resistances use one decimal
                /// place ("F1"); the combined figure is a whole number of mΩ.
                /// </summary>
                public override string ToString()
                {
                    string tS = "Cable IR Drop:\n Vbus Drop: " + vbusDrop.ToString() + " mV";
                    if (QDView.FrmResults.Verbose.Checked)
                        tS += "  ( Resistance: " + vbusResistance.ToString("F1") + " mΩ )";
                    tS += "\n Ground Drop: " + groundDrop.ToString() + " mV";
                    if (QDView.FrmResults.Verbose.Checked)
                        tS += "  ( Resistance: " + groundResistance.ToString("F1") + " mΩ )";
                    tS += "\n\nCable Resistance Over Vbus + Ground: " + resistance.ToString() + " mΩ";
                    return tS;
                }
            }

            /// <summary>
            /// Reads a 4-byte little-endian VDM header: the SVID is in the upper 16 bits, and the
            /// type, version and object position sit in byte 1. The command type is in bits 7-6 of
            /// byte 0 and the command in bits 4-0. A short array sets every field to 0.
            /// </summary>
            public struct VDMHeader
            {
                private ushort sVID;
                private byte vDMType;
                private byte structuredVDMVer;
                private byte objPos;
                private byte commandType;
                private byte command;

                /// <summary>
                /// Worked example: bytes {0x41, 0xA0, 0x00, 0xFF} give SVID 0xFF00 (bytes 2 and 3,
                /// little-endian), VDM type 1, structured version 1, object position 0, command
                /// type 1 (0x40 &gt;&gt; 6) and command 1.
                /// </summary>
                public VDMHeader(byte[] _vdmHeader)
                {
                    try
                    {
                        sVID = BitConverter.ToUInt16(_vdmHeader, 2);
                        vDMType = (byte)((_vdmHeader[1] & 0x80) >> 7);
                        structuredVDMVer = (byte)((_vdmHeader[1] & 0x60) >> 5);
                        objPos = (byte)(_vdmHeader[1] & 0x07);
                        command = (byte)(_vdmHeader[0] & 0x1F);
                        commandType = (byte)((_vdmHeader[0] & 0xC0) >> 6);
                    }
                    catch
                    {
                        sVID = vDMType = structuredVDMVer = objPos = command = commandType = 0;
                    }

                }
                /// <summary>
                /// SVID is printed as four hex digits; every other field is printed in decimal.
                /// </summary>
                public override string ToString()
                {
                    string tS = String.Empty;
                    tS += " VDM Header:\n  SVID: 0x" + sVID.ToString("X4") + "\n" +
                    "  VDM Type: " + vDMType.ToString() + "\n" +
                    "  Structured VDM Version: " + structuredVDMVer.ToString() + "\n" +
                    "  Object Position: " + objPos.ToString() + "\n" +
                    "  Command Type: " + commandType.ToString() + "\n" +
                    "  Command: " + command.ToString();
                    return tS;
                }
            }

            /// <summary>
            /// Decodes a 4-byte ID Header VDO: the VID comes from the low 16 bits, and the
            /// capability flags and product types come from bits of bytes 2 and 3.
            /// </summary>
            public struct IDHeader
            {
                private bool dataCapableUSBHost;
                private bool dataCapableUSBDevice;
                private byte productType;
                private bool modalOperationSupported;
                private byte productTypeDFP;
                private ushort vID;
                private string vendor;
                public IDHeader(byte[] _idHeader)
                {
                    try
                    {
                        vID = BitConverter.ToUInt16(_idHeader, 0);
                        // Bit 2 of byte 3; byte 3 also holds the product type in bits 5-3, device
                        // capability in bit 6 and host capability in bit 7.
                        modalOperationSupported = (_idHeader[3] & 0x04) == 0x04 ? true : false;
                        // Example: byte 3 = 0x18 gives (0x18 >> 3) = 3, which ProductTypeString
                        // shows as "Passive Cable".
                        productType = (byte)((_idHeader[3] & 0x38) >> 3);
                        // Bit 7 of byte 2 becomes bit 0, and bits 1-0 of byte 3 become bits 2-1.
                        // Example: byte 2 = 0x80 and byte 3 = 0x03 give 1 + 6 = 7.
                        productTypeDFP = (byte)(((_idHeader[2] & 0x80) >> 7) + ((_idHeader[3] & 0x03) << 1));
                        dataCapableUSBDevice = (_idHeader[3] & 0x40) == 0x40 ? true : false;
                        dataCapableUSBHost = (_idHeader[3] & 0x80) == 0x80 ? true : false;
                        vendor = "Not Found";
                        // The vendor is looked up by matching the decimal VID text against
                        // field_vid in the JSON list. With no match, or no file, the vendor stays
                        // "Not Found".
                        if (File.Exists(CableTests.VIDS_Path))
                        {
                            string searchVid = vID.ToString();
                            Newtonsoft.Json.Linq.JArray vendorList = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(CableTests.VIDS_Path));
                            // FirstOrDefault yields null when no entry matches, the ?. skips the
                            // "name" lookup, and ?? keeps "Not Found". A bad JSON file or a failed
                            // read goes to the catch instead.
                            vendor = (string)vendorList.FirstOrDefault(x => x["field_vid"].Value<string>() == searchVid)?["name"] ?? vendor;
                        }
                    }
                    catch (Exception)
                    {
                        // The catch sets the vendor to an empty string, so an empty vendor in the
                        // output means the decode failed, while "Not Found" means it only found no
                        // match.
                        modalOperationSupported = dataCapableUSBHost 
                            = dataCapableUSBDevice = false;
                        vID =  productType = productTypeDFP = 0;
                        vendor = "";
                    }
                }
                public override string ToString()
                {
                    string tS = String.Empty;
                    tS += " ID Header:\n" +
                    "  Data Capable as USB Host: " + (dataCapableUSBHost ? "Yes" : "No") + "\n  Data Capable as USB Device: " + (dataCapableUSBDevice ? "Yes" : "No") + "\n  Product Type: "
                    + ProductTypeString() + "\n  Modal Operation Supported: " + (modalOperationSupported ? "Yes" : "No") + "\n  VID: 0x" + vID.ToString("X4") +
                    "\n  (Vendor: " + vendor + ")";
                    return tS;
                }
                /// <summary>
                /// Product type values 0, 6 and 7 fall to default and print as an empty string.
                /// </summary>
                private string ProductTypeString()
                {
                    string tS = "";
                    switch (productType)
                    {
                        case 0x001:
                            tS = "Hub";
                            break;
                        case 0x002:
                            tS = "Peripheral";
                            break;
                        case 0x003:
                            tS = "Passive Cable";
                            break;
                        case 0x004:
                            tS = "Active Cable";
                            break;
                        case 0x005:
                            tS = "Alternate Mode Adapter (AMA)";
                            break;
                        default:
                            break;
                    }
                    return tS;
                }
            }

            /// <summary>
            /// The low 16 bits hold bcdDevice and the high 16 bits hold the product ID; both are
            /// printed as four lowercase hex digits.
            /// </summary>
            public struct ProductVDO
            {
                private ushort productID;
                private ushort bcdDevice;

                public ProductVDO(byte[] _productVDO)
                {
                    try
                    {
                        productID = BitConverter.ToUInt16(_productVDO, 2);
                        bcdDevice = BitConverter.ToUInt16(_productVDO, 0);
                    }
                    catch
                    {
                        productID = bcdDevice = 0;
                    }
                }
                public override string ToString()
                {
                    string tS = String.Empty;
                    tS += " Product VDO:\n  Product ID: 0x" + productID.ToString("x4") + "\n  bcdDevice: 0x" + bcdDevice.ToString("x4");
                    return tS;
                }
            }

            /// <summary>
            /// Decodes a 4-byte Cable VDO bit by bit; byte 3 holds the hardware and firmware
            /// versions and bytes 0-2 hold the cable properties.
            /// </summary>
            public struct CableVDO
            {
                private byte hwVersion;
                private byte fwVersion;
                private byte farEndCableType1;
                private bool farEndCableType2;
                private byte cableLatency;
                private byte cableTerminationType;
                private byte reserved;
                private byte vbusCurrentCap;
                private bool vbusThroughCable;
                private bool sop__present;
                private byte usbSSSupport;

                public CableVDO(byte[] _cableVDO)
                {
                    try
                    {
                        // The hardware version is the high nibble of byte 3 and the firmware
                        // version is the low nibble; byte 3 = 0x21 gives HW 2, FW 1.
                        hwVersion = (byte)((_cableVDO[3] & 0xF0) >> 4);
                        fwVersion = (byte)(_cableVDO[3] & 0x0F);
                        farEndCableType1 = (byte)((_cableVDO[2] & 0x0C) >> 2);
                        farEndCableType2 = (_cableVDO[2] & 0x02) == 0x02 ? true : false;
                        // Bit 0 of byte 2 becomes bit 3 of the latency code and byte 1 supplies
                        // the lower bits after a shift of 5. Example: byte 2 bit 0 set and byte 1
                        // = 0x20 give 8 + 1 = 9, shown as "2000ns".
                        cableLatency = (byte)(((_cableVDO[2] & 0x01) << 3) + ((_cableVDO[1] & 0xE2) >> 5));
                        cableTerminationType = (byte)((_cableVDO[1] & 0x18) >> 3);
                        reserved = (byte)(((_cableVDO[0] & 0x80) >> 7) + ((_cableVDO[1] & 0x07) << 1));
                        vbusCurrentCap = (byte)((_cableVDO[0] & 0x60) >> 5);
                        vbusThroughCable = (_cableVDO[0] & 0x10) == 0x10 ? true : false;
                        sop__present = (_cableVDO[0] & 0x08) == 0x08 ? true : false;
                        usbSSSupport = (byte)(_cableVDO[0] & 0x07);
                    }
                    catch
                    {
                        hwVersion = fwVersion = farEndCableType1 = reserved = cableLatency = cableTerminationType = usbSSSupport 
                            = vbusCurrentCap = 0;
                        farEndCableType2 = vbusThroughCable = sop__present = false;
                    }

                }
                /// <summary>
                /// Far-end code 2 prints Type-C, 3 Captive, 0 Type-A and any other value Type-B.
                /// VBUS current codes 0 and 3, and USB SS codes 3-7, print "Reserved Value Error".
                /// </summary>
                public override string ToString()
                {
                    string tS = String.Empty;
                    tS += " Cable VDO:\n  HW Version: " + hwVersion.ToString("x") + "\n" +
                    "  FW Version: " + fwVersion.ToString("x") + "\n  Far End Type-A/B/C/Captive: " +
                    (farEndCableType1 == 0x02 ? "Type-C" : farEndCableType1 == 0x03 ? "Captive" : farEndCableType1 == 0 ? "Type-A" : "Type-B") +
                    "\n  Far End Plug or Receptacle: " + (farEndCableType2 ? "RECEPTACLE" : "PLUG") + "\n  Cable Latency: " + CableLatencyString() + "\n" +
                    "  Cable Termination Type: " +
                    (cableTerminationType == 0 ? "Both ends Passive - VConn Not Required" : cableTerminationType == 1 ? "Both ends Passive - VConn Required" : cableTerminationType == 2 ? "One end Passive - One end Active - VConn Required" : "Both ends Active - Vconn Required")
                    + "\n  VBUS Current Capability: " + (vbusCurrentCap == 0x02 ? "5A" : vbusCurrentCap == 0x01 ? "3A" : "Reserved Value Error") + "\n  VBUS Through Cable: " + vbusThroughCable.ToString() + "\n  SOP\" Present: " +
                    sop__present.ToString() + "\n  USB SS Signaling Support: " + (usbSSSupport == 0x00 ? "2.0" : usbSSSupport == 0x01 ? "3.1 Gen 1" : usbSSSupport == 0x02 ? "3.1 Gen 2" : "Reserved Value Error") + "\n";
                    return tS;
                }
                /// <summary>
                /// Latency code 0 and codes above 0xA print as an empty string.
                /// </summary>
                private string CableLatencyString()
                {
                    string tS = "";
                    switch (cableLatency)
                    {
                        case 0x1:
                            tS = "Less than 10ns";
                            break;
                        case 0x2:
                            tS = "10ns to 20ns";
                            break;
                        case 0x3:
                            tS = "20ns to 30ns";
                            break;
                        case 0x4:
                            tS = "30ns to 40ns";
                            break;
                        case 0x5:
                            tS = "40ns to 50ns";
                            break;
                        case 0x6:
                            tS = "50ns to 60ns";
                            break;
                        case 0x7:
                            tS = "60ns to 70ns";
                            break;
                        case 0x8:
                            tS = "1000ns";
                            break;
                        case 0x9:
                            tS = "2000ns";
                            break;
                        case 0xA:
                            tS = "3000ns";
                            break;
                        default:
                            break;

                    }
                    return tS;
                }
            }

            /// <summary>
            /// Layout of the response: bytes 0-3 VDM header, 4-7 ID header, 8-11 the TID (shown as
            /// the Cert Stat VDO), 12-15 the product VDO and 16-19 the cable VDO, so at least 20
            /// bytes are needed.
            /// </summary>
            public struct DiscoverID
            {
                private VDMHeader vdmInfo;
                private IDHeader idInfo;
                private int tid;
                private ProductVDO productInfo;
                private CableVDO cableInfo;

                public DiscoverID(byte[] _discIDResponse)
                {
                    try
                    {
                        byte[] vdmHeader = new byte[4];
                        byte[] idHeader = new byte[4];
                        byte[] productVDO = new byte[4];
                        byte[] cableVDO = new byte[4];
                        // Array.Copy throws when the source is shorter than the range asked for,
                        // and the catch then leaves every part empty.
                        Array.Copy(_discIDResponse, vdmHeader, 4);
                        Array.Copy(_discIDResponse, 4, idHeader, 0, 4);
                        Array.Copy(_discIDResponse, 12, productVDO, 0, 4);
                        Array.Copy(_discIDResponse, 16, cableVDO, 0, 4);
                        vdmInfo = new VDMHeader(vdmHeader);
                        idInfo = new IDHeader(idHeader);
                        // The TID is read straight from the response as a signed 32-bit value
                        // rather than through its own struct.
                        tid = BitConverter.ToInt32(_discIDResponse, 8);
                        productInfo = new ProductVDO(productVDO);
                        cableInfo = new CableVDO(cableVDO);
                    }
                    catch (Exception _e)
                    {
                        // An empty response is cleared without a message, while a non-empty but
                        // malformed one is also shown through DisplayException.
                        if (_discIDResponse.Length>0)
                            QDView.DisplayException(_e);

                        // Parameterless struct construction skips parsing, so the nested fields
                        // are zero or false and IDHeader's vendor is null, which string
                        // concatenation prints as nothing.
                        vdmInfo = new VDMHeader();
                        idInfo = new IDHeader();
                        tid = 0;
                        productInfo = new ProductVDO();
                        cableInfo = new CableVDO();
                    }
                }
                public int TID
                {
                    get { return tid; }
                }
                public override string ToString()
                {
                    string tS = String.Empty;
                    tS += "Discover ID Response:\n\n" + vdmInfo.ToString() + "\n\n" +
                    idInfo.ToString() + "\n\n" + " Cert Stat VDO:\n  TID: " + tid.ToString() +
                    "\n\n" + productInfo.ToString() + "\n\n" + cableInfo.ToString();
                    return tS;
                }
            }

            /// <summary>
            /// Lets Failure print step level 3 as a lowercase Roman numeral; a byte outside 1-10
            /// has no name, and Enum.ToString then prints its decimal number.
            /// </summary>
            private enum RomanNumeral:int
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

            /// <summary>
            /// Holds five step levels of a failure; together they form the key into
            /// CableTests.FailMessages.
            /// </summary>
            public struct Failure
            {
                private byte stepLevel1;
                private byte stepLevel2;
                private byte stepLevel3;
                private byte stepLevel4;
                private byte stepLevel5AndAlt;

                /// <summary>
                /// An array shorter than 5 bytes throws part way through, and the catch resets all
                /// five levels, including those already assigned.
                /// </summary>
                public Failure(byte[] _failure)
                {
                    try
                    {
                        stepLevel1 = _failure[0];
                        stepLevel2 = _failure[1];
                        stepLevel3 = _failure[2];
                        stepLevel4 = _failure[3];
                        stepLevel5AndAlt = _failure[4];
                    }
                    catch
                    {
                        stepLevel1 = stepLevel2 = stepLevel3 = stepLevel4 = stepLevel5AndAlt = 0;
                    }
                }
                /// <summary>
                /// Does the reverse of FailNum: bits 39-32 become level 1 and bits 7-0 become level
                /// 5. Example: 0x0802030302 gives levels 8, 2, 3, 3, 2.
                /// </summary>
                public Failure(long failNum)
                {
                    stepLevel1 = (byte)((failNum >> 32) & 0xFF);
                    stepLevel2 = (byte)((failNum >> 24) & 0xFF);
                    stepLevel3 = (byte)((failNum >> 16) & 0xFF);
                    stepLevel4 = (byte)((failNum >> 8) & 0xFF);
                    stepLevel5AndAlt = (byte)(failNum & 0xFF);
                }

                public override string ToString()
                {
                    string tS = "";
                    bool sbuPatternCondition = false;
                    // Each level is added only when all earlier levels are nonzero, so the first
                    // zero ends the label. Level 2 and most level-5 values become letters (+96
                    // maps 1 to 'a').
                    string stepOut = "Step " + stepLevel1.ToString();
                    if (stepLevel2 != 0)
                    {
                        stepOut += "." + Convert.ToChar(stepLevel2 + 96);
                        if (stepLevel3 != 0)
                        {
                            stepOut += "." + ((RomanNumeral)stepLevel3).ToString();
                            if (stepLevel4 != 0)
                            {
                                stepOut += "." + stepLevel4.ToString();
                                if (stepLevel5AndAlt != 0)
                                {
                                    // Trace with levels 8, 2, 3, 3, 2: "Step 8" becomes ".b",
                                    // ".iii", ".3", and then this special case adds ".b.1", giving
                                    // "Step 8.b.iii.3.b.1". Level 5 equal to 1 takes the letter
                                    // branch instead and adds ".a".
                                    if (stepLevel1 == 8 && stepLevel2 == 2 && stepLevel3 == 3 && stepLevel4 == 3 && stepLevel5AndAlt > 1)
                                        stepOut += ".b." + (stepLevel5AndAlt - 1).ToString();
                                    else
                                        stepOut += "." + Convert.ToChar(stepLevel5AndAlt + 96);
                                }
                            }
                        }
                        else if (stepLevel5AndAlt != 0)
                        {
                            // Level 2 set, level 3 zero and level 5 set mark an SBU pattern case.
                            // The label stops at level 2, and level 4 + 1 becomes the pattern
                            // number printed above it.
                            sbuPatternCondition = true;
                        }
                    }
                    string failMessage = "";
                    try
                    {
                        // A failure number with no entry, or any other error in the lookup, falls
                        // back to the fixed "not found" text.
                        failMessage = CableTests.FailMessages[FailNum()];
                    }
                    catch
                    {
                        failMessage = "Failure Message not found.";
                    }
                    string condOut = sbuPatternCondition ? "Condition: SBU Test Pattern " + (stepLevel4 + 1).ToString() + "\n" : "";
                    tS = condOut + stepOut + ": \n" + failMessage;
                    return tS;
                }
                public long FailNum()
                {
                    // Example: levels 8, 2, 3, 3, 2 give 0x0802030302. The long keeps level 1
                    // above bit 31 without overflow.
                    return ((long)stepLevel1 << 32) + ((long)stepLevel2 << 24) + ((long)stepLevel3 << 16) + ((long)stepLevel4 << 8) + stepLevel5AndAlt;
                }
            }
        }
    }
}
