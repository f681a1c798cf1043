/*
 * Lets only one copy of QuadDraw run at a time by using a named mutex, then switches off a set of
 * test options in the application settings and runs the QDView window until it closes; a second
 * launch only shows a message.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using QuadDraw.Properties; //a hack to make VS Designer access work. just remove the"Properties." 

namespace QuadDraw
{
    public class QuadDraw_Main
    {
        /// <summary>
        /// When the name is new, the mutex is created already owned by this thread, so a second
        /// process that opens the same name finds it held.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{6f330b47-2577-43ad-9095-1861ba25889b}");
        
        [STAThread]
        public static void Main()
        {
            // With a zero timeout the check returns at once: the creating process takes its own
            // mutex again, while any other process fails and shows the message.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.EnableVisualStyles();
                // These must run before any form is created.
                Application.SetCompatibleTextRenderingDefault(false);
                
            //for USBPD debug purposes
            Settings.Default.PpsTestSingleAPDO = false;
            // These flags are forced off at each launch, whatever value the settings hold.
            Settings.Default.PpsTestSingleCurrent = false;
            Settings.Default.PpsTestSingleVoltage = false;
            Settings.Default.PpsSingleCurrentStep = false;
            Settings.Default.PpsSingleVoltageStep = false;
            Settings.Default.LoadTestIsolateP1 = false;
            //Ocp debugging
            Settings.Default.OverCurrentUseCC = false;
            Settings.Default.OCSingleLoad = false;
            Settings.Default.overcurrentContinue = false;
            Settings.Default.noOCVIF = false;
            Settings.Default.UseTypeACustomLoad = false;
            //QC3.0 debugging
            Settings.Default.MaxLoadExistingConnections = false;

                QDView QD_view = new QDView();
                
                // Blocks until the window closes, and the mutex stays held the whole time.
                Application.Run(QD_view);
            }
            else
            {
                MessageBox.Show("QuadDraw is already running");
            }
        }
    }
}
