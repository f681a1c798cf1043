/*
 * Sends per-port and device-wide commands to a QuadraMAX over control transfers and stores the
 * replies in the matching QMPort or in the system status. Each command follows the same steps: it
 * looks up the port from a 1-based number, calls Find when the device is not Ready, and builds a
 * QuadraMAXRequest. It then passes the request, a value word and an optional data buffer to
 * Store_CTRequest, and awaits GetCTResponse before calling DisplayStatus. Most methods change port
 * state such as CurrentPDO, LoadEnabled or Load only when the transfer status is at or above
 * STATUSOK, while GetStatus only excludes INCOMPLETECT. Initialize chains other commands here,
 * SetSinkCap and SetTypeCConfig on ports 1 to 4 and then Connect, and RequestPower may first await
 * a source-capability fetch.
 */
using System;
using System.Threading.Tasks;

namespace QuadDraw
{
    public partial class QuadraMAX
    {
        //User Commands
        public async Task GetSourceCapabilities(ushort portNum, bool isInterrupt = false)
        {
            // Ports is indexed with portNum - 1, so port numbers start at 1. The lookup runs
            // before the Ready check, so portNum 0 fails on the index before any request is built.
            QMPort p = Ports[portNum - 1];
            // Ready is tested again after Find, so if Find does not make the device ready the
            // method returns without storing a request or showing anything.
            if (!Ready)
                Find();
            if (Ready)
            {
                // The 32-byte array goes to Store_CTRequest as the transfer's data buffer. The
                // parsed capabilities are read from qmct.Buffer, not from this array.
                byte[] capabilities = new byte[32];
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.GetSourceCap, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                // The interrupt flag is used twice: it is passed to Store_CTRequest and also sent
                // as the value word, 1 for an interrupt-driven fetch and 0 for a user request.
                bool stored = Store_CTRequest(req, isInterrupt, Requests.GetSourceCap, Convert.ToUInt16(isInterrupt ? 1 : 0), portNum, capabilities, ref qmct);
                string debugText = "GetSourceCap(Port " + portNum.ToString() + ") ";
                // This header is shown before the stored flag is checked, so it appears even when
                // nothing is sent.
                QDView.DisplayResults("Port " + portNum.ToString() + " Source Capabilities\n", false, true);
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        // Both conditions must hold. A reply with zero bytes returned skips the
                        // timestamp and the PDO listing, even when its status is OK.
                        if (qmct.Status >= StatusCode.STATUSOK && qmct.BytesReturned != 0)
                        {
                            // The first two bytes of the reply are a second status, set by the
                            // device firmware and read as a 16-bit value. If it is below STATUSOK,
                            // SourceCaps is not updated, but the listing below still prints the
                            // list and timestamp the port already held.
                            StatusCode status_fw = (StatusCode)BitConverter.ToInt16(qmct.Buffer, 0);
                            if (status_fw >= StatusCode.STATUSOK)
                            {
                                // The port parses the reply buffer itself, using the byte count to
                                // know how much of the buffer is valid.
                                p.UpdateSourceCapabilities(qmct.BytesReturned, qmct.Buffer);
                            }
                            // The format string prints hours, minutes, seconds, milliseconds and
                            // microseconds.
                            QDView.DisplayResults("Port " + portNum.ToString() + " Source Caps Timestamp:\n " + p.SourceCapsTimestamp.ToString("hh:mm:ss.ms,us"), true, false);
                            // PDO numbers start at 1 so they match the _objPos value that
                            // RequestPower uses to index SourceCaps with _objPos - 1.
                            int objNum = 1;
                            foreach (QMPort.SourceCapability s in p.SourceCaps)
                            {
                                QDView.DisplayResults("Port " + portNum.ToString() + " PDO#: " + (objNum++).ToString() + "\n" + s.ToString() + "\n", true);
                            }
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Sends one transfer with no data buffer and only shows its status; no port state changes.
        /// The max flag picks the value word, 1 for Max and 0 for Mirror.
        /// </summary>
        public async Task MirrorSourceCapabilities(ushort portNum, bool max)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.MirrorPortCaps, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                // The value word is the only thing that separates the Max and Mirror variants.
                bool stored = Store_CTRequest(req, false, Requests.MirrorPortCaps, (ushort)(max ? 1 : 0), portNum, null, ref qmct);
                string debugText = (max ? "Max" : "Mirror") + "SourceCapability(Port " + portNum.ToString() + ") ";
                QDView.DisplayResults((max ? "Max" : "Mirror") + "Source Capabilities - QM# " + (QMIndex + 1).ToString() + " Port " + portNum.ToString() + "\n", false, true);
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Sends a hard reset with the watch bytes given as the data buffer. wflags goes into the
        /// request object, and the display shows "Watch On" for any nonzero value.
        /// </summary>
        public async Task SendHardReset(ushort portNum, uint wflags, byte[] watchBytes)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SendHardReset, portNum, Requests.SendHardReset.ToString(), wflags, false);
                QM_ControlTransfer qmct = null;
                // watchBytes is passed through as-is, so its contents and length are whatever the
                // caller supplied.
                bool stored = Store_CTRequest(req, false, Requests.SendHardReset, 0, portNum, watchBytes, ref qmct);
                string debugText = "SendHardReset(Port " + portNum.ToString() + ", Watch " + wflags.ToString() + ") ";
                QDView.DisplayResults("Hard Reset Port " + portNum.ToString() + "\n" + "  Watch " + (wflags > 0 ? "On" : "Off") + "\n", false, true);
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }
        
        /// <summary>
        /// portNum 0 selects the system status and any other value selects a port; pps asks for the
        /// port's PPS status instead. The reply updates SysStatus, p.Status or p.PPS_Status, and
        /// noDisplayResult hides both the transfer status and the parsed text.
        /// </summary>
        public async Task GetStatus(ushort portNum, bool noDisplayResult, bool gettingInterrupt, bool pps = false)
        {
            bool system = false;
            QMPort p = null;
            if (portNum > 0)
                p = Ports[portNum - 1];
            if (portNum == 0)
                system = true;
            // With portNum above 0, p is null only if Ports holds a null entry at that index; in
            // that case the method returns before doing anything else.
            if (p == null && !system) return;
            if (!Ready)
                Find();
            if (Ready)
            {
                byte[] aStatus = new byte[40];
                bool success = false;
                bool displayGetStatus = !noDisplayResult;
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.GetStatus, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                // The value word is 2 when pps is set, whatever the port; otherwise it is 0 for
                // the system and 1 for a port. For example, GetStatus(3, false, false) sends 1,
                // and GetStatus(0, false, false) sends 0.
                bool stored = Store_CTRequest(req, gettingInterrupt, Requests.GetStatus, (ushort)(pps ? 2 : system ? 0 : 1), portNum, aStatus, ref qmct);
                string debugText = "Get" + (pps ? "PPS" : "") + "Status(" + (portNum == 0 ? "" : "Port " + portNum.ToString()) + ") ";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        if (displayGetStatus) DisplayStatus(qmct, debugText);
                        // Every status except INCOMPLETECT is parsed, including error statuses.
                        // The parse reads the aStatus array that was handed to Store_CTRequest,
                        // not qmct.Buffer.
                        if (qmct.Status != StatusCode.INCOMPLETECT)
                        {
                            if (pps) p.PPS_Status = new QMPort.PPSStatus(aStatus);
                            else if (system) SysStatus.Update(aStatus); else
                            {
                                p.Status.Update(aStatus);
                                // Port status also takes the PD interrupt bytes from the
                                // response's data field, limited by its dataLength.
                                p.Status.UpdatePDInterrupt(qmct.QMResponse.data, qmct.QMResponse.dataLength);
                            }                     
                            // The conditional operator binds more loosely than +, so the trailing
                            // newline is added only to the system or port status text; PPS status
                            // text is shown without it.
                            if (displayGetStatus) QDView.DisplayResults(pps ? p.PPS_Status.ToString() : (system ? SysStatus.ToString() : p.Status.ToString()) + "\n", true, true);
                        }
                        // A failed interrupt fetch gives up the mark, so the next ADC packet asks again.
                        else if (gettingInterrupt && p != null) p.InterruptPending = false;
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds an 11-byte request: bytes 0 to 5 hold the watch bytes when wflags is nonzero,
        /// bytes 6 to 8 hold the low three bytes of the power word, byte 9 holds the
        /// object-position byte and byte 10 holds peakBits. The port's LastPRequest is recorded
        /// only when the device accepts the request.
        /// </summary>
        public async Task RequestPower(ushort portNum, uint wflags, byte peakBits, bool _giveBack, bool _misMatch, int _objPos, float _opCurrent, float _maxCurrent, float _voltage, byte[] watchBytes, bool useMask = false)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                byte[] powerRequest = new byte[11];
                int objPos = _objPos << 4;
                int giveBack = (_giveBack ? 1 : 0) << 3;
                int misMatch = (_misMatch ? 1 : 0) << 2;
                // The object-position byte packs _objPos into the high nibble, giveBack into bit 3
                // and mismatch into bit 2, and always sets bit 0. For example, _objPos 2 with
                // mismatch only gives 32 + 4 + 1 = 37. The byte cast keeps only the low 8 bits, so
                // _objPos must be 15 or less.
                byte objPosByte = (byte)(objPos + giveBack + misMatch + 1);
                int powerValues = 0;
                // A voltage of 0 selects the current-only layout: operating current in 10 mA units
                // shifted left by 10, plus maximum current in 10 mA units. For example, 3 A and 3
                // A gives 300<<10 + 300 = 307500.
                if (_voltage == 0)
                {
                    int opCurrent = Convert.ToInt32(_opCurrent / .01) << 10;
                    int maxCurrent = Convert.ToInt32(_maxCurrent / .01);
                    powerValues = opCurrent + maxCurrent;
                }
                else
                {
                    // A nonzero voltage selects the voltage layout: operating current in 50 mA
                    // units in the low bits, plus voltage in 20 mV units shifted left by 9. For
                    // example, 9 V at 2 A gives 40 + (450<<9) = 230440. In this layout _maxCurrent
                    // is not encoded.
                    int opCurrent = Convert.ToInt32(_opCurrent / .05);
                    int opVoltage = Convert.ToInt32((_voltage * 100) / 2) << 9;
                    powerValues = opCurrent + opVoltage;
                }
                // The power word is written low byte first, and bits above 23 are dropped. For
                // example, 230440 (0x038428) becomes bytes 0x28, 0x84 and 0x03.
                powerRequest[6] = (byte)(powerValues & 0xFF);
                powerRequest[7] = (byte)(powerValues >> 8 & 0xFF);
                powerRequest[8] = (byte)(powerValues >> 16 & 0xFF);
                powerRequest[9] = objPosByte;
                powerRequest[10] = peakBits;
                // The watch bytes are copied only when wflags is nonzero; watchBytes must then
                // hold at least six bytes. Otherwise bytes 0 to 5 stay zero.
                if (wflags != 0)
                    Array.Copy(watchBytes, 0, powerRequest, 0, 6);
                ushort ticket = 0;
                string requestString = "";
                // An empty capability list is filled first, and the fetch is awaited so the index
                // below sees the fresh list. If the list is still empty, or _objPos is outside 1
                // to Count, the index throws.
                if (p.SourceCaps.Count <= 0)
                    await QMController.GetSourceCapabilities(p.PortIndex, false);
                // The request text shown depends on the PDO type: PPS shows current and voltage,
                // Fixed shows only current, and every other type shows all three values.
                if (p.SourceCaps[_objPos - 1].Type == QMPort.SourceCapability.PDO_Type.PPS)
                    requestString = "ReqPow([" + _objPos.ToString() + "]," + _maxCurrent.ToString("F2") + "A," + _voltage.ToString("F2") + "V)_";
                else if (p.SourceCaps[_objPos - 1].Type == QMPort.SourceCapability.PDO_Type.Fixed)
                    requestString = "ReqPow([" + _objPos.ToString() + "]," + _maxCurrent.ToString("F2") + "A)_";
                else
                    requestString = "ReqPow([" + _objPos.ToString() + "]," + _opCurrent.ToString("F2") + "A," + _maxCurrent.ToString("F2") + "A," + _voltage.ToString("F2") + "V)_";
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.RequestPower, portNum, requestString, wflags, false);
                QM_ControlTransfer qmct = null;
                // useMask is sent as the value word, 1 or 0.
                bool stored = Store_CTRequest(req, false, Requests.RequestPower, (ushort)(useMask ? 1 : 0), portNum, powerRequest, ref qmct);
                string debugText = "RequestPower(Port " + portNum.ToString() + ",   PowerRequest[0] = " + powerRequest[0].ToString() + "  PowerRequest[1] = " + powerRequest[1].ToString() + "  PowerRequest[2] = " + powerRequest[2].ToString() + "  PowerRequest[3] = " + powerRequest[3].ToString() + "  PowerRequest[4] = " + powerRequest[4].ToString() + "  PowerRequest[5] = " + powerRequest[5].ToString() + "  PowerRequest[6] = " + powerRequest[6].ToString() + "  PowerRequest[7] = " + powerRequest[7].ToString() + "  PowerRequest[8] = " + powerRequest[8].ToString() + "  PowerRequest[9] = " + powerRequest[9].ToString() + "  PowerRequest[10] = " + powerRequest[10].ToString() + "\n";
                string reinsText = "Power Request Port " + portNum.ToString() + ":\n Give Back: " + _giveBack.ToString() + "\n Mismatch: " + _misMatch.ToString() + "\n PDO Number: " + _objPos.ToString() + "\n Operating Current: " + _opCurrent.ToString() + " A\n " + (_giveBack ? "Minimum" : "Maximum") + " Operating Current: " + _maxCurrent.ToString() + " A\n";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // Bytes 6 to 9 are read as one 32-bit word and turned back into bytes.
                            // The stored request therefore holds the power word and the
                            // object-position byte, without the watch bytes or peakBits.
                            p.LastPRequest = new QMPort.PowerRequest(p, BitConverter.GetBytes(BitConverter.ToUInt32(powerRequest, 6)));
                            QDView.DisplayResults(reinsText, false, true);
                        }
                    }
                    else
                    {

                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }

                }
            }
        }

        /// <summary>
        /// Reads the port's active PDO, one 4-byte word, and stores it as p.CurrentPDO when the
        /// status is OK. isInterrupt is sent as the value word, as in GetSourceCapabilities.
        /// </summary>
        public async Task GetCurrentPDO(ushort portNum, bool isInterrupt)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                byte[] pdo = new byte[4];
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.GetCurrentPDO, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, isInterrupt, Requests.GetCurrentPDO, Convert.ToUInt16(isInterrupt ? 1 : 0), portNum, pdo, ref qmct);
                string debugText = "GetCurrentPDO(Port " + portNum.ToString() + ") ";
                QDView.DisplayResults("Current PDO Port " + portNum.ToString() + "\n", false, true);
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // The reply is parsed from qmct.Buffer into the same SourceCapability
                            // type used for the entries in SourceCaps.
                            p.CurrentPDO = new QMPort.SourceCapability(qmct.Buffer);
                            QDView.DisplayResults(p.CurrentPDO.ToString() + "\n", true, true);
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the port's active request object, a 4-byte word, and stores it as p.CurrentRDO
        /// only when the status is OK.
        /// </summary>
        public async Task GetCurrentRDO(ushort portNum, bool isInterrupt)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                byte[] rdo = new byte[4];
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.GetCurrentRDO, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, isInterrupt, Requests.GetCurrentRDO, Convert.ToUInt16(isInterrupt ? 1 : 0), portNum, rdo, ref qmct);
                string debugText = "GetCurrentRDO(Port " + portNum.ToString() + ") ";
                QDView.DisplayResults("Current RDO Port " + portNum.ToString() + "\n", false, true);
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // The reply is parsed with the same PowerRequest type that
                            // RequestPower uses for LastPRequest.
                            p.CurrentRDO = new QMPort.PowerRequest(p, qmct.Buffer);
                            QDView.DisplayResults(p.CurrentRDO.ToString() + "\n", true, true);
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Fetches a Discover Identity reply for the port. sopType is sent as the value word and
        /// also decides how the reply is parsed.
        /// </summary>
        public async Task GetDiscoverID(ushort portNum, byte sopType)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                // The buffer length comes from the ReqLength table entry for this request.
                byte[] diResponse = new byte[ReqLength[Requests.GetDiscoverID]];
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.GetDiscoverID, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.GetDiscoverID, sopType, portNum, diResponse, ref qmct);
                // sopType 1 is labelled SOP' and 0 is labelled SOP; other values get no label. The
                // comma separator is added only when sopType is above 0.
                string debugText = "GetDiscoverID(Port " + portNum.ToString() + (sopType>0?", ":"")+(sopType==1?"SOP'":sopType==0?"SOP":"")+") ";
                QDView.DisplayResults("GetDiscoverID Port " + portNum.ToString() + "\n", false, true);
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // The second argument is true only for sopType 1, so every other value
                            // is parsed as a plain SOP reply.
                            p.DiscoverID = new QMPort.DIResponse(qmct.Buffer,sopType==1?true:false);
                            QDView.DisplayResults(p.DiscoverID.ToString(),false, false);
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Turns on the port's load, passing the watch bytes as data. p.LoadEnabled becomes true
        /// only when the status is OK, so a failed transfer leaves the flag unchanged.
        /// </summary>
        public async Task EnableLoad(ushort portNum, uint wflags, byte[] watchBytes)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.EnableLoad, portNum, Requests.EnableLoad.ToString(), wflags, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.EnableLoad, 0, portNum, watchBytes, ref qmct);
                string debugText = "EnableLoad(Port " + portNum.ToString() + ", Watch " + wflags.ToString() + ") ";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            p.LoadEnabled = true;
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
         }
         
        /// <summary>
        /// Mirror of EnableLoad: p.LoadEnabled is cleared only when the device reports OK.
        /// </summary>
        public async Task DisableLoad(ushort portNum, uint wflags, byte[] watchBytes)
        {
            QMPort p = Ports[portNum - 1];
            int retval = 0;
            if (!Ready)
                Find();
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.DisableLoad, portNum, Requests.DisableLoad.ToString(), wflags, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.DisableLoad, 0, portNum, watchBytes, ref qmct);
                string debugText = "DisableLoad(Port " + portNum.ToString() + ", Watch " + wflags.ToString() + ") ";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            p.LoadEnabled = false;
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        public async Task SetRawLoad(ushort portNum, ushort load, byte overrideKey)
        {
            QMPort p = Ports[portNum - 1];
            // The load value is shifted left by 4 and overrideKey is added into the low nibble.
            // For example, load 100 with key 3 gives 1603. overrideKey is added, not masked, so
            // values above 15 carry into the load bits, and the ushort cast drops bits above 15,
            // which limits load to 4095.
            ushort loadVal = (ushort)((load << 4) + overrideKey);
            if (!Ready)
                Find();
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SetRawLoad, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                // The packed value travels only as the value word; no data buffer is sent and no
                // port state is updated.
                bool stored = Store_CTRequest(req, false, Requests.SetRawLoad, loadVal, portNum, null, ref qmct);
                string debugText = "SetRawLoad(" + load.ToString() + ", Port " + portNum.ToString() + ") ";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 14-byte buffer: bytes 0 to 5 hold the watch bytes when wflags is nonzero, bytes
        /// 6 to 8 hold the packed currents and flags, byte 9 is zero, and bytes 10 to 13 hold the
        /// two custom triggers low byte first. amps1 is in 10 mA units.
        /// </summary>
        public async Task SetLoad(ushort portNum, uint wflags, ushort amps1, ushort amps2, byte peakTime, bool waitForTransition, SetLoadModes loadMode, byte[] watchBytes, ushort customTriggerLow = 0, ushort customTriggerHigh = 0)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                byte[] peakData = new byte[14];
                peakData[6] = (byte)(amps1 & 0xFF);
                // Byte 7 packs bits 8 and 9 of amps1, bit 0 of wflags at bit 2, peakTime in bits 3
                // and 4, and the low three bits of amps2 in bits 5 to 7. Byte 8 holds amps2 bits 3
                // to 10. For example, amps1 300, wflags 1, peakTime 2 and amps2 13 give byte 6 =
                // 44, byte 7 = 1+4+16+160 = 181 and byte 8 = 1.
                peakData[7] = (byte)(((amps1 >> 8) & 0x03) + ((wflags & 1) << 2) + ((peakTime & 3) << 3) + ((amps2 & 7) << 5));
                peakData[8] = (byte)((amps2 >> 3) & 0xFF);
                peakData[9] = 0;
                peakData[10] = (byte)(customTriggerLow&0xFF);
                peakData[11] = (byte)((customTriggerLow>>8)&0xFF);
                peakData[12] = (byte)(customTriggerHigh & 0xFF);
                peakData[13] = (byte)((customTriggerHigh>>8)&0xFF);
                if (wflags != 0)
                    Array.Copy(watchBytes, 0, peakData, 0, 6);
                ushort ticket = 0;
                // amps1 is in 10 mA units, so dividing by 100 gives amps for this text and
                // multiplying by 10 gives mA for the status lines.
                string requestString = "SetLoad(" + (amps1 / 100f).ToString("F2") + "A," + loadMode.ToString()+")";
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SetLoad, portNum, requestString, wflags, false);
                QM_ControlTransfer qmct = null;
                // The load mode's enum value is sent as the value word.
                bool stored = Store_CTRequest(req, false, Requests.SetLoad, (ushort)loadMode, portNum, peakData, ref qmct);
                string debugText = "QM# "+(QMIndex+1).ToString()+" SetLoad(Port " + portNum.ToString() + ", " + (amps1*10).ToString()+" mA, Watch " + (wflags > 0 ? "On" : "Off") + ") ";
                string reinsText = "Set QM# " + (QMIndex + 1).ToString() + " Port " + portNum.ToString() + " Load:\n " + (amps1 * 10).ToString() + " mA, Watch " + (wflags > 0 ? "On" : "Off") + "\n";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // The port keeps its load in amps, set only when the device accepts
                            // the command.
                            p.Load = amps1 / 100.0f;
                            QDView.DisplayResults(reinsText, false, true);
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Sends the device-wide Initialize command with port 0. If the status is OK, the method
        /// resets local state, stores the calibration values from the reply and configures ports 1
        /// to 4 before connecting.
        /// </summary>
        public async Task Initialize()
        {
            if (!Ready)
                Find();
            if (Ready)
            {
                // The buffer is sized from ReqLength and receives the calibration values returned
                // by the device.
                byte[] calVals = new byte[ReqLength[Requests.Initialize]];
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.Initialize,0,"",0,false);
                // Pending transfer queues are cleared when Initialize is sent, not when it is queued, so
                // earlier responses cannot be matched to it and requests served before it keep their
                // tokens. Like MaintenanceMode 0, it restarts token numbering on both sides.
                req.startTokenAtZero = true;
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.Initialize,0, 0, calVals, ref qmct);
                string debugText = "Initialize() ";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // Local state and auto points are cleared before the calibration
                            // values from the reply are read.
                            Clean(false);
                            QMController.ClearAutoPoints();
                            // Calibration values are parsed from qmct.Buffer, and the file is
                            // named by the device serial number.
                            CalValues = new CalibrationValues(this, qmct.Buffer);
                            CalValues.WriteCalibrationFile(SerialNumber); //write a calibration file for reference

                            // Each of ports 1 to 4 gets sink capability 1 at 5 V and 0 A, then
                            // Type-C configuration 0. Every call is awaited, so these transfers
                            // run one after another and finish before Connect.
                            ushort i = 1;
                            while (i < 5)
                            {
                                await SetSinkCap(i, 1, false, 5.0f, 0.0f);
                                await SetTypeCConfig(i, 0);
                                i++;
                            }
                            await Connect();
                            // isInitialized is set only after Connect has been awaited.
                            isInitialized = true;
                            QDView.DisplayAutoData(QMIndex);
                        }
                        // This check is separate from the OK branch, so the NeedsCalibration flag
                        // is set whenever the device returns that status.
                        if (qmct.Status == StatusCode.NEEDSCALIBRATION)
                        {
                            NeedsCalibration = true;
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        public async Task SetSinkCap(ushort portNum, ushort objPos, bool _higherCap, float _capVoltage, float _maxCurrent)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                byte[] sinkCapRequest = new byte[4];
                byte higherCap = (byte)((_higherCap ? 1 : 0) << 4);
                // A sink capability word holds voltage in 50 mV units shifted left by 10, plus
                // maximum current in 10 mA units. For example, 5 V at 0 A gives 100<<10 = 102400.
                // Byte 3 carries the higher-capability flag in bit 4. The values are rounded to
                // whole units, so 0.83 A (0.8299999 as a float) gives 83.
                int capVoltage = ((int)Math.Round(_capVoltage / .05)) << 10;
                int maxCurrent = ((int)Math.Round(_maxCurrent / .01));
                int caps = capVoltage + maxCurrent;
                // The capability word is written low byte first. For example, 102400 (0x019000)
                // becomes bytes 0x00, 0x90 and 0x01, and byte 3 holds only the higher-capability
                // flag.
                sinkCapRequest[0] = (byte)(caps & 0xFF);
                sinkCapRequest[1] = (byte)((caps >> 8) & 0xFF);
                sinkCapRequest[2] = (byte)((caps >> 16) & 0xFF);
                sinkCapRequest[3] = higherCap;
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SetSinkCap, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                // objPos is sent as the value word and is also stored with the new
                // SinkCapabilities entry.
                bool stored = Store_CTRequest(req, false, Requests.SetSinkCap, objPos, portNum, sinkCapRequest, ref qmct);
                string debugText = "SetSinkCap(Port " + portNum.ToString() + ", ObjPos " + objPos.ToString() + "\n  SinkCapRequest[0] = "+sinkCapRequest[0].ToString()+"\n  SinkCapRequest[1] = "+ sinkCapRequest[1].ToString()+"\n  SinkCapRequest[2] = "+ sinkCapRequest[2].ToString()+"\n  SinkCapRequest[3] = "+ sinkCapRequest[3].ToString()+")\n ";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // A successful response adds the capability, once.
                            p.SinkCaps.Add(new QMPort.SinkCapabilities(sinkCapRequest, objPos));
                            
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Sends a Type-C configuration as the value word only, with no data buffer.
        /// </summary>
        public async Task SetTypeCConfig(ushort portNum, ushort config)
        {
            QMPort p = Ports[portNum - 1];
            if (!Ready)
                Find();
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SetTypeCConfig, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.SetTypeCConfig, config, portNum, null, ref qmct);
                string debugText = "SetTypeCConfig(Port " + portNum.ToString() + ", \n  Type-C Configuration = " + config.ToString() + ")";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            // (portNum - 1) % 4 + 1 folds port numbers into the range 1 to 4, so
                            // ports 4, 8 and so on count as port 4. For example, portNum 8 gives 7
                            // % 4 + 1 = 4. Only configuration 0 on such a port updates the port-4
                            // source display.
                            if (((portNum - 1) % 4 + 1 == 4) && config==0)
                                QDView.DisplayPort4Source();
                        }
                    }
                    else
                    {
                        System.Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }
    }
}
