/*
 * Handles zooming, cursor and selection events on the chart and keeps the tLegend measurement
 * table in step with them. Mouse-wheel zooms and finished selections change ZoomDimensions, and
 * UpdateViewX, UpdateViewY and UpdateViewY2 then redraw the view from those bounds. Cursor and
 * selection events copy the cursor onto every chart area and turn the selection into
 * SelectionDimensions: time in original point units, volts, and amps mapped from the volt axis.
 * updatePortMeasurements adds legend rows for one port and fills them with the max, min and
 * average of the points inside the selection or zoom. The shared changeAxisX flag records which
 * axis the last cursor or selection event came from.
 */
using System;
using System.Linq;
using System.Windows;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Windows.Forms.DataVisualization.Charting;

namespace QuadraView
{
	public partial class ViewForm : Form
	{
		/// <summary>
		/// Adds a port's measurement block to the legend table, shifting later rows down: a header
		/// row with a "Show" checkbox unless it is already there, three voltage rows unless
		/// current_only, and three current rows when the port's current series is enabled; portNum
		/// counts from 1.
		/// </summary>
		private void updatePortMeasurements(int portNum, bool current_only = false)
		{
			if (this.chart1.ChartAreas[portNum-1].Visible)
			{
				// For each of the four ports, this holds the table row and the control index of
				// its "PortN" label, or -1 when the label is missing or the name is not unique.
				int[] rows = new int[4];
				int[] controls = new int[4];
				
				for (int x = 0; x < 4; x++)
				{
					var lblPort = this.tLegend.Controls.Find("Port" + (x + 1).ToString(), true);
					rows[x] = (lblPort.Count() == 1)? this.tLegend.GetRow(lblPort[0]) : -1;
					controls[x] = (lblPort.Count() == 1)? this.tLegend.Controls.IndexOf(lblPort[0]) : -1;
				}
				
				var exists = (controls[portNum-1] > -1);
				var selection = this.tLegend.Controls.Find("Selection", true);
				var selected = false;
				if (selection.Count() == 1)
				{ selected = true; }
				// The block goes at the row of the first port label found from this port onward,
				// or at the table's end if no such label exists; for an existing port this is its
				// own header row.
				var rowsSpan = this.tLegend.RowCount;
				
				for (int x = portNum-1; x < 4; x++)
				{
					if (controls[x] > -1 && rows[x] > -1)
					{
						rowsSpan = rows[x];
						break;
					}
				}
				
				if (exists)
				{
					// The checkbox is added straight after the port label below, so it sits at the
					// label's control index plus one; an unchecked box hides the block and returns
					// before the final Refresh.
					if (this.tLegend.Controls[controls[portNum-1] + 1] is CheckBox && !((CheckBox)this.tLegend.Controls[controls[portNum-1] + 1]).Checked)
					{ return; }
				}
				
				var currentEnabled = this.chart1.Series[(portNum*2)-1].Enabled;
				
				// Rows to insert: for example a new port with voltage and current gives 1+3+3 = 7,
				// and an existing port with current_only gives 0+0+3 = 3.
				var extended = ((exists)? 0 : 1) + ((!current_only)? 3 : 0) + ((currentEnabled)? 3 : 0);
				this.tLegend.SuspendLayout();
				this.tLegend.RowCount += extended;
				for (int x = rowsSpan; x < rowsSpan+extended; x++)
				{
					// Every style is inserted at rowsSpan, so earlier inserts move down; the
					// 21-pixel header style is inserted last and so lands on the header row.
					this.tLegend.RowStyles.Insert(rowsSpan, new RowStyle(SizeType.Absolute, ((!exists && x == rowsSpan+extended-1)? 21f : 20f)));
				}
				
				// Controls at or past the insertion point move down by extended; with
				// current_only, the header and three voltage rows (up to rowsSpan+3, or rowsSpan+4
				// when the port exists) also stay put, because the current rows go after them.
				foreach (Control c in this.tLegend.Controls)
				{
					var row = this.tLegend.GetRow(c);
					if (row < rowsSpan+3+((exists)? 1 : 0))
					{
						if (current_only) { continue; }
						if (row < rowsSpan+((exists)? 1 : 0)) { continue; }
					}
					this.tLegend.SetRow(c, row+extended);
				}
				
				if (!exists)
				{
					var Port = new Label() { Name = "Port" + portNum.ToString(), Text = "Port " + portNum.ToString() + ":", ForeColor = System.Drawing.Color.White};
					this.tLegend.Controls.Add(Port, 0, rowsSpan);
					
					var checkBox = new CheckBox() { Name = "cbP" + portNum.ToString(), Text = "Show", ForeColor = System.Drawing.Color.WhiteSmoke};
					checkBox.Checked = true;
					checkBox.CheckedChanged += new EventHandler(portMeasurement_CheckedChanged);
					this.tLegend.Controls.Add(checkBox, 2, rowsSpan);
				}
				
				var voltSeries = portNum + 7;
				var currentSeries = (portNum * 2)-1;
				double selection_min = 0;
				double selection_max = 0;
				// With a "Selection" legend entry present, the statistics use only points inside
				// the X cursor selection of the first chart area and the selected Y range;
				// otherwise they use points whose value lies in the zoomed Y range.
				if (selected)
				{
					var X_1 = this.chart1.ChartAreas[0].CursorX.SelectionStart;
					var X_2 = this.chart1.ChartAreas[0].CursorX.SelectionEnd;
					selection_min = Math.Min(X_1, X_2);
					selection_max = Math.Max(X_1, X_2);
				}
				
				if (!current_only)
				{
					// The Where query is lazy, so Count, Max, Min and Average below each run the
					// filter again; an empty result shows "None".
					var arr = (selected)?
						this.chart1.Series[voltSeries].Points.Where(x =>
						                                               x.XValue >= selection_min && x.XValue <= selection_max
						                                               && x.YValues[0] >= SelectionDimensions.Y_min && x.YValues[0] <= SelectionDimensions.Y_max)
						:
						this.chart1.Series[voltSeries].Points.Where(x =>
						                                               x.YValues[0] >= ZoomDimensions.Y_min && x.YValues[0] <= ZoomDimensions.Y_max);
					string max = (arr.Count() > 0)? arr.Max( x => x.YValues[0]).ToString("0.00") + " V" : "None";
					string min = (arr.Count() > 0)? arr.Min( x => x.YValues[0]).ToString("0.00") + " V" : "None";
					string avg = (arr.Count() > 0)? arr.Average( x => x.YValues[0]).ToString("0.00") + " V" : "None";

					this.tLegend.Controls.Add(new Label() { Name = "v_max" + portNum.ToString(), Text = max, ForeColor = System.Drawing.Color.White}, 2, rowsSpan + 1);
					this.tLegend.Controls.Add(new Label() { Text = "V max:", ForeColor = System.Drawing.Color.White}, 0, rowsSpan + 1);

					this.tLegend.Controls.Add(new Label() { Name = "v_min" + portNum.ToString(), Text = min, ForeColor = System.Drawing.Color.White}, 2, rowsSpan + 2);
					this.tLegend.Controls.Add(new Label() { Text = "V min:", ForeColor = System.Drawing.Color.White}, 0, rowsSpan + 2);

					this.tLegend.Controls.Add(new Label() { Name = "v_avg" + portNum.ToString(), Text = avg, ForeColor = System.Drawing.Color.White}, 2, rowsSpan + 3);
					this.tLegend.Controls.Add(new Label() { Text = "V avg:", ForeColor = System.Drawing.Color.White}, 0, rowsSpan + 3);
				}
				
				if (currentEnabled)
				{
					var arr = (selected)?
						this.chart1.Series[currentSeries].Points.Where(x =>
						                                            x.XValue >= selection_min && x.XValue <= selection_max
						                                            && x.YValues[0] >= SelectionDimensions.Y2_min && x.YValues[0] <= SelectionDimensions.Y2_max)
						:
						this.chart1.Series[currentSeries].Points.Where(x => x.YValues[0] >= ZoomDimensions.Y2_min && x.YValues[0] <= ZoomDimensions.Y2_max);
					
					string max = "None", min = "None", avg = "None";
					if (arr.Count() > 0)
					{
						max = arr.Max( x => x.YValues[0]).ToString("0.00") + " A";
						min = arr.Min( x => x.YValues[0]).ToString("0.00") + " A";
						avg = arr.Average( x => x.YValues[0]).ToString("0.00") + " A";
					}
						
					// Value labels get names such as "i_max2" in column 2, and their captions go
					// in column 0; current rows start at rowsSpan+4, under the three voltage rows.
					this.tLegend.Controls.Add(new Label() { Name = "i_max" + portNum.ToString(), Text = max, ForeColor = System.Drawing.Color.White}, 2, rowsSpan + 4);
					this.tLegend.Controls.Add(new Label() { Text = "I max:", ForeColor = System.Drawing.Color.White}, 0, rowsSpan + 4);

					this.tLegend.Controls.Add(new Label() { Name = "i_min" + portNum.ToString(), Text = min, ForeColor = System.Drawing.Color.White}, 2, rowsSpan + 5);
					this.tLegend.Controls.Add(new Label() { Text = "I min:", ForeColor = System.Drawing.Color.White}, 0, rowsSpan + 5);

					this.tLegend.Controls.Add(new Label() { Name = "i_avg" + portNum.ToString(), Text = avg, ForeColor = System.Drawing.Color.White}, 2, rowsSpan + 6);
					this.tLegend.Controls.Add(new Label() { Text = "I avg:", ForeColor = System.Drawing.Color.White}, 0, rowsSpan + 6);
				}
				
				this.tLegend.ResumeLayout();
			}
			
			this.tLegend.Refresh();	//needed to remove 'shadows' in old legend
			return;
		}
		
