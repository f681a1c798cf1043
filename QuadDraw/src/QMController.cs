/*
 * Tracks the QuadraMAX USB devices that are connected and runs their background work. WMI watchers
 * on USB controller creation and deletion events filter by VID and PID, then call FindAllQuadraMAX
 * or ReEnumerateAllQM. These reconcile the serial-keyed _QMs dictionary with a Win32_PnPEntity
 * query, removing unplugged devices and constructing a QuadraMAX for each new one. Each listed
 * device gets a control-transfer loop and a bulk EP1 loop, both tied to the shared cancelBulkData
 * token, which is replaced when no device is listed and cancelled when none remains. The class
 * also formats test failure steps, maps global port numbers to device-local ports, and offers
 * firmware update prompts against versions read from an XML file.
 */
using AutoUpdaterDotNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using QuadDraw.Properties;
using System.Management;
using QuadDraw.Source.FWManagement;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace QuadDraw
{
    public static partial class QMController
    {
        /// <summary>
        /// Created by AddQMArrivedHandler and AddQMRemovedHandler, and stopped and disposed by
        /// QMNotificationsStop; they stay null until the watchers are first set up.
        /// </summary>
        private static ManagementEventWatcher _QMArrivedWatcher = null;
        private static ManagementEventWatcher _QMRemovedWatcher = null;
        /// <summary>
        /// Hex text as it appears in PNP device IDs; IsQuadraMAXEvent compares them with split
        /// tokens, and FindAllQuadraMAX searches for "USB\VID_" + VendorID + "&amp;PID_" +
        /// ProductID.
        /// </summary>
        private const string VendorID = "2887";
        private const string ProductID = "0061";

        private static List<double> og_list = new List<double>();      // Total Power Rail Noise

        private static bool testRunning = false;
        // Used to determine if tests are being run or only requesting power
        private static Stopwatch testStopwatch;
        private static bool debugLogRunning = false;
        private static bool collectPowerData = false;
        private static bool checkSharedCaps = true;

        /// <summary>
        /// failNum packs up to six 4-bit levels from bit 20 downward, and printing stops at the
        /// first zero level. For example, 0x123000 gives "Step 1.b.3": nibble 1 prints as a number,
        /// 2 as 'b', 3 as a number, and the zero at bits 8–11 ends the loop. The message text is
        /// looked up by test number, failNum and messageIndex. The step is logged to CSV without
        /// its "Step " prefix, and the full result is then sent to the view.
        /// </summary>
        public static void PrintFailure(int testNum, ushort portNum, int failNum, int messageIndex, double voltage = 0, double current_or_resistance = 0, bool? omf = null, ushort? key = null, bool printKey = false, string misc_message = "", bool isResistance = false, bool showOCP = false)
        {
            // showOCP: the second value is the load resistance at which over-current protection tripped
            isResistance |= showOCP;
            // Trace & Convert failNum (XXYYZZ)
            string failStep = "Step ";
            for (int i = 0; i < 6; i++)
            {
                // Shifts run 20, 16, 12, 8, 4, 0, so level i reads bits shift..shift+3, and only
                // the low 24 bits of failNum are used.
                int shift = 20 - (i * 4);
                int nibble = ((failNum >> shift) & 0xf);
                // A zero level also hides any nonzero levels below it; 0x102000 prints only "Step
                // 1".
                if (nibble == 0) break;                // Complete
                if (i != 0) failStep += ".";
                // Levels alternate by depth: i = 0 and 2 print as numbers, i = 1 and 3 as letters
                // (1 -> 'a'), i = 4 as a RomanNumeral name, and i = 5 as a number.
                if (i == 4)
                    failStep += ((RomanNumeral)nibble).ToString();
                else if (i % 2 == 0 || i == 5)
                    failStep += nibble.ToString();
                else
                {
                    // A letter level can only be 'a' through 'o', because a nibble is at most 15.
                    // In test 6, nibble 15 prints as 'p' instead of 'o'.
                    if (testNum == 6 && Convert.ToChar(nibble + 0x60).Equals('o'))
                        failStep += "p";
                    else
                        failStep += Convert.ToChar(nibble + 0x60).ToString();
                }
            }

            // Fail step message

            string failMessageStr = "";
            // SingleOrDefault throws if more than one entry matches the test number, failNum and a
            // third key part greater than messageIndex. The third key part therefore acts as a
            // count of the available messages.
            var failText = QMController.SourceTests.FailMessages.SingleOrDefault(x => Convert.ToInt32(x.Key[0]) == testNum && Convert.ToInt32(x.Key[1]) == failNum && Convert.ToInt32(x.Key[2]) > messageIndex);
            if (failText.Equals(null) == false && failText.Value != null && failText.Value.Count > messageIndex)
            {
                // Value is a list of message texts, and messageIndex selects one of them; the
                // count check above keeps the index in range.
                failMessageStr = failText.Value[messageIndex];
            }
            else failMessageStr = "Failure Message not found.";

            // Remove(0, 5) strips "Step ", leaving for example "1.b.3"; when the top level is zero
            // the logged step is empty.
            Logger.LogStepToCSV(failMessageStr, portNum, key, failStep.Remove(0, 5));

            // The port, voltage, current or resistance and OMF details appear only when portNum >
            // 0. The graph header appears only when printKey is set and key has a value.
            // isResistance, which showOCP forces on, switches the unit from A to Ω. The time shown
            // is the TestStopwatch elapsed value.
            QDView.DisplayResults((printKey && key.HasValue ? "Result Graph #" + key + "\n" : "") + "FAIL " + failStep + (portNum > 0 ? " on Port " + portNum + ":\nRDO Voltage: " + voltage.ToString("#0.00") + " V" + ("   " + (!isResistance ? "Current: " : "Resistance: ") + current_or_resistance.ToString("0.00")) + " " + (!isResistance ? "A" : "Ω") + (omf != null ? "   UUT Reported OMF: " + (omf.Value ? "CL Mode" : "CV Mode") : "") : "") + "\nTime: " + TestStopwatch.Elapsed.ToString(@"hh\:mm\:ss\.fff") + " \nMessage: " + failMessageStr + "\n" + misc_message, false, false, true);
        }

        /// <summary>
        /// Stored firmware versions are read first so later update checks can compare against them.
        /// Hot-plug watchers start before the initial search, so events and the search can overlap;
        /// findAllQuadraMAXLock serializes the searches. Any failure is shown and then rethrown to
        /// the caller.
        /// </summary>
        public static void InitializeClass()
        {
            try
            {
                ReadFirmwareVersionFile();
                SystemEvents.PowerModeChanged += OnPowerChange;     // Handles sleep mode events 
                QMNotificationsStart();                            // Start Notification Listener for when devices are hot-plugged
                FindAllQuadraMAX(true);                                  // Initial QuadraMAX Find
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
                throw;
            }
        }

        /// <summary>
        /// Watchers are stopped first so no hot-plug event can add devices while the loops are
        /// cancelled and the list is cleared. RemoveAllQMs calls ShutDownQuadraMAXTasks again, and
        /// that second call is skipped because cancellation is already requested.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                QMNotificationsStop();
                ShutDownQuadraMAXTasks();
                RemoveAllQMs();
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
                throw;
            }
        }

        /// <summary>
        /// The path is CommonApplicationData with the setting appended by plain concatenation, so
        /// the setting must begin with a path separator. Any failure, such as a missing file or
        /// version text that Version cannot parse, is printed to the console. The stored versions
        /// then keep whatever they held before.
        /// </summary>
        private static void ReadFirmwareVersionFile()
        {
            try
            {
                XmlDocument firmwareDoc = new XmlDocument();
                // With no resolver, external resources referenced by the XML are not fetched while
                // loading.
                firmwareDoc.XmlResolver = null;
                using (StreamReader firmwareSr = new StreamReader(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Settings.Default.FirmwareVersionsPath))
                if (firmwareSr != null)
                {
                    firmwareDoc.Load(firmwareSr);
                    // The paths are relative to the document, so they select FWST and FWCCG
                    // children of a root element named item.
                    XmlNodeList xmlSTNodes = firmwareDoc.SelectNodes("item/FWST");
                    XmlNodeList xmlCCG1Nodes = firmwareDoc.SelectNodes("item/FWCCG");

                    // When several nodes exist, each parsed version overwrites the previous one,
                    // so the last node in document order wins.
                    foreach (XmlNode node in xmlSTNodes)
                    {
                        XmlNode ver = node.SelectSingleNode("version");
                        if (ver != null)
                            storedFirmwareST = new Version(ver.InnerText);
                    }

                    foreach (XmlNode node in xmlCCG1Nodes)
                    {
                        XmlNode ver = node.SelectSingleNode("version");
                        if (ver != null)
                            storedFirmwareCCG1 = new Version(ver.InnerText);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            
        }

        public static void SuspendNewBulkInTasks(bool suspend)
        {
            suspendNewBulkInTasks = suspend;
        }

        /// <summary>
        /// Fire-and-forget loop that sends one queued control request roughly every 3 ms for a
        /// single device, until the shared token is cancelled or the device is delisted.
        /// </summary>
        private static void ControlTransfersTask(QuadraMAX q, CancellationToken ct)
        {
            Task.Run(async () =>
            {
                try
                {
                    // The loop ends through cancellation or once q is no longer the device listed
                    // under its serial number (a search removed it while others stay listed).
                    while (_QMs.TryGetValue(q.SerialNumber, out QuadraMAX listed) && listed == q)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Task.Delay with the token throws TaskCanceledException on cancellation;
                        // this derives from OperationCanceledException, so the catch below ends
                        // the loop quietly.
                        await Task.Delay(3, ct);
                        await q.ExecuteNext_CTRequest();
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Same structure as the control loop, polling EP1 bulk data about every 30 ms. The token
        /// is also passed into the receive call so a pending read can observe cancellation.
        /// </summary>
        private static void BulkEP1Task(QuadraMAX q, CancellationToken ct)
        {
            Task.Run(async () =>
            {
                try
                {
                    while (_QMs.TryGetValue(q.SerialNumber, out QuadraMAX listed) && listed == q)
                    {
                        ct.ThrowIfCancellationRequested();
                        await Task.Delay(30, ct);
                        await q.ReceiveEP1BulkData(ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }, ct).ConfigureAwait(false);
        }


        /// <summary>
        /// The loop continues while power collection is on or events are still queued, so queued
        /// events are digested after collection stops. The finally block closes the power log on
        /// normal exit and on cancellation alike.
        /// </summary>
        private static void LogPowerTrackerTask(CancellationToken ct)
        {
            Task.Run(async () =>
            {
                try
                {
                    while (CollectPowerData || peList.Count > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        await Task.Delay(10, ct);
                        // DigestPELock is held around each digest pass so other holders of the
                        // same lock do not run alongside it.
                        lock (DigestPELock)
                        {
                            DigestPowerEvents();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                finally
                {
                    Logger.ClosePowerLog();
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// At most one request-power loop runs at a time: any earlier loop is cancelled first, and
        /// a fresh source is created for this one. The loop repeats the same request every 8
        /// seconds until either its own source or the session token is cancelled.
        /// </summary>
        public static void RequestPowerLoopTask(ushort portNum, bool watchDataEnabled, int _objPos, float _opCurrent, float _maxCurrent, bool useMask = false, float _voltage = 0, bool waitForTransition = true, bool _giveBack = false, byte peakBits = 0, bool _misMatch = false)
        {
            StopRequestPowerLoop();
            cancelRequestPowerPPSLoop = new CancellationTokenSource();        // Instantiate new on Every Start
            // Linking means either StopRequestPowerLoop or ShutDownQuadraMAXTasks ends the loop.
            // cancelBulkData must already be set by StartQuadraMAXTasks; reading Token from a
            // disposed source throws ObjectDisposedException.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancelBulkData.Token, cancelRequestPowerPPSLoop.Token);
            Task.Run(async () =>
            {
                try
                {
                    while (!linkedCts.IsCancellationRequested)
                    {
                        await RequestPower(portNum, watchDataEnabled, _objPos, _opCurrent, _maxCurrent, useMask, _voltage, waitForTransition, _giveBack, peakBits, _misMatch, suppressInvokeExceptions: true);
                        // The delay takes no token, so a stop request is seen only when the while
                        // condition runs again, up to 8 s later. The loop then exits normally
                        // rather than through the catch.
                        await Task.Delay(8000);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                finally
                {
                    // Disposing the linked source ends its registration on the session token,
                    // which would otherwise stay until the session ends.
                    linkedCts.Dispose();
                }
            }, linkedCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancels the current loop only if it has not already been cancelled, and disposes the
        /// source either way. The field keeps the disposed source, and a repeat call just disposes
        /// it again.
        /// </summary>
        public static void StopRequestPowerLoop()
        {
            // Cancellation Token Stuff - Dispose and Start Again
            if (cancelRequestPowerPPSLoop != null)
            {
                if (cancelRequestPowerPPSLoop.IsCancellationRequested)
                    cancelRequestPowerPPSLoop.Dispose();
                else
                {
                    cancelRequestPowerPPSLoop.Cancel();
                    cancelRequestPowerPPSLoop.Dispose();
                }
            }
        }

        /// <summary>
        /// A new session token is created only when no device is listed, so loops of devices
        /// already present keep running on their existing token.
        /// </summary>
        public static void StartQuadraMAXTasks()
        {
            // Task Cancel Token
            if (_QMs.Count() <= 0)
            {
                cancelBulkData = new CancellationTokenSource();       // Instantiate new on Every Start
            }
        }

        /// <summary>
        /// Cancelling ends every control, bulk and request-power loop started on this token. The
        /// field keeps the disposed source afterward, and its IsCancellationRequested stays true.
        /// As a result AddQM refuses new devices until StartQuadraMAXTasks installs a new source.
        /// </summary>
        public static void ShutDownQuadraMAXTasks()
        {
            // Cancellation Token Stuff - Dispose and Start Again
            if (cancelBulkData != null && cancelBulkData.IsCancellationRequested == false && cancelBulkData.Token.CanBeCanceled == true)
            {
                cancelBulkData.Cancel();
                cancelBulkData.Dispose();
            }
        }

        public static ushort DataNum
        {
            get
            {
                return dataNum;
            }
            // Values wrap modulo 32767, so the stored number stays within 0–32766; for example,
            // setting 40000 stores 7233.
            private set { dataNum = (ushort)(value % 32767); }
        }

        /// <summary>
        /// portNum is a 1-based position in _Ports insertion order; 0 or any number beyond the
        /// count returns null.
        /// </summary>
        public static QuadraMAX.QMPort GetPort(ushort portNum)
        {
            if (_Ports != null && _Ports.Count > (portNum - 1) && portNum > 0)
                return _Ports.ElementAt(portNum - 1);
            else
                return null;
        }

        /// <summary>
        /// Returns the first device whose QMIndex equals devNum, searching a snapshot of _QMs;
        /// returns null when no device has that index.
        /// </summary>
        public static QuadraMAX GetQuadraMAX(ushort devNum = 0)
        {
            // Based on QuadraMAX Index
            foreach (var kvp in _QMs.ToArray())
            {
                if (kvp.Value.QMIndex == devNum)
                    return kvp.Value;
            }

            return null;
        }

        /// <summary>
        /// True only when testIndex is not negative and no other device already holds it. qm itself
        /// is skipped, so keeping its own current index counts as valid.
        /// </summary>
        public static bool ValidateQMIndex(int testIndex, QuadraMAX qm)
        {
            bool success = true;
            lock (QMsLock)
            {
                try
                {
                    if (testIndex < 0)
                    {
                        success = false;
                    }
                    foreach (var kvp in _QMs.OrderBy(x => x.Value.QMIndex))
                    {
                        if (kvp.Value != qm && kvp.Value.QMIndex == testIndex)
                        {
                            success = false;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    success = false;
                    QDView.DisplayException(e);
                }
            }

            return success;

        }

        /// <summary>
        /// Walks the listed devices in index order and stops at the first gap, which gives the
        /// lowest free index. For example, with other devices at 0, 1 and 3, the checks match at 0
        /// and 1, then 3 ≠ 2 breaks, so qm gets 2. AddQM calls this before inserting qm, so qm is
        /// not yet part of the walk.
        /// </summary>
        public static bool AssignFirstQMIndex(QuadraMAX qm)
        {
            var success = false;
            lock (QMsLock)
            {
                try
                {
                    // Try from 0, and check for conflicts in QM indexes. Increment until available index is found. 
                    ushort testInd = 0;
                    foreach (var kvp in _QMs.OrderBy(x => x.Value.QMIndex))
                    {
                        if (kvp.Value != qm && kvp.Value.QMIndex != testInd)
                        {
                            break;
                        }
                        testInd++;
                    }

                    qm.QMIndex = testInd;
                    success = true;
                }
                catch (Exception e)
                {
                    success = false;
                    QDView.DisplayException(e);
                }
            }

            return success;
        }

        /// <summary>
        /// Global port numbers run four per device in QMIndex order. Port 6 gives DivRem(5, 4) = 1
        /// remainder 1, so device index 1 and local port 2. With no devices, newPortNum keeps
        /// portNum and the result is null.
        /// </summary>
        public static QuadraMAX GetQMPortNum(int portNum, out ushort newPortNum)
        {
            newPortNum = (ushort)(portNum);
            int remainder;
            if (_QMs.Count > 0)
            {
                // 4 ports per QM
                var qmNum = Math.DivRem(portNum - 1, 4, out remainder);
                newPortNum = (ushort)(remainder + 1);
                return GetQuadraMAX((ushort)qmNum);
            }
            return null;
        }

        public static int GetQMCount()
        {
            return _QMs.Count();
        }

        public static int GetPortCount()
        {
            return _Ports.Count();
        }

        /// <summary>
        /// Devices are keyed by serial number, and a serial already listed is ignored.
        /// </summary>
        public static void AddQM(QuadraMAX q)
        {
            if (!_QMs.ContainsKey(q.SerialNumber))
            {
                // Possibly cancelled, and hot-plug it back in, so it will find it, but this task will have already been shut down
                if (cancelBulkData.IsCancellationRequested == true || cancelBulkData.Token.IsCancellationRequested == true)
                {
                    Console.WriteLine("WARNING: Trying to AddQM when cancellation is requested! QM# " + q.SerialNumber);
                }
                else
                {
                    // The index is assigned before insertion so the index walk does not see this
                    // device. The loops start after insertion because each loop only runs while
                    // this exact object is listed under its serial; started earlier, they would
                    // exit at once.
                    AssignFirstQMIndex(q);
                    _QMs.AddOrUpdate(q.SerialNumber, q, (k, v) => q);
                    ControlTransfersTask(q, cancelBulkData.Token);
                    BulkEP1Task(q, cancelBulkData.Token);
                    if (QDView.ShowReinsOutput())
                        QDView.FrmReins.Marshal("RefreshQuadraMAXList", "");
                }
            }
        }

        /// <summary>
        /// Duplicates are skipped, and insertion order decides the port numbers that GetPort uses.
        /// </summary>
        public static void AddPort(QuadraMAX.QMPort p)
        {
            if (!_Ports.Contains(p))
                _Ports.Add(p);
        }
        /// <summary>
        /// Removing the entry makes this device's control and bulk loops exit at their next check,
        /// since TryGetValue no longer finds it. The test panel is cleared first through
        /// marshalling to the UI.
        /// </summary>
        public static void RemoveQM(QuadraMAX q, bool display = false)
        {
            if (_QMs.ContainsKey(q.SerialNumber))
            {
                QDView.FrmTest.Marshal("RemoveQM", q.SerialNumber);     // Clear QM Panel if Open
                QuadraMAX value = null;
                while (!_QMs.TryRemove(q.SerialNumber, out value)) ;
                q.DisposeWindowsHandle();
                if (display)
                    QDView.DisplayResults("QuadraMAX " + q.SerialNumber + " removed.\n");
            }
        }

        /// <summary>
        /// Holding findAllQuadraMAXLock keeps a search from re-adding devices mid-removal. Tasks
        /// are cancelled before entries go, and the loop walks a snapshot because RemoveQM changes
        /// _QMs.
        /// </summary>
        public static void RemoveAllQMs(bool display = false)
        {
            lock (findAllQuadraMAXLock)
            {
                ShutDownQuadraMAXTasks();
                foreach (var kvp in _QMs.ToArray())
                {
                    RemoveQM(kvp.Value, display);
                }
            }
        }

        /// <summary>
        /// Removing a port shifts every later port down by one in GetPort numbering.
        /// </summary>
        public static void RemovePort(QuadraMAX.QMPort p)
        {
            if (_Ports.Contains(p))
                _Ports.Remove(p);
        }

        /// <summary>
        /// Enumerates _QMs directly, without a copy and without ordering by QMIndex.
        /// </summary>
        public static IEnumerable<QuadraMAX> AllQMs()
        {
            foreach (var q in _QMs)
            {
                yield return q.Value;
            }
        }

        /// <summary>
        /// The copy is taken on the first MoveNext, so ports added or removed during enumeration do
        /// not affect it.
        /// </summary>
        public static IEnumerable<QuadraMAX.QMPort> AllPorts()
        {
            var _portsCopy = _Ports.ToArray();
            foreach (var p in _portsCopy)
            {
                yield return p;
            }
        }

        /// <summary>
        /// Only resume is handled: after a 5 s wait, the controller is initialized again; all other
        /// power modes are ignored.
        /// </summary>
        private static async void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    await Task.Delay(5000);
                    await QMController.Initialize(null);
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// The event fires for any USB controller device arrival, checked once per second (WITHIN
        /// 1). Filtering down to QuadraMAX devices happens in the handler. If setup fails, the
        /// message is printed and any created watcher is stopped.
        /// </summary>
        private static void AddQMArrivedHandler()
        {
            ManagementScope scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;
            try
            {
                WqlEventQuery query = new WqlEventQuery();

                query.EventClassName = "__InstanceCreationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 1);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
                _QMArrivedWatcher = new ManagementEventWatcher(scope, query);
                _QMArrivedWatcher.EventArrived += new EventArrivedEventHandler(QuadraMAXAdded);
                _QMArrivedWatcher.Start();
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (_QMArrivedWatcher != null) _QMArrivedWatcher.Stop();
            }
        }

        /// <summary>
        /// Mirrors the arrival watcher for deletion events, routing them to QuadraMAXRemoved.
        /// </summary>
        private static void AddQMRemovedHandler()
        {
            ManagementScope scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;
            try
            {
                WqlEventQuery query = new WqlEventQuery();

                query.EventClassName = "__InstanceDeletionEvent";
                query.WithinInterval = new TimeSpan(0, 0, 1);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
                _QMRemovedWatcher = new ManagementEventWatcher(scope, query);
                _QMRemovedWatcher.EventArrived += new EventArrivedEventHandler(QuadraMAXRemoved);
                _QMRemovedWatcher.Start();
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (_QMRemovedWatcher != null) _QMRemovedWatcher.Stop();
            }
        }

        // Checks to see if the device added or removed is the QuadraMAX (by VID & PID)
        private static bool IsQuadraMAXEvent(EventArrivedEventArgs e)
        {
            // Dependent is the device reference as text. Splitting on \ | & _ turns "VID_xxxx"
            // into the tokens "VID" and "xxxx", so the value follows the name token.
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string data = instance["Dependent"].ToString();

            // If "VID" or "PID" is the last token, reading the next index throws; both handlers
            // catch this and display it.
            string[] tokens = data.Split(new char[] { '\\', '|', '&', '_' });

            int vidIndex = Array.IndexOf(tokens, "VID");
            int pidIndex = Array.IndexOf(tokens, "PID");

            // If "VID" or "PID" is missing, IndexOf returns -1, so tokens[0] is compared and the
            // check fails without throwing.
            if (tokens[vidIndex + 1] == VendorID && tokens[pidIndex + 1] == ProductID)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Runs on the WMI event thread. The search prints only devices not yet listed, and the
        /// Reins view is refreshed through marshalling.
        /// </summary>
        private static void QuadraMAXAdded(object sender, EventArrivedEventArgs e)
        {
            try
            {
                if (IsQuadraMAXEvent(e))
                {
                    FindAllQuadraMAX(true, true);
                    // QuadraMAX Added
                    if (QDView.ShowReinsOutput())
                        QDView.FrmReins.Marshal("RefreshQuadraMAXList", "");
                }
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
            }

        }

        /// <summary>
        /// A removal triggers a full re-enumeration rather than removing one device. That call
        /// stops and restarts these watchers itself.
        /// </summary>
        private static async void QuadraMAXRemoved(object sender, EventArrivedEventArgs e)
        {
            try
            {
                if (IsQuadraMAXEvent(e))
                {
                    await ReEnumerateAllQM();
                    // QuadraMAX Removed
                    if (QDView.ShowReinsOutput())
                        QDView.FrmReins.Marshal("RefreshQuadraMAXList", "");
                }
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
            }
      
        }

        private static void QMNotificationsStart()
        {
            AddQMArrivedHandler();
            AddQMRemovedHandler();
        }
        /// <summary>
        /// Disposed watchers stay in their fields; QMNotificationsStart replaces both with new
        /// ones.
        /// </summary>
        private static void QMNotificationsStop()
        {
            try
            {
                if (_QMArrivedWatcher != null) { _QMArrivedWatcher.Stop(); _QMArrivedWatcher.Dispose(); }
                if (_QMRemovedWatcher != null) { _QMRemovedWatcher.Stop(); _QMRemovedWatcher.Dispose(); }
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
                throw;
            }

        }

        #region FindQuadraMAX

        /// <summary>
        ///  Find all connected QuadraMAX devices and save to list
        /// </summary>
        public static void FindAllQuadraMAX(bool display = false, bool newOnly = false)
        {
            // Each validQMs entry is keyed by the instance ID taken from the end of the PNP device
            // ID. Its list holds two flags: present in this scan, and already listed. Listed
            // devices that are not present get removed, and present devices that are not listed
            // get constructed.
            lock (findAllQuadraMAXLock)
            {
                try
                {
                    ManagementObjectSearcher searcher;
                    ManagementObjectCollection objCollection;
                    searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity");

                    bool existsInList = false;
                    Dictionary<string, List<bool>> validQMs = new Dictionary<string, List<bool>>();
                    bool foundQMs = false;
                    bool firstQM = false;
                    int count = 1;
                    objCollection = searcher.Get();

                    foreach (ManagementObject obj in objCollection)
                    {
                        string deviceID = obj["PNPDeviceID"].ToString();
                        // Only entries whose PNP ID contains this USB VID/PID prefix are treated
                        // as QuadraMAX devices.
                        if (deviceID.Contains(@"USB\" + "VID_" + VendorID + "&PID_" + ProductID))
                        {
                            foundQMs = true;
                            // QM found, but is it already in our list?

                            deviceID = deviceID.Substring(deviceID.LastIndexOf("\\") + 1);

                            // deviceID now holds only the text after the last backslash, which is
                            // compared with the last backslash-separated part of each listed
                            // device's Identifier.
                            existsInList = false;
                            foreach (var kmp in _QMs)
                            {
                                if (kmp.Value != null && kmp.Value.Identifier.Split('\\').Last().Equals(deviceID))
                                {
                                    // Flags {true, true}: present in this scan and already listed.
                                    validQMs[deviceID] = new List<bool>() { true, true };
                                    existsInList = true;
                                    break;
                                }
                            }
                            if (!existsInList)
                            {
                                // firstQM becomes true only when the first entry recorded in this
                                // scan is a new device.
                                if(validQMs.Count == 0)
                                {
                                    firstQM = true;
                                }
                                validQMs.Add(deviceID, new List<bool>() { true, false });
                            }

                            if (display)
                            {
                                // With newOnly set, only devices not already listed are printed.
                                // Every WmiDeviceProperties member is printed, and for
                                // CompatibleID, an array, only the first entry is shown.
                                if (!newOnly || (newOnly && !existsInList))
                                {
                                    QDView.DisplayResults("--------");
                                    QDView.DisplayResults("QuadraMAX:");
                                    foreach (WmiDeviceProperties value in Enum.GetValues(typeof(WmiDeviceProperties)))
                                    {
                                        if (value.ToString() == "CompatibleID")
                                            QDView.DisplayResults(value.ToString() + ": " + ((string[])obj["CompatibleID"])[0]);
                                        else
                                            QDView.DisplayResults(value.ToString() + ": " + obj[value.ToString()]);
                                    }
                                    QDView.DisplayResults("--------");
                                    QDView.DisplayResults("");
                                }
                            }

                            count++;
                        }
                    }

                    // Clean up removed QM Objects by disposing of unplugged QM's list
                    Dictionary<string, QuadraMAX> objsToRemove = new Dictionary<string, QuadraMAX>();
                    foreach (KeyValuePair<string, QuadraMAX> kvp in _QMs)
                    {
                        // A listed device stays only if its _QMs key, the serial number, equals an
                        // instance ID recorded in this scan with the present flag set.
                        if(!validQMs.Keys.Any(x => x == kvp.Key) || !validQMs.Single(x => x.Key == kvp.Key).Value[0])
                        {
                            objsToRemove.Add(kvp.Key, kvp.Value);
                        }
                    }
                    foreach(var kmp in objsToRemove)
                    {
                        RemoveQM(kmp.Value, display);
                    }
                    // After removals, StartQuadraMAXTasks makes a new token only if _QMs is now
                    // empty. After RemoveAllQMs, for example, every device is new, so firstQM is
                    // set and a fresh token exists before the devices are built.
                    if (firstQM)
                    {
                        // Restart Bulk in tasks
                        StartQuadraMAXTasks();
                    }


                    foreach (var newQM in validQMs.Where(x => x.Value[0] == true && x.Value[1] == false).ToList())       // Add new QMs
                    {
                        // The identifier is rebuilt as "USB\VID_…&PID_…\" followed by the instance
                        // ID.
                        new QuadraMAX(@"USB\" + "VID_" + VendorID + "&PID_" + ProductID + "\\" + newQM.Key);
                    }
                    // The shared token is cancelled when the scan matched nothing or no device is
                    // listed afterward. The "not found" message shows only when nothing matched
                    // and display is set.
                    if (!foundQMs || _QMs.Count == 0)
                    {
                        // Stop Bulk in tasks
                        ShutDownQuadraMAXTasks();
                        if (validQMs.Count == 0 && display)
                            QDView.DisplayResults("No QuadraMAX found.\n");
                    }

                }
                catch (Exception ex)
                {
                    QDView.DisplayException(ex);
                    throw;
                }
            }
        }

        /// <summary>
        ///  Remove all instances of QuadraMAX objects, then re-enumerate them
        /// </summary>
        public static async Task ReEnumerateAllQM(bool rebootFirmware = false)
        {
            // Watchers are stopped for the whole sequence so this method's own removals and the
            // firmware reset do not raise events. With rebootFirmware, the reset is sent with a
            // null target, and the calling thread is blocked for 5 s before the list is rebuilt.
            QMNotificationsStop();              // Hot-Plug Notifications
            if (rebootFirmware)
            {
                await SendGeneralMessage(null, (ushort)QuadraMAX.GeneralMessages.ResetSTFirmware, 0, null);
                Thread.Sleep(5000);     // Firmware Reset to System P0 takes around 2 seconds. Restart timer needs 3s.
            }
            // RemoveAllQMs cancels the session and empties _QMs, so the search below treats every
            // device as new and starts a fresh token.
            RemoveAllQMs(true);
            FindAllQuadraMAX(true);
            QMNotificationsStart();
        }
        /// <summary>
        /// Resets the per-serial prompt counts, so each device can be offered an update again.
        /// </summary>
        public static void ClearFirmwareUpdateCheckCount()
        {
            firmwareCheckUpdateAttempts.Clear();
        }
        /// <summary>
        /// Skipped when updates are suppressed, an update is already running, or another
        /// AutoUpdater instance is running, unless that check is overridden. TryEnter makes a
        /// concurrent caller skip the check instead of waiting. At most one device is updated per
        /// call, because the method returns once an update starts.
        /// </summary>
        public static void CheckForFirmwareUpdates(bool ignoreAutoUpdaterInstance = false)
        {
            if (!Settings.Default.SuppressFirmwareAutoUpdate && !AutoUpdateFirmware.IsUpdating())
            {
                // This allows up to 2 main project instances to run, they just can't update firmware at the same time
                if (!AutoUpdater.IsRunning() || ignoreAutoUpdaterInstance)
                {
                    if (Monitor.TryEnter(checkForFirmwareUpdateLock))
                    {
                        try
                        {
                            Version maxFWVer = new Version();
                            foreach (var qm in AllQMs())
                            {
                                Version curFWCCG1 = new Version(qm.SysInfo.P1Firmware.ToVersionString());
                                // maxFWVer is 0.0, so a device is checked only when its CCG
                                // version and both stored versions are above 0.0 and it reports
                                // system firmware. This skips the check when the version file was
                                // never read.
                                if (qm.SysInfo.SystemFirmware != null && curFWCCG1 > maxFWVer && storedFirmwareST > maxFWVer && storedFirmwareCCG1 > maxFWVer)
                                {
                                    if (!firmwareCheckUpdateAttempts.ContainsKey(qm.SerialNumber))
                                        firmwareCheckUpdateAttempts[qm.SerialNumber] = 1;
                                    else
                                        firmwareCheckUpdateAttempts[qm.SerialNumber] += 1;
                                    // The count is 1 on the first check and 2 on the next, so each
                                    // device is prompted at most once until
                                    // ClearFirmwareUpdateCheckCount runs.
                                    if (firmwareCheckUpdateAttempts[qm.SerialNumber] < 2)
                                    {
                                        Version curFWST = new Version(qm.SysInfo.SystemFirmware.ToVersionString());
                                        // If either version is behind the stored one, the update
                                        // prompt is used, even when the other version is ahead.
                                        // The downgrade prompt appears only when neither is behind
                                        // and at least one is ahead.
                                        if (curFWST < storedFirmwareST || curFWCCG1 < storedFirmwareCCG1)
                                        {
                                            if (!AutoUpdateFirmware.IsUpdating())
                                            {
                                                string updateTitle = "";
                                                if (curFWCCG1 != storedFirmwareCCG1) updateTitle = "Update Firmware? " + curFWCCG1.ToString() + " --> " + storedFirmwareCCG1.ToString();
                                                // Assigned after the CCG title, so when both
                                                // versions differ, the title shows the ST versions.
                                                if (curFWST != storedFirmwareST) updateTitle = "Update Firmware? " + curFWST.ToString() + " --> " + storedFirmwareST.ToString();

                                                // The dialog is shown on the FrmTest UI thread
                                                // through Invoke, which blocks this thread until the
                                                // user answers.
                                                DialogResult updateResult = (DialogResult)QDView.FrmTest.Invoke(new Func<DialogResult>(() =>
                                                {
                                                    return MessageBox.Show("QuadraMAX " + qm.SerialNumber + " firmware needs update.\n\nUpdate Firmware Now?",
                                                updateTitle,
                                                MessageBoxButtons.YesNo);
                                                }));

                                                if (updateResult == DialogResult.Yes)
                                                {
                                                    AutoUpdateFirmware.StartFirmwareUpdate(qm, curFWST, curFWCCG1);
                                                    return;
                                                }
                                            }
                                        }
                                        else if (curFWST > storedFirmwareST || curFWCCG1 > storedFirmwareCCG1)
                                        {
                                            if (!AutoUpdateFirmware.IsUpdating())
                                            {
                                                string updateTitle = "";
                                                if (curFWCCG1 != storedFirmwareCCG1) updateTitle = "Downgrade Firmware? " + curFWCCG1.ToString() + " --> " + storedFirmwareCCG1.ToString();
                                                if (curFWST != storedFirmwareST) updateTitle = "Downgrade Firmware? " + curFWST.ToString() + " --> " + storedFirmwareST.ToString();

                                                DialogResult updateResult = (DialogResult)QDView.FrmTest.Invoke(new Func<DialogResult>(() =>
                                                {
                                                    return MessageBox.Show("QuadraMAX " + qm.SerialNumber + " firmware is a higher version than this software is intended for.\nIt's recommended to update the software (QuadDraw) to the latest version.\n\n" +
                "Force Firmware Downgrade? (NOT RECOMMENDED) ",
                updateTitle,
                MessageBoxButtons.YesNo);
                                                }));

                                                if (updateResult == DialogResult.Yes)
                                                {
                                                    AutoUpdateFirmware.StartFirmwareUpdate(qm, curFWST, curFWCCG1);
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(checkForFirmwareUpdateLock);
                        }
                    }
                }
            }
            
        }

        /// <summary>
        ///  Sets Test Mode (value = 1) or Normal Mode (value = 0)
        /// </summary>
        public static async Task<QuadraMAX.StatusCode> MaintenanceMode(ushort? qmNum, byte value, byte key)
        {
            // A null qmNum applies the mode to every listed device, searching first if none are
            // listed. A device at that index that fails Find triggers a new search. The returned
            // status comes from the last device handled.
            var retStatus = QuadraMAX.StatusCode.FAIL;
            QuadraMAX q = null;
            if (qmNum != null)
                q = GetQuadraMAX((ushort)qmNum);
            if (q != null)
            {
                if (!q.Find())
                    FindAllQuadraMAX();
            }
            if (qmNum == null && _QMs.Count == 0)   
                FindAllQuadraMAX();
            foreach (var kvp in _QMs)
            {
                if (kvp.Value != null && (q == null || kvp.Value.Equals(q)))
                {
                    try
                    {
                        retStatus = await kvp.Value.MaintenanceMode(value, key);
                    }
                    catch (Exception ex)
                    {
                        QDView.DisplayException(ex);
                        throw;
                    }
                }
            }
            // A search always runs afterward so _QMs matches the devices now connected.
            FindAllQuadraMAX();
            return retStatus;
        }

        /// <summary>
        ///  Sets Calibration of Specified Port
        /// </summary>
        public static async Task<QuadraMAX.StatusCode> Calibrate(ushort portNum, ushort type, byte key, bool useDefault, byte[] buffer = null)
        {
            // portNum is rewritten to the local port of the device it maps to. If no device is
            // found, a search runs and FAIL is returned.
            var retStatus = QuadraMAX.StatusCode.FAIL;
            QuadraMAX q = GetQMPortNum(portNum, out portNum);
            if (q == null)
                FindAllQuadraMAX();
            else
            {
                try
                {
                    retStatus = await q.Calibrate(portNum, type, key, useDefault, buffer);
                }
                catch (Exception ex)
                {
                    QDView.DisplayException(ex);
                    throw;
                }
            }
            return retStatus;
        }
        /// <summary>
        /// Does nothing when qmNum is null or no device has that index.
        /// </summary>
        public static async Task SetCalValues(ushort? qmNum, byte key)
        {
            if (qmNum != null)
            {
                QuadraMAX q = GetQuadraMAX((ushort)qmNum);
                if (q != null) await SetCalValues(q, key);
            }
        }
        /// <summary>
        /// Exceptions from the device are shown and then rethrown to the caller.
        /// </summary>
        public static async Task SetCalValues(QuadraMAX q, byte key)
        {

            try
            {
                await q.SetCalValues(key);
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
                throw;
            }
        }
        #endregion
    }
}
