using System; // for some reason still required (System.Version)
using System.Collections.Concurrent; // thread-safe collections
using System.Collections.Generic; // collections
using System.Diagnostics; // debug
using System.IO; // io
using System.Linq; // collection filtering and sorting
using System.Threading; // task and thread management
using System.Xml; // to make sure we get our VIF file
using QuadDraw.Properties; // settings

namespace QuadDraw
{
    public static partial class QMController
    {
        #region QM Test Properties

        public static bool TestRunning { private get { return testRunning; } set { testRunning = value; } }
        public static Stopwatch TestStopwatch { get { return testStopwatch; } set { testStopwatch = value; } }
        public static bool DebugLogRunning { private get { return debugLogRunning; } set { debugLogRunning = value; } }
        public static bool CollectPowerData { get { return collectPowerData; } set { collectPowerData = value; } }
        public static bool CheckSharedCaps { get { return checkSharedCaps; } set { checkSharedCaps = value; } }

        private static bool suspendNewBulkInTasks = false; // whether or not we should allow over-writes with repetitive bulk transfers
        private static CancellationTokenSource cancelBulkData = new CancellationTokenSource(); // cancel that task
        private static CancellationTokenSource cancelRequestPowerPPSLoop = new CancellationTokenSource(); // cancel that task

        #endregion

        #region PowerCalc & Auto Calc Test Properties

        private static object DigestPELock = new object();
        private static object AutoDataLock = new object(); // guards the auto calc point list

        #endregion

        #region QuadraMAX Discovery and Configuration

        private static ConcurrentDictionary<string, QuadraMAX> _QMs = new ConcurrentDictionary<string, QuadraMAX>(); // connected quadramax instances
        private static object QMsLock = new object();
        private static List<QuadraMAX.QMPort> _Ports = new List<QuadraMAX.QMPort>(); // connected ports on attached quadramax instances

        public static Version storedFirmwareST = new Version(); // stored ST firmware version
        public static Version storedFirmwareCCG1 = new Version(); // stored CCG1 firmware version
        private static object findAllQuadraMAXLock = new object();
        private static Dictionary<string, int> firmwareCheckUpdateAttempts = new Dictionary<string, int>(); // update attempts per device
        private static object checkForFirmwareUpdateLock = new object();
        private static List<Thread> logThreads = new List<Thread>(); // running log threads

        #endregion

        #region Data Points

        private static ConcurrentDictionary<ushort, WatchDataInstance> _WatchRequests = new ConcurrentDictionary<ushort, WatchDataInstance>(); // watch requests sent over to all required ports
        private static List<AutoPoints> _AutoPoints = new List<AutoPoints>(); // auto calc requests
        private static ushort dataNum = 0; // number of requests assigned
        private static List<QMTransfer> _QMTransfers = new List<QMTransfer>(); // completed bulk transfer instances
        private static List<PowerEvent> peList = new List<PowerEvent>(); // completed power events
        private static List<PointData> pd = new List<PointData>(); // raw point data
        private static List<PointData> smoothed = new List<PointData>(); // smoothed point data

        #endregion

        #region Data Smoothing

        /// <summary>
        /// Smooth a list of points with the chosen algorithm
        /// </summary>
        /// <param name="pd_list">points to smooth</param>
        /// <param name="alg">smoothing algorithm</param>
        public static void SmoothData(List<PointData> pd_list, Smoother alg)
        {
            // Any Smoother value not listed here leaves the points untouched.
            switch (alg)
            {
                case Smoother.LowPass50:
                    LowPassSmooth(0.5, pd_list);
                    break;
                case Smoother.LowPass70:
                    LowPassSmooth(0.7, pd_list);
                    break;
                case Smoother.LowPass80:
                    LowPassSmooth(0.8, pd_list);
                    break;
                case Smoother.LowPass90:
                    LowPassSmooth(0.9, pd_list);
                    break;
                case Smoother.MovingArray5:
                    MovingArraySmooth(5, pd_list);
                    break;
                case Smoother.MovingArray7:
                    MovingArraySmooth(7, pd_list);
                    break;
                case Smoother.MovingArray9:
                    MovingArraySmooth(9, pd_list);
                    break;
                case Smoother.MovingArray11:
                    MovingArraySmooth(11, pd_list);
                    break;
            }
        }