		/// <summary>
		/// Only a Y-axis view change is handled: the old Y zoom is kept in the ZOOM_OLD fields, the
		/// new Y zoom becomes the visible range, and the Y view is redrawn.
		/// </summary>
		private void chart1_AxisViewChanged(object sender, ViewEventArgs e)
		{
			//zoomed
			if (e.Axis.AxisName.Equals(this.chart1.ChartAreas[0].AxisX.AxisName))
			{ return; }
			
			changeAxisX = false;
			
			//update Zoomed dimensions to new values
			ZOOM_OLD_Y_MIN = ZoomDimensions.Y_min;
			ZOOM_OLD_Y_MAX = ZoomDimensions.Y_max;
			ZoomDimensions.Y_min = e.NewPosition;
			ZoomDimensions.Y_max = e.NewPosition + e.NewSize;
			UpdateViewY(true, true);
			
			return;
		}
		
		/// <summary>
		/// Copies a moving cursor onto the same axis of every chart area so all port plots show one
		/// crosshair while dragging.
		/// </summary>
		private void chart1_CursorPositionChanging(object sender, CursorEventArgs e)
		{
			if (e.Axis.AxisName.Equals(this.chart1.ChartAreas[0].AxisX.AxisName))
			{ changeAxisX = true; }
			else
			{ changeAxisX = false; }
			
			foreach(var chartArea in this.chart1.ChartAreas)
			{
				if (changeAxisX) { chartArea.CursorX.Position = e.NewPosition; }
				else { chartArea.CursorY.Position = e.NewPosition; }
			}
			
			return;
		}
		
