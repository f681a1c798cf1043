using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace QuadDraw.Source.FWManagement
{
    /// <summary>
    /// Brings one QuadraMAX to the firmware of the firmware-versions file, on a background task:
    /// asks the user to unplug the devices under test, then writes the port controllers (CCG1, from
    /// a .cyacd file) and the system MCU (ST, by DFU) where their versions differ, and finds the
    /// unit again so it reports its new versions. Progress goes to the results window.
    /// </summary>
    public static class AutoUpdateFirmware
    {
        private static volatile bool updating = false;

        public static bool IsUpdating()
        {
            return updating;
        }

        /// <summary>
        /// Returns immediately; does nothing while another update runs. curST and curCCG1 are the
        /// versions the unit reports now.
        /// </summary>
        public static void StartFirmwareUpdate(QuadraMAX qm, Version curST, Version curCCG1)
        {
            if (updating) return;
            updating = true;
            Task.Run(async () =>
            {
                try
                {
                    await UpdateAll(qm, curST, curCCG1);
                }
                catch (Exception e)
                {
                    QDView.DisplayException(e);
                }
                finally
                {
                    updating = false;
                }
            });
        }

        private static async Task UpdateAll(QuadraMAX qm, Version curST, Version curCCG1)
        {
            string serial = qm.SerialNumber;
            ushort qmNum = qm.QMIndex;
            // The same path ReadFirmwareVersionFile reads the stored versions from.
            string versionsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Properties.Settings.Default.FirmwareVersionsPath;

            FirmwareUpdateFinishedEventArgs result = await RunUpdate(new RemoveDevices_FirmwareUpdate(), "Firmware Update", qmNum, null, false);
            bool ccg1 = !result.Failed && !result.Cancelled && curCCG1 != QMController.storedFirmwareCCG1;
            if (ccg1)
                result = await RunUpdate(new CCG1_FirmwareUpdate(), "CCG1 Firmware " + QMController.storedFirmwareCCG1, qmNum, FirmwareFile(versionsFile, "FWCCG"), false);
            bool st = !result.Failed && !result.Cancelled && curST != QMController.storedFirmwareST;
            if (st)
                result = await RunUpdate(new ST_FirmwareUpdate(), "ST Firmware " + QMController.storedFirmwareST, qmNum, FirmwareFile(versionsFile, "FWST"), true);

            QuadraMAX unit = qm;
            if (ccg1 || st)
            {
                // After DFU the system MCU restarts from its new image: give it the time a
                // firmware reset takes before the unit is found again, initialized and read.
                if (st) await Task.Delay(3000);
                await QMController.ReEnumerateAllQM();
                unit = QMController.AllQMs().FirstOrDefault(q => q.SerialNumber == serial);
                if (unit != null)
                {
                    await QMController.Initialize(unit.QMIndex);
                    await QMController.GetInfo(unit.QMIndex, false);
                }
            }

            string text = "QuadraMAX " + serial + " firmware update " + (result.Cancelled ? "cancelled" : result.Failed ? "failed" : "finished") +
                (unit == null || unit.SysInfo.SystemFirmware == null || unit.SysInfo.P1Firmware == null ? "" :
                ".\nFirmware now ST " + unit.SysInfo.SystemFirmware.ToVersionString() + ", CCG1 " + unit.SysInfo.P1Firmware.ToVersionString());
            QDView.DisplayResults(text, false, false, result.Failed);
        }

        /// <summary>
        /// Runs one update step and waits for its finished event, showing each progress event in
        /// the results window.
        /// </summary>
        private static Task<FirmwareUpdateFinishedEventArgs> RunUpdate(IFirmwareUpdate update, string name, ushort qmNum, string filePath, bool doMassErase)
        {
            var finished = new TaskCompletionSource<FirmwareUpdateFinishedEventArgs>();
            update.OnFirmwareUpdateProgress += (s, e) => QDView.DisplayResults(name + ": " + e.Message + " (" + e.Percentage.ToString("0") + "%)", false, false, e.Failed);
            update.OnFirmwareUpdateFinished += (s, e) => finished.TrySetResult(e);
            update.UpdateFirmware(qmNum, filePath, doMassErase);
            return finished.Task;
        }

        /// <summary>
        /// The firmware file named by the versions file's node/file element (the last one, as with
        /// the versions), in the versions file's folder.
        /// </summary>
        internal static string FirmwareFile(string versionsFile, string node)
        {
            XmlDocument firmwareDoc = new XmlDocument();
            firmwareDoc.XmlResolver = null;
            using (StreamReader firmwareSr = new StreamReader(versionsFile))
                firmwareDoc.Load(firmwareSr);
            XmlNode file = firmwareDoc.SelectNodes("item/" + node + "/file").Cast<XmlNode>().Last();
            // The setting is joined with backslashes: either separator ends the folder.
            return versionsFile.Substring(0, versionsFile.LastIndexOfAny(new[] { '\\', '/' }) + 1) + file.InnerText;
        }
    }
}
