/*
 * Handles the menus, toolbar checkboxes and legend table of a chart viewer with four ports of
 * voltage and current data. Zoom and measure are exclusive modes: the measure item and the time,
 * volts and measure checkboxes all end up in the zoom item's handler. That handler syncs the menu
 * checks, the checkboxes and Zoom_State, resets the cursors, and adds or removes a "Selection"
 * block of rows in the tLegend table. Any change to tLegend rows must move RowCount, RowStyles and
 * each control's row together. Opening a folder lists its .xml and .json files, and static helpers
 * build smoothed copies of a series by moving average or low-pass filtering.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Windows.Forms.DataVisualization.Charting;
using QuadraView.Properties;

namespace QuadraView
{
    public partial class ViewForm : Form
    {
        #region Public Methods
        /// <summary>
        /// Updates the volt axes to show the new zoom rectangle. Also used to update the Amperage axes.
        /// 8/10/2015
        /// </summary>
        private void UpdateViewY(bool finishUpdate = false, bool updateY2 = false)
        {
            // Range is the new primary span; the secondary axis is rescaled against the old
            // primary span held in ZOOM_OLD_Y_MIN and ZOOM_OLD_Y_MAX.
            double Range = ZoomDimensions.Y_max - ZoomDimensions.Y_min;
            if (updateY2 && ZoomDimensions.Y2_min != null)
            {
                // Maps the new Y window linearly onto Y2. For example, with old Y 0..10 and Y2
                // 0..2 the ratio is 0.2, so a new Y of 2..6 gives Y2 0.4..1.2. Y2_max must be set
                // before Y2_min is overwritten, because both lines use the old Y2_min as the
                // offset.
                Y2_OVER_Y_RATIO = (ZoomDimensions.Y2_max - ZoomDimensions.Y2_min).Value / (ZOOM_OLD_Y_MAX - ZOOM_OLD_Y_MIN);
                ZoomDimensions.Y2_max = Y2_OVER_Y_RATIO * (ZoomDimensions.Y_max - ZOOM_OLD_Y_MIN) + (double)ZoomDimensions.Y2_min;
                ZoomDimensions.Y2_min = Y2_OVER_Y_RATIO * (ZoomDimensions.Y_min - ZOOM_OLD_Y_MIN) + (double)ZoomDimensions.Y2_min;
            }

            // Suspending layout lets every area be changed before the chart lays itself out again.
            chart1.SuspendLayout();

            foreach (ChartArea chartArea in chart1.ChartAreas)
            {
                // Aims for about five grid lines. For example, a range of 2 gives an interval of
                // 0.4, and any range of .05 or less uses a fixed .01.
                chartArea.AxisY.MajorGrid.Interval = ((Range > .05) ? Range / (5) : .01);
                // The last argument saves the current view in the axis zoom history before the new
                // view is applied.
                chartArea.AxisY.ScaleView.Zoom(ZoomDimensions.Y_min, ZoomDimensions.Y_max - ZoomDimensions.Y_min, DateTimeIntervalType.Number, true);


                if (updateY2 && chartArea.AxisY2.Enabled == AxisEnabled.True)
                {
                    // The casts throw if Y2_min or Y2_max is null, so Y2 values must exist
                    // whenever an area has Y2 enabled.
                    chartArea.AxisY2.ScaleView.Zoom((double)ZoomDimensions.Y2_min, (double)ZoomDimensions.Y2_max);
                }
            }
            chart1.ResumeLayout();

            // Callers that update several axes in a row can pass false and refresh the chart and
            // legend only on the last call.
            if (finishUpdate)
            {
                chart1.Refresh();
                updateLegend(false);
            }
 
        }

        /// <summary>
        /// Applies the stored ZoomDimensions Y2 range to each area that shows a secondary axis,
        /// without touching the primary axis; like UpdateViewY, it redraws only when finishUpdate
        /// is true.
        /// </summary>
        private void UpdateViewY2(bool finishUpdate = false)
        {
            chart1.SuspendLayout();

            foreach (ChartArea chartArea in chart1.ChartAreas)
            {
                if (chartArea.AxisY2.Enabled == AxisEnabled.True)
                {
                    chartArea.AxisY2.ScaleView.Zoom((double)ZoomDimensions.Y2_min, (double)ZoomDimensions.Y2_max);
                }
            }
            chart1.ResumeLayout();
            if (finishUpdate)
            {
                chart1.Refresh();
                updateLegend(false);
            }

        }

        #endregion




        #region Event Handlers

        /// <summary>
        /// Exits Quadra View
        /// 8/10/2015
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// Central toggle between zoom and measure mode; the measure item and all three toolbar
        /// checkboxes reach here through PerformClick.
        /// </summary>
        private void zoomToolStripMenuItem_Click(object sender, EventArgs e)
        {
            
            // The item is toggled by hand here, so it is expected not to check itself on click.
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;

            menu.Checked = menu.Checked ? false : true;

            //Added to make sure the events aren't triggered when higher, grouped controls are toggled on or off.
            cbTime.CheckedChanged -= cbTime_CheckedChanged;
            // Without detaching, setting a checkbox below would call PerformClick on a menu item
            // and toggle the mode again in a loop.
            cbVolts.CheckedChanged -= cbVolts_CheckedChanged;
            cbMeasure.CheckedChanged -= cbMeasure_CheckedChanged;

            if (!menu.Checked)//zoom selected off, measure on
            {
                // Leaving zoom clears both axis choices but keeps Zoom_State, so the next entry to
                // zoom restores the axes chosen before.
                timeToolStripMenuItem.Checked = voltsToolStripMenuItem.Checked = false;
                cbTime.Checked = cbVolts.Checked = false;
                cbMeasure.Checked = true;
                measureToolStripMenuItem.Checked = true;
            }
            else
            {
                timeToolStripMenuItem.Checked = cbTime.Checked = Zoom_State.X;
                voltsToolStripMenuItem.Checked = cbVolts.Checked = Zoom_State.Y;
                // Entering zoom with neither axis selected would give a mode that zooms nothing,
                // so both axes are switched on and Zoom_State is set to match.
                if (!Zoom_State.X && !Zoom_State.Y)
                {
                    timeToolStripMenuItem.Checked = cbTime.Checked = true;
                    voltsToolStripMenuItem.Checked = cbVolts.Checked = true;
                    Zoom_State.Set();
                }
                cbMeasure.Checked = false;
                measureToolStripMenuItem.Checked = false;
                
            }

            //Ensures the events won't be triggered when the next layer of controls are toggled.
            cbTime.CheckedChanged += cbTime_CheckedChanged;
            cbVolts.CheckedChanged += cbVolts_CheckedChanged;
            cbMeasure.CheckedChanged += cbMeasure_CheckedChanged;

            foreach (ChartArea chartArea in chart1.ChartAreas)
            {
                // Moves every area's cursors and selections to the same position so the previous
                // selection marks are cleared before zoomability is set again.
                chartArea.CursorX.SetSelectionPosition(-20, -20);
                chartArea.CursorY.SetSelectionPosition(-20, -20);
                chartArea.CursorX.SetCursorPosition(-20);
                chartArea.CursorY.SetCursorPosition(-20);
                chart1.Invalidate();
                // The Y axis can be zoomed only while zoom mode is on and Y zoom is chosen; Y2
                // follows the same rule.
                chartArea.AxisY.ScaleView.Zoomable = menu.Checked && Zoom_State.Y;
                if (chartArea.AxisY2.Enabled == AxisEnabled.True)
                {
                    chartArea.AxisY2.ScaleView.Zoomable = menu.Checked && Zoom_State.Y;
                }
            }

            if (cbMeasure.Checked)
            {
                // iColumn holds each PortN control's index in tLegend.Controls, not its table
                // column; -1 marks a port label that was not found exactly once.
                int[] iRow = new int[] { 0, 0, 0, 0 };
                int[] iColumn = new int[] { 0, 0, 0, 0 };
                for (int i = 0; i < 4; i++)
                {
                    Control[] c=tLegend.Controls.Find("Port" + (i + 1), true);
                    iRow[i] = c.Count() == 1 ? tLegend.GetRow(c[0]) : -1;
                    iColumn[i] = c.Count() == 1 ? tLegend.Controls.IndexOf(c[0]) : -1;
                }

                // The Selection block goes above the first port label found, or at the end of the
                // table if there is none.
                int insertRow = tLegend.RowCount;
                for (int i = 0; i < 4; i++)
                {
                    if (iColumn[i]>-1 && iRow[i]>-1)
                    {
                        insertRow = iRow[i];
                        break;
                    }
                }

                bool ampsVisible = chart1.Series["Amps1"].Enabled;
                // A fourth row is added for Amps only when the Amps1 series is enabled.
                int rowsToAdd = ampsVisible ? 4 : 3;

                tLegend.SuspendLayout();
                tLegend.RowCount += rowsToAdd;
                // Each new row gets its own fixed 20-pixel style so RowStyles stays aligned with
                // RowCount.
                for (int i = insertRow; i < insertRow + rowsToAdd; i++)
                {
                    tLegend.RowStyles.Insert(i, new RowStyle(SizeType.Absolute, 20));

                }
                // Controls at or below the insert point move down by the block height to open a
                // gap for the new labels.
                foreach (Control c in this.tLegend.Controls)
                {
                    int r = tLegend.GetRow(c);
                    if (r >= insertRow)
                    {
                        tLegend.SetRow(c, r + rowsToAdd);
                    }
                }

                Label l;
                // Labels go in column 0 and values in column 2; the Selection heading spans three
                // columns.
                this.tLegend.Controls.Add(l = new Label() { Name = "Selection", Text = "Selection:", ForeColor = Color.White }, 0, insertRow);
                tLegend.SetColumnSpan(l, 3);
                // Selection width in samples times OG_TIME_PER_POINT gives the time span shown
                // beside the "Time (us)" label.
                this.tLegend.Controls.Add(new Label() { Text = ((SelectionDimensions.X_max - SelectionDimensions.X_min) * OG_TIME_PER_POINT).ToString(), ForeColor = Color.White }, 2, insertRow + 1);
                this.tLegend.Controls.Add(new Label() { Text = "Time (us)", ForeColor = Color.White }, 0, insertRow + 1);
                // The Volts value is the height of the selection on the primary axis, shown with
                // two decimals.
                this.tLegend.Controls.Add(new Label() { Text = (SelectionDimensions.Y_max - SelectionDimensions.Y_min).ToString("0.00"), ForeColor = Color.White }, 2, insertRow + 2);
                this.tLegend.Controls.Add(new Label() { Text = "Volts", ForeColor = Color.White }, 0, insertRow + 2);
                if (ampsVisible)
                {
                    // Shows "None" when the selection has no secondary-axis extent.
                    this.tLegend.Controls.Add(new Label() { Text = SelectionDimensions.Y2_max == null ? "None" : (SelectionDimensions.Y2_max - SelectionDimensions.Y2_min).Value.ToString("0.00"), ForeColor = Color.White }, 2, insertRow + 3);
                    this.tLegend.Controls.Add(new Label() { Text = "Amps", ForeColor = Color.White }, 0, insertRow + 3);
                }

                tLegend.ResumeLayout();

            }
            else
            {
                // Removes the Selection block added on entry to measure mode, if it is present
                // exactly once.
                Control[] c = this.tLegend.Controls.Find("Selection", true);
                if (c.Count()==1)
                {
                    int sRow = tLegend.GetRow(c[0]);
                    int sCol = tLegend.Controls.IndexOf(c[0]);
                    c = this.tLegend.Controls.Find("cbI", true);
                    // The block height here is 4 only when a cbI checkbox exists and is checked,
                    // and 3 otherwise.
                    int nRows = (c.Count()==1 && ((CheckBox)c[0]).Checked) ? 4 : 3;
                    int count = 0;
                    // Controls are collected first and removed afterwards, because removing them
                    // while enumerating tLegend.Controls would change the collection under the
                    // loop.
                    List<Control> tbdeleted = new List<Control>();
                    int cRow = -1;
                    foreach (Control ctrl in this.tLegend.Controls)
                    {
                        cRow = this.tLegend.GetRow(ctrl);
                        if (cRow >= sRow && cRow < sRow + nRows)
                        {
                            tbdeleted.Add(ctrl);
                        }
                    }

                    this.tLegend.SuspendLayout();
                    count = tbdeleted.Count();
                    while(count>0)
                    {
                        // Removes the collected controls in reverse order of collection.
                        tLegend.Controls.Remove(tbdeleted[count - 1]);
                        count--;
                    }

                    // Rows below the removed block move up by nRows to close the gap.
                    foreach (Control ctrl in this.tLegend.Controls)
                    {
                        cRow = this.tLegend.GetRow(ctrl);
                        if (cRow>sRow)
                        {
                            this.tLegend.SetRow(ctrl, cRow - nRows);
                        }
                    }
                    count = 0;
                    // RowCount and RowStyles both shrink by the block height so they stay the same
                    // length; the block's styles are the ones from sRow on.
                    while (count < nRows)
                    {
                        this.tLegend.RowCount--;
                        this.tLegend.RowStyles.RemoveAt(sRow);
                        count++;
                    }
                    this.tLegend.ResumeLayout();
                }
            }
        }

        /// <summary>
        /// Measure is the inverse of zoom, so clicking it toggles the zoom item, which switches
        /// both modes.
        /// </summary>
        private void measureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            zoomToolStripMenuItem.PerformClick();
        }

        /// <summary>
        /// Toggles X-axis zoom and records it in Zoom_State.X.
        /// </summary>
        private void timeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;

            menu.Checked = menu.Checked ? false : true;

            Zoom_State.X = menu.Checked;

            // Goes through the zoom item when measure mode is on, or when Y zoom is off so that X
            // is the only axis in play. For example, in measure mode, checking time clears Y, and
            // entering zoom then checks time only. In zoom mode with Y off, unchecking time turns
            // zoom off and leaves both axes unchecked.
            if (!Zoom_State.Y || cbMeasure.Checked)
            {
                if (cbMeasure.Checked)
                {
                    Zoom_State.Y = false;
                }
                zoomToolStripMenuItem.PerformClick();
                return;
            }

            // Syncs the toolbar checkbox with its handler detached so the change does not click
            // this item again.
            cbTime.CheckedChanged -= cbTime_CheckedChanged;
            cbTime.Checked = menu.Checked;
            cbTime.CheckedChanged += cbTime_CheckedChanged;

            foreach (ChartArea chartArea in chart1.ChartAreas)
            {
                // Only the X cursor and X selection follow the choice; the X axis zoomability is
                // not changed here.
                chartArea.CursorX.IsUserEnabled = Zoom_State.X;
                chartArea.CursorX.IsUserSelectionEnabled = Zoom_State.X;

            }


        }

        /// <summary>
        /// Mirror of the time handler for the Y axis. The Y cursor, Y selection and Y and Y2
        /// zoomability all follow Zoom_State.Y.
        /// </summary>
        private void voltsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;

            menu.Checked = menu.Checked ? false : true;

            Zoom_State.Y = menu.Checked;

            // The same routing as for time with the axes swapped: measure mode clears X before
            // entering zoom, and losing the last axis leaves zoom mode.
            if ( !Zoom_State.X || cbMeasure.Checked)
            {
                if (cbMeasure.Checked)
                {
                    Zoom_State.X = false;
                }
                zoomToolStripMenuItem.PerformClick();
                return;
            }



            cbVolts.CheckedChanged -= cbVolts_CheckedChanged;
            cbVolts.Checked = menu.Checked;
            cbVolts.CheckedChanged += cbVolts_CheckedChanged;

            foreach (ChartArea chartArea in chart1.ChartAreas)
            {
                chartArea.CursorY.IsUserEnabled = Zoom_State.Y;
                chartArea.CursorY.IsUserSelectionEnabled = Zoom_State.Y;
                chartArea.AxisY.ScaleView.Zoomable = Zoom_State.Y;
                if (chartArea.AxisY2.Enabled == AxisEnabled.True)
                {
                    chartArea.AxisY2.ScaleView.Zoomable = Zoom_State.Y;
                }

            }
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Starts the folder picker at the most recently written subfolder of the
                // configured test directory, if that directory exists and has any subfolders.
                DirectoryInfo sd = new DirectoryInfo(Settings.Default.TestDirectory);
                if (sd.Exists && sd.GetDirectories().Length>0)
                {
                    DirectoryInfo nsd = (from f in sd.GetDirectories() orderby f.LastWriteTime descending select f).First();
                    if (nsd.Exists)
                    {
                        this.folderBrowserDialog1.SelectedPath = nsd.FullName;
                    }
                }
                if (this.folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                {
                    // Program.Graph is cleared so that no file in the new folder is treated as the
                    // previously selected graph.
                    Program.Folder = this.folderBrowserDialog1.SelectedPath;
                    Program.Graph = "";
                    LoadGraphs();
                }

            }
            catch (Exception x)
            {
                throw x;
            }
        }

        /// <summary>
        /// Fills the graph list box from Program.Folder. XML files are listed first, then JSON
        /// files, and each group is sorted on its own, so a JSON file never appears before an XML
        /// file.
        /// </summary>
        private void LoadGraphs()
        {
            try
            {
                //clear names
                this.lbGraphNames.Items.Clear();

                LEGEND_ON = false;
                //pull names
                String[] Names = Directory.GetFiles(Program.Folder, "*.xml");


                //get old format
                String[] OldNames = Directory.GetFiles(Program.Folder, "*.json");

                //omit full path
                List<string> NamesNoPath = Names.ToList().ConvertAll(s => Path.GetFileName(s));
                List<string> OldNamesNoPath = OldNames.ToList().ConvertAll(s => Path.GetFileName(s));




                // Files with a number before the first '_' are sorted by that number, so
                // "12_a.xml" has the key 12. Names that do not start with a digit, or whose part
                // before the first '_' is not a number (such as "12a_b" or "3.json"), get the key
                // 65535 and so sort after them.
                foreach (string Name in NamesNoPath.OrderBy(s => (s[0] >= '0' && s[0] <= '9') && int.TryParse(new string(s.TakeWhile(c => c != '_').ToArray()), out int n) ? n : 65535))
                {
                    this.lbGraphNames.Items.Add(Name);
                    if (Name.Equals(Program.Graph))
                    {
                        this.lbGraphNames.SetSelected(this.lbGraphNames.Items.IndexOf(Name), true);
                    }

                }

                // OrderBy is stable, so files with the same key keep the order that
                // Directory.GetFiles returned them in.
                foreach (string Name in OldNamesNoPath.OrderBy(s => (s[0] >= '0' && s[0] <= '9') && int.TryParse(new string(s.TakeWhile(c => c != '_').ToArray()), out int n) ? n : 65535))
                {
                    this.lbGraphNames.Items.Add(Name);
                    if (Name.Equals(Program.Graph))
                    {
                        this.lbGraphNames.SetSelected(this.lbGraphNames.Items.IndexOf(Name), true);
                    }

                }

                // OpenLog runs after the list is filled but before the fallback selection of the
                // first entry below.
                OpenLog();

                //select first graph
                if (this.lbGraphNames.Items.Count > 0 && this.lbGraphNames.SelectedIndex < 0)
                {
                    this.lbGraphNames.SelectedIndex = 0;
                }

            }
            catch (System.Exception excep)
            {
                // Any failure while listing or opening is reported with the name in Program.Graph
                // instead of being passed on.
                DisplayException("The file " + Program.Graph + " does not open as a chart",excep);
            }
        }
        #region Toolbar Events
        /// <summary>
        /// The toolbar checkboxes only forward to their menu items; the menu handlers then set the
        /// checkbox state with this handler detached.
        /// </summary>
        private void cbTime_CheckedChanged(object sender, EventArgs e)
        {
            timeToolStripMenuItem.PerformClick();
        }

        private void cbVolts_CheckedChanged(object sender, EventArgs e)
        {
            voltsToolStripMenuItem.PerformClick();
        }

        private void cbMeasure_CheckedChanged(object sender, EventArgs e)
        {
            measureToolStripMenuItem.PerformClick();
        }
        #endregion
        #endregion

        #region Helper Methods


        /// <summary>
        /// Appends to s a smoothed copy of the Y values of s0, using the algorithm chosen by alg.
        /// WMA10 uses the low-pass filter with weight .90, and each MovingArray case uses a window
        /// of that many points.
        /// </summary>
        public static void SmoothData(Series s, Series s0, Smoother alg)
        {
            switch (alg)
            {
                case Smoother.LowPass50:
                    LowPassSmooth(.50, s, s0);
                    break;
                case Smoother.LowPass30:
                    LowPassSmooth(.30, s, s0);
                    break;
                case Smoother.WMA10:
                    LowPassSmooth(.90, s, s0);
                    break;
                case Smoother.MovingArray5:
                    MovingArraySmooth(5, s, s0);
                    break;
                case Smoother.MovingArray7:
                    MovingArraySmooth(7, s, s0);
                    break;
                case Smoother.MovingArray9:
                    MovingArraySmooth(9, s, s0);
                    break;
                case Smoother.MovingArray3:
                    MovingArraySmooth(3, s, s0);
                    break;
                case Smoother.WMA5:
                    break;
            }
        }

        /// <summary>
        /// Fills FVoltage for ports 0 to 3 with a centred moving average of OGVoltage over
        /// MOVING_ARRAY_COUNT points. The result is cached: a port whose first point already has an
        /// FVoltage is skipped, and a port with no more points than the window is left unfiltered.
        /// </summary>
        private void FilterVoltagePoints()
        {
            for (ushort port = 0; port < 4; port++)
            {
                int count = CurrGraphPoints[port].Count();
                if (count > MOVING_ARRAY_COUNT)
                {
                    if (CurrGraphPoints[port][0].FVoltage == null)
                    {
                        int i = 0;
                        // l is the half-window. For a window of 5, l is 2: points 0 to 2 get the
                        // average of the first 5 points, point i in the middle gets the average of
                        // i-2 to i+2, and the last 2 points get the average of the last 5.
                        int l = Convert.ToInt32(Math.Floor((double)MOVING_ARRAY_COUNT / 2));
                        double fbegin = CurrGraphPoints[port].GetRange(0, MOVING_ARRAY_COUNT).Sum(x => x.OGVoltage) / MOVING_ARRAY_COUNT;
                        double fend = CurrGraphPoints[port].GetRange(count - MOVING_ARRAY_COUNT, MOVING_ARRAY_COUNT).Sum(x => x.OGVoltage) / MOVING_ARRAY_COUNT;

                        for (i = 0; i < l + 1; i++)
                        {
                            CurrGraphPoints[port][i].FVoltage = fbegin;
                        }
                        for (i = l + 1; i < count - l; i++)
                        {
                            CurrGraphPoints[port][i].FVoltage = CurrGraphPoints[port].GetRange(i - l, MOVING_ARRAY_COUNT).Sum(x => x.OGVoltage) / MOVING_ARRAY_COUNT;

                        }
                        for (i = count - l; i < count; i++)
                        {
                            CurrGraphPoints[port][i].FVoltage = fend;
                        }


                    }
                }

            }
        }



        /// <summary>
        /// Appends exactly len points to newData, the same edge and centred-window scheme as
        /// FilterVoltagePoints. For example, count 5 and len 10 give 3 start points, 5 middle
        /// points and 2 end points. If len is not greater than count, nothing is added.
        /// </summary>
        private static void MovingArraySmooth(int count, Series newData, Series ogSeries)
        {
            int i = 0;
            int len = ogSeries.Points.Count;
            List<DataPoint> ps = ogSeries.Points.ToList<DataPoint>();

            if (len > count)
            {
                int j = Convert.ToInt32(Math.Floor((double)count / 2));
                double sdouble = ps.GetRange(0, count).Sum(x => x.YValues[0]) / count;
                double fdouble = ps.GetRange(len - count, count).Sum(x => x.YValues[0]) / count;
                for (i = 0; i < j + 1; i++)
                {
                    // The average of the first count points is recomputed on each pass here, so
                    // these j+1 points all get the same value.
                    newData.Points.Add((ps.GetRange(0, count).Sum(x => x.YValues[0]) / count));
                }

                for (i = j + 1; i < len - j; i++)
                {
                    newData.Points.Add(ps.GetRange(i - j, count).Sum(x => x.YValues[0]) / count);
                }

                for (i = len - j; i < len; i++)
                {
                    newData.Points.Add(fdouble);
                }
            }
        }



        /// <summary>
        /// Exponential low-pass filter: the output is weight times the current value plus (1 -
        /// weight) times the previous output. With weight .5 and inputs 2 and 4, the outputs are 1
        /// and 2.5. The result lines up point for point with ogSeries only if newData starts empty,
        /// because the previous output is read back with Last.
        /// </summary>
        private static void LowPassSmooth(double weight, Series newData, Series ogSeries)
        {
            List<DataPoint> ps = ogSeries.Points.ToList<DataPoint>();

            //add 1st point
            if (ps.Count > 0)
            {
                newData.Points.Add(ps[0].YValues[0] * weight);
            }

            for (int i = 1; i < ps.Count; i++)
            {
                newData.Points.Add(ps[i].YValues[0] * weight + (1 - weight) * newData.Points.Last().YValues[0]);
            }


        }







        /// <summary>
        /// Takes the port number from the checkbox text after the letter 't'; for example, "Port3"
        /// splits into "Por" and "3", which gives 3.
        /// </summary>
        private void cbPort_CheckedChanged(object sender, EventArgs e)
        {
            int port = Convert.ToInt32(((CheckBox)sender).Text.Split('t')[1]);
            bool ampsVisible;
            Control[] c = tLegend.Controls.Find("Port" + port.ToString(), true);
            int iRow = c.Count() == 1 ? tLegend.GetRow(c[0]) : -1;
            int iColumn = c.Count() == 1 ? tLegend.Controls.IndexOf(c[0]) : -1;
            // The control that follows the PortN label in tLegend.Controls is read as the checkbox
            // that expands that port's details. Amps rows are counted only when that checkbox is
            // checked and the matching Amps series is enabled.
            ampsVisible = (iColumn > -1) ? ((CheckBox)tLegend.Controls[iColumn + 1]).Checked : false;
            ampsVisible = chart1.Series["Amps" + port.ToString()].Enabled && ampsVisible;
            // The port's legend block is 1 row, plus 3 rows when expanded, or 6 rows when expanded
            // with amps, so its height is 1, 4 or 7.
            int nRows = (1 + (((iColumn > -1) && (((CheckBox)tLegend.Controls[iColumn + 1]).Checked)) ? (ampsVisible ? 6 : 3) : 0));
            int count = 0;
            try
            {
                // Nothing is changed while the legend has two rows or fewer.
                if (tLegend.RowCount > 2)
                {
                    if (((CheckBox)sender).Checked)
                    {
                        // Chart areas are indexed from 0, so port N shows area N-1; its legend
                        // rows are then rebuilt by updatePortMeasurements.
                        chart1.ChartAreas[port - 1].Visible = true;
                        updatePortMeasurements(port, false);
                    }
                    else
                    {
                        // Hiding a port removes its legend block with the same collect, remove,
                        // shift and shrink steps used for the Selection block.
                        chart1.ChartAreas[port - 1].Visible = false;
                        List<Control> tbdeleted = new List<Control>();
                        int cRow = -1;
                        foreach (Control ctrl in this.tLegend.Controls)
                        {
                            cRow = this.tLegend.GetRow(ctrl);
                            if (cRow >= iRow && cRow < iRow + nRows)
                            {
                                tbdeleted.Add(ctrl);
                            }
                        }

                        this.tLegend.SuspendLayout();
                        count = tbdeleted.Count();
                        while (count > 0)
                        {
                            tLegend.Controls.Remove(tbdeleted[count - 1]);
                            count--;
                        }

                        foreach (Control ctrl in this.tLegend.Controls)
                        {
                            if (this.tLegend.GetRow(ctrl) > iRow)
                            {
                                this.tLegend.SetRow(ctrl, this.tLegend.GetRow(ctrl) - nRows);
                            }
                        }
                        count = 0;
                        while (count < nRows)
                        {
                            this.tLegend.RowCount--;
                            this.tLegend.RowStyles.RemoveAt(iRow);
                            count++;
                        }
                        this.tLegend.ResumeLayout();
                    }

                    tLegend.Refresh();
                }



            }
            catch (Exception exp)
            {
                // Errors are reported under the checkbox's name instead of being passed on.
                DisplayException(((CheckBox)sender).Name, exp);
            }
        }

        /// <summary>
        /// Shows or hides every series whose name contains "Volts", so any name that merely
        /// includes that text is affected too.
        /// </summary>
        private void cbShowVolts_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                foreach (Series s in chart1.Series.Where(s => s.Name.Contains("Volts")))
                {
                    s.Enabled = true;
                }
            }
            else
            {
                foreach (Series s in chart1.Series.Where(s => s.Name.Contains("Volts")))
                {
                    s.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Shows or hides every series whose name contains "Filtered".
        /// </summary>
        private void cbShowFiltered_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                foreach (Series s in chart1.Series.Where(s => s.Name.Contains("Filtered")))
                {
                    s.Enabled = true;
                }
            }
            else
            {
                foreach (Series s in chart1.Series.Where(s => s.Name.Contains("Filtered")))
                {
                    s.Enabled = false;
                }
            }
        }
        #endregion
    }
}