		/// <summary>
		/// Copies the selection being dragged to every chart area, then converts it into
		/// SelectionDimensions and, if measuring, updates the selection rows of the legend.
		/// </summary>
		private void chart1_SelectionRangeChanging(object sender, CursorEventArgs e)
		{
			if (e.Axis.AxisName.Equals(this.chart1.ChartAreas[0].AxisX.AxisName))
			{ changeAxisX = true; }
			else
			{ changeAxisX = false; }
			
			foreach(var chartArea in this.chart1.ChartAreas)
			{
				if (changeAxisX)
				{
					chartArea.CursorX.SelectionStart = e.NewSelectionStart;
					chartArea.CursorX.SelectionEnd = e.NewSelectionEnd;
				}
				else
				{
					chartArea.CursorY.SelectionStart = e.NewSelectionStart;
					chartArea.CursorY.SelectionEnd = e.NewSelectionEnd;
				}
			}
			
			var X_1 = this.chart1.ChartAreas[0].CursorX.SelectionStart;
			var X_2 = this.chart1.ChartAreas[0].CursorX.SelectionEnd;
			// which is true when the selection was dragged left to right; the larger end becomes
			// X_max whichever way it was drawn.
			var which = (X_1 - X_2 < 0);
			
			// Cursor X values count from the zoom start in displayed points; scaling by
			// TIME_PER_POINT / OG_TIME_PER_POINT and adding ZoomDimensions.X_min gives original
			// point indices, e.g. zoom start 1000, ratio 2 and selection 10..30 give 1020..1060.
			SelectionDimensions.X_max = ZoomDimensions.X_min + ((which)? X_2 : X_1) * (this.TIME_PER_POINT / this.OG_TIME_PER_POINT);
			SelectionDimensions.X_min = ZoomDimensions.X_min + ((which)? X_1 : X_2) * (this.TIME_PER_POINT / this.OG_TIME_PER_POINT);
			
			// Current limits are only worked out if some series whose name contains "Amps" is
			// enabled.
			bool currentExists = this.chart1.Series.Where(s => s.Name.Contains("Amps")).Any(s => s.Enabled);
			
			var Y_1 = this.chart1.ChartAreas[0].CursorY.SelectionStart;
			var Y_2 = this.chart1.ChartAreas[0].CursorY.SelectionEnd;
			var whichY = (Y_1 - Y_2 < 0);
			
			SelectionDimensions.Y_max = ((whichY)? Y_2 : Y_1);
			SelectionDimensions.Y_min = ((whichY)? Y_1 : Y_2);
			
			double curve_1 = 0;
			double curve_2 = 0;
			// The time difference is the selection width in displayed points times TIME_PER_POINT,
			// shown below in "us".
			double time_diff = Math.Abs(X_1 - X_2) * (this.TIME_PER_POINT);
			bool whichY2 = false;
			if (currentExists)
			{
				// Maps a volt-axis cursor value linearly onto the current axis using the full
				// graph ranges; with volts 0..10 and amps 0..2, a cursor at 5 gives 1.
				var mapped_Y2 = (Y_2 - GraphDimensions.Y_min) * (GraphDimensions.Y2_max - GraphDimensions.Y2_min) / (GraphDimensions.Y_max - GraphDimensions.Y_min) + GraphDimensions.Y2_min;
				curve_2 = mapped_Y2.Value;

				var mapped_Y1 = (Y_1 - GraphDimensions.Y_min) * (GraphDimensions.Y2_max - GraphDimensions.Y2_min) / (GraphDimensions.Y_max - GraphDimensions.Y_min) + GraphDimensions.Y2_min;
				curve_1 = mapped_Y1.Value;								
				
				whichY2 = (curve_1 - curve_2 < 0);
				SelectionDimensions.Y2_max = ((whichY2)? curve_2 : curve_1);
				SelectionDimensions.Y2_min = ((whichY2)? curve_1 : curve_2);
			} 
			
			// The legend rows right under the "Selection" label hold the time, voltage and, when
			// present, current differences in column 2.
			if (this.measureToolStripMenuItem.Checked)
			{
				this.tLegend.SuspendLayout();
				int extendedRow = -1;
				var selection = this.tLegend.Controls.Find("Selection", true);
				if (selection.Count() == 1)
				{
					extendedRow = this.tLegend.GetRow(selection[0]);
					Control timeDiff = this.tLegend.GetControlFromPosition(2, extendedRow+1);
					Control volDiff = this.tLegend.GetControlFromPosition(2, extendedRow+2);
					timeDiff.Text = time_diff.ToString() + " us";
					volDiff.Text = (SelectionDimensions.Y_max - SelectionDimensions.Y_min).ToString("0.000") + " V";
					if (currentExists)
					{
						Control currDiff = this.tLegend.GetControlFromPosition(2, extendedRow+3);
						currDiff.Text = (SelectionDimensions.Y2_max - SelectionDimensions.Y2_min).Value.ToString("0.000") + " A";
					}
				}
				this.tLegend.ResumeLayout();
			}
			
			return;
		}
		
