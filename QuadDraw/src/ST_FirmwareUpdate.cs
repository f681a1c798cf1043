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
    /// Writes the system MCU (ST) firmware from a DfuSe .dfu file on a background task, through the
    /// DFU class requests the unit answers on interface 0 once maintenance mode 2 (DFU) is entered.
    /// Callers learn the outcome only through the two events.
    /// </summary>
    public class ST_FirmwareUpdate : IFirmwareUpdate
    {
        public event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;
        public event FirmwareUpdateFinishedEventHandler OnFirmwareUpdateFinished;

        // DFU 1.1 states, as bState of GETSTATUS and GETSTATE
        private const byte appIDLE = 0, dfuIDLE = 2, dfuDNLOAD_SYNC = 3, dfuDNBUSY = 4, dfuDNLOAD_IDLE = 5,
            dfuMANIFEST = 7, dfuMANIFEST_WAIT_RESET = 8, dfuERROR = 10;
        // DfuSe commands, sent as DNLOAD block 0; data blocks are numbered from 2 and land at the
        // address pointer + (block - 2) * TransferSize.
        private const byte CMD_SET_ADDRESS = 0x21, CMD_ERASE = 0x41;
        private const ushort TransferSize = 2048;
        private const ushort DFU_Interface = 0;

        private QuadraMAX qm = null;
        private bool lastDownloadOK = false;
        // Elements of the internal-flash target of the file last parsed: start address and bytes.
        private List<KeyValuePair<uint, byte[]>> elements = new List<KeyValuePair<uint, byte[]>>();

        /// <summary>
        /// Returns immediately. Any failure is reported through OnFirmwareUpdateFinished with the
        /// first flag true; the unit then stays in DFU mode until it is updated again or restarted.
        /// </summary>
        public void UpdateFirmware(ushort? qmNum, string DFU_FilePath, bool DoMassErase)
        {
            Task.Run(async () =>
            {
                await DoFirmwareUpdate(qmNum, DFU_FilePath, DoMassErase);
            });
        }

        public async Task DoFirmwareUpdate(ushort? qmNum, string DFU_FilePath, bool DoMassErase)
        {
            try
            {
                qm = qmNum.HasValue ? QMController.GetQuadraMAX(qmNum.Value) : null;
                ushort vid, pid, version;
                string error = null;
                if (qm == null) error = "QuadraMAX not found!";
                else if (!ParseDFU_File(DFU_FilePath, out vid, out pid, out version) || vid != 0x2887 || pid != 0x61)
                    error = "Not a QuadraMAX DFU file: " + DFU_FilePath;
                else
                {
                    Progress(0, "Entering DFU Mode, firmware " + (version >> 8) + "." + (version & 0xFF));
                    await QMController.MaintenanceMode(qmNum, 2, 5);
                    // In DFU mode the interface starts as a runtime one (appIDLE): DETACH moves it to
                    // dfuIDLE. An error or an unfinished transfer left by an earlier try is cleared.
                    if (GetState() == appIDLE) Request((w, h) => w.DoDFU_DETACH(h, 1000, DFU_Interface));
                    byte state = GetState();
                    if (state == dfuERROR) Request((w, h) => w.DoDFU_CLRSTATUS(h, DFU_Interface));
                    else if (state != dfuIDLE) Request((w, h) => w.DoDFU_ABORT(h, DFU_Interface));

                    if (GetState() != dfuIDLE) error = "DFU mode not reached";
                    else if (!SupportsCommands()) error = "DFU erase and address commands not supported";
                    else
                    {
                        if (DoMassErase) MassErase();
                        if (DoMassErase && !lastDownloadOK) error = "Mass erase failed";
                        else error = WriteElements() ?? Manifest();
                    }
                    if (error != null) Request((w, h) => w.DoDFU_ABORT(h, DFU_Interface));
                }

                if (error != null) Progress(0, error, true);
                else Progress(100, "System firmware written, unit restarting");
                if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(error != null));
            }
            catch (Exception e)
            {
                QDView.DisplayException(e);
                if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(true, false));
            }
        }

        /// <summary>
        /// Erases the whole flash of the unit being updated (the DfuSe erase command without an
        /// address). Whether it worked is left in lastDownloadOK.
        /// </summary>
        public void MassErase()
        {
            Progress(5, "Mass erase");
            lastDownloadOK = Download(0, new byte[] { CMD_ERASE });
        }

        /// <summary>
        /// Reads a DfuSe file: prefix "DfuSe", version 1, image size, target count; each target a
        /// 274-byte prefix ("Target", alternate setting, named flag, 255-byte name, size, element
        /// count) and its elements (address, size, bytes); then the 16-byte DFU suffix (bcdDevice,
        /// idProduct, idVendor, bcdDFU, "UFD", length, CRC-32 of everything before the CRC). Only
        /// the elements of alternate setting 0 (internal flash) are kept for writing.
        /// </summary>
        public bool ParseDFU_File(string Filepath, out ushort VID, out ushort PID, out ushort Version)
        {
            VID = PID = Version = 0;
            elements.Clear();
            byte[] file = File.ReadAllBytes(Filepath);
            int end = file.Length - 16;
            if (end < 11 || Encoding.ASCII.GetString(file, end + 8, 3) != "UFD" || DFU_CRC(file, file.Length - 4) != BitConverter.ToUInt32(file, file.Length - 4))
                return false;
            Version = BitConverter.ToUInt16(file, end);
            PID = BitConverter.ToUInt16(file, end + 2);
            VID = BitConverter.ToUInt16(file, end + 4);
            if (Encoding.ASCII.GetString(file, 0, 5) != "DfuSe" || file[5] != 1) return false;

            int pos = 11;
            for (int t = 0; t < file[10]; t++)
            {
                if (pos + 274 > end || Encoding.ASCII.GetString(file, pos, 6) != "Target") return false;
                byte altSetting = file[pos + 6];
                uint numElements = BitConverter.ToUInt32(file, pos + 270);
                pos += 274;
                for (uint e = 0; e < numElements; e++)
                {
                    if (pos + 8 > end) return false;
                    uint address = BitConverter.ToUInt32(file, pos);
                    uint size = BitConverter.ToUInt32(file, pos + 4);
                    if (size > end - pos - 8) return false;
                    if (altSetting == 0) elements.Add(new KeyValuePair<uint, byte[]>(address, file.Skip(pos + 8).Take((int)size).ToArray()));
                    pos += 8 + (int)size;
                }
            }
            return elements.Count > 0;
        }

        /// <summary>
        /// CRC-32 (reflected, polynomial 0xEDB88320, start 0xFFFFFFFF) without the final inversion,
        /// as the DFU suffix stores it.
        /// </summary>
        internal static uint DFU_CRC(byte[] data, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }

        private void Progress(float percentage, string message, bool failed = false)
        {
            if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(percentage, message, failed));
        }

        private bool Request(Func<WinUsbCommunications, WinUsbCommunications.SafeWinUsbHandle, bool> request)
        {
            return qm.DFU_Request(request);
        }

        private byte GetState()
        {
            byte[] state = null;
            return Request((w, h) => w.DoDFU_GETSTATE(h, DFU_Interface, ref state)) ? state[0] : dfuERROR;
        }

        /// <summary>
        /// GETSTATUS: [0] bStatus (0 = OK), [1..3] bwPollTimeout in ms, [4] bState, [5] iString.
        /// Null when the request fails.
        /// </summary>
        private byte[] GetStatus()
        {
            byte[] status = null;
            return Request((w, h) => w.DoDFU_GETSTATUS(h, DFU_Interface, ref status)) ? status : null;
        }

        /// <summary>
        /// UPLOAD of block 0 is the DfuSe "get commands" request: the unit lists the commands it
        /// takes. The upload is then aborted to return to dfuIDLE.
        /// </summary>
        private bool SupportsCommands()
        {
            byte[] commands = null;
            bool ok = Request((w, h) => w.DoDFU_UPLOAD(h, DFU_Interface, 4, ref commands));
            Request((w, h) => w.DoDFU_ABORT(h, DFU_Interface));
            return ok && commands.Contains(CMD_SET_ADDRESS) && commands.Contains(CMD_ERASE);
        }

        /// <summary>
        /// One DNLOAD, then GETSTATUS until the unit has carried it out: it answers dfuDNBUSY with a
        /// poll time while it works. True when it ends in dfuDNLOAD-IDLE with status OK.
        /// </summary>
        private bool Download(ushort block, byte[] data)
        {
            if (!Request((w, h) => w.DoDFU_DNLOAD(h, block, DFU_Interface, (ushort)data.Length, ref data))) return false;
            byte[] status = GetStatus();
            for (int tries = 0; status != null && (status[4] == dfuDNLOAD_SYNC || status[4] == dfuDNBUSY) && tries < 100; tries++)
            {
                Thread.Sleep(status[1] | status[2] << 8 | status[3] << 16);
                status = GetStatus();
            }
            return status != null && status[0] == 0 && status[4] == dfuDNLOAD_IDLE;
        }

        private bool SetAddress(uint address)
        {
            return Download(0, new byte[] { CMD_SET_ADDRESS }.Concat(BitConverter.GetBytes(address)).ToArray());
        }

        /// <summary>
        /// Writes every element in TransferSize blocks. Null when all went through, else the error.
        /// </summary>
        private string WriteElements()
        {
            int total = elements.Sum(e => e.Value.Length), written = 0;
            foreach (var element in elements)
            {
                if (!SetAddress(element.Key)) return "Setting address 0x" + element.Key.ToString("X8") + " failed";
                for (int block = 0; block * TransferSize < element.Value.Length; block++)
                {
                    byte[] data = element.Value.Skip(block * TransferSize).Take(TransferSize).ToArray();
                    Progress(10 + 85f * written / total, "Writing 0x" + (element.Key + block * TransferSize).ToString("X8"));
                    if (!Download((ushort)(block + 2), data)) return "Writing 0x" + (element.Key + block * TransferSize).ToString("X8") + " failed";
                    written += data.Length;
                }
            }
            return null;
        }

        /// <summary>
        /// Points the unit at the start of the image and sends an empty DNLOAD: on the GETSTATUS
        /// that follows it manifests the image and restarts the system firmware, leaving DFU mode.
        /// </summary>
        private string Manifest()
        {
            Progress(95, "Leaving DFU Mode");
            byte[] none = null;
            if (!SetAddress(elements[0].Key) || !Request((w, h) => w.DoDFU_DNLOAD(h, 0, DFU_Interface, 0, ref none))) return "Leaving DFU mode failed";
            byte[] status = GetStatus();
            if (status == null || status[0] != 0 || !(status[4] == dfuMANIFEST || status[4] == dfuMANIFEST_WAIT_RESET || status[4] == dfuIDLE))
                return "Manifesting the firmware failed";
            return null;
        }
    }

    public partial class QuadraMAX
    {
        /// <summary>
        /// Runs one DFU class request on the unit's own WinUSB handle, outside the vendor-request
        /// queue: the unit answers these only while in maintenance mode 2 (DFU).
        /// </summary>
        internal bool DFU_Request(Func<WinUsbCommunications, WinUsbCommunications.SafeWinUsbHandle, bool> request)
        {
            if (!Ready)
            {
                Find();
            }
            return Ready && request(_myWinUsbCommunications, _winUsbHandle);
        }
    }
}
