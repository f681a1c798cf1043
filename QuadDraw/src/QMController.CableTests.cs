/*
 * Decodes the binary reports of USB-C cable tests run on a QuadraMAX, and runs those tests one at
 * a time. EPC1, EPC2 and EPC3 each take a shared busy flag and send a test number through
 * TestCable. They then poll until SaveResult stores the device's reply in TestResult or a timeout
 * passes, and print the parsed report followed by PASS or FAIL. EPCResult splits a report into a
 * header, a Discover ID response, five-byte failure records and a test-specific payload; the
 * nested structs decode USB Power Delivery data objects bit by bit and turn failure codes into
 * step labels and messages. A vendor list, downloaded when CableTests is first used, supplies
 * vendor names to IDHeader, and each byte-array parser falls back to zeroed, empty or default
 * fields when its input cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace QuadDraw
{
    public static partial class QMController
    {


        public partial class SNKResult
        {
            //For Data Structure definition, see USB Power Delivery r3.0 v1.2 section 6.4.4.3                                
            public partial struct IDHeader
            {
                /// <summary>
                /// Reads a four-byte ID Header VDO with byte 0 as the least significant. The VID is
                /// bytes 0-1, and the flags come from byte 3: bit 31 host, bit 30 device, bits
                /// 27-29 product type and bit 26 modal operation. A null or too-short array lands
                /// in the catch and zeroes every field.
                /// </summary>
                public IDHeader(byte[] _idHeader)
                {
                    try
                    {
                        vID = BitConverter.ToUInt16(_idHeader, 0);
                        modalOperationSupported = (((_idHeader[3] & 0x4) == 0x4) ? true : false);
                        productType = (byte)((_idHeader[3] & 0x38) >> 3);
                        // Bit 23 becomes bit 0 of the DFP type and bits 24-25 become bits 1-2; for
                        // example byte 2 = 0x80 and byte 3 = 0x01 give 1 + 2 = 3, which
                        // ProductTypeDFPString prints as "Power Brick".
                        productTypeDFP = (byte)(((_idHeader[2] & 0x80) >> 7) + ((_idHeader[3] & 0x3) << 1));
                        dataCapableUSBDevice = (((_idHeader[3] & 0x40) == 0x40) ? true : false);
                        dataCapableUSBHost = (((_idHeader[3] & 0x80) == 0x80) ? true : false);
                        vendor = "Not Found";

                        // The vendor lookup runs only when the file checked here exists; otherwise
                        // vendor stays "Not Found". A read or JSON parse error is caught below and
                        // clears every field, including the VID already decoded.
                        if (File.Exists(SinkTests.VIDS_Path))
                        {
                            // The list's "field_vid" entries are matched as decimal text, so VID
                            // 0x1234 is looked up as "4660", and the first entry with that text
                            // wins.
                            string searchVid = vID.ToString();

                            // Using CableTests here runs its static constructor on first use,
                            // which tries to download the vendor list before this read happens.
                            JArray jArray = JArray.Parse(File.ReadAllText(CableTests.VIDS_Path));
                            JToken match = jArray.FirstOrDefault(x => (string)x["field_vid"] == searchVid);
                            if (match != null) vendor = (string)match["name"];
                        }
                    }
                    catch
                    {
                        // The fallback leaves a fully zeroed header; vendor becomes an empty
                        // string, which ToString prints as "(Vendor: )".
                        vID = 0;
                        productType = productTypeDFP = 0;
                        vendor = "";
                        dataCapableUSBDevice = dataCapableUSBHost = modalOperationSupported = false;
                    }
                }

                /// <summary>
                /// Builds a block with the title indented one space and each field two; the DFP
                /// line is left out when that type is 0, and the VID prints as four upper-case hex
                /// digits, so VID 26 shows as 0x001A.
                /// </summary>
                public override string ToString()
                {
                    string str = "";

                    str += (" ID Header:" +
                        "\n  Data Capable as USB Host: " + ((dataCapableUSBHost) ? "Yes" : "No") +
                        "\n  Data Capable as USB Device: " + ((dataCapableUSBDevice) ? "Yes" : "No") +
                        "\n  Product Type: " + ProductTypeString() +
                        ((productTypeDFP != 0x0) ? ("\n  Product Type DFP: " + ProductTypeDFPString()) : "") +
                        "\n  Modal Operation Supported: " + ((modalOperationSupported) ? "Yes" : "No") +
                        "\n  VID: 0x" + vID.ToString("X4") +
                        "\n  (Vendor: " + vendor + ")");

                    return str;
                }

                /// <summary>
                /// Maps the three-bit product type to text; 0, 6 and 7 have no case and give an
                /// empty string.
                /// </summary>
                private string ProductTypeString()
                {
                    string str = "";
                    switch (productType)
                    {
                        case 1:
                            str = "Hub";
                            break;
                        case 2:
                            str = "Peripheral";
                            break;
                        case 3:
                            str = "Passive Cable";
                            break;
                        case 4:
                            str = "Active Cable";
                            break;
                        case 5:
                            str = "Alternate Mode Adapter (AMA)";
                            break;
                    }

                    return str;
                }
                /// <summary>
                /// Same mapping for the three-bit DFP type; 0, 5, 6 and 7 give an empty string,
                /// though ToString never asks for 0.
                /// </summary>
                private string ProductTypeDFPString()
                {
                    string str = "";
                    switch (productTypeDFP)
                    {
                        case 1:
                            str = "Hub";
                            break;
                        case 2:
                            str = "Host";
                            break;
                        case 3:
                            str = "Power Brick";
                            break;
                        case 4:
                            str = "Alternate Mode Controller";
                            break;
                    }

                    return str;

                }
            }

            /// <summary>
            /// Holds the Product VDO: bcdDevice from bytes 0-1 and the product ID from bytes 2-3,
            /// both read by BitConverter. An array shorter than four bytes throws on the first
            /// read, and both fields are zeroed.
            /// </summary>
            public struct ProductVDO
            {
                private UInt16 productID;
                private UInt16 bcdDevice;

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

                /// <summary>
                /// Prints both fields as four lower-case hex digits, unlike the upper-case VID in
                /// IDHeader.
                /// </summary>
                public override string ToString()
                {
                    string str = "";

                    str += (" Product VDO:" +
                        "\n  Product ID: 0x" + productID.ToString("x4") +
                        "\n  bcdDevice: 0x" + bcdDevice.ToString("x4"));

                    return str;
                }

            }
            /// <summary>
            /// Splits a Discover Identity response into its data objects by fixed offsets: bytes
            /// 0-3 VDM header, 4-7 ID header, 8-11 the cert stat value kept as TID, 12-15 product
            /// VDO and 16-19 AMA VDO.
            /// </summary>
            public struct DiscoverID
            {
                private VDMHeader vdmInfo;
                private IDHeader idInfo;
                private int tid;
                private ProductVDO productInfo;
                private AMAVDO amaInfo;

                /// <summary>
                /// Fewer than 20 bytes makes one of the copies throw, and the catch then replaces
                /// every part with its default value rather than keeping the parts already parsed.
                /// </summary>
                public DiscoverID(byte[] _discIDResponse)
                {
                    try
                    {
                        byte[] vdmData = new byte[4];
                        byte[] idData = new byte[4];
                        byte[] productData = new byte[4];
                        byte[] amaData = new byte[4];

                        Array.Copy(_discIDResponse, vdmData, 4);
                        Array.Copy(_discIDResponse, 4, idData, 0, 4);
                        Array.Copy(_discIDResponse, 12, productData, 0, 4);
                        Array.Copy(_discIDResponse, 16, amaData, 0, 4);

                        vdmInfo = new VDMHeader(vdmData);
                        idInfo = new IDHeader(idData);
                        // The four cert stat bytes are read as a signed int, so a value with the
                        // top bit set prints as negative.
                        tid = BitConverter.ToInt32(_discIDResponse, 8);
                        productInfo = new ProductVDO(productData);
                        amaInfo = new AMAVDO(amaData);
                    }
                    catch
                    {
                        vdmInfo = new VDMHeader();
                        idInfo = new IDHeader();
                        tid = 0;
                        productInfo = new ProductVDO();
                        amaInfo = new AMAVDO();
                    }
                }

                public int TID
                {
                    get
                    {
                        return tid;
                    }
                }
                /// <summary>
                /// Joins the parts in wire order with blank lines between them, labelling the TID
                /// block as the Cert Stat VDO.
                /// </summary>
                public override string ToString()
                {
                    string str = "";

                    str += ("Discover ID Response:\n\n" +
                        vdmInfo.ToString() + "\n\n" +
                        idInfo.ToString() + "\n\n" +
                        " Cert Stat VDO:\n" +
                        "  TID: " + tid.ToString() + "\n\n" +
                        productInfo.ToString() + "\n\n" +
                        amaInfo.ToString());

                    return str;
                }

            }
            /// <summary>
            /// Decodes an Alternate Mode Adapter VDO with byte 0 as the least significant. Byte 3
            /// holds the hardware and firmware version nibbles, and byte 1 the four directionality
            /// flags in bits 8-11. Byte 0 holds the VCONN power code in bits 5-7, the VCONN and
            /// VBUS required flags in bits 4 and 3, and the SuperSpeed code in bits 0-2.
            /// </summary>
            public struct AMAVDO
            {
                private byte hwVersion;
                private byte fwVersion;
                private bool sstx1DirSupport;
                private bool sstx2DirSupport;
                private bool ssrx1DirSupport;
                private bool ssrx2DirSupport;
                private UInt16 reserved;
                private byte vconnPower;
                private bool vconnRequired;
                private bool vbusRequired;
                private byte usbSSSupport;

                public AMAVDO(byte[] _amaVDO)
                {
                    try
                    {
                        hwVersion = (byte)((_amaVDO[3] & 0xF0) >> 4);
                        fwVersion = (byte)((_amaVDO[3] & 0xF));
                        // reserved keeps byte 1's high nibble in its low byte and byte 2 in its
                        // high byte, so its bits 4-15 are VDO bits 12-23 and its low nibble is
                        // always zero.
                        reserved = (UInt16)((_amaVDO[1] & 0xf0) + (_amaVDO[2] << 8));
                        sstx1DirSupport = (((_amaVDO[1] & 0x8) == 0x8) ? true : false);
                        sstx2DirSupport = (((_amaVDO[1] & 0x4) == 0x4) ? true : false);
                        ssrx1DirSupport = (((_amaVDO[1] & 0x2) == 0x2) ? true : false);
                        ssrx2DirSupport = (((_amaVDO[1] & 0x1) == 0x1) ? true : false);
                        // For byte 0 = 0x2A: the power code is (0x2A & 0xE0) >> 5 = 1 ("1.5W"),
                        // VCONN required is off since bit 0x10 is clear, VBUS required is on since
                        // bit 0x08 is set, and the SuperSpeed code is 0x2A & 7 = 2 ("3.1 Gen 2").
                        vconnPower = (byte)((_amaVDO[0] & 0xe0) >> 5);
                        vconnRequired = (((_amaVDO[0] & 0x10) == 0x10) ? true : false);
                        vbusRequired = (((_amaVDO[0] & 0x8) == 0x8) ? true : false);
                        usbSSSupport = (byte)(_amaVDO[0] & 0x7);
                    }
                    catch
                    {
                        hwVersion = fwVersion = vconnPower = usbSSSupport = 0;
                        sstx1DirSupport = sstx2DirSupport = ssrx1DirSupport = ssrx2DirSupport = vconnRequired = vbusRequired = false;
                        reserved = 0;
                    }
                }

                /// <summary>
                /// Versions print as single hex digits; SuperSpeed codes 0-3 map to text, and 4-7
                /// print as "Reserved Value Error".
                /// </summary>
                public override string ToString()
                {
                    string str = "";

                    str += (" AMA VDO:\n" +
                        "  HW Version: " + hwVersion.ToString("x") +
                        "\n  FW Version: " + fwVersion.ToString("x") +
                        "\n  SSTX1 Directionality Support: " + ((sstx1DirSupport) ? "Yes" : "No") +
                        "\n  SSTX2 Directionality Support: " + ((sstx2DirSupport) ? "Yes" : "No") +
                        "\n  SSRX1 Directionality Support: " + ((ssrx1DirSupport) ? "Yes" : "No") +
                        "\n  SSRX2 Directionality Support: " + ((ssrx2DirSupport) ? "Yes" : "No") +
                        "\n  VCONN Power Needed: " + (VconnPowerString()) +
                        "\n  VCONN Required: " + ((vconnRequired) ? "Yes" : "No") +
                        "\n  VBUS Required: " + ((vbusRequired) ? "Yes" : "No") +
                        "\n  USB SS Signaling Support: " +
                            ((usbSSSupport == 0) ? "2.0" :
                            ((usbSSSupport == 1) ? "3.1 Gen 1" :
                            ((usbSSSupport == 2) ? "3.1 Gen 2" :
                            ((usbSSSupport == 3) ? "2.0 Billboard Only" : "Reserved Value Error")))) + "\n");
                    return str;
                }

                /// <summary>
                /// Maps the three-bit VCONN power code to watts; code 7 has no case and yields an
                /// empty string.
                /// </summary>
                private string VconnPowerString()
                {
                    string str = "";
                    switch (vconnPower)
                    {
                        case 0:
                            str = "1W";
                            break;
                        case 1:
                            str = "1.5W";
                            break;
                        case 2:
                            str = "2W";
                            break;
                        case 3:
                            str = "3W";
                            break;
                        case 4:
                            str = "4W";
                            break;
                        case 5:
                            str = "5W";
                            break;
                        case 6:
                            str = "6W";
                            break;
                    }

                    return str;

                }



            }
            /// <summary>
            /// One failure record: five levels naming the test step where the failure occurred,
            /// level 1 being the top. Packed into a 40-bit number by FailNum, with level 1 highest,
            /// they key FailMessages.
            /// </summary>
            public struct Failure
            {
                byte stepLevel1;
                byte stepLevel2;
                byte stepLevel3;
                byte stepLevel4;
                byte stepLevel5AndAlt;

                /// <summary>
                /// Takes the first five bytes as levels 1-5; fewer than five bytes zeroes every
                /// level, even those already read.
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
                /// Unpacks a number built by FailNum: 0x802030301 gives levels 8, 2, 3, 3 and 1.
                /// Bits above 39 are dropped.
                /// </summary>
                public Failure(long failNum)
                {
                    stepLevel1 = (byte)((failNum >> 32) & 0xFF);
                    stepLevel2 = (byte)((failNum >> 24) & 0xFF);
                    stepLevel3 = (byte)((failNum >> 16) & 0xFF);
                    stepLevel4 = (byte)((failNum >> 8) & 0xFF);
                    stepLevel5AndAlt = (byte)(failNum & 0xFF);
                }

                /// <summary>
                /// Builds a label such as "Step 8.b.iii.3.a" for 0x802030301. Level 2 prints as a
                /// letter, level 3 as a Roman numeral, level 4 as a number and level 5 as a letter.
                /// Each level prints only when it and every level between it and level 1 are
                /// non-zero.
                /// </summary>
                public override string ToString()
                {
                    string str = "";
                    bool sbuPatternCondition = false;

                    string stepString = "Step " + stepLevel1.ToString();
                    if (stepLevel2 != 0)
                    {
                        // Adding 96 turns 1 into 'a' and 2 into 'b', since 'a' is character 97.
                        stepString += "." + Convert.ToChar(stepLevel2 + 96).ToString();
                        if (stepLevel3 != 0)
                        {
                            // Level 3 prints as a Roman numeral through RomanNumeral; values above 10
                            // print as the plain number.
                            stepString += "." + ((RomanNumeral)stepLevel3).ToString();
                            if (stepLevel4 != 0)
                            {
                                stepString += "." + (stepLevel4).ToString();
                                if (stepLevel5AndAlt != 0)
                                    stepString += "." + Convert.ToChar(stepLevel5AndAlt + 96).ToString();
                            }
                        }
                        else
                        {
                            // With level 3 zero, a non-zero level 5 marks an SBU pattern case, and
                            // level 4 then picks the pattern, shown one-based. For 0x701000101 the
                            // label is "Step 7.a" with "Condition: SBU Test Pattern 2".
                            if (stepLevel5AndAlt != 0)
                            {
                                sbuPatternCondition = true;
                            }
                        }
                    }
                    string failMessage = "";
                    // The message is looked up by the full 40-bit number; a code with no entry
                    // throws KeyNotFoundException, which the catch turns into a fixed text.
                    try
                    {
                        failMessage = CableTests.FailMessages[FailNum()];
                    }
                    catch
                    {
                        failMessage = "Failure Message not found.";
                    }
                    string condString = ((sbuPatternCondition) ? ("Condition: SBU Test Pattern " + (stepLevel4+1).ToString() + "\n") : "");

                    str += condString + stepString + ": \n" + failMessage;
                    return str;
                }

                /// <summary>
                /// Packs level 1 into bits 32-39 down to level 5 in bits 0-7. The casts to long are
                /// needed, since C# masks int shift counts to five bits, so an int shifted by 32
                /// would not move at all.
                /// </summary>
                public long FailNum()
                {
                    return ((long)(stepLevel1) << 32) + ((long)(stepLevel2) << 24) + ((long)(stepLevel3) << 16) + ((long)(stepLevel4) << 8) + stepLevel5AndAlt;
                }

            }

            /// <summary>
            /// Labels level 3 of a failure step; only 1 to 10 have names, so any other value prints
            /// as its plain number.
            /// </summary>
            private enum RomanNumeral
            {
                i = 0x1,
                ii = 0x2,
                iii = 0x3,
                iv = 0x4,
                v = 0x5,
                vi = 0x6,
                vii = 0x7,
                viii = 0x8,
                ix = 0x9,
                x = 0xA
            }
        }

        /// <summary>
        /// Runs one cable test at a time and holds the state shared between the running EPC method
        /// and SaveResult, which receives the device's report.
        /// </summary>
        public static class CableTests
        {
            /// <summary>
            /// Guards only the check-and-set of TestLockOn; the EPC methods spin on it until the
            /// flag is free, and clear the flag in their finally blocks without taking the lock.
            /// </summary>
            private static object CableTestLock = new object();
            /// <summary>
            /// True while an EPC method waits for a report; SaveResult clears it when the report
            /// arrives, and the EPC method's finally block clears it after a timeout or
            /// cancellation.
            /// </summary>
            private static bool WaitTestResponse = false;
            // The test number of the reply awaited, as sent to TestCable
            private static byte WaitTestNum = 0;
            /// <summary>
            /// The last report accepted by SaveResult. The initial value comes from an empty array,
            /// so until a report arrives it reads as test 0 with status FAIL and prints nothing on
            /// creation.
            /// </summary>
            private static EPCResult TestResult = new EPCResult(new byte[0]);
            /// <summary>
            /// Full path of the vendor list, set by the static constructor.
            /// </summary>
            private static string vids_file = "";
            private static bool TestLockOn = false;

            /// <summary>
            /// Maps each 40-bit failure code, as built by Failure.FailNum, to its message; for
            /// example 0x303030000 is step 3.c.iii. A repeated key would make the type initializer
            /// throw, and a code with no entry prints a fallback text.
            /// </summary>
            public static Dictionary<Int64, string> FailMessages = new Dictionary<long, string>() { { 0x301000000, "There was no Discover ID response within 500ms" },
            { 0x302010000, "VDM Header field 'SVID' != 0xFF00" },
            { 0x302020000, "VDM Header field 'VDMType' != 1" },
            { 0x302030000, "VDM Header field 'Structured VDM Version' != 00b or 01b" },
            { 0x302040000, "VDM Header field 'Object Position' != 0" },
            { 0x302050000, "VDM Header field 'Command Type' != 1" },
            { 0x302060000, "VDM Header field 'Command' != 1" },
            { 0x303010000, "ID Header field 'USB Data Device Capable' != 0" },
            { 0x303020000, "ID Header field 'USB Data Host Capable' != 0" },
            { 0x303030000, "ID Header field 'Product Typ'e != 3 or 4" },
            { 0x306010000, "CableVDO field 'Far End Plug or Receptacle Type 1' != 2" },
            { 0x306020000, "CableVDO Reserved bit 17 != 0" },
            { 0x601000000, "There was no Discover SVIDs response within 100ms" },
            { 0x602010000, "VDMHeader field 'SVID' != 0xFF00" },
            { 0x602020000, "VDMHeader field 'VDMType' != 1" },
            { 0x602030000, "VDMHeader field 'Structured VDM Version' != 00b or 01b" },
            { 0x602040000, "VDMHeader field 'Object Position' != 0" },
            { 0x602050000, "VDMHeader field 'Command' != 2" },
            { 0x703000000, "There was no Discover SVIDs ACK response within 500ms" },
            { 0x801000000, "Discover Idendity ID Header field 'Supports Multi-Modal Operation' != 1" },
            { 0x802020000, "There was no Discover Modes response within 500ms" },
            { 0x802020101, "VDMHeader field 'VDMType' != 1" },
            { 0x802020102, "VDMHeader field Structured VDM Version != 00b or 01b" },
            { 0x802020103, "VDMHeader field Object Position != 0" },
            { 0x802020104, "VDMHeader field Command Type != 1" },
            { 0x802020105, "VDMHeader field Command != 3" },
            { 0x802030301, "There was no Enter Mode response within 500ms" },
            { 0x802030302, "VDMHeader field 'VDMType' != 1" },
            { 0x802030303, "VDMHeader field Structured VDM Version != 00b or 01b" },
            { 0x802030304, "VDMHeader field Object Position != Mode Index" },
            { 0x802030305, "VDMHeader field Command != 4" },
            { 0x802030401, "There was no Exit Mode response within 500ms" },
            { 0x802030402, "VDMHeader field Command Type != 1" },
            { 0x400000000, "There was no Discover ID response within 500ms" },
            { 0x401010000, "The QuadraMAX failed to pull 5 A" },
            { 0x402010000, "The QuadraMAX failed to pull 3 A" },
            { 0x501000000, "The Ground IR Drop is greater than 250mV" },
            { 0x502010000, "The Vbus IR Drop is greater than 250mV" },
            { 0x502000000, "The Vbus IR Drop is greater than 500mV" },
            { 0x701000001, "There was no Discover ID response within 500ms" },
            { 0x701000002, "VDMHeader field Command Type != 1" },
            { 0x701000101, "There was no Discover ID response within 500ms" },
            { 0x701000102, "VDMHeader field Command Type != 1" },
            { 0x701000201, "There was no Discover ID response within 500ms" },
            { 0x701000202, "VDMHeader field Command Type != 1" },
            { 0x701000301, "There was no Discover ID response within 500ms" },
            { 0x701000302, "VDMHeader field Command Type != 1" }, };


            /// <summary>
            /// Runs once, when CableTests is first used, and blocks that caller while it refreshes
            /// the vendor list. The current file is renamed with an "_old" suffix and a fresh copy
            /// is downloaded to the same path; the old copy is deleted on success or renamed back
            /// on failure. VendorsFile is appended to the common application data folder with no
            /// separator added, so any separator must come from the setting.
            /// </summary>
            static CableTests()
            {
                vids_file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Properties.Settings.Default.VendorsFile;
                string old_file = vids_file + "_old";
                if (File.Exists(vids_file))
                {
                    // An older backup is removed first because File.Move fails when the
                    // destination already exists.
                    if (File.Exists(old_file)) File.Delete(old_file);
                    File.Move(vids_file, old_file);
                }
                try
                {
                    using (WebClient webCli = new WebClient())
                    {
                        // Creates the folder on a first run; CreateDirectory does nothing when the
                        // folder already exists.
                        Directory.CreateDirectory(Path.GetDirectoryName(vids_file));
                        webCli.DownloadFile(new Uri(Properties.Settings.Default.VendorsFileURL), vids_file);
                        // The backup is deleted only after the download has finished; File.Delete
                        // does not throw when no backup was made.
                        File.Delete(old_file);
                    }
                }
                catch
                {
                    // Puts the previous list back at vids_file, if one was moved aside, so the
                    // last downloaded copy stays in use.
                    if (File.Exists(old_file)) File.Move(old_file, vids_file);
                }
            }

            /// <summary>
            /// Returns true when GetQuadraMAX(0) returns a device and false when it returns null;
            /// it does nothing else to prepare the tests.
            /// </summary>
            public static bool InitializeTests()
            {
                bool success = true;
                QuadraMAX qm_dev = GetQuadraMAX(0);

                if (qm_dev == null) success = false;
                return success;
            }

            public static EPCResult LastTestResult
            {
                get
                {
                    return TestResult;
                }
            }

            /// <summary>
            /// Runs test 1 (standard VDMs) on QuadraMAX qmNum and returns true on PASS. After the
            /// header is printed it claims the busy flag and sets WaitTestNum before
            /// WaitTestResponse, so SaveResult accepts only this test's report. TestCable then
            /// sends the request, and the loop waits for the report. PASS needs a report within the
            /// timeout whose status is not negative; on cancellation the finally block prints FAIL
            /// and frees the flag before the exception is rethrown.
            /// </summary>
            public async static Task<bool> EPC1(ushort qmNum, CancellationToken ct)
            {
                bool success = true;
                // Cancellation here, before the try, prints nothing and leaves the busy flag
                // alone.
                ct.ThrowIfCancellationRequested();
                try
                {
                    QDView.DisplayResults("", false, false, false);
                    QDView.DisplayResults("--------------------------------------------", false, false, false);
                    QDView.DisplayResults("EPC.1 Standard VDMs Test", false, false, false);
                    QDView.DisplayResults("--------------------------------------------", false, false, false);
                    QDView.DisplayResults("", false, false, false);


                    bool lock_set = false;

                    // Busy-waits on this thread, without awaiting, until no other EPC test holds
                    // TestLockOn; the lock only makes the check and the set one step, and the
                    // cancellation token is not checked while spinning.
                    while (!lock_set)
                    {
                        lock (CableTestLock)
                        {
                            if (!TestLockOn)
                            {
                                TestLockOn = true;
                                lock_set = true;
                            }
                        }
                    }

                    WaitTestNum = 1;
                    WaitTestResponse = true;
                    // The report may already have arrived by the time TestCable completes;
                    // SaveResult has then cleared WaitTestResponse and the loop below does not
                    // run.
                    await TestCable(qmNum, 1);

                    // Counts down in 10 ms steps, about 500 polls, and reaches exactly 0 because
                    // it starts at a multiple of 10; Task.Delay can sleep longer than asked, so
                    // the real wait can exceed 5 seconds.
                    int timeout = 5000; //5 seconds
                    while (WaitTestResponse)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (timeout == 0)
                        {
                            success = false;
                            break;
                        }
                        await Task.Delay(10);
                        timeout -= 10;
                    }

                }
                catch (OperationCanceledException oce)
                {
                    success = false;
                    throw (oce);
                }
                finally
                {
                    // A report is checked and printed only when it arrived in time; after a
                    // timeout TestResult may still hold an older report, so it is not shown.
                    if (success)
                    {
                        if (TestResult.Status < 0) success = false;

                        QDView.DisplayResults(TestResult.ToString(), false, false, false);
                    }

                    QDView.DisplayResults("", false, false, false);

                    QDView.DisplayResults("Test Result:", false, false, false);
                    if (success) QDView.DisplayResults("PASS", false, false, false);
                    else QDView.DisplayResults("FAIL", false, false, false);

                    QDView.DisplayResults("", false, false, false);

                    // Clearing both flags here frees the next test even after a timeout or an
                    // exception.
                    WaitTestResponse = false;
                    TestLockOn = false;
                }


                return success;
            }

            /// <summary>
            /// Two-argument form for callers that never calibrate; it passes false explicitly to
            /// the three-parameter overload.
            /// </summary>
            public async static Task<bool> EPC2(ushort qmNum, CancellationToken ct)
            {
                return await EPC2(qmNum, ct, false);
            }

            /// <summary>
            /// Runs test 2 (IR drop) the same way as EPC1, but passes the calibration flag to
            /// TestCable and waits up to 10 seconds, about 1000 polls. Status NOPDCONTRACT does not
            /// fail the test; only other negative status codes do.
            /// </summary>
            public async static Task<bool> EPC2(ushort qmNum, CancellationToken ct, bool calibration = false)
            {
                bool success = true;
                ct.ThrowIfCancellationRequested();
                try
                {
                    QDView.DisplayResults("", false, false, false);
                    QDView.DisplayResults("--------------------------------------------", false, false, false);
                    QDView.DisplayResults("EPC.2 IR Drop Test", false, false, false);
                    QDView.DisplayResults("--------------------------------------------", false, false, false);
                    QDView.DisplayResults("", false, false, false);

                    bool lock_set = false;

                    while (!lock_set)
                    {
                        lock (CableTestLock)
                        {
                            if (!TestLockOn)
                            {
                                TestLockOn = true;
                                lock_set = true;
                            }
                        }
                    }

                    WaitTestNum = 2;
                    WaitTestResponse = true;
                    await TestCable(qmNum, 2, calibration);

                    int timeout = 10000; //10 seconds
                    while (WaitTestResponse)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (timeout == 0)
                        {
                            success = false;
                            break;
                        }
                        await Task.Delay(10);
                        timeout -= 10;
                    }

                }
                catch (OperationCanceledException oce)
                {
                    success = false;
                    throw (oce);
                }
                finally
                {
                    if (success)
                    {
                        if (TestResult.Status < 0 &&
                            TestResult.Status != QuadraMAX.StatusCode.NOPDCONTRACT) success = false;

                        QDView.DisplayResults(TestResult.ToString(), false, false, false);
                    }

                    QDView.DisplayResults("", false, false, false);

                    QDView.DisplayResults("Test Result:", false, false, false);
                    if (success) QDView.DisplayResults("PASS", false, false, false);
                    else QDView.DisplayResults("FAIL", false, false, false);

                    QDView.DisplayResults("", false, false, false);

                    WaitTestResponse = false;
                    TestLockOn = false;
                }


                return success;
            }

            /// <summary>
            /// Runs the stress test the same way as EPC1, but sends test number 4, not 3, and sets
            /// WaitTestNum to match, so SaveResult accepts a report whose byte 0 is 4. It waits up
            /// to 30 seconds, about 3000 polls.
            /// </summary>
            public async static Task<bool> EPC3(ushort qmNum, CancellationToken ct)
            {
                bool success = true;
                ct.ThrowIfCancellationRequested();

                try
                {
                    QDView.DisplayResults("", false, false, false);
                    QDView.DisplayResults("--------------------------------------------", false, false, false);
                    QDView.DisplayResults("EPC.3 Stress Test", false, false, false);
                    QDView.DisplayResults("--------------------------------------------", false, false, false);
                    QDView.DisplayResults("", false, false, false);

                    bool lock_set = false;

                    while (!lock_set)
                    {
                        lock (CableTestLock)
                        {
                            if (!TestLockOn)
                            {
                                TestLockOn = true;
                                lock_set = true;
                            }
                        }
                    }

                    WaitTestNum = 4;
                    WaitTestResponse = true;
                    await TestCable(qmNum, 4);

                    int timeout = 30000; //30 seconds
                    while (WaitTestResponse)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (timeout == 0)
                        {
                            success = false;
                            break;
                        }
                        await Task.Delay(10);
                        timeout -= 10;
                    }
                }
                catch (OperationCanceledException oce)
                {
                    success = false;
                    throw (oce);
                }
                finally
                {
                    if (success)
                    {
                        if (TestResult.Status < 0) success = false;

                        QDView.DisplayResults(TestResult.ToString(), false, false, false);
                    }

                    QDView.DisplayResults("", false, false, false);

                    QDView.DisplayResults("Test Result:", false, false, false);
                    if (success) QDView.DisplayResults("PASS", false, false, false);
                    else QDView.DisplayResults("FAIL", false, false, false);

                    QDView.DisplayResults("", false, false, false);

                    WaitTestResponse = false;
                    TestLockOn = false;
                }


                return success;
            }

            /// <summary>
            /// Called when the device report arrives; clearing WaitTestResponse ends the polling
            /// loop in the running EPC method. Only a report of the test awaited is taken: a late
            /// report of a test that timed out would otherwise stand for the next test's result.
            /// </summary>
            public static void SaveResult(byte[] epcResult)
            {
                if (epcResult[0] != WaitTestNum) return;
                // TestResult is set before the flag is cleared, so the polling EPC method, once it
                // sees WaitTestResponse false, prints this report rather than the previous one.
                TestResult = new EPCResult(epcResult);
                WaitTestResponse = false;
            }

            public static bool IsTypeRxResponseFail(long failNum)
            {
                // True for the codes whose message says no response arrived in time;
                // EPCResult.ToString uses this to hide the Discover ID and SVID blocks, since no
                // response supplied them.
                return (failNum == 0x301000000) || //no disc ID
                         (failNum == 0x601000000) || //no disc SVIDs
                         (failNum == 0x703000000) || //no disc SVID Ack
                         (failNum == 0x802020000) || //no disc modes
                         (failNum == 0x802030301) || //no enter mode
                         (failNum == 0x802030401)    //no exit mode
                         || (failNum == 0x400000000)  //no disc ID
                         || (failNum == 0x701000001) || (failNum == 0x701000101) //no later disc IDs
                         || (failNum == 0x701000201) || (failNum == 0x701000301)
                         ;
            }

            /// <summary>
            /// Reading this property runs the static constructor first if CableTests has not been
            /// used yet.
            /// </summary>
            public static string VIDS_Path
            {
                get
                {
                    return vids_file;
                }
            }


        }


        public partial class EPCResult
        {

            /// <summary>
            /// Report layout by byte offset: 0 test number, 1-10 timestamp, 11-14 status, 15-42
            /// Discover ID response, 43 failure count, 44-47 size of failures plus test data, then
            /// five bytes per failure followed by the test-specific payload.
            /// </summary>
            private UInt16 testNum;
            private QuadraMAX.TimeStamp timestamp;
            private QuadraMAX.StatusCode status;
            private EPCResult.DiscoverID discoverID;
            /// <summary>
            /// Read from a single byte, so at most 255; RemoveFailure keeps it equal to
            /// failures.Length.
            /// </summary>
            private UInt16 numFails;
            private EPCResult.Failure[] failures;
            private EPCResult.IRDropResult irDropResult;
            private EPCResult.SVIDResult svidResult;


            /// <summary>
            /// Parses a device report. Any error, such as a too-short array or a size field smaller
            /// than the failure records, ends in Reset, which also prints a write error; an empty
            /// array is the silent placeholder case.
            /// </summary>
            public EPCResult(byte[] _result)
            {
                if (_result.Count() != 0)
                {
                    try
                    {
                        // The test number is byte 0 alone; the timestamp follows in bytes 1-10.
                        testNum = _result[0];
                        byte[] timestampData = new byte[10];
                        Array.Copy(_result, 1, timestampData, 0, 10);
                        timestamp = new QuadraMAX.TimeStamp(timestampData);
                        // Read by BitConverter in machine byte order; the EPC methods treat any
                        // negative value as a failure, except NOPDCONTRACT in EPC2.
                        status = ((QuadraMAX.StatusCode)BitConverter.ToInt32(_result, (11)));
                        byte[] discIDData = new byte[28];
                        Array.Copy(_result, 15, discIDData, 0, 28);
                        discoverID = new DiscoverID(discIDData);
                        numFails = _result[43];
                        // failSize counts the failure records plus the SVID payload of test 1, so
                        // the payload length is failSize - 5 * numFails; with 2 failures and
                        // failSize 30, the SVID data is the 20 bytes starting at offset 58.
                        int failSize = BitConverter.ToInt32(_result, 44);
                        // One buffer serves every record; Failure copies the five bytes into its
                        // own fields, so reusing it does not change earlier records.
                        byte[] failData = new byte[5];
                        failures = new Failure[numFails];
                        for (int i = 0; i < numFails; i++)
                        {
                            Array.Copy(_result, (48 + (i * 5)), failData, 0, 5);
                            failures[i] = new Failure(failData);
                        }
                        if (testNum == 1)
                        {
                            // If failSize is smaller than the failure records, the array size is
                            // negative, which throws and sends the report to Reset.
                            byte[] svidResultData = new byte[failSize - (numFails * 5)];
                            Array.Copy(_result, (48 + (numFails * 5)), svidResultData, 0, (failSize - (numFails * 5)));
                            svidResult = new SVIDResult(svidResultData);
                        }
                        else
                            svidResult = null;


                        // Test 2 carries a fixed 16-byte IR drop payload right after the failures;
                        // other tests keep a default IRDropResult, while svidResult stays null
                        // unless the test is 1.
                        if (testNum == 2)
                        {
                            byte[] irDropResultData = new byte[16];
                            Array.Copy(_result, 48 + (numFails * 5), irDropResultData, 0, 16);
                            irDropResult = new IRDropResult(irDropResultData);
                        }
                        else
                            irDropResult = new IRDropResult();

                    }
                    catch
                    {
                        Reset(_result);
                    }
                }
                else
                {

                    Reset(_result);

                }
            }

            /// <summary>
            /// Puts the object in a failed, empty state so that ToString and the EPC methods can
            /// still run on it: status FAIL, no failures, default parts and an SVID result with
            /// zero SVIDs. The error line is printed only for non-empty input, which keeps the
            /// empty placeholder silent.
            /// </summary>
            private void Reset(byte[] _result)
            {
                testNum = 0;
                timestamp = new QuadraMAX.TimeStamp(new byte[0]);
                status = QuadraMAX.StatusCode.FAIL;
                discoverID = new DiscoverID();
                numFails = 0;
                failures = new Failure[0];
                irDropResult = new IRDropResult();
                // A single zero byte parses as zero SVIDs, giving an object whose ToString works
                // rather than a null.
                svidResult = new SVIDResult(new byte[1]);

                if (_result.Length != 0)
                {
                    QDView.DisplayResults("Data Write Error!  Status = " + status.ToString(), false, false, false);
                }


            }

            public QuadraMAX.StatusCode Status
            {
                get
                {
                    return status;
                }
            }
            public IRDropResult Result
            {
                get
                {
                    return irDropResult;
                }
            }
            /// <summary>
            /// Builds the report text; with no failures and a negative status other than
            /// NOPDCONTRACT it shows a connection error instead of the Discover ID. A failure
            /// saying a response never arrived also hides the Discover ID and SVID blocks, while
            /// the IR drop data of test 2 and the failure list are printed in every case.
            /// </summary>
            public override string ToString()
            {
                string str = "";

                bool failsWellDefined = true;
                if (numFails == 0 && (status < 0 && status != QuadraMAX.StatusCode.NOPDCONTRACT)) //There was a failure before even getting to the faildefine checker
                {
                    str = "\n::ERROR::" + "\nNo Contract Established - Check Cable Connection" + "\nError code: " + status.ToString() + "\n";
                    failsWellDefined = false;
                }
                else
                {
                    //Determine if there was an RX response failure
                    for (int i = 0; i < numFails; i++)
                    {
                        if (CableTests.IsTypeRxResponseFail(failures[i].FailNum()))
                        {
                            failsWellDefined = false;
                            // Removes code 0x400000000 from the stored failures, so the text
                            // leaves it out and a later call no longer sees it; the other
                            // no-response codes stay listed.
                            if (failures[i].FailNum() == 0x400000000) RemoveFailure(i);
                        }
                    }
                }

                if (failsWellDefined) str += discoverID.ToString() + "\n";

                if (testNum == 1)
                {
                    if (failsWellDefined) str += svidResult.ToString() + "\n";
                }

                if (testNum == 2)
                {
                    str += irDropResult.ToString() + "\n";
                }


                for (int i = 0; i < numFails; i++)
                {
                    str += "\n::ERROR::\n" + failures[i].ToString() + "\n";
                }



                return str;

            }

            /// <summary>
            /// Rebuilds the array without the entry at index, recreating each kept record from its
            /// FailNum; with 3 failures and index 1, the result holds records 0 and 2. It requires
            /// 0 &lt;= index &lt; numFails, and numFails must not be 0.
            /// </summary>
            public void RemoveFailure(int index)
            {
                Failure[] modFails = new Failure[numFails - 1];

                for (int i = 0; i < index; i++)
                {
                    modFails[i] = new Failure(failures[i].FailNum());
                }

                while (index < (numFails - 1))
                {
                    modFails[index] = new Failure(failures[index + 1].FailNum());
                    index++;
                }

                failures = modFails;
                numFails -= 1;
            }

            /// <summary>
            /// Parses the SVID payload of test 1. Byte 0 is the SVID count n, bytes 1 to 2n hold
            /// the SVIDs high byte first, and bytes 2n+1 to 3n hold each SVID's mode count. The
            /// modes follow from byte 3n+1 as four-byte values in BitConverter's machine order, so
            /// for n = 2 the SVIDs sit in bytes 1-4, the counts in 5-6, and the modes start at byte
            /// 7.
            /// </summary>
            public class SVIDResult
            {
                private UInt16 numSVIDs;
                private UInt16[] SVIDs;
                private byte[] numModes;
                private UInt32[] modes;

                public SVIDResult(byte[] _svidsInfo)
                {
                    try
                    {
                        numSVIDs = _svidsInfo[0];
                        SVIDs = new UInt16[numSVIDs];
                        numModes = new byte[numSVIDs];

                        int totalModes = 0;


                        for (int i = 0; i < numSVIDs; i++)
                        {
                            SVIDs[i] = (UInt16)((_svidsInfo[(2 * i) + 1] << 8) + _svidsInfo[(2 * i) + 2]);
                            numModes[i] = _svidsInfo[i + (2 * numSVIDs) + 1];
                            totalModes += numModes[i];
                        }

                        modes = new UInt32[totalModes];

                        for (int i = 0; i < totalModes; i++)
                        {
                            // Modes lie back to back in SVID order, which ToString relies on when
                            // it walks them with one running index.
                            modes[i] = BitConverter.ToUInt32(_svidsInfo, 3 * numSVIDs + 1 + (4 * i));
                        }
                    }
                    catch
                    {
                        // A short payload clears everything, including SVIDs already read.
                        numSVIDs = 0;
                        SVIDs = new UInt16[0];
                        numModes = new byte[0];
                        modes = new UInt32[0];
                    }

                }

                public UInt16 NumSVIDs
                {
                    get
                    {
                        return numSVIDs;
                    }
                }
                /// <summary>
                /// Lists each SVID with its modes; modeIndex runs across all SVIDs, so SVID 2's
                /// first mode follows SVID 1's last one.
                /// </summary>
                public override string ToString()
                {
                    string str = "";

                    str = "Alternate Mode Info:\n Number of SVIDs Supported: " + numSVIDs.ToString() + " \n";
                    int modeIndex = 0;
                    for (int i = 0; i < numSVIDs; i++)
                    {
                        str += "  SVID " + (i + 1).ToString() + ": 0x" + SVIDs[i].ToString("X4") + "\n   Modes Supported:\n";
                        for (int j = 0; j < numModes[i]; j++)
                        {
                            str += "    Mode " + (j + 1).ToString() + ": 0x" + modes[modeIndex++].ToString("X8") + "\n";
                        }
                    }

                    return str;
                }
            }

            public partial struct IRDropResult
            {
                /// <summary>
                /// EPCResult builds this from the 16 bytes after the failure records when the test
                /// number is 2 and uses the default value for other tests; its text is printed for
                /// every test 2 report.
                /// </summary>
                private UInt32 vbusDrop;
                private UInt32 groundDrop;
                private UInt32 resistance;
                private decimal vbusResistance;
                private decimal groundResistance;
            }



        }


    }

}
