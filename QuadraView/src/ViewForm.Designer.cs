using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace QuadraView
{
    partial class ViewForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ViewForm()
        {
            InitializeComponent();
            // MouseWheel is not offered by the designer.
            this.chart1.MouseWheel += new MouseEventHandler(this.chart1_MouseWheel);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support. The chart holds one area per port, stacked, and
        /// the series Volts1, Amps1, ..., Volts4, Amps4, Filtered1 ... Filtered4 in that order
        /// (Series[2k+1] is Amps(k+1), Series[8+k] the filtered volts of port k+1). The legend
        /// starts with two rows of three controls: Volts and Filtered, each with its colour and
        /// its Show box.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.openToolStripMenuItem = new ToolStripMenuItem();
            this.reloadToolStripMenuItem = new ToolStripMenuItem();
            this.quickOpenLastReportToolStripMenuItem = new ToolStripMenuItem();
            this.quickOpenLastDebugToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.modeToolStripMenuItem = new ToolStripMenuItem();
            this.zoomToolStripMenuItem = new ToolStripMenuItem();
            this.timeToolStripMenuItem = new ToolStripMenuItem();
            this.voltsToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.measureToolStripMenuItem = new ToolStripMenuItem();
            this.toolPanel = new FlowLayoutPanel();
            this.cbTime = new CheckBox();
            this.cbVolts = new CheckBox();
            this.cbMeasure = new CheckBox();
            this.bResetZoom = new Button();
            this.bOpenLog = new Button();
            this.labelJump = new Label();
            this.tbJumpToGraph = new TextBox();
            this.bJumpToGraph = new Button();
            this.cbPort1 = new CheckBox();
            this.cbPort2 = new CheckBox();
            this.cbPort3 = new CheckBox();
            this.cbPort4 = new CheckBox();
            this.statusStrip1 = new StatusStrip();
            this.statusStripLabelCursorX = new ToolStripStatusLabel();
            this.statusStripLabelCursorY = new ToolStripStatusLabel();
            this.statusStripLabelCursorZ = new ToolStripStatusLabel();
            this.statusStripLabelIndex = new ToolStripStatusLabel();
            this.lbGraphNames = new ListBox();
            this.tLegend = new TableLayoutPanel();
            this.labelVolts = new Label();
            this.labelVoltsColor = new Label();
            this.cbShowVolts = new CheckBox();
            this.labelFiltered = new Label();
            this.labelFilteredColor = new Label();
            this.cbShowFiltered = new CheckBox();
            this.chart1 = new Chart();
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.menuStrip1.SuspendLayout();
            this.toolPanel.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.tLegend.SuspendLayout();
            this.SuspendLayout();
            //
            // menuStrip1
            //
            this.menuStrip1.Items.AddRange(new ToolStripItem[] { this.fileToolStripMenuItem, this.modeToolStripMenuItem });
            this.menuStrip1.Name = "menuStrip1";
            //
            // fileToolStripMenuItem
            //
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                this.openToolStripMenuItem, this.reloadToolStripMenuItem, this.quickOpenLastReportToolStripMenuItem,
                this.quickOpenLastDebugToolStripMenuItem, this.toolStripSeparator1, this.exitToolStripMenuItem });
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Text = "&File";
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
            this.openToolStripMenuItem.Text = "&Open...";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            this.reloadToolStripMenuItem.Name = "reloadToolStripMenuItem";
            this.reloadToolStripMenuItem.ShortcutKeys = Keys.F5;
            this.reloadToolStripMenuItem.Text = "&Reload";
            this.reloadToolStripMenuItem.Click += new System.EventHandler(this.reloadToolStripMenuItem_Click);
            this.quickOpenLastReportToolStripMenuItem.Name = "quickOpenLastReportToolStripMenuItem";
            this.quickOpenLastReportToolStripMenuItem.Text = "Quick open last &report";
            this.quickOpenLastReportToolStripMenuItem.Click += new System.EventHandler(this.quickOpenLastReportToolStripMenuItem_Click);
            this.quickOpenLastDebugToolStripMenuItem.Name = "quickOpenLastDebugToolStripMenuItem";
            this.quickOpenLastDebugToolStripMenuItem.Text = "Quick open last &debug";
            this.quickOpenLastDebugToolStripMenuItem.Click += new System.EventHandler(this.quickOpenLastDebugToolStripMenuItem_Click);
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            //
            // modeToolStripMenuItem: the handlers toggle Checked themselves
            //
            this.modeToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                this.zoomToolStripMenuItem, this.timeToolStripMenuItem, this.voltsToolStripMenuItem,
                this.toolStripSeparator2, this.measureToolStripMenuItem });
            this.modeToolStripMenuItem.Name = "modeToolStripMenuItem";
            this.modeToolStripMenuItem.Text = "&Mode";
            this.zoomToolStripMenuItem.Checked = true;
            this.zoomToolStripMenuItem.Name = "zoomToolStripMenuItem";
            this.zoomToolStripMenuItem.Text = "&Zoom";
            this.zoomToolStripMenuItem.Click += new System.EventHandler(this.zoomToolStripMenuItem_Click);
            this.timeToolStripMenuItem.Checked = true;
            this.timeToolStripMenuItem.Name = "timeToolStripMenuItem";
            this.timeToolStripMenuItem.Text = "  &Time";
            this.timeToolStripMenuItem.Click += new System.EventHandler(this.timeToolStripMenuItem_Click);
            this.voltsToolStripMenuItem.Checked = true;
            this.voltsToolStripMenuItem.Name = "voltsToolStripMenuItem";
            this.voltsToolStripMenuItem.Text = "  &Volts";
            this.voltsToolStripMenuItem.Click += new System.EventHandler(this.voltsToolStripMenuItem_Click);
            this.measureToolStripMenuItem.Name = "measureToolStripMenuItem";
            this.measureToolStripMenuItem.Text = "M&easure";
            this.measureToolStripMenuItem.Click += new System.EventHandler(this.measureToolStripMenuItem_Click);
            //
            // toolPanel
            //
            this.toolPanel.Controls.AddRange(new Control[] {
                this.cbTime, this.cbVolts, this.cbMeasure, this.bResetZoom, this.bOpenLog, this.labelJump, this.tbJumpToGraph,
                this.bJumpToGraph, this.cbPort1, this.cbPort2, this.cbPort3, this.cbPort4 });
            this.toolPanel.Dock = DockStyle.Top;
            this.toolPanel.Height = 32;
            this.toolPanel.Name = "toolPanel";
            this.cbTime.AutoSize = true;
            this.cbTime.Checked = true;
            this.cbTime.Name = "cbTime";
            this.cbTime.Text = "Time";
            this.cbTime.CheckedChanged += new System.EventHandler(this.cbTime_CheckedChanged);
            this.cbVolts.AutoSize = true;
            this.cbVolts.Checked = true;
            this.cbVolts.Name = "cbVolts";
            this.cbVolts.Text = "Volts";
            this.cbVolts.CheckedChanged += new System.EventHandler(this.cbVolts_CheckedChanged);
            this.cbMeasure.AutoSize = true;
            this.cbMeasure.Name = "cbMeasure";
            this.cbMeasure.Text = "Measure";
            this.cbMeasure.CheckedChanged += new System.EventHandler(this.cbMeasure_CheckedChanged);
            this.bResetZoom.AutoSize = true;
            this.bResetZoom.Name = "bResetZoom";
            this.bResetZoom.Text = "Reset zoom";
            this.bResetZoom.Click += new System.EventHandler(this.bResetZoom_Click);
            this.bOpenLog.AutoSize = true;
            this.bOpenLog.Name = "bOpenLog";
            this.bOpenLog.Text = "Open log";
            this.bOpenLog.Click += new System.EventHandler(this.bOpenLog_Click);
            this.labelJump.AutoSize = true;
            this.labelJump.Margin = new Padding(12, 7, 0, 0);
            this.labelJump.Name = "labelJump";
            this.labelJump.Text = "Graph #";
            this.tbJumpToGraph.Name = "tbJumpToGraph";
            this.tbJumpToGraph.Width = 50;
            this.tbJumpToGraph.KeyUp += new KeyEventHandler(this.tbJumpToGraph_KeyUp);
            this.bJumpToGraph.AutoSize = true;
            this.bJumpToGraph.Name = "bJumpToGraph";
            this.bJumpToGraph.Text = "Go";
            this.bJumpToGraph.Click += new System.EventHandler(this.bJumpToGraph_Click);
            CheckBox[] portBoxes = { this.cbPort1, this.cbPort2, this.cbPort3, this.cbPort4 };
            for (int i = 0; i < 4; i++)
            {
                portBoxes[i].AutoSize = true;
                portBoxes[i].Checked = true;
                portBoxes[i].Name = "cbPort" + (i + 1);
                portBoxes[i].Text = "Port" + (i + 1);
                portBoxes[i].CheckedChanged += new System.EventHandler(this.cbPort_CheckedChanged);
            }
            this.cbPort1.Margin = new Padding(12, 3, 3, 3);
            //
            // statusStrip1
            //
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
                this.statusStripLabelCursorX, this.statusStripLabelCursorY, this.statusStripLabelCursorZ, this.statusStripLabelIndex });
            this.statusStrip1.Name = "statusStrip1";
            this.statusStripLabelCursorX.Name = "statusStripLabelCursorX";
            this.statusStripLabelCursorX.Text = "t = N/A";
            this.statusStripLabelCursorY.Name = "statusStripLabelCursorY";
            this.statusStripLabelCursorY.Text = "V = N/A";
            this.statusStripLabelCursorZ.Name = "statusStripLabelCursorZ";
            this.statusStripLabelCursorZ.Text = "A = N/A";
            this.statusStripLabelIndex.Name = "statusStripLabelIndex";
            this.statusStripLabelIndex.Text = "# = N/A";
            //
            // lbGraphNames
            //
            this.lbGraphNames.Dock = DockStyle.Left;
            this.lbGraphNames.IntegralHeight = false;
            this.lbGraphNames.Name = "lbGraphNames";
            this.lbGraphNames.Width = 190;
            this.lbGraphNames.SelectedIndexChanged += new System.EventHandler(this.lbGraphNames_SelectedIndexChanged);
            //
            // tLegend
            //
            this.tLegend.AutoScroll = true;
            this.tLegend.BackColor = Color.FromArgb(40, 40, 40);
            this.tLegend.ColumnCount = 3;
            this.tLegend.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            this.tLegend.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30F));
            this.tLegend.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            this.tLegend.Controls.Add(this.labelVolts, 0, 0);
            this.tLegend.Controls.Add(this.labelVoltsColor, 1, 0);
            this.tLegend.Controls.Add(this.cbShowVolts, 2, 0);
            this.tLegend.Controls.Add(this.labelFiltered, 0, 1);
            this.tLegend.Controls.Add(this.labelFilteredColor, 1, 1);
            this.tLegend.Controls.Add(this.cbShowFiltered, 2, 1);
            this.tLegend.Dock = DockStyle.Right;
            this.tLegend.Name = "tLegend";
            this.tLegend.RowCount = 2;
            this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F));
            this.tLegend.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F));
            this.tLegend.Width = 220;
            this.labelVolts.ForeColor = Color.WhiteSmoke;
            this.labelVolts.Name = "labelVolts";
            this.labelVolts.Text = "Volts";
            this.labelVoltsColor.BackColor = Color.DodgerBlue;
            this.labelVoltsColor.Margin = new Padding(3, 3, 7, 4);
            this.labelVoltsColor.Name = "labelVoltsColor";
            this.labelVoltsColor.Size = new Size(20, 14);
            this.cbShowVolts.Checked = true;
            this.cbShowVolts.ForeColor = Color.WhiteSmoke;
            this.cbShowVolts.Name = "cbShowVolts";
            this.cbShowVolts.Text = "Show";
            this.cbShowVolts.CheckedChanged += new System.EventHandler(this.cbShowVolts_CheckedChanged);
            this.labelFiltered.ForeColor = Color.WhiteSmoke;
            this.labelFiltered.Name = "labelFiltered";
            this.labelFiltered.Text = "Filtered";
            this.labelFilteredColor.BackColor = Color.LimeGreen;
            this.labelFilteredColor.Margin = new Padding(3, 3, 7, 4);
            this.labelFilteredColor.Name = "labelFilteredColor";
            this.labelFilteredColor.Size = new Size(20, 14);
            this.cbShowFiltered.Checked = true;
            this.cbShowFiltered.ForeColor = Color.WhiteSmoke;
            this.cbShowFiltered.Name = "cbShowFiltered";
            this.cbShowFiltered.Text = "Show";
            this.cbShowFiltered.CheckedChanged += new System.EventHandler(this.cbShowFiltered_CheckedChanged);
            //
            // chart1
            //
            this.chart1.BackColor = Color.Black;
            this.chart1.Dock = DockStyle.Fill;
            this.chart1.ForeColor = Color.Silver;
            this.chart1.Name = "chart1";
            for (int port = 1; port <= 4; port++)
            {
                ChartArea chartArea = new ChartArea("ChartArea" + port);
                chartArea.AxisX.ScaleView.Zoomable = false;
                chartArea.AxisY.ScaleView.MinSize = 0.01;
                chartArea.AxisY2.ScaleView.MinSize = 0.01;
                chartArea.CursorX.IsUserEnabled = true;
                chartArea.CursorX.IsUserSelectionEnabled = true;
                chartArea.CursorY.IsUserEnabled = true;
                chartArea.CursorY.IsUserSelectionEnabled = true;
                this.chart1.ChartAreas.Add(chartArea);
            }
            for (int port = 1; port <= 4; port++)
            {
                this.chart1.Series.Add(new Series("Volts" + port) { ChartArea = "ChartArea" + port, Color = Color.DodgerBlue });
                this.chart1.Series.Add(new Series("Amps" + port) { ChartArea = "ChartArea" + port, Color = Color.LemonChiffon, YAxisType = AxisType.Secondary, Enabled = false });
            }
            for (int port = 1; port <= 4; port++)
            {
                this.chart1.Series.Add(new Series("Filtered" + port) { ChartArea = "ChartArea" + port, Color = Color.LimeGreen });
            }
            this.chart1.AxisViewChanged += new System.EventHandler<ViewEventArgs>(this.chart1_AxisViewChanged);
            this.chart1.CursorPositionChanging += new System.EventHandler<CursorEventArgs>(this.chart1_CursorPositionChanging);
            this.chart1.CursorPositionChanged += new System.EventHandler<CursorEventArgs>(this.chart1_CursorPositionChanged);
            this.chart1.SelectionRangeChanging += new System.EventHandler<CursorEventArgs>(this.chart1_SelectionRangeChanging);
            this.chart1.SelectionRangeChanged += new System.EventHandler<CursorEventArgs>(this.chart1_SelectionRangeChanged);
            this.chart1.PrePaint += new System.EventHandler<ChartPaintEventArgs>(this.chart1_PrePaint);
            this.chart1.PostPaint += new System.EventHandler<ChartPaintEventArgs>(this.chart1_PostPaint);
            this.chart1.KeyDown += new KeyEventHandler(this.chart1_KeyDown);
            this.chart1.KeyUp += new KeyEventHandler(this.chart1_KeyUp);
            this.chart1.MouseDown += new MouseEventHandler(this.chart1_MouseDown);
            this.chart1.MouseMove += new MouseEventHandler(this.chart1_MouseMove);
            this.chart1.MouseUp += new MouseEventHandler(this.chart1_MouseUp);
            //
            // folderBrowserDialog1
            //
            this.folderBrowserDialog1.ShowNewFolderButton = false;
            //
            // ViewForm
            //
            this.ClientSize = new Size(1200, 760);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.tLegend);
            this.Controls.Add(this.lbGraphNames);
            this.Controls.Add(this.toolPanel);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "ViewForm";
            this.Text = "QuadraView";
            this.Load += new System.EventHandler(this.ViewForm_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.toolPanel.ResumeLayout(false);
            this.toolPanel.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.tLegend.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripMenuItem reloadToolStripMenuItem;
        private ToolStripMenuItem quickOpenLastReportToolStripMenuItem;
        private ToolStripMenuItem quickOpenLastDebugToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem modeToolStripMenuItem;
        private ToolStripMenuItem zoomToolStripMenuItem;
        private ToolStripMenuItem timeToolStripMenuItem;
        private ToolStripMenuItem voltsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem measureToolStripMenuItem;
        private FlowLayoutPanel toolPanel;
        private CheckBox cbTime;
        private CheckBox cbVolts;
        private CheckBox cbMeasure;
        private Button bResetZoom;
        private Button bOpenLog;
        private Label labelJump;
        private TextBox tbJumpToGraph;
        private Button bJumpToGraph;
        private CheckBox cbPort1;
        private CheckBox cbPort2;
        private CheckBox cbPort3;
        private CheckBox cbPort4;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel statusStripLabelCursorX;
        private ToolStripStatusLabel statusStripLabelCursorY;
        private ToolStripStatusLabel statusStripLabelCursorZ;
        private ToolStripStatusLabel statusStripLabelIndex;
        private ListBox lbGraphNames;
        private TableLayoutPanel tLegend;
        private Label labelVolts;
        private Label labelVoltsColor;
        private CheckBox cbShowVolts;
        private Label labelFiltered;
        private Label labelFilteredColor;
        private CheckBox cbShowFiltered;
        private Chart chart1;
        private FolderBrowserDialog folderBrowserDialog1;
    }
}