        /// <summary>
        /// Moving average over a window of points, edges take the average of the first/last window
        /// </summary>
        /// <param name="count">window size</param>
        /// <param name="pdList">points to smooth</param>
        private static void MovingArraySmooth(int count, List<PointData> pdList)
        {
            // The list must be longer than the window or the edge ranges would run past the end.
            // At that length or shorter, nothing is smoothed and Value is left as it was.
            if (pdList.Count > count)
            {
                int index = 0;
                // Half the window, rounded down. For count 5, half is 2 and each middle point
                // averages itself with two neighbours on each side.
                int half = Convert.ToInt32(Math.Floor(count / 2d));
                // Both edge averages are taken once from the original OGVal values, so every point
                // in the first and last windows gets one flat value.
                double startAverage = pdList.GetRange(0, count).Sum(x => x.OGVal) / count;
                double endAverage = pdList.GetRange(pdList.Count() - count, count).Sum(x => x.OGVal) / count;
                foreach (PointData point in pdList)
                {
                    // The leading edge covers indexes 0 to half, which is one point more than
                    // half. For count 5 that means indexes 0, 1 and 2 get startAverage and index 3
                    // is the first centred window.
                    if (index >= 0 && index < half + 1)
                        point.Value = startAverage;
                    else if (index >= half + 1 && index < pdList.Count - half)
                        point.Value = pdList.GetRange(index - half, count).Sum(x => x.OGVal) / count;
                    else if (index >= pdList.Count - half && index < pdList.Count)
                        point.Value = endAverage;
                    // The index moves on even when no branch matched, so it stays in step with the
                    // foreach position.
                    index++;
                }
            }
        }

        /// <summary>
        /// Weighted low pass over the points
        /// </summary>
        /// <param name="weight">weight of the new value</param>
        /// <param name="pdList">points to smooth</param>
        private static void LowPassSmooth(double weight, List<PointData> pdList)
        {
            // The first point has no earlier Value to blend with, so it is only scaled by the
            // weight. With weight 0.5 and a first OGVal of 10, the first Value becomes 5 and the
            // curve starts below the data.
            if (pdList.Count > 0) pdList[0].Value = pdList[0].OGVal * weight;
            for (int i = 1; i < pdList.Count; i++)
            {
                // Each result feeds into the next one, so the points must be done in list order.
                // With weight 0.7, OGVal 10 and a previous Value of 5, the result is 7 + 1.5 =
                // 8.5.
                pdList[i].Value = pdList[i].OGVal * weight + (1d - weight) * pdList[i - 1].Value;
            }
        }

        #endregion

        #region VIF Parse/Build

        /// <summary>
        /// Human-readable container for VIF data
        /// </summary>
        public static class VIF
        {
            //flag for clarification on logging, etc. when connecting to a prebuilt vif or running without a vif is important
            public static bool Loaded = false;
            //some simple, human-understandable fields
            public static int ProductPower = 0;
            public static bool ProductHasTypeA = false; // indicates if any port is type a
            public static bool ProductHasTypeCOnly = false; // indicates if any port is type c without pd support
            
            //port dictionary: VIF connected ports (will have QM attachments)
            public static Dictionary<String, Port> Ports = new Dictionary<String, Port>();

            //gang dictionary: list of shared gangs in the VIF, used for checking capabilities shared between ports
            //          power,   ports on power
            //List<int>[current, max, attached]
            public static Dictionary<string, List<int>> Gangs = new Dictionary<string, List<int>>();

