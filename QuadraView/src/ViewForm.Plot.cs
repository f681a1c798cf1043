using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Windows.Forms.DataVisualization.Charting;

using System.Drawing;

using System.Linq;


namespace QuadraView
{
    public partial class ViewForm : Form
    {
        /// <summary>
        /// Shows or hides the current readings of ports 1 and 2: ticking adds an A/Div row at row 5
        /// and, if a Selection label exists, a selected-Amps row below it. Unticking finds and
        /// deletes those rows plus each visible port's three Amps rows, then closes the gaps.
        /// </summary>
        private void checkBoxCurrent_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                // The name filter limits the toggle to the Amps series of ports 1 and 2.
                foreach (Series s in chart1.Series.Where(s => s.Name.Contains("Amps") && (s.Name.Contains("1") || s.Name.Contains("2"))))
                {
                    s.Enabled = true;
                }
                // refLoc2 stays -1 unless exactly one Selection control is found; otherwise it is
                // four rows below it, so any found value is at least 4 and the "> 0" test further
                // down agrees with the "> -1" tests.
                int refLoc = 5;
                int refLoc2 = -1;
                Control[] res = tLegend.Controls.Find("Selection", true);
                if (res.Count() == 1)  refLoc2 = tLegend.GetRow(res[0]) + 4;

