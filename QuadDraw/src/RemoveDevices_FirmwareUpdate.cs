/*
 * Runs a pre-update check that no devices are attached, in place of a real firmware update.
 * UpdateFirmware starts PromptUserRemoveDevices on a background task. That method disconnects
 * every port and probes each one twice: once as is, and once with port 4 set as a source. It asks
 * the user to remove devices and repeats until a full pass finds none. The outcome goes out
 * through the interface's progress and finished events: (true, false) on failure, (false, true) on
 * cancel and (false, false) on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuadDraw
{
    internal class RemoveDevices_FirmwareUpdate : IFirmwareUpdate
    {
        // --- IFirmwareUpdate ---
        public event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;
        public event FirmwareUpdateFinishedEventHandler OnFirmwareUpdateFinished;
        /// <summary>
        /// Mass erase has no meaning for this check, so any call throws.
        /// </summary>
        public void MassErase()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No DFU file is read by this check, so parsing always throws and the out values are never
        /// set.
        /// </summary>
        public bool ParseDFU_File(string Filepath, out ushort VID, out ushort PID, out ushort Version)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The DFU path and mass-erase flag are ignored. A null index returns at once with no
        /// events raised. Otherwise the call returns before the check ends, and the result arrives
        /// only through OnFirmwareUpdateFinished.
        /// </summary>
        public void UpdateFirmware(ushort? QuadraMAXIndex, string DFU_FilePath, bool DoMassErase)
        {
            // QuadraMAXIndex is treated as qmNum (not an array index)
            if (QuadraMAXIndex.HasValue)
                Task.Run(async () =>
                {
                    // A failed controller call ends the check as failed, as the other updates do.
                    try
                    {
                        await PromptUserRemoveDevices(QuadraMAXIndex.Value);
                    }
                    catch (Exception e)
                    {
                        // Without this catch, an exception on the fire-and-forget task would be
                        // lost and no finished event would ever reach the listener.
                        QDView.DisplayException(e);
                        if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(true, false));
                    }
                });
        }


        /// <summary>
        /// Returns 0 once a full probe finds no devices. Returns -1 if the user cancels or no
        /// device answers to qmNum. Each of these paths raises OnFirmwareUpdateFinished itself
        /// before returning.
        /// </summary>
        public async Task<int> PromptUserRemoveDevices(ushort qmNum)
        {
            int numDevicesConnected = 0;
            QuadraMAX q = QMController.GetQuadraMAX(qmNum);
            if (q != null)
            {
                do
                {
                    if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(0.1f, "Detecting DUTs", false));
                    // The count is reset on each pass, so only devices seen in the latest probe
                    // keep the loop going.
                    numDevicesConnected = 0;

                    // Disconnect all ports
                    foreach (QuadraMAX.QMPort p in q.Ports)
                    {
                        await QMController.SetPortConnect(p.PortIndex, 1, false, 0);
                    }

                    foreach (QuadraMAX.QMPort p in q.Ports)
                    {
                        if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(10, "Detecting DUTs: Port " + p.PortIndex, false));
                        await QMController.WaitForContract(p.PortIndex);
                        await QMController.GetPortStatus(p.PortIndex, false, false, false);
                        // A single device can be counted in both probe passes. That is harmless,
                        // because only whether the count is above zero is used.
                        if (p.Status.AttachState != QuadraMAX.QMPort.AttachedCode.Nothing) numDevicesConnected++;
                    }

                    // Check Port 4 Source connections
                    await QMController.SetTypeCConfig(4, 1);
                    foreach (QuadraMAX.QMPort p in q.Ports)
                    {
                        if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(10, "Detecting DUTs: Port 4 Source -> Port " + p.PortIndex, false));
                        await QMController.WaitForContract(p.PortIndex);
                        await QMController.GetPortStatus(p.PortIndex, false, false, false);
                        if (p.Status.AttachState != QuadraMAX.QMPort.AttachedCode.Nothing) numDevicesConnected++;
                    }
                    // Port 4 is put back to config 0 before the prompt, so every pass starts its
                    // probes from the same setup.
                    await QMController.SetTypeCConfig(4, 0);

                    // Prompt user if devices detected
                    if (numDevicesConnected > 0)
                    {
                        // The loop waits here until the user answers. OK re-runs the whole probe
                        // rather than trusting the user, and Cancel ends the check.
                        DialogResult dResult = MessageBox.Show("Remove all devices from all USB Type-C ports", "Remove All Devices", MessageBoxButtons.OKCancel);
                        if (dResult == DialogResult.Cancel)
                        {
                            // Disconnect all ports
                            foreach (QuadraMAX.QMPort p in q.Ports)
                                await QMController.SetPortConnect(p.PortIndex, 0, false, 0);

                            if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(0.0f, "Firmware Update Cancelled", false));
                            if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(false, true));

                            return -1;
                        }
                    }
                } while (numDevicesConnected > 0);

                // Disconnect all ports
                foreach (QuadraMAX.QMPort p in q.Ports)
                    await QMController.SetPortConnect(p.PortIndex, 0, false, 0);

                // This is reached only after a pass with zero devices, and the ports are already
                // disconnected.
                if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(false, false));

                return 0;
            }
            // This is reached only when QMController has no device for qmNum.
            if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(0f, "Firmware Update Failed", false));
            if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(true, false));
            return -1;
        }
    }
}