            /// <summary>
            /// Parse an XML file into its VIF components
            /// </summary>
            /// <returns>indicator of VIF real, parsed, load</returns>
            public static bool Read()
            {
                bool retVal = true;
                // The ports, gangs and flags are static and outlive each read, so they are reset
                // before parsing or the old entries would mix with the new ones.
                Clear(); // clear out the last VIF
                XmlDocument vDoc;
                XmlElement root;
                XmlNodeList vProductType;
                XmlNodeList vComponents;

                // make sure we have loaded an XML file from the user
                if (!File.Exists(Settings.Default.VIFFile) || !Settings.Default.VIFFile.EndsWith(".xml"))
                {
                    QDView.DisplayErrorCode("Please enter an XML VIF to run the tests!");
                    return false;
                }
                else
                {
                    vDoc = new XmlDocument();
                    vDoc.Load(Settings.Default.VIFFile);

                    // Get the Product Root Element
                    root = vDoc.DocumentElement;

                    // Validate required product field VIF_Product_Type
                    vProductType = root.GetElementsByTagName("VIF_Product_Type", "http://usb.org/VendorInfoFile.xsd");
                    // A missing value attribute throws here instead of returning false.
                    if (vProductType.Count == 0 || vProductType[0].Attributes["value"].Value != "0")
                    {
                        QDView.DisplayErrorCode("VIF field VIF_Product_Type is not set to 0 (Port Product)");
                        return false;
                    }

                    // Loop through component elements in the Ports tag
                    vComponents = root.GetElementsByTagName("Component", "http://usb.org/VendorInfoFile.xsd");
                    foreach (XmlElement component in vComponents)
                    {
                        Port vPort = new Port(component);
                        // Add throws on a duplicate Port_Label, and that exception is not caught
                        // here.
                        Ports.Add(vPort.Port_Label, vPort);

                        // report up if the component could not be read
                        if (Ports.Last().Value.Error)
                        {
                            QDView.DisplayErrorCode("Error reading VIF component");
                            return false;
                        }

                        //remove sink ports per the host connection rules
                        if (!Ports.Last().Value.IsSource) Ports.Remove(Ports.Last().Value.Port_Label);
                    }

                    // a product without a source port has nothing to test
                    if (Ports.Count == 0)
                    {
                        QDView.DisplayErrorCode("VIF has no source port");
                        return false;
                    }

                    //take the product total power from the last source port
                    ProductPower = Ports.Last().Value.Product_Total_Source_Power;

                    //note the connector types present in the product
                    ProductHasTypeA = Ports.Any(x => x.Value.Connector_Type == ConnectorType.TypeA);
                    ProductHasTypeCOnly = Ports.Any(x => x.Value.Connector_Type == ConnectorType.TypeC && !x.Value.USB_PD_Support);
                }
                return retVal;
            }

