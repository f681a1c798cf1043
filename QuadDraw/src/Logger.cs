/*
 * Writes test-run logs and exception reports to disk as plain text lines, CSV step rows,
 * power-event rows and tolerance points, each under a per-run folder. Each Create method builds a
 * timestamped run name once and stores it in a static field, which stays set until the matching
 * Close method clears it. The non-empty names decide which folder the Dir methods return and which
 * text file LogResult appends to. When no source run is open, SourceResultDir falls back to the
 * debug run's folder, so source CSV writes land there. Each file has its own lock object, and the
 * per-call writers pass write failures to QDView.DisplayException instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Mail;
using System.Net;
using System.Windows.Forms;
using QuadDraw.Properties;
using CsvHelper;

namespace QuadDraw
{  
    public static class Logger
    {
        #region Log To File
        /// <summary>
        /// Run names, where an empty string means no run of that kind is open. A non-empty name is
        /// both the run's folder name and the base name of its .txt log.
        /// </summary>
        private static string sourceLogName = "";
        private static string cableLogName = "";
        private static string sinkLogName = "";
        private static string dlogName = "";

        /// <summary>
        /// Counter handed out by GraphNum. It is reset to 0 when a source or debug run is created
        /// or closed, so the first GraphNum call after a reset returns 1.
        /// </summary>
        private static int graphNum = 0;

        /// <summary>
        /// One lock per log file. CsvLogLock guards the testLog.csv header writes of both source
        /// and debug runs and every LogStepToCSV row.
        /// </summary>
        private static object CsvIPpsCLToleranceLock = new object();
        private static object CsvPowLogLock = new object();
        private static object CsvLogLock = new object();
        private static object SourceLogLock = new object();
        private static object CableLogLock = new object();
        private static object SinkLogLock = new object();
        private static object DebugLogLock = new object();
        private static object ExceptionLogLock = new object();


        /// <summary>
        /// Appends a block of labeled lines to DevLog.txt in the exception directory, then tries to
        /// email the same details through SMTP on port 587 with SSL, using the server and account
        /// from settings. A failed send is ignored, but an error while writing the file reaches the
        /// caller. Both steps run inside ExceptionLogLock, so concurrent reports do not interleave.
        /// </summary>
        public static void LogException(string sExceptionName, string sEventName, string sFormName, int nErrorLineNo, string sStackTrace, string mName,
            string targetName, string quadraMaxInfos, string softwareVersion, string ipAddress, string hostName)
        {
            String filepath = Properties.Settings.Default.ExceptionDirectory + "\\DevLog.txt";

            lock(ExceptionLogLock)
            {
                if (!Directory.Exists(filepath))
                    Directory.CreateDirectory(Path.GetDirectoryName(filepath));

                // The file is created when it is absent and appended to otherwise, so each report
                // adds a block ending in a blank line.
                using (StreamWriter sw = (!File.Exists(@filepath)) ? new StreamWriter(@filepath) : File.AppendText(@filepath))
                {
                    sw.WriteLine("QuadraMAXes: " + quadraMaxInfos);
                    sw.WriteLine("SoftwareVersion: " + softwareVersion);
                    sw.WriteLine("IP Address: " + ipAddress);
                    sw.WriteLine("Host Name: " + hostName);
                    sw.WriteLine("Time: " + DateTime.Now.ToString());
                    sw.WriteLine("Exception Name: " + sExceptionName);
                    sw.WriteLine("Module: " + mName);
                    sw.WriteLine("Target Name: " + targetName);
                    sw.WriteLine("Event Name: " + sEventName);
                    sw.WriteLine("Form Name: " + sFormName);
                    sw.WriteLine("Error Line No: " + nErrorLineNo.ToString());
                    sw.WriteLine("Stack Trace: " + sStackTrace);
                    sw.WriteLine();
                    sw.Close();
                }

                using (MailMessage message = new MailMessage())
                using (SmtpClient smtp = new SmtpClient())
                {
                    // The email body holds the same fields as the file in a different order, with
                    // the exception name first and blank lines separating the machine details from
                    // the error details.
                    string body = "";
                    body += "Exception Name: " + sExceptionName + Environment.NewLine + Environment.NewLine;
                    body += "QuadraMAXes: " + Environment.NewLine + quadraMaxInfos + Environment.NewLine;
                    body += "SoftwareVersion: " + softwareVersion + Environment.NewLine;
                    body += "IP Address: " + ipAddress + Environment.NewLine;
                    body += "Host Name: " + hostName + Environment.NewLine + Environment.NewLine;

                    body += "Time: " + DateTime.Now.ToString() + Environment.NewLine;
                    body += "Module: " + mName + Environment.NewLine;
                    body += "Target Name: " + targetName + Environment.NewLine;
                    body += "Event Name: " + sEventName + Environment.NewLine;
                    body += "Form Name: " + sFormName + Environment.NewLine;
                    body += "Error Line No: " + nErrorLineNo.ToString() + Environment.NewLine;
                    body += "Stack Trace: " + sStackTrace + Environment.NewLine;

                    try
                    {
                        smtp.Port = 587;
                        smtp.EnableSsl = true;
                        smtp.Host = Settings.Default.ExceptionMailServer;
                        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(Settings.Default.ExceptionMailUser, Settings.Default.ExceptionMailPassword);
                        message.Subject = "QuadDraw Exception";
                        message.Body = "Unexpected Exception: " + Environment.NewLine + body;
                        message.BodyEncoding = Encoding.UTF8;
                        message.From = new MailAddress(Settings.Default.ExceptionMailUser);
                        message.To.Add("developer1@mail.example");
                        message.To.Add("developer2@mail.example");
                        // Any exception from configuring or sending, such as an unreachable server
                        // or rejected credentials, is caught below and dropped.
                        smtp.Send(message);
                    }
                    catch (Exception)
                    {
                        //Ignore Email exception...
                    }
                } //using .Net
            } //Lock
        } //LogException

        /// <summary>
        /// Starts a source run only when none is open, so a second call before CloseSourceResultLog
        /// keeps the existing name and folder. A name longer than 12 characters is cut to 12, and
        /// an empty name or "default" in any letter case becomes the generic SourceTests_ prefix.
        /// </summary>
        public static void CreateSourceResultLog(string name = "")
        {
            if (sourceLogName == "")
            {
                if (name.Length > 12)
                    name = name.Substring(0, 12);
                if (name == "" || name.ToLower() == "default")
                    name = "SourceTests_";
                else
                    name = "Src_" + name + "_";
                DateTime dt = DateTime.Now;
                // For the name "PowerTest" the run name is Src_PowerTest_ followed by six date
                // digits (yyMMdd), an underscore and six time digits (HHmmss).
                sourceLogName = name + dt.ToString("yyMMdd\"_\"HHmmss");

                // SourceResultDir now resolves to TestDirectory\<run name>\ because sourceLogName
                // was just set. The folder has to exist before testLog.csv is appended below.
                Directory.CreateDirectory(SourceResultDir());
                graphNum = 0;

                // Writes the testLog.csv header row once per run; File.AppendText creates the file
                // when it is missing.
                lock(CsvLogLock)
                {
                    using (TextWriter writer = File.AppendText(SourceResultDir() + "testLog.csv"))
                    {
                        var csv = new CsvHelper.CsvWriter(writer);

                        csv.WriteField("Step");
                        csv.WriteField("Time");
                        csv.WriteField("Port");
                        csv.WriteField("Graph");
                        csv.WriteField("Message");
                        csv.WriteField("Is Failure");
                        csv.NextRecord();
                    }
                }
            }
        }

        /// <summary>
        /// Same truncation and naming rules as the source run, with the Cab_ or CableTests_ prefix.
        /// Only the folder is created here; no CSV header is written.
        /// </summary>
        public static void CreateCableResultLog(string name = "")
        {
            if (cableLogName == "")
            {
                if (name.Length > 12)
                    name = name.Substring(0, 12);
                if (name == "" || name.ToLower() == "default")
                    name = "CableTests_";
                else
                    name = "Cab_" + name + "_";
                DateTime dt = DateTime.Now;
                cableLogName = name + dt.ToString("yyMMdd\"_\"HHmmss");
                Directory.CreateDirectory(CableResultDir());
            }
        }

        /// <summary>
        /// Same truncation and naming rules as the source run, with the Snk_ or SinkTests_ prefix.
        /// Only the folder is created here.
        /// </summary>
        public static void CreateSinkResultLog(string name = "")
        {
            if (sinkLogName == "")
            {
                if (name.Length > 12)
                    name = name.Substring(0, 12);
                if (name == "" || name.ToLower() == "default")
                    name = "SinkTests_";
                else
                    name = "Snk_" + name + "_";
                DateTime dt = DateTime.Now;
                sinkLogName = name + dt.ToString("yyMMdd\"_\"HHmmss");
                Directory.CreateDirectory(SinkResultDir());
            }
        }

        public static void CreateDebugLog(string name="" )
        {
            if (dlogName == "")
            {
                if (name.Length > 12)
                    name = name.Substring(0, 12);
                if (name == "" || name.ToLower() == "default")
                    name = "Debug_";
                else
                    name = "Dbg_" + name + "_";
                // Debug run names use a four-digit year (yyyyMMdd), unlike the two-digit yyMMdd
                // form of the other runs.
                dlogName = name + DateTime.Now.ToString("yyyyMMdd\"_\"HHmmss");
                // The folder sits under the exception directory, the same path DebugLogDir builds,
                // so the header below lands inside it.
                Directory.CreateDirectory( Properties.Settings.Default.ExceptionDirectory + "\\" + dlogName + "\\");
                graphNum = 0;

                lock (CsvLogLock)
                {
                    using (TextWriter writer = File.AppendText(DebugLogDir() + "testLog.csv"))
                    {
                        var csv = new CsvHelper.CsvWriter(writer);

                        csv.WriteField("Step");
                        csv.WriteField("Time");
                        csv.WriteField("Port");
                        csv.WriteField("Graph");
                        csv.WriteField("Message");
                        csv.WriteField("Is Failure");
                        csv.NextRecord();
                    }
                }
            }
        }

        /// <summary>
        /// powLogNum counts the power-event logs opened in this process and is never reset.
        /// powLogIndex numbers the rows within the current log, and powLogName is empty when no log
        /// is open.
        /// </summary>
        static int powLogNum = 0;
        static int powLogIndex = 0;
        static string powLogName = "";
        /// <summary>
        /// Opens a new power-event CSV only when none is open and returns its number; otherwise it
        /// returns the number of the log already open. With no step, the first log is
        /// SPT8_PowerEvents1.csv; with step "Boot", a second log would be SPT8PE2_Boot.csv.
        /// </summary>
        public static int CreatePowerEventLog(string step="")
        {
            int ret = powLogNum;
            if (powLogName == "")
            {
                powLogNum++;
                powLogIndex = 0;
                powLogName = "SPT8";
                if (step == "")
                {
                    powLogName += ("_PowerEvents" + powLogNum);
                }
                else
                {
                    if (step.Length > 12)
                        step = step.Substring(0, 12);
                    powLogName += ("PE" + powLogNum + "_" + step);
                }

                lock (CsvPowLogLock)
                {
                    // The file goes into SourceResultDir, so with no source run open it lands in
                    // the debug folder. The directory is not created here and must already exist.
                    using (TextWriter writer = File.AppendText(SourceResultDir() + powLogName + ".csv"))
                    {
                        var csv = new CsvHelper.CsvWriter(writer);

                        csv.WriteField("Index");
                        csv.WriteField("Power Event Type");
                        csv.WriteField("Port");
                        csv.WriteField("PDO");
                        csv.WriteField("Cap Mismatch");
                        csv.WriteField("Time");
                        csv.WriteField("Power");
                        csv.WriteField("Gang");
                        csv.WriteField("Gang Capacity");
                        csv.WriteField("Gang ASC");
                        csv.WriteField("Port PDP");
                        csv.WriteField("Fail: Below 7.5W");
                        csv.WriteField("Fail: Max Power Settle");
                        csv.WriteField("Fail: Over Power");
                        csv.NextRecord();
                    }

                    // Updates ret to the incremented number, because ret was captured before the
                    // increment.
                    ret = powLogNum;
                }
            }
            return ret;
        }


        /// <summary>
        /// Appends one row to testLog.csv in SourceResultDir that follows the header columns Step,
        /// Time, Port, Graph, Message and Is Failure. Null arguments become empty fields, and the
        /// key argument fills the Graph column.
        /// </summary>
        public static void LogStepToCSV(string message, ushort? portNum = null, ushort? key = null, string step = null, bool? isFail = null)
        {
            try
            {
                lock (CsvLogLock)
                {
                    using (TextWriter writer = File.AppendText(SourceResultDir() + "testLog.csv"))
                    {
                        var csv = new CsvHelper.CsvWriter(writer);

                        csv.WriteField(step);
                        // The Time column holds the elapsed test stopwatch as
                        // hours:minutes:seconds.milliseconds, such as 00:01:23.456, and stays
                        // empty when there is no stopwatch.
                        if (QMController.TestStopwatch == null)
                            csv.WriteField((string)null);
                        else
                            csv.WriteField(QMController.TestStopwatch.Elapsed.ToString(@"hh\:mm\:ss\.fff"));
                        csv.WriteField(portNum);
                        csv.WriteField(key);
                        csv.WriteField(message);
                        csv.WriteField(isFail);
                        csv.NextRecord();
                    }
                }
            }
            catch(Exception ex)
            {
                QDView.DisplayException(ex);
            }
        }

        public static void LogToIPpsCLToleranceCSV(int key, int apdoIndex, int voltageIndex, int currentIndex, string passFail, double voltage, decimal lowCurrentLimit, 
            double current, decimal highCurrentLimit)
        {
            //NAME1 NAME2 NAME3 NAME4 NAME5 NAME6
            //1, FAIL, 5.75, 0.2, 0.5, 0.3
            //2, FAIL, 9.12, 0.2, 0.5, 0.3
            string filename = "iPpsTolerancePoints_" + apdoIndex.ToString() + voltageIndex.ToString() + currentIndex.ToString() + ".csv";

            try
            {
                lock (CsvIPpsCLToleranceLock)
                {
                    using (TextWriter writer = File.AppendText(SourceResultDir() + filename))
                    {
                        var csv = new CsvHelper.CsvWriter(writer);

                        csv.WriteField(key);
                        csv.WriteField(passFail);
                        csv.WriteField(voltage);
                        csv.WriteField(lowCurrentLimit);
                        csv.WriteField(current);
                        csv.WriteField(highCurrentLimit);
                        csv.NextRecord();
                    }
                }
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
            }
        }

        /// <summary>
        /// Appends one row to the open power-event CSV that follows the 14 header columns written
        /// by CreatePowerEventLog; a null event writes nothing. The row index is incremented inside
        /// the lock, so concurrent callers get distinct, ordered indices.
        /// </summary>
        public static void LogToPowerEventCSV(QMController.PowerEvent powEvent)
        {
            if (powEvent != null)
            {
                // port is null when no VIF port is paired with the event's port, which writes the
                // port number and leaves the VIF fields blank.
                QMController.VIF.Port port = QMController.VIF.Ports.Where(x => x.Value.PairedQMPort != null && x.Value.PairedQMPort.PortIndex == powEvent.PortNumber).FirstOrDefault().Value;
                // The gang that contains the event's port, or null when no gang does. The Any test
                // runs first so that a missing gang yields null.
                QMController.PowerTracker.Gang gang = QMController.PowerTracker.Gangs.Any(x => x.Ports.ContainsKey(Convert.ToInt32(powEvent.PortNumber))) ?
                            QMController.PowerTracker.Gangs.Where(x => x.Ports.Keys.Contains(powEvent.PortNumber)).FirstOrDefault() : null;

                try
                {
                    lock (CsvPowLogLock)
                    {
                        using (TextWriter writer = File.AppendText(SourceResultDir() + powLogName + ".csv"))
                        {
                            powLogIndex++;
                            var csv = new CsvHelper.CsvWriter(writer);

                            csv.WriteField(powLogIndex);
                            csv.WriteField(powEvent.PowerType.ToString());
                            // The Port column shows the paired VIF port label when one exists, and
                            // the raw port number otherwise.
                            csv.WriteField(port == null ? powEvent.PortNumber.ToString() : port.Port_Label);
                            // The PDO number is written only when it is positive. The cap-mismatch
                            // flag is written as 1 or 0 only for RDO events and stays empty for
                            // all other types.
                            csv.WriteField(powEvent.PDONumber > 0 ? powEvent.PDONumber.ToString() : "");
                            csv.WriteField(powEvent.PowerType == QMController.PowerEventType.RDO ? (powEvent.CapMismatch ? "1" : "0") : "");
                            csv.WriteField(powEvent.TimeStamp.ToString("hh:mm:ss.ms,us"));
                            csv.WriteField(powEvent.Power);
                            csv.WriteField(port == null ? "" : port.Port_Source_Power_Gang);
                            // Gang Capacity is the gang's maximum power for ports with shared
                            // source power, and the port's PDP for every other power type.
                            csv.WriteField(port == null ? "" : (port.Port_Source_Power_Type == QMController.VIF.PowerType.Shared ? port.Port_Source_Power_Gang_Max_Power.ToString() : port.PDP.ToString()));
                            // The Gang ASC column holds the gang's current AvailablePower, or
                            // stays empty when the port belongs to no gang.
                            csv.WriteField(gang == null ? "" : gang.AvailablePower.ToString());
                            csv.WriteField(port == null ? "" : port.PDP.ToString());
                            csv.WriteField(powEvent.Fail1 ? "Fail" : "");//"Fail: Below 7.5W"
                            csv.WriteField(powEvent.Fail2 ? "Fail" : "");//"Fail: Max Power Settle"
                            csv.WriteField(powEvent.Fail3 ? "Fail" : "");//"Fail: Over Power"
                            csv.NextRecord();
                        }
                    }
                }
                catch (Exception ex)
                {
                    QDView.DisplayException(ex);
                }
            }
        }

        /// <summary>
        /// Writes a message to one text log, chosen in the order source, cable, sink and then
        /// debug, using the file named after that run inside its folder. A non-failure message is
        /// also written as a CSV step row when a source or debug run is open. If no run is open,
        /// the message is not written anywhere.
        /// </summary>
        public static void LogResult(string message, bool isFailure = false)
        {
            // Failure messages skip the CSV, so they appear only in the text log.
            if (!isFailure && (sourceLogName != "" || dlogName != ""))
            {
                LogStepToCSV(message);
            }

            if (sourceLogName.Length > 0)
            {
                try
                {
                    lock (SourceLogLock)
                    {
                        using (StreamWriter sw = File.AppendText(SourceResultDir() + sourceLogName + ".txt"))
                        {
                            sw.WriteLine(message);
                            sw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    QDView.DisplayException(ex);
                }
            }
            else if (cableLogName.Length > 0)
            {
                try
                {
                    lock (CableLogLock)
                    {
                        using (StreamWriter sw = File.AppendText(CableResultDir() + cableLogName + ".txt"))
                        {
                            sw.WriteLine(message);
                            sw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    QDView.DisplayException(ex);
                }
            }
            else if (sinkLogName.Length > 0)
            {
                try
                {
                    lock (SinkLogLock)
                    {
                        using (StreamWriter sw = File.AppendText(SinkResultDir() + sinkLogName + ".txt"))
                        {
                            sw.WriteLine(message);
                            sw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    QDView.DisplayException(ex);
                }
            }
            else if (dlogName.Length > 0)
            {
                try
                {
                    lock (DebugLogLock)
                    {
                        using (StreamWriter sw = File.AppendText(DebugLogDir() + dlogName + ".txt"))
                        {
                            sw.WriteLine(message);
                            sw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    QDView.DisplayException(ex);
                }
            }
        }

        /// <summary>
        /// Clearing the name lets the next CreatePowerEventLog call open a new file with the next
        /// number, with row indices starting again from 1.
        /// </summary>
        static public void ClosePowerLog()
        {
            powLogName = "";
            powLogIndex = 0;
        }

        /// <summary>
        /// Clearing the name makes SourceResultDir fall back to the debug folder and lets
        /// CreateSourceResultLog start a new run.
        /// </summary>
        static public void CloseSourceResultLog()
        {
            sourceLogName = "";
            graphNum = 0;
        }

        static public void CloseCableResultLog()
        {
            cableLogName = "";
        }

        static public void CloseSinkResultLog()
        {
            sinkLogName = "";
        }

        static public void CloseDebugLog()
        {
            dlogName = "";
            graphNum = 0;
        }

        /// <summary>
        /// Log Related Methods
        /// </summary>
        static public string CableResultDir()
        {
            // Returns TestDirectory\<cable run>\ while a cable run is open, and the debug folder
            // otherwise.
            if (cableLogName != "")
            {
                return Settings.Default.TestDirectory + "\\" + cableLogName + "\\";
            }
            else return Properties.Settings.Default.ExceptionDirectory + "\\" + dlogName + "\\";
        }

        static public string SinkResultDir()
        {
            // Returns TestDirectory\<sink run>\ while a sink run is open, and the debug folder
            // otherwise.
            if (sinkLogName != "")
            {
                return Settings.Default.TestDirectory + "\\" + sinkLogName + "\\";
            }
            else return Properties.Settings.Default.ExceptionDirectory + "\\" + dlogName + "\\";
        }

        static public string SourceResultDir()
        {
            // Returns TestDirectory\<source run>\ while a source run is open, and the debug folder
            // otherwise. This is why source CSV rows and power events go into the debug folder
            // when only a debug run is active.
            if (sourceLogName != "")
            {
                return Settings.Default.TestDirectory + "\\" + sourceLogName + "\\";
            }
            else return Properties.Settings.Default.ExceptionDirectory + "\\" + dlogName + "\\";
        }

        static public string DebugLogDir()
        {
            // Depends only on dlogName and ignores whether any other run is open.
            return Properties.Settings.Default.ExceptionDirectory + "\\" + dlogName + "\\";
        }

        static public int GraphNum()
        {
            // Pre-increments, so the first call after a run starts returns 1 and the next call
            // returns 2.
            return ++graphNum;
        }

        #endregion
    }
}
