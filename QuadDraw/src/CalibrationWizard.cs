/*
 * Runs a step-by-step calibration of one QuadraMAX unit: voltage points on each of its four ports,
 * current points under a load the user trims, and a cable-test stage that records ground drops and
 * flashes derived drop values. Page Enter and Commit handlers and button handlers call the
 * asynchronous QMController methods. Several of them wrap those calls in
 * SetAllButtonsEnabled(false/true) so a second device operation can't be started meanwhile.
 * CurrentPort and CurrentCalType are shared counters whose setters also refresh the read-only
 * boxes on both calibration pages, and the calibrate handlers advance them port by port, then type
 * by type. The unit enters maintenance mode when the start page commits and when the cable test
 * page is entered, and leaves it after all ports are closed when the wizard finishes or is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuadDraw
{
    public partial class CalibrationWizard : Form
    {
        /// <summary>
        /// Port on the unit being calibrated, 1 to 4, before the unit offset that
        /// GetOverallCurrentPort adds. Handlers write it through CurrentPort so the boxes follow.
        /// </summary>
        public ushort currentPort = 1;
        /// <summary>
        /// Key into calibrationTypes: 0 to 2 are the voltage steps and 3 to 4 the current steps.
        /// Handlers write it through CurrentCalType so both target boxes show its label.
        /// </summary>
        public ushort currentCalType = 0;
        /// <summary>
        /// Index of the cable-test load step, 0 to 4. Reaching cableLoadTypes.Count (5) ends the
        /// recording sequence.
        /// </summary>
        public ushort currentCableLoad = 0;
        /// <summary>
        /// Raw load value that UpdateCurrent sends during current calibration. The arrow buttons
        /// move it in steps of 1, 25 or 100, and entering the current page resets it to 300.
        /// </summary>
        private ushort rawCurrentDraw = 300;
        public QuadraMAX currentQM;
        /// <summary>
        /// Set to true only while a UseDefault handler synchronously calls its Calibrate handler.
        /// It is passed to QMController.Calibrate as the use-default argument.
        /// </summary>
        private bool useDefault = false;
        /// <summary>
        /// Keys equal the first five CalibrationTypesEnum values, so an enum value cast to ushort
        /// finds its label. Keys 5 and 6 have no entry and show as blank text.
        /// </summary>
        public Dictionary<ushort, string> calibrationTypes = new Dictionary<ushort, string>()
        {
            { 0, "0V" },

            { 1, "20V" },

            { 2, "10V" },

            { 3, "1.5A" },

            { 4, "0.5A" }

        };

        /// <summary>
        /// Step n is labelled "(n+1)A" and drives load value (n+1)*100. For example, step 2 is "3A"
        /// at 300.
        /// </summary>
        public Dictionary<ushort, string> cableLoadTypes = new Dictionary<ushort, string>()
        {
            { 0, "1A" }, { 1, "2A" }, { 2, "3A" }, { 3, "4A" }, { 4, "5A" }
        };

        /// <summary>
        /// Members number 0 to 6 in order, and each is cast to ushort as the calibration type sent
        /// to the device.
        /// </summary>
        public enum CalibrationTypesEnum
        {
            V0,
            V20,
            V10,
            mA1500,
            mA500,
            /// <summary>
            /// Sent as an extra step after each successful V10 calibration on the same port. It has
            /// no dictionary entry, so it never appears in the boxes.
            /// </summary>
            mA0,
            /// <summary>
            /// Calibration type used when flashing the five packed cable drop values.
            /// </summary>
            cableQMDrop

        }

        /// <summary>
        /// Every assignment, including the loop counter in CloseAllPorts, rewrites both portBox and
        /// portNumBox.
        /// </summary>
        private ushort CurrentPort
        {
            get { return currentPort; }
            set {
                currentPort = value;
                portNumBox.Text = portBox.Text = currentPort.ToString();
            }
        }

        /// <summary>
        /// Returns the channel number of the currently calibration port, including the offset from QuadraMAXes above the first
        /// </summary>
        /// <returns></returns>
        private ushort GetOverallCurrentPort()
        {
            // For example, unit index 1 and local port 3 give overall channel 7.
            return (ushort)((currentQM.QMIndex * 4) + CurrentPort);
        }

        /// <summary>
        /// A key outside the dictionary blanks both target boxes instead of throwing.
        /// </summary>
        private ushort CurrentCalType
        {
            get { return currentCalType; }
            set {
                currentCalType = value;
                if (calibrationTypes.ContainsKey(currentCalType))
                    voltageBox.Text = targetCurrentBox.Text = calibrationTypes[CurrentCalType];
                else
                    voltageBox.Text = targetCurrentBox.Text = "";
            }
        }

        /// <summary>
        /// The page and wizard events are hooked after InitializeComponent, because the controls
        /// are created there.
        /// </summary>
        public CalibrationWizard(QuadraMAX qm)
        {
            currentQM = qm;
            InitializeComponent();
            wizardControl1.Cancelling += wizardControl1_Cancelling;
            wizardControl1.Finished += wizardControl1_Finished;
            wizardPageVoltageCal.Enter += wizardPageVoltageCal_Enter;
            wizardPageCurrentSetup.Enter += wizardPageCurrentSetup_Enter;
            wizardPageFinished.Enter += wizardPageFinished_Enter;
            wizardPageCableTest.Enter += wizardPageCableTest_Enter;
            wizardPageCableTest.Commit += wizardPageCableTest_Commit;
            wizardPageStart.Commit += wizardPageStart_Commit;
            wizardPageCurrentSetup.Commit += wizardPageCurrentSetup_Commit;
            TopMost = true;
        }


        private async void wizardPageStart_Commit(object sender, AeroWizard.WizardPageConfirmEventArgs e)
        {
            // Refuses to leave the start page when no unit was given, or when the unit is neither
            // initialized nor flagged as needing calibration.
            if (currentQM == null || (!currentQM.IsInitialized && !currentQM.NeedsCalibration))
            {
                e.Cancel = true;
                MessageBox.Show("QuadraMAX not found!");
                return;
            }

            // The page is held before the first await, which returns to the wizard; it moves on
            // below once maintenance mode is entered. Buttons stay disabled while the device
            // calls run, so no second call can start until these finish.
            e.Cancel = true;
            SetAllButtonsEnabled(false);
            await QMController.Initialize(currentQM.QMIndex);
            // A second argument of 1 requests maintenance mode. The Finished and Cancelling
            // handlers send 0 to leave it.
            var maintReturnStatus = await QMController.MaintenanceMode(currentQM.QMIndex, 1, 5);
            SetAllButtonsEnabled(true);

            if (maintReturnStatus != QuadraMAX.StatusCode.STATUSOK)
            {
                e.Cancel = true;
                MessageBox.Show("Failed to enter Maintenance Mode!");
                return;
            }

            // With the fields at their initial values this shows "0V" for port 1, the first
            // voltage step.
            voltageBox.Text = calibrationTypes[CurrentCalType];
            AcceptButton = null; //prevent button press during voltage calibration

            portBox.Text = CurrentPort.ToString();
            // Moves on without committing this page a second time.
            wizardPageStart.Commit -= wizardPageStart_Commit;
            wizardControl1.NextPage();
            wizardPageStart.Commit += wizardPageStart_Commit;
        }

        /// <summary>
        /// Runs on every entry to the cable page, so coming back from a later page requests
        /// maintenance mode again. A failure leaves the page open, and the message box is the only
        /// signal.
        /// </summary>
        private async void wizardPageCableTest_Enter(object sender, EventArgs e)
        {

            QuadraMAX.StatusCode maintReturnStatus = QuadraMAX.StatusCode.STATUSOK;

            SetAllButtonsEnabled(false);
            await QMController.Initialize(currentQM.QMIndex);
             maintReturnStatus = await QMController.MaintenanceMode(currentQM.QMIndex, 1, 5);
            SetAllButtonsEnabled(true);

            if (maintReturnStatus != QuadraMAX.StatusCode.STATUSOK)
            {
                MessageBox.Show("Failed to enter Maintenance Mode!");
                return;
            }

        }

        /// <summary>
        /// Reverses the setup done by bStartCableLoad_Click: Type-C config on port 4 and PD resume
        /// go back to 0, then ports 1 and 4 are disconnected. Ports 1 and 4 are passed without the
        /// unit offset. Being async void, the handler returns at its first await, so the wizard
        /// moves on without waiting for these calls.
        /// </summary>
        private async void wizardPageCableTest_Commit(object sender, EventArgs e)
        {
            await QMController.SetTypeCConfig(4, 0);
            await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)QMController.GenCmdType.PDCmdResume, 0);
            await QMController.SetPortConnect(1, 0, false, 0);
            await QMController.SetPortConnect(4, 0, false, 0);
        }


        /// <summary>
        /// Enables or disables all buttons on the CalibrationWizard form, including those not visible.
        /// Use to prevent simultaneous QMController calls, some of which are asynchronous
        /// </summary>
        /// <param name="enabled">Enable or Disable all buttons</param>
        public void SetAllButtonsEnabled(bool enabled)
        {
            // The search starts at the form, so it reaches buttons on every wizard page, not only
            // the visible one. Enabling turns every button on whatever its earlier state,
            // including buttons a handler had disabled on its own.
            GetSelfAndChildrenRecursive<Button>(this).ToList().ForEach(b => b.Enabled = enabled);  //Get all buttons on form, disable them
        }

        /// <summary>
        /// Searches depth-first, and a control is added after the matches among its children.
        /// Matching compares the exact runtime type, so a class derived from T is not collected. A
        /// control without children yields itself or nothing.
        /// </summary>
        public IEnumerable<System.Windows.Forms.Control> GetSelfAndChildrenRecursive<T>(System.Windows.Forms.Control parent)
        {
            List<System.Windows.Forms.Control> controlList = new List<System.Windows.Forms.Control>();
            foreach (System.Windows.Forms.Control childControl in parent.Controls)
            {
                controlList.AddRange(GetSelfAndChildrenRecursive<T>(childControl));
            }
           
            if (parent.GetType() == typeof(T))
                controlList.Add(parent);

            return controlList;
        }



        private void wizardPageVoltageCal_Enter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Starts current calibration at 1.5A on port 1 with the raw load at 300. All four ports
        /// are closed first, in case the user came back to this page.
        /// </summary>
        private async void wizardPageCurrentSetup_Enter(object sender, EventArgs e)
        {
            SetAllButtonsEnabled(false);
            CurrentCalType = (ushort)CalibrationTypesEnum.mA1500;
            targetCurrentBox.Text = calibrationTypes[CurrentCalType];
            portBox.Text = CurrentPort.ToString();

            //must disable before we enable
            await CloseAllPorts(); //if user is going "back"

            CurrentPort = 1;            //Open the next port
            rawCurrentDraw = 300;
            await CurrentCalibrationPortSetup();
            SetAllButtonsEnabled(true);
        }

        private async void wizardPageFinished_Enter(object sender, EventArgs e)
        {
            await Task.Delay(0);
        }

        /// <summary>
        /// The prompt names the current type's label and port. Answering No calibrates nothing.
        /// </summary>
        private void voltageUseDefaultButton_Click(object sender, EventArgs e)
        {
            var answer = MessageBox.Show("Warning: Using default calibration values will make test results inaccurate. \n Are you sure you want to use default " + calibrationTypes[CurrentCalType] + " for Port: " + CurrentPort.ToString() + " ? ", 
                "Use Default?", 
                MessageBoxButtons.YesNo);  
            if (answer == System.Windows.Forms.DialogResult.Yes)
            {
                // The handler copies the flag before it first yields, so both of its Calibrate
                // calls receive true even though the flag is reset right after the call returns
                // here.
                useDefault = true;
                CalibrateVoltageButton_Click(sender, e);
                useDefault = false;
            }
        }

        /// <summary>
        /// Each success moves to the next port, and after port 4 it returns to port 1 and advances
        /// the type. The page therefore needs twelve successes: 0V, 20V, then 10V, each on ports 1
        /// to 4. For example, a success at type 2, port 4 makes the port 5, so it resets to 1, and
        /// the type becomes 3, which ends the page.
        /// </summary>
        private async void CalibrateVoltageButton_Click(object sender, EventArgs e)
        {
            bool useDefault = this.useDefault;
            QuadraMAX.StatusCode calibrateStatus = await QMController.Calibrate(GetOverallCurrentPort(), CurrentCalType, (byte)QMController.MessageKeys.CableCal, useDefault);
            if (CurrentCalType == (ushort)CalibrationTypesEnum.V10 && calibrateStatus == QuadraMAX.StatusCode.STATUSOK) //additional calibration required for 15v
            {
                // The mA0 result replaces the V10 result, so the port advances only if both steps
                // succeed.
                calibrateStatus = await QMController.Calibrate(GetOverallCurrentPort(), (ushort)CalibrationTypesEnum.mA0, (byte)QMController.MessageKeys.CableCal, useDefault);
            }
            if (calibrateStatus == QuadraMAX.StatusCode.STATUSOK)
            {
                // A failure leaves the port and type unchanged, so the next Calibrate click
                // repeats the same step.
                if (++CurrentPort > 4) //already opened the last port
                {
                    CurrentPort = 1;

                    if (++CurrentCalType > 2) //calibration done
                    {
                        // Next is enabled only here, after the last voltage step. The boxes are
                        // cleared because CurrentCalType is now 3 and its setter has just shown
                        // "1.5A".
                        wizardPageVoltageCal.AllowNext = true;

                        CalibrateVoltageButton.Enabled = false;
                        voltageUseDefaultButton.Enabled = false;
                        voltageBox.Text = "";
                        portBox.Text = "";
                        return;
                    }
                }
            }
            else if (calibrateStatus == QuadraMAX.StatusCode.ACCESSDENIED)
            {
                MessageBox.Show("The QuadraMAX calibration has failed. Please exit this wizard and try again.",
                   "Retry Calibration",
                   MessageBoxButtons.OK);
            }
            else if (calibrateStatus == QuadraMAX.StatusCode.NEEDSPOWERCYCLE)
            {
                MessageBox.Show("The QuadraMAX needs to be power cycled. \nSwitch the QuadraMAX off and on again, click \"OK\", and retry the last calibration",
                    "Power Cycle Needed",
                    MessageBoxButtons.OK);

                // Once the user has power cycled the unit and confirmed, maintenance mode is
                // requested again. The port and type are unchanged, so Calibrate retries the
                // failed step.
                await QMController.MaintenanceMode(currentQM.QMIndex, 1, 5);
            }
            else if (calibrateStatus == QuadraMAX.StatusCode.INVALIDCALVALUE)
            {
                MessageBox.Show("Calibration Failed (value out of range). Try again or click \"UseDefault\" to use default calibration values");
            }
            else
            {
                MessageBox.Show("Calibration Failed. Try again or click \"UseDefault\" to use default calibration values");
            }
        }

        private void amperageUseDefaultButton_Click(object sender, EventArgs e)
        {
            var answer = MessageBox.Show("Warning: Using default calibration values will make test results inaccurate. \n Are you sure you want to use default " + calibrationTypes[CurrentCalType] + " for Port: " + CurrentPort.ToString() + " ? ",
                "Use Default?",
                MessageBoxButtons.YesNo);
            if (answer == System.Windows.Forms.DialogResult.Yes)
            {
                this.useDefault = true;
                calibrateCurrentButton_Click(sender, e);
                this.useDefault = false;
            }
        }

        /// <summary>
        /// Steps through type 3 (1.5A), then type 4 (0.5A), on ports 1 to 4 each: eight successes
        /// in all. useDefault is read when Calibrate's arguments are built, before the first await,
        /// so the flag set by amperageUseDefaultButton_Click reaches the device.
        /// </summary>
        private async void calibrateCurrentButton_Click(object sender, EventArgs e)
        {
            SetAllButtonsEnabled(false);
            var calibrateStatus = await QMController.Calibrate(GetOverallCurrentPort(), CurrentCalType, (byte)QMController.MessageKeys.CableCal, useDefault);
            if (calibrateStatus == QuadraMAX.StatusCode.STATUSOK)
            {
                // The port is closed before CurrentPort advances, because ClosePort acts on
                // GetOverallCurrentPort.
                await ClosePort();
                if (++CurrentPort > 4) //calibration finished
                {
                    CurrentPort = 1;

                    // After type 4 on port 4, the type becomes 5, which has no label. The boxes
                    // are then cleared by hand and the page allows Next.
                    if (++CurrentCalType > 4)
                    {
                        // Buttons are re-enabled first, so the individual disables that follow are
                        // the states left in place.
                        SetAllButtonsEnabled(true);
                        wizardPageCurrentSetup.AllowNext = true;

                        calibrateCurrentButton.Enabled = false;
                        amperageUseDefaultButton.Enabled = false;
                        ampUp1.Enabled = ampUp2.Enabled = ampUp3.Enabled = ampDown1.Enabled = ampDown2.Enabled = ampDown3.Enabled = false;

                        targetCurrentBox.Text = "";
                        portNumBox.Text = "";
                        return;
                    }
                }
                // Connects and loads the next port, with rawCurrentDraw kept at its last value
                // rather than reset to 300.
                await CurrentCalibrationPortSetup();
            }
            else if (calibrateStatus == QuadraMAX.StatusCode.ACCESSDENIED)
            {
                MessageBox.Show("The QuadraMAX calibration has failed. Please exit this wizard and try again.",
                   "Retry Calibration",
                   MessageBoxButtons.OK);
            }
            else if (calibrateStatus == QuadraMAX.StatusCode.NEEDSPOWERCYCLE)
            {
                MessageBox.Show("The QuadraMAX needs to be power cycled. \nSwitch the QuadraMAX off and on again, click \"OK\", and retry the last calibration",
                    "Power Cycle Needed",
                    MessageBoxButtons.OK);

                await QMController.MaintenanceMode(currentQM.QMIndex, 1, 5);
                // After the power cycle the same port is connected and loaded again, so the retry
                // starts from the same setup.
                await CurrentCalibrationPortSetup();
            }
            else if (calibrateStatus == QuadraMAX.StatusCode.INVALIDCALVALUE)
            {
                MessageBox.Show("Calibration Failed (value out of range). Try again or click \"UseDefault\" to use default calibration values");
            }
            else
            {
                MessageBox.Show("Calibration Failed. Try again or click \"UseDefault\" to use default calibration values");
            }
            
            // Reached on every path except completion, including each failure message.
            SetAllButtonsEnabled(true);
        }

        /// <summary>
        /// Sets everything up to begin calibration: Enables the load, connects the port, and displays the amperage
        /// </summary>
        /// <returns></returns>
        private async Task CurrentCalibrationPortSetup()
        {
            // Connects the port, waits for a contract, then turns the load off and on again before
            // UpdateCurrent applies rawCurrentDraw.
            await QMController.SetPortConnect(GetOverallCurrentPort(), 1, false, 0);
            await QMController.WaitForContract(GetOverallCurrentPort());
            await QMController.DisableLoad(GetOverallCurrentPort(), false);
            await QMController.EnableLoad(GetOverallCurrentPort(), false);

            await UpdateCurrent();
        }

        /// <summary>
        /// Disables the load and disconnects the port
        /// </summary>
        /// <returns></returns>
        private async System.Threading.Tasks.Task ClosePort()
        {
            // The load is switched off before the port is disconnected.
            await QMController.DisableLoad(GetOverallCurrentPort(), false);
            await QMController.SetPortConnect(GetOverallCurrentPort(), 0, false, 0);
        }

        /// <summary>
        /// Closes all ports
        /// </summary>
        /// <returns></returns>
        private async System.Threading.Tasks.Task CloseAllPorts()
        {
            var oldPortValue = this.CurrentPort; //save this so that it can be restored after so that "back" works in the wizard steps
            // The loop counter is the property, so each step rewrites the port boxes. The loop
            // ends at 5 before the saved value is put back.
            for (CurrentPort = 1; CurrentPort <= 4; CurrentPort++)
            {
                await ClosePort();
            }
            this.CurrentPort = oldPortValue;
        }

        /// <summary>
        /// All ports are closed before maintenance mode is left with a second argument of 0. The
        /// form closes first, and the method still goes on to send that last call.
        /// </summary>
        private async void wizardControl1_Finished(object sender, EventArgs e)
        {
            await CloseAllPorts();
            this.Close();
            await QMController.MaintenanceMode(currentQM.QMIndex, 0, 5);
        }

        /// <summary>
        /// Cancelling follows the same path as Finished. e.Cancel is left unset.
        /// </summary>
        private async void wizardControl1_Cancelling(object sender, System.ComponentModel.CancelEventArgs e)
        {
            await CloseAllPorts();
            this.Close();
            await QMController.MaintenanceMode(currentQM.QMIndex, 0, 5);
        }

        /// <summary>
        /// Leaving the current page disconnects all four ports.
        /// </summary>
        private async void wizardPageCurrentSetup_Commit(object sender, EventArgs e)
        {
            SetAllButtonsEnabled(false);
            await CloseAllPorts();
            SetAllButtonsEnabled(true);
        }

        private async Task UpdateCurrent()
        {
            byte key = 0x09; //Calibration current key
            // Sends the value on the unit-offset channel, so it affects only the port under
            // calibration.
            await QMController.SetRawLoad(GetOverallCurrentPort(), rawCurrentDraw, key);
        }

        private async void ampUp3_Click(object sender, EventArgs e)
        {
            // The up buttons add 100, 25 or 1 and send the new value at once, one update per
            // click.
            rawCurrentDraw += 100;
            await UpdateCurrent();
        }

        private async void ampUp2_Click(object sender, EventArgs e)
        {
            rawCurrentDraw += 25;
            await UpdateCurrent();
        }

        private async void ampUp1_Click(object sender, EventArgs e)
        {
            rawCurrentDraw += 1;
            await UpdateCurrent();
        }

        private async void ampDown1_Click(object sender, EventArgs e)
        {
            // The subtraction is done in int, so Math.Max sees the negative result before the cast
            // back to ushort.
            rawCurrentDraw = (ushort)Math.Max(rawCurrentDraw - 1, 0);
            await UpdateCurrent();
        }

        private async void ampDown2_Click(object sender, EventArgs e)
        {
            rawCurrentDraw = (ushort)Math.Max(rawCurrentDraw - 25, 0);
            await UpdateCurrent();
        }

        private async void ampDown3_Click(object sender, EventArgs e)
        {
            // rawCurrentDraw is a ushort: a step below zero stops at zero rather than wrapping
            // around. For example, 50 minus 100 gives 0.
            rawCurrentDraw = (ushort)Math.Max(rawCurrentDraw - 100, 0);
            await UpdateCurrent();
        }

        //This calibrates the cable test valeus. Requires that a GND Drop measurement be recorded using the "cable test" tab for each cable load
        private async void bCalibrateCableTest_Click(object sender, EventArgs e)
        {
            System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();

            QuadraMAX.StatusCode calibrateStatus = QuadraMAX.StatusCode.STATUSOK;
            this.SetAllButtonsEnabled(false);
            int[] cableGNDDrop = new int[5];
            ushort[] cableQMDrop = new ushort[5];
            // All five boxes must parse as int. && stops at the first failure, and the message
            // covers all of them.
            if (!(int.TryParse(tbCableGNDDrop1.Text, out cableGNDDrop[0]) &&
            int.TryParse(tbCableGNDDrop2.Text, out cableGNDDrop[1]) &&
            int.TryParse(tbCableGNDDrop3.Text, out cableGNDDrop[2]) &&
            int.TryParse(tbCableGNDDrop4.Text, out cableGNDDrop[3]) &&
            int.TryParse(tbCableGNDDrop5.Text, out cableGNDDrop[4]))) //five tryparses
            {
                MessageBox.Show("Invalid GND drop values.");
                SetAllButtonsEnabled(true);
                return;
            }

            for (int i = 0; i < 5; i++)
            {
                // The inclusive range is 0 to 250. For example, 251 or -1 stops calibration before
                // any device call.
                if(cableGNDDrop[i] < 0 || cableGNDDrop[i] > 250)
                {
                    MessageBox.Show("Invalid GND drop values. They must be in the range 0 - 250");
                    SetAllButtonsEnabled(true);
                    return;
                }
            }


            for (int i = 0; i < 5; i++)
            {
                // i from 0 to 4 sends 100 to 500, the same scale on which LoadCable shows 1A to
                // 5A. A failure sends 0 to reset, re-enables buttons and exits.
                calibrateStatus = await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)QMController.GenCmdType.PDCmdEPCLoadCal, (ushort)((i + 1) * 100));
                if (calibrateStatus != QuadraMAX.StatusCode.STATUSOK)
                {
                    MessageBox.Show("Error: Set cable test load value failed!");
                    calibrateStatus = await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)QMController.GenCmdType.PDCmdEPCLoadCal, 0);
                    this.SetAllButtonsEnabled(true);
                    return;
                }
                bool success = await QMController.CableTests.EPC2(currentQM.QMIndex,cts.Token,true);
                if(success)
                {
                    uint rawDrop = QMController.CableTests.LastTestResult.Result.GroundDrop;
                    // The recorded ground drop is subtracted from the drop the unit measured. For
                    // example, a measured 180 and a recorded 120 give 60.
                    cableQMDrop[i] = (ushort)(rawDrop - cableGNDDrop[i]);
                    switch(i)
                    {
                        case 0:
                            this.tbCableQMDrop1.Text = cableQMDrop[i].ToString();
                            break;
                        case 1:
                            this.tbCableQMDrop2.Text = cableQMDrop[i].ToString();
                            break;
                        case 2:
                            this.tbCableQMDrop3.Text = cableQMDrop[i].ToString();
                            break;
                        case 3:
                            this.tbCableQMDrop4.Text = cableQMDrop[i].ToString();
                            break;
                        case 4:
                            this.tbCableQMDrop5.Text = cableQMDrop[i].ToString();
                            break;
                    }
                }
                else
                {
                    MessageBox.Show("Cable Test Failed: Make sure you're using a \"golden\" 5A cable with known GND drop values.");
                    calibrateStatus = await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)QMController.GenCmdType.PDCmdEPCLoadCal, 0);
                    this.SetAllButtonsEnabled(true);
                    return;
                }

            }

            // Packs two bytes per load, low byte first, starting at 1A. For example, 300 (0x012C)
            // becomes 0x2C then 0x01.
            byte[] calBuffer = new byte[10];
            calBuffer[0] = (byte)(cableQMDrop[0] & 0xFF);
            calBuffer[1] = (byte)(cableQMDrop[0] >> 8);
            calBuffer[2] = (byte)(cableQMDrop[1] & 0xFF);
            calBuffer[3] = (byte)(cableQMDrop[1] >> 8);
            calBuffer[4] = (byte)(cableQMDrop[2] & 0xFF);
            calBuffer[5] = (byte)(cableQMDrop[2] >> 8);
            calBuffer[6] = (byte)(cableQMDrop[3] & 0xFF);
            calBuffer[7] = (byte)(cableQMDrop[3] >> 8);
            calBuffer[8] = (byte)(cableQMDrop[4] & 0xFF);
            calBuffer[9] = (byte)(cableQMDrop[4] >> 8);

            // Uses the current overall port. A failure is only reported, and the reset to load
            // value 0 still follows.
            calibrateStatus = await QMController.Calibrate(GetOverallCurrentPort(), (ushort)CalibrationTypesEnum.cableQMDrop, (byte)QMController.MessageKeys.CableCal,false,calBuffer);
            if(calibrateStatus != QuadraMAX.StatusCode.STATUSOK)
            {
                MessageBox.Show("Calibration data flash failed");
            }

            // Load value 0 is sent here after the flash, just as on each early exit.
            calibrateStatus = await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)QMController.GenCmdType.PDCmdEPCLoadCal, 0);
            this.SetAllButtonsEnabled(true);
        }

        /// <summary>
        /// Step 0 sends 100 and shows "1A"; step 4 sends 500 and shows "5A". The load goes to port
        /// 1 without the unit offset.
        /// </summary>
        private async Task LoadCable()
        {
            ushort loadValue = (ushort)((currentCableLoad + 1) * 100);
            await QMController.SetLoad(1, false, loadValue, 0, 0, false);
            this.tbCableTestLoad.Text = (currentCableLoad + 1) + "A";
        }

        /// <summary>
        /// Restarting resets the step to 0. Drops already recorded stay until their step is
        /// recorded again.
        /// </summary>
        private async void bStartCableLoad_Click(object sender, EventArgs e)
        {
            this.bRecordDrop.Enabled = true;
            currentCableLoad = 0;
            this.bStartCableLoad.Text = "Restart Cable Load";

            await QMController.GetPortStatus(1, true, false, false); //refresh before port connect
            if (this.currentQM.QMIndex != null)
            {
                // Connects ports 1 and 4, sets Type-C config 1 on port 4, mirrors port 1's source
                // capabilities and resumes PD. It then applies the 1A load.
                // wizardPageCableTest_Commit undoes this.
                await QMController.SetPortConnect(1, 1, false, 0);
                await QMController.SetPortConnect(4, 1, false, 0);
                await QMController.SetTypeCConfig(4, 1);
                await QMController.MirrorSourceCapabilities(1, false);
                await QMController.SendGeneralMessage(currentQM.QMIndex, (ushort)QMController.GenCmdType.PDCmdResume, 1);
                await LoadCable();
            }
        }

        private async void bRecordDrop_Click(object sender, EventArgs e)
        {
            // Once all five steps are recorded, further clicks do nothing until Start Cable Load
            // resets the step.
            if (currentCableLoad < cableLoadTypes.Count())
            {
                ushort measuredDrop;
                // ushort.TryParse rejects text, negatives and values over 65535. The 0 to 250
                // range is only checked later, in bCalibrateCableTest_Click, and the text is
                // stored exactly as typed.
                if (ushort.TryParse(tbCableTestMeasuredDrop.Text, out measuredDrop))
                {
                    switch (currentCableLoad)
                    {
                        case 0:
                            this.tbCableGNDDrop1.Text = tbCableTestMeasuredDrop.Text;
                            Properties.Settings.Default.calCableGNDDrop1 = tbCableTestMeasuredDrop.Text;
                            break;
                        case 1:
                            this.tbCableGNDDrop2.Text = tbCableTestMeasuredDrop.Text;
                            Properties.Settings.Default.calCableGNDDrop2 = tbCableTestMeasuredDrop.Text;
                            break;
                        case 2:
                            this.tbCableGNDDrop3.Text = tbCableTestMeasuredDrop.Text;
                            Properties.Settings.Default.calCableGNDDrop3 = tbCableTestMeasuredDrop.Text;
                            break;
                        case 3:
                            this.tbCableGNDDrop4.Text = tbCableTestMeasuredDrop.Text;
                            Properties.Settings.Default.calCableGNDDrop4 = tbCableTestMeasuredDrop.Text;
                            break;
                        case 4:
                            this.tbCableGNDDrop5.Text = tbCableTestMeasuredDrop.Text;
                            Properties.Settings.Default.calCableGNDDrop5 = tbCableTestMeasuredDrop.Text;
                            break;
                    }
                    // Settings are saved after each reading, so drops recorded before the wizard
                    // closes are kept.
                    Properties.Settings.Default.Save();

                }
                else
                {
                    MessageBox.Show("Invalid Value. Enter in valid integer value.");
                    // Invalid input neither advances the step nor clears the box.
                    return;
                }


                tbCableTestMeasuredDrop.Text = "";
                currentCableLoad++;
                // After the fifth reading the load box shows DONE and no new load is set.
                if (currentCableLoad < cableLoadTypes.Count()) await LoadCable();
                else this.tbCableTestLoad.Text = "DONE";
            }
        }

        private void tbCableTestMeasuredDrop_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The form's AcceptButton is cleared when the start page commits, so this handler is
            // what ties Enter in the drop box to Record Drop. PerformClick has no effect while the
            // button is disabled, before Start Cable Load has been clicked.
            if ((e.KeyChar == (char)Keys.Enter) && (e.KeyChar != (char)Keys.Cancel)) bRecordDrop.PerformClick();
        }
    }
}
