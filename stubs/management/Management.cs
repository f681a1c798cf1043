// Stand-in for System.Management (WMI), which Mono does not implement. It holds only what
// QMController calls: a Win32_PnPEntity search that lists the simulated instruments, and
// watchers that raise creation/deletion events of Win32_USBControllerDevice when an instrument
// is added to or removed from the list. The list is the plain-text file named by the
// environment variable QUADRAMAX_SIM (format: stubs/winusb/instruments.txt), the same file
// the instrument stand-in (stubs/winusb) reads.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    internal static class SimulatedInstruments
    {
        internal const string DeviceIdPrefix = @"USB\VID_2887&PID_0061\";

        /// <summary>
        /// Serial numbers of the "instrument" lines, in file order. No variable or no file is an
        /// empty list; null means the file could not be read just now.
        /// </summary>
        internal static List<string> Serials()
        {
            List<string> serials = new List<string>();
            string path = Environment.GetEnvironmentVariable("QUADRAMAX_SIM");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return serials;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return null;
            }
            foreach (string line in lines)
            {
                int hash = line.IndexOf('#');
                string[] words = (hash >= 0 ? line.Substring(0, hash) : line)
                    .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 1 && words[0] == "instrument" && !serials.Contains(words[1]))
                    serials.Add(words[1]);
            }
            return serials;
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Options = new ConnectionOptions();
        }

        public ConnectionOptions Options { get; set; }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found");
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// "SELECT ... FROM Win32_PnPEntity" gives one entity per simulated instrument; no other
        /// class has simulated instances.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<ManagementObject> found = new List<ManagementObject>();
            if (queryString.IndexOf("FROM Win32_PnPEntity", StringComparison.OrdinalIgnoreCase) < 0)
                return new ManagementObjectCollection(found);
            List<string> serials = SimulatedInstruments.Serials();
            // The file may be in the middle of being rewritten; read it once more.
            for (int i = 0; serials == null && i < 5; i++)
            {
                Thread.Sleep(50);
                serials = SimulatedInstruments.Serials();
            }
            foreach (string serial in serials ?? new List<string>())
            {
                ManagementObject entity = new ManagementObject();
                string id = SimulatedInstruments.DeviceIdPrefix + serial;
                entity.Properties["Caption"] = "QuadraMAX";
                entity.Properties["Description"] = "QuadraMAX";
                entity.Properties["Manufacturer"] = "WinUsb Device";
                entity.Properties["Name"] = "QuadraMAX";
                entity.Properties["CompatibleID"] = new string[] { @"USB\MS_COMP_WINUSB", @"USB\Class_FF&SubClass_00&Prot_00", @"USB\Class_FF" };
                entity.Properties["PNPDeviceID"] = id;
                entity.Properties["DeviceID"] = id;
                entity.Properties["ClassGUID"] = "{88bae032-5a81-49f0-bc3d-a4ff138216d6}";
                entity.Properties["Availability"] = null;
                found.Add(entity);
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Checks the instrument list every WithinInterval and raises EventArrived once for each
    /// instrument that appeared (__InstanceCreationEvent) or disappeared (__InstanceDeletionEvent)
    /// since the last check, with a Win32_USBControllerDevice as TargetInstance.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;
        private int generation;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            int started = Interlocked.Increment(ref generation);
            List<string> known = SimulatedInstruments.Serials() ?? new List<string>();
            Thread watch = new Thread(() => Watch(started, known));
            watch.IsBackground = true;
            watch.Start();
        }

        /// <summary>
        /// Stop may be called from an event handler on the watching thread, so it only tells the
        /// thread to end.
        /// </summary>
        public void Stop()
        {
            Interlocked.Increment(ref generation);
        }

        /// <summary>Lets the watcher go: its thread ends, as on Stop.</summary>
        public void Dispose()
        {
            Stop();
        }

        private void Watch(int started, List<string> known)
        {
            bool creation = query.EventClassName == "__InstanceCreationEvent";
            TimeSpan interval = query.WithinInterval > TimeSpan.Zero ? query.WithinInterval : TimeSpan.FromSeconds(1);
            while (true)
            {
                Thread.Sleep(interval);
                if (Volatile.Read(ref generation) != started) return;
                List<string> now = SimulatedInstruments.Serials();
                if (now == null) continue;
                List<string> changed = creation ? now.Except(known).ToList() : known.Except(now).ToList();
                known = now;
                foreach (string serial in changed)
                {
                    if (Volatile.Read(ref generation) != started) return;
                    ManagementBaseObject device = new ManagementBaseObject();
                    device.Properties["Dependent"] = @"\\" + Environment.MachineName + @"\root\cimv2:Win32_PnPEntity.DeviceID=""" +
                        (SimulatedInstruments.DeviceIdPrefix + serial).Replace(@"\", @"\\") + @"""";
                    ManagementBaseObject newEvent = new ManagementBaseObject();
                    newEvent.Properties["TargetInstance"] = device;
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                }
            }
        }
    }
}