		private void chart1_CursorPositionChanged(object sender, CursorEventArgs e)
		{
			if (e.Axis.AxisName.Equals(this.chart1.ChartAreas[0].AxisX.AxisName))
			{ changeAxisX = true; }
			else
			{ changeAxisX = false; }
			
			foreach(var chartArea in this.chart1.ChartAreas)
			{
				if (changeAxisX) { chartArea.CursorX.Position = e.NewPosition; }
				else { chartArea.CursorY.Position = e.NewPosition; }
			}
			
			return;
		}
		
		private void chart1_SelectionRangeChanged(object sender, CursorEventArgs e)
		{
			// A finished selection on an X axis sets a new time zoom: the four port areas share the
			// time axis, so every area's X axis has the same name and any of them will do.
			if (e.Axis.AxisName.Equals(this.chart1.ChartAreas[1].AxisX.AxisName))
			{ // sender's x-axis is zoom chart area's x-axis, seleciton has finished
				changeAxisX = true;

				// With the time checkbox set, the finished selection becomes the new time zoom,
				// and every cursor and selection is moved to -20 to clear it from view.
				if (this.cbTime.Checked)
				{
					//update Zoomed dimensions to new values
					ZoomDimensions.X_min = SelectionDimensions.X_min;
					ZoomDimensions.X_max = SelectionDimensions.X_max;

					//clear graph's selection
					foreach(var chartArea in this.chart1.ChartAreas)
					{ chartArea.CursorX.SetSelectionPosition(-20,-20); chartArea.CursorX.SetCursorPosition(-20); }

					// The full refresh and legend update happen here only when the volts checkbox
					// is clear.
					UpdateViewX(!this.cbVolts.Checked);
				}
			}
			else
			{ // selection finished on overall x or y axis
				// A finished volt-axis selection is only cleared from the plots here; the Y limits
				// were already stored while it was being dragged.
				if (this.cbVolts.Checked)
				{
					foreach(var chartArea in this.chart1.ChartAreas)
					{ chartArea.CursorY.SetSelectionPosition(-20,-20); chartArea.CursorY.SetCursorPosition(-20); }
					this.chart1.Invalidate();
				}
				changeAxisX = false;
			}
			
			// With measuring on, the legend is rebuilt after any finished selection.
			if (this.cbMeasure.Checked)
			{ updateLegend(true); }
			return;
		}