            /// <summary>
            /// Check data in the VIF after it is loaded for conditon
            /// </summary>
            /// <returns>if it is correct</returns>
            public static bool ValidatePower()
            {
                bool retVal = true;
                // For Gangs to be filled, this must run after Read. Running it twice without Clear
                // counts the gangs again.
                int powerCheck = ProductPower; // total product power relates to source power ports

                // add up all assured powers and shared gangs into total product power and report errors if we dont have enough
                Ports.Values.ToList().ForEach(x =>
                {
                    // Assured ports take their own PDP from the budget. Each shared gang takes its
                    // max power once, no matter how many ports share it.
                    if (x.Port_Source_Power_Type == PowerType.Assured) powerCheck -= x.PDP;
                    if (x.Port_Source_Power_Type == PowerType.Shared && !Gangs.ContainsKey(x.Port_Source_Power_Gang))
                    {
                        // The list holds current power, max power and attached count. The count
                        // starts at 1 here, and the loop further down adds one more for every
                        // member, so it ends up one higher than the member count.
                        Gangs.Add(x.Port_Source_Power_Gang, new List<int>() { x.Port_Source_Power_Gang_Max_Power, x.Port_Source_Power_Gang_Max_Power, 1 });
                        // For example, 100000 mW total, two assured ports at 15000 each and one
                        // gang at 60000 leaves 10000, which passes. Any gang max above 70000 would
                        // go negative and fail.
                        powerCheck -= x.Port_Source_Power_Gang_Max_Power;
                    }
                });
                if (powerCheck < 0)
                {
                    retVal = false;
                    QDView.DisplayResults("VIF field Product_Total_Source_Power_mW must be the sum of\n each power gang's total power + each assured port's PDP", false, false, true);
                }

                // for each gang we made, make sure ports in that gang are consistent in their offered capabilities and total power
                Gangs.Keys.ToList().ForEach(x =>
                {
                    // powerCheck is reused here and now holds the gang's max power instead of the
                    // product budget.
                    powerCheck = Gangs[x][0]; // reset power check to shared gang power
                    // Every key came from a shared port in this gang, so Find always returns a
                    // port here. That port is the reference the other members are compared
                    // against.
                    Port gangMate = Ports.Values.ToList().Find(y => y.Port_Source_Power_Type == PowerType.Shared && y.Port_Source_Power_Gang == x); // get a port in this gang to check for total gang power and other things
                    int PDP = gangMate.PDP;
                    RPValue rpVal = gangMate.RP_Value;
                    bool supportsPD = gangMate.USB_PD_Support;
                    List<QuadraMAX.QMPort.SourceCapability> pdos = gangMate.SourceCaps;
                    Ports.Values.ToList().ForEach(y => // check each port in this gang for inconsistencies
                    {
                        if (y.Port_Source_Power_Type == PowerType.Shared && y.Port_Source_Power_Gang == x)
                        {
                            Gangs[x][2]++;
                            if (y.PDP != PDP)
                            {
                                QDView.DisplayResults("All ports in a shared power gang must have the same PDP", false, false, true);
                                retVal = false;
                            }
                            if (y.RP_Value != rpVal)
                            {
                                QDView.DisplayResults("All ports in a shared power gang must support\n the same Rp value", false, false, true);
                                retVal = false;
                            }
                            if (y.USB_PD_Support != supportsPD)
                            {
                                QDView.DisplayResults("All ports in the shared power gang must support\n USB PD if any one does", false, false, true);
                                retVal = false;
                            }
                            if (y.SourceCaps.Count != pdos.Count)
                            {
                                QDView.DisplayResults("All ports in the shared power gang must support\n the same number of PDOs", false, false, true);
                                retVal = false;
                            }
                            else
                            {
                                // PDOs are compared by position, so the same PDOs listed in a
                                // different order still fail.
                                for (int i = 0; i < pdos.Count; i++)
                                {
                                    if (y.SourceCaps[i].Type != pdos[i].Type ||
                                        y.SourceCaps[i].Voltage != pdos[i].Voltage ||
                                        y.SourceCaps[i].MaxCurrent != pdos[i].MaxCurrent ||
                                        y.SourceCaps[i].MinVoltage != pdos[i].MinVoltage ||
                                        y.SourceCaps[i].MaxVoltage != pdos[i].MaxVoltage)
                                    {
                                        // This message is shown once for every PDO that differs,
                                        // not once per port.
                                        QDView.DisplayResults("All ports in the shared power gang must support\n the same list of PDOs", false, false, true);
                                        retVal = false;
                                    }
                                }
                            }
                        }
                    });

                    // The gang has to be able to give at least one full PDP to a single member.
                    if (PDP > powerCheck)
                    {
                        QDView.DisplayResults("VIF field Port_Source_Power_Gang_Max_Power must be equal or\n greater than the PDP of one of the gang's powers",false,false,false);
                        retVal = false;
                    }
                });

                // Loaded is set even when the checks above failed. Callers have to use the return
                // value to know whether the VIF passed.
                Loaded = true; // pretend successful for the moment
                return retVal;
            }

            /// <summary>
            /// Return a port from the VIF
            /// </summary>
            /// <param name="name">the port name</param>
            /// <returns>the port</returns>
            public static Port GetPort(string name)
            {
                // The indexer throws KeyNotFoundException for an unknown name. It does not return
                // null.
                return Ports[name];
            }

            /// <summary>
            /// Clears all VIF ports and gangs
            /// </summary>
            public static void Clear()
            {
                // remove any items in the last VIF / config we used
                foreach (var item in Ports.Values) item.Clean();
                Ports.Clear();

                // unload gang and power check for XML
                Gangs.Clear();
                ProductPower = 0;

                ProductHasTypeA = false;
                ProductHasTypeCOnly = false;

                Loaded = false;
            }

            #region Other Types

            public enum ConnectorType
            {
                TypeA,
                TypeB,
                TypeC
            }
            public enum TypeCStateMachine
            {
                SRC,
                SNK,
                DRP
            }
            public enum RPValue
            {
                Default,
                TypeC_1_5A,
                TypeC_3A
            }
            public enum BCSupport
            {
                None,
                Portable_Device,
                Charging_Port,
                Both
            }
            public enum PDPortType
            {
                /// <summary>
                /// None is -1 so that it lies outside the numeric codes read from the VIF, which
                /// start at 0.
                /// </summary>
                None = -1,
                ConsumerOnly,
                ConsumerProvider,
                ProviderConsumer,
                ProviderOnly,
                DRP,
                eMarker
            }
            public enum PowerType
            {
                Assured,
                Shared
            }

