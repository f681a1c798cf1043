/*
 * Drives the viewer through reflection on a fresh temp folder. The constructor writes the graph
 * and log files and points Program's static Folder and Graph fields at that folder. Each test then
 * shows the form and either invokes private handlers or clicks controls. It asserts on chart
 * series, legend controls, the graph list and the static ViewForm.ZoomDimensions. Program's
 * fields, Settings.Default, ZoomDimensions and Application.OpenForms are shared across tests, so
 * the constructor sets Program's fields again and Dispose closes every open form and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using QuadraView;
using Xunit;
using static QuadDrawTestRuns;

/// <summary>
/// QuadraView's jobs, run through ViewForm's own handlers on a test folder in QuadDraw's format:
/// graph 2 (2500 samples, 10 us apart, current on ports 1-2, a warning at 600 and a failure at
/// 1200 on port 1; shown thinned to every third sample) and graph 10 (300 samples, no current).
/// </summary>
public class QuadraViewTests : IDisposable
{
    /// <summary>
    /// Reaches private and static members as well as public ones, since most handlers and controls
    /// under test are private fields and methods of ViewForm.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Found by name through ViewForm's assembly; only its static string fields Folder and Graph
    /// are used, read and written by reflection.
    /// </summary>
    static readonly Type ProgramType = typeof(ViewForm).Assembly.GetType("QuadraView.Program");

    /// <summary>
    /// Each test instance gets its own folder name, so tests never see each other's files; Dispose
    /// removes it recursively.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "qv_" + Guid.NewGuid().ToString("N"));
    readonly string folder;
    readonly ViewForm form = new ViewForm();
    readonly Chart chart;

    public QuadraViewTests()
    {
        folder = Path.Combine(root, "Src_Test_250101_120000");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "2_Triggered1_0.json"), Graph(2500, true));
        File.WriteAllText(Path.Combine(folder, "10_Triggered1_0.json"), Graph(300, false));
        // One log row; the log tests look for its message text in the LogForm the viewer opens.
        File.WriteAllText(Path.Combine(folder, "testLog.csv"), "Step,Time,Port,Graph,Message,Is Failure\r\n1,12:00:01,1,2,Voltage dip,True\r\n");
        chart = Field<Chart>("chart1");
        Zoom_State.Set();
        SetProgram("Folder", folder);
        // With Graph empty, the tests expect graph 2, the first listed, to open, giving 834
        // points.
        SetProgram("Graph", "");
    }

    public void Dispose()
    {
        // Copied to a list first because closing a form changes Application.OpenForms during the
        // loop; this also closes any LogForm the viewer opened.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        form.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Builds graph JSON with four port arrays, where port 4 stays empty because the inner loop
    /// needs p &lt; 3. Each point has a voltage written twice, a flag text and, when current is
    /// asked for on ports 1-2, a current value with an empty flag. Voltage is 5*(port) before the
    /// midpoint and 0.3 higher after it, e.g. port 1 gives 5.000 up to i = n/2 and 5.300 after.
    /// </summary>
    static string Graph(int n, bool current)
    {
        var ports = new List<string>();
        for (int p = 0; p < 4; p++)
        {
            var points = new List<string>();
            for (int i = 0; p < 3 && i < n; i++)
            {
                // Only port 1 gets flags; "fail" is tested first, so sample 1200 is a failure and
                // sample 600 a warning.
                string msg = p == 0 && i == 1200 ? "fail" : p == 0 && i == 600 ? "warning" : "";
                // Invariant culture with F3 keeps a dot as decimal separator on any machine; {0}
                // appears twice so both voltage columns match.
                string point = string.Format(CultureInfo.InvariantCulture, "[{0:F3},{0:F3},\"{1}\"", 5 * (p + 1) + (i > n / 2 ? 0.3 : 0), msg);
                if (current && p < 2)
                    point += string.Format(CultureInfo.InvariantCulture, ",{0:F3},\"\"", 1 + p + i % 10 * 0.1);
                points.Add(point + "]");
            }
            ports.Add("\"port" + (p + 1) + "\":[" + string.Join(",", points) + "]");
        }
        return "{\"points_between\":10,\n\"num_points\":" + n + ",\n" + string.Join(",\n", ports) + "}\n";
    }

    T Field<T>(string name) { return (T)typeof(ViewForm).GetField(name, Any).GetValue(form); }
    /// <summary>
    /// Handler exceptions surface wrapped in TargetInvocationException from Invoke.
    /// </summary>
    void Call(string name, params object[] args) { typeof(ViewForm).GetMethod(name, Any).Invoke(form, args); }
    static void SetProgram(string name, string value) { ProgramType.GetField(name, Any).SetValue(null, value); }
    static string ProgramValue(string name) { return (string)ProgramType.GetField(name, Any).GetValue(null); }

    // Opens the viewer on the test folder, as the start command does with a folder set.
    void Open()
    {
        form.Show();
        Application.DoEvents();
    }

    /// <summary>
    /// Mimics a mouse selection by raising the chart's selection events directly; finish=false
    /// leaves it at the Changing stage, which the measure test relies on.
    /// </summary>
    void Select(Axis axis, double start, double end, bool finish)
    {
        var args = new CursorEventArgs(axis, double.NaN, start, end);
        Call("chart1_SelectionRangeChanging", chart, args);
        if (finish) Call("chart1_SelectionRangeChanged", chart, args);
    }

    /// <summary>
    /// Searches the legend table recursively; null means the control is not shown, and a duplicate
    /// name would make SingleOrDefault throw.
    /// </summary>
    Control Legend(string name) { return Field<TableLayoutPanel>("tLegend").Controls.Find(name, true).SingleOrDefault(); }

    /// <summary>
    /// Chart area positions are percentages of the chart, so they are scaled to pixels; an area at
    /// X 0, width 50 on an 800-pixel chart centres at x 200.
    /// </summary>
    Point AreaCentre(int area)
    {
        ElementPosition p = chart.ChartAreas[area].Position;
        return new Point((int)(chart.Width * (p.X + p.Width / 2) / 100), (int)(chart.Height * (p.Y + p.Height / 2) / 100));
    }

    [Fact]
    public void StartsOnTheGraphNamedAtStart()
    {
        SetProgram("Graph", "10_Triggered1_0.json");
        Open();
        Assert.Equal("10_Triggered1_0.json", Field<ListBox>("lbGraphNames").SelectedItem);
        Assert.Equal(300, chart.Series["Volts1"].Points.Count);
    }

    [Fact]
    public void ListsTheGraphsBesideAFileWithoutAGraphNumber()
    {
        // A file name with no leading graph number must not stop the listing or raise an error
        // while opening.
        File.WriteAllText(Path.Combine(folder, "3.json"), Graph(20, false));
        Assert.Equal(0, ErrorBoxes(Open));
        // Numeric order: 2 before 10, which a plain string sort would reverse, with the unnumbered
        // file last.
        Assert.Equal(new object[] { "2_Triggered1_0.json", "10_Triggered1_0.json", "3.json" }, Field<ListBox>("lbGraphNames").Items.Cast<object>());
        Assert.Equal(834, chart.Series["Volts1"].Points.Count);
    }

    [Fact]
    public void QuickOpenLastReportListsTheNewestFolderInGraphOrder()
    {
        string older = Path.Combine(root, "Src_Old_240101_120000");
        Directory.CreateDirectory(older);
        File.WriteAllText(Path.Combine(older, "1_Triggered1_0.json"), Graph(20, false));
        // The older folder is dated back so the fresh test folder is the newest under root.
        Directory.SetLastWriteTime(older, new DateTime(2024, 1, 1));
        // Clearing Folder means Open loads nothing; the quick-open item must find the folder
        // itself through the TestDirectory setting.
        SetProgram("Folder", "");
        object settings = typeof(ViewForm).Assembly.GetType("QuadraView.Properties.Settings").GetProperty("Default", Any).GetValue(null);
        settings.GetType().GetProperty("TestDirectory").SetValue(settings, root);
        Open();

        Field<ToolStripMenuItem>("quickOpenLastReportToolStripMenuItem").PerformClick();

        Assert.Equal(folder, ProgramValue("Folder"));
        Assert.Equal(new object[] { "2_Triggered1_0.json", "10_Triggered1_0.json" }, Field<ListBox>("lbGraphNames").Items.Cast<object>());
        // Quick open also selects the first graph of the folder it chose.
        Assert.Equal("2_Triggered1_0.json", ProgramValue("Graph"));
    }

    [Fact]
    public void QuickOpensFindQuadDrawsNewestFoldersWithTheDefaultSettings()
    {
        object settings = typeof(ViewForm).Assembly.GetType("QuadraView.Properties.Settings").GetProperty("Default", Any).GetValue(null);
        // Reload drops in-memory changes such as the TestDirectory set by another test, so the
        // saved defaults apply here.
        settings.GetType().GetMethod("Reload").Invoke(settings, null);
        string working = Directory.GetCurrentDirectory();
        QuadDraw.Logger.CreateSourceResultLog("QuadraView");
        QuadDraw.Logger.CreateDebugLog("");
        string report = QuadDraw.Logger.SourceResultDir(), debug = QuadDraw.Logger.DebugLogDir();
        try
        {
            // The directories returned are joined with file names directly, so they end in a
            // separator.
            File.WriteAllText(report + "3_Triggered1_0.json", Graph(20, false));
            File.WriteAllText(debug + "4_Triggered1_0.json", Graph(20, false));
            // newer than a folder that a QuadDraw run elsewhere on this machine is still writing
            Directory.SetLastWriteTime(report, DateTime.Now.AddHours(1));
            Directory.SetLastWriteTime(debug, DateTime.Now.AddHours(1));
            Directory.SetCurrentDirectory(root);
            Open();

            Field<ToolStripMenuItem>("quickOpenLastReportToolStripMenuItem").PerformClick();
            Assert.Equal(new object[] { "3_Triggered1_0.json" }, Field<ListBox>("lbGraphNames").Items.Cast<object>());
            Field<ToolStripMenuItem>("quickOpenLastDebugToolStripMenuItem").PerformClick();
            Assert.Equal(new object[] { "4_Triggered1_0.json" }, Field<ListBox>("lbGraphNames").Items.Cast<object>());
        }
        finally
        {
            // Restores the working directory and closes both logs before deleting their folders,
            // even when an assertion fails.
            Directory.SetCurrentDirectory(working);
            QuadDraw.Logger.CloseSourceResultLog();
            QuadDraw.Logger.CloseDebugLog();
            Directory.Delete(report, true);
            Directory.Delete(debug, true);
        }
    }

    [Fact]
    public void ShowsFourPortsThinnedWithFlaggedPointsColoured()
    {
        Open();
        // 2500 samples kept every third gives ceil(2500 / 3) = 834 points.
        Assert.Equal(834, chart.Series["Volts1"].Points.Count);
        Assert.Equal(834, chart.Series["Amps2"].Points.Count);
        Assert.Equal(834, chart.Series["Filtered3"].Points.Count);
        // Port 4's array is empty, and port 3 has no current, so its Amps series is disabled.
        Assert.Empty(chart.Series["Volts4"].Points);
        Assert.True(chart.Series["Amps1"].Enabled);
        Assert.False(chart.Series["Amps3"].Enabled);
        Assert.Equal(AxisEnabled.True, chart.ChartAreas[0].AxisY2.Enabled);
        // Flag samples 1200 and 600 land at thinned indices 400 and 200, coloured red and yellow.
        Assert.Equal(Color.Red, chart.Series["Filtered1"].Points[400].Color);
        Assert.Equal(Color.Yellow, chart.Series["Filtered1"].Points[200].Color);
        // Port 1 holds 5.0 for the first half and 5.3 for the second, so its mean rounds to 5.15.
        Assert.Equal("5.15 V", Legend("v_avg1").Text);
        Assert.NotNull(Legend("i_max2"));
    }

    [Fact]
    public void ColoursACurrentFlagAfterSamplesWithoutCurrent()
    {
        // The first five samples carry no current and sample 8 carries a current failure, so the
        // red point must sit at X 8 and be the only red one.
        File.WriteAllText(Path.Combine(folder, "1_Partial1_0.json"), "{\"points_between\":10,\"num_points\":20,\"port1\":["
            + string.Join(",", Enumerable.Range(0, 20).Select(i => i < 5 ? "[5.000,5.000,\"\"]" : i == 8 ? "[5.000,5.000,\"\",1.500,\"fail\"]" : "[5.000,5.000,\"\",1.000,\"\"]"))
            + "],\"port2\":[],\"port3\":[],\"port4\":[]}");
        Assert.Equal(0, ErrorBoxes(Open));
        DataPoint flagged = chart.Series["Amps1"].Points.Single(p => p.XValue == 8);
        Assert.Equal(Color.Red, flagged.Color);
        Assert.Single(chart.Series["Amps1"].Points, p => p.Color == Color.Red);
    }

    [Fact]
    public void DrawsAFlatLineOnTheEdgeOfThePlot()
    {
        File.WriteAllText(Path.Combine(folder, "1_Flat1_0.json"), "{\"points_between\":10,\"num_points\":50,\"port1\":["
            + string.Join(",", Enumerable.Repeat("[5.000,5.000,\"\"]", 50)) + "],\"port2\":[],\"port3\":[],\"port4\":[]}");
        // Every sample is 5.000, so the minimum equals the maximum, yet the filtered line must
        // still reach a drawn pixel.
        Open();
        var bitmap = new Bitmap(chart.Width, chart.Height);
        chart.DrawToBitmap(bitmap, new Rectangle(0, 0, chart.Width, chart.Height));

        int line = chart.Series["Filtered1"].Color.ToArgb();
        // Any pixel of the Filtered1 colour anywhere in the rendering counts as the line being
        // visible.
        Assert.Contains(Enumerable.Range(0, chart.Width), x => Enumerable.Range(0, chart.Height).Any(y => bitmap.GetPixel(x, y).ToArgb() == line));
    }

    [Fact]
    public void JumpsToAGraphByNumber()
    {
        Open();
        var box = Field<TextBox>("tbJumpToGraph");
        box.Text = "10";
        Call("tbJumpToGraph_KeyUp", box, new KeyEventArgs(Keys.Enter));
        Assert.Equal("10_Triggered1_0.json", Field<ListBox>("lbGraphNames").SelectedItem);
        Assert.Equal(300, chart.Series["Volts1"].Points.Count);
        // Graph 10 has no current, so the current toggle is not in the legend; the box is cleared
        // after the jump.
        Assert.Null(Legend("cbI"));
        Assert.Equal("", box.Text);
    }

    [Fact]
    public void SelectionZoomsTimeAndVoltsWithCurrentFollowingAndResetShowsAll()
    {
        Open();
        // Spans taken before zooming; the current span is expected to shrink by the same ratio as
        // the voltage span.
        double amps = ViewForm.ZoomDimensions.Y2_max.Value - ViewForm.ZoomDimensions.Y2_min.Value;
        double volts = ViewForm.ZoomDimensions.Y_max - ViewForm.ZoomDimensions.Y_min;
        Select(chart.ChartAreas[0].AxisY, 5, 6, false);
        Select(chart.ChartAreas[0].AxisX, 100, 200, true);
        Call("chart1_AxisViewChanged", chart, new ViewEventArgs(chart.ChartAreas[0].AxisY, 5, 1));

        // Selection 100 to 200 in thinned points maps to samples 300 to 600, shown unthinned as
        // 301 points.
        Assert.Equal(300, ViewForm.ZoomDimensions.X_min);
        Assert.Equal(600, ViewForm.ZoomDimensions.X_max);
        Assert.Equal(301, chart.Series["Volts1"].Points.Count);
        Assert.Equal(6, ViewForm.ZoomDimensions.Y_max);
        // The voltage span becomes 1, so the current span becomes amps / volts.
        Assert.Equal(amps / volts, ViewForm.ZoomDimensions.Y2_max.Value - ViewForm.ZoomDimensions.Y2_min.Value, 9);

        Field<Button>("bResetZoom").PerformClick();
        Assert.Equal(834, chart.Series["Volts1"].Points.Count);
        Assert.Equal(volts, chart.ChartAreas[0].AxisY.ScaleView.Size);
    }

    [Fact]
    public void AZoomedWindowColoursOnlyTheFlagsInsideIt()
    {
        Open();
        Select(chart.ChartAreas[0].AxisX, 450, 500, true);
        // Thinned 450 to 500 is samples 1350 to 1500, past both flags at 600 and 1200, so no point
        // is coloured.
        Assert.Equal(1350, ViewForm.ZoomDimensions.X_min);
        Assert.DoesNotContain(chart.Series["Filtered1"].Points, p => p.Color == Color.Red || p.Color == Color.Yellow);
    }

    [Fact]
    public void ShowsAGraphShorterThanTheNarrowestWindow()
    {
        // 8 samples, fewer than the 10 a window is widened to
        File.WriteAllText(Path.Combine(folder, "1_Short1_0.json"), "{\"points_between\":10,\"num_points\":8,\"port1\":["
            + string.Join(",", Enumerable.Repeat("[5.000,5.000,\"\",1.500,\"\"]", 8)) + "],\"port2\":[],\"port3\":[],\"port4\":[]}");
        Assert.Equal(0, ErrorBoxes(Open));
        // All 8 samples stay on screen even though a window is widened beyond them.
        Assert.Equal(8, chart.Series["Volts1"].Points.Count);
    }

    [Fact]
    public void WheelZoomsTimeAndSpaceDragPansIt()
    {
        Open();
        Point centre = AreaCentre(0);
        // A negative wheel delta at the area centre must narrow the window below the full 0 to
        // 2499 range and move its start past 0.
        Call("chart1_MouseWheel", chart, new MouseEventArgs(MouseButtons.None, 0, centre.X, centre.Y, -120));
        double min = ViewForm.ZoomDimensions.X_min, width = ViewForm.ZoomDimensions.X_max - min;
        Assert.True(min > 0 && width < 2499);

        // Holding Space while dragging with the left button pans the view; dragging 100 pixels
        // left moves the window later and keeps its width.
        Call("chart1_MouseDown", chart, new MouseEventArgs(MouseButtons.Left, 1, centre.X, centre.Y, 0));
        Call("chart1_KeyDown", chart, new KeyEventArgs(Keys.Space));
        Call("chart1_MouseMove", chart, new MouseEventArgs(MouseButtons.Left, 0, centre.X - 100, centre.Y, 0));
        Call("chart1_KeyUp", chart, new KeyEventArgs(Keys.Space));

        Assert.True(ViewForm.ZoomDimensions.X_min > min);
        Assert.Equal(width, ViewForm.ZoomDimensions.X_max - ViewForm.ZoomDimensions.X_min);
    }

    [Fact]
    public void MeasureShowsTheSelectionTimeInMicroseconds()
    {
        Open();
        Select(chart.ChartAreas[0].AxisX, 100, 200, false);
        Field<CheckBox>("cbMeasure").Checked = true;

        var legend = Field<TableLayoutPanel>("tLegend");
        int row = legend.GetRow(Legend("Selection"));
        // The row below Selection shows its time: 100 thinned points are 300 samples at 10 us,
        // giving 3000.
        Assert.Equal("3000", legend.GetControlFromPosition(2, row + 1).Text);

        Select(chart.ChartAreas[0].AxisX, 100, 150, false);
        // 50 thinned points are 150 samples at 10 us, giving 1500 with the unit.
        Assert.Equal("1500 us", legend.GetControlFromPosition(2, row + 1).Text);
    }

    [Fact]
    public void LeavingMeasureWithEveryPortHiddenRemovesTheSelection()
    {
        Open();
        foreach (string box in new[] { "cbPort1", "cbPort2", "cbPort3", "cbPort4" })
            Field<CheckBox>(box).Checked = false;
        var legend = Field<TableLayoutPanel>("tLegend");
        // Row count after hiding every port; measure on then off must leave both rows and row
        // styles as they were.
        int rows = legend.RowCount;

        Field<CheckBox>("cbMeasure").Checked = true;
        Assert.NotNull(Legend("Selection"));
        Field<CheckBox>("cbMeasure").Checked = false;

        Assert.Null(Legend("Selection"));
        Assert.Equal(rows, legend.RowCount);
        Assert.Equal(rows, legend.RowStyles.Count);
    }

    [Fact]
    public void CursorReadOutShowsTimeVoltsAndSample()
    {
        Open();
        // Refresh lays the chart out so the pixel centre maps to real axis values.
        chart.Refresh();
        Point centre = AreaCentre(0);
        Call("chart1_MouseMove", chart, new MouseEventArgs(MouseButtons.None, 0, centre.X, centre.Y, 0));
        Assert.Matches(@"^\d+,\d{3},\d{3} µs$", Field<ToolStripStatusLabel>("statusStripLabelCursorX").Text);
        Assert.Matches(@"^\d+\.\d{3} V$", Field<ToolStripStatusLabel>("statusStripLabelCursorY").Text);
        Assert.Matches(@"^\[\d+\]$", Field<ToolStripStatusLabel>("statusStripLabelIndex").Text);
    }

    [Fact]
    public void LegendTogglesHideStatisticsCurrentSeriesAndAreas()
    {
        Open();
        ((CheckBox)Legend("cbP1")).Checked = false;
        // The legend's port 1 checkbox removes that port's statistics.
        Assert.Null(Legend("v_max1"));
        ((CheckBox)Legend("cbI")).Checked = false;
        Assert.False(chart.Series["Amps1"].Enabled);
        Assert.Null(Legend("i_max2"));
        Field<CheckBox>("cbPort2").Checked = false;
        // Hiding port 2 hides its chart area and its legend entry while port 3's statistics stay.
        Assert.False(chart.ChartAreas[1].Visible);
        Assert.Null(Legend("Port2"));
        Assert.NotNull(Legend("v_max3"));
        Field<CheckBox>("cbShowFiltered").Checked = false;
        Assert.False(chart.Series["Filtered3"].Enabled);
        Field<CheckBox>("cbShowVolts").Checked = false;
        Assert.False(chart.Series["Volts3"].Enabled);
    }

    [Fact]
    public void TurningCurrentOffWithAPortHiddenKeepsTheOtherPorts()
    {
        Open();
        Field<CheckBox>("cbPort2").Checked = false;
        ((CheckBox)Legend("cbI")).Checked = false;
        Assert.False(chart.Series["Amps1"].Enabled);
        Assert.Null(Legend("i_max1"));
        Assert.NotNull(Legend("v_max1"));
        Assert.NotNull(Legend("v_max3"));
    }

    [Fact]
    public void TurningCurrentBackOnShowsAmpsPerDivision()
    {
        Open();
        string perDivision = Legend("IDiv").Text;
        ((CheckBox)Legend("cbI")).Checked = false;
        ((CheckBox)Legend("cbI")).Checked = true;
        // Amps per division shown again after current is turned back on must match the value
        // before it was turned off.
        Assert.Equal(perDivision, Legend("IDiv").Text);
    }

    [Fact]
    public void OpenLogShowsTheFolderTestLog()
    {
        Open();
        // Open already shows a log window, so it is closed first to make the button's window the
        // only one.
        foreach (LogForm log in Application.OpenForms.OfType<LogForm>().ToList()) log.Close();

        Field<Button>("bOpenLog").PerformClick();

        LogForm shown = Application.OpenForms.OfType<LogForm>().Single();
        Assert.Contains("Voltage dip", shown.Controls[0].Text);
    }

    [Fact]
    public void AFolderWithoutALogClosesTheLastFoldersLog()
    {
        Open();
        // Opening a folder that has testLog.csv shows exactly one log window.
        Assert.Single(Application.OpenForms.OfType<LogForm>());
        string other = Path.Combine(root, "Src_NoLog_250101_130000");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "1_Triggered1_0.json"), Graph(20, false));
        SetProgram("Folder", other);

        // Reloading onto a folder with no log must close the previous folder's log window.
        Field<ToolStripMenuItem>("reloadToolStripMenuItem").PerformClick();

        Assert.Empty(Application.OpenForms.OfType<LogForm>());
    }
}
