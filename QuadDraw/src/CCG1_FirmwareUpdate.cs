/*
 * Flashes CCG1 firmware onto a QuadraMAX from a text file of hex-encoded rows, with the work
 * running on a background task. UpdateFirmware stores the target number and file path in fields,
 * and DoFirmwareUpdate then reads them back. It enters maintenance mode, sends the start commands
 * and writes rows in blocks of up to five. It then verifies, leaves maintenance mode and
 * reinitializes the device. Progress goes out through OnFirmwareUpdateProgress, and every path
 * ends by raising OnFirmwareUpdateFinished, whose first argument is true on the failure paths and
 * false on success.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuadDraw
{
    class CCG1_FirmwareUpdate: IFirmwareUpdate
    {
        public event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress;
        public event FirmwareUpdateFinishedEventHandler OnFirmwareUpdateFinished;

        private Thread thread = null;
        private string CYACD_FilePath = "";
        /// <summary>
        /// Set by UpdateFirmware and read by DoFirmwareUpdate; null leads to the "not found" path.
        /// </summary>
        private ushort? qmNum = null;


        /// <summary>
        /// Returns at once without awaiting the task, so callers learn the outcome only through the
        /// events. The fields must be set before Task.Run, because the task reads them.
        /// </summary>
        public void UpdateFirmware(ushort? qmNum, string CYACD_FilePath, bool DoMassErase)
        {
            this.CYACD_FilePath = CYACD_FilePath;
            this.qmNum = qmNum;
            Task.Run(async () =>
            {
                await DoFirmwareUpdate();
            });
        }

        public async Task DoFirmwareUpdate()
        {
            try
            {
                QuadraMAX qm = null;
                // With no number, qm stays null and the else branch reports the device as missing.
                if (this.qmNum.HasValue) qm = QMController.GetQuadraMAX(this.qmNum.Value);
                if (qm != null && qm.IsInitialized)
                {
                    if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(0, "Entering CCG1 FW Update Mode"));

                    //enter CCG1 Firmware Update Mode
                    await QMController.MaintenanceMode(this.qmNum, 1, 5);
                    // Subcommands 0 and 1 run before any row is written; later steps use 2 to
                    // write blocks and 3 to verify.
                    await QMController.UpdateCCG1Firmware(this.qmNum, 0x0F, 0, 10);
                    await QMController.UpdateCCG1Firmware(this.qmNum, 0x0F, 1, 10);

                    // The reader closes the file when the update leaves this block, done or failed.
                    using StreamReader fw = new StreamReader(CYACD_FilePath);
                    //Create 640 byte fw block, 10 Bytes for row numbers
                    byte[] fw_block = new byte[128 * 5]; //5 rows per block
                    byte[] row_nums = new byte[2 * 5];
                    byte[] send_data = new byte[1 + 128 * 5 + 10];//1 Byte of header, Max 640 of fw data, 10 of row numbers

                    //first line of the file is the header. Skip that
                    string fw_header = fw.ReadLine();
                    //Now read fw row by row and write to block
                    int num_rows = 0;
                    int num_fw_lines = 0;
                    for (string fw_line = fw.ReadLine(); fw_line != null; fw_line = fw.ReadLine())
                    {
                        fw_line = fw_line.TrimStart(':');//remove leading ':'
                                                         //convert line to byte array
                        num_fw_lines++;
                        int numChars = fw_line.Length;
                        // Two hex characters make one byte, so 266 characters give 133 bytes.
                        byte[] b_fw_line = new byte[numChars / 2 ];
                        for (int i = 0; i < numChars; i += 2)
                        {
                            b_fw_line[i / 2] = Convert.ToByte(fw_line.Substring(i, 2), 16);
                        }
                        //fill in row number
                        row_nums[2 * num_rows + 1] = b_fw_line[1];
                        row_nums[2 * num_rows] = b_fw_line[2];
                        // Row data starts at byte 5 and is exactly 128 bytes. A shorter line makes
                        // Array.Copy throw, which ends the update in the catch block.
                        Array.Copy(b_fw_line, 5, fw_block, 128 * num_rows, 128);
                        num_rows++;
                        // Every five rows fill the 640-byte block; for example, 12 lines give two
                        // full sends and leave 2 rows for the final send.
                        if (num_rows == 5)
                        {
                            //Send block to QM and do flash row
                            if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(num_fw_lines / 3.0f, "Writing line " + num_fw_lines.ToString()));
                            // Byte 0 tells the device how many of the five row slots are valid.
                            send_data[0] = Convert.ToByte(num_rows);
                            Array.Copy(row_nums, 0, send_data, 1, 10);
                            Array.Copy(fw_block, 0, send_data, 11, fw_block.Length);
                            await QMController.UpdateCCG1Firmware(this.qmNum, 0x0F, 2, 10, send_data);
                            num_rows = 0;
                        }
                    }
                    // Slots past num_rows still hold rows from the previous block, so only the
                    // count in byte 0 marks the valid ones.
                    if (num_rows > 0)
                    {
                        //write remaining rows
                        if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(num_fw_lines / 3.0f, "End of file"));
                        send_data[0] = Convert.ToByte(num_rows);
                        Array.Copy(row_nums, 0, send_data, 1, 10);
                        Array.Copy(fw_block, 0, send_data, 11, fw_block.Length);
                        await QMController.UpdateCCG1Firmware(this.qmNum, 0x0F, 2, 10, send_data);
                    }
                    //Verify written firmware data
                    if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(95, "Verifying File"));
                    await QMController.UpdateCCG1Firmware(this.qmNum, 0x0F, 3, 10);

                    //Exit CCG1 Firmware Update Mode
                    if (OnFirmwareUpdateProgress != null) OnFirmwareUpdateProgress(this, new FirmwareUpdateProgressEventArgs(100, "Exiting CCG1 FW Update Mode"));
                    await QMController.MaintenanceMode(this.qmNum, 0, 5);
                    await QMController.Initialize(qm.QMIndex);
                    // The address is derived from the index: index 0 gives 4 and index 2 gives 12.
                    await QMController.SetTypeCConfig((ushort)(4 * (qm.QMIndex + 1)), 0);

                    if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(false, false));

                }
                else
                {
                    // Shows an initialized-state message when the device exists but isn't ready,
                    // and "not found" otherwise.
                    if (qm != null && !qm.IsInitialized) System.Windows.Forms.MessageBox.Show("QuadraMAX firmware not initialized! Cannot flash firmware.");
                    else System.Windows.Forms.MessageBox.Show("QuadraMAX not found!");
                    if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(true, false));

                }
                
            }
            catch (Exception e)
            {
                
                // Any failure, including a bad hex pair or a missing file, is shown to the user
                // here and then reported as a failed finish.
                QDView.DisplayException(e);
                if (OnFirmwareUpdateFinished != null) OnFirmwareUpdateFinished(this, new FirmwareUpdateFinishedEventArgs(true, false));

            }
        }

        /// <summary>
        /// Does nothing, so a mass erase has no effect for this device.
        /// </summary>
        public void MassErase()
        {
            //Nothing
        }

        /// <summary>
        /// Ignores Filepath, sets fixed IDs and always returns false.
        /// </summary>
        public bool ParseDFU_File(string Filepath, out ushort VID, out ushort PID, out ushort Version)
        {
            //Mock
            VID = 0x2887;
            PID = 0x61;
            Version = 0x0;
            return false;
        }

    }
}
