namespace QuadDraw
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using AeroWizard;

    public partial class CalibrationWizard : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CalibrationWizard));
            this.wizardControl1 = new AeroWizard.WizardControl();
            this.wizardPageStart = new AeroWizard.WizardPage();
            this.label3 = new System.Windows.Forms.Label();
            this.wizardPageVoltageCal = new AeroWizard.WizardPage();
            this.voltageUseDefaultButton = new System.Windows.Forms.Button();
            this.CalibrateVoltageButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.SuppliedVoltageLabel = new System.Windows.Forms.Label();
            this.portBox = new System.Windows.Forms.TextBox();
            this.voltageBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.wizardPageCurrentSetup = new AeroWizard.WizardPage();
            this.label8 = new System.Windows.Forms.Label();
            this.ampDown3 = new System.Windows.Forms.Button();
            this.ampDown2 = new System.Windows.Forms.Button();
            this.ampDown1 = new System.Windows.Forms.Button();
            this.ampUp1 = new System.Windows.Forms.Button();
            this.ampUp2 = new System.Windows.Forms.Button();
            this.ampUp3 = new System.Windows.Forms.Button();
            this.amperageUseDefaultButton = new System.Windows.Forms.Button();
            this.calibrateCurrentButton = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.portNumBox = new System.Windows.Forms.TextBox();
            this.targetCurrentBox = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.wizardPageCableTest = new AeroWizard.WizardPage();
            this.bStartCableLoad = new System.Windows.Forms.Button();
            this.label22 = new System.Windows.Forms.Label();
            this.label21 = new System.Windows.Forms.Label();
            this.tbCableTestLoad = new System.Windows.Forms.TextBox();
            this.bRecordDrop = new System.Windows.Forms.Button();
            this.tbCableTestMeasuredDrop = new System.Windows.Forms.TextBox();
            this.label20 = new System.Windows.Forms.Label();
            this.wizardPageCableCal = new AeroWizard.WizardPage();
            this.label19 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.tbCableQMDrop1 = new System.Windows.Forms.TextBox();
            this.tbCableQMDrop2 = new System.Windows.Forms.TextBox();
            this.tbCableQMDrop3 = new System.Windows.Forms.TextBox();
            this.tbCableQMDrop4 = new System.Windows.Forms.TextBox();
            this.tbCableQMDrop5 = new System.Windows.Forms.TextBox();
            this.bCalibrateCableTest = new System.Windows.Forms.Button();
            this.tbCableGNDDrop1 = new System.Windows.Forms.TextBox();
            this.tbCableGNDDrop2 = new System.Windows.Forms.TextBox();
            this.tbCableGNDDrop3 = new System.Windows.Forms.TextBox();
            this.tbCableGNDDrop4 = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.tbCableGNDDrop5 = new System.Windows.Forms.TextBox();
            this.wizardPageFinished = new AeroWizard.WizardPage();
            this.label7 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.wizardControl1)).BeginInit();
            this.wizardPageStart.SuspendLayout();
            this.wizardPageVoltageCal.SuspendLayout();
            this.wizardPageCurrentSetup.SuspendLayout();
            this.wizardPageCableTest.SuspendLayout();
            this.wizardPageCableCal.SuspendLayout();
            this.wizardPageFinished.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardControl1
            // 
            this.wizardControl1.BackColor = System.Drawing.Color.White;
            this.wizardControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardControl1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.wizardControl1.Location = new System.Drawing.Point(0, 0);
            this.wizardControl1.Name = "wizardControl1";
            this.wizardControl1.Pages.Add(this.wizardPageStart);
            this.wizardControl1.Pages.Add(this.wizardPageVoltageCal);
            this.wizardControl1.Pages.Add(this.wizardPageCurrentSetup);
            this.wizardControl1.Pages.Add(this.wizardPageCableTest);
            this.wizardControl1.Pages.Add(this.wizardPageCableCal);
            this.wizardControl1.Pages.Add(this.wizardPageFinished);
            this.wizardControl1.Size = new System.Drawing.Size(574, 415);
            this.wizardControl1.TabIndex = 0;
            this.wizardControl1.Title = "QuadraMAX Calibration";
            // 
            // wizardPageStart
            // 
            this.wizardPageStart.Controls.Add(this.label3);
            this.wizardPageStart.Name = "wizardPageStart";
            this.wizardPageStart.Size = new System.Drawing.Size(527, 261);
            this.wizardPageStart.TabIndex = 0;
            this.wizardPageStart.Text = "QuadraMAX Calibration";
            // 
            // label3
            // 
            this.label3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label3.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World);
            this.label3.Location = new System.Drawing.Point(0, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(527, 261);
            this.label3.TabIndex = 1;
            this.label3.Text = resources.GetString("label3.Text");
            // 
            // wizardPageVoltageCal
            // 
            this.wizardPageVoltageCal.Controls.Add(this.voltageUseDefaultButton);
            this.wizardPageVoltageCal.Controls.Add(this.CalibrateVoltageButton);
            this.wizardPageVoltageCal.Controls.Add(this.label2);
            this.wizardPageVoltageCal.Controls.Add(this.SuppliedVoltageLabel);
            this.wizardPageVoltageCal.Controls.Add(this.portBox);
            this.wizardPageVoltageCal.Controls.Add(this.voltageBox);
            this.wizardPageVoltageCal.Controls.Add(this.label1);
            this.wizardPageVoltageCal.Name = "wizardPageVoltageCal";
            this.wizardPageVoltageCal.Size = new System.Drawing.Size(527, 261);
            this.wizardPageVoltageCal.TabIndex = 1;
            this.wizardPageVoltageCal.Text = "QuadraMAX: Voltage Calibration";
            // 
            // voltageUseDefaultButton
            // 
            this.voltageUseDefaultButton.BackColor = System.Drawing.SystemColors.ControlDark;
            this.voltageUseDefaultButton.Location = new System.Drawing.Point(194, 220);
            this.voltageUseDefaultButton.Name = "voltageUseDefaultButton";
            this.voltageUseDefaultButton.Size = new System.Drawing.Size(121, 38);
            this.voltageUseDefaultButton.TabIndex = 4;
            this.voltageUseDefaultButton.Text = "Use Default  Calibration >>";
            this.voltageUseDefaultButton.UseVisualStyleBackColor = false;
            this.voltageUseDefaultButton.Click += new System.EventHandler(this.voltageUseDefaultButton_Click);
            // 
            // CalibrateVoltageButton
            // 
            this.CalibrateVoltageButton.Location = new System.Drawing.Point(194, 164);
            this.CalibrateVoltageButton.Name = "CalibrateVoltageButton";
            this.CalibrateVoltageButton.Size = new System.Drawing.Size(121, 50);
            this.CalibrateVoltageButton.TabIndex = 1;
            this.CalibrateVoltageButton.Text = "Calibrate";
            this.CalibrateVoltageButton.UseVisualStyleBackColor = true;
            this.CalibrateVoltageButton.Click += new System.EventHandler(this.CalibrateVoltageButton_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(264, 117);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(96, 15);
            this.label2.TabIndex = 3;
            this.label2.Text = "Port To Calibrate";
            // 
            // SuppliedVoltageLabel
            // 
            this.SuppliedVoltageLabel.AutoSize = true;
            this.SuppliedVoltageLabel.Location = new System.Drawing.Point(151, 117);
            this.SuppliedVoltageLabel.Name = "SuppliedVoltageLabel";
            this.SuppliedVoltageLabel.Size = new System.Drawing.Size(96, 15);
            this.SuppliedVoltageLabel.TabIndex = 1;
            this.SuppliedVoltageLabel.Text = "Supplied Voltage";
            // 
            // portBox
            // 
            this.portBox.Location = new System.Drawing.Point(280, 135);
            this.portBox.Name = "portBox";
            this.portBox.ReadOnly = true;
            this.portBox.Size = new System.Drawing.Size(56, 23);
            this.portBox.TabIndex = 2;
            // 
            // voltageBox
            // 
            this.voltageBox.Location = new System.Drawing.Point(167, 135);
            this.voltageBox.Name = "voltageBox";
            this.voltageBox.ReadOnly = true;
            this.voltageBox.Size = new System.Drawing.Size(56, 23);
            this.voltageBox.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World);
            this.label1.Location = new System.Drawing.Point(30, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(456, 84);
            this.label1.TabIndex = 0;
            this.label1.Text = "Plug in a power supply sourcing the specified voltage into the specified port and" +
    " click \"Calibrate\". Repeat until \"Supplied Voltage\" and \"Port To Calibrate\" are " +
    "blank.";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // wizardPageCurrentSetup
            // 
            this.wizardPageCurrentSetup.Controls.Add(this.label8);
            this.wizardPageCurrentSetup.Controls.Add(this.ampDown3);
            this.wizardPageCurrentSetup.Controls.Add(this.ampDown2);
            this.wizardPageCurrentSetup.Controls.Add(this.ampDown1);
            this.wizardPageCurrentSetup.Controls.Add(this.ampUp1);
            this.wizardPageCurrentSetup.Controls.Add(this.ampUp2);
            this.wizardPageCurrentSetup.Controls.Add(this.ampUp3);
            this.wizardPageCurrentSetup.Controls.Add(this.amperageUseDefaultButton);
            this.wizardPageCurrentSetup.Controls.Add(this.calibrateCurrentButton);
            this.wizardPageCurrentSetup.Controls.Add(this.label5);
            this.wizardPageCurrentSetup.Controls.Add(this.label6);
            this.wizardPageCurrentSetup.Controls.Add(this.portNumBox);
            this.wizardPageCurrentSetup.Controls.Add(this.targetCurrentBox);
            this.wizardPageCurrentSetup.Controls.Add(this.label4);
            this.wizardPageCurrentSetup.Controls.Add(this.groupBox1);
            this.wizardPageCurrentSetup.Name = "wizardPageCurrentSetup";
            this.wizardPageCurrentSetup.Size = new System.Drawing.Size(527, 261);
            this.wizardPageCurrentSetup.TabIndex = 7;
            this.wizardPageCurrentSetup.Text = "Current Calibration Setup";
            // 
            // label8
            // 
            this.label8.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label8.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World);
            this.label8.ForeColor = System.Drawing.Color.Red;
            this.label8.Location = new System.Drawing.Point(322, 178);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(197, 39);
            this.label8.TabIndex = 18;
            this.label8.Text = "WARNING: DO NOT EXCEED 15V DURING THIS STAGE";
            this.label8.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // ampDown3
            // 
            this.ampDown3.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ampDown3.Location = new System.Drawing.Point(63, 225);
            this.ampDown3.Margin = new System.Windows.Forms.Padding(0);
            this.ampDown3.Name = "ampDown3";
            this.ampDown3.Size = new System.Drawing.Size(46, 20);
            this.ampDown3.TabIndex = 17;
            this.ampDown3.Text = "˅˅˅";
            this.ampDown3.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.ampDown3.UseVisualStyleBackColor = true;
            this.ampDown3.Click += new System.EventHandler(this.ampDown3_Click);
            // 
            // ampDown2
            // 
            this.ampDown2.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ampDown2.Location = new System.Drawing.Point(63, 205);
            this.ampDown2.Margin = new System.Windows.Forms.Padding(0);
            this.ampDown2.Name = "ampDown2";
            this.ampDown2.Size = new System.Drawing.Size(46, 20);
            this.ampDown2.TabIndex = 16;
            this.ampDown2.Text = "˅˅";
            this.ampDown2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.ampDown2.UseVisualStyleBackColor = true;
            this.ampDown2.Click += new System.EventHandler(this.ampDown2_Click);
            // 
            // ampDown1
            // 
            this.ampDown1.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ampDown1.Location = new System.Drawing.Point(63, 185);
            this.ampDown1.Margin = new System.Windows.Forms.Padding(0);
            this.ampDown1.Name = "ampDown1";
            this.ampDown1.Size = new System.Drawing.Size(46, 20);
            this.ampDown1.TabIndex = 15;
            this.ampDown1.Text = "˅";
            this.ampDown1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.ampDown1.UseVisualStyleBackColor = true;
            this.ampDown1.Click += new System.EventHandler(this.ampDown1_Click);
            // 
            // ampUp1
            // 
            this.ampUp1.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ampUp1.Location = new System.Drawing.Point(63, 164);
            this.ampUp1.Margin = new System.Windows.Forms.Padding(0);
            this.ampUp1.Name = "ampUp1";
            this.ampUp1.Size = new System.Drawing.Size(46, 20);
            this.ampUp1.TabIndex = 14;
            this.ampUp1.Text = "˄";
            this.ampUp1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.ampUp1.UseVisualStyleBackColor = true;
            this.ampUp1.Click += new System.EventHandler(this.ampUp1_Click);
            // 
            // ampUp2
            // 
            this.ampUp2.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ampUp2.Location = new System.Drawing.Point(63, 144);
            this.ampUp2.Margin = new System.Windows.Forms.Padding(0);
            this.ampUp2.Name = "ampUp2";
            this.ampUp2.Size = new System.Drawing.Size(46, 20);
            this.ampUp2.TabIndex = 13;
            this.ampUp2.Text = "˄˄";
            this.ampUp2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.ampUp2.UseVisualStyleBackColor = true;
            this.ampUp2.Click += new System.EventHandler(this.ampUp2_Click);
            // 
            // ampUp3
            // 
            this.ampUp3.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ampUp3.Location = new System.Drawing.Point(63, 124);
            this.ampUp3.Margin = new System.Windows.Forms.Padding(0);
            this.ampUp3.Name = "ampUp3";
            this.ampUp3.Size = new System.Drawing.Size(46, 20);
            this.ampUp3.TabIndex = 12;
            this.ampUp3.Text = "˄˄˄";
            this.ampUp3.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.ampUp3.UseVisualStyleBackColor = true;
            this.ampUp3.Click += new System.EventHandler(this.ampUp3_Click);
            // 
            // amperageUseDefaultButton
            // 
            this.amperageUseDefaultButton.BackColor = System.Drawing.SystemColors.ControlDark;
            this.amperageUseDefaultButton.Location = new System.Drawing.Point(195, 223);
            this.amperageUseDefaultButton.Name = "amperageUseDefaultButton";
            this.amperageUseDefaultButton.Size = new System.Drawing.Size(121, 38);
            this.amperageUseDefaultButton.TabIndex = 11;
            this.amperageUseDefaultButton.Text = "Use Default  Calibration >>";
            this.amperageUseDefaultButton.UseVisualStyleBackColor = false;
            this.amperageUseDefaultButton.Click += new System.EventHandler(this.amperageUseDefaultButton_Click);
            // 
            // calibrateCurrentButton
            // 
            this.calibrateCurrentButton.Location = new System.Drawing.Point(195, 167);
            this.calibrateCurrentButton.Name = "calibrateCurrentButton";
            this.calibrateCurrentButton.Size = new System.Drawing.Size(121, 50);
            this.calibrateCurrentButton.TabIndex = 4;
            this.calibrateCurrentButton.Text = "Calibrate";
            this.calibrateCurrentButton.UseVisualStyleBackColor = true;
            this.calibrateCurrentButton.Click += new System.EventHandler(this.calibrateCurrentButton_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(265, 120);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(96, 15);
            this.label5.TabIndex = 8;
            this.label5.Text = "Port To Calibrate";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(152, 120);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(84, 15);
            this.label6.TabIndex = 5;
            this.label6.Text = "Target Current";
            // 
            // portNumBox
            // 
            this.portNumBox.Location = new System.Drawing.Point(281, 138);
            this.portNumBox.Name = "portNumBox";
            this.portNumBox.ReadOnly = true;
            this.portNumBox.Size = new System.Drawing.Size(56, 23);
            this.portNumBox.TabIndex = 7;
            // 
            // targetCurrentBox
            // 
            this.targetCurrentBox.Location = new System.Drawing.Point(168, 138);
            this.targetCurrentBox.Name = "targetCurrentBox";
            this.targetCurrentBox.ReadOnly = true;
            this.targetCurrentBox.Size = new System.Drawing.Size(56, 23);
            this.targetCurrentBox.TabIndex = 6;
            // 
            // label4
            // 
            this.label4.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label4.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(0, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(527, 96);
            this.label4.TabIndex = 2;
            this.label4.Text = resources.GetString("label4.Text");
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // groupBox1
            // 
            this.groupBox1.BackColor = System.Drawing.SystemColors.Window;
            this.groupBox1.Location = new System.Drawing.Point(22, 99);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(124, 159);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Current Control";
            // 
            // wizardPageCableTest
            // 
            this.wizardPageCableTest.Controls.Add(this.bStartCableLoad);
            this.wizardPageCableTest.Controls.Add(this.label22);
            this.wizardPageCableTest.Controls.Add(this.label21);
            this.wizardPageCableTest.Controls.Add(this.tbCableTestLoad);
            this.wizardPageCableTest.Controls.Add(this.bRecordDrop);
            this.wizardPageCableTest.Controls.Add(this.tbCableTestMeasuredDrop);
            this.wizardPageCableTest.Controls.Add(this.label20);
            this.wizardPageCableTest.Name = "wizardPageCableTest";
            this.wizardPageCableTest.Size = new System.Drawing.Size(527, 261);
            this.wizardPageCableTest.TabIndex = 9;
            this.wizardPageCableTest.Text = "Cable Test";
            // 
            // bStartCableLoad
            // 
            this.bStartCableLoad.Location = new System.Drawing.Point(80, 124);
            this.bStartCableLoad.Name = "bStartCableLoad";
            this.bStartCableLoad.Size = new System.Drawing.Size(113, 26);
            this.bStartCableLoad.TabIndex = 1;
            this.bStartCableLoad.Text = "Start Cable Load";
            this.bStartCableLoad.UseVisualStyleBackColor = true;
            this.bStartCableLoad.Click += new System.EventHandler(this.bStartCableLoad_Click);
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(205, 153);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(116, 15);
            this.label22.TabIndex = 5;
            this.label22.Text = "Measured GND Drop";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(100, 153);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(63, 15);
            this.label21.TabIndex = 1;
            this.label21.Text = "Load Level";
            // 
            // tbCableTestLoad
            // 
            this.tbCableTestLoad.Enabled = false;
            this.tbCableTestLoad.Location = new System.Drawing.Point(103, 171);
            this.tbCableTestLoad.Name = "tbCableTestLoad";
            this.tbCableTestLoad.ReadOnly = true;
            this.tbCableTestLoad.Size = new System.Drawing.Size(64, 23);
            this.tbCableTestLoad.TabIndex = 1;
            // 
            // bRecordDrop
            // 
            this.bRecordDrop.Enabled = false;
            this.bRecordDrop.Location = new System.Drawing.Point(339, 170);
            this.bRecordDrop.Name = "bRecordDrop";
            this.bRecordDrop.Size = new System.Drawing.Size(112, 23);
            this.bRecordDrop.TabIndex = 1;
            this.bRecordDrop.Text = "Record Drop";
            this.bRecordDrop.UseVisualStyleBackColor = true;
            this.bRecordDrop.Click += new System.EventHandler(this.bRecordDrop_Click);
            // 
            // tbCableTestMeasuredDrop
            // 
            this.tbCableTestMeasuredDrop.Location = new System.Drawing.Point(207, 171);
            this.tbCableTestMeasuredDrop.Name = "tbCableTestMeasuredDrop";
            this.tbCableTestMeasuredDrop.Size = new System.Drawing.Size(113, 23);
            this.tbCableTestMeasuredDrop.TabIndex = 1;
            this.tbCableTestMeasuredDrop.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbCableTestMeasuredDrop_KeyPress);
            // 
            // label20
            // 
            this.label20.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label20.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label20.Location = new System.Drawing.Point(3, 0);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(527, 110);
            this.label20.TabIndex = 4;
            this.label20.Text = resources.GetString("label20.Text");
            // 
            // wizardPageCableCal
            // 
            this.wizardPageCableCal.Controls.Add(this.label19);
            this.wizardPageCableCal.Controls.Add(this.label18);
            this.wizardPageCableCal.Controls.Add(this.label17);
            this.wizardPageCableCal.Controls.Add(this.label16);
            this.wizardPageCableCal.Controls.Add(this.label15);
            this.wizardPageCableCal.Controls.Add(this.tbCableQMDrop1);
            this.wizardPageCableCal.Controls.Add(this.tbCableQMDrop2);
            this.wizardPageCableCal.Controls.Add(this.tbCableQMDrop3);
            this.wizardPageCableCal.Controls.Add(this.tbCableQMDrop4);
            this.wizardPageCableCal.Controls.Add(this.tbCableQMDrop5);
            this.wizardPageCableCal.Controls.Add(this.bCalibrateCableTest);
            this.wizardPageCableCal.Controls.Add(this.tbCableGNDDrop1);
            this.wizardPageCableCal.Controls.Add(this.tbCableGNDDrop2);
            this.wizardPageCableCal.Controls.Add(this.tbCableGNDDrop3);
            this.wizardPageCableCal.Controls.Add(this.tbCableGNDDrop4);
            this.wizardPageCableCal.Controls.Add(this.label14);
            this.wizardPageCableCal.Controls.Add(this.label13);
            this.wizardPageCableCal.Controls.Add(this.label12);
            this.wizardPageCableCal.Controls.Add(this.label11);
            this.wizardPageCableCal.Controls.Add(this.label10);
            this.wizardPageCableCal.Controls.Add(this.label9);
            this.wizardPageCableCal.Controls.Add(this.tbCableGNDDrop5);
            this.wizardPageCableCal.Name = "wizardPageCableCal";
            this.wizardPageCableCal.Size = new System.Drawing.Size(527, 261);
            this.wizardPageCableCal.TabIndex = 8;
            this.wizardPageCableCal.Text = "Cable Test Calibration";
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(350, 226);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(73, 15);
            this.label19.TabIndex = 21;
            this.label19.Text = "1A QM Drop";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(350, 197);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(73, 15);
            this.label18.TabIndex = 20;
            this.label18.Text = "2A QM Drop";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(350, 168);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(73, 15);
            this.label17.TabIndex = 19;
            this.label17.Text = "3A QM Drop";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(350, 139);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(73, 15);
            this.label16.TabIndex = 18;
            this.label16.Text = "4A QM Drop";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(350, 110);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(73, 15);
            this.label15.TabIndex = 17;
            this.label15.Text = "5A QM Drop";
            // 
            // tbCableQMDrop1
            // 
            this.tbCableQMDrop1.Enabled = false;
            this.tbCableQMDrop1.Location = new System.Drawing.Point(429, 223);
            this.tbCableQMDrop1.Name = "tbCableQMDrop1";
            this.tbCableQMDrop1.ReadOnly = true;
            this.tbCableQMDrop1.Size = new System.Drawing.Size(72, 23);
            this.tbCableQMDrop1.TabIndex = 16;
            // 
            // tbCableQMDrop2
            // 
            this.tbCableQMDrop2.Enabled = false;
            this.tbCableQMDrop2.Location = new System.Drawing.Point(429, 194);
            this.tbCableQMDrop2.Name = "tbCableQMDrop2";
            this.tbCableQMDrop2.ReadOnly = true;
            this.tbCableQMDrop2.Size = new System.Drawing.Size(72, 23);
            this.tbCableQMDrop2.TabIndex = 15;
            // 
            // tbCableQMDrop3
            // 
            this.tbCableQMDrop3.Enabled = false;
            this.tbCableQMDrop3.Location = new System.Drawing.Point(429, 165);
            this.tbCableQMDrop3.Name = "tbCableQMDrop3";
            this.tbCableQMDrop3.ReadOnly = true;
            this.tbCableQMDrop3.Size = new System.Drawing.Size(72, 23);
            this.tbCableQMDrop3.TabIndex = 14;
            // 
            // tbCableQMDrop4
            // 
            this.tbCableQMDrop4.Enabled = false;
            this.tbCableQMDrop4.Location = new System.Drawing.Point(429, 136);
            this.tbCableQMDrop4.Name = "tbCableQMDrop4";
            this.tbCableQMDrop4.ReadOnly = true;
            this.tbCableQMDrop4.Size = new System.Drawing.Size(72, 23);
            this.tbCableQMDrop4.TabIndex = 13;
            // 
            // tbCableQMDrop5
            // 
            this.tbCableQMDrop5.Enabled = false;
            this.tbCableQMDrop5.Location = new System.Drawing.Point(429, 107);
            this.tbCableQMDrop5.Name = "tbCableQMDrop5";
            this.tbCableQMDrop5.ReadOnly = true;
            this.tbCableQMDrop5.Size = new System.Drawing.Size(72, 23);
            this.tbCableQMDrop5.TabIndex = 12;
            // 
            // bCalibrateCableTest
            // 
            this.bCalibrateCableTest.Location = new System.Drawing.Point(186, 158);
            this.bCalibrateCableTest.Name = "bCalibrateCableTest";
            this.bCalibrateCableTest.Size = new System.Drawing.Size(158, 31);
            this.bCalibrateCableTest.TabIndex = 1;
            this.bCalibrateCableTest.Text = "Calibrate Cable Test";
            this.bCalibrateCableTest.UseVisualStyleBackColor = true;
            this.bCalibrateCableTest.Click += new System.EventHandler(this.bCalibrateCableTest_Click);
            // 
            // tbCableGNDDrop1
            // 
            this.tbCableGNDDrop1.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::QuadDraw.Properties.Settings.Default, "calCableGNDDrop1", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.tbCableGNDDrop1.Location = new System.Drawing.Point(108, 224);
            this.tbCableGNDDrop1.Name = "tbCableGNDDrop1";
            this.tbCableGNDDrop1.Size = new System.Drawing.Size(72, 23);
            this.tbCableGNDDrop1.TabIndex = 11;
            this.tbCableGNDDrop1.Text = global::QuadDraw.Properties.Settings.Default.calCableGNDDrop1;
            // 
            // tbCableGNDDrop2
            // 
            this.tbCableGNDDrop2.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::QuadDraw.Properties.Settings.Default, "calCableGNDDrop2", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.tbCableGNDDrop2.Location = new System.Drawing.Point(108, 195);
            this.tbCableGNDDrop2.Name = "tbCableGNDDrop2";
            this.tbCableGNDDrop2.Size = new System.Drawing.Size(72, 23);
            this.tbCableGNDDrop2.TabIndex = 10;
            this.tbCableGNDDrop2.Text = global::QuadDraw.Properties.Settings.Default.calCableGNDDrop2;
            // 
            // tbCableGNDDrop3
            // 
            this.tbCableGNDDrop3.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::QuadDraw.Properties.Settings.Default, "calCableGNDDrop3", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.tbCableGNDDrop3.Location = new System.Drawing.Point(108, 166);
            this.tbCableGNDDrop3.Name = "tbCableGNDDrop3";
            this.tbCableGNDDrop3.Size = new System.Drawing.Size(72, 23);
            this.tbCableGNDDrop3.TabIndex = 9;
            this.tbCableGNDDrop3.Text = global::QuadDraw.Properties.Settings.Default.calCableGNDDrop3;
            // 
            // tbCableGNDDrop4
            // 
            this.tbCableGNDDrop4.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::QuadDraw.Properties.Settings.Default, "calCableGNDDrop4", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.tbCableGNDDrop4.Location = new System.Drawing.Point(108, 137);
            this.tbCableGNDDrop4.Name = "tbCableGNDDrop4";
            this.tbCableGNDDrop4.Size = new System.Drawing.Size(72, 23);
            this.tbCableGNDDrop4.TabIndex = 8;
            this.tbCableGNDDrop4.Text = global::QuadDraw.Properties.Settings.Default.calCableGNDDrop4;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(24, 227);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(78, 15);
            this.label14.TabIndex = 7;
            this.label14.Text = "1A GND Drop";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(24, 198);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(78, 15);
            this.label13.TabIndex = 6;
            this.label13.Text = "2A GND Drop";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(24, 169);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(78, 15);
            this.label12.TabIndex = 5;
            this.label12.Text = "3A GND Drop";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(24, 140);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(78, 15);
            this.label11.TabIndex = 4;
            this.label11.Text = "4A GND Drop";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(24, 110);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(78, 15);
            this.label10.TabIndex = 1;
            this.label10.Text = "5A GND Drop";
            // 
            // label9
            // 
            this.label9.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label9.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(0, 0);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(527, 96);
            this.label9.TabIndex = 3;
            this.label9.Text = resources.GetString("label9.Text");
            // 
            // tbCableGNDDrop5
            // 
            this.tbCableGNDDrop5.Location = new System.Drawing.Point(108, 108);
            this.tbCableGNDDrop5.Name = "tbCableGNDDrop5";
            this.tbCableGNDDrop5.Size = new System.Drawing.Size(72, 23);
            this.tbCableGNDDrop5.TabIndex = 1;
            this.tbCableGNDDrop5.Text = global::QuadDraw.Properties.Settings.Default.calCableGNDDrop5;
            // 
            // wizardPageFinished
            // 
            this.wizardPageFinished.Controls.Add(this.label7);
            this.wizardPageFinished.IsFinishPage = true;
            this.wizardPageFinished.Name = "wizardPageFinished";
            this.wizardPageFinished.Size = new System.Drawing.Size(527, 261);
            this.wizardPageFinished.TabIndex = 6;
            this.wizardPageFinished.Text = "Calibration Complete";
            // 
            // label7
            // 
            this.label7.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label7.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World);
            this.label7.Location = new System.Drawing.Point(29, 27);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(472, 101);
            this.label7.TabIndex = 2;
            this.label7.Text = "QuadraMAX has been calibrated. \r\n\r\nPlease power cycle the QuadraMAX once more.";
            this.label7.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // CalibrationWizard
            // 
            this.AcceptButton = this.bRecordDrop;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(574, 415);
            this.Controls.Add(this.wizardControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "CalibrationWizard";
            ((System.ComponentModel.ISupportInitialize)(this.wizardControl1)).EndInit();
            this.wizardPageStart.ResumeLayout(false);
            this.wizardPageVoltageCal.ResumeLayout(false);
            this.wizardPageVoltageCal.PerformLayout();
            this.wizardPageCurrentSetup.ResumeLayout(false);
            this.wizardPageCurrentSetup.PerformLayout();
            this.wizardPageCableTest.ResumeLayout(false);
            this.wizardPageCableTest.PerformLayout();
            this.wizardPageCableCal.ResumeLayout(false);
            this.wizardPageCableCal.PerformLayout();
            this.wizardPageFinished.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private AeroWizard.WizardControl wizardControl1;
        private AeroWizard.WizardPage wizardPageStart;
        private AeroWizard.WizardPage wizardPageVoltageCal;
        private WizardPage wizardPageCurrentSetup;
        private WizardPage wizardPageFinished;
        private Label label1;
        private Button CalibrateVoltageButton;
        private Label label2;
        private Label SuppliedVoltageLabel;
        private TextBox portBox;
        private TextBox voltageBox;
        private Label label3;
        private Label label4;
        private Button calibrateCurrentButton;
        private Label label5;
        private Label label6;
        private TextBox portNumBox;
        private TextBox targetCurrentBox;
        private Button voltageUseDefaultButton;
        private Button amperageUseDefaultButton;
        private Label label7;
        private Button ampDown3;
        private Button ampDown2;
        private Button ampDown1;
        private Button ampUp1;
        private Button ampUp2;
        private Button ampUp3;
        private GroupBox groupBox1;
        private Label label8;
        private WizardPage wizardPageCableCal;
        private Label label19;
        private Label label18;
        private Label label17;
        private Label label16;
        private Label label15;
        private TextBox tbCableQMDrop1;
        private TextBox tbCableQMDrop2;
        private TextBox tbCableQMDrop3;
        private TextBox tbCableQMDrop4;
        private TextBox tbCableQMDrop5;
        private Button bCalibrateCableTest;
        private TextBox tbCableGNDDrop1;
        private TextBox tbCableGNDDrop2;
        private TextBox tbCableGNDDrop3;
        private TextBox tbCableGNDDrop4;
        private TextBox tbCableGNDDrop5;
        private Label label14;
        private Label label13;
        private Label label12;
        private Label label11;
        private Label label10;
        private Label label9;
        private WizardPage wizardPageCableTest;
        private Button bStartCableLoad;
        private Label label22;
        private Label label21;
        private TextBox tbCableTestLoad;
        private Button bRecordDrop;
        private TextBox tbCableTestMeasuredDrop;
        private Label label20;
    }
}
