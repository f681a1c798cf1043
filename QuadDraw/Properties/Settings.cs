/*
 * Declares the typed user-scoped settings the program reads through Settings.Default. Each
 * property is a cast over the ApplicationSettingsBase indexer, keyed by the property's own name.
 * SerialPortValues is an XML-serialized list that keeps one value string per serial number. One
 * shared instance is created and wrapped for synchronized access, and a SettingsSaving handler
 * re-assigns every loaded value so each one is written on Save. The PPS current-limit test raises
 * RateLoad while it runs and writes 15 back in its finally block.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace QuadDraw.Properties
{
    /// <summary>
    /// The program's user settings (saved per user by Save()). Folders and files default to
    /// places a normal user can create on Windows and Linux: FirmwareVersionsPath and VendorsFile
    /// are appended to CommonApplicationData (C:\ProgramData, or /usr/share under Mono), so they
    /// climb out of it to /tmp/QuadDraw. The URLs point at this machine.
    /// </summary>
    public sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Created once, when the class is first used. ApplicationSettingsBase.Synchronized returns
        /// a wrapper whose property access is synchronized, and every caller shares that wrapper
        /// rather than a plain instance.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// All code reaches the settings through this one instance. A value set anywhere, such as
        /// RateLoad during a test, is seen everywhere and is written by the next Save.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Each instance attaches its own SettingsSaving handler here, the shared one included, so
        /// its values are re-assigned before every save of that instance.
        /// </summary>
        public Settings()
        {
            // Mono's settings provider saves a value still at its default as an empty element,
            // which then reads back as blank: every value is given its own before saving.
            SettingsSaving += (sender, e) =>
            {
                // Assigning PropertyValue marks the value as changed, so the provider writes it
                // out rather than treating it as an untouched default.
                foreach (SettingsPropertyValue v in PropertyValues)
                    v.PropertyValue = v.PropertyValue;
            };
        }

        #region Test options (forced off at every start)

        /// <summary>
        /// Every property reads and writes the setting whose key is its own name and casts the
        /// stored object. A key spelled differently from its property would fail only when first
        /// read. Each default is text that is converted to the property type.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool PpsTestSingleAPDO { get { return ((bool)(this["PpsTestSingleAPDO"])); } set { this["PpsTestSingleAPDO"] = value; } }

        /// <summary>
        /// The PPS test reads this to run only the current check chosen by PpsSingleCurrentIndex.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool PpsTestSingleCurrent { get { return ((bool)(this["PpsTestSingleCurrent"])); } set { this["PpsTestSingleCurrent"] = value; } }

        /// <summary>
        /// Restricts the PPS test to the voltage check numbered by PpsSingleVoltageIndex.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool PpsTestSingleVoltage { get { return ((bool)(this["PpsTestSingleVoltage"])); } set { this["PpsTestSingleVoltage"] = value; } }

        /// <summary>
        /// Restricts every search pass and knee pass to the step chosen by
        /// PpsSingleCurrentStepIndex. It is also listed in the test's mode banner.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool PpsSingleCurrentStep { get { return ((bool)(this["PpsSingleCurrentStep"])); } set { this["PpsSingleCurrentStep"] = value; } }

        /// <summary>
        /// Stored with the other test options. The PPS test banner does not list it.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool PpsSingleVoltageStep { get { return ((bool)(this["PpsSingleVoltageStep"])); } set { this["PpsSingleVoltageStep"] = value; } }

        /// <summary>
        /// When true, the PPS test switches port 1 ground isolation on before testing and off again
        /// in its finally block, reading this value at both points.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool LoadTestIsolateP1 { get { return ((bool)(this["LoadTestIsolateP1"])); } set { this["LoadTestIsolateP1"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool OverCurrentUseCC { get { return ((bool)(this["OverCurrentUseCC"])); } set { this["OverCurrentUseCC"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool OCSingleLoad { get { return ((bool)(this["OCSingleLoad"])); } set { this["OCSingleLoad"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool overcurrentContinue { get { return ((bool)(this["overcurrentContinue"])); } set { this["overcurrentContinue"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool noOCVIF { get { return ((bool)(this["noOCVIF"])); } set { this["noOCVIF"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool UseTypeACustomLoad { get { return ((bool)(this["UseTypeACustomLoad"])); } set { this["UseTypeACustomLoad"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool MaxLoadExistingConnections { get { return ((bool)(this["MaxLoadExistingConnections"])); } set { this["MaxLoadExistingConnections"] = value; } }

        #endregion

        #region Test values

        // The Pps*Index values are 1-based
        [UserScopedSetting()]
        [DefaultSettingValue("1")]
        public decimal PpsSingleApdoIndex { get { return ((decimal)(this["PpsSingleApdoIndex"])); } set { this["PpsSingleApdoIndex"] = value; } }

        /// <summary>
        /// Used by value: the test runs only the check equal to current_checks at this index minus
        /// 1. With single-current mode on, an index above 3 or below 1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("1")]
        public decimal PpsSingleCurrentIndex { get { return ((decimal)(this["PpsSingleCurrentIndex"])); } set { this["PpsSingleCurrentIndex"] = value; } }

        /// <summary>
        /// Matched against the voltage loop index plus 1. A value outside 1 to 3 matches no voltage
        /// check, so single-voltage mode then tests no voltage.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("1")]
        public decimal PpsSingleVoltageIndex { get { return ((decimal)(this["PpsSingleVoltageIndex"])); } set { this["PpsSingleVoltageIndex"] = value; } }

        /// <summary>
        /// Converted with Convert.ToInt32, which rounds a decimal to the nearest integer with ties
        /// to even. So 1.5 selects step 2, and 2.5 also selects step 2.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("1")]
        public decimal PpsSingleCurrentStepIndex { get { return ((decimal)(this["PpsSingleCurrentStepIndex"])); } set { this["PpsSingleCurrentStepIndex"] = value; } }

        /// <summary>
        /// A decimal index in the same 1-based form as the other indices.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("1")]
        public decimal PpsSingleVoltageStepIndex { get { return ((decimal)(this["PpsSingleVoltageStepIndex"])); } set { this["PpsSingleVoltageStepIndex"] = value; } }

        // Over-current capture trigger, mV
        [UserScopedSetting()]
        [DefaultSettingValue("3000")]
        public decimal OCTriggerValue { get { return ((decimal)(this["OCTriggerValue"])); } set { this["OCTriggerValue"] = value; } }

        /// <summary>
        /// The PPS test writes 45 here while it runs and 15, this default, in its finally block,
        /// whatever the value was before.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("15")]
        public int RateLoad { get { return ((int)(this["RateLoad"])); } set { this["RateLoad"] = value; } }

        // Cable IR drop per port, mΩ
        [UserScopedSetting()]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        [DefaultSettingValue("<SerialPortValues />")]
        public SerialPortValues SrcTestCableIRDropDict { get { return ((SerialPortValues)(this["SrcTestCableIRDropDict"])); } set { this["SrcTestCableIRDropDict"] = value; } }

        // Type-A load per port (SourceTests.TypeA_Loads)
        [UserScopedSetting()]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        [DefaultSettingValue("<SerialPortValues />")]
        public SerialPortValues SrcTestTypeALoadDict { get { return ((SerialPortValues)(this["SrcTestTypeALoadDict"])); } set { this["SrcTestTypeALoadDict"] = value; } }

        // The sample product's VIF shipped in QuadDraw/Data; the build puts it here
        [UserScopedSetting()]
        [DefaultSettingValue("/tmp/QuadDraw/Shipped/QuadDraw_VIF.xml")]
        public string VIFFile { get { return ((string)(this["VIFFile"])); } set { this["VIFFile"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool ShowSPT8 { get { return ((bool)(this["ShowSPT8"])); } set { this["ShowSPT8"] = value; } }

        #endregion

        #region Cable test calibration (measured GND drop at 1-5 A, mV)

        /// <summary>
        /// The drops are held as strings, not numbers: every reader must parse them, and the
        /// default is the text 0. Drops 1 to 5 match the currents named in the region title.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("0")]
        public string calCableGNDDrop1 { get { return ((string)(this["calCableGNDDrop1"])); } set { this["calCableGNDDrop1"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("0")]
        public string calCableGNDDrop2 { get { return ((string)(this["calCableGNDDrop2"])); } set { this["calCableGNDDrop2"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("0")]
        public string calCableGNDDrop3 { get { return ((string)(this["calCableGNDDrop3"])); } set { this["calCableGNDDrop3"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("0")]
        public string calCableGNDDrop4 { get { return ((string)(this["calCableGNDDrop4"])); } set { this["calCableGNDDrop4"] = value; } }

        /// <summary>
        /// Last of the five drop strings, in the same text form as the first.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("0")]
        public string calCableGNDDrop5 { get { return ((string)(this["calCableGNDDrop5"])); } set { this["calCableGNDDrop5"] = value; } }

        #endregion

        #region Program

        /// <summary>
        /// A free string rather than an enum, so any text is stored and read back without a check.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("Normal")]
        public string AppMode { get { return ((string)(this["AppMode"])); } set { this["AppMode"] = value; } }

        /// <summary>
        /// The default text is turned into a Point by its type converter, so 0, 0 becomes the
        /// origin.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("0, 0")]
        public System.Drawing.Point DebugWindowLocation { get { return ((System.Drawing.Point)(this["DebugWindowLocation"])); } set { this["DebugWindowLocation"] = value; } }

        /// <summary>
        /// The directory paths are plain strings. Nothing in this class creates or checks the
        /// folders.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("/tmp/QuadDraw/TestResults")]
        public string TestDirectory { get { return ((string)(this["TestDirectory"])); } set { this["TestDirectory"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("/tmp/QuadDraw/Logs")]
        public string ExceptionDirectory { get { return ((string)(this["ExceptionDirectory"])); } set { this["ExceptionDirectory"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("/../../tmp/QuadDraw/Shipped/FirmwareVersions.xml")]
        public string FirmwareVersionsPath { get { return ((string)(this["FirmwareVersionsPath"])); } set { this["FirmwareVersionsPath"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool SuppressFirmwareAutoUpdate { get { return ((bool)(this["SuppressFirmwareAutoUpdate"])); } set { this["SuppressFirmwareAutoUpdate"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("/../../tmp/QuadDraw/vendors.json")]
        public string VendorsFile { get { return ((string)(this["VendorsFile"])); } set { this["VendorsFile"] = value; } }

        // The vendor list shipped in QuadDraw/Data; the build puts it here
        [UserScopedSetting()]
        [DefaultSettingValue("file:///tmp/QuadDraw/Shipped/vendors.json")]
        public string VendorsFileURL { get { return ((string)(this["VendorsFileURL"])); } set { this["VendorsFileURL"] = value; } }

        // Answers this machine's public address for exception reports
        [UserScopedSetting()]
        [DefaultSettingValue("http://127.0.0.1:8000/ip")]
        public string IPLookupURL { get { return ((string)(this["IPLookupURL"])); } set { this["IPLookupURL"] = value; } }

        // SMTP server the exception reports are mailed through
        [UserScopedSetting()]
        [DefaultSettingValue("127.0.0.1")]
        public string ExceptionMailServer { get { return ((string)(this["ExceptionMailServer"])); } set { this["ExceptionMailServer"] = value; } }

        // Account the exception reports are mailed from
        [UserScopedSetting()]
        [DefaultSettingValue("exceptions@mail.example")]
        public string ExceptionMailUser { get { return ((string)(this["ExceptionMailUser"])); } set { this["ExceptionMailUser"] = value; } }

        // That account's password: not shipped; whoever deploys sets it in QuadDraw.exe.config
        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ExceptionMailPassword { get { return ((string)(this["ExceptionMailPassword"])); } set { this["ExceptionMailPassword"] = value; } }

        #endregion
    }

    /// <summary>
    /// One "port1,port2,port3,port4" value string per QuadraMAX serial number, kept as
    /// "serial=values" entries. A serial with no entry reads as "0,0,0,0".
    /// </summary>
    public class SerialPortValues
    {
        /// <summary>
        /// XML serialization writes and reads this public list, which is why it has a public
        /// setter. The default &lt;SerialPortValues /&gt; deserializes to an empty list, in which
        /// every serial reads 0,0,0,0.
        /// </summary>
        public List<string> Entries { get; set; } = new List<string>();

        /// <summary>
        /// Typed as object so any value can be assigned. The getter always returns a string, and
        /// the setter stores the value through string concatenation.
        /// </summary>
        public object this[string serial]
        {
            get
            {
                // The = in the prefix stops one serial from matching another that starts with it.
                // Example: serial 12 does not match the entry 123=1,2,3,4. The first matching
                // entry wins.
                string entry = Entries.FirstOrDefault(x => x.StartsWith(serial + "="));
                // Example: the entry 1234=50,50,60,60 read with serial 1234 returns 50,50,60,60,
                // everything after the =.
                return (entry == null) ? "0,0,0,0" : entry.Substring(serial.Length + 1);
            }
            set
            {
                // Every old entry for the serial is removed first, which also collapses
                // duplicates. The new entry goes to the end, so the list order follows update
                // order.
                Entries.RemoveAll(x => x.StartsWith(serial + "="));
                // Concatenating a null value adds nothing, so null stores serial= and reads back
                // as an empty string.
                Entries.Add(serial + "=" + value);
            }
        }
    }
}
