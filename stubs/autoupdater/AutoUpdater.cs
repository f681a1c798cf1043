// Stand-in for the program's own updater (namespace AutoUpdaterDotNET), a library no package
// registry serves. QuadDraw asks it one thing (QMController.CheckForFirmwareUpdates): whether the
// updater is already running in another instance of the program, since two instances may run but
// must not update the instrument's firmware at the same time.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        // each instrument's firmware check asks from a thread of its own
        private static readonly object claimLock = new object();

        /// <summary>
        /// True while another live process of this program holds the updater's claim (a file in the
        /// temp folder with its process id). Otherwise this process takes the claim and gets false.
        /// </summary>
        public static bool IsRunning()
        {
            string claim = Path.Combine(Path.GetTempPath(), (Assembly.GetEntryAssembly() ?? typeof(AutoUpdater).Assembly).GetName().Name + ".updater");
            int own = Process.GetCurrentProcess().Id, holder;
            lock (claimLock)
            {
                if (File.Exists(claim) && int.TryParse(File.ReadAllText(claim).Trim(), out holder) && holder != own && IsAlive(holder))
                    return true;
                File.WriteAllText(claim, own.ToString());
                return false;
            }
        }

        private static bool IsAlive(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
