using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using static QuadDraw.QMController;

namespace QuadDraw
{
    public class DebugForm : Form, PDForm
    {

        // UserForm overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool Disposing)
        {
            if (Disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(Disposing);
        }

        // Required by the Windows Form Designer
        private IContainer components;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            LstResults = new ListBox();
            CmdFindDevice = new Button();
            CmdToggleGndLift = new Button();
            CmdToggleGndRead = new Button();
            CmdSetLoad = new Button();
            CmdCalibrate = new Button();
            CmdInitializeDevice = new Button();
            cbShowBulk = new CheckBox();
            cbWatch = new CheckBox();
            cbPortNum = new ComboBox();
            grpP1LiftGround = new GroupBox();
            label5 = new Label();
            label2 = new Label();
            grpCommon = new GroupBox();
            cbKeyCheck = new CheckBox();
            numKey = new NumericUpDown();
            label39 = new Label();
            label30 = new Label();
            grpP1MeasureGround = new GroupBox();
            label59 = new Label();
            bAutoGndRead = new Button();
            label8 = new Label();
            label9 = new Label();
            grpSetLoad = new GroupBox();
            gbSetLoad_Transition = new GroupBox();
            label3 = new Label();
            label1 = new Label();
            numSetLoad_LowTrigger = new NumericUpDown();
            numSetLoad_HighTrigger = new NumericUpDown();
            cbSetLoad_UseCustomTrans = new CheckBox();
            cbSetLoad_WaitTrans = new CheckBox();
            gbSetLoadRadioButtons = new GroupBox();
            rbSetLoadNormal = new RadioButton();
            rbSetLoadCRDec = new RadioButton();
            rbSetLoadCR = new RadioButton();
            rbSetLoadCRInc = new RadioButton();
            cbPeakTime = new ComboBox();
            label26 = new Label();
            label25 = new Label();
            numSetLoad_Amps2 = new NumericUpDown();
            label12 = new Label();
            numSetLoad_Amps = new NumericUpDown();
            label10 = new Label();
            label11 = new Label();
            grpCalibrate = new GroupBox();
            SetCalVals = new Button();
            cbCalibrateUseDefault = new CheckBox();
            label42 = new Label();
            label20 = new Label();
            label13 = new Label();
            cbCalibrate_type = new ComboBox();
            grpSetSinkCap = new GroupBox();
            numSinkCap_MaxCurrent = new NumericUpDown();
            label22 = new Label();
            numSinkCap_VoltageCap = new NumericUpDown();
            label23 = new Label();
            cbSinkCap_HigherCap = new CheckBox();
            cbSinkCap_ObjPos = new ComboBox();
            label24 = new Label();
            label27 = new Label();
            cmdSetSinkCap = new Button();
            grpSetTypeCConfig = new GroupBox();
            cbTypeCConfig = new ComboBox();
            label28 = new Label();
            label29 = new Label();
            cmdSetTypeCConfig = new Button();
            groupBox2 = new GroupBox();
            label43 = new Label();
            cbMaintMode = new ComboBox();
            label19 = new Label();
            cmdMaintenanceMode = new Button();
            groupBox3 = new GroupBox();
            label40 = new Label();
            numRawLoad = new NumericUpDown();
            label31 = new Label();
            label32 = new Label();
            cmdSetRawLoad = new Button();
            cmdIdentifyUnit = new Button();
            bGetInfo = new Button();
            panel1 = new Panel();
            bTypeCOnly = new Button();
            bVIFValidate = new Button();
            bVIFData = new Button();
            cbSharedCapsData = new CheckBox();
            bSharedSinkCaps = new Button();
            groupBox4 = new GroupBox();
            bPrebufferSamples = new Button();
            nNumPrebufferSamples = new NumericUpDown();
            label4 = new Label();
            groupBox14 = new GroupBox();
            bAdcSelectDefault = new Button();
            bAdcSelect3 = new Button();
            bAdcSelect2 = new Button();
            bAdcSelect1 = new Button();
            gbLabelPrinter = new GroupBox();
            label60 = new Label();
            bPrintLabel = new Button();
            tbPrintLabel2 = new TextBox();
            tbPrintLabel1 = new TextBox();
            groupBox1 = new GroupBox();
            tbCableTestLoad = new TextBox();
            bSetCableTestLoad = new Button();
            label56 = new Label();
            label55 = new Label();
            groupBox12 = new GroupBox();
            label57 = new Label();
            bConnectManualCableTest = new Button();
            label58 = new Label();
            groupBox11 = new GroupBox();
            bFanSetMin = new Button();
            bFanSetMax = new Button();
            bFanToggleManual = new Button();
            groupBox13 = new GroupBox();
            cbSuppressFWAutoUpdate = new CheckBox();
            cbLogger = new CheckBox();
            groupBox8 = new GroupBox();
            cbQuadraMAX = new ComboBox();
            generalMessageIndex = new TextBox();
            generalMessageParam = new TextBox();
            label35 = new Label();
            label44 = new Label();
            groupBox9 = new GroupBox();
            groupBox10 = new GroupBox();
            tbDataRate = new TextBox();
            label49 = new Label();
            label48 = new Label();
            label45 = new Label();
            tbTotalStages = new TextBox();
            tbBmRequest = new TextBox();
            label46 = new Label();
            tbPortNumber = new TextBox();
            tbCurrentStage = new TextBox();
            label47 = new Label();
            bSendGeneralMessage = new Button();
            groupBox6 = new GroupBox();
            label54 = new Label();
            bZeroSlewIncr = new Button();
            bDoSlewIncrement = new Button();
            tbSlewIncrement = new TextBox();
            label53 = new Label();
            cbSlewLoopTest = new CheckBox();
            tbSlewChangeWaitTime = new TextBox();
            label52 = new Label();
            bSlewSetSlewLimiter = new Button();
            cbSlewAutoTest = new CheckBox();
            label51 = new Label();
            tbSlewSetting = new TextBox();
            tbSlewEndLoad = new TextBox();
            hSlewScrub = new HScrollBar();
            bSlewTest = new Button();
            label50 = new Label();
            label36 = new Label();
            tbSlewStartLoad = new TextBox();
            cbSPT8 = new CheckBox();
            grpP1LiftGround.SuspendLayout();
            grpCommon.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numKey).BeginInit();
            grpP1MeasureGround.SuspendLayout();
            grpSetLoad.SuspendLayout();
            gbSetLoad_Transition.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_LowTrigger).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_HighTrigger).BeginInit();
            gbSetLoadRadioButtons.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_Amps2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_Amps).BeginInit();
            grpCalibrate.SuspendLayout();
            grpSetSinkCap.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numSinkCap_MaxCurrent).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numSinkCap_VoltageCap).BeginInit();
            grpSetTypeCConfig.SuspendLayout();
            groupBox2.SuspendLayout();
            groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numRawLoad).BeginInit();
            panel1.SuspendLayout();
            groupBox4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)nNumPrebufferSamples).BeginInit();
            groupBox14.SuspendLayout();
            gbLabelPrinter.SuspendLayout();
            groupBox1.SuspendLayout();
            groupBox12.SuspendLayout();
            groupBox11.SuspendLayout();
            groupBox13.SuspendLayout();
            groupBox8.SuspendLayout();
            groupBox9.SuspendLayout();
            groupBox10.SuspendLayout();
            groupBox6.SuspendLayout();
            SuspendLayout();
            // 
            // LstResults
            // 
            LstResults.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            LstResults.BackColor = SystemColors.Window;
            LstResults.Cursor = Cursors.Default;
            LstResults.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            LstResults.ForeColor = SystemColors.WindowText;
            LstResults.HorizontalScrollbar = true;
            LstResults.ItemHeight = 16;
            LstResults.Location = new Point(12, 541);
            LstResults.Name = "LstResults";
            LstResults.RightToLeft = RightToLeft.No;
            LstResults.Size = new Size(337, 84);
            LstResults.TabIndex = 0;
            // 
            // CmdFindDevice
            // 
            CmdFindDevice.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            CmdFindDevice.Location = new Point(21, 74);
            CmdFindDevice.Name = "CmdFindDevice";
            CmdFindDevice.Size = new Size(163, 39);
            CmdFindDevice.TabIndex = 11;
            CmdFindDevice.Text = "Find My Device";
            CmdFindDevice.Click += new EventHandler(cmdFindDevice_Click);
            // 
            // CmdToggleGndLift
            // 
            CmdToggleGndLift.Location = new Point(9, 46);
            CmdToggleGndLift.Name = "CmdToggleGndLift";
            CmdToggleGndLift.Size = new Size(123, 35);
            CmdToggleGndLift.TabIndex = 18;
            CmdToggleGndLift.Text = "Toggle Gnd Lift";
            CmdToggleGndLift.UseVisualStyleBackColor = true;
            CmdToggleGndLift.Click += new EventHandler(CmdToggleP1GroundIsolation);
            // 
            // CmdToggleGndRead
            // 
            CmdToggleGndRead.Location = new Point(9, 44);
            CmdToggleGndRead.Name = "CmdToggleGndRead";
            CmdToggleGndRead.Size = new Size(123, 33);
            CmdToggleGndRead.TabIndex = 19;
            CmdToggleGndRead.Text = "Toggle Gnd Read";
            CmdToggleGndRead.UseVisualStyleBackColor = true;
            CmdToggleGndRead.Click += new EventHandler(CmdToggleP1GroundMeasure);
            // 
            // CmdSetLoad
            // 
            CmdSetLoad.Location = new Point(29, 414);
            CmdSetLoad.Name = "CmdSetLoad";
            CmdSetLoad.Size = new Size(123, 34);
            CmdSetLoad.TabIndex = 20;
            CmdSetLoad.Text = "Set Load";
            CmdSetLoad.UseVisualStyleBackColor = true;
            CmdSetLoad.Click += new EventHandler(CmdSetLoad_Click);
            // 
            // CmdCalibrate
            // 
            CmdCalibrate.Location = new Point(6, 76);
            CmdCalibrate.Name = "CmdCalibrate";
            CmdCalibrate.Size = new Size(164, 33);
            CmdCalibrate.TabIndex = 21;
            CmdCalibrate.Text = "Calibrate";
            CmdCalibrate.UseVisualStyleBackColor = true;
            CmdCalibrate.Click += new EventHandler(CmdCalibrate_Click);
            // 
            // CmdInitializeDevice
            // 
            CmdInitializeDevice.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            CmdInitializeDevice.Location = new Point(21, 119);
            CmdInitializeDevice.Name = "CmdInitializeDevice";
            CmdInitializeDevice.Size = new Size(163, 36);
            CmdInitializeDevice.TabIndex = 22;
            CmdInitializeDevice.Text = "Initialize Device";
            CmdInitializeDevice.UseVisualStyleBackColor = true;
            CmdInitializeDevice.Click += new EventHandler(CmdInitialize_Click);
            // 
            // cbShowBulk
            // 
            cbShowBulk.AutoSize = true;
            cbShowBulk.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            cbShowBulk.Location = new Point(199, 163);
            cbShowBulk.Name = "cbShowBulk";
            cbShowBulk.Size = new Size(119, 20);
            cbShowBulk.TabIndex = 21;
            cbShowBulk.Text = "Show Bulk Data";
            cbShowBulk.UseVisualStyleBackColor = true;
            // 
            // cbWatch
            // 
            cbWatch.AutoSize = true;
            cbWatch.Location = new Point(9, 18);
            cbWatch.Name = "cbWatch";
            cbWatch.Size = new Size(139, 20);
            cbWatch.TabIndex = 0;
            cbWatch.Text = "Enable Watch Data";
            cbWatch.UseVisualStyleBackColor = true;
            cbWatch.CheckedChanged += new EventHandler(cbWatch_CheckedChanged);
            // 
            // cbPortNum
            // 
            cbPortNum.FormattingEnabled = true;
            cbPortNum.Items.AddRange(new object[] { "" });
            cbPortNum.Location = new Point(9, 52);
            cbPortNum.Name = "cbPortNum";
            cbPortNum.Size = new Size(103, 24);
            cbPortNum.TabIndex = 13;
            // 
            // grpP1LiftGround
            // 
            grpP1LiftGround.BackColor = SystemColors.Control;
            grpP1LiftGround.Controls.Add(label5);
            grpP1LiftGround.Controls.Add(CmdToggleGndLift);
            grpP1LiftGround.Controls.Add(label2);
            grpP1LiftGround.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            grpP1LiftGround.ForeColor = SystemColors.ControlText;
            grpP1LiftGround.Location = new Point(5, 188);
            grpP1LiftGround.Name = "grpP1LiftGround";
            grpP1LiftGround.RightToLeft = RightToLeft.No;
            grpP1LiftGround.Size = new Size(138, 90);
            grpP1LiftGround.TabIndex = 17;
            grpP1LiftGround.TabStop = false;
            grpP1LiftGround.Text = "P1 Lift Ground";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new Font("Arial", 8.25f, FontStyle.Italic, GraphicsUnit.Point, (byte)0);
            label5.Location = new Point(16, 15);
            label5.Name = "label5";
            label5.Size = new Size(120, 14);
            label5.TabIndex = 18;
            label5.Text = "For Manual Cable Test";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label2.Location = new Point(26, 29);
            label2.Name = "label2";
            label2.Size = new Size(98, 14);
            label2.TabIndex = 16;
            label2.Text = "Isolates P1 Ground";
            // 
            // grpCommon
            // 
            grpCommon.BackColor = SystemColors.Control;
            grpCommon.Controls.Add(cbKeyCheck);
            grpCommon.Controls.Add(numKey);
            grpCommon.Controls.Add(label39);
            grpCommon.Controls.Add(label30);
            grpCommon.Controls.Add(cbWatch);
            grpCommon.Controls.Add(cbPortNum);
            grpCommon.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            grpCommon.ForeColor = SystemColors.ControlText;
            grpCommon.Location = new Point(190, 12);
            grpCommon.Name = "grpCommon";
            grpCommon.RightToLeft = RightToLeft.No;
            grpCommon.Size = new Size(159, 145);
            grpCommon.TabIndex = 16;
            grpCommon.TabStop = false;
            grpCommon.Text = "Common Params";
            // 
            // cbKeyCheck
            // 
            cbKeyCheck.AutoSize = true;
            cbKeyCheck.Location = new Point(9, 80);
            cbKeyCheck.Name = "cbKeyCheck";
            cbKeyCheck.Size = new Size(134, 20);
            cbKeyCheck.TabIndex = 35;
            cbKeyCheck.Text = "Enable Key Check";
            cbKeyCheck.UseVisualStyleBackColor = true;
            cbKeyCheck.CheckedChanged += new EventHandler(cbKeyCheck_CheckedChanged);
            // 
            // numKey
            // 
            numKey.Location = new Point(9, 116);
            numKey.Maximum = new decimal(new int[] { 15, 0, 0, 0 });
            numKey.Name = "numKey";
            numKey.Size = new Size(120, 22);
            numKey.TabIndex = 34;
            // 
            // label39
            // 
            label39.AutoSize = true;
            label39.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label39.Location = new Point(6, 100);
            label39.Name = "label39";
            label39.Size = new Size(29, 14);
            label39.TabIndex = 34;
            label39.Text = "Key:";
            // 
            // label30
            // 
            label30.AutoSize = true;
            label30.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label30.Location = new Point(6, 38);
            label30.Name = "label30";
            label30.Size = new Size(69, 14);
            label30.TabIndex = 20;
            label30.Text = "Port Number:";
            // 
            // grpP1MeasureGround
            // 
            grpP1MeasureGround.BackColor = SystemColors.Control;
            grpP1MeasureGround.Controls.Add(label59);
            grpP1MeasureGround.Controls.Add(bAutoGndRead);
            grpP1MeasureGround.Controls.Add(label8);
            grpP1MeasureGround.Controls.Add(CmdToggleGndRead);
            grpP1MeasureGround.Controls.Add(label9);
            grpP1MeasureGround.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            grpP1MeasureGround.ForeColor = SystemColors.ControlText;
            grpP1MeasureGround.Location = new Point(5, 284);
            grpP1MeasureGround.Name = "grpP1MeasureGround";
            grpP1MeasureGround.RightToLeft = RightToLeft.No;
            grpP1MeasureGround.Size = new Size(138, 151);
            grpP1MeasureGround.TabIndex = 19;
            grpP1MeasureGround.TabStop = false;
            grpP1MeasureGround.Text = "P1 Measure Ground";
            // 
            // label59
            // 
            label59.AutoSize = true;
            label59.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label59.Location = new Point(16, 80);
            label59.Name = "label59";
            label59.Size = new Size(91, 28);
            label59.TabIndex = 21;
            label59.Text = "Auto: Read On, \r\nP1 Stat, Read Off\r\n";
            // 
            // bAutoGndRead
            // 
            bAutoGndRead.Location = new Point(9, 109);
            bAutoGndRead.Name = "bAutoGndRead";
            bAutoGndRead.Size = new Size(123, 33);
            bAutoGndRead.TabIndex = 20;
            bAutoGndRead.Text = "Auto Gnd Read";
            bAutoGndRead.UseVisualStyleBackColor = true;
            bAutoGndRead.Click += new EventHandler(bAutoGndRead_Click);
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Font = new Font("Arial", 8.25f, FontStyle.Italic, GraphicsUnit.Point, (byte)0);
            label8.Location = new Point(16, 13);
            label8.Name = "label8";
            label8.Size = new Size(120, 14);
            label8.TabIndex = 18;
            label8.Text = "For Manual Cable Test";
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label9.Location = new Point(6, 27);
            label9.Name = "label9";
            label9.Size = new Size(128, 14);
            label9.TabIndex = 16;
            label9.Text = "Status measures Ground";
            // 
            // grpSetLoad
            // 
            grpSetLoad.BackColor = SystemColors.Control;
            grpSetLoad.Controls.Add(gbSetLoad_Transition);
            grpSetLoad.Controls.Add(gbSetLoadRadioButtons);
            grpSetLoad.Controls.Add(cbPeakTime);
            grpSetLoad.Controls.Add(label26);
            grpSetLoad.Controls.Add(label25);
            grpSetLoad.Controls.Add(numSetLoad_Amps2);
            grpSetLoad.Controls.Add(label12);
            grpSetLoad.Controls.Add(CmdSetLoad);
            grpSetLoad.Controls.Add(numSetLoad_Amps);
            grpSetLoad.Controls.Add(label10);
            grpSetLoad.Controls.Add(label11);
            grpSetLoad.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            grpSetLoad.ForeColor = SystemColors.ControlText;
            grpSetLoad.Location = new Point(149, 8);
            grpSetLoad.Name = "grpSetLoad";
            grpSetLoad.RightToLeft = RightToLeft.No;
            grpSetLoad.Size = new Size(180, 457);
            grpSetLoad.TabIndex = 19;
            grpSetLoad.TabStop = false;
            grpSetLoad.Text = "Set Load";
            // 
            // gbSetLoad_Transition
            // 
            gbSetLoad_Transition.Controls.Add(label3);
            gbSetLoad_Transition.Controls.Add(label1);
            gbSetLoad_Transition.Controls.Add(numSetLoad_LowTrigger);
            gbSetLoad_Transition.Controls.Add(numSetLoad_HighTrigger);
            gbSetLoad_Transition.Controls.Add(cbSetLoad_UseCustomTrans);
            gbSetLoad_Transition.Controls.Add(cbSetLoad_WaitTrans);
            gbSetLoad_Transition.Location = new Point(9, 254);
            gbSetLoad_Transition.Name = "gbSetLoad_Transition";
            gbSetLoad_Transition.Size = new Size(165, 154);
            gbSetLoad_Transition.TabIndex = 41;
            gbSetLoad_Transition.TabStop = false;
            gbSetLoad_Transition.Text = "Transition Settings";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label3.Location = new Point(6, 104);
            label3.Name = "label3";
            label3.Size = new Size(93, 14);
            label3.TabIndex = 43;
            label3.Text = "Low Trigger Edge";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label1.Location = new Point(6, 62);
            label1.Name = "label1";
            label1.Size = new Size(92, 14);
            label1.TabIndex = 42;
            label1.Text = "High Trigger Edge";
            // 
            // numSetLoad_LowTrigger
            // 
            numSetLoad_LowTrigger.Enabled = false;
            numSetLoad_LowTrigger.Location = new Point(9, 121);
            numSetLoad_LowTrigger.Maximum = new decimal(new int[] { 30000, 0, 0, 0 });
            numSetLoad_LowTrigger.Name = "numSetLoad_LowTrigger";
            numSetLoad_LowTrigger.Size = new Size(120, 22);
            numSetLoad_LowTrigger.TabIndex = 42;
            numSetLoad_LowTrigger.ThousandsSeparator = true;
            numSetLoad_LowTrigger.Value = new decimal(new int[] { 80, 0, 0, 0 });
            // 
            // numSetLoad_HighTrigger
            // 
            numSetLoad_HighTrigger.Enabled = false;
            numSetLoad_HighTrigger.Location = new Point(8, 79);
            numSetLoad_HighTrigger.Maximum = new decimal(new int[] { 30000, 0, 0, 0 });
            numSetLoad_HighTrigger.Name = "numSetLoad_HighTrigger";
            numSetLoad_HighTrigger.Size = new Size(118, 22);
            numSetLoad_HighTrigger.TabIndex = 41;
            numSetLoad_HighTrigger.ThousandsSeparator = true;
            numSetLoad_HighTrigger.Value = new decimal(new int[] { 30000, 0, 0, 0 });
            // 
            // cbSetLoad_UseCustomTrans
            // 
            cbSetLoad_UseCustomTrans.AutoSize = true;
            cbSetLoad_UseCustomTrans.Enabled = false;
            cbSetLoad_UseCustomTrans.Location = new Point(6, 39);
            cbSetLoad_UseCustomTrans.Name = "cbSetLoad_UseCustomTrans";
            cbSetLoad_UseCustomTrans.Size = new Size(141, 20);
            cbSetLoad_UseCustomTrans.TabIndex = 40;
            cbSetLoad_UseCustomTrans.Text = "Use Custom Trigger";
            cbSetLoad_UseCustomTrans.UseVisualStyleBackColor = true;
            cbSetLoad_UseCustomTrans.CheckedChanged += new EventHandler(cbSetLoad_UseCustomTrans_CheckedChanged);
            // 
            // cbSetLoad_WaitTrans
            // 
            cbSetLoad_WaitTrans.AutoSize = true;
            cbSetLoad_WaitTrans.Location = new Point(6, 21);
            cbSetLoad_WaitTrans.Name = "cbSetLoad_WaitTrans";
            cbSetLoad_WaitTrans.Size = new Size(136, 20);
            cbSetLoad_WaitTrans.TabIndex = 34;
            cbSetLoad_WaitTrans.Text = "Wait For Transition";
            cbSetLoad_WaitTrans.UseVisualStyleBackColor = true;
            cbSetLoad_WaitTrans.CheckedChanged += new EventHandler(cbSetLoad_WaitTrans_CheckedChanged);
            // 
            // gbSetLoadRadioButtons
            // 
            gbSetLoadRadioButtons.Controls.Add(rbSetLoadNormal);
            gbSetLoadRadioButtons.Controls.Add(rbSetLoadCRDec);
            gbSetLoadRadioButtons.Controls.Add(rbSetLoadCR);
            gbSetLoadRadioButtons.Controls.Add(rbSetLoadCRInc);
            gbSetLoadRadioButtons.Location = new Point(5, 47);
            gbSetLoadRadioButtons.Name = "gbSetLoadRadioButtons";
            gbSetLoadRadioButtons.Size = new Size(169, 97);
            gbSetLoadRadioButtons.TabIndex = 39;
            gbSetLoadRadioButtons.TabStop = false;
            gbSetLoadRadioButtons.Text = "Alt Load Mode";
            // 
            // rbSetLoadNormal
            // 
            rbSetLoadNormal.AutoSize = true;
            rbSetLoadNormal.Location = new Point(12, 15);
            rbSetLoadNormal.Name = "rbSetLoadNormal";
            rbSetLoadNormal.Size = new Size(66, 20);
            rbSetLoadNormal.TabIndex = 35;
            rbSetLoadNormal.TabStop = true;
            rbSetLoadNormal.Text = "Normal";
            rbSetLoadNormal.UseVisualStyleBackColor = true;
            // 
            // rbSetLoadCRDec
            // 
            rbSetLoadCRDec.AutoSize = true;
            rbSetLoadCRDec.Location = new Point(12, 70);
            rbSetLoadCRDec.Name = "rbSetLoadCRDec";
            rbSetLoadCRDec.Size = new Size(110, 20);
            rbSetLoadCRDec.TabIndex = 38;
            rbSetLoadCRDec.TabStop = true;
            rbSetLoadCRDec.Text = "CR Decrement";
            rbSetLoadCRDec.UseVisualStyleBackColor = true;
            // 
            // rbSetLoadCR
            // 
            rbSetLoadCR.AutoSize = true;
            rbSetLoadCR.Location = new Point(12, 34);
            rbSetLoadCR.Name = "rbSetLoadCR";
            rbSetLoadCR.Size = new Size(142, 20);
            rbSetLoadCR.TabIndex = 36;
            rbSetLoadCR.TabStop = true;
            rbSetLoadCR.Text = "ConstantResistance";
            rbSetLoadCR.UseVisualStyleBackColor = true;
            // 
            // rbSetLoadCRInc
            // 
            rbSetLoadCRInc.AutoSize = true;
            rbSetLoadCRInc.Location = new Point(12, 51);
            rbSetLoadCRInc.Name = "rbSetLoadCRInc";
            rbSetLoadCRInc.Size = new Size(104, 20);
            rbSetLoadCRInc.TabIndex = 37;
            rbSetLoadCRInc.TabStop = true;
            rbSetLoadCRInc.Text = "CR Increment";
            rbSetLoadCRInc.UseVisualStyleBackColor = true;
            // 
            // cbPeakTime
            // 
            cbPeakTime.FormattingEnabled = true;
            cbPeakTime.Items.AddRange(new object[] { "0 - No Peak Current", "1 - 2nd Load 1ms, Load 19ms", "2 - 2nd Load 1ms, Load 19ms", "3 - 2nd Load 2ms, Load 18ms" });
            cbPeakTime.Location = new Point(9, 221);
            cbPeakTime.Name = "cbPeakTime";
            cbPeakTime.Size = new Size(123, 24);
            cbPeakTime.TabIndex = 32;
            cbPeakTime.Text = "0 - No Peak Current";
            // 
            // label26
            // 
            label26.AutoSize = true;
            label26.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label26.Location = new Point(6, 204);
            label26.Name = "label26";
            label26.Size = new Size(72, 14);
            label26.TabIndex = 32;
            label26.Text = "Peak Current:";
            // 
            // label25
            // 
            label25.AutoSize = true;
            label25.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label25.Location = new Point(101, 147);
            label25.Name = "label25";
            label25.Size = new Size(73, 28);
            label25.TabIndex = 22;
            label25.Text = "Secondary \r\nLoad Current:";
            // 
            // numSetLoad_Amps2
            // 
            numSetLoad_Amps2.DecimalPlaces = 3;
            numSetLoad_Amps2.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            numSetLoad_Amps2.Location = new Point(104, 178);
            numSetLoad_Amps2.Maximum = new decimal(new int[] { 55, 0, 0, 65536 });
            numSetLoad_Amps2.Name = "numSetLoad_Amps2";
            numSetLoad_Amps2.Size = new Size(67, 22);
            numSetLoad_Amps2.TabIndex = 21;
            numSetLoad_Amps2.Tag = "";
            numSetLoad_Amps2.Value = new decimal(new int[] { 1, 0, 0, 131072 });
            // 
            // label12
            // 
            label12.AutoSize = true;
            label12.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label12.Location = new Point(6, 161);
            label12.Name = "label12";
            label12.Size = new Size(73, 14);
            label12.TabIndex = 20;
            label12.Text = "Load Current:";
            // 
            // numSetLoad_Amps
            // 
            numSetLoad_Amps.DecimalPlaces = 3;
            numSetLoad_Amps.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            numSetLoad_Amps.Location = new Point(9, 178);
            numSetLoad_Amps.Maximum = new decimal(new int[] { 5, 0, 0, 0 });
            numSetLoad_Amps.Name = "numSetLoad_Amps";
            numSetLoad_Amps.Size = new Size(67, 22);
            numSetLoad_Amps.TabIndex = 19;
            numSetLoad_Amps.Tag = "";
            numSetLoad_Amps.Value = new decimal(new int[] { 1, 0, 0, 131072 });
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label10.Location = new Point(38, 19);
            label10.Name = "label10";
            label10.Size = new Size(94, 14);
            label10.TabIndex = 18;
            label10.Text = "Uses Port Number";
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label11.Location = new Point(38, 30);
            label11.Name = "label11";
            label11.Size = new Size(95, 14);
            label11.TabIndex = 16;
            label11.Text = "Uses Watch Flags";
            // 
            // grpCalibrate
            // 
            grpCalibrate.BackColor = SystemColors.Control;
            grpCalibrate.Controls.Add(SetCalVals);
            grpCalibrate.Controls.Add(cbCalibrateUseDefault);
            grpCalibrate.Controls.Add(label42);
            grpCalibrate.Controls.Add(label20);
            grpCalibrate.Controls.Add(label13);
            grpCalibrate.Controls.Add(CmdCalibrate);
            grpCalibrate.Controls.Add(cbCalibrate_type);
            grpCalibrate.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            grpCalibrate.ForeColor = SystemColors.ControlText;
            grpCalibrate.Location = new Point(335, 239);
            grpCalibrate.Name = "grpCalibrate";
            grpCalibrate.RightToLeft = RightToLeft.No;
            grpCalibrate.Size = new Size(180, 156);
            grpCalibrate.TabIndex = 19;
            grpCalibrate.TabStop = false;
            grpCalibrate.Text = "Calibrate";
            // 
            // SetCalVals
            // 
            SetCalVals.ForeColor = SystemColors.ControlText;
            SetCalVals.Location = new Point(6, 115);
            SetCalVals.Name = "SetCalVals";
            SetCalVals.Size = new Size(164, 33);
            SetCalVals.TabIndex = 42;
            SetCalVals.Text = "SetCalVals FromFIle";
            SetCalVals.UseVisualStyleBackColor = true;
            SetCalVals.Click += new EventHandler(SetCalVals_Click);
            // 
            // cbCalibrateUseDefault
            // 
            cbCalibrateUseDefault.AutoSize = true;
            cbCalibrateUseDefault.Font = new Font("Arial", 6f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            cbCalibrateUseDefault.Location = new Point(105, 50);
            cbCalibrateUseDefault.Name = "cbCalibrateUseDefault";
            cbCalibrateUseDefault.Size = new Size(62, 14);
            cbCalibrateUseDefault.TabIndex = 43;
            cbCalibrateUseDefault.Text = "UseDefault";
            cbCalibrateUseDefault.UseVisualStyleBackColor = true;
            // 
            // label42
            // 
            label42.AutoSize = true;
            label42.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label42.Location = new Point(116, 31);
            label42.Name = "label42";
            label42.Size = new Size(54, 14);
            label42.TabIndex = 35;
            label42.Text = "Uses Key";
            // 
            // label20
            // 
            label20.AutoSize = true;
            label20.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label20.Location = new Point(6, 31);
            label20.Name = "label20";
            label20.Size = new Size(86, 14);
            label20.TabIndex = 32;
            label20.Text = "Calibration Type:";
            // 
            // label13
            // 
            label13.AutoSize = true;
            label13.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label13.Location = new Point(76, 17);
            label13.Name = "label13";
            label13.Size = new Size(94, 14);
            label13.TabIndex = 18;
            label13.Text = "Uses Port Number";
            // 
            // cbCalibrate_type
            // 
            cbCalibrate_type.FormattingEnabled = true;
            cbCalibrate_type.Items.AddRange(new object[] { "0 V", "20 V", "10 V", "1.5 A", "0.5 A", "0 A" });
            cbCalibrate_type.Location = new Point(9, 46);
            cbCalibrate_type.Name = "cbCalibrate_type";
            cbCalibrate_type.Size = new Size(90, 24);
            cbCalibrate_type.TabIndex = 13;
            cbCalibrate_type.Text = "0 V";
            // 
            // grpSetSinkCap
            // 
            grpSetSinkCap.BackColor = SystemColors.Control;
            grpSetSinkCap.Controls.Add(numSinkCap_MaxCurrent);
            grpSetSinkCap.Controls.Add(label22);
            grpSetSinkCap.Controls.Add(numSinkCap_VoltageCap);
            grpSetSinkCap.Controls.Add(label23);
            grpSetSinkCap.Controls.Add(cbSinkCap_HigherCap);
            grpSetSinkCap.Controls.Add(cbSinkCap_ObjPos);
            grpSetSinkCap.Controls.Add(label24);
            grpSetSinkCap.Controls.Add(label27);
            grpSetSinkCap.Controls.Add(cmdSetSinkCap);
            grpSetSinkCap.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            grpSetSinkCap.ForeColor = SystemColors.ControlText;
            grpSetSinkCap.Location = new Point(521, 11);
            grpSetSinkCap.Name = "grpSetSinkCap";
            grpSetSinkCap.RightToLeft = RightToLeft.No;
            grpSetSinkCap.Size = new Size(146, 258);
            grpSetSinkCap.TabIndex = 32;
            grpSetSinkCap.TabStop = false;
            grpSetSinkCap.Text = "Set Sink Capabilities";
            // 
            // numSinkCap_MaxCurrent
            // 
            numSinkCap_MaxCurrent.DecimalPlaces = 3;
            numSinkCap_MaxCurrent.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            numSinkCap_MaxCurrent.Location = new Point(9, 177);
            numSinkCap_MaxCurrent.Maximum = new decimal(new int[] { 1023, 0, 0, 131072 });
            numSinkCap_MaxCurrent.Name = "numSinkCap_MaxCurrent";
            numSinkCap_MaxCurrent.Size = new Size(120, 22);
            numSinkCap_MaxCurrent.TabIndex = 31;
            // 
            // label22
            // 
            label22.AutoSize = true;
            label22.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label22.Location = new Point(6, 162);
            label22.Name = "label22";
            label22.Size = new Size(119, 14);
            label22.TabIndex = 30;
            label22.Text = "Max Operating Current:";
            // 
            // numSinkCap_VoltageCap
            // 
            numSinkCap_VoltageCap.DecimalPlaces = 3;
            numSinkCap_VoltageCap.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
            numSinkCap_VoltageCap.Location = new Point(9, 133);
            numSinkCap_VoltageCap.Maximum = new decimal(new int[] { 5115, 0, 0, 131072 });
            numSinkCap_VoltageCap.Name = "numSinkCap_VoltageCap";
            numSinkCap_VoltageCap.Size = new Size(120, 22);
            numSinkCap_VoltageCap.TabIndex = 29;
            // 
            // label23
            // 
            label23.AutoSize = true;
            label23.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label23.Location = new Point(6, 118);
            label23.Name = "label23";
            label23.Size = new Size(95, 14);
            label23.TabIndex = 28;
            label23.Text = "Voltage Capability:";
            // 
            // cbSinkCap_HigherCap
            // 
            cbSinkCap_HigherCap.AutoSize = true;
            cbSinkCap_HigherCap.Location = new Point(9, 90);
            cbSinkCap_HigherCap.Name = "cbSinkCap_HigherCap";
            cbSinkCap_HigherCap.Size = new Size(124, 20);
            cbSinkCap_HigherCap.TabIndex = 26;
            cbSinkCap_HigherCap.Text = "Higher Capability";
            cbSinkCap_HigherCap.UseVisualStyleBackColor = true;
            // 
            // cbSinkCap_ObjPos
            // 
            cbSinkCap_ObjPos.FormattingEnabled = true;
            cbSinkCap_ObjPos.Items.AddRange(new object[] { "1", "2", "3", "4", "5", "6", "7" });
            cbSinkCap_ObjPos.Location = new Point(9, 54);
            cbSinkCap_ObjPos.Name = "cbSinkCap_ObjPos";
            cbSinkCap_ObjPos.Size = new Size(121, 24);
            cbSinkCap_ObjPos.TabIndex = 25;
            cbSinkCap_ObjPos.Text = "1";
            // 
            // label24
            // 
            label24.AutoSize = true;
            label24.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label24.Location = new Point(6, 39);
            label24.Name = "label24";
            label24.Size = new Size(81, 14);
            label24.TabIndex = 24;
            label24.Text = "Object Position:";
            // 
            // label27
            // 
            label27.AutoSize = true;
            label27.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label27.Location = new Point(36, 18);
            label27.Name = "label27";
            label27.Size = new Size(94, 14);
            label27.TabIndex = 21;
            label27.Text = "Uses Port Number";
            // 
            // cmdSetSinkCap
            // 
            cmdSetSinkCap.Location = new Point(6, 212);
            cmdSetSinkCap.Name = "cmdSetSinkCap";
            cmdSetSinkCap.Size = new Size(128, 35);
            cmdSetSinkCap.TabIndex = 17;
            cmdSetSinkCap.Text = "Set Sink Cap";
            cmdSetSinkCap.UseVisualStyleBackColor = true;
            cmdSetSinkCap.Click += new EventHandler(cmdSetSinkCap_Click);
            // 
            // grpSetTypeCConfig
            // 
            grpSetTypeCConfig.BackColor = SystemColors.Control;
            grpSetTypeCConfig.Controls.Add(cbTypeCConfig);
            grpSetTypeCConfig.Controls.Add(label28);
            grpSetTypeCConfig.Controls.Add(label29);
            grpSetTypeCConfig.Controls.Add(cmdSetTypeCConfig);
            grpSetTypeCConfig.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            grpSetTypeCConfig.ForeColor = SystemColors.ControlText;
            grpSetTypeCConfig.Location = new Point(335, 110);
            grpSetTypeCConfig.Name = "grpSetTypeCConfig";
            grpSetTypeCConfig.RightToLeft = RightToLeft.No;
            grpSetTypeCConfig.Size = new Size(180, 123);
            grpSetTypeCConfig.TabIndex = 33;
            grpSetTypeCConfig.TabStop = false;
            grpSetTypeCConfig.Text = "Set Type-C Config";
            // 
            // cbTypeCConfig
            // 
            cbTypeCConfig.FormattingEnabled = true;
            cbTypeCConfig.Items.AddRange(new object[] { "SNK", "SRC", "DRP" });
            cbTypeCConfig.Location = new Point(9, 48);
            cbTypeCConfig.Name = "cbTypeCConfig";
            cbTypeCConfig.Size = new Size(121, 24);
            cbTypeCConfig.TabIndex = 25;
            cbTypeCConfig.Text = "SNK";
            // 
            // label28
            // 
            label28.AutoSize = true;
            label28.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label28.Location = new Point(6, 33);
            label28.Name = "label28";
            label28.Size = new Size(111, 14);
            label28.TabIndex = 24;
            label28.Text = "Type-C Configuration:";
            // 
            // label29
            // 
            label29.AutoSize = true;
            label29.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label29.Location = new Point(36, 15);
            label29.Name = "label29";
            label29.Size = new Size(94, 14);
            label29.TabIndex = 21;
            label29.Text = "Uses Port Number";
            // 
            // cmdSetTypeCConfig
            // 
            cmdSetTypeCConfig.Location = new Point(6, 79);
            cmdSetTypeCConfig.Name = "cmdSetTypeCConfig";
            cmdSetTypeCConfig.Size = new Size(168, 35);
            cmdSetTypeCConfig.TabIndex = 17;
            cmdSetTypeCConfig.Text = "Set Type-C Config";
            cmdSetTypeCConfig.UseVisualStyleBackColor = true;
            cmdSetTypeCConfig.Click += new EventHandler(cmdSetTypeCConfig_Click);
            // 
            // groupBox2
            // 
            groupBox2.BackColor = SystemColors.Control;
            groupBox2.Controls.Add(label43);
            groupBox2.Controls.Add(cbMaintMode);
            groupBox2.Controls.Add(label19);
            groupBox2.Controls.Add(cmdMaintenanceMode);
            groupBox2.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            groupBox2.ForeColor = SystemColors.ControlText;
            groupBox2.Location = new Point(335, 8);
            groupBox2.Name = "groupBox2";
            groupBox2.RightToLeft = RightToLeft.No;
            groupBox2.Size = new Size(180, 96);
            groupBox2.TabIndex = 34;
            groupBox2.TabStop = false;
            groupBox2.Text = "Maintenence Mode";
            // 
            // label43
            // 
            label43.AutoSize = true;
            label43.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label43.Location = new Point(116, 21);
            label43.Name = "label43";
            label43.Size = new Size(54, 14);
            label43.TabIndex = 36;
            label43.Text = "Uses Key";
            // 
            // cbMaintMode
            // 
            cbMaintMode.FormattingEnabled = true;
            cbMaintMode.Items.AddRange(new object[] { "Exit", "Enter", "DFU" });
            cbMaintMode.Location = new Point(6, 21);
            cbMaintMode.Name = "cbMaintMode";
            cbMaintMode.Size = new Size(93, 24);
            cbMaintMode.TabIndex = 25;
            cbMaintMode.Text = "Enter";
            // 
            // label19
            // 
            label19.AutoSize = true;
            label19.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label19.Location = new Point(6, 44);
            label19.Name = "label19";
            label19.Size = new Size(0, 14);
            label19.TabIndex = 24;
            // 
            // cmdMaintenanceMode
            // 
            cmdMaintenanceMode.Location = new Point(6, 51);
            cmdMaintenanceMode.Name = "cmdMaintenanceMode";
            cmdMaintenanceMode.Size = new Size(168, 35);
            cmdMaintenanceMode.TabIndex = 17;
            cmdMaintenanceMode.Text = "Maintenence Mode";
            cmdMaintenanceMode.UseVisualStyleBackColor = true;
            cmdMaintenanceMode.Click += new EventHandler(cmdMaintenanceMode_Click);
            // 
            // groupBox3
            // 
            groupBox3.BackColor = SystemColors.Control;
            groupBox3.Controls.Add(label40);
            groupBox3.Controls.Add(numRawLoad);
            groupBox3.Controls.Add(label31);
            groupBox3.Controls.Add(label32);
            groupBox3.Controls.Add(cmdSetRawLoad);
            groupBox3.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            groupBox3.ForeColor = SystemColors.ControlText;
            groupBox3.Location = new Point(149, 471);
            groupBox3.Name = "groupBox3";
            groupBox3.RightToLeft = RightToLeft.No;
            groupBox3.Size = new Size(180, 130);
            groupBox3.TabIndex = 34;
            groupBox3.TabStop = false;
            groupBox3.Text = "Set Raw Load";
            // 
            // label40
            // 
            label40.AutoSize = true;
            label40.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label40.Location = new Point(36, 27);
            label40.Name = "label40";
            label40.Size = new Size(54, 14);
            label40.TabIndex = 33;
            label40.Text = "Uses Key";
            // 
            // numRawLoad
            // 
            numRawLoad.Location = new Point(9, 61);
            numRawLoad.Maximum = new decimal(new int[] { 4095, 0, 0, 0 });
            numRawLoad.Name = "numRawLoad";
            numRawLoad.Size = new Size(120, 22);
            numRawLoad.TabIndex = 32;
            // 
            // label31
            // 
            label31.AutoSize = true;
            label31.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label31.Location = new Point(6, 44);
            label31.Name = "label31";
            label31.Size = new Size(63, 14);
            label31.TabIndex = 24;
            label31.Text = "Raw Value:";
            // 
            // label32
            // 
            label32.AutoSize = true;
            label32.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label32.Location = new Point(36, 15);
            label32.Name = "label32";
            label32.Size = new Size(94, 14);
            label32.TabIndex = 21;
            label32.Text = "Uses Port Number";
            // 
            // cmdSetRawLoad
            // 
            cmdSetRawLoad.Location = new Point(6, 89);
            cmdSetRawLoad.Name = "cmdSetRawLoad";
            cmdSetRawLoad.Size = new Size(164, 35);
            cmdSetRawLoad.TabIndex = 17;
            cmdSetRawLoad.Text = "Set Raw Load";
            cmdSetRawLoad.UseVisualStyleBackColor = true;
            cmdSetRawLoad.Click += new EventHandler(cmdSetRawLoad_Click);
            // 
            // cmdIdentifyUnit
            // 
            cmdIdentifyUnit.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            cmdIdentifyUnit.Location = new Point(21, 164);
            cmdIdentifyUnit.Name = "cmdIdentifyUnit";
            cmdIdentifyUnit.Size = new Size(163, 36);
            cmdIdentifyUnit.TabIndex = 36;
            cmdIdentifyUnit.Text = "Identify Unit";
            cmdIdentifyUnit.UseVisualStyleBackColor = true;
            cmdIdentifyUnit.Click += new EventHandler(cmdIdentifyUnit_Click);
            // 
            // bGetInfo
            // 
            bGetInfo.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            bGetInfo.Location = new Point(21, 208);
            bGetInfo.Name = "bGetInfo";
            bGetInfo.Size = new Size(163, 36);
            bGetInfo.TabIndex = 37;
            bGetInfo.Text = "Get Info";
            bGetInfo.UseVisualStyleBackColor = true;
            bGetInfo.Click += new EventHandler(bGetInfo_Click);
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panel1.Controls.Add(cbSPT8);
            panel1.Controls.Add(bTypeCOnly);
            panel1.Controls.Add(bVIFValidate);
            panel1.Controls.Add(bVIFData);
            panel1.Controls.Add(cbSharedCapsData);
            panel1.Controls.Add(bSharedSinkCaps);
            panel1.Controls.Add(groupBox4);
            panel1.Controls.Add(groupBox14);
            panel1.Controls.Add(gbLabelPrinter);
            panel1.Controls.Add(groupBox1);
            panel1.Controls.Add(groupBox12);
            panel1.Controls.Add(groupBox11);
            panel1.Controls.Add(groupBox2);
            panel1.Controls.Add(groupBox3);
            panel1.Controls.Add(grpSetTypeCConfig);
            panel1.Controls.Add(grpCalibrate);
            panel1.Controls.Add(grpP1MeasureGround);
            panel1.Controls.Add(grpSetLoad);
            panel1.Controls.Add(grpP1LiftGround);
            panel1.Controls.Add(grpSetSinkCap);
            panel1.Location = new Point(356, 12);
            panel1.Name = "panel1";
            panel1.Size = new Size(675, 617);
            panel1.TabIndex = 39;
            // 
            // bTypeCOnly
            // 
            bTypeCOnly.Location = new Point(527, 422);
            bTypeCOnly.Name = "bTypeCOnly";
            bTypeCOnly.Size = new Size(128, 35);
            bTypeCOnly.TabIndex = 53;
            bTypeCOnly.Text = "Set Type-C Only";
            bTypeCOnly.UseVisualStyleBackColor = true;
            bTypeCOnly.Click += new EventHandler(bTypeCOnly_Click);
            // 
            // bVIFValidate
            // 
            bVIFValidate.Location = new Point(527, 381);
            bVIFValidate.Name = "bVIFValidate";
            bVIFValidate.Size = new Size(128, 35);
            bVIFValidate.TabIndex = 50;
            bVIFValidate.Text = "VIF Validate Power";
            bVIFValidate.UseVisualStyleBackColor = true;
            bVIFValidate.Click += new EventHandler(bVIFValidate_Click);
            // 
            // bVIFData
            // 
            bVIFData.Location = new Point(527, 341);
            bVIFData.Name = "bVIFData";
            bVIFData.Size = new Size(128, 35);
            bVIFData.TabIndex = 49;
            bVIFData.Text = "VIF Data Read";
            bVIFData.UseVisualStyleBackColor = true;
            bVIFData.Click += new EventHandler(bVIFData_Click);
            // 
            // cbSharedCapsData
            // 
            cbSharedCapsData.AutoSize = true;
            cbSharedCapsData.Location = new Point(527, 317);
            cbSharedCapsData.Name = "cbSharedCapsData";
            cbSharedCapsData.Size = new Size(142, 18);
            cbSharedCapsData.TabIndex = 48;
            cbSharedCapsData.Text = "Log Shared Power Data";
            cbSharedCapsData.UseVisualStyleBackColor = true;
            cbSharedCapsData.CheckedChanged += new EventHandler(cbSharedCapsData_CheckedChanged);
            // 
            // bSharedSinkCaps
            // 
            bSharedSinkCaps.Location = new Point(527, 275);
            bSharedSinkCaps.Name = "bSharedSinkCaps";
            bSharedSinkCaps.Size = new Size(128, 35);
            bSharedSinkCaps.TabIndex = 32;
            bSharedSinkCaps.Text = "Shared Sink Caps";
            bSharedSinkCaps.UseVisualStyleBackColor = true;
            bSharedSinkCaps.Click += new EventHandler(bSharedSinkCaps_Click);
            // 
            // groupBox4
            // 
            groupBox4.Controls.Add(bPrebufferSamples);
            groupBox4.Controls.Add(nNumPrebufferSamples);
            groupBox4.Controls.Add(label4);
            groupBox4.Location = new Point(335, 400);
            groupBox4.Name = "groupBox4";
            groupBox4.Size = new Size(180, 63);
            groupBox4.TabIndex = 47;
            groupBox4.TabStop = false;
            groupBox4.Text = "# Prebuffer Samples";
            // 
            // bPrebufferSamples
            // 
            bPrebufferSamples.Location = new Point(98, 31);
            bPrebufferSamples.Name = "bPrebufferSamples";
            bPrebufferSamples.Size = new Size(75, 23);
            bPrebufferSamples.TabIndex = 48;
            bPrebufferSamples.Text = "Set";
            bPrebufferSamples.UseVisualStyleBackColor = true;
            bPrebufferSamples.Click += new EventHandler(bPrebufferSamples_Click);
            // 
            // nNumPrebufferSamples
            // 
            nNumPrebufferSamples.Location = new Point(6, 33);
            nNumPrebufferSamples.Maximum = new decimal(new int[] { 7900, 0, 0, 0 });
            nNumPrebufferSamples.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            nNumPrebufferSamples.Name = "nNumPrebufferSamples";
            nNumPrebufferSamples.Size = new Size(86, 20);
            nNumPrebufferSamples.TabIndex = 44;
            nNumPrebufferSamples.ThousandsSeparator = true;
            nNumPrebufferSamples.Value = new decimal(new int[] { 500, 0, 0, 0 });
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label4.Location = new Point(6, 16);
            label4.Name = "label4";
            label4.Size = new Size(134, 14);
            label4.TabIndex = 47;
            label4.Text = "Uses QuadraMAX Number";
            // 
            // groupBox14
            // 
            groupBox14.Controls.Add(bAdcSelectDefault);
            groupBox14.Controls.Add(bAdcSelect3);
            groupBox14.Controls.Add(bAdcSelect2);
            groupBox14.Controls.Add(bAdcSelect1);
            groupBox14.Location = new Point(5, 441);
            groupBox14.Name = "groupBox14";
            groupBox14.Size = new Size(138, 75);
            groupBox14.TabIndex = 45;
            groupBox14.TabStop = false;
            groupBox14.Text = "Current ADC Select";
            // 
            // bAdcSelectDefault
            // 
            bAdcSelectDefault.Location = new Point(6, 15);
            bAdcSelectDefault.Name = "bAdcSelectDefault";
            bAdcSelectDefault.Size = new Size(50, 23);
            bAdcSelectDefault.TabIndex = 3;
            bAdcSelectDefault.Text = "Default";
            bAdcSelectDefault.UseVisualStyleBackColor = true;
            bAdcSelectDefault.Click += new EventHandler(bAdcSelectDefault_Click);
            // 
            // bAdcSelect3
            // 
            bAdcSelect3.Location = new Point(62, 15);
            bAdcSelect3.Name = "bAdcSelect3";
            bAdcSelect3.Size = new Size(70, 23);
            bAdcSelect3.TabIndex = 2;
            bAdcSelect3.Text = "3 (Watch)";
            bAdcSelect3.UseVisualStyleBackColor = true;
            bAdcSelect3.Click += new EventHandler(bAdcSelect3_Click);
            // 
            // bAdcSelect2
            // 
            bAdcSelect2.Location = new Point(73, 44);
            bAdcSelect2.Name = "bAdcSelect2";
            bAdcSelect2.Size = new Size(59, 23);
            bAdcSelect2.TabIndex = 1;
            bAdcSelect2.Text = "2";
            bAdcSelect2.UseVisualStyleBackColor = true;
            bAdcSelect2.Click += new EventHandler(bAdcSelect2_Click);
            // 
            // bAdcSelect1
            // 
            bAdcSelect1.Location = new Point(6, 44);
            bAdcSelect1.Name = "bAdcSelect1";
            bAdcSelect1.Size = new Size(61, 23);
            bAdcSelect1.TabIndex = 0;
            bAdcSelect1.Text = "1";
            bAdcSelect1.UseVisualStyleBackColor = true;
            bAdcSelect1.Click += new EventHandler(bAdcSelect1_Click);
            // 
            // gbLabelPrinter
            // 
            gbLabelPrinter.Controls.Add(label60);
            gbLabelPrinter.Controls.Add(bPrintLabel);
            gbLabelPrinter.Controls.Add(tbPrintLabel2);
            gbLabelPrinter.Controls.Add(tbPrintLabel1);
            gbLabelPrinter.Location = new Point(335, 468);
            gbLabelPrinter.Name = "gbLabelPrinter";
            gbLabelPrinter.Size = new Size(180, 142);
            gbLabelPrinter.TabIndex = 44;
            gbLabelPrinter.TabStop = false;
            gbLabelPrinter.Text = "Label Printer";
            // 
            // label60
            // 
            label60.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label60.Location = new Point(5, 97);
            label60.Name = "label60";
            label60.Size = new Size(169, 48);
            label60.TabIndex = 46;
            label60.Text = "Required \"Manufacture\" build selection and connected Brother PTouch printer";
            // 
            // bPrintLabel
            // 
            bPrintLabel.Location = new Point(55, 70);
            bPrintLabel.Name = "bPrintLabel";
            bPrintLabel.Size = new Size(75, 23);
            bPrintLabel.TabIndex = 45;
            bPrintLabel.Text = "Print Label";
            bPrintLabel.UseVisualStyleBackColor = true;
            bPrintLabel.Click += new EventHandler(bPrintLabel_Click);
            // 
            // tbPrintLabel2
            // 
            tbPrintLabel2.Location = new Point(6, 44);
            tbPrintLabel2.Name = "tbPrintLabel2";
            tbPrintLabel2.Size = new Size(164, 20);
            tbPrintLabel2.TabIndex = 44;
            // 
            // tbPrintLabel1
            // 
            tbPrintLabel1.Location = new Point(6, 18);
            tbPrintLabel1.Name = "tbPrintLabel1";
            tbPrintLabel1.Size = new Size(164, 20);
            tbPrintLabel1.TabIndex = 43;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(tbCableTestLoad);
            groupBox1.Controls.Add(bSetCableTestLoad);
            groupBox1.Controls.Add(label56);
            groupBox1.Controls.Add(label55);
            groupBox1.Location = new Point(5, 8);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(138, 78);
            groupBox1.TabIndex = 41;
            groupBox1.TabStop = false;
            groupBox1.Text = "Force Cable Test Load";
            // 
            // tbCableTestLoad
            // 
            tbCableTestLoad.Location = new Point(16, 52);
            tbCableTestLoad.MaxLength = 3;
            tbCableTestLoad.Name = "tbCableTestLoad";
            tbCableTestLoad.Size = new Size(69, 20);
            tbCableTestLoad.TabIndex = 43;
            tbCableTestLoad.KeyPress += new KeyPressEventHandler(tbCableTestLoad_KeyPress);
            // 
            // bSetCableTestLoad
            // 
            bSetCableTestLoad.Location = new Point(91, 51);
            bSetCableTestLoad.Name = "bSetCableTestLoad";
            bSetCableTestLoad.Size = new Size(41, 23);
            bSetCableTestLoad.TabIndex = 21;
            bSetCableTestLoad.Text = "Set";
            bSetCableTestLoad.UseVisualStyleBackColor = true;
            bSetCableTestLoad.Click += new EventHandler(bSetCableTestLoad_Click);
            // 
            // label56
            // 
            label56.AutoSize = true;
            label56.Font = new Font("Arial", 8.25f, FontStyle.Italic, GraphicsUnit.Point, (byte)0);
            label56.Location = new Point(11, 34);
            label56.Name = "label56";
            label56.Size = new Size(121, 14);
            label56.TabIndex = 20;
            label56.Text = "10mA incr; 0 for default";
            // 
            // label55
            // 
            label55.AutoSize = true;
            label55.Font = new Font("Arial", 8.25f, FontStyle.Italic, GraphicsUnit.Point, (byte)0);
            label55.Location = new Point(13, 16);
            label55.Name = "label55";
            label55.Size = new Size(115, 14);
            label55.TabIndex = 19;
            label55.Text = "Set load for cable test";
            // 
            // groupBox12
            // 
            groupBox12.BackColor = SystemColors.Control;
            groupBox12.Controls.Add(label57);
            groupBox12.Controls.Add(bConnectManualCableTest);
            groupBox12.Controls.Add(label58);
            groupBox12.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            groupBox12.ForeColor = SystemColors.ControlText;
            groupBox12.Location = new Point(5, 92);
            groupBox12.Name = "groupBox12";
            groupBox12.RightToLeft = RightToLeft.No;
            groupBox12.Size = new Size(138, 90);
            groupBox12.TabIndex = 40;
            groupBox12.TabStop = false;
            groupBox12.Text = "Cable Test Setup";
            // 
            // label57
            // 
            label57.AutoSize = true;
            label57.Font = new Font("Arial", 8.25f, FontStyle.Italic, GraphicsUnit.Point, (byte)0);
            label57.Location = new Point(16, 15);
            label57.Name = "label57";
            label57.Size = new Size(120, 14);
            label57.TabIndex = 18;
            label57.Text = "For Manual Cable Test";
            // 
            // bConnectManualCableTest
            // 
            bConnectManualCableTest.Location = new Point(9, 46);
            bConnectManualCableTest.Name = "bConnectManualCableTest";
            bConnectManualCableTest.Size = new Size(123, 35);
            bConnectManualCableTest.TabIndex = 18;
            bConnectManualCableTest.Text = "Connect Cbl Test";
            bConnectManualCableTest.UseVisualStyleBackColor = true;
            bConnectManualCableTest.Click += new EventHandler(bConnectManualCableTest_Click);
            // 
            // label58
            // 
            label58.AutoSize = true;
            label58.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label58.Location = new Point(26, 29);
            label58.Name = "label58";
            label58.Size = new Size(90, 14);
            label58.TabIndex = 16;
            label58.Text = "Connect P1<->P4";
            // 
            // groupBox11
            // 
            groupBox11.Controls.Add(bFanSetMin);
            groupBox11.Controls.Add(bFanSetMax);
            groupBox11.Controls.Add(bFanToggleManual);
            groupBox11.Location = new Point(5, 522);
            groupBox11.Name = "groupBox11";
            groupBox11.Size = new Size(138, 84);
            groupBox11.TabIndex = 39;
            groupBox11.TabStop = false;
            groupBox11.Text = "Debug Fan";
            // 
            // bFanSetMin
            // 
            bFanSetMin.Font = new Font("Arial", 9.75f);
            bFanSetMin.Location = new Point(6, 50);
            bFanSetMin.Name = "bFanSetMin";
            bFanSetMin.Size = new Size(46, 29);
            bFanSetMin.TabIndex = 71;
            bFanSetMin.Text = "Min";
            bFanSetMin.UseVisualStyleBackColor = true;
            bFanSetMin.Click += new EventHandler(bFanSetMin_Click);
            // 
            // bFanSetMax
            // 
            bFanSetMax.Font = new Font("Arial", 9.75f);
            bFanSetMax.Location = new Point(58, 50);
            bFanSetMax.Name = "bFanSetMax";
            bFanSetMax.Size = new Size(67, 29);
            bFanSetMax.TabIndex = 70;
            bFanSetMax.Text = "Max";
            bFanSetMax.UseVisualStyleBackColor = true;
            bFanSetMax.Click += new EventHandler(bFanSetMax_Click);
            // 
            // bFanToggleManual
            // 
            bFanToggleManual.Font = new Font("Arial", 9.75f);
            bFanToggleManual.Location = new Point(16, 15);
            bFanToggleManual.Name = "bFanToggleManual";
            bFanToggleManual.Size = new Size(101, 29);
            bFanToggleManual.TabIndex = 69;
            bFanToggleManual.Text = "ToggleManual";
            bFanToggleManual.UseVisualStyleBackColor = true;
            bFanToggleManual.Click += new EventHandler(bFanToggleManual_Click);
            // 
            // groupBox13
            // 
            groupBox13.Controls.Add(cbSuppressFWAutoUpdate);
            groupBox13.Location = new Point(190, 205);
            groupBox13.Name = "groupBox13";
            groupBox13.Size = new Size(159, 44);
            groupBox13.TabIndex = 42;
            groupBox13.TabStop = false;
            groupBox13.Text = "Firmware Auto Update";
            // 
            // cbSuppressFWAutoUpdate
            // 
            cbSuppressFWAutoUpdate.AutoSize = true;
            cbSuppressFWAutoUpdate.Checked = Properties.Settings.Default.SuppressFirmwareAutoUpdate;
            cbSuppressFWAutoUpdate.DataBindings.Add(new Binding("Checked", Properties.Settings.Default, "SuppressFirmwareAutoUpdate", true, DataSourceUpdateMode.OnPropertyChanged));
            cbSuppressFWAutoUpdate.Location = new Point(10, 19);
            cbSuppressFWAutoUpdate.Name = "cbSuppressFWAutoUpdate";
            cbSuppressFWAutoUpdate.Size = new Size(154, 18);
            cbSuppressFWAutoUpdate.TabIndex = 0;
            cbSuppressFWAutoUpdate.Text = "Suppress FW Auto Update";
            cbSuppressFWAutoUpdate.UseVisualStyleBackColor = true;
            // 
            // cbLogger
            // 
            cbLogger.AutoSize = true;
            cbLogger.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            cbLogger.Location = new Point(199, 187);
            cbLogger.Name = "cbLogger";
            cbLogger.Size = new Size(95, 20);
            cbLogger.TabIndex = 40;
            cbLogger.Text = "Log Results";
            cbLogger.UseVisualStyleBackColor = true;
            cbLogger.CheckedChanged += new EventHandler(cbLogger_CheckedChanged);
            // 
            // groupBox8
            // 
            groupBox8.BackColor = SystemColors.Control;
            groupBox8.Controls.Add(cbQuadraMAX);
            groupBox8.Font = new Font("Arial", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            groupBox8.ForeColor = SystemColors.ControlText;
            groupBox8.Location = new Point(21, 12);
            groupBox8.Name = "groupBox8";
            groupBox8.RightToLeft = RightToLeft.No;
            groupBox8.Size = new Size(163, 57);
            groupBox8.TabIndex = 36;
            groupBox8.TabStop = false;
            groupBox8.Text = " Select QuadraMAX";
            // 
            // cbQuadraMAX
            // 
            cbQuadraMAX.FormattingEnabled = true;
            cbQuadraMAX.Location = new Point(6, 24);
            cbQuadraMAX.Name = "cbQuadraMAX";
            cbQuadraMAX.Size = new Size(147, 24);
            cbQuadraMAX.TabIndex = 13;
            // 
            // generalMessageIndex
            // 
            generalMessageIndex.Location = new Point(58, 22);
            generalMessageIndex.MaxLength = 3;
            generalMessageIndex.Name = "generalMessageIndex";
            generalMessageIndex.Size = new Size(45, 20);
            generalMessageIndex.TabIndex = 42;
            // 
            // generalMessageParam
            // 
            generalMessageParam.Location = new Point(168, 22);
            generalMessageParam.MaxLength = 18;
            generalMessageParam.Name = "generalMessageParam";
            generalMessageParam.Size = new Size(75, 20);
            generalMessageParam.TabIndex = 43;
            // 
            // label35
            // 
            label35.AutoSize = true;
            label35.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label35.Location = new Point(6, 25);
            label35.Name = "label35";
            label35.Size = new Size(46, 14);
            label35.TabIndex = 44;
            label35.Text = "fn Index";
            // 
            // label44
            // 
            label44.AutoSize = true;
            label44.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label44.Location = new Point(112, 25);
            label44.Name = "label44";
            label44.Size = new Size(50, 14);
            label44.TabIndex = 45;
            label44.Text = "fn Param";
            // 
            // groupBox9
            // 
            groupBox9.Controls.Add(groupBox10);
            groupBox9.Controls.Add(bSendGeneralMessage);
            groupBox9.Controls.Add(label35);
            groupBox9.Controls.Add(label44);
            groupBox9.Controls.Add(generalMessageIndex);
            groupBox9.Controls.Add(generalMessageParam);
            groupBox9.Location = new Point(12, 250);
            groupBox9.Name = "groupBox9";
            groupBox9.Size = new Size(337, 139);
            groupBox9.TabIndex = 46;
            groupBox9.TabStop = false;
            groupBox9.Text = "Send General Message";
            // 
            // groupBox10
            // 
            groupBox10.Controls.Add(tbDataRate);
            groupBox10.Controls.Add(label49);
            groupBox10.Controls.Add(label48);
            groupBox10.Controls.Add(label45);
            groupBox10.Controls.Add(tbTotalStages);
            groupBox10.Controls.Add(tbBmRequest);
            groupBox10.Controls.Add(label46);
            groupBox10.Controls.Add(tbPortNumber);
            groupBox10.Controls.Add(tbCurrentStage);
            groupBox10.Controls.Add(label47);
            groupBox10.Location = new Point(6, 48);
            groupBox10.Name = "groupBox10";
            groupBox10.Size = new Size(325, 85);
            groupBox10.TabIndex = 55;
            groupBox10.TabStop = false;
            groupBox10.Text = "Trigger Watch Data Params:";
            // 
            // tbDataRate
            // 
            tbDataRate.Location = new Point(124, 65);
            tbDataRate.MaxLength = 3;
            tbDataRate.Name = "tbDataRate";
            tbDataRate.Size = new Size(83, 20);
            tbDataRate.TabIndex = 56;
            // 
            // label49
            // 
            label49.AutoSize = true;
            label49.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label49.Location = new Point(68, 68);
            label49.Name = "label49";
            label49.Size = new Size(54, 14);
            label49.TabIndex = 55;
            label49.Text = "Data Rate";
            // 
            // label48
            // 
            label48.AutoSize = true;
            label48.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label48.Location = new Point(156, 40);
            label48.Name = "label48";
            label48.Size = new Size(66, 14);
            label48.TabIndex = 54;
            label48.Text = "Total Stages";
            // 
            // label45
            // 
            label45.AutoSize = true;
            label45.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label45.Location = new Point(16, 18);
            label45.Name = "label45";
            label45.Size = new Size(62, 14);
            label45.TabIndex = 48;
            label45.Text = "BmRequest";
            // 
            // tbTotalStages
            // 
            tbTotalStages.Location = new Point(228, 37);
            tbTotalStages.MaxLength = 3;
            tbTotalStages.Name = "tbTotalStages";
            tbTotalStages.Size = new Size(45, 20);
            tbTotalStages.TabIndex = 53;
            // 
            // tbBmRequest
            // 
            tbBmRequest.Location = new Point(84, 15);
            tbBmRequest.MaxLength = 3;
            tbBmRequest.Name = "tbBmRequest";
            tbBmRequest.Size = new Size(45, 20);
            tbBmRequest.TabIndex = 47;
            // 
            // label46
            // 
            label46.AutoSize = true;
            label46.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label46.Location = new Point(156, 18);
            label46.Name = "label46";
            label46.Size = new Size(66, 14);
            label46.TabIndex = 50;
            label46.Text = "Port Number";
            // 
            // tbPortNumber
            // 
            tbPortNumber.Location = new Point(228, 15);
            tbPortNumber.MaxLength = 3;
            tbPortNumber.Name = "tbPortNumber";
            tbPortNumber.Size = new Size(45, 20);
            tbPortNumber.TabIndex = 49;
            // 
            // tbCurrentStage
            // 
            tbCurrentStage.Location = new Point(84, 37);
            tbCurrentStage.MaxLength = 3;
            tbCurrentStage.Name = "tbCurrentStage";
            tbCurrentStage.Size = new Size(45, 20);
            tbCurrentStage.TabIndex = 51;
            // 
            // label47
            // 
            label47.AutoSize = true;
            label47.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label47.Location = new Point(4, 39);
            label47.Name = "label47";
            label47.Size = new Size(74, 14);
            label47.TabIndex = 52;
            label47.Text = "Current Stage";
            // 
            // bSendGeneralMessage
            // 
            bSendGeneralMessage.Font = new Font("Arial", 9.75f);
            bSendGeneralMessage.Location = new Point(252, 21);
            bSendGeneralMessage.Name = "bSendGeneralMessage";
            bSendGeneralMessage.Size = new Size(75, 23);
            bSendGeneralMessage.TabIndex = 46;
            bSendGeneralMessage.Text = "Send";
            bSendGeneralMessage.UseVisualStyleBackColor = true;
            bSendGeneralMessage.Click += new EventHandler(bSendGeneralMessage_Click);
            // 
            // groupBox6
            // 
            groupBox6.Controls.Add(label54);
            groupBox6.Controls.Add(bZeroSlewIncr);
            groupBox6.Controls.Add(bDoSlewIncrement);
            groupBox6.Controls.Add(tbSlewIncrement);
            groupBox6.Controls.Add(label53);
            groupBox6.Controls.Add(cbSlewLoopTest);
            groupBox6.Controls.Add(tbSlewChangeWaitTime);
            groupBox6.Controls.Add(label52);
            groupBox6.Controls.Add(bSlewSetSlewLimiter);
            groupBox6.Controls.Add(cbSlewAutoTest);
            groupBox6.Controls.Add(label51);
            groupBox6.Controls.Add(tbSlewSetting);
            groupBox6.Controls.Add(tbSlewEndLoad);
            groupBox6.Controls.Add(hSlewScrub);
            groupBox6.Controls.Add(bSlewTest);
            groupBox6.Controls.Add(label50);
            groupBox6.Controls.Add(label36);
            groupBox6.Controls.Add(tbSlewStartLoad);
            groupBox6.Location = new Point(12, 392);
            groupBox6.Name = "groupBox6";
            groupBox6.Size = new Size(337, 141);
            groupBox6.TabIndex = 47;
            groupBox6.TabStop = false;
            groupBox6.Text = "Inrush Slew Test";
            // 
            // label54
            // 
            label54.AutoSize = true;
            label54.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label54.Location = new Point(6, 45);
            label54.Name = "label54";
            label54.Size = new Size(92, 14);
            label54.TabIndex = 69;
            label54.Text = "Slew Incrementer";
            // 
            // bZeroSlewIncr
            // 
            bZeroSlewIncr.Font = new Font("Arial", 9.75f);
            bZeroSlewIncr.Location = new Point(98, 40);
            bZeroSlewIncr.Name = "bZeroSlewIncr";
            bZeroSlewIncr.Size = new Size(43, 23);
            bZeroSlewIncr.TabIndex = 68;
            bZeroSlewIncr.Text = "zero";
            bZeroSlewIncr.UseVisualStyleBackColor = true;
            bZeroSlewIncr.Click += new EventHandler(bZeroSlewIncr_Click);
            // 
            // bDoSlewIncrement
            // 
            bDoSlewIncrement.Font = new Font("Arial", 9.75f);
            bDoSlewIncrement.Location = new Point(206, 40);
            bDoSlewIncrement.Name = "bDoSlewIncrement";
            bDoSlewIncrement.Size = new Size(32, 23);
            bDoSlewIncrement.TabIndex = 67;
            bDoSlewIncrement.Text = "+";
            bDoSlewIncrement.UseVisualStyleBackColor = true;
            bDoSlewIncrement.Click += new EventHandler(bDoSlewIncrement_Click);
            // 
            // tbSlewIncrement
            // 
            tbSlewIncrement.Location = new Point(147, 42);
            tbSlewIncrement.MaxLength = 5;
            tbSlewIncrement.Name = "tbSlewIncrement";
            tbSlewIncrement.Size = new Size(53, 20);
            tbSlewIncrement.TabIndex = 66;
            tbSlewIncrement.Text = "0.125";
            // 
            // label53
            // 
            label53.AutoSize = true;
            label53.Location = new Point(3, 11);
            label53.Name = "label53";
            label53.Size = new Size(207, 28);
            label53.TabIndex = 65;
            label53.Text = "To use debug slew, Send GM (11, 4) first.\r\nRequires QM and Port selections.";
            // 
            // cbSlewLoopTest
            // 
            cbSlewLoopTest.AutoSize = true;
            cbSlewLoopTest.Location = new Point(251, 46);
            cbSlewLoopTest.Name = "cbSlewLoopTest";
            cbSlewLoopTest.Size = new Size(73, 18);
            cbSlewLoopTest.TabIndex = 64;
            cbSlewLoopTest.Text = "Loop Test";
            cbSlewLoopTest.UseVisualStyleBackColor = true;
            // 
            // tbSlewChangeWaitTime
            // 
            tbSlewChangeWaitTime.Location = new Point(70, 92);
            tbSlewChangeWaitTime.MaxLength = 5;
            tbSlewChangeWaitTime.Name = "tbSlewChangeWaitTime";
            tbSlewChangeWaitTime.Size = new Size(43, 20);
            tbSlewChangeWaitTime.TabIndex = 63;
            tbSlewChangeWaitTime.Text = "1000";
            // 
            // label52
            // 
            label52.AutoSize = true;
            label52.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label52.Location = new Point(7, 94);
            label52.Name = "label52";
            label52.Size = new Size(53, 14);
            label52.TabIndex = 62;
            label52.Text = "Wait Time";
            // 
            // bSlewSetSlewLimiter
            // 
            bSlewSetSlewLimiter.Font = new Font("Arial", 9.75f);
            bSlewSetSlewLimiter.Location = new Point(223, 93);
            bSlewSetSlewLimiter.Name = "bSlewSetSlewLimiter";
            bSlewSetSlewLimiter.Size = new Size(112, 22);
            bSlewSetSlewLimiter.TabIndex = 61;
            bSlewSetSlewLimiter.Text = "Set Slew Limiter";
            bSlewSetSlewLimiter.UseVisualStyleBackColor = true;
            bSlewSetSlewLimiter.Click += new EventHandler(bSlewSetSlewLimiter_Click);
            // 
            // cbSlewAutoTest
            // 
            cbSlewAutoTest.AutoSize = true;
            cbSlewAutoTest.Location = new Point(119, 96);
            cbSlewAutoTest.Name = "cbSlewAutoTest";
            cbSlewAutoTest.Size = new Size(101, 18);
            cbSlewAutoTest.TabIndex = 60;
            cbSlewAutoTest.Text = "Auto-Test Slew";
            cbSlewAutoTest.UseVisualStyleBackColor = true;
            // 
            // label51
            // 
            label51.AutoSize = true;
            label51.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label51.Location = new Point(220, 123);
            label51.Name = "label51";
            label51.Size = new Size(66, 14);
            label51.TabIndex = 59;
            label51.Text = "Slew Limiter";
            // 
            // tbSlewSetting
            // 
            tbSlewSetting.Location = new Point(292, 120);
            tbSlewSetting.MaxLength = 3;
            tbSlewSetting.Name = "tbSlewSetting";
            tbSlewSetting.ReadOnly = true;
            tbSlewSetting.Size = new Size(39, 20);
            tbSlewSetting.TabIndex = 58;
            // 
            // tbSlewEndLoad
            // 
            tbSlewEndLoad.Location = new Point(187, 66);
            tbSlewEndLoad.MaxLength = 5;
            tbSlewEndLoad.Name = "tbSlewEndLoad";
            tbSlewEndLoad.Size = new Size(53, 20);
            tbSlewEndLoad.TabIndex = 55;
            tbSlewEndLoad.Text = "1.25";
            // 
            // hSlewScrub
            // 
            hSlewScrub.Location = new Point(13, 120);
            hSlewScrub.Maximum = 255;
            hSlewScrub.Name = "hSlewScrub";
            hSlewScrub.Size = new Size(204, 18);
            hSlewScrub.TabIndex = 56;
            hSlewScrub.Scroll += new ScrollEventHandler(hSlewScrub_Scroll);
            // 
            // bSlewTest
            // 
            bSlewTest.Font = new Font("Arial", 9.75f);
            bSlewTest.Location = new Point(251, 66);
            bSlewTest.Name = "bSlewTest";
            bSlewTest.Size = new Size(75, 23);
            bSlewTest.TabIndex = 57;
            bSlewTest.Text = "Test Slew";
            bSlewTest.UseVisualStyleBackColor = true;
            bSlewTest.Click += new EventHandler(bSlewTest_Click);
            // 
            // label50
            // 
            label50.AutoSize = true;
            label50.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label50.Location = new Point(129, 69);
            label50.Name = "label50";
            label50.Size = new Size(52, 14);
            label50.TabIndex = 53;
            label50.Text = "End Load";
            // 
            // label36
            // 
            label36.AutoSize = true;
            label36.Font = new Font("Arial", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            label36.Location = new Point(7, 71);
            label36.Name = "label36";
            label36.Size = new Size(57, 14);
            label36.TabIndex = 51;
            label36.Text = "Start Load";
            // 
            // tbSlewStartLoad
            // 
            tbSlewStartLoad.Location = new Point(70, 66);
            tbSlewStartLoad.MaxLength = 5;
            tbSlewStartLoad.Name = "tbSlewStartLoad";
            tbSlewStartLoad.Size = new Size(53, 20);
            tbSlewStartLoad.TabIndex = 50;
            tbSlewStartLoad.Text = "0.05";
            // 
            // cbSPT8
            // 
            cbSPT8.AutoSize = true;
            cbSPT8.Location = new Point(527, 463);
            cbSPT8.Name = "cbSPT8";
            cbSPT8.Size = new Size(88, 18);
            cbSPT8.TabIndex = 54;
            cbSPT8.Text = "Show SPT.8 ";
            cbSPT8.UseVisualStyleBackColor = true;
            cbSPT8.CheckedChanged += new EventHandler(cbSPT8_CheckedChanged);
            // 
            // DebugForm
            // 
            AutoScroll = true;
            ClientSize = new Size(1043, 639);
            Controls.Add(groupBox6);
            Controls.Add(groupBox9);
            Controls.Add(groupBox13);
            Controls.Add(groupBox8);
            Controls.Add(cbLogger);
            Controls.Add(cbShowBulk);
            Controls.Add(bGetInfo);
            Controls.Add(cmdIdentifyUnit);
            Controls.Add(CmdInitializeDevice);
            Controls.Add(grpCommon);
            Controls.Add(CmdFindDevice);
            Controls.Add(LstResults);
            Controls.Add(panel1);
            DataBindings.Add(new Binding("Location", Properties.Settings.Default, "DebugWindowLocation", true, DataSourceUpdateMode.OnPropertyChanged));
            Font = new Font("Arial", 8.0f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            Location = Properties.Settings.Default.DebugWindowLocation;
            Name = "DebugForm";
            StartPosition = FormStartPosition.Manual;
            Text = "Debug - Dev Only";
            grpP1LiftGround.ResumeLayout(false);
            grpP1LiftGround.PerformLayout();
            grpCommon.ResumeLayout(false);
            grpCommon.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numKey).EndInit();
            grpP1MeasureGround.ResumeLayout(false);
            grpP1MeasureGround.PerformLayout();
            grpSetLoad.ResumeLayout(false);
            grpSetLoad.PerformLayout();
            gbSetLoad_Transition.ResumeLayout(false);
            gbSetLoad_Transition.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_LowTrigger).EndInit();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_HighTrigger).EndInit();
            gbSetLoadRadioButtons.ResumeLayout(false);
            gbSetLoadRadioButtons.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_Amps2).EndInit();
            ((System.ComponentModel.ISupportInitialize)numSetLoad_Amps).EndInit();
            grpCalibrate.ResumeLayout(false);
            grpCalibrate.PerformLayout();
            grpSetSinkCap.ResumeLayout(false);
            grpSetSinkCap.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numSinkCap_MaxCurrent).EndInit();
            ((System.ComponentModel.ISupportInitialize)numSinkCap_VoltageCap).EndInit();
            grpSetTypeCConfig.ResumeLayout(false);
            grpSetTypeCConfig.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numRawLoad).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            groupBox4.ResumeLayout(false);
            groupBox4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)nNumPrebufferSamples).EndInit();
            groupBox14.ResumeLayout(false);
            gbLabelPrinter.ResumeLayout(false);
            gbLabelPrinter.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            groupBox12.ResumeLayout(false);
            groupBox12.PerformLayout();
            groupBox11.ResumeLayout(false);
            groupBox13.ResumeLayout(false);
            groupBox13.PerformLayout();
            groupBox8.ResumeLayout(false);
            groupBox9.ResumeLayout(false);
            groupBox9.PerformLayout();
            groupBox10.ResumeLayout(false);
            groupBox10.PerformLayout();
            groupBox6.ResumeLayout(false);
            groupBox6.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private void hSlewScrub_Scroll(object sender, ScrollEventArgs e)
        {
            tbSlewSetting.Text = hSlewScrub.Value.ToString();
            
            if (e.Type == ScrollEventType.EndScroll)
            {
                if(cbSlewAutoTest.Checked)
                {
                    bSlewSetSlewLimiter_Click(null, null);
                    if(!cbSlewLoopTest.Checked)
                        bSlewTest_Click(null,null);
                }
            }
        }

        private async void bSlewSetSlewLimiter_Click(object sender, EventArgs e)
        {

            int selectedQM = -1;
            ushort? qmIndex = null;
            ushort qmPort = 0;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetInrushSlewLimiter, (ushort)hSlewScrub.Value);                
            }

        }

        //for updates and modifications from outside
        private void SetSlewLimiter(int value)
        {
            hSlewScrub.Value = value;
            tbSlewSetting.Text = hSlewScrub.Value.ToString();
            bSlewSetSlewLimiter_Click(null, null);
        }

        private async void bSlewTest_Click(object sender, EventArgs e)
        {
            cbSlewLoopTest.Checked = true;
            double startLoad, endLoad;
            int waitTime;
            if (CheckPortNum("Slew Test"))
            {
                //true when loop test is enabled || manually test is enabled, while the boxes hold numbers
                while (cbSlewLoopTest.Checked && double.TryParse(tbSlewStartLoad.Text, out startLoad) &&
                    int.TryParse(tbSlewChangeWaitTime.Text, out waitTime) && double.TryParse(tbSlewEndLoad.Text, out endLoad))
                {
                    await QMController.SetLoad(
                        (ushort)cbPortNum.SelectedIndex, 
                        false, 
                        (ushort)(startLoad*100), 
                        0, 
                        0, 
                        false,
                        QuadraMAX.SetLoadModes.CC, 
                        0, 
                        0);

                    

                    await Task.Delay(waitTime);
                    await QMController.SetLoad(
                        (ushort)cbPortNum.SelectedIndex, 
                        false, 
                        (ushort)(endLoad*100), 
                        0, 
                        0,
                        false, 
                        QuadraMAX.SetLoadModes.CC, 
                        0, 
                        0);
                }

            }
        }

        private void bZeroSlewIncr_Click(object sender, EventArgs e)
        {
            double increment;
            if (!double.TryParse(tbSlewIncrement.Text, out increment))
                return;
            SetSlewLimiter(0);
            tbSlewStartLoad.Text = "0";
            tbSlewEndLoad.Text = increment.ToString();
        }

        private void bDoSlewIncrement_Click(object sender, EventArgs e)
        {
            double startLoad, endLoad, increment;
            if (!(double.TryParse(tbSlewStartLoad.Text, out startLoad) && double.TryParse(tbSlewEndLoad.Text, out endLoad) && double.TryParse(tbSlewIncrement.Text, out increment)))
                return;
            SetSlewLimiter(0);
            double newStart = startLoad + increment;
            double newEnd = endLoad + increment;

            tbSlewStartLoad.Text = newStart.ToString();
            tbSlewEndLoad.Text = newEnd.ToString();
        }


        #region Fields and Constructor       

        private object ListBoxLock = new object();

        public DebugForm()
        {
            InitializeComponent();
            numKey.Enabled = false;

            Load += DebugForm_Load;
            FormClosing += DebugForm_Closing;
        }


        #endregion

        #region Public Methods

        public string typeForm()
        { 
            return "DebugForm";        
        }


        #endregion

        #region Private Methods - Form Actions

        private void DebugForm_Closing(object sender, FormClosingEventArgs e)
        {
            bool reset = false;
            
            reset = true;
            
            Properties.Settings.Default.DebugWindowLocation = reset ? new Point(0, 0) : this.Location;
            Properties.Settings.Default.Save();
        }

        public delegate void MarshalToForm(string action, string textToAdd);
        public void Marshal(string action, string textToDisplay)
        {
            try
            {
                var args = new object[2] { action, textToDisplay };
                MarshalToForm marshalForm = AccessForm;
                if (!this.IsDisposed && !this.Disposing)
                    this.BeginInvoke(marshalForm, args);
            }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                DisplayException(this.Name, e);
                throw;
            }
        }

        public void AccessForm(string action, string formText)
        {
            try
            {
                switch (action)
                {
                    case "AddItemToListBox":
                        AddItemToListBox(formText);
                        break;
                    case "ScrollToBottomOfListBox":
                        ScrollToBottomOfListBox();
                        break;
                    case "AddBulkDataToListBox":
                        if (cbShowBulk.Checked) AddItemToListBox(formText);
                        break;
                }
            }
            catch (Exception failed)
            {
                DisplayException(this.Name, failed);
                throw;
            }
        }

        public  void DisplayException(string Name, Exception e)
        {
            QDView.DisplayException(Name, e);
        }

        public void AddItemToListBox(string result)
        {
            try
            {

                if (cbLogger.Checked)
                    Logger.LogResult(result, false);

                var testLines = result.Split('\n');

                this.SuspendLayout();

                foreach (var testLine in testLines)

                {

                    lock (ListBoxLock)

                    {

                        LstResults.Items.Add(testLine);
                    }

                };

                this.ResumeLayout();

                ScrollToBottomOfListBox();
            }
            catch (Exception e)
            {
                DisplayException(this.Name, e);
                throw;

            }

        }

        public void ScrollToBottomOfListBox()
        {
            try
            {
                LstResults.SelectedIndex = LstResults.Items.Count - 1;
                if (LstResults.Items.Count > 1500)
                {
                    this.SuspendLayout();
                    lock (ListBoxLock)
                    {
                        for (int i = 0; i <= 400; i++)
                        {
                            LstResults.Items.RemoveAt(0);
                        }
                    }
                    this.ResumeLayout();
                }
            }
            catch (Exception e)
            {

                DisplayException(this.Name, e);
                throw;

            }
        }
        #endregion

        #region Private Methods - Button Methods

        private void DebugForm_Load(object sender, EventArgs e)
        {

            ushort qmIndex = 0;

            var theQm = QMController.GetQuadraMAX(qmIndex);
           

            cbQuadraMAX.Items.Add("");

            while (theQm != null)
            {
                cbPortNum.Items.AddRange(new[] { "Port " + (4 * theQm.QMIndex + 1), "Port " + (4 * theQm.QMIndex + 2), "Port " + (4 * theQm.QMIndex + 3), "Port " + (4 * theQm.QMIndex + 4) });
                cbQuadraMAX.Items.Add(theQm.QMIndex);

                theQm = QMController.GetQuadraMAX(++qmIndex);
            }

            if (QuadDraw.Properties.Settings.Default.AppMode.ToLower().Contains("debug"))
            {
                cbSPT8.Enabled = false;
                cbSPT8.Checked = true;
            }
        }

        private void cmdFindDevice_Click(object sender, EventArgs e)
        {
            Task.Run(() => { QMController.FindAllQuadraMAX(true, false); });
        }
        
        private bool CheckPortNum(string command)
        {
            if (this.cbPortNum.SelectedIndex < 1)
            {
                var text = command;
                AddItemToListBox(text);
                text = " requires a Port Number as input.\n";
                AddItemToListBox(text);
                ScrollToBottomOfListBox();
                return false;
            }
            else
                return true;
        }

        private bool GetWatchEnabled()
        {
            return this.cbWatch.Checked;
        }

        private async void cmdMaintenanceMode_Click(object sender, EventArgs e)
        {
            byte state = (byte)this.cbMaintMode.SelectedIndex;
            byte key = (numKey.Enabled) ? (byte)numKey.Value : (byte)0b0101;
            await QMController.MaintenanceMode(0, state, key);
        }

        private async void cmdIdentifyUnit_Click(object sender, EventArgs e)
        {
            await QMController.IdentifyUnit(0);
        }

        private async void CmdToggleP1GroundIsolation(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                port1GroundIsolated = !port1GroundIsolated;
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, (ushort)(port1GroundIsolated ? 1 : 0));
            }
        }

        private static bool port1GroundMeasuring = false;
        private async void CmdToggleP1GroundMeasure(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                port1GroundMeasuring = !port1GroundMeasuring;
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundMeasurement, (ushort)(port1GroundMeasuring ? 1 : 0));
            }
        }

        private async void cmdSetRawLoad_Click(object sender, EventArgs e)
        {
            ushort portNum = (ushort)cbPortNum.SelectedIndex;
            ushort load = (ushort)numRawLoad.Value;
            byte key = (numKey.Enabled) ? (byte)numKey.Value : (byte)0b1001;
            if (CheckPortNum("SetRawLoad(portNum, raw load, key)"))
            {
                await QMController.SetRawLoad(portNum, load, key);
            }
        }

        private async void CmdSetLoad_Click(object sender, EventArgs e)
        {
            bool watchEnabled = GetWatchEnabled();

            ushort portNum = (ushort)cbPortNum.SelectedIndex;
            ushort amps1 = (ushort)(numSetLoad_Amps.Value * 100);
            ushort amps2 = (ushort)(numSetLoad_Amps2.Value * 100);
            byte peakTime = (byte)cbPeakTime.SelectedIndex;
            var setLoadMode = QuadraMAX.SetLoadModes.CC;

            //determine which radio button is selected
            foreach (var control in this.gbSetLoadRadioButtons.Controls)
            {
                if (control is RadioButton)
                {
                    var radio = control as RadioButton;
                    if (radio.Checked)
                    {
                        switch (radio.Name)
                        {
                            case "rbSetLoadCR":
                                setLoadMode = QuadraMAX.SetLoadModes.CR;
                                break;
                            case "rbSetLoadCRInc":
                                setLoadMode = QuadraMAX.SetLoadModes.CrAdjustIncrement;
                                break;
                            case "rbSetLoadCRDec":
                                setLoadMode = QuadraMAX.SetLoadModes.CrAdjustDecrement;
                                break;
                            case "rbSetLoadNormal":
                            default:
                                setLoadMode = QuadraMAX.SetLoadModes.CC;
                                break;
                        }
                    }
                }
            }

            if (CheckPortNum("SetLoad(portNum,resistance,watchflags)"))
            {
                if (cbSetLoad_WaitTrans.Checked && cbSetLoad_UseCustomTrans.Checked)
                {
                    await QMController.SetLoad(
                        portNum, 
                        watchEnabled, 
                        amps1, 
                        amps2, 
                        peakTime, 
                        cbSetLoad_WaitTrans.Checked, 
                        setLoadMode,
                        (ushort)numSetLoad_LowTrigger.Value,
                        (ushort)numSetLoad_HighTrigger.Value);
                }
                else
                    await QMController.SetLoad(
                        portNum,
                        watchEnabled,
                        amps1,
                        amps2,
                        peakTime,
                        cbSetLoad_WaitTrans.Checked,
                        setLoadMode,
                        0,
                        0);
            }
        }

        private async void CmdCalibrate_Click(object sender, EventArgs e)
        {
            ushort portNum = (ushort)cbPortNum.SelectedIndex;
            ushort type = (ushort)cbCalibrate_type.SelectedIndex;
            byte key = (numKey.Enabled) ? (byte)numKey.Value : (byte)QMController.MessageKeys.CableCal;
            bool useDefault = cbCalibrateUseDefault.Checked;

            if (CheckPortNum("Calibrate(portNum,type)"))
            {
                await QMController.Calibrate(portNum, type, key, useDefault);
            }
        }

        private async void CmdInitialize_Click(object sender, EventArgs e)
        {
            await QMController.Initialize(null);
        }

        private async void cmdSetSinkCap_Click(object sender, EventArgs e)
        {
            ushort portNum = (ushort)cbPortNum.SelectedIndex;
            ushort objPos = (ushort)(cbSinkCap_ObjPos.SelectedIndex + 1);
            bool higherCap = cbSinkCap_HigherCap.Checked;
            float voltageCap = (float)numSinkCap_VoltageCap.Value;
            float maxCurrent = (float)numSinkCap_MaxCurrent.Value;

            if (CheckPortNum("SetSinkCap(portNum, objPos, capObj)"))
            {
                await QMController.SetSinkCap(portNum, objPos, higherCap, voltageCap, maxCurrent);
            }
        }

        private async void cmdSetTypeCConfig_Click(object sender, EventArgs e)
        {
            ushort portNum = (ushort)cbPortNum.SelectedIndex;
            ushort config = (ushort)cbTypeCConfig.SelectedIndex;

            if (CheckPortNum("SetTypeCConfig(portNum, config)"))
            {
                await QMController.SetTypeCConfig(portNum, config);
            }
        }
        private async void bGetInfo_Click(object sender, EventArgs e)
        {
            await QMController.GetInfo(0, true);
        }

        private void cbWatch_CheckedChanged(object sender, EventArgs e)
        {
            if (cbWatch.Checked)
            {
                Logger.CreateDebugLog("");
                QMController.DebugLogRunning = true;
            }
            else
            {
                Logger.CloseDebugLog();
                QMController.DebugLogRunning = false;
            }
        }

        private void cbKeyCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (cbKeyCheck.Checked)
                numKey.Enabled = true;
            else
                numKey.Enabled = false;
        }

        private void cbLogger_CheckedChanged(object sender, EventArgs e)
        {
            if (cbLogger.Checked)
            {
                Logger.CreateDebugLog("");
            }
            else
            {
                Logger.CloseDebugLog();
            }
        }

        private async void SetCalVals_Click(object sender, EventArgs e)
        {
            await QMController.SetCalValues(0, 0b1101);
        }

        private async void bSendGeneralMessage_Click(object sender, EventArgs e)
        {
            int index = 0;
            int param = 0;
            byte[] triggerWatchDataParams = null;

            string tempParam = generalMessageParam.Text;

            //if text involves a binary number 0b
            if (tempParam.StartsWith("0b"))
            {
                //remove the 0b 
                if (tempParam.Length >= 3)
                {
                    tempParam = tempParam.Substring(2);
                    //try to parse the text as a binary number
                    try
                    {
                        tempParam = Convert.ToInt32(tempParam, 2).ToString();
                    }
                    catch (Exception)
                    {
                        // not a binary number: the text as typed, which the check below refuses
                        tempParam = generalMessageParam.Text;
                    }
                }
            }

            //if we can parse the index a param, send the message
            if (int.TryParse(generalMessageIndex.Text, out index) && int.TryParse(tempParam, out param))
            {
                int selectedQM = -1;
                ushort? qmIndex = null;

                if(cbQuadraMAX.SelectedItem != null)
                {
                    if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                        qmIndex = (ushort)selectedQM;
                }

                

                if (index == (int)QuadraMAX.GeneralMessages.SetupTrigger)
                {
                    // Every trigger watch data box must hold a number, or nothing is sent.
                    if (!(int.TryParse(tbBmRequest.Text, out _) && int.TryParse(tbPortNumber.Text, out _) && int.TryParse(tbCurrentStage.Text, out _) &&
                        int.TryParse(tbTotalStages.Text, out _) && int.TryParse(tbDataRate.Text, out _)))
                    {
                        QDView.DisplayResults("invalid trigger watch data params for general message.", false, false, false);
                        return;
                    }
                    triggerWatchDataParams = new byte[8];

                    triggerWatchDataParams[0] = (byte)int.Parse(tbBmRequest.Text);
                    triggerWatchDataParams[1] = (byte)int.Parse(tbPortNumber.Text);
                    triggerWatchDataParams[2] = (byte)(int.Parse(tbCurrentStage.Text) & 0b11111111);
                    triggerWatchDataParams[3] = (byte)(int.Parse(tbCurrentStage.Text) >> 8);
                    triggerWatchDataParams[4] = (byte)(int.Parse(tbTotalStages.Text) & 0b11111111);
                    triggerWatchDataParams[5] = (byte)(int.Parse(tbTotalStages.Text) >> 8);
                    triggerWatchDataParams[6] = (byte)(int.Parse(tbDataRate.Text) & 0b11111111);
                    triggerWatchDataParams[7] = (byte)(int.Parse(tbDataRate.Text) >> 8);
                }

                await QMController.SendGeneralMessage(qmIndex, (ushort)index, (ushort)param, triggerWatchDataParams );
            }
            else
            {
                //invalid index and param.
                QDView.DisplayResults("invalid index or param for general message.", false, false, false);
            }
        }

        private static bool fanManualOn = false;
        private async void bFanToggleManual_Click(object sender, EventArgs e)
        {
            int index = (int)QuadraMAX.GeneralMessages.EnableManualFanSpeed;
            fanManualOn = !fanManualOn;
            int param = fanManualOn ? 1 : 0;
            int selectedQM = -1;
            ushort? qmIndex = null;
            byte[] triggerWatchDataParams = null;

            

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }



            await QMController.SendGeneralMessage(qmIndex, (ushort)index, (ushort)param, triggerWatchDataParams);

            if (fanManualOn)
            {
                bFanToggleManual.BackColor = Color.Red;
            }
            else
            {
                bFanToggleManual.BackColor = Color.Green;
            }
        }

        private async void bFanSetMax_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;
            ushort qmPort = 0;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetManualFanSpeed, 63);
            }
        }

        private async void bFanSetMin_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;
            ushort qmPort = 0;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetManualFanSpeed, 0);
            }
        }

        private async void bConnectManualCableTest_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SetPortConnect(1,1,false,0);
                await QMController.SetPortConnect(4,1,false,0);
                await QMController.SetTypeCConfig(4, 1);
                await QMController.MirrorSourceCapabilities(1, false);
                port1GroundIsolated = true;
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundIsolation, 1);
            }
        }

        private async void bSetCableTestLoad_Click(object sender, EventArgs e)
        {
            ushort load = 0;
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }


            if (qmIndex != null && ushort.TryParse(tbCableTestLoad.Text, out load))
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetCableIRDropTestLoad, load);
            }
        }

        private async void bAutoGndRead_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundMeasurement, 1);
                await QMController.GetPortStatus(1, false, false, false);
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.EnablePort1GroundMeasurement, 0);

            }
        }

        private void tbCableTestLoad_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(e.KeyChar == (char)Keys.Enter && e.KeyChar != (char)Keys.Clear)
                bSetCableTestLoad.PerformClick();
        }

        private void bPrintLabel_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Error: Build must be manufacturing build to print labels");
        }

        private async void bAdcSelectDefault_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetCurrentADC, 0);
                QMController.GetQuadraMAX((ushort)qmIndex).CalValues.CurrentReadADCIndex = 0;
            }

        }

        private async void bAdcSelect3_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetCurrentADC, 3);
                QMController.GetQuadraMAX((ushort)qmIndex).CalValues.CurrentReadADCIndex = 3;
            }
        }

        private async void bAdcSelect1_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetCurrentADC, 1);
                QMController.GetQuadraMAX((ushort)qmIndex).CalValues.CurrentReadADCIndex = 1;
            }
        }

        private async void bAdcSelect2_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.SetCurrentADC, 2);
                QMController.GetQuadraMAX((ushort)qmIndex).CalValues.CurrentReadADCIndex = 2;
            }
        }

        private void cbSetLoad_WaitTrans_CheckedChanged(object sender, EventArgs e)
        {
            if (cbSetLoad_WaitTrans.Checked)
            {
                this.cbSetLoad_UseCustomTrans.Enabled = true;
            }
            else
            {
                this.cbSetLoad_UseCustomTrans.Enabled = false;
                this.cbSetLoad_UseCustomTrans.Checked = false;
            }
        }

        private void cbSetLoad_UseCustomTrans_CheckedChanged(object sender, EventArgs e)
        {
            if (cbSetLoad_UseCustomTrans.Checked)
            {
                this.numSetLoad_HighTrigger.Enabled = true;
                this.numSetLoad_LowTrigger.Enabled = true;
            }
            else
            {
                this.numSetLoad_HighTrigger.Enabled = false;
                this.numSetLoad_LowTrigger.Enabled = false;
            }
        }

        private void bPrebufferSamples_Click(object sender, EventArgs e)
        {
            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null)
            {
                QMController.GetQuadraMAX((ushort)qmIndex).NumPrebufferSamples = (ushort)nNumPrebufferSamples.Value;
            }
        }

        private async void bSharedSinkCaps_Click(object sender, EventArgs e)
        {
            if (CheckPortNum("SetSinkCap(portNum, objPos, capObj)"))
            {
                //5V @ 1.5A
                await QMController.SetSinkCap(1, 1, false, 5.0f, 1.5f);

                //9V @ 0.83A
                await QMController.SetSinkCap(1, 2, false, 9.0f, 0.83f);
                await QMController.SetTypeCConfig(1, 0);

                //5V @ 3A
                await QMController.SetSinkCap(2, 1, true, 5.0f, 3.0f);
                //9V @ 3A
                await QMController.SetSinkCap(2, 2, true, 9.0f, 3.0f);
                //12V @ 3A
                await QMController.SetSinkCap(2, 3, true, 12.0f, 3.0f);
                //15V @ 3A
                await QMController.SetSinkCap(2, 4, false, 15.0f, 3.0f);
                //20V @ 3A
                await QMController.SetSinkCap(2, 5, false, 20.0f, 3.0f);
                await QMController.SetTypeCConfig(2, 0);

                //5V @ 3A
                await QMController.SetSinkCap(4, 1, true, 5.0f, 3.0f);
                //9V @ 3A
                await QMController.SetSinkCap(4, 2, false, 9.0f, 3.0f);
                await QMController.SetTypeCConfig(4, 0);

                //5V @ 3A
                await QMController.SetSinkCap(3, 1, true, 5.0f, 3.0f);
                //9V @ 3A
                await QMController.SetSinkCap(3, 2, true, 9.0f, 3.0f);
                //12V @ 3A
                await QMController.SetSinkCap(3, 3, true, 12.0f, 3.0f);
                //15V @ 3A
                await QMController.SetSinkCap(3, 4, true, 15.0f, 3.0f);
                //20V @ 3A
                await QMController.SetSinkCap(3, 5, true, 20.0f, 3.0f);
                await QMController.SetTypeCConfig(3, 0);
            }
        }

        private void cbSharedCapsData_CheckedChanged(object sender, EventArgs e)
        {
            if (cbSharedCapsData.Checked)
                QMController.PowerTracker.Start();
            else
                QMController.PowerTracker.Stop();
        }

        private void bVIFData_Click(object sender, EventArgs e)
        {
            bool success = QMController.VIF.Read();

            if (success)
            {
                foreach (var vifPort in QMController.VIF.Ports.Values)
                {
                    QDView.DisplayResults(vifPort.ToString(), false, false, false);
                }
            }
            else
                QDView.DisplayResults("VIF read failed!", false, false, false);
        }

        private void bVIFValidate_Click(object sender, EventArgs e)
        {
            bool success = QMController.VIF.ValidatePower();

            if (QMController.VIF.Loaded)
                QDView.DisplayResults("VIF Loaded", false, false, false);

            if (success)
                QDView.DisplayResults("VIF Power Validated Correct!", false, false, false);
            else
                QDView.DisplayResults("Please Update VIF parameters and DUT to meet power requirements", false, false, false);

        }

        private async void bTypeCOnly_Click(object sender, EventArgs e)
        {
            ushort portNum = (ushort)cbPortNum.SelectedIndex;
            ushort setting = 0;

            if (bTypeCOnly.Text.Contains("Only"))
            {
                bTypeCOnly.Text = "Set PD Supported";
                setting = 1;
            }
            else
            {
                bTypeCOnly.Text = "Set Type-C Only";
                setting = 0;
            }

            int selectedQM = -1;
            ushort? qmIndex = null;

            if (cbQuadraMAX.SelectedItem != null)
            {
                if (int.TryParse(cbQuadraMAX.SelectedItem.ToString(), out selectedQM))
                    qmIndex = (ushort)selectedQM;
            }

            if (qmIndex != null && CheckPortNum("Set Type-C Only / PD Supported"))
            {

                ushort _params = (ushort)((portNum - 1) & 0b0000011);
                _params += (ushort)(setting << 2);

                await QMController.SendGeneralMessage(qmIndex, (ushort)QuadraMAX.GeneralMessages.TogglePDSupported, _params);                
            }
            else
                bTypeCOnly.Text = setting == 1 ? "Set Type-C Only" : "Set PD Supported";    // nothing sent: the button keeps its state
        }

        private void cbSPT8_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.ShowSPT8 = cbSPT8.Checked;
            if (QDView.FrmTestControl != null)
            {                
                QDView.FrmTestControl.RefreshSPT8Visible();
            }
        }


        #endregion

        internal Button CmdFindDevice;
        public ListBox LstResults;

        private Button CmdToggleGndLift;
        private Button CmdToggleGndRead;
        private Button CmdSetLoad;
        private Button CmdCalibrate;
        private Button CmdInitializeDevice;
        private CheckBox cbWatch;
        private ComboBox cbPortNum;
        public GroupBox grpP1LiftGround;
        private Label label2;
        public GroupBox grpCommon;
        private Label label5;
        public GroupBox grpP1MeasureGround;
        private Label label8;
        private Label label9;
        public GroupBox grpSetLoad;
        private Label label12;
        private NumericUpDown numSetLoad_Amps;
        private Label label10;
        private Label label11;
        public GroupBox grpCalibrate;
        private Label label13;
        private ComboBox cbCalibrate_type;
        public GroupBox grpSetSinkCap;
        private NumericUpDown numSinkCap_MaxCurrent;
        private Label label22;
        private NumericUpDown numSinkCap_VoltageCap;
        private Label label23;
        private CheckBox cbSinkCap_HigherCap;
        private ComboBox cbSinkCap_ObjPos;
        private Label label24;
        private Label label27;
        private Button cmdSetSinkCap;
        public GroupBox grpSetTypeCConfig;
        private ComboBox cbTypeCConfig;
        private Label label28;
        private Label label29;
        private Button cmdSetTypeCConfig;
        private ComboBox cbPeakTime;
        private Label label26;
        private Label label25;
        private NumericUpDown numSetLoad_Amps2;
        private Label label30;
        private CheckBox cbShowBulk;
        public GroupBox groupBox2;
        private ComboBox cbMaintMode;
        private Label label19;
        private Button cmdMaintenanceMode;
        public GroupBox groupBox3;
        private NumericUpDown numRawLoad;
        private Label label31;
        private Label label32;
        private Button cmdSetRawLoad;
        private Button cmdIdentifyUnit;
        private Label label42;
        private Label label43;
        private Label label40;
        private Label label39;
        private NumericUpDown numKey;
        private CheckBox cbKeyCheck;
        private Button bGetInfo;
        private Panel panel1;
        private CheckBox cbLogger;
        public GroupBox groupBox8;
        private ComboBox cbQuadraMAX;
        private Button SetCalVals;
        public CheckBox cbCalibrateUseDefault;
        private TextBox generalMessageIndex;
        private TextBox generalMessageParam;
        private Label label35;
        private Label label44;
        private GroupBox groupBox9;
        private Button bSendGeneralMessage;
        private GroupBox groupBox10;
        private Label label48;
        private Label label45;
        private TextBox tbTotalStages;
        private TextBox tbBmRequest;
        private Label label46;
        private TextBox tbPortNumber;
        private TextBox tbCurrentStage;
        private Label label47;
        private TextBox tbDataRate;
        private Label label49;
        private GroupBox groupBox6;
        private Label label36;
        private TextBox tbSlewStartLoad;
        private TextBox tbSlewEndLoad;
        private HScrollBar hSlewScrub;
        private Button bSlewTest;
        private Label label50;
        private CheckBox cbSlewAutoTest;
        private Label label51;
        private TextBox tbSlewSetting;
        private Button bSlewSetSlewLimiter;
        private TextBox tbSlewChangeWaitTime;
        private Label label52;
        private Label label53;
        private CheckBox cbSlewLoopTest;
        private Button bDoSlewIncrement;
        private TextBox tbSlewIncrement;
        private Label label54;
        private Button bZeroSlewIncr;
        private GroupBox groupBox11;
        private Button bFanSetMin;
        private Button bFanSetMax;
        private Button bFanToggleManual;
        public GroupBox groupBox12;
        private Label label57;
        private Button bConnectManualCableTest;
        private Label label58;
        private GroupBox groupBox1;
        private TextBox tbCableTestLoad;
        private Button bSetCableTestLoad;
        private Label label56;
        private Label label55;
        private Button bAutoGndRead;
        private Label label59;
        private GroupBox groupBox13;
        private CheckBox cbSuppressFWAutoUpdate;
        private GroupBox gbLabelPrinter;
        private Label label60;
        private Button bPrintLabel;
        private TextBox tbPrintLabel2;
        private TextBox tbPrintLabel1;
        private GroupBox groupBox14;
        private Button bAdcSelectDefault;
        private Button bAdcSelect3;
        private Button bAdcSelect2;
        private Button bAdcSelect1;
        private CheckBox cbSetLoad_WaitTrans;
        private RadioButton rbSetLoadCRDec;
        private RadioButton rbSetLoadCRInc;
        private RadioButton rbSetLoadCR;
        private RadioButton rbSetLoadNormal;
        private GroupBox gbSetLoadRadioButtons;
        private GroupBox gbSetLoad_Transition;
        private NumericUpDown numSetLoad_LowTrigger;
        private NumericUpDown numSetLoad_HighTrigger;
        private CheckBox cbSetLoad_UseCustomTrans;
        private Label label3;
        private Label label1;
        private GroupBox groupBox4;
        private Button bPrebufferSamples;
        private NumericUpDown nNumPrebufferSamples;
        private Label label4;
        private Button bSharedSinkCaps;
        private CheckBox cbSharedCapsData;
        private Button bVIFData;
        private Button bVIFValidate;
        private Button bTypeCOnly;
        private CheckBox cbSPT8;
        private Label label20;

        private static bool port1GroundIsolated = false; //implemented this way for now. may need to have logic for multiple Pd's connected in the future.
    }
}
