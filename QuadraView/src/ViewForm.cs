/*
 * Builds and refreshes a legend table (tLegend) beside a chart that shows per-division scales and
 * per-port voltage and current statistics. setupLegend rebuilds every row after the fixed header
 * and gives the value controls fixed names (cbI, TDiv, VDiv, IDiv, cbP1…, v_max1…, i_avg1…).
 * updateLegend finds those controls by name and rewrites only their text, either from the current
 * zoom or from a cursor selection, so setupLegend must run before it. Both methods read the bounds
 * in ZoomDimensions and assume one series layout: voltage for chart area n is series n+8 and
 * current is series 2n+1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace QuadraView
{
  public partial class ViewForm : Form
  {
    /// <summary>
    /// Rebuilds the legend rows from scratch: the division scales, an optional current row when any
    /// chart area has its secondary Y axis enabled, and four rows per visible chart area, plus
    /// three more when that area's current series is enabled.
    /// </summary>
    private void setupLegend()
    {
      // Layout is suspended while many controls are added and resumed once at the end.
      this.tLegend.SuspendLayout();
      double viewMinimum = this.chart1.ChartAreas[0].AxisX.ScaleView.ViewMinimum;
      double viewMaximum = this.chart1.ChartAreas[0].AxisX.ScaleView.ViewMaximum;
      // The X view is measured in points and split into five divisions, e.g. a view from 0 to 1000
      // gives 200 points per division, which is multiplied by TIME_PER_POINT and truncated to int;
      // a view under 5 points counts as 1 point per division.
      int timePerDiv = (int) ((viewMaximum - viewMinimum < 5.0 ? 1.0 : (viewMaximum - viewMinimum) / 5.0) * this.TIME_PER_POINT);
      double yMin = ViewForm.ZoomDimensions.Y_min;
      double yMax = ViewForm.ZoomDimensions.Y_max;
      // Five divisions over the Y range, e.g. 0 to 10 gives "2.000 V"; a range under 0.05 is shown
      // as 0.01.
      double voltsPerDiv = yMax - yMin < 0.05 ? 0.01 : (yMax - yMin) / 5.0;
      // An unset Y2 bound becomes 0, so with both bounds unset the range is 0 and the amps scale
      // falls back to 0.01.
      double y2Min = ViewForm.ZoomDimensions.Y2_min.GetValueOrDefault();
      double y2Max = ViewForm.ZoomDimensions.Y2_max.GetValueOrDefault();
      double ampsPerDiv = y2Max - y2Min < 0.05 ? 0.01 : (y2Max - y2Min) / 5.0;
      bool hasCurrentAxis = false;
      // True if at least one chart area has its secondary Y axis enabled; that decides whether the
      // current rows exist.
      foreach (ChartArea chartArea in this.chart1.ChartAreas)
      {
        if (chartArea.AxisY2.Enabled == AxisEnabled.True)
          hasCurrentAxis = true;
      }
      // Controls beyond the first six are disposed (which removes them) from the end, so the six
      // fixed legend controls added earlier always survive a rebuild; the fixed header must stay
      // at indices 0 to 5.
      for (int index = this.tLegend.Controls.Count; index > 6; --index)
        this.tLegend.Controls[index - 1].Dispose();
      // Takes RowCount down to 2 and drops one row style per removed row, leaving only the two
      // header rows before the rows below are added again.
      for (int count = this.tLegend.RowCount; count > 2; --count)
      {
        this.tLegend.RowCount--;
        this.tLegend.RowStyles.RemoveAt(this.tLegend.RowStyles.Count - 1);
      }
      // Header rows 0 to 1 plus rows 2 to 5 (Current, Time/Div, V/Div, A/Div) or rows 2 to 3
      // (Time/Div, V/Div).
      this.tLegend.RowCount = hasCurrentAxis ? 6 : 4;
      if (hasCurrentAxis)
      {
        Label currentColorLabel = new Label();
        currentColorLabel.BackColor = Color.LemonChiffon;
        currentColorLabel.ForeColor = SystemColors.ControlText;
        currentColorLabel.Size = new Size(20, 17);
        currentColorLabel.Location = new Point(86, 60);
        currentColorLabel.Font = new Font("Microsoft Sans Serif", 7.8f);
        currentColorLabel.Margin = new Padding(3, 3, 7, 4);
        currentColorLabel.Text = "";
        this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 21f));
        // Row 2 holds the caption in column 0, the colour swatch in column 1 and the "cbI" check
        // box in column 2.
        this.tLegend.Controls.Add(new Label()
        {
          Text = "Current",
          ForeColor = Color.WhiteSmoke
        }, 0, 2);
        this.tLegend.Controls.Add(currentColorLabel, 1, 2);
        CheckBox currentCheckBox = new CheckBox();
        currentCheckBox.Name = "cbI";
        currentCheckBox.Text = "Show";
        currentCheckBox.ForeColor = Color.WhiteSmoke;
        currentCheckBox.Checked = true;
        currentCheckBox.CheckedChanged += new EventHandler(this.checkBoxCurrent_CheckedChanged);
        this.tLegend.Controls.Add(currentCheckBox, 2, 2);
      }
      // These two styles cover the Time/Div and V/Div rows; with the current row they sit one row
      // lower.
      this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
      this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
      // The name "TDiv" is how updateLegend finds this label again.
      this.tLegend.Controls.Add(new Label()
      {
        Name = "TDiv",
        Text = timePerDiv.ToString() + " us",
        ForeColor = Color.White
      }, 2, hasCurrentAxis ? 3 : 2);
      this.tLegend.Controls.Add(new Label()
      {
        Text = "Time/Div",
        ForeColor = Color.White
      }, 0, hasCurrentAxis ? 3 : 2);
      this.tLegend.Controls.Add(new Label()
      {
        Name = "VDiv",
        Text = voltsPerDiv.ToString("0.000") + " V",
        ForeColor = Color.White
      }, 2, hasCurrentAxis ? 4 : 3);
      this.tLegend.Controls.Add(new Label()
      {
        Text = "V/Div",
        ForeColor = Color.White
      }, 0, hasCurrentAxis ? 4 : 3);
      if (hasCurrentAxis)
      {
        this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
        this.tLegend.Controls.Add(new Label()
        {
          Name = "IDiv",
          Text = ampsPerDiv.ToString("0.000") + " A",
          ForeColor = Color.White
        }, 2, hasCurrentAxis ? 5 : 4);
        this.tLegend.Controls.Add(new Label()
        {
          Text = "A/Div",
          ForeColor = Color.White
        }, 0, hasCurrentAxis ? 5 : 4);
      }
      // Each visible chart area gets its own block of rows, appended after the scale rows in
      // chart-area order.
      for (int index = 0; index < this.chart1.ChartAreas.Count; ++index)
      {
        if (this.chart1.ChartAreas[index].Visible)
        {
          // RowCount is raised first so RowCount - 4 to RowCount - 1 point at the new rows, e.g.
          // with the current row present the first visible area goes from 6 to 10 and uses rows 6
          // to 9.
          this.tLegend.RowCount += 4;
          this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 21f));
          this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
          this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
          this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
          Label portLabel = new Label();
          portLabel.Name = "Port" + (index + 1).ToString();
          portLabel.Text = "Port " + (index + 1).ToString() + ":";
          portLabel.ForeColor = Color.White;
          this.tLegend.Controls.Add(portLabel, 0, this.tLegend.RowCount - 4);
          CheckBox portCheckBox = new CheckBox();
          // updateLegend looks up "cbP1" to "cbP4" and skips a port's statistics while its box is
          // unchecked.
          portCheckBox.Name = "cbP" + (index + 1).ToString();
          portCheckBox.Text = "Show";
          portCheckBox.ForeColor = Color.WhiteSmoke;
          portCheckBox.Checked = true;
          portCheckBox.CheckedChanged += new EventHandler(this.portMeasurement_CheckedChanged);
          this.tLegend.Controls.Add(portCheckBox, 2, this.tLegend.RowCount - 4);
          // Filters only by Y value against the zoomed voltage range, across the whole series
          // regardless of the X view; Count, Max, Min and Average each run the filter again.
          IEnumerable<DataPoint> dataPoints = this.chart1.Series[index + 8].Points.Where(x => x.YValues[0] >= ViewForm.ZoomDimensions.Y_min && x.YValues[0] <= ViewForm.ZoomDimensions.Y_max);
          // An empty filter gives "None", because LINQ Max, Min and Average on an empty sequence
          // of doubles throw instead of returning a value.
          string vMax = dataPoints.Count() > 0 ? dataPoints.Max(x => x.YValues[0]).ToString("0.00") + " V" : "None";
          string vMin = dataPoints.Count() > 0 ? dataPoints.Min(x => x.YValues[0]).ToString("0.00") + " V" : "None";
          string vAvg = dataPoints.Count() > 0 ? dataPoints.Average(x => x.YValues[0]).ToString("0.00") + " V" : "None";
          Label vMaxLabel = new Label();
          vMaxLabel.Name = "v_max" + (index + 1).ToString();
          vMaxLabel.Text = vMax;
          vMaxLabel.ForeColor = Color.White;
          this.tLegend.Controls.Add(vMaxLabel, 2, this.tLegend.RowCount - 3);
          this.tLegend.Controls.Add(new Label()
          {
            Text = "V max:",
            ForeColor = Color.White
          }, 0, this.tLegend.RowCount - 3);
          Label vMinLabel = new Label();
          vMinLabel.Name = "v_min" + (index + 1).ToString();
          vMinLabel.Text = vMin;
          vMinLabel.ForeColor = Color.White;
          this.tLegend.Controls.Add(vMinLabel, 2, this.tLegend.RowCount - 2);
          this.tLegend.Controls.Add(new Label()
          {
            Text = "V min:",
            ForeColor = Color.White
          }, 0, this.tLegend.RowCount - 2);
          Label vAvgLabel = new Label();
          vAvgLabel.Name = "v_avg" + (index + 1).ToString();
          vAvgLabel.Text = vAvg;
          vAvgLabel.ForeColor = Color.White;
          this.tLegend.Controls.Add(vAvgLabel, 2, this.tLegend.RowCount - 1);
          this.tLegend.Controls.Add(new Label()
          {
            Text = "V avg:",
            ForeColor = Color.White
          }, 0, this.tLegend.RowCount - 1);
          // The current block follows this port's voltage rows directly, so later ports move down
          // three rows when it is present.
          if (this.chart1.Series[index * 2 + 1].Enabled)
          {
            this.tLegend.RowCount += 3;
            this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            // Y2_min and Y2_max are nullable, and a comparison with null is false, so an unset
            // bound lets no points through and the labels read "None".
            IEnumerable<DataPoint> source = this.chart1.Series[index * 2 + 1].Points.Where(x => x.YValues[0] >= ViewForm.ZoomDimensions.Y2_min && x.YValues[0] <= ViewForm.ZoomDimensions.Y2_max);
            string iMax = source.Count() > 0 ? source.Max(x => x.YValues[0]).ToString("0.00") + " A" : "None";
            string iMin = source.Count() > 0 ? source.Min(x => x.YValues[0]).ToString("0.00") + " A" : "None";
            string iAvg = source.Count() > 0 ? source.Average(x => x.YValues[0]).ToString("0.00") + " A" : "None";
            Label iMaxLabel = new Label();
            iMaxLabel.Name = "i_max" + (index + 1).ToString();
            iMaxLabel.Text = iMax;
            iMaxLabel.ForeColor = Color.White;
            this.tLegend.Controls.Add(iMaxLabel, 2, this.tLegend.RowCount - 3);
            this.tLegend.Controls.Add(new Label()
            {
              Text = "I max:",
              ForeColor = Color.White
            }, 0, this.tLegend.RowCount - 3);
            Label iMinLabel = new Label();
            iMinLabel.Name = "i_min" + (index + 1).ToString();
            iMinLabel.Text = iMin;
            iMinLabel.ForeColor = Color.White;
            this.tLegend.Controls.Add(iMinLabel, 2, this.tLegend.RowCount - 2);
            this.tLegend.Controls.Add(new Label()
            {
              Text = "I min:",
              ForeColor = Color.White
            }, 0, this.tLegend.RowCount - 2);
            Label iAvgLabel = new Label();
            iAvgLabel.Name = "i_avg" + (index + 1).ToString();
            iAvgLabel.Text = iAvg;
            iAvgLabel.ForeColor = Color.White;
            this.tLegend.Controls.Add(iAvgLabel, 2, this.tLegend.RowCount - 1);
            this.tLegend.Controls.Add(new Label()
            {
              Text = "I avg:",
              ForeColor = Color.White
            }, 0, this.tLegend.RowCount - 1);
          }
        }
      }
      this.tLegend.ResumeLayout();
    }

    /// <summary>
    /// Refreshes the text of the controls that setupLegend created, without adding or removing any;
    /// with selection_on the statistics come from the cursor selection instead of the zoom, and the
    /// division labels are left unchanged.
    /// </summary>
    private void updateLegend(bool selection_on = false)
    {
      this.tLegend.SuspendLayout();
      // Each entry holds the position in tLegend.Controls of a named control, or -1 when it is
      // missing.
      int[] controlIndices = new int[12];
      Control[] found = new Control[0];
      int i = 0;
      while (i < 12)
      {
        // Entries 0 to 3 are cbI, TDiv, VDiv and IDiv, and entries 4 to 7 are cbP1 to cbP4; when i
        // is 8 or more the previous search result is kept.
        found = i == 0 ? this.tLegend.Controls.Find("cbI", true) : (i == 1 ? this.tLegend.Controls.Find("TDiv", true) : (i == 2 ? this.tLegend.Controls.Find("VDiv", true) : (i == 3 ? this.tLegend.Controls.Find("IDiv", true) : (i > 3 && i < 8 ? this.tLegend.Controls.Find("cbP" + (i - 3).ToString(), true) : found))));
        // -1 when the name matches no control or more than one, and every later use checks for -1
        // first.
        controlIndices[i] = found.Count() != 1 ? -1 : this.tLegend.Controls.IndexOf(found[0]);
        ++i;
      }
      double selection_xmin = 0.0;
      double selection_xmax = 0.0;
      // The division labels are only recalculated from the current view, using the same formulas
      // as setupLegend.
      if (!selection_on)
      {
        double viewMinimum = this.chart1.ChartAreas[0].AxisX.ScaleView.ViewMinimum;
        double viewMaximum = this.chart1.ChartAreas[0].AxisX.ScaleView.ViewMaximum;
        int timePerDiv = (int) ((viewMaximum - viewMinimum < 5.0 ? 1.0 : (viewMaximum - viewMinimum) / 5.0) * this.TIME_PER_POINT);
        double yMin = ViewForm.ZoomDimensions.Y_min;
        double yMax = ViewForm.ZoomDimensions.Y_max;
        double voltsPerDiv = yMax - yMin < 0.05 ? 0.01 : (yMax - yMin) / 5.0;
        double y2Min = ViewForm.ZoomDimensions.Y2_min.GetValueOrDefault();
        double y2Max = ViewForm.ZoomDimensions.Y2_max.GetValueOrDefault();
        double ampsPerDiv = y2Max - y2Min < 0.05 ? 0.01 : (y2Max - y2Min) / 5.0;
        if (controlIndices[1] != -1)
          this.tLegend.Controls[controlIndices[1]].Text = timePerDiv.ToString() + " us";
        if (controlIndices[2] != -1)
          this.tLegend.Controls[controlIndices[2]].Text = voltsPerDiv.ToString("0.000") + " V";
        if (controlIndices[3] != -1)
          this.tLegend.Controls[controlIndices[3]].Text = ampsPerDiv.ToString("0.000") + " A";
      }
      else
      {
        // The selection may be dragged in either direction, so Min and Max put the ends in order,
        // e.g. start 300 and end 120 give 120 to 300.
        double xiStart = this.chart1.ChartAreas[0].CursorX.SelectionStart;
        double xiEnd = this.chart1.ChartAreas[0].CursorX.SelectionEnd;
        selection_xmin = Math.Min(xiStart, xiEnd);
        selection_xmax = Math.Max(xiStart, xiEnd);
      }
      for (int area = 0; area < this.chart1.ChartAreas.Count; ++area)
      {
        // Area n uses entry n + 4; an unchecked port is skipped and its labels keep their earlier
        // text.
        if (controlIndices[area + 4] != -1 && ((CheckBox) this.tLegend.Controls[controlIndices[area + 4]]).Checked)
        {
          // Without a selection the filter matches setupLegend; with one, a point must lie inside
          // the selected X span and inside the SelectionDimensions voltage range.
          IEnumerable<DataPoint> dataPoints = !selection_on ? this.chart1.Series[area + 8].Points.Where(x => x.YValues[0] >= ViewForm.ZoomDimensions.Y_min && x.YValues[0] <= ViewForm.ZoomDimensions.Y_max) : this.chart1.Series[area + 8].Points.Where(x =>
          {
            if (x.XValue >= selection_xmin && x.XValue <= selection_xmax && x.YValues[0] >= ViewForm.SelectionDimensions.Y_min)
              return x.YValues[0] <= ViewForm.SelectionDimensions.Y_max;
            return false;
          });
          // As in setupLegend, an empty filter gives "None" instead of calling Max, Min or Average
          // on no points.
          string vMax = dataPoints.Count() > 0 ? dataPoints.Max(x => x.YValues[0]).ToString("0.00") + " V" : "None";
          string vMin = dataPoints.Count() > 0 ? dataPoints.Min(x => x.YValues[0]).ToString("0.00") + " V" : "None";
          string vAvg = dataPoints.Count() > 0 ? dataPoints.Average(x => x.YValues[0]).ToString("0.00") + " V" : "None";
          // Find also searches nested controls, and a label changes only when exactly one control
          // carries the name.
          found = this.tLegend.Controls.Find("v_max" + (area + 1).ToString(), true);
          if (found.Count() == 1)
            found[0].Text = vMax;
          found = this.tLegend.Controls.Find("v_min" + (area + 1).ToString(), true);
          if (found.Count() == 1)
            found[0].Text = vMin;
          found = this.tLegend.Controls.Find("v_avg" + (area + 1).ToString(), true);
          if (found.Count() == 1)
            found[0].Text = vAvg;
          // Current statistics change only when the cbI box exists and is checked and this area's
          // current series is enabled; otherwise the current labels keep their previous text.
          if (controlIndices[0] != -1 && ((CheckBox) this.tLegend.Controls[controlIndices[0]]).Checked && this.chart1.Series[area * 2 + 1].Enabled)
          {
            // With a selection, a current point must be inside the selected X span and inside the
            // SelectionDimensions Y2 range; nullable bounds that are unset match nothing.
            IEnumerable<DataPoint> source = !selection_on ? this.chart1.Series[area * 2 + 1].Points.Where(x => x.YValues[0] >= ViewForm.ZoomDimensions.Y2_min && x.YValues[0] <= ViewForm.ZoomDimensions.Y2_max) : this.chart1.Series[area * 2 + 1].Points.Where(x =>
            {
              if (x.XValue >= selection_xmin && x.XValue <= selection_xmax)
                return x.YValues[0] >= ViewForm.SelectionDimensions.Y2_min && x.YValues[0] <= ViewForm.SelectionDimensions.Y2_max;
              return false;
            });
            string iMax = source.Count() > 0 ? source.Max(x => x.YValues[0]).ToString("0.00") + " A" : "None";
            string iMin = source.Count() > 0 ? source.Min(x => x.YValues[0]).ToString("0.00") + " A" : "None";
            string iAvg = source.Count() > 0 ? source.Average(x => x.YValues[0]).ToString("0.00") + " A" : "None";
            found = this.tLegend.Controls.Find("i_max" + (area + 1).ToString(), true);
            if (found.Count() == 1)
              found[0].Text = iMax;
            found = this.tLegend.Controls.Find("i_min" + (area + 1).ToString(), true);
            if (found.Count() == 1)
              found[0].Text = iMin;
            found = this.tLegend.Controls.Find("i_avg" + (area + 1).ToString(), true);
            if (found.Count() == 1)
              found[0].Text = iAvg;
          }
        }
      }
      this.tLegend.ResumeLayout();
    }
  }
}
