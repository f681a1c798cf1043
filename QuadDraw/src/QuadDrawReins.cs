/*
 * Builds the manual-control window for the QuadraMAX units that QMController knows about. On Load
 * it lists them by QMIndex. The start button reads the port, PDO position and currents from the
 * numeric boxes and passes them to QMController.RequestPowerLoopTask. The stop button and closing
 * the window both call StopRequestPowerLoop. Other code reaches the form through Marshal, which
 * hands the action to FormMarshal with AccessForm as the callback, and AccessForm dispatches on
 * the action name.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuadDraw
{
    /// <summary>
    /// Manual control ("reins"): the QuadraMAX list, the source capabilities each port 4 holds, a
    /// request-power loop that asks a port for a PDO every 8 s until stopped, and whether reins
    /// output goes to the results window.
    /// </summary>
    public class QuadDrawReins : Form
    {
        private CheckBox cbShowOutput;
        private ListBox lbQuadraMAX;
        private ListBox lbPort4Source;
        private NumericUpDown numPort;
        private NumericUpDown numObjPos;
        private NumericUpDown numOpCurrent;
        private NumericUpDown numMaxCurrent;
        private Button bStartRequestLoop;
        private Button bStopRequestLoop;

        public QuadDrawReins()
        {
            InitializeComponent();
            // The list is filled on Load rather than here, so it shows the QuadraMAX units known
            // when the window is first shown.
            Load += (s, e) => RefreshQuadraMAXList();
            // Closing makes the same call as the stop button, so a loop started here does not
            // outlive the window.
            FormClosing += (s, e) => QMController.StopRequestPowerLoop();
        }

        private void InitializeComponent()
        {
            cbShowOutput = new CheckBox { Name = "cbShowOutput", Text = "Show Reins Output", Location = new Point(12, 12), AutoSize = true };
            lbQuadraMAX = new ListBox { Name = "lbQuadraMAX", Location = new Point(12, 40), Size = new Size(260, 70), IntegralHeight = false };
            lbPort4Source = new ListBox { Name = "lbPort4Source", Location = new Point(284, 12), Size = new Size(380, 267), IntegralHeight = false, HorizontalScrollbar = true };
            numPort = AddNumber("Port", 144, 1, 0, 1, 64);
            numObjPos = AddNumber("PDO Position", 170, 1, 0, 1, 7);
            numOpCurrent = AddNumber("Operating Current (A)", 196, 3, 2, 0, 5);
            numMaxCurrent = AddNumber("Max Current (A)", 222, 3, 2, 0, 5);
            bStartRequestLoop = new Button { Text = "Start Request Loop", Location = new Point(12, 254), Size = new Size(125, 25) };
            bStopRequestLoop = new Button { Text = "Stop Request Loop", Location = new Point(147, 254), Size = new Size(125, 25) };
            bStartRequestLoop.Click += bStartRequestLoop_Click;
            bStopRequestLoop.Click += (s, e) => QMController.StopRequestPowerLoop();
            Controls.AddRange(new Control[] { cbShowOutput, lbQuadraMAX, lbPort4Source, bStartRequestLoop, bStopRequestLoop });
            ClientSize = new Size(676, 292);
            Name = "QuadDrawReins";
            Text = "QuadDraw Reins";
        }

        /// <summary>
        /// Places a label at x=12 and the box at x=182 on the same row. Callers add these boxes to
        /// Controls here, not in the AddRange list.
        /// </summary>
        private NumericUpDown AddNumber(string text, int top, decimal value, int decimals, decimal min, decimal max)
        {
            // With decimal places the step is 0.1, so a current box moves 1.00 to 1.10;
            // whole-number boxes step by 1.
            var number = new NumericUpDown { Location = new Point(182, top), Size = new Size(90, 20), DecimalPlaces = decimals, Minimum = min, Maximum = max, Value = value, Increment = decimals > 0 ? 0.1m : 1 };
            Controls.Add(new Label { Text = text, Location = new Point(12, top + 3), AutoSize = true });
            Controls.Add(number);
            return number;
        }

        public bool ShowReinsOutputChecked()
        {
            return cbShowOutput.Checked;
        }

        private void bStartRequestLoop_Click(object sender, EventArgs e)
        {
            // The boxes' ranges keep the casts in range: port 1–64 fits a ushort, and currents are
            // at most 5.00.
            QMController.RequestPowerLoopTask((ushort)numPort.Value, false, (int)numObjPos.Value, (float)numOpCurrent.Value, (float)numMaxCurrent.Value);
        }

        private void RefreshQuadraMAXList()
        {
            // Cleared first, so repeated refreshes do not duplicate entries.
            lbQuadraMAX.Items.Clear();
            foreach (var qm in QMController.AllQMs().OrderBy(q => q.QMIndex))
                lbQuadraMAX.Items.Add("QuadraMAX " + qm.QMIndex + ": " + qm.SerialNumber);
        }

        public void Marshal(string action, string textToDisplay)
        {
            FormMarshal.Marshal(this, AccessForm, action, textToDisplay);
        }

        public void AccessForm(string action, string formText)
        {
            try
            {
                // An action name not listed here is ignored.
                switch (action)
                {
                    case "RefreshQuadraMAXList":
                        RefreshQuadraMAXList();
                        break;
                    case "DisplayPort4Source":
                        // Sent when a QuadraMAX's port 4 takes Type-C configuration 0: the source
                        // capabilities each port 4 holds now, one object a line.
                        lbPort4Source.Items.Clear();
                        foreach (var qm in QMController.AllQMs().OrderBy(q => q.QMIndex))
                        {
                            // Ports[3] is port 4 because the index starts at zero. ToList takes
                            // one snapshot, so the count and the indexed reads see the same list.
                            var caps = qm.Ports[3].SourceCaps.ToList();
                            lbPort4Source.Items.Add("QuadraMAX " + qm.QMIndex + " port 4 at " + DateTime.Now.ToString("HH:mm:ss") + ": " +
                                (caps.Count == 0 ? "no source capabilities" : caps.Count + " source capabilities"));
                            for (int i = 0; i < caps.Count; i++)
                                lbPort4Source.Items.Add("PDO#" + (i + 1) + ":" + caps[i].ToString().Replace("\n", ","));
                        }
                        break;
                }
            }
            catch (Exception failed)
            {
                // Reports the failure and then rethrows, so the caller still sees it.
                QDView.DisplayException(this.Name, failed);
                throw;
            }
        }
    }
}