                tLegend.RowCount += refLoc2 > -1 ? 2 : 1;
                tLegend.SuspendLayout();
                // The refLoc row style goes in first, so refLoc2 now counts in the shifted
                // numbering: a Selection label at row 8 gives refLoc2 12 while the label itself
                // moves to row 9, leaving the new row at Selection + 3, which is where the untick
                // branch looks for it.
                tLegend.RowStyles.Insert(refLoc, new RowStyle(SizeType.Absolute, 20F));
                if (refLoc2 > 0)
                {
                    tLegend.RowStyles.Insert(refLoc2, new RowStyle(SizeType.Absolute, 20F));
                }
				// Each control moves down once if it was at or below refLoc, and once more if it
				// was at or below refLoc2 - 1. With refLoc2 12, a control at row 11 goes to 12 and
				// then 13, leaving row 12 free for the selected-Amps label.
				foreach (Control c in tLegend.Controls)
				{
                    int moveDown = 0;
					int pos = tLegend.GetRow(c);
                    if (pos >= refLoc)
                    {
                        moveDown++;
                    }
                    if(refLoc2 > -1 && pos >= refLoc2 - 1)
                    {
                        moveDown++;
                    }
                    tLegend.SetRow(c, pos + moveDown);
				}
				// The IDiv label is found by name when the current readings are turned off, so its
				// Name must stay "IDiv". Its amps per division follow setupLegend's formula.
				tLegend.Controls.Add(new Label() { Name = "IDiv", Text = "" + ((ZoomDimensions.Y2_max - ZoomDimensions.Y2_min).Value < 0.05 ? 0.01 : (ZoomDimensions.Y2_max - ZoomDimensions.Y2_min).Value / 5.0).ToString("0.000") + " A", ForeColor = Color.White }, 2, refLoc);
				tLegend.Controls.Add(new Label() { Text = "A/Div", ForeColor = Color.White }, 0, refLoc);
                if (refLoc2 > -1)
                {
                    // Shows "None" when there is no selection, otherwise the selected current span
                    // to two decimals.
                    tLegend.Controls.Add(new Label() { Text = SelectionDimensions.Y2_max == null ? "None" : ((SelectionDimensions.Y2_max - SelectionDimensions.Y2_min).Value.ToString("0.00")), ForeColor = Color.White }, 2, refLoc2);
                    tLegend.Controls.Add(new Label() { Text = "Amps", ForeColor = Color.White }, 0, refLoc2);
                }
				tLegend.ResumeLayout();
                // Called only after the labels are placed and layout resumes, so the port
                // measurement rows are built against the final row numbers.
                updatePortMeasurements(1, true);
                updatePortMeasurements(2, true);
            }
            else
            {
                // The untick branch reverses the tick branch, and also removes the three Amps rows
                // under each of ports 1 and 2 whose measurements are shown.
                foreach (Series s in chart1.Series.Where(s => s.Name.Contains("Amps") && (s.Name.Contains("1") || s.Name.Contains("2"))))
                {
                    s.Enabled = false;
                }

                int[] ir = new int[4];
                int[] ip = new int[4];
                bool[] c = new bool[4];
                Control[] res;
                // amLoc holds the first Amps row of ports 1 and 2, or -1 when that port's
                // measurements are not shown.
                int[] amLoc = new int[2] { -1, -1 };
                bool pwr1 = false, pwr2 = false;
                // Reads each port label's row and whether the checkbox that follows it is ticked;
                // an absent port counts as unticked. A port's Amps rows only exist when its
                // measurements are shown.
                for (int i = 0; i < 4; i++)
                {
                    res = tLegend.Controls.Find("Port" + (i + 1), true);                    //Check if there is only ONE port defined, saved its .Row (else its -1)
                    ir[i] = res.Count() == 1 ? tLegend.GetRow(res[0]) : -1;
                    ip[i] = res.Count() == 1 ? tLegend.Controls.IndexOf(res[0]) : -1;   //Port exist in controls collection
                    c[i] = ip[i] > -1 && ((CheckBox)tLegend.Controls[ip[i] + 1]).Checked;
                }
                // A port's Amps block is the three rows starting four rows below its Port label.
                if (ir[0] > -1 && c[0] == true) { pwr1 = true; amLoc[0] = ir[0] + 4; }
                if (ir[1] > -1 && c[1] == true) { pwr2 = true; amLoc[1] = ir[1] + 4; }
                int IDivLoc = -1, ENDAmpLoc = -1;
                res = tLegend.Controls.Find("IDiv", true);
                if (res.Count() == 1) IDivLoc = tLegend.GetRow(res[0]);
                res = tLegend.Controls.Find("Selection", true);
                // Selection + 3 is the row the tick branch gave the selected-Amps label, as traced
                // at the refLoc2 insert.
                if (res.Count() == 1) ENDAmpLoc = tLegend.GetRow(res[0]) + 3;
                int Row_of_Control = -1;
                List<Control> ToRemove = new List<Control>();
                // Controls are gathered into a list first because removing them while enumerating
                // tLegend.Controls would break the enumeration.
                foreach (Control cr in tLegend.Controls)
                {
                    Row_of_Control = tLegend.GetRow(cr);
                    if ((pwr1 && Row_of_Control >= amLoc[0] && Row_of_Control < amLoc[0] + 3) ||
                        (pwr2 && Row_of_Control >= amLoc[1] && Row_of_Control < amLoc[1] + 3) ||
                        (Row_of_Control == IDivLoc || Row_of_Control == ENDAmpLoc))
                        ToRemove.Add(cr);
                }
                tLegend.SuspendLayout();
                for (int i = ToRemove.Count; i > 0; i--)
                {
                    tLegend.Controls.Remove(ToRemove[i - 1]);
                }
                // Each surviving control moves up by the number of deleted rows above it. For
                // example, with IDiv at 5, only port 1 shown (amLoc 12) and no Selection, a
                // control at row 20 moves up 1 + 3 to row 16.
                foreach (Control cr in tLegend.Controls)
                {
                    int amt = 0;
                    Row_of_Control = tLegend.GetRow(cr);
                    if (Row_of_Control > IDivLoc) amt++;
                    if (ENDAmpLoc > -1 && Row_of_Control > ENDAmpLoc) amt++;
                    // The 6-row case relies on port 1's Amps block lying above port 2's: rows
                    // between the two blocks lose 3, rows below both lose 6.
                    if ((pwr1 && Row_of_Control > amLoc[0]) || (pwr2 && Row_of_Control > amLoc[1]))
                        amt += ((pwr1 && pwr2) ? (Row_of_Control < amLoc[1] ? 3 : 6) : 3);
                    tLegend.SetRow(cr, tLegend.GetRow(cr) - amt);
                }
                // Port 2's styles come off before port 1's, so amLoc[0] still points at the right
                // style when its turn comes. Each RemoveAt at the same index takes the next style
                // of the block, because the later styles slide up.
                if (pwr2) { for (int i = 0; i < 3; i++) { tLegend.RowCount--; tLegend.RowStyles.RemoveAt(amLoc[1]); } }
                if (pwr1) { for (int i = 0; i < 3; i++) { tLegend.RowCount--; tLegend.RowStyles.RemoveAt(amLoc[0]); } }
                if (ENDAmpLoc > -1) { tLegend.RowCount--; tLegend.RowStyles.RemoveAt(ENDAmpLoc); }
                tLegend.RowCount--; tLegend.RowStyles.RemoveAt(IDivLoc);
                tLegend.ResumeLayout();
            }
        }

        /// <summary>
        /// When a port's measurement checkbox is unticked, deletes the rows below it and moves
        /// later rows up. When it is ticked, the rows are rebuilt through updatePortMeasurements.
        /// </summary>
        private void portMeasurement_CheckedChanged(object sender, EventArgs e)
        {
            int refrow = tLegend.GetRow((CheckBox)sender);
            int refind = tLegend.Controls.IndexOf((CheckBox)sender);

            // The port number comes from the name of the control just before the checkbox:
            // "Port3".Split('t') gives "Por" and "3", so refPort is 3.
            int refPort = Convert.ToInt32(tLegend.Controls[refind - 1].Name.Split('t')[1]);
            // Six rows are removed when the port's Amps series is on (three measurement rows plus
            // three Amps rows), otherwise three.
            int max_row = chart1.Series["Amps" + refPort].Enabled ? 6 : 3;
            int i = 0;
            if (((CheckBox)sender).Checked == true)
            {
                updatePortMeasurements(refPort, false);
            }
            else
            {
                List<Control> toRemove = new List<Control>();
                // Nothing is removed when the port's chart area is hidden.
                if (chart1.ChartAreas[refPort - 1].Visible)
                {
                    int Row_of_Control = -1;
                    foreach (Control c in tLegend.Controls)
                    {
                        Row_of_Control = tLegend.GetRow(c);
                        // Removes rows refrow + 1 through refrow + max_row; for refrow 10 and
                        // max_row 3, that is rows 11 to 13.
                        if (Row_of_Control > refrow && Row_of_Control <= refrow + max_row)
                        {
                            toRemove.Add(c);
                        }
                    }
                    tLegend.SuspendLayout();
                    i = toRemove.Count();
                    for (; i > 0; i--)
                    {
                        tLegend.Controls.Remove(toRemove[i - 1]);
                    }
                    // Runs after the removal, so every control still below refrow lies past the
                    // deleted block and moves up by the full max_row.
                    foreach (Control c in tLegend.Controls)
                    {
                        Row_of_Control = tLegend.GetRow(c);
                        if (Row_of_Control > refrow)
                        {
                            tLegend.SetRow(c, Row_of_Control - max_row);
                        }
                    }
                    i = 0;
                    // Removing at refrow + 1 max_row times deletes consecutive styles, since each
                    // removal slides the next one into that index.
                    for (; i < max_row; i++)
                    {
                        tLegend.RowCount--;
                        tLegend.RowStyles.RemoveAt(refrow + 1);
                    }
                    tLegend.ResumeLayout();
                }
            }
        }

        private void bOpenLog_Click(object sender, EventArgs e)
        {
            OpenLog();
        }

        /// <summary>
        /// Rebuilds every series from CurrGraphPoints for sample indexes min to max, after
        /// rounding, clamping to the graph and widening to at least MIN_POINTS_SHOWN. When there
        /// are too many samples, it plots every (divisor + 1)-th one, and each plotted point
        /// carries the worst Failure/Warning status of the samples folded into it.
        /// </summary>
        private void AddPointsToChart(double min, double max)
        {
            try
            {
                foreach (Series s in chart1.Series)
                {
                    s.Points.Clear();
                }

                // The bounds are used as sample indexes, so they are rounded and then clamped to
                // the whole graph's X range.
                min = Math.Round(min);
                max = Math.Round(max);

                if (min < GraphDimensions.X_min) min = GraphDimensions.X_min;
                if (max > GraphDimensions.X_max) max = GraphDimensions.X_max;

                // Widens a short range. With a limit of 10, min 40 and max 43 on a graph reaching
                // 100, max becomes 50; if the graph ends at 45, min instead drops by 6 to 34. The
                // second branch can push min below the graph's start.
                if ((max - min) < MIN_POINTS_SHOWN)
                {
                    if (GraphDimensions.X_max > (max + (MIN_POINTS_SHOWN - (max - min))))
                        max = min + MIN_POINTS_SHOWN;
                    else
                        min -= (MIN_POINTS_SHOWN - (max - min)) - 1;
                }

                //Condense if too many points
                decimal ln = Convert.ToDecimal((max - min)) + 1;

                // With ln samples, divisor is floor(ln / MAX_POINTS_SHOWN) and every (divisor +
                // 1)-th sample is plotted. With a limit of 1000, 2500 samples give divisor 2, so
                // every third sample is plotted and TIME_PER_POINT triples.
                int divisor = Convert.ToInt32(Math.Floor(ln / MAX_POINTS_SHOWN));
                TIME_PER_POINT = OG_TIME_PER_POINT * (divisor + 1);

                for (ushort port = 0; port < 4; port++)
                { 
                    int ydex_series_location = 0;
                    // No sample before the first plotted one is folded into it: that is sample
                    // min, or sample 0 when a graph shorter than MIN_POINTS_SHOWN was widened back
                    // past its start.
                    int[] startofblock = new int[] { 0, (int)Math.Max(min, 0) };
                    // Keeps samples whose offset from min is a multiple of the stride: for min 0
                    // and stride 3, indexes 0, 3, 6 and so on up to max.
                    foreach (var p in CurrGraphPoints[port].Where((GraphPoints.Point p, int index) => { return (index >= min && index <= max && ((index - min) % (divisor + 1)) == 0); }))
                    {
                        startofblock[0] = startofblock[1];
                        // startofblock[0] becomes the previous plotted sample's index and
                        // startofblock[1] this one's (found with IndexOf), bounding the samples
                        // this point stands for.
                        startofblock[1] = CurrGraphPoints[port].IndexOf(p);
                        // X is the point's position in the plotted sequence, not its sample index,
                        // so the axis runs from 0 to the number of plotted points.
                        chart1.Series["Volts" + (port + 1)].Points.AddXY(ydex_series_location, p.OGVoltage);
                        chart1.Series["Filtered" + (port + 1)].Points.AddXY(ydex_series_location, p.FVoltage.Value);
                        // Samples without a current reading add no Amps point, so the Amps point
                        // of this sample is the last one added, not the one at ydex_series_location.
                        if (p.Current != null)
                            chart1.Series["Amps" + (port + 1)].Points.AddXY(ydex_series_location, p.Current.Value);
                        int ydex_amps_location = chart1.Series["Amps" + (port + 1)].Points.Count - 1;


                        // Failure draws a thick red point and Warning a thinner yellow one;
                        // samples with neither keep the series default.
                        if (p.VMessage == PointMessage.Failure)
                        {
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].Color = Color.Red;
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderColor = Color.Red;
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderDashStyle = ChartDashStyle.Solid;
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderWidth = 5;
                        }
                        if (p.VMessage == PointMessage.Warning)
                        {
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].Color = Color.Yellow;
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderColor = Color.Yellow;
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderDashStyle = ChartDashStyle.Solid;
                            chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderWidth = 2;
                        }
                        if (p.IMessage != null)
                        {
                            if (p.IMessage == PointMessage.Failure)
                            {
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].Color = Color.Red;
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderColor = Color.Red;
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderDashStyle = ChartDashStyle.Solid;
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderWidth = 5;
                            }
                            if (p.IMessage == PointMessage.Warning)
                            {
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].Color = Color.Yellow;
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderColor = Color.Yellow;
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderDashStyle = ChartDashStyle.Solid;
                                chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderWidth = 2;
                            }
                        }
                        // Folds in every sample after the previous plotted one up to and including
                        // this one. With stride 3, the point at sample 6 checks samples 4, 5 and
                        // 6.
                        for (int idx = startofblock[0] + 1; idx <= startofblock[1]; idx++)
                        {
                            GraphPoints.Point pnt = CurrGraphPoints[port][idx];
                            // Once a point is red, folded samples no longer change it, so Failure
                            // outranks Warning whatever order they come in.
                            if (chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].Color != Color.Red)
                            {
                                if (pnt.VMessage == PointMessage.Failure)
                                {
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].Color = Color.Red;
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderColor = Color.Red;
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderDashStyle = ChartDashStyle.Solid;
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderWidth = 5;
                                }
                                if (pnt.VMessage == PointMessage.Warning)
                                {
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].Color = Color.Yellow;
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderColor = Color.Yellow;
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderDashStyle = ChartDashStyle.Solid;
                                    chart1.Series["Filtered" + (port + 1)].Points[ydex_series_location].BorderWidth = 2;
                                }
                            }
                            // Folded current statuses are applied only when this plotted sample
                            // has its own Amps point.
                            if(pnt.IMessage != null && p.Current != null)
                            {
                                if(chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].Color != Color.Red)
                                {
                                    if(pnt.IMessage == PointMessage.Failure)
                                    {
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].Color = Color.Red;
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderColor = Color.Red;
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderDashStyle = ChartDashStyle.Solid;
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderWidth = 5;
                                    }
                                    if (pnt.IMessage == PointMessage.Warning)
                                    {
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].Color = Color.Yellow;
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderColor = Color.Yellow;
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderDashStyle = ChartDashStyle.Solid;
                                        chart1.Series["Amps" + (port + 1)].Points[ydex_amps_location].BorderWidth = 2;
                                    }
                                }
                            }
                        }
                        ydex_series_location++;
                    }
                }
                // The adjusted bounds, not the requested ones, become the zoom range.
                ZoomDimensions.X_max = max;
                ZoomDimensions.X_min = min;
                for (ushort port = 0; port < 4; port++)
                {
                    // Every area's X axis is sized from the point count of Volts1.
                    chart1.ChartAreas[port].AxisX.Maximum = chart1.Series["Volts1"].Points.Count();
                    chart1.ChartAreas[port].AxisX.Minimum = 0;
                }
            }
            catch (Exception exc)
            {
                // Any failure while plotting is reported through DisplayException rather than
                // passed to the caller.
                DisplayException("AddPointsToGraph", exc);
            }
        }

        /// <summary>
        /// Restores the full view: the zoom limits are copied from GraphDimensions, the whole range
        /// is replotted, and every area's grid and Y/Y2 views are reset before the legend is
        /// refreshed.
        /// </summary>
        private void bResetZoom_Click(object sender, EventArgs e)
        {
            chart1.SuspendLayout();
            ZoomDimensions.X_max = GraphDimensions.X_max;
            ZoomDimensions.Y_max = GraphDimensions.Y_max;
            ZoomDimensions.Y2_max = GraphDimensions.Y2_max;
            ZoomDimensions.Y2_min = GraphDimensions.Y2_min;
            ZoomDimensions.X_min = GraphDimensions.X_min;
            ZoomDimensions.Y_min = GraphDimensions.Y_min;

            // AddPointsToChart sets each area's X axis range, which the grid interval below reads,
            // so it must run first. It also overwrites ZoomDimensions.X_min/X_max with its
            // adjusted bounds.
            AddPointsToChart(GraphDimensions.X_min, GraphDimensions.X_max);
            
            foreach (ChartArea ca in chart1.ChartAreas)
            {
                //default zoom level
                //when resetting the zoom the marks on X-axis was really small
                ca.AxisX.MajorGrid.Interval = (ca.AxisX.Maximum - ca.AxisX.Minimum) / 5;

                ca.AxisY.ScaleView.Position = GraphDimensions.Y_min;

                ca.AxisY.ScaleView.Size = GraphDimensions.Y_max - GraphDimensions.Y_min;
                ca.AxisY.ScaleView.SizeType = DateTimeIntervalType.Auto;

                ca.AxisY.MajorGrid.Interval = (ca.AxisY.ScaleView.ViewMaximum - ca.AxisY.ScaleView.ViewMinimum)/5;

                if (ca.AxisY2.Enabled == AxisEnabled.True) {
                    // A missing Y2 bound counts as 0 here.
                    ca.AxisY2.ScaleView.Position = GraphDimensions.Y2_min.GetValueOrDefault();

                    ca.AxisY2.ScaleView.Size = (GraphDimensions.Y2_max - GraphDimensions.Y2_min).GetValueOrDefault();
                    ca.AxisY2.ScaleView.SizeType = DateTimeIntervalType.Auto;
                }
            }
            chart1.ResumeLayout();
            updateLegend(false);
        }
        
