/*
 * Keeps a list of QuadraMAX ports up to date from a 250 ms timer and from actions sent by other
 * code. Each tick starts any instrument whose serial number it has not yet seen, then empties the
 * live-data queue into the list. Rows are keyed by a global port number (four ports per
 * instrument) and tagged with the instrument's serial number. Other code reaches the window
 * through AccessForm, which picks its work by an action string and marshals calls that arrive off
 * the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuadDraw
{
    /// <summary>
    /// The main window: one row per QuadraMAX port with its live voltage and current and its mark
    /// when a test takes it under test, the last error message, and the menus that open every other
    /// window. QDView finds the instruments on Load and shuts them down when it closes; this window
    /// initializes each one it sees, which starts its live data, and then checks its firmware.
    /// </summary>
    public class TestForm : Form, PDForm
    {
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileMenu;
        private ToolStripMenuItem viewMenu;
        private ToolStripMenuItem toolsMenu;
        private ToolStripMenuItem calibrateMenu;
        private ListView lvPorts;
        private Label lErrorCode;
        private Label lWatchData;
        private Timer tAutoData;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Serial numbers already handed to StartQuadraMAX; RemoveQM takes a serial out again, so
        /// that instrument is started afresh if it reappears.
        /// </summary>
        private HashSet<string> startedQMs = new HashSet<string>();

        public TestForm()
        {
            InitializeComponent();
            Load += TestForm_Load;
        }

        protected override void Dispose(bool disposing)
        {
            // components owns tAutoData, so disposing the form also disposes the timer.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list view is added before the bottom labels and the menu, so it is docked last and
        /// fills only the space they leave.
        /// </summary>
        private void InitializeComponent()
        {
            menuStrip1 = new MenuStrip();
            fileMenu = new ToolStripMenuItem("&File");
            viewMenu = new ToolStripMenuItem("&View");
            toolsMenu = new ToolStripMenuItem("&Tools");
            calibrateMenu = new ToolStripMenuItem("&Calibrate QuadraMAX");
            lvPorts = new ListView();
            lErrorCode = new Label();
            lWatchData = new Label();
            components = new System.ComponentModel.Container();
            tAutoData = new Timer(components);
            SuspendLayout();
            // 
            // menuStrip1
            // 
            fileMenu.DropDownItems.Add("E&xit", null, (s, e) => Close());
            viewMenu.DropDownItems.Add("&Results", null, (s, e) => ShowWindow(QDView.FrmResults));
            viewMenu.DropDownItems.Add("&Test Control", null, (s, e) => ShowWindow(QDView.FrmTestControl));
            viewMenu.DropDownItems.Add("QuadDraw &Reins", null, (s, e) => ShowWindow(QDView.FrmReins ?? (QDView.FrmReins = new QuadDrawReins())));
            viewMenu.DropDownItems.Add("&Debug", null, (s, e) => ShowWindow(QDView.FrmDebug ?? (QDView.FrmDebug = new DebugForm())));
            toolsMenu.DropDownItems.Add("&Settings", null, (s, e) => ShowWindow(QDView.FrmSettings ?? (QDView.FrmSettings = new Settings())));
            toolsMenu.DropDownItems.Add(calibrateMenu);
            calibrateMenu.DropDownItems.Add("No QuadraMAX found").Enabled = false;
            calibrateMenu.DropDownOpening += calibrateMenu_DropDownOpening;
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileMenu, viewMenu, toolsMenu });
            menuStrip1.Name = "menuStrip1";
            // 
            // lvPorts
            // 
            lvPorts.Columns.Add("QuadraMAX", 110);
            lvPorts.Columns.Add("Port", 50);
            lvPorts.Columns.Add("Voltage (V)", 90);
            lvPorts.Columns.Add("Current (A)", 90);
            lvPorts.Columns.Add("Under Test", 100);
            lvPorts.Dock = DockStyle.Fill;
            lvPorts.FullRowSelect = true;
            lvPorts.Name = "lvPorts";
            lvPorts.View = View.Details;
            // 
            // lErrorCode
            // 
            lErrorCode.Dock = DockStyle.Bottom;
            lErrorCode.ForeColor = Color.Red;
            lErrorCode.Height = 48;
            lErrorCode.Name = "lErrorCode";
            // 
            // lWatchData
            // 
            lWatchData.Dock = DockStyle.Bottom;
            lWatchData.Height = 20;
            lWatchData.Name = "lWatchData";
            // 
            // tAutoData
            // 
            tAutoData.Interval = 250;
            tAutoData.Tick += tAutoData_Tick;
            // 
            // TestForm
            // 
            ClientSize = new Size(640, 360);
            Controls.Add(lvPorts);
            Controls.Add(lWatchData);
            Controls.Add(lErrorCode);
            Controls.Add(menuStrip1);
            MainMenuStrip = menuStrip1;
            Name = "TestForm";
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);
            Text = "QuadDraw";
            ResumeLayout(false);
            PerformLayout();
        }

        public string typeForm()
        {
            return "TestForm";
        }

        private void TestForm_Load(object sender, EventArgs e)
        {
            // This handler runs before QDView's, whose search for instruments prints to the results
            // window, so that window must have its handle first.
            QDView.FrmResults.Show();
            tAutoData.Start();
        }

        private void ShowWindow(Form form)
        {
            form.Show();
            form.BringToFront();
        }

        /// <summary>
        /// The submenu is rebuilt each time it opens, so it lists the instruments present at that
        /// moment; if there are none, the disabled placeholder comes back.
        /// </summary>
        private void calibrateMenu_DropDownOpening(object sender, EventArgs e)
        {
            calibrateMenu.DropDownItems.Clear();
            foreach (var qm in QMController.AllQMs().OrderBy(q => q.QMIndex))
            {
                // Each pass of foreach has its own qm, so each item opens the wizard for its own
                // instrument.
                calibrateMenu.DropDownItems.Add("QuadraMAX " + qm.QMIndex + " (" + qm.SerialNumber + ")", null, (s, a) => new CalibrationWizard(qm).Show());
            }
            if (calibrateMenu.DropDownItems.Count == 0)
                calibrateMenu.DropDownItems.Add("No QuadraMAX found").Enabled = false;
        }

        private void tAutoData_Tick(object sender, EventArgs e)
        {
            // ToList takes a snapshot, because startedQMs changes inside the loop and the Where
            // reads it lazily. The serial is added before the start so that a later tick does not
            // start the same unit again while StartQuadraMAX is still awaiting.
            foreach (var qm in QMController.AllQMs().Where(q => !startedQMs.Contains(q.SerialNumber)).ToList())
            {
                startedQMs.Add(qm.SerialNumber);
                StartQuadraMAX(qm);
            }
            // About 30 groups a second arrive, so one a tick would fall further and further behind:
            // every waiting group is taken and shown, latest last.
            for (var point = QMController.GetAutoPoint(); point != null; point = QMController.GetAutoPoint())
                ShowAutoPoint(point);
        }

        /// <summary>
        /// Initializes a newly found QuadraMAX (its live data then reaches DisplayAutoData), reads
        /// its info and, unless suppressed, offers a firmware update where its firmware differs
        /// from the stored versions. The check asks through Invoke, so it runs off this thread.
        /// </summary>
        private async void StartQuadraMAX(QuadraMAX qm)
        {
            try
            {
                // Initialize runs before GetInfo; errors from either are shown, and the firmware
                // check is then skipped.
                await QMController.Initialize(qm.QMIndex);
                await QMController.GetInfo(qm.QMIndex, false);
                if (!Settings.Default.SuppressFirmwareAutoUpdate)
                    await Task.Run(() => QMController.CheckForFirmwareUpdates());
            }
            catch (Exception ex)
            {
                QDView.DisplayException(this.Name, ex);
            }
        }

        /// <summary>
        /// Hands the action and text to FormMarshal, with AccessForm as the target.
        /// </summary>
        public void Marshal(string action, string textToDisplay)
        {
            FormMarshal.Marshal(this, AccessForm, action, textToDisplay);
        }

        /// <summary>
        /// Test code calls this from any thread; off the window's thread it is marshalled.
        /// </summary>
        public void AccessForm(string action, string formText)
        {
            if (InvokeRequired)
            {
                // Off the window's thread, nothing is done here; the work is passed on through
                // Marshal.
                Marshal(action, formText);
                return;
            }
            try
            {
                switch (action)
                {
                    case "DisplayWatchData":
                        lWatchData.Text = "Watch data #" + QMController.DataNum;
                        break;
                    case "DisplayAutoData":
                        // formText holds the instrument index as digits; text that does not parse
                        // throws, and the catch below shows and rethrows it.
                        var qm = QMController.GetQuadraMAX(ushort.Parse(formText));
                        if (qm != null) AddPortRows(qm);
                        // Takes one point from the same queue the timer empties, so that point is
                        // not shown again on a tick.
                        ShowAutoPoint(QMController.GetAutoPoint());
                        break;
                    case "DisplayErrorCode":
                        lErrorCode.Text = formText;
                        break;
                    case "RemoveQM":
                        // Rows are matched by their serial-number Tag; the snapshot is needed
                        // because Items cannot be changed while it is enumerated.
                        foreach (var row in lvPorts.Items.Cast<ListViewItem>().Where(x => (string)x.Tag == formText).ToList())
                            lvPorts.Items.Remove(row);
                        startedQMs.Remove(formText);
                        break;
                    case "ClearPortsUnderTest":
                        foreach (ListViewItem row in lvPorts.Items)
                            row.SubItems[4].Text = "";
                        break;
                    case "MarkPortUnderTest":
                        MarkPort(formText, "PD");
                        break;
                    case "MarkPortUnderTestTypeCOnly":
                        MarkPort(formText, "Type-C only");
                        break;
                }
            }
            catch (Exception failed)
            {
                QDView.DisplayException(this.Name, failed);
                throw;
            }
        }

        private void AddPortRows(QuadraMAX qm)
        {
            for (int local = 1; local <= 4; local++)
            {
                // The global port is QMIndex * 4 + local: QMIndex 1 with local port 2 gives row
                // "6". ShowAutoPoint looks rows up with the same formula.
                string port = (qm.QMIndex * 4 + local).ToString();
                // Rows are found by Name, so a second call for the same instrument adds nothing.
                if (!lvPorts.Items.ContainsKey(port))
                    lvPorts.Items.Add(new ListViewItem(new[] { qm.SerialNumber, port, "", "", "" }) { Name = port, Tag = qm.SerialNumber });
            }
        }

        private void MarkPort(string port, string mark)
        {
            if (!lvPorts.Items.ContainsKey(port))
            {
                ushort localPort;
                // A port number that maps to no instrument is not marked.
                var qm = QMController.GetQMPortNum(int.Parse(port), out localPort);
                if (qm == null) return;
                AddPortRows(qm);
            }
            lvPorts.Items[port].SubItems[4].Text = mark;
        }

        /// <summary>
        /// Shows one reading of each QuadraMAX in the point: slots 1-4 are its ports' voltages,
        /// 5-8 their currents.
        /// </summary>
        private void ShowAutoPoint(QMController.AutoPoints point)
        {
            // GetAutoPoint gives null once the queue is empty.
            if (point == null) return;
            foreach (var qmPoint in point.points)
            {
                for (ushort local = 1; local <= 4; local++)
                {
                    var row = lvPorts.Items[(qmPoint.Key * 4 + local).ToString()];
                    // Rows for instruments not yet added are skipped rather than created here.
                    if (row == null) continue;
                    // Two decimals: 5.004 becomes "5.00".
                    row.SubItems[2].Text = qmPoint.Value[local].ToString("0.00");
                    row.SubItems[3].Text = qmPoint.Value[(ushort)(local + 4)].ToString("0.00");
                }
            }
        }
    }
}
