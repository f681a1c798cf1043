namespace QuadDraw
{
    public delegate void FirmwareUpdateProgressEventHandler(object sender, FirmwareUpdateProgressEventArgs e);
    public delegate void FirmwareUpdateFinishedEventHandler(object sender, FirmwareUpdateFinishedEventArgs e);

    /// <summary>
    /// One step of an instrument firmware update. UpdateFirmware returns at once and the work runs
    /// in the background: callers learn how it goes and how it ended only through the two events.
    /// </summary>
    public interface IFirmwareUpdate
    {
        event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;
        event FirmwareUpdateFinishedEventHandler OnFirmwareUpdateFinished;

        /// <summary>
        /// qmNum is the QuadraMAX index (QMController.GetQuadraMAX); FilePath names the firmware
        /// image for the step that writes one.
        /// </summary>
        void UpdateFirmware(ushort? qmNum, string FilePath, bool DoMassErase);

        void MassErase();

        /// <summary>
        /// Reads a DFU file; true when it is whole, with the vendor, product and firmware version
        /// from its suffix.
        /// </summary>
        bool ParseDFU_File(string Filepath, out ushort VID, out ushort PID, out ushort Version);
    }
}