#region mouse navigation logic
        /// <summary>
        /// Returns the visible chart area under the point, or null when there is none. If areas
        /// overlap, the last matching one in the collection wins.
        /// </summary>
        private ChartArea MouseInChartArea(Chart source, Point e)
        {
            ChartArea ca = null;
            // ChartArea.Position is in percent of the chart's size, so the pixel is converted: x
            // 300 on a 600-pixel-wide chart becomes 50.
            double mouse_x = e.X * 100d / source.Width;
            double mouse_y = e.Y * 100d / source.Height;
            foreach (ChartArea carea in source.ChartAreas)
            {
                if (carea.Visible == true)
                {
                    if (mouse_x >= carea.Position.X && mouse_x <= carea.Position.Right &&
                        mouse_y >= carea.Position.Y && mouse_y <= carea.Position.Bottom)
                        ca = carea;
                }
            }
            return ca;
        }

        /// <summary>
        /// Records where the press landed in axis values, plus which area it landed in. A press
        /// outside every visible area leaves the earlier values as they are.
        /// </summary>
        private void chart1_MouseDown(object sender, MouseEventArgs e)
        {
            //the mouse is pressed on the graph
            ChartArea ca = MouseInChartArea(chart1, new Point(e.X,e.Y));
            if(ca != null)
            {
                MOUSEDOWN_X = ca.AxisX.PixelPositionToValue(e.X);
                MOUSEDOWN_Y = ca.AxisY.PixelPositionToValue(e.Y);
                MOUSEDOWN_Y2 = ca.AxisY2.PixelPositionToValue(e.Y);
                CA_NAME = ca.Name;
            }
        }

        /// <summary>
        /// NaN and an empty area name clear the press recorded by chart1_MouseDown.
        /// </summary>
        private void chart1_MouseUp(object sender, MouseEventArgs e)
        {
            //the mouse is no longer pressed on the graph
            MOUSEDOWN_X = double.NaN;
            MOUSEDOWN_Y = double.NaN;
            MOUSEDOWN_Y2 = double.NaN;
            CA_NAME = "";
        }

        /// <summary>
        /// While Space is held, selection with the cursor is off in every area; key auto-repeat
        /// just sets the same values again.
        /// </summary>
        private void chart1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                SPACE_DOWN = true;
                foreach (ChartArea ca in chart1.ChartAreas)
                {
                    //disable zoom by marking selction - off
                    ca.CursorX.IsUserEnabled = false;
                    ca.CursorX.IsUserSelectionEnabled = false;
                    ca.CursorY.IsUserEnabled = false;
                    ca.CursorY.IsUserSelectionEnabled = false;
                }
            }
        }

        /// <summary>
        /// Releasing Space clears SPACE_DOWN and turns cursor selection back on in all areas.
        /// </summary>
        private void chart1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                SPACE_DOWN = false;
                foreach (ChartArea ca in chart1.ChartAreas)
                {
                    //enable zoom by marking selction - on
                    ca.CursorX.IsUserEnabled = true;
                    ca.CursorX.IsUserSelectionEnabled = true;
                    ca.CursorY.IsUserEnabled = true;
                    ca.CursorY.IsUserSelectionEnabled = true;
                }
            }
        }
#endregion mouse navigation logic
    }
}