            #endregion

            /// <summary>
            /// A single port
            /// </summary>
            public class Port
            {
                //port or type-a only props
                public readonly string Port_Label;
                public readonly ConnectorType Connector_Type;

                //type-c or pd only props
                public readonly bool USB_PD_Support;
                public readonly PDPortType PD_Port_Type;
                public readonly TypeCStateMachine Type_C_State_Machine;
                public readonly RPValue RP_Value;
                public readonly BCSupport BC_1_2_Support;
                public readonly int PDP;
                public readonly bool Master_Port;
                public readonly ushort Num_Src_PDOs;
                public readonly bool PD_OC_Protection;

                //powers that can be computed for both type A and Type-C & PD
                public readonly int Product_Total_Source_Power;
                public readonly PowerType Port_Source_Power_Type;
                public readonly string Port_Source_Power_Gang;
                public readonly int Port_Source_Power_Gang_Max_Power;

                //pd spec revision and version
                public readonly ushort PD_Spec_Revision_Major;
                public readonly ushort PD_Spec_Revision_Minor;
                public readonly ushort PD_Spec_Version_Major;
                public readonly ushort PD_Spec_Version_Minor;

                public readonly List<QuadraMAX.QMPort.SourceCapability> SourceCaps = new List<QuadraMAX.QMPort.SourceCapability>();

                //convenience fields that are not from the xml
                public readonly bool IsSource;
                public bool Error;
                public QuadraMAX.QMPort PairedQMPort;

