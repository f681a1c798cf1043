// Stands in for the chart control's data classes (System.Windows.Forms.DataVisualization.Charting),
// which Mono leaves unimplemented: areas, axes, scale views, cursors, series and points, kept as
// data; a change that shows on screen asks the owning Chart to repaint.
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum AxisName { X, Y, Y2 }
    public enum AxisEnabled { Auto, True, False }
    public enum AxisType { Primary, Secondary }
    public enum ChartDashStyle { NotSet, Solid }
    public enum DateTimeIntervalType { Auto, Number }

    public abstract class ChartNamedElement
    {
        public string Name { get; set; }
        internal Chart Chart;
        internal void Changed() { if (Chart != null) Chart.Invalidate(); }
    }

    /// <summary>Elements by index or by name; an added element joins the chart.</summary>
    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        readonly Chart chart;
        internal ChartNamedElementCollection(Chart chart) { this.chart = chart; }

        public T this[string name]
        {
            get
            {
                foreach (T item in this)
                    if (item.Name == name) return item;
                throw new ArgumentException("No chart element named '" + name + "'.");
            }
        }

        protected override void InsertItem(int index, T item)
        {
            item.Chart = chart;
            base.InsertItem(index, item);
            chart.Invalidate();
        }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea>
    {
        internal ChartAreaCollection(Chart chart) : base(chart) { }
    }

    public class SeriesCollection : ChartNamedElementCollection<Series>
    {
        internal SeriesCollection(Chart chart) : base(chart) { }
    }

    /// <summary>Place of an area in the chart, in percent of its width and height.</summary>
    public class ElementPosition
    {
        public float X { get; internal set; }
        public float Y { get; internal set; }
        public float Width { get; internal set; }
        public float Height { get; internal set; }
        public float Right { get { return X + Width; } }
        public float Bottom { get { return Y + Height; } }
    }

    public class ChartArea : ChartNamedElement
    {
        bool visible = true;
        readonly ElementPosition position = new ElementPosition();

        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis(this, AxisName.X);
            AxisY = new Axis(this, AxisName.Y);
            // AxisY2 starts as False and gets labels only when set to True, whereas the real
            // control's default of Auto shows the secondary axis once a series uses it.
            AxisY2 = new Axis(this, AxisName.Y2) { Enabled = AxisEnabled.False };
            CursorX = new Cursor(this, AxisX);
            CursorY = new Cursor(this, AxisY);
        }

        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Axis AxisY2 { get; private set; }
        public Cursor CursorX { get; private set; }
        public Cursor CursorY { get; private set; }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; Changed(); }
        }

        /// <summary>The visible areas share the chart's height, stacked in their order.</summary>
        public ElementPosition Position
        {
            get
            {
                if (Chart != null) Chart.ArrangeAreas();
                return position;
            }
        }

        internal ElementPosition Place { get { return position; } }
    }

    public class Grid
    {
        readonly Axis axis;
        double interval = double.NaN;
        internal Grid(Axis axis) { this.axis = axis; }

        /// <summary>Value step between grid lines; NaN draws five divisions of the view.</summary>
        public double Interval
        {
            get { return interval; }
            set { interval = value; axis.Area.Changed(); }
        }
    }

    public class Axis
    {
        AxisEnabled enabled = AxisEnabled.Auto;
        double minimum = double.NaN, maximum = double.NaN;

        internal Axis(ChartArea area, AxisName name)
        {
            Area = area;
            AxisName = name;
            MajorGrid = new Grid(this);
            ScaleView = new AxisScaleView(this);
        }

        internal ChartArea Area { get; private set; }
        public AxisName AxisName { get; private set; }
        public Grid MajorGrid { get; private set; }
        public AxisScaleView ScaleView { get; private set; }

        public AxisEnabled Enabled
        {
            get { return enabled; }
            set { enabled = value; Area.Changed(); }
        }

        /// <summary>Low end of the axis; NaN reads as 0.</summary>
        public double Minimum
        {
            get { return minimum; }
            set { minimum = value; Area.Changed(); }
        }

        /// <summary>High end of the axis; NaN reads as one unit above the low end.</summary>
        public double Maximum
        {
            get { return maximum; }
            set { maximum = value; Area.Changed(); }
        }

        /// <summary>
        /// An axis without limits reads here as 0 to 1, whereas the real control works out unset
        /// limits from the series data.
        /// </summary>
        internal double Low { get { return double.IsNaN(minimum) ? 0 : minimum; } }
        internal double High { get { return double.IsNaN(maximum) ? Low + 1 : maximum; } }
        bool Horizontal { get { return AxisName == AxisName.X; } }

        /// <summary>Axis value at a pixel of the chart, through the area's plot rectangle and this view.</summary>
        public double PixelPositionToValue(double position)
        {
            RectangleF plot = Area.Chart.PlotRectangle(Area);
            double min = ScaleView.ViewMinimum, max = ScaleView.ViewMaximum;
            if (Horizontal)
                return min + (position - plot.Left) / plot.Width * (max - min);
            return min + (plot.Bottom - position) / plot.Height * (max - min);
        }

        internal double ValueToPixelPosition(double value)
        {
            RectangleF plot = Area.Chart.PlotRectangle(Area);
            double min = ScaleView.ViewMinimum, max = ScaleView.ViewMaximum;
            double part = max > min ? (value - min) / (max - min) : 0;
            return Horizontal ? plot.Left + part * plot.Width : plot.Bottom - part * plot.Height;
        }
    }

    /// <summary>The shown part of an axis: Position and Size when zoomed, else the whole axis.</summary>
    public class AxisScaleView
    {
        readonly Axis axis;
        double position = double.NaN, size = double.NaN;

        internal AxisScaleView(Axis axis)
        {
            this.axis = axis;
            Zoomable = true;
            MinSize = double.NaN;
        }

        public bool Zoomable { get; set; }
        public double MinSize { get; set; }
        public DateTimeIntervalType SizeType { get; set; }

        public double Position
        {
            get { return position; }
            set { position = value; axis.Area.Changed(); }
        }

        public double Size
        {
            get { return size; }
            set { size = value; axis.Area.Changed(); }
        }

        public double ViewMinimum { get { return double.IsNaN(position) ? axis.Low : position; } }
        public double ViewMaximum { get { return double.IsNaN(size) ? axis.High : ViewMinimum + size; } }

        public void Zoom(double viewStart, double viewEnd)
        {
            Position = viewStart;
            Size = viewEnd - viewStart;
        }

        /// <summary>
        /// saveState is ignored and no history is kept, whereas the real control saves the previous
        /// view so that ZoomReset can restore it.
        /// </summary>
        public void Zoom(double viewPosition, double viewSize, DateTimeIntervalType viewSizeType, bool saveState)
        {
            Position = viewPosition;
            Size = viewSize;
            SizeType = viewSizeType;
        }
    }

    /// <summary>A cursor line and a selected range on one axis of an area; NaN means none.</summary>
    public class Cursor
    {
        readonly ChartArea area;
        double position = double.NaN, selectionStart = double.NaN, selectionEnd = double.NaN;

        internal Cursor(ChartArea area, Axis axis)
        {
            this.area = area;
            Axis = axis;
        }

        internal Axis Axis { get; private set; }
        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }

        public double Position
        {
            get { return position; }
            set { position = value; area.Changed(); }
        }

        public double SelectionStart
        {
            get { return selectionStart; }
            set { selectionStart = value; area.Changed(); }
        }

        public double SelectionEnd
        {
            get { return selectionEnd; }
            set { selectionEnd = value; area.Changed(); }
        }

        public void SetCursorPosition(double newPosition)
        {
            Position = newPosition;
        }

        public void SetSelectionPosition(double newStart, double newEnd)
        {
            SelectionStart = newStart;
            SelectionEnd = newEnd;
        }
    }

    public class Series : ChartNamedElement
    {
        bool enabled = true;

        public Series(string name)
        {
            Name = name;
            BorderWidth = 1;
            Points = new DataPointCollection(this);
        }

        /// <summary>Name of the area the series is drawn in.</summary>
        public string ChartArea { get; set; }
        public AxisType YAxisType { get; set; }
        public Color Color { get; set; }
        public int BorderWidth { get; set; }
        public DataPointCollection Points { get; private set; }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; Changed(); }
        }
    }

    /// <summary>One point; a set Color and BorderWidth draw the line into it in that colour and width.</summary>
    public class DataPoint
    {
        public DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            YValues = new double[] { yValue };
        }

        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public Color Color { get; set; }
        /// <summary>
        /// BorderColor and BorderDashStyle are stored but never drawn by this Chart, unlike the
        /// real control, which draws point borders with them.
        /// </summary>
        public Color BorderColor { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public int BorderWidth { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        readonly Series series;
        internal DataPointCollection(Series series) { this.series = series; }

        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
            return Count - 1;
        }

        /// <summary>Adds a point at the next index on X.</summary>
        public DataPoint Add(double yValue)
        {
            DataPoint point = new DataPoint(Count, yValue);
            Add(point);
            return point;
        }

        protected override void InsertItem(int index, DataPoint item)
        {
            base.InsertItem(index, item);
            series.Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            series.Changed();
        }
    }

    public class ViewEventArgs : EventArgs
    {
        public ViewEventArgs(Axis axis, double newPosition, double newSize)
        {
            Axis = axis;
            NewPosition = newPosition;
            NewSize = newSize;
        }

        public Axis Axis { get; private set; }
        public double NewPosition { get; private set; }
        public double NewSize { get; private set; }
    }

    public class CursorEventArgs : EventArgs
    {
        public CursorEventArgs(Axis axis, double newPosition, double newSelectionStart, double newSelectionEnd)
        {
            Axis = axis;
            NewPosition = newPosition;
            NewSelectionStart = newSelectionStart;
            NewSelectionEnd = newSelectionEnd;
        }

        public Axis Axis { get; private set; }
        public double NewPosition { get; private set; }
        public double NewSelectionStart { get; private set; }
        public double NewSelectionEnd { get; private set; }
    }

    /// <summary>Raised before and after the chart paints.</summary>
    public class ChartPaintEventArgs : EventArgs
    {
    }
}