		/// <summary>
		/// Zooms around the mouse on the axis picked by the modifier keys: Shift over the current
		/// axis zooms current, Ctrl over the volt axis zooms volts, and other cases over the time
		/// range zoom time. Errors are reported through DisplayException.
		/// </summary>
		private void chart1_MouseWheel(object sender, MouseEventArgs e)
		{
			try {
				var chartArea = MouseInChartArea(this.chart1, e.Location);
				if (chartArea != null)
				{
					var mouseX = chartArea.AxisX.PixelPositionToValue(e.X);
					var mouseY = chartArea.AxisY.PixelPositionToValue(e.Y);

					// The current axis values stay NaN unless AxisY2 is enabled, so the Shift
					// branch cannot match without it; Shift outside the current range falls
					// through to the time zoom.
					double mouseY2 = double.NaN;
					double curveAxisMin = chartArea.AxisY.ScaleView.ViewMinimum;
					double curveAxisMax = chartArea.AxisY.ScaleView.ViewMaximum;
					double axisXMin = chartArea.AxisX.ScaleView.ViewMinimum;
					double axisXMax = chartArea.AxisX.ScaleView.ViewMaximum;

					double curveAxis2Min = double.NaN;
					double curveAxis2Max = double.NaN;
					var curveAxis2Exists = (chartArea.AxisY2.Enabled == AxisEnabled.True);
					if (curveAxis2Exists)
					{
						mouseY2 = chartArea.AxisY2.PixelPositionToValue(e.Y);
						curveAxis2Min = chartArea.AxisY2.ScaleView.ViewMinimum;
						curveAxis2Max = chartArea.AxisY2.ScaleView.ViewMaximum;
					}

					/* Handle Zoom from Y2 Axis (current) */
					if (curveAxis2Exists && 
					    (Control.ModifierKeys == Keys.Shift) &&
					    mouseY2 > curveAxis2Min && mouseY2 < curveAxis2Max)
					{
						// Scrolling down moves each bound a quarter of the way toward the mouse:
						// range 0..8 with the mouse at 4 becomes 1..7.
						if (e.Delta < 0) // Scrolled down
						{
							var newMin = ZoomDimensions.Y2_min.Value + (mouseY2 - ZoomDimensions.Y2_min.Value) / 4;
							var newMax = ZoomDimensions.Y2_max.Value - (ZoomDimensions.Y2_max.Value - mouseY2) / 4;

							// A zoom in that would leave less than six times the axis minimum view
							// size is ignored and leaves the view unchanged.
							if (newMax - newMin < chartArea.AxisY2.ScaleView.MinSize*6) 
							{ return; }
							
							//update new zoom axis for Y2 (current)
							ZoomDimensions.Y2_min = newMin;
							ZoomDimensions.Y2_max = newMax;
						}
						else if (e.Delta > 0) // Scrolled up
						{
							// Scrolling up pushes each bound a third further from the mouse,
							// clamped to the full graph range: 1..7 with the mouse at 4 returns to
							// 0..8.
							var newMin = ZoomDimensions.Y2_min.Value - (mouseY2 - ZoomDimensions.Y2_min.Value) / 3;
							var newMax = ZoomDimensions.Y2_max.Value + (ZoomDimensions.Y2_max.Value - mouseY2) / 3;
							//update new zoom axis (on Y axis) for Y2 (current)
							ZoomDimensions.Y2_min = Math.Max(GraphDimensions.Y2_min.Value, newMin);
							ZoomDimensions.Y2_max = Math.Min(GraphDimensions.Y2_max.Value, newMax);
						}
						
						UpdateViewY2(true);
					}
					/* Handle Zoom from Y Axis (volts) */
					else if ((Control.ModifierKeys == Keys.Control) &&
					         mouseY > curveAxisMin && mouseY < curveAxisMax)
					{
						// Same quarter-in, third-out zoom as for current, applied to the voltage
						// bounds and clamped to the graph's volt range.
						if (e.Delta < 0) // Scrolled down
						{
							var newMin = ZoomDimensions.Y_min + (mouseY - ZoomDimensions.Y_min) / 4;
							var newMax = ZoomDimensions.Y_max - (ZoomDimensions.Y_max - mouseY) / 4;

							if (newMax - newMin < chartArea.AxisY.ScaleView.MinSize*6) 
							{ return; }
							
							//update new zoom axis for Y
							ZoomDimensions.Y_min = newMin;
							ZoomDimensions.Y_max = newMax;
						}
						else if (e.Delta > 0) // Scrolled up
						{
							var newMin = ZoomDimensions.Y_min - (mouseY - ZoomDimensions.Y_min) / 3;
							var newMax = ZoomDimensions.Y_max + (ZoomDimensions.Y_max - mouseY) / 3;
							
							//update new zoom axis (on Y axis) for Y
							ZoomDimensions.Y_min = Math.Max(GraphDimensions.Y_min, newMin);
							ZoomDimensions.Y_max = Math.Min(GraphDimensions.Y_max, newMax);
						}
						
						UpdateViewY(true, false);
					}
					/* Handle Zoom from X Axix (time) */
					else if (mouseX > axisXMin && mouseX < axisXMax)
					{
						// Time distances in displayed points are scaled back to original points
						// and rounded up with Math.Ceiling before moving the zoom bounds; this
						// branch applies no clamp to the graph range.
						if (e.Delta < 0) // Scrolled down
						{
							//update new zoom axis for X
							ZoomDimensions.X_min = ZoomDimensions.X_min + Math.Ceiling((mouseX - axisXMin)*(this.TIME_PER_POINT / this.OG_TIME_PER_POINT) / 4);
							ZoomDimensions.X_max = ZoomDimensions.X_max - Math.Ceiling((axisXMax - mouseX)*(this.TIME_PER_POINT / this.OG_TIME_PER_POINT) / 4);
						}
						else if (e.Delta > 0) // Scrolled up
						{
							//update new zoom axis for X
							ZoomDimensions.X_min = ZoomDimensions.X_min - Math.Ceiling((mouseX - axisXMin)*(this.TIME_PER_POINT / this.OG_TIME_PER_POINT) / 3);
							ZoomDimensions.X_max = ZoomDimensions.X_max + Math.Ceiling((axisXMax - mouseX)*(this.TIME_PER_POINT / this.OG_TIME_PER_POINT) / 3);
						}
						UpdateViewX(true);
					}
				}
			} catch(Exception exc) {
				DisplayException("MouseWheel Event", exc);
			}
		}
		
		/// <summary>
		/// Reloads the chart's points for the current time zoom and sets the grid spacing;
		/// finishUpdate also repaints the chart and rebuilds the legend.
		/// </summary>
		private void UpdateViewX(bool finishUpdate = false)
		{
			this.chart1.SuspendLayout();
				
			// Data must be reloaded before counting, because the grid interval comes from the
			// number of points now in "Volts1".
			AddPointsToChart(ZoomDimensions.X_min, ZoomDimensions.X_max); //first, fill zoom-chart with appropriate data points

			double points_showing = this.chart1.Series["Volts1"].Points.Count();
			// Aims for five major grid lines: 1000 points give an interval of 200, and below
			// MIN_POINTS_SHOWN the interval is MIN_POINTS_SHOWN / 5.
			var new_major_interval = (points_showing > this.MIN_POINTS_SHOWN)? points_showing/5 : this.MIN_POINTS_SHOWN/5;
			
			foreach (var chartArea in this.chart1.ChartAreas)
			{
				chartArea.AxisX.MajorGrid.Interval = new_major_interval;
			}
			
			this.chart1.ResumeLayout();
			
			if (finishUpdate)
			{
				this.chart1.Refresh();
				updateLegend(false);
			}
		}
	}
}
