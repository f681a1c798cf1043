/*
 * Runs two sink tests on a QuadraMAX unit and reports them: SVDM_Check asks for the standard VDM
 * compliance test and PDO_Check for the cable current limit test. Each sends a development command
 * and polls until SaveResult stores the unit's reply or time runs out. One check runs at a time,
 * guarded by a flag taken under SinkTestLock, and WaitTestNum tells SaveResult which reply to
 * accept. SNKResult parses a reply into timestamp, status, discovery data, failure records and
 * either SVID and mode data or sink PDOs, and builds the text shown in the results view. The
 * static constructor fetches a vendor list file when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Management;
using Newtonsoft.Json;
using QuadDraw;

namespace QuadDraw
{
    public static partial class QMController
    {
        public static class SinkTests
        {
            /// <summary>
            /// Text for each failure code a test can report, keyed by the 64-bit failure code.
            /// </summary>
            public static Dictionary<long, string> FailMessages = new Dictionary<long, string>() {
                { 0x301000000L, "There was no Discover ID response within 500ms" },
                { 0x302010000L, "VDM Header field 'SVID' != 0xFF00" },
                { 0x302020000L, "VDM Header field 'VDMType' != 1" },
                { 0x302030000L, "VDM Header field 'Structured VDM Version' != 00b" },
                { 0x302040000L, "VDM Header field 'Object Position' != 0" },
                { 0x302050000L, "VDM Header field 'Command Type' != 1" },
                { 0x302060000L, "VDM Header field 'Command' != 1" },
                { 0x303010000L, "ID Header field 'USB Data Device Capable' != 0" },
                { 0x303020000L, "ID Header field 'USB Data Host Capable' != 0" },
                { 0x303030000L, "ID Header field 'Product Typ'e != 3 or 4" },
                { 0x306010000L, "CableVDO field 'Far End Plug or Receptacle Type 1' != 2" },
                { 0x306020000L, "CableVDO field 'Far End Plug or Receptacle Type 2' != 0" },

                { 0x601000000L, "There was no Discover SVIDs response within 100ms" },
                { 0x602010000L, "VDMHeader field 'SVID' != 0xFF00" },
                { 0x602020000L, "VDMHeader field 'VDMType' != 1" },
                { 0x602030000L, "VDMHeader field 'Structured VDM Version' != 00b" },
                { 0x602040000L, "VDMHeader field 'Object Position' != 0" },
                { 0x602050000L, "VDMHeader field 'Command' != 2" },

                { 0x703000000L, "There was no Discover SVIDs ACK response within 500ms" },

                { 0x801000000L, "Discover Idendity ID Header field 'Supports Multi-Modal Operation' != 1" },
                
                { 0x802020000L, "There was no Discover Modes response within 500ms"},
                { 0x802020101L, "VDMHeader field 'VDMType' != 1" },
                { 0x802020102L, "VDMHeader field Structured VDM Version != 00b" },
                { 0x802020103L, "VDMHeader field Object Position != 0" },
                { 0x802020104L, "VDMHeader field Command Type != 1" },
                { 0x802020105L, "VDMHeader field Command != 3" },

                { 0x802030301L, "There was no Enter Mode response within 500ms"},
                { 0x802030302L, "VDMHeader field 'VDMType' != 1" },
                { 0x802030303L, "VDMHeader field Structured VDM Version != 00b" },
                { 0x802030304L, "VDMHeader field Object Position != Mode Index" },
                { 0x802030305L, "VDMHeader field Command != 4" },

                { 0x802030401L, "There was no Exit Mode response within 500ms"},
                { 0x802030402L, "VDMHeader field Command Type != 1"},

                { 0x400000000L, "There was no Discover ID response within 500ms" },
                { 0x401010000L, "The QuadraMAX failed to pull 5 A" },
                { 0x402010000L, "The QuadraMAX failed to pull 3 A" },
                { 0x501000000L, "The Ground IR Drop is greater than 250mV" },
                { 0x502010000L, "The Vbus IR Drop is greater than 250mV" },
                { 0x502000000L, "The Vbus IR Drop is greater than 500mV" },

                { 0x701000001L, "There was no Discover ID response within 500ms" },
                { 0x701000002L, "VDMHeader field Command Type != 1" },

                { 0x701000101L, "There was no Discover ID response within 500ms" },
                { 0x701000102L, "VDMHeader field Command Type != 1" },

                { 0x701000201L, "There was no Discover ID response within 500ms" },
                { 0x701000202L, "VDMHeader field Command Type != 1" },

                { 0x701000301L, "There was no Discover ID response within 500ms" },
                { 0x701000302L, "VDMHeader field Command Type != 1" },
            };

            /* Locks & Flags */
            private static object SinkTestLock = new object();
            /// <summary>
            /// Raised before a test command is sent and cleared by SaveResult on a matching reply;
            /// the checks poll it, and their finally blocks clear it on every exit.
            /// </summary>
            private static bool WaitTestResponse = false;
            /// <summary>
            /// The test number of the reply awaited: 1 for the Standard VDMs Check, 2 for the PDO
            /// Check.
            /// </summary>
            private static byte WaitTestNum = 0;
            /// <summary>
            /// Latest parsed reply. It starts from an empty array, which gives the reset state with
            /// status FAIL, and only SaveResult replaces it, so after a timeout it still holds an
            /// earlier reply.
            /// </summary>
            private static SNKResult TestResult = new SNKResult(new byte[0]);
            /// <summary>
            /// True while a check owns the unit's test exchange; set only inside SinkTestLock and
            /// cleared in each check's finally block.
            /// </summary>
            private static bool TestLockOn = false;

            /* VID URL */
            private static string vids_file = "";

            /// <summary>
            /// Refreshes the vendor list. An existing file is renamed with an _old suffix before
            /// the download; on success the backup is deleted, and if folder creation or the
            /// download throws, the backup is renamed back so the previous list stays in use. The
            /// path is the common application data folder joined with the VendorsFile setting, with
            /// no separator added.
            /// </summary>
            static SinkTests()
            {
                vids_file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Properties.Settings.Default.VendorsFile;
                string vids_file_old = vids_file + "_old";

                if (File.Exists(vids_file))
                {
                    if (File.Exists(vids_file_old)) File.Delete(vids_file_old);
                    File.Move(vids_file, vids_file_old);
                }

                try
                {                    
                    using (WebClient wc = new WebClient())
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(vids_file));
                        wc.DownloadFile(new Uri(Properties.Settings.Default.VendorsFileURL), vids_file);
                        File.Delete(vids_file_old);
                    }
                }
                catch
                {
                    if (File.Exists(vids_file_old)) File.Move(vids_file_old, vids_file);
                }
            }
            /// <summary>
            /// Returns false when QuadraMAX unit 0 is not found; nothing else is set up.
            /// </summary>
            public static bool InitializeTests()
            {
                bool retVal = true;
                QuadraMAX qm = QMController.GetQuadraMAX(0);

                if (qm == null) retVal = false;

                return retVal;
            }            
            public static SNKResult LastTestResult
            {
                get { return TestResult; }
            }

            /// <summary>
            /// Asks unit qmNum to run the standard VDM compliance test and waits up to 5000 ms,
            /// polling every 10 ms, for SaveResult to clear WaitTestResponse. Passes only if the
            /// reply came in time and its status is not negative. Cancellation is rethrown after
            /// the finally block prints FAIL and releases the test flag.
            /// </summary>
            public static async Task<bool> SVDM_Check(ushort qmNum, CancellationToken ct)
            {
                bool retVal = true;
                ct.ThrowIfCancellationRequested();

                try
                {                                        
                    QDView.DisplayResults("");
                    QDView.DisplayResults("--------------------------------------------");
                    QDView.DisplayResults("Standard VDMs Check");
                    QDView.DisplayResults("--------------------------------------------");
                    QDView.DisplayResults("");

                    // Setup the Test Lock
                    bool lock_set = false;
                    // Spins until no other check holds TestLockOn; the loop does not yield, so the
                    // calling thread stays busy while it waits.
                    while (!lock_set)
                    {
                        lock(SinkTestLock)
                        {
                            if (!TestLockOn)
                            {
                                TestLockOn = true;
                                lock_set = true;
                            }
                        }
                    }

                    // Both flags are set before sending, so a fast reply is not dropped by
                    // SaveResult.
                    WaitTestNum = 1;
                    WaitTestResponse = true;
                    await QMController.SendGeneralMessage(qmNum, (ushort)MessageType.DevelopmentTestCommands, (ushort)TestCommands.SVDM_Compliance);                    
                    // Counts down in 10 ms steps and reaches exactly zero after 500 polls, when
                    // the loop gives up.
                    int timeout = 5000;

                    while (WaitTestResponse)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (timeout == 0)
                        {
                            retVal = false;
                            break;
                        }
                        await Task.Delay(10);
                        timeout -= 10;
                    }
                    
                }
                catch (OperationCanceledException oce)
                {
                    retVal = false;
                    throw oce;
                }
                finally
                {
                    // The reply is shown only when one came; on timeout the earlier TestResult is
                    // not printed.
                    if (retVal)
                    {
                        if ((short)TestResult.Status < 0) retVal = false;
                        QDView.DisplayResults(TestResult.ToString());
                    }

                    QDView.DisplayResults("");
                    QDView.DisplayResults("Test Result:");
                    if (retVal) QDView.DisplayResults("PASS");
                    else QDView.DisplayResults("FAIL");
                    QDView.DisplayResults("");

                    // Cleared on every path, cancellation included, so the next check can take the
                    // flag.
                    WaitTestResponse = false;
                    TestLockOn = false;
                }                
                return retVal;
            }
            /// <summary>
            /// Same flow as SVDM_Check for the cable current limit test, with test number 2 and a
            /// 10000 ms wait. A NOPDCONTRACT status still passes; any other negative status fails.
            /// </summary>
            public static async Task<bool> PDO_Check(ushort qmNum, CancellationToken ct)
            {
                bool retVal = true;
                ct.ThrowIfCancellationRequested();                

                try
                {                    
                    QDView.DisplayResults("");
                    QDView.DisplayResults("--------------------------------------------");
                    QDView.DisplayResults("PDO Check");
                    QDView.DisplayResults("--------------------------------------------");
                    QDView.DisplayResults("");

                    // Setup the Test Lock
                    bool lock_set = false;
                    while (!lock_set)
                    {
                        lock (SinkTestLock)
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
                    await QMController.SendGeneralMessage(qmNum, (ushort)MessageType.DevelopmentTestCommands, (ushort)TestCommands.CableCurrentLimit);                    
                    int timeout = 10000;

                    while (WaitTestResponse)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (timeout == 0)
                        {
                            retVal = false;
                            break;
                        }
                        await Task.Delay(10);
                        timeout -= 10;
                    }

                }
                catch (OperationCanceledException oce)
                {
                    retVal = false;
                    throw oce;
                }
                finally
                {
                    if (retVal)
                    {
                        if ((short)TestResult.Status < 0 && TestResult.Status != QuadraMAX.StatusCode.NOPDCONTRACT) retVal = false;
                        QDView.DisplayResults(TestResult.ToString());
                    }

                    QDView.DisplayResults("");
                    QDView.DisplayResults("Test Result:");
                    if (retVal) QDView.DisplayResults("PASS");
                    else QDView.DisplayResults("FAIL");
                    QDView.DisplayResults("");

                    WaitTestResponse = false;
                    TestLockOn = false;
                }
                return retVal;
            }
            public static void SaveResult(byte[] snkResult)
            {                        
                // Only a reply of the test awaited is taken: a late reply of a check that timed
                // out would otherwise stand for the next check's result.
                if (snkResult[0] != WaitTestNum) return;
                // The parsed reply is stored before the flag drops, so a check that sees the flag
                // cleared finds the new result in place.
                TestResult = new SNKResult(snkResult);
                WaitTestResponse = false;
            }

            /// <summary>
            /// True for the codes that mean no reply came within the time limit, as opposed to a
            /// reply with a wrong field.
            /// </summary>
            public static bool IsTypeRxResponseFail(long failNum)
            {
                bool retVal = false;

                if (failNum == 0x301000000L
                    || failNum == 0x601000000L
                    || failNum == 0x703000000L
                    || failNum == 0x802020000L
                    || failNum == 0x802030301L
                    || failNum == 0x400000000L) retVal = true;

                return retVal;
            }
            /// <summary>
            /// Path the static constructor used for the vendor list, whether or not the download
            /// succeeded.
            /// </summary>
            public static string VIDS_Path
            {
                get { return vids_file; }
            }
        }
        public partial class SNKResult
        {
            // Members
            private ushort testNum;
            private QuadraMAX.TimeStamp timestamp;
            private QuadraMAX.StatusCode status;
            private DiscoverID discoverID;
            private ushort numFails;
            private Failure[] failures;
            private SVIDResult svidResult;
            private PDOResult pdoResult;

            /// <summary>
            /// Parses a reply laid out as: test number at byte 0, a 10-byte timestamp at 1, a
            /// 32-bit status at 11, 28 bytes of discovery data at 15, the failure count at 43, a
            /// 32-bit data size at 44, then five bytes per failure from 48 followed by the test's
            /// own data. An empty array or any parsing exception leaves the reset state instead.
            /// </summary>
            public SNKResult(byte [] _result)
            {
                if(_result.Count() != 0)
                {
                    try
                    {
                        // Test Number Stuff
                        testNum = _result[0];

                        // Add a timestamp
                        byte[] byte_ts = new byte[sizeof(Int64) + 2];
                        // The timestamp follows the one-byte test number. It spans 10 bytes,
                        // ending before the status at offset 11.
                        Array.Copy(_result, 1, byte_ts, 0, sizeof(Int64) + 2);
                        timestamp = new QuadraMAX.TimeStamp(byte_ts);

                        // Status
                        status = (QuadraMAX.StatusCode)BitConverter.ToInt32(_result, 11);

                        // Discover Tests
                        byte[] discoverID_bytes = new byte[28];
                        Array.Copy(_result, 15, discoverID_bytes, 0, 28);
                        discoverID = new DiscoverID(discoverID_bytes);

                        // Fails
                        numFails = _result[43];
                        // This size covers the failure records and the data after them, so the
                        // data length is the size minus five bytes per failure. Example: 2
                        // failures and size 30 put the failures at 48 to 57 and 20 bytes of data
                        // from 58.
                        int svidInfoSize = BitConverter.ToInt32(_result, 44);

                        byte[] failure_bytes = new byte[5];
                        failures = new Failure[numFails];
                        for (int i = 0; i < numFails; ++i)
                        {
                            Array.Copy(_result, 48 + i * 5, failure_bytes, 0, 5);
                            failures[i] = new Failure(failure_bytes);
                        }

                        // SVIDs
                        if (testNum == 1)
                        {
                            // Test 1 carries SVIDs and modes; other tests leave svidResult null,
                            // which ToString reads only for test 1.
                            byte[] svidInfo = new byte[svidInfoSize - numFails * 5];
                            Array.Copy(_result, 48 + (numFails * 5), svidInfo, 0, svidInfoSize - numFails * 5);
                            svidResult = new SVIDResult(svidInfo);
                        }
                        else
                            svidResult = null;

                        // Source Caps
                        if (testNum == 2)
                        {
                            // svidInfoSize counts the failure records too, as for the SVIDs: the
                            // PDOs the unit returned follow them.
                            byte[] sinkCaps = new byte[svidInfoSize - numFails * 5];
                            Array.Copy(_result, 48 + (numFails * 5), sinkCaps, 0, svidInfoSize - numFails * 5);
                            pdoResult = new PDOResult(sinkCaps);
                        }
                        else
                            pdoResult = new PDOResult();
                    }
                    catch
                    {
                        // A short or inconsistent array makes Array.Copy or BitConverter throw on
                        // its range checks and ends here.
                        this.Reset();
                    }                    
                }
                else
                {
                    this.Reset();
                }
            }
            /// <summary>
            /// Failed-parse state: test number 0, no failures, status FAIL and an SVID result built
            /// from one zero byte, which reads as zero SVIDs.
            /// </summary>
            private void Reset()
            {
                testNum = numFails = 0;
                timestamp = new QuadraMAX.TimeStamp(new byte[0]);
                status = QuadraMAX.StatusCode.FAIL;
                discoverID = new DiscoverID();
                failures = new Failure[0];
                pdoResult = new PDOResult();
                svidResult = new SVIDResult(new byte[1]);
            }

            public int NumFails
            {
                get { return numFails; }
            }
            public Failure[] Failures
            {
                get { return failures; }
            }
            public QuadraMAX.StatusCode Status
            {
                get { return status; }
            }
            /// <summary>
            /// Builds the report text. With no failures and a negative status other than
            /// NOPDCONTRACT it reports no contract and leaves out the discovery data; otherwise any
            /// failure IsTypeRxResponseFail marks as a missing reply leaves out the discovery and
            /// SVID data. PDO data for test 2 is always shown, and each remaining failure follows
            /// as an error block. Failure 0x400000000 is removed as it is met, so the result
            /// changes and a second call no longer lists it.
            /// </summary>
            public override string ToString()
            {
                string str = "";
                bool error_free = true;

                // Check for no contract
                if (numFails == 0 && ((short)status < 0 && status != QuadraMAX.StatusCode.NOPDCONTRACT))
                {
                    str = "\n::ERROR::\nNo Contract Established - Check Cable Connection\n";
                    error_free = false;
                }
                else
                {
                    for(int i = 0; i < numFails; ++i)
                    {
                        if (QMController.CableTests.IsTypeRxResponseFail(failures[i].FailNum()))
                        {
                            error_free = false;
                            if (failures[i].FailNum() == 0x400000000L) RemoveFailure(i);
                        }
                    }
                }

                if(error_free) str = discoverID.ToString() + "\n";

                if (testNum == 1)
                {
                    if (error_free) str += svidResult.ToString() + "\n";
                }
                if (testNum == 2)
                {
                    str += pdoResult.ToString() + "\n";
                }

                for (int i = 0; i < numFails; i++)
                {
                    str += "\n::ERROR::\n" + failures[i].ToString() + "\n";
                }

                return str;
            }
            /// <summary>
            /// Rebuilds the failure array without the entry at index, copying the ones before it
            /// and shifting later ones down by one, each recreated from its failure code. Example:
            /// removing index 1 of codes A, B, C leaves A, C and numFails 2. index must lie in 0 to
            /// numFails - 1.
            /// </summary>
            public void RemoveFailure(int index)
            {
                Failure[] tempFailures = new Failure[numFails - 1];
                for (int i = 0; i < index; ++i)
                {
                    tempFailures[i] = new Failure(failures[i].FailNum());
                }
                while (index < numFails - 1)
                {
                    tempFailures[index] = new Failure(failures[index + 1].FailNum());
                    ++index;
                }
                failures = tempFailures;
                --numFails;
            }

            #region NestedClasses
            /// <summary>
            /// Holds the SVIDs a device listed and the modes under each; the modes of all SVIDs sit
            /// in one array, taken in turn by the per-SVID counts.
            /// </summary>
            public class SVIDResult
            {
                private ushort numSVIDs;
                private ushort[] SVIDs;
                private byte[] numModes;
                private uint[] modes;

                /// <summary>
                /// Layout for N SVIDs: byte 0 holds N, bytes 1 to 2N the SVIDs two bytes each with
                /// the high byte first, bytes 2N+1 to 3N each SVID's mode count, then all modes as
                /// four-byte values read with BitConverter from byte 3N+1. Example: N = 2 puts the
                /// mode counts at bytes 5 and 6 and the first mode at byte 7. Any read past the end
                /// empties the result.
                /// </summary>
                public SVIDResult(byte[] _svidsInfo)
                {
                    try
                    {
                        numSVIDs = _svidsInfo[0];
                        SVIDs = new ushort[numSVIDs];
                        numModes = new byte[numSVIDs];

                        int numModesTotal = 0;
                        for (int i = 0; i < numSVIDs; ++i)
                        {
                            SVIDs[i] = (ushort)((_svidsInfo[2 * i + 1] << 8) + _svidsInfo[2 * i + 2]);
                            numModes[i] = _svidsInfo[i + 2 * numSVIDs + 1];
                            numModesTotal += numModes[i];
                        }
                        modes = new uint[numModesTotal];
                        for (int i = 0; i < numModesTotal; ++i)
                        {
                            modes[i] = BitConverter.ToUInt32(_svidsInfo, 3 * numSVIDs + 1 + 4 * i);
                        }
                    }
                    catch
                    {
                        numSVIDs = 0;
                        SVIDs = new ushort[0];
                        numModes = new byte[0];
                        modes = new uint[0];
                    }
                }
                public ushort NumSVIDs
                {
                    get { return numSVIDs; }
                }
                /// <summary>
                /// Walks the shared modes array with one running counter, in step with the mode
                /// counts the constructor summed.
                /// </summary>
                public override string ToString()
                {
                    string str = "";

                    str = "Alternate Mode Info:\n Number of SVIDs Supported: " + numSVIDs.ToString() + " \n";

                    int modeCount = 0;
                    for (int i = 0; i < numSVIDs; ++i)
                    {
                        str += "  SVID " + (i+1).ToString() + ": 0x" + SVIDs[i].ToString("X2") + "\n   Modes Supported:\n";
                        for(int j = 0; j < numModes[i]; ++j)
                        {
                            str += "    Mode " + (j + 1).ToString() + ": 0x" + modes[modeCount++].ToString("X2") + "\n";
                        }
                    }

                    return str;
                }

            }
            /// <summary>
            /// Sink PDOs from a PDO Check reply, one per four bytes; a trailing part shorter than
            /// four bytes is dropped. A value made with the parameterless constructor has no list,
            /// so SinkCaps is null for it.
            /// </summary>
            public struct PDOResult
            {
                private List<QuadraMAX.QMPort.SinkCapabilities> sinkCapabilities;
                public PDOResult(byte[] _result)
                {
                    try
                    {
                        sinkCapabilities = new List<QuadraMAX.QMPort.SinkCapabilities>();
                        byte[] scSpot = new byte[4];

                        ushort numCaps = Convert.ToUInt16(_result.Length / 4);
                        for (ushort i = 0; i < numCaps; ++i)
                        {
                            Array.Copy(_result, i * 4, scSpot, 0, 4);
                            // PDO positions are numbered from 1.
                            sinkCapabilities.Add(new QuadraMAX.QMPort.SinkCapabilities(scSpot, Convert.ToUInt16(i+1)));
                        }
                    }
                    catch
                    {
                        sinkCapabilities = new List<QuadraMAX.QMPort.SinkCapabilities>();
                    }
                }
                public List<QuadraMAX.QMPort.SinkCapabilities> SinkCaps
                {
                    get { return sinkCapabilities; }
                }
                public override string ToString()
                {
                    string str = "Sink Capabilities:\n ";
                    for (ushort i = 0; i < sinkCapabilities.Count; ++i)
                    {
                        str += " PDO " + (i+1).ToString() + ": \n " + sinkCapabilities[i].ToString() + "\n";
                    }
                    return str;
                }
            }
            /// <summary>
            /// Decodes a 32-bit VDM header given as four bytes, least significant first: SVID from
            /// bytes 2 and 3, VDM type from the top bit of byte 1, structured VDM version from its
            /// bits 5 and 6, object position from its low three bits, command from the low five
            /// bits of byte 0 and command type from its top two bits. A short array gives all
            /// zeros.
            /// </summary>
            public struct VDMHeader
            {
                private ushort sVID;
                private byte vDMType;
                private byte structuredVDMVer;
                private byte objPos;
                private byte commandType;
                private byte command;

                public VDMHeader(byte[] _vdmHeader)
                {
                    try
                    {
                        sVID = BitConverter.ToUInt16(_vdmHeader, 2);
                        vDMType = (byte)((_vdmHeader[1] & (1 << 7)) >> 7);
                        structuredVDMVer = (byte)((_vdmHeader[1] & (3 << 5)) >> 5);
                        objPos = (byte)(_vdmHeader[1] & 0x7);
                        command = (byte)(_vdmHeader[0] & 0x1F);
                        commandType = (byte)((_vdmHeader[0] & (3 << 6)) >> 6);
                    }
                    catch
                    {
                        sVID = 0;
                        vDMType = structuredVDMVer = objPos = commandType = command = 0;
                    }
                }
                /// <summary>
                /// X2 pads the SVID to at least two hex digits; a four-digit SVID prints in full.
                /// </summary>
                public override string ToString()
                {
                    string str = "";
                    str += " VDM Header:\n  SVID: 0x" + sVID.ToString("X2") + "\n  VDM Type: " + vDMType.ToString()
                        + "\n  Structured VDM Version: " + structuredVDMVer.ToString() + "\n  Object Position: "
                        + objPos.ToString() + "\n  Command Type: " + commandType.ToString() + "\n  Command: "
                        + command.ToString();
                    return str;
                }
            }
            public partial struct IDHeader
            {
                bool dataCapableUSBHost;
                bool dataCapableUSBDevice;
                byte productType;
                bool modalOperationSupported;
                byte productTypeDFP;
                ushort vID;
                String vendor;
            }

            #endregion
        }
    }
}
