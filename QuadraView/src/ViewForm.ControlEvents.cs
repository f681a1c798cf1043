/*
 * Drives the chart's mouse interaction, tracks when the chart has finished painting, reports
 * unexpected exceptions by mail and message box, and handles menu and list navigation for the
 * viewing form. Dragging with Space held over the main chart area pans the shared ZoomDimensions
 * window along X, Y or Y2. The window's span stays fixed and is clamped to GraphDimensions before
 * UpdateViewX, UpdateViewY or UpdateViewY2 applies it. Each mouse move also writes the cursor's
 * time, voltage, current and sample index to the status strip. The PrePaint and PostPaint handlers
 * toggle hasPainted, and mouse handling waits on that flag. DisplayException gathers the version,
 * host name, an address from a lookup URL and a line number, then passes them to LogException for
 * mailing.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using QuadraView.Properties;
using System.Net;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms.DataVisualization.Charting;
using System.Runtime.InteropServices;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;

namespace QuadraView
{
    // ======================================================
    // VIEW FORM
    public partial class ViewForm : Form
    {
        // Control Events
        private void chart1_MouseMove(object sender, MouseEventArgs e)
        {
            // Stays false unless the cursor lies inside the visible axis window, and decides
            // whether the status labels are reset to N/A at the end.
            bool hasFoundAnyPoints = false;

            // Readings are taken only after a paint has completed, because PrePaint clears this
            // flag and PostPaint sets it again.
            if (hasPainted == false) return;

            // Check is mouse is in plot area if there is any data to plot
            ChartArea ca = MouseInChartArea(chart1, new Point(e.X, e.Y));

            // A null result means the point is over no chart area, so control falls through to the
            // N/A reset.
            if (ca != null)
            {
                chart1.Focus();
                try
                {
                    // Get actual mouse coordinates
                    {
                        // Y and Y2 are converted from the same pixel row, giving the cursor height
                        // in each axis's own scale.
                        double e_X = ca.AxisX.PixelPositionToValue(e.X);
                        double e_y = ca.AxisY.PixelPositionToValue(e.Y);
                        double e_y2 = ca.AxisY2.PixelPositionToValue(e.Y);

                        // Get Axis coordinates
                        double xLeft = ca.AxisX.ScaleView.ViewMinimum;
                        // The cursor must lie strictly inside these view bounds, so a point
                        // exactly on an edge counts as outside.
                        double xRight = ca.AxisX.ScaleView.ViewMaximum;
                        double yBottom = ca.AxisY.ScaleView.ViewMinimum;
                        double yTop = ca.AxisY.ScaleView.ViewMaximum;

                        // Check if mouse pointer is in axis area
                        if (e_X > xLeft && e_X < xRight && e_y > yBottom && e_y < yTop)
                        {
                            // Check for left mouse button down, space down and if graph exists
                            if (ca.Name == CA_NAME)
                            {
                                // Drag click (Left + Ctrl + Space) [ViewY]
                                if (e.Button.HasFlag(MouseButtons.Left) && Control.ModifierKeys == Keys.Control && SPACE_DOWN)
                                {
                                    // Vertical pan keeps the span and shifts the window by the
                                    // cursor's movement since MOUSEDOWN_Y. For example, with zoom
                                    // 2..6 (span 4), a press at 5 and the cursor now at 4, new_MIN
                                    // is 2-(4-5)=3, giving 3..7. If the graph's Y_max is 6, the
                                    // window is pinned to 2..6.
                                    double delta_ZOOM = (ZoomDimensions.Y_max - ZoomDimensions.Y_min);
                                    double new_MIN = ZoomDimensions.Y_min - (e_y - MOUSEDOWN_Y);
                                    // The top check runs first, so a span wider than the graph
                                    // range pins to the top and may leave Y_min below the graph
                                    // minimum.
                                    if (new_MIN + delta_ZOOM > GraphDimensions.Y_max)
                                    {
                                        ZoomDimensions.Y_max = GraphDimensions.Y_max;
                                        ZoomDimensions.Y_min = ZoomDimensions.Y_max - delta_ZOOM;
                                    }
                                    else if (new_MIN < GraphDimensions.Y_min)
                                    {
                                        ZoomDimensions.Y_min = GraphDimensions.Y_min;
                                        ZoomDimensions.Y_max = ZoomDimensions.Y_min + delta_ZOOM;
                                    }
                                    else
                                    {
                                        ZoomDimensions.Y_min = new_MIN;
                                        ZoomDimensions.Y_max = ZoomDimensions.Y_min + delta_ZOOM;
                                    }
                                    UpdateViewY(true, false);
                                }

                                // Drag click (Left + Shift + Space) [ViewY2]
                                else if (e.Button.HasFlag(MouseButtons.Left) && Control.ModifierKeys == Keys.Shift && SPACE_DOWN)
                                {
                                    // The Y2 bounds are nullable and read with .Value, so this
                                    // branch needs both Y2 zoom bounds to be set.
                                    double delta_ZOOM = (ZoomDimensions.Y2_max - ZoomDimensions.Y2_min).Value;
                                    double new_MIN = ZoomDimensions.Y2_min.Value - (e_y2 - MOUSEDOWN_Y2);
                                    // These are lifted nullable comparisons, so if a
                                    // GraphDimensions Y2 bound is null its check is false and no
                                    // clamping happens on that side.
                                    if (new_MIN + delta_ZOOM > GraphDimensions.Y2_max)
                                    {
                                        ZoomDimensions.Y2_max = GraphDimensions.Y2_max;
                                        ZoomDimensions.Y2_min = ZoomDimensions.Y2_max - delta_ZOOM;
                                    }
                                    else if (new_MIN < GraphDimensions.Y2_min)
                                    {
                                        ZoomDimensions.Y2_min = GraphDimensions.Y2_min;
                                        ZoomDimensions.Y2_max = ZoomDimensions.Y2_min + delta_ZOOM;
                                    }
                                    else
                                    {
                                        ZoomDimensions.Y2_min = new_MIN;
                                        ZoomDimensions.Y2_max = ZoomDimensions.Y2_min + delta_ZOOM;
                                    }

                                    UpdateViewY2(true);
                                }

                                // Drag click (Left + Space)
                                else if (e.Button.HasFlag(MouseButtons.Left) && SPACE_DOWN)
                                {
                                    // Find delta mouse coordinates
                                    double delta_ZOOM = ZoomDimensions.X_max - ZoomDimensions.X_min;
                                    // This branch ignores modifier keys, so it must stay after the
                                    // Ctrl and Shift branches or it would also catch their drags.
                                    // The axis movement is scaled by OG_TIME_PER_POINT /
                                    // TIME_PER_POINT. For example, with a ratio of 0.25, moving 8
                                    // axis units shifts the window by 2.
                                    double new_MIN = ZoomDimensions.X_min - (e_X - MOUSEDOWN_X) * (OG_TIME_PER_POINT / TIME_PER_POINT);

                                    // Set new view if it is within bounds
                                    if (new_MIN + delta_ZOOM > GraphDimensions.X_max)
                                    {
                                        ZoomDimensions.X_max = GraphDimensions.X_max;
                                        ZoomDimensions.X_min = ZoomDimensions.X_max - delta_ZOOM;
                                    }
                                    else if (new_MIN < GraphDimensions.X_min)
                                    {
                                        ZoomDimensions.X_min = GraphDimensions.X_min;
                                        ZoomDimensions.X_max = ZoomDimensions.X_min + delta_ZOOM;
                                    }
                                    else
                                    {
                                        ZoomDimensions.X_min = new_MIN;
                                        ZoomDimensions.X_max = ZoomDimensions.X_min + delta_ZOOM;
                                    }
                                    UpdateViewX(true);
                                }
                            }

                            // Measuring information
                            {
                                // Finding time
                                double time = ZoomDimensions.X_min * OG_TIME_PER_POINT + ca.AxisX.PixelPositionToValue(e.X) * TIME_PER_POINT;

                                // Time is formed as X_min*OG_TIME_PER_POINT plus the cursor's axis
                                // value times TIME_PER_POINT. It is then split as microseconds.
                                // For example, 2345678 gives sec 2, msec 345, usec 678, shown as
                                // "2,345,678 µs".
                                int usec = (int)(time % 1000);
                                int msec = (int)((time / 1000) % 1000);
                                int sec = (int)(time / 1000000);

                                statusStripLabelCursorX.Text = sec.ToString() + ',' + msec.ToString("000") + ',' + usec.ToString("000") + " µs";
                                // The Y and Y2 values are converted again from the pixel row, so
                                // they match e_y and e_y2.
                                statusStripLabelCursorY.Text = ca.AxisY.PixelPositionToValue(e.Y).ToString("0.000") + " V";
                                statusStripLabelCursorZ.Text = ca.AxisY2.PixelPositionToValue(e.Y).ToString("0.000") + " A";
                                // The sample index is time divided by OG_TIME_PER_POINT, rounded
                                // by the "0" format. For example, time 2500 with OG_TIME_PER_POINT
                                // 10 shows "[250]".
                                statusStripLabelIndex.Text = "[" + (time / OG_TIME_PER_POINT).ToString("0") + "]";

                                hasFoundAnyPoints = true;
                            }
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // do nothing if out of chart area
                    return;
                }
            }

            // Set labels to N/A if no points are found at mouse coordinates
            if (hasFoundAnyPoints == false)
            {
                // This is reached when the cursor is outside the axis window or over no chart
                // area. It is not reached after an ArgumentException, which returns early and
                // leaves the previous readings shown.
                statusStripLabelCursorX.Text = "t = N/A";
                statusStripLabelCursorY.Text = "V = N/A";
                statusStripLabelCursorZ.Text = "A = N/A";
                statusStripLabelIndex.Text = "# = N/A";

            }
        }
        private void chart1_PostPaint(object sender, ChartPaintEventArgs e)
        {
            // Marks the chart as drawn, which re-enables chart1_MouseMove.
            hasPainted = true;
        }
        private void chart1_PrePaint(object sender, ChartPaintEventArgs e)
        {
            // Clears the flag while the chart redraws, so mouse moves during the paint are
            // ignored.
            hasPainted = false;
        }
        
        // Exception handling
        public static void LogException(string sExceptionName, string sEventName, int nErrorLineNo, string sStackTrace, string mName, string targetName, string softwareVersion, string ipAddress, string hostName)
        {
            // The message and the SMTP client are both disposed by their using blocks. Any failure
            // while configuring or sending is swallowed, so callers never see a delivery error.
            using (System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage())
            {
                using (System.Net.Mail.SmtpClient SmtpServer = new System.Net.Mail.SmtpClient())
                {
                    // The body is built in a fixed order: exception name, version, address, host,
                    // local time, module, target, event text, form name, line number and stack
                    // trace.
                    String MessageBody = "";
                    MessageBody = MessageBody + "Exception Name: " + sExceptionName + Environment.NewLine + Environment.NewLine;
                    MessageBody = MessageBody + "SoftwareVersion: " + softwareVersion + Environment.NewLine;
                    MessageBody = MessageBody + "IP Address: " + ipAddress + Environment.NewLine;
                    MessageBody = MessageBody + "Host Name: " + hostName + Environment.NewLine + Environment.NewLine;
                    MessageBody = MessageBody + "Time: " + DateTime.Now.ToString() + Environment.NewLine;
                    MessageBody = MessageBody + "Module: " + mName + Environment.NewLine;
                    MessageBody = MessageBody + "Target Name: " + targetName + Environment.NewLine;
                    MessageBody = MessageBody + "Event Name: " + sEventName + Environment.NewLine;
                    MessageBody = MessageBody + "Form Name: ViewForm" + Environment.NewLine;
                    MessageBody = MessageBody + "Error Line No: " + nErrorLineNo.ToString() + Environment.NewLine;
                    MessageBody = MessageBody + "Stack Trace: " + sStackTrace + Environment.NewLine;

                    try
                    {
                        // The host and credentials come from application settings, and SSL is
                        // enabled on the connection.
                        SmtpServer.Port = 587;
                        SmtpServer.EnableSsl = true;
                        SmtpServer.Host = Settings.Default.ExceptionMailServer;
                        SmtpServer.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new System.Net.NetworkCredential(Settings.Default.ExceptionMailUser, Settings.Default.ExceptionMailPassword);

                        mail.Subject = "QuadraView Exception";
                        mail.Body = "Unexpected Exception: " + Environment.NewLine + MessageBody;
                        mail.BodyEncoding = System.Text.Encoding.UTF8;
                        // The sender and recipients are fixed in code rather than read from
                        // settings.
                        mail.From = new System.Net.Mail.MailAddress("exceptions@mailer.example");
                        mail.To.Add("developer1@mailer.example");
                        mail.To.Add("developer2@mailer.example");

                        // Send is synchronous, so the calling thread waits until delivery finishes
                        // or fails.
                        SmtpServer.Send(mail);
                    }
                    catch (Exception)
                    {
                        //do nothing
                    }
                }
            }
        }
        public static void DisplayException(string Name, Exception e)
        {
            // The outer catch swallows everything, so reporting an exception never raises another
            // one to the caller.
            try
            {
                // Each detail is gathered separately. A host name or IP lookup failure leaves that
                // detail empty and the report is still sent.
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                string hostName = string.Empty;
                try { hostName = System.Net.Dns.GetHostName(); } catch (Exception) { }

                string ipAddress = "";
                try
                {
                    // The lookup gives up after 3000 ms. On any failure the address stays empty
                    // and the report is still sent.
                    var request = WebRequest.Create(Settings.Default.IPLookupURL);
                    request.Timeout = 3000;
                    // The response is trimmed and cut at the first '<', keeping only the text
                    // before any markup.
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        ipAddress = reader.ReadToEnd().Trim().Split('<')[0];

                    // The address text is capped at 45 characters.
                    if (ipAddress.Length > 45) ipAddress = ipAddress.Substring(0, 45);
                }
                catch (Exception)
                {

                }

                int errorLineNo = 0;
                int lineIndex = e.StackTrace == null ? -1 : e.StackTrace.LastIndexOf(":line");
                if (lineIndex >= 0) int.TryParse(e.StackTrace.Substring(lineIndex + 5), out errorLineNo);

                // An exception without a known method (null TargetSite) reports an empty method.
                LogException(e.Message, e.ToString(), errorLineNo, e.StackTrace, Name, e.TargetSite?.Name, version, ipAddress, hostName);

                // The box appears only after the lookup and mail attempt have finished, so it can
                // be delayed by the lookup timeout and the SMTP send.
                MessageBox.Show("Exception: " + e.Message + Environment.NewLine + "Module: " + Name + Environment.NewLine + "Method: " + e.TargetSite?.Name, "Unexpected Exception", MessageBoxButtons.OK);
            }
            catch (Exception)
            {

            }
        }

        // File handling
        private void reloadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // When the current folder no longer exists, the reload does nothing.
            if (Directory.Exists(Program.Folder))
            {
                LoadGraphs();
            }
        }
        private void quickOpenLastReportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                DirectoryInfo testDirectory = new DirectoryInfo(Settings.Default.TestDirectory);

                // The count check guarantees First() finds a folder. The newest subfolder is
                // chosen by LastWriteTime.
                if (testDirectory.Exists && testDirectory.GetDirectories().Length > 0)
                {
                    var lastDirectory = testDirectory.GetDirectories()
                        .OrderByDescending(f => f.LastWriteTime)
                        .First();

                    if (lastDirectory.Exists)
                    {
                        Program.Folder = lastDirectory.FullName;
                        Program.Graph = "";
                        LoadGraphs();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private void quickOpenLastDebugToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                DirectoryInfo exceptionDirectory = new DirectoryInfo(Settings.Default.ExceptionDirectory);

                // Same selection as the report menu, but over the configured exception directory.
                if (exceptionDirectory.Exists && exceptionDirectory.GetDirectories().Length > 0)
                {
                    var lastExceptionDirectory = exceptionDirectory.GetDirectories()
                        .OrderByDescending(f => f.LastWriteTime)
                        .First();

                    if (lastExceptionDirectory.Exists)
                    {
                        Program.Folder = lastExceptionDirectory.FullName;
                        Program.Graph = "";
                        LoadGraphs();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // Graph Window
        private void bJumpToGraph_Click(object sender, EventArgs e)
        {
            int graphNumber = 0;
            // Non-numeric text does nothing. Parsing normalizes the input, so "07" searches for
            // "7_".
            if (int.TryParse(tbJumpToGraph.Text, out graphNumber))
            {
                // FindString returns the first item whose text starts with this prefix, so "7_"
                // does not match "17_...".
                int index = lbGraphNames.FindString(graphNumber.ToString() + "_");
                if (index >= 0)
                {
                    lbGraphNames.SelectedIndex = index;
                }
            }
        }
        private void tbJumpToGraph_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // The box is cleared after Enter whether or not a graph was found.
                bJumpToGraph_Click(sender, e);
                tbJumpToGraph.Text = "";
            }
            else if (e.KeyCode == Keys.Up && lbGraphNames.SelectedIndex >= 1)
            {
                // Up stops at the first item and does nothing when no item is selected.
                lbGraphNames.SelectedIndex -= 1;
            }
            else if (e.KeyCode == Keys.Down && lbGraphNames.Items.Count != 0 && lbGraphNames.SelectedIndex < lbGraphNames.Items.Count - 1)
            {
                // Down from no selection (-1) selects the first item and stops at the last item.
                lbGraphNames.SelectedIndex += 1;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are disposed only on an explicit Dispose call, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
