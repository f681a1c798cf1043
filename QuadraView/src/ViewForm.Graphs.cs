using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace QuadraView
{
    public partial class ViewForm : Form
    {
        // Samples of the graph shown, per port (0-3).
        private List<GraphPoints.Point>[] CurrGraphPoints = { new List<GraphPoints.Point>(), new List<GraphPoints.Point>(), new List<GraphPoints.Point>(), new List<GraphPoints.Point>() };
        // Microseconds between plotted points, and between samples in the file.
        private double TIME_PER_POINT = 1;
        private double OG_TIME_PER_POINT = 1;
        private int MIN_POINTS_SHOWN = 10;
        private const int MAX_POINTS_SHOWN = 1000;
        // Window of the moving average that FilterVoltagePoints computes.
        private const int MOVING_ARRAY_COUNT = 5;
        private double Y2_OVER_Y_RATIO;
        // Volts window before a selection zoom, which Y2 follows in proportion.
        private double ZOOM_OLD_Y_MIN;
        private double ZOOM_OLD_Y_MAX;
        private bool changeAxisX;
        private bool hasPainted;
        private bool LEGEND_ON;
        // Space held on the chart: a left drag pans instead of selecting.
        private bool SPACE_DOWN;
        private double MOUSEDOWN_X = double.NaN;
        private double MOUSEDOWN_Y = double.NaN;
        private double MOUSEDOWN_Y2 = double.NaN;
        private string CA_NAME = "";
        private LogForm logForm;

        public static Dimensions GraphDimensions = new Dimensions();
        public static Dimensions ZoomDimensions = new Dimensions();
        public static Dimensions SelectionDimensions = new Dimensions();

        private void ViewForm_Load(object sender, EventArgs e)
        {
            if (Directory.Exists(Program.Folder))
            {
                LoadGraphs();
            }
        }

        /// <summary>
        /// Shows the selected graph: reads it, filters the voltage, sets the graph's dimensions
        /// (X in sample indices; volts and amps rounded out to whole units), shows it whole and
        /// rebuilds the legend.
        /// </summary>
        private void lbGraphNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lbGraphNames.SelectedIndex < 0)
                return;
            try
            {
                Program.Graph = lbGraphNames.SelectedItem.ToString();
                GraphPoints graph = GraphPoints.FromJson(File.ReadAllText(Path.Combine(Program.Folder, Program.Graph)));
                CurrGraphPoints = graph.Ports;
                OG_TIME_PER_POINT = graph.PointsBetween;
                TIME_PER_POINT = OG_TIME_PER_POINT;
                FilterVoltagePoints();

                List<double> volts = CurrGraphPoints.SelectMany(p => p).SelectMany(p => new[] { p.OGVoltage, p.FVoltage.Value }).DefaultIfEmpty(0).ToList();
                List<double> amps = CurrGraphPoints.SelectMany(p => p).Where(p => p.Current != null).Select(p => p.Current.Value).ToList();
                GraphDimensions.X_min = 0;
                GraphDimensions.X_max = Math.Max(CurrGraphPoints.Max(p => p.Count) - 1, 0);
                GraphDimensions.Y_min = Math.Floor(volts.Min());
                GraphDimensions.Y_max = Math.Max(Math.Ceiling(volts.Max()), GraphDimensions.Y_min + 1);
                GraphDimensions.Y2_min = amps.Count > 0 ? Math.Floor(amps.Min()) : (double?)null;
                GraphDimensions.Y2_max = amps.Count > 0 ? Math.Max(Math.Ceiling(amps.Max()), GraphDimensions.Y2_min.Value + 1) : (double?)null;

                for (int port = 0; port < 4; port++)
                {
                    bool hasCurrent = CurrGraphPoints[port].Any(p => p.Current != null);
                    chart1.Series["Amps" + (port + 1)].Enabled = hasCurrent;
                    chart1.ChartAreas[port].AxisY2.Enabled = hasCurrent ? AxisEnabled.True : AxisEnabled.False;
                }

                bResetZoom_Click(sender, e);
                setupLegend();
                LEGEND_ON = true;
            }
            catch (Exception exc)
            {
                DisplayException("The file " + Program.Graph + " does not open as a chart", exc);
            }
        }

        /// <summary>
        /// Shows the open folder's test log (QuadDraw's testLog.csv, else its &lt;folder&gt;.txt)
        /// in a read-only window. A folder without a log closes the window, so it never shows
        /// another folder's log.
        /// </summary>
        private void OpenLog()
        {
            string log = Path.Combine(Program.Folder, "testLog.csv");
            if (!File.Exists(log))
                log = Path.Combine(Program.Folder, Path.GetFileName(Program.Folder) + ".txt");
            if (!File.Exists(log))
            {
                logForm?.Close();
                return;
            }

            if (logForm == null || logForm.IsDisposed)
                logForm = new LogForm();
            logForm.ShowFile(log);
        }
    }
}
