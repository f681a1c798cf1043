// Stands in for the chart control (System.Windows.Forms.DataVisualization.Charting.Chart), which
// Mono leaves unimplemented: it paints each visible area's enabled series as lines with per-point
// colours, and turns mouse drags and clicks into the cursor, selection and axis-view events.
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        // Pixels kept round each plot rectangle for the axis labels.
        const int LeftMargin = 48, RightMargin = 48, TopMargin = 6, BottomMargin = 16;
        // A drag shorter than this many pixels is a click.
        const int DragPixels = 3;

        ChartArea dragArea;
        Point dragStart;
        bool dragging;

        public Chart()
        {
            ChartAreas = new ChartAreaCollection(this);
            Series = new SeriesCollection(this);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        }

        public ChartAreaCollection ChartAreas { get; private set; }
        public SeriesCollection Series { get; private set; }

        /// <summary>A finished selection zoomed an axis.</summary>
        public event EventHandler<ViewEventArgs> AxisViewChanged;
        public event EventHandler<CursorEventArgs> CursorPositionChanging;
        public event EventHandler<CursorEventArgs> CursorPositionChanged;
        /// <summary>A drag moved an axis's selection.</summary>
        public event EventHandler<CursorEventArgs> SelectionRangeChanging;
        /// <summary>A drag ended.</summary>
        public event EventHandler<CursorEventArgs> SelectionRangeChanged;
        public event EventHandler<ChartPaintEventArgs> PrePaint;
        public event EventHandler<ChartPaintEventArgs> PostPaint;

        /// <summary>Gives the visible areas equal slices of the height, top to bottom in their order.</summary>
        internal void ArrangeAreas()
        {
            int visible = 0;
            foreach (ChartArea area in ChartAreas)
                if (area.Visible) visible++;
            int n = 0;
            foreach (ChartArea area in ChartAreas)
            {
                ElementPosition p = area.Place;
                p.X = 0;
                p.Width = 100;
                p.Height = visible == 0 ? 0 : 100f / visible;
                p.Y = area.Visible ? n++ * p.Height : 0;
            }
        }

        /// <summary>Pixel rectangle in which an area plots, inside its margins.</summary>
        internal RectangleF PlotRectangle(ChartArea area)
        {
            ElementPosition p = area.Position;
            float left = p.X * Width / 100f + LeftMargin, top = p.Y * Height / 100f + TopMargin;
            float width = p.Width * Width / 100f - LeftMargin - RightMargin;
            float height = p.Height * Height / 100f - TopMargin - BottomMargin;
            return new RectangleF(left, top, Math.Max(width, 1), Math.Max(height, 1));
        }

        ChartArea AreaAt(Point pixel)
        {
            foreach (ChartArea area in ChartAreas)
                if (area.Visible && PlotRectangle(area).Contains(pixel)) return area;
            return null;
        }

        #region Painting
        protected override void OnPaint(PaintEventArgs e)
        {
            // Raised once per paint with empty arguments, whereas the real control raises PrePaint
            // and PostPaint for each chart element it draws and names that element in the
            // arguments.
            PrePaint?.Invoke(this, new ChartPaintEventArgs());
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            using (Font font = new Font(Font.FontFamily, 7f))
            {
                foreach (ChartArea area in ChartAreas)
                    if (area.Visible) PaintArea(g, area, font);
            }
            base.OnPaint(e);
            PostPaint?.Invoke(this, new ChartPaintEventArgs());
        }

        void PaintArea(Graphics g, ChartArea area, Font font)
        {
            RectangleF plot = PlotRectangle(area);
            using (Pen grid = new Pen(Color.FromArgb(70, 70, 70)))
            using (Brush text = new SolidBrush(ForeColor))
            {
                PaintGrid(g, area.AxisX, plot, grid, text, font);
                PaintGrid(g, area.AxisY, plot, grid, text, font);
                if (area.AxisY2.Enabled == AxisEnabled.True)
                    PaintGrid(g, area.AxisY2, plot, null, text, font);
                g.DrawRectangle(Pens.Gray, plot.X, plot.Y, plot.Width, plot.Height);
            }
            // One pixel past the frame, so a series on an edge of the plot (at its axis minimum
            // or maximum) is drawn over the frame, as the Windows chart draws it.
            g.SetClip(RectangleF.Inflate(plot, 1, 1));
            foreach (Series series in Series)
                if (series.Enabled && series.ChartArea == area.Name) PaintSeries(g, area, series);
            PaintCursor(g, area.CursorX, plot, true);
            PaintCursor(g, area.CursorY, plot, false);
            g.ResetClip();
        }

        /// <summary>Grid lines (when a pen is given) and labels at each MajorGrid.Interval of the view.</summary>
        static void PaintGrid(Graphics g, Axis axis, RectangleF plot, Pen pen, Brush text, Font font)
        {
            double min = axis.ScaleView.ViewMinimum, max = axis.ScaleView.ViewMaximum;
            if (!(max > min)) return;
            double step = axis.MajorGrid.Interval;
            if (double.IsNaN(step) || step <= 0 || (max - min) / step > 50) step = (max - min) / 5;
            for (double v = Math.Ceiling(min / step - 1e-9) * step; v <= max + step * 1e-9; v += step)
            {
                float pixel = (float)axis.ValueToPixelPosition(v);
                string label = Math.Abs(v) < step * 1e-9 ? "0" : v.ToString("0.###");
                SizeF size = g.MeasureString(label, font);
                if (axis.AxisName == AxisName.X)
                {
                    if (pen != null) g.DrawLine(pen, pixel, plot.Top, pixel, plot.Bottom);
                    g.DrawString(label, font, text, pixel - size.Width / 2, plot.Bottom + 1);
                }
                else if (axis.AxisName == AxisName.Y)
                {
                    if (pen != null) g.DrawLine(pen, plot.Left, pixel, plot.Right, pixel);
                    g.DrawString(label, font, text, plot.Left - size.Width - 2, pixel - size.Height / 2);
                }
                else
                    g.DrawString(label, font, text, plot.Right + 2, pixel - size.Height / 2);
            }
        }

        /// <summary>
        /// Joins the points with lines. The line into a point takes the point's Color and
        /// BorderWidth when they are set, else the series' own; such points also get a dot.
        /// </summary>
        static void PaintSeries(Graphics g, ChartArea area, Series series)
        {
            Axis y = series.YAxisType == AxisType.Secondary ? area.AxisY2 : area.AxisY;
            // Every series is drawn as joined lines, whereas the real control draws each series by
            // its ChartType.
            using (Pen line = new Pen(series.Color, series.BorderWidth))
            {
                PointF last = PointF.Empty;
                for (int i = 0; i < series.Points.Count; i++)
                {
                    DataPoint p = series.Points[i];
                    PointF at = new PointF(Pixel(area.AxisX, p.XValue), Pixel(y, p.YValues[0]));
                    if (p.Color.IsEmpty)
                    {
                        if (i > 0) g.DrawLine(line, last, at);
                    }
                    else
                    {
                        int width = p.BorderWidth > 0 ? p.BorderWidth : series.BorderWidth;
                        using (Pen own = new Pen(p.Color, width))
                        using (Brush dot = new SolidBrush(p.Color))
                        {
                            if (i > 0) g.DrawLine(own, last, at);
                            g.FillEllipse(dot, at.X - width, at.Y - width, 2 * width, 2 * width);
                        }
                    }
                    last = at;
                }
            }
        }

        // Pixels far outside the plot are held back so the drawing library gets sane numbers.
        static float Pixel(Axis axis, double value)
        {
            return (float)Math.Max(-1e5, Math.Min(1e5, axis.ValueToPixelPosition(value)));
        }

        static void PaintCursor(Graphics g, Cursor cursor, RectangleF plot, bool vertical)
        {
            double a = cursor.SelectionStart, b = cursor.SelectionEnd;
            if (!double.IsNaN(a) && !double.IsNaN(b) && a != b)
            {
                float pa = Pixel(cursor.Axis, a), pb = Pixel(cursor.Axis, b);
                using (Brush band = new SolidBrush(Color.FromArgb(60, Color.LightSkyBlue)))
                {
                    if (vertical) g.FillRectangle(band, Math.Min(pa, pb), plot.Top, Math.Abs(pa - pb), plot.Height);
                    else g.FillRectangle(band, plot.Left, Math.Min(pa, pb), plot.Width, Math.Abs(pa - pb));
                }
            }
            if (!double.IsNaN(cursor.Position))
            {
                float p = Pixel(cursor.Axis, cursor.Position);
                if (vertical) g.DrawLine(Pens.Red, p, plot.Top, p, plot.Bottom);
                else g.DrawLine(Pens.Red, plot.Left, p, plot.Right, p);
            }
        }
        #endregion

        #region Mouse
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                dragArea = AreaAt(e.Location);
                dragStart = e.Location;
                dragging = false;
            }
            base.OnMouseDown(e);
        }

        /// <summary>A left drag in an area selects from the press point on each axis whose cursor allows it.</summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragArea != null && (e.Button & MouseButtons.Left) != 0)
            {
                if (Math.Abs(e.X - dragStart.X) >= DragPixels || Math.Abs(e.Y - dragStart.Y) >= DragPixels)
                    dragging = true;
                if (dragging)
                {
                    RectangleF plot = PlotRectangle(dragArea);
                    Select(dragArea.CursorX, dragStart.X, Math.Max(plot.Left, Math.Min(plot.Right, e.X)));
                    Select(dragArea.CursorY, dragStart.Y, Math.Max(plot.Top, Math.Min(plot.Bottom, e.Y)));
                }
            }
            base.OnMouseMove(e);
        }

        void Select(Cursor cursor, double fromPixel, double toPixel)
        {
            if (!cursor.IsUserSelectionEnabled) return;
            double start = cursor.Axis.PixelPositionToValue(fromPixel), end = cursor.Axis.PixelPositionToValue(toPixel);
            cursor.SetSelectionPosition(start, end);
            SelectionRangeChanging?.Invoke(this, new CursorEventArgs(cursor.Axis, cursor.Position, start, end));
        }

        /// <summary>
        /// The end of a drag raises SelectionRangeChanged for each selecting axis, then zooms each
        /// zoomable one to its selection (raising AxisViewChanged). A click places the cursors.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            ChartArea area = dragArea;
            dragArea = null;
            if (area != null && e.Button == MouseButtons.Left)
            {
                if (dragging)
                {
                    Cursor[] cursors = { area.CursorX, area.CursorY };
                    double[][] ranges = new double[2][];
                    for (int i = 0; i < 2; i++)
                    {
                        if (!cursors[i].IsUserSelectionEnabled) continue;
                        ranges[i] = new[] { cursors[i].SelectionStart, cursors[i].SelectionEnd };
                        SelectionRangeChanged?.Invoke(this, new CursorEventArgs(cursors[i].Axis, cursors[i].Position, ranges[i][0], ranges[i][1]));
                    }
                    for (int i = 0; i < 2; i++)
                        if (ranges[i] != null) ZoomTo(cursors[i], ranges[i][0], ranges[i][1]);
                }
                else
                {
                    Place(area.CursorX, e.X);
                    Place(area.CursorY, e.Y);
                }
            }
            dragging = false;
            base.OnMouseUp(e);
        }

        void ZoomTo(Cursor cursor, double start, double end)
        {
            AxisScaleView view = cursor.Axis.ScaleView;
            double size = Math.Abs(end - start);
            if (!view.Zoomable || double.IsNaN(size) || size == 0 || size < view.MinSize) return;
            double position = Math.Min(start, end);
            view.Zoom(position, size, DateTimeIntervalType.Number, true);
            cursor.SetSelectionPosition(double.NaN, double.NaN);
            AxisViewChanged?.Invoke(this, new ViewEventArgs(cursor.Axis, position, size));
        }

        void Place(Cursor cursor, double pixel)
        {
            if (!cursor.IsUserEnabled) return;
            double value = cursor.Axis.PixelPositionToValue(pixel);
            CursorPositionChanging?.Invoke(this, new CursorEventArgs(cursor.Axis, value, cursor.SelectionStart, cursor.SelectionEnd));
            cursor.SetCursorPosition(value);
            CursorPositionChanged?.Invoke(this, new CursorEventArgs(cursor.Axis, value, cursor.SelectionStart, cursor.SelectionEnd));
        }
        #endregion
    }
}