                /// <summary>
                /// Create a port instance from an XmlElement
                /// </summary>
                /// <param name="component"></param>
                public Port(XmlElement component)
                {
                    try
                    {
                        // Every field this constructor does not reach keeps its default. For
                        // example, a Type-A port never sets Type_C_State_Machine, so it reads SRC.
                        PairedQMPort = null;
                        IsSource = false;

                        //all products are described by port labels / connctor types
                        Port_Label = component.GetElementsByTagName("Port_Label", "http://usb.org/VendorInfoFile.xsd")[0].InnerText;
                        // Enum values are cast straight from the VIF numbers, so the declared
                        // order of ConnectorType must match the VIF codes.
                        Connector_Type = (ConnectorType)Convert.ToUInt16(component.GetElementsByTagName("Connector_Type", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                        if (Connector_Type == ConnectorType.TypeC)
                        {
                            //type c get complicated by information that adds up or inter works by port type
                            USB_PD_Support = Convert.ToBoolean(component.GetElementsByTagName("USB_PD_Support", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                            Type_C_State_Machine = (TypeCStateMachine)Convert.ToUInt16(component.GetElementsByTagName("Type_C_State_Machine", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);

                            //battery charger support is backwards compatible, but not binding for our functions (so far, no tests written on BC)
                            BC_1_2_Support = (BCSupport)Convert.ToUInt16(component.GetElementsByTagName("BC_1_2_Support", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);

                            //all things that are not sinks are determined by the RP value (sourcing voltage level = host)
                            if (Type_C_State_Machine != TypeCStateMachine.SNK)
                            {
                                IsSource = true;
                                // Rp is only read for ports that are not sinks. A sink port keeps
                                // Default.
                                RP_Value = (RPValue)Convert.ToUInt16(component.GetElementsByTagName("RP_Value", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                            }

                            //pd specific implementation - (this means type c =/= pd, that's a big misconception)
                            //you can have a type c port with battery charging and a 15w max rating that is totally non-pd
                            //all BC law says is it is dcp or cdp and you have to respond to BC probes and meet VBUS Decay, it doesnt say anything about how much current you have to offer
                            if (USB_PD_Support)
                            {
                                //pd port specifiec settings are listed below
                                PD_Spec_Revision_Major = Convert.ToUInt16(component.GetElementsByTagName("PD_Spec_Revision_Major", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                                PD_Spec_Revision_Minor = Convert.ToUInt16(component.GetElementsByTagName("PD_Spec_Revision_Minor", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                                PD_Spec_Version_Major = Convert.ToUInt16(component.GetElementsByTagName("PD_Spec_Version_Major", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                                PD_Spec_Version_Minor = Convert.ToUInt16(component.GetElementsByTagName("PD_Spec_Version_Minor", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                                PD_Port_Type = (PDPortType)Convert.ToUInt16(component.GetElementsByTagName("PD_Port_Type", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);

                                //set the new source power overrides to the PDP only - PD sinks do not do power gangs
                                if (PD_Port_Type != PDPortType.ConsumerOnly && PD_Port_Type != PDPortType.eMarker)
                                {
                                    IsSource = true;
                                    PDP = Convert.ToInt32(component.GetElementsByTagName("PD_Power_As_Source", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                                    PD_OC_Protection = Convert.ToBoolean(component.GetElementsByTagName("PD_OC_Protection", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                                    Master_Port = Convert.ToBoolean(component.GetElementsByTagName("Master_Port", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                                    Num_Src_PDOs = Convert.ToUInt16(component.GetElementsByTagName("Num_Src_PDOs", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);

                                    //we looked at port type list this component once, now scroll through PDOs and create source caps we can offer
                                    XmlNodeList listpdos = component.GetElementsByTagName("SrcPDO", "http://usb.org/VendorInfoFile.xsd");

                                    string sType = "";
                                    string param1 = "";
                                    string param2 = "";
                                    string param3 = "";
                                    string apdoType = "";
                                    foreach (XmlElement pdo in listpdos)
                                    {
                                        sType = pdo.GetElementsByTagName("Src_PDO_Supply_Type", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;

                                        //we dont need these fields for all sources, reset each time we check for fixed/apdo
                                        param1 = param2 = param3 = apdoType = "";

                                        if (sType == "0") //fixed supply pdo
                                        {
                                            param2 = pdo.GetElementsByTagName("Src_PDO_Voltage", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;
                                            param3 = pdo.GetElementsByTagName("Src_PDO_Max_Current", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;
                                        }

                                        if (sType == "3") //programmable power supply
                                        {
                                            apdoType = pdo.GetElementsByTagName("Src_PDO_APDO_Type", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;

                                            if (apdoType == "0") //pps type
                                            {
                                                param1 = pdo.GetElementsByTagName("Src_PDO_Min_Voltage", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;
                                                param2 = pdo.GetElementsByTagName("Src_PDO_Max_Voltage", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;
                                                param3 = pdo.GetElementsByTagName("Src_PDO_Max_Current", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;
                                            }
                                            if (apdoType == "2") //avs
                                            {
                                                param1 = pdo.GetElementsByTagName("Src_PDO_Max_Current_9V_To_15V", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;
                                                param2 = pdo.GetElementsByTagName("Src_PDO_Max_Current_15V_To_20V", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value;
                                                param3 = "SPR AVS";
                                            }
                                        }

                                        //anything above 20v will cause issues with our instrumentation
                                        //fixed pdos up to 20v and pps / avs apdos are added to the source cap pile (what QM thinks a PD source can source)
                                        if ((sType == "0" && Convert.ToInt32(param2) <= 400) ||
                                            (sType == "3" && (apdoType == "0" || apdoType == "2")))
                                        {
                                            //put it into this list of pdos each port offers as total 'source caps' from which we can make any sublist we want
                                            SourceCaps.Add(new QuadraMAX.QMPort.SourceCapability(sType, param1, param2, param3));
                                        }
                                    }

                                    //consumer providers are not source!
                                    if (PD_Port_Type == PDPortType.ConsumerProvider) IsSource = false;
                                }
                            }
                            else if (IsSource)
                            {
                                //if it is not pd but some capable source, define default PDP powers (standard TypeC modes below)
                                PD_Port_Type = PDPortType.None;
                                PD_OC_Protection = false;
                                Master_Port = false;
                                Num_Src_PDOs = 0;
                                // This gives 15000 mW for Rp 3A, 7500 for 1.5A and 4500 for
                                // Default.
                                PDP = Convert.ToUInt16((5000.0d * (RP_Value == RPValue.TypeC_3A ? 3.0d : RP_Value == RPValue.TypeC_1_5A ? 1.5d : 0.9d)));
                            }
                        }
                        else if (Connector_Type == ConnectorType.TypeA)
                        {
                            //define the type A implementation
                            IsSource = true;
                            USB_PD_Support = false;
                            PD_OC_Protection = false;
                            PD_Port_Type = PDPortType.None;
                            Master_Port = false;
                            Num_Src_PDOs = 0;
                            RP_Value = RPValue.Default;
                            // 4500 mW is 5 V at 0.9 A, which is the same as the Type-C Default
                            // value above.
                            PDP = 4500;
                        }
                        else
                        {
                            //this really shouldnt happen (happy path, 3 host types from xml VIF, match one of those types)
                            IsSource = false;
                        }

                        //always remember to count up our source power for source ports
                        if (IsSource)
                        {
                            Product_Total_Source_Power = Convert.ToInt32(component.GetElementsByTagName("Product_Total_Source_Power_mW", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                            Port_Source_Power_Type = (PowerType)Convert.ToUInt16(component.GetElementsByTagName("Port_Source_Power_Type", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);

                            //if SPT type is shared, create a shared group implmentation in standard vif
                            if (Port_Source_Power_Type == PowerType.Shared)
                            {
                                Port_Source_Power_Gang = component.GetElementsByTagName("Port_Source_Power_Gang", "http://usb.org/VendorInfoFile.xsd")[0].InnerText;
                                Port_Source_Power_Gang_Max_Power = Convert.ToInt32(component.GetElementsByTagName("Port_Source_Power_Gang_Max_Power", "http://usb.org/VendorInfoFile.xsd")[0].Attributes["value"].Value);
                            }
                        }

                        Error = false;
                    }
                    catch
                    {
                        // report will route back up through the Error flag
                        Error = true;
                    }
                }

                /// <summary>
                /// Format the port info for the log
                /// </summary>
                /// <returns>info string</returns>
                public override string ToString()
                {
                    string retVal = "";

                    // print out the port info we converted from the VIF
                    retVal += "\nPort_Label: " + Port_Label +
                              "\nConnector_Type: " + Connector_Type.ToString() +
                              "\nProduct_Total_Source_Power_mW: " + Product_Total_Source_Power.ToString() +
                              "\nPort_Source_Power_Type: " + Port_Source_Power_Type.ToString() +
                              "\nPort_Source_Power_Gang: " + Port_Source_Power_Gang +
                              "\nPort_Source_Power_Gang_Max_Power: " + Port_Source_Power_Gang_Max_Power.ToString() +
                              "\nPDP: " + PDP.ToString();

                    if (Connector_Type == ConnectorType.TypeC)
                    {
                        // print out backwards compatible type c caps
                        retVal += "\n\nUSB_PD_Support: " + USB_PD_Support.ToString() +
                                "\nType_C_State_Machine: " + Type_C_State_Machine.ToString() +
                                "\nRP_Value: " + RP_Value.ToString();
                    }

                    if (USB_PD_Support)
                    {
                        //these reserved for usb pd devices
                        retVal += "\n\nPD_Port_Type: " + PD_Port_Type.ToString() +
                                "\nPD_OC_Protection: " + PD_OC_Protection.ToString() +
                                "\nMaster_Port: " + Master_Port.ToString() +
                                "\nNum_Src_PDOs: " + Num_Src_PDOs.ToString();
                        //each source capability of the port
                        foreach (var p in SourceCaps)
                        {
                            retVal += "\n\n" + p.ToStringVIF();
                        }
                    }

                    return retVal;
                }

                /// <summary>
                /// Release the paired port and the source caps
                /// </summary>
                public void Clean()
                {
                    PairedQMPort = null;
                    SourceCaps.Clear();
                }
            }
        }

        #endregion

        #region Power Event Calc & Auto Calc

        /// <summary>
        /// Add raw data to the stream
        /// </summary>
        /// <param name="p">ADC Point reported by device</param>
        public static void AddAutoData(QuadraMAX.ADCPoint p)
        {
            // Any reading within 0.03 s of an existing group is added to that group. Each
            // instrument's receive thread adds here, so the find, the list and the group's
            // readings are all under AutoDataLock.
            lock (AutoDataLock)
            {
                AutoPoints t = _AutoPoints.Find(x => x != null && x.time != null && Math.Abs(p.Time.ToDouble() - x.time.ToDouble()) < 0.03);
                if (t != null)
                    t.AddData(p);
                else
                {
                    t = new AutoPoints(p.Time);
                    _AutoPoints.Add(t);
                    t.AddData(p);
                }
            }
        }

        /// <summary>
        ///  Take the earliest point from the stream
        /// </summary>
        /// <returns>Minimum point currently in stream</returns>
        public static AutoPoints GetAutoPoint()
        {
            AutoPoints retVal = null; // earliest point, if any
            if (_AutoPoints.Count > 0)
            {
                lock (AutoDataLock)
                {
                    // The earliest time is picked by comparing formatted strings, not numbers. The
                    // result depends on that format sorting the same way as time does.
                    string currentMinTime = _AutoPoints.Min(y => y.time.ToString("hh:mm:ss.ms,us"));
                    retVal = _AutoPoints.Find(x => x.time.ToString("hh:mm:ss.ms,us") == currentMinTime);
                    if (retVal != null) _AutoPoints.RemoveAt(_AutoPoints.IndexOf(retVal));
                    //drop the oldest items when the stream backs up
                    if (_AutoPoints.Count > 5)
                    {
                        // After taking one group, if more than five are still waiting, the three
                        // at the front of the list are dropped. These are the oldest added, which
                        // may not be the oldest in time.
                        _AutoPoints.RemoveRange(0, 3);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Clear the list
        /// </summary>
        public static void ClearAutoPoints()
        {
            lock (AutoDataLock)
                _AutoPoints.Clear();
        }

        #region PowerCalc

        /// <summary>
        /// Add event to the power event dictionary
        /// </summary>
        /// <param name="_pe">event type identifier</param>
        /// <param name="_portNum">port num</param>
        /// <param name="_pdo">source cap</param>
        /// <param name="_power">mw value</param>
        /// <param name="_time">Timestamp</param>
        /// <param name="_cap">capability bit for spr avs compatibility</param>
        public static void AddPowerEvent(PowerEventType _pe, ushort _portNum, int _pdo, int _power, QuadraMAX.TimeStamp _time, bool _cap = false)
        {
            // This adds without DigestPELock, so calls that overlap with DigestPowerEvents are not
            // serialized here.
            peList.Add(new PowerEvent(_pe, _portNum, _pdo, _power, _time, _cap));
        }

        /// <summary>
        /// Digest the power events in chronological order
        /// </summary>
        public static void DigestPowerEvents()
        {
            #region Nothing To Digest

            if (peList.Count == 0) return;

            #endregion

            #region Sorted Power Events

            // Slot i belongs to port number i + 1, so port numbers must run from 1 up to the port
            // count.
            QuadraMAX.TimeStamp[] processTo = new QuadraMAX.TimeStamp[AllPorts().Count()]; // time pairs with our port number (hardcoded to port number -1)
            List<PowerEvent> peOrdered = peList.OrderBy(x => x.TimeStamp.ToDouble()).ToList();
            for (int i = 0; i < processTo.Length; i++)
            {
                // Every port defaults to the newest event time, so a port with no pending
                // interrupt does not hold the others back.
                processTo[i] = peOrdered.LastOrDefault().TimeStamp; // put add the last time to all ports by default
            }
            //ports still waiting on an interrupt hold processing back to their last event

            foreach (QuadraMAX.QMPort p in AllPorts().ToList())
            {
                if (p.InterruptPending)
                {
                    // A pending port with no events at all stops the whole digest until it
                    // reports.
                    if (!peList.Any(x => x.PortNumber == p.PortIndex))
                        return;
                    processTo[p.PortIndex - 1] = peOrdered.Last(y => y.PortNumber == p.PortIndex).TimeStamp;
                }
            }

            // Events are only handled up to the earliest cut-off among the ports, so events from
            // different ports leave in time order.
            double processToTimestamp = processTo.Min(x => x.ToDouble());

            //report, track and log every event up to the earliest port time, then drop it from the list
            foreach (var pe in peOrdered.Where(x => x.TimeStamp.ToDouble() <= processToTimestamp))
            {
                QDView.DisplayResults(pe.ToString() + "\n", true, true, false);
                PowerTracker.Update(pe, CheckSharedCaps);
                Logger.LogToPowerEventCSV(pe);
                // The loop walks peOrdered, which is a copy, so removing from peList does not
                // break it.
                peList.Remove(pe);
            }

            #endregion
        }

        #endregion

        #endregion
    }
}
