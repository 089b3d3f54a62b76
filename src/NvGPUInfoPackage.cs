/*
 * Collects a snapshot of NVIDIA GPU data through NVML and saves it as XML, or reads such a file
 * back. SaveToXml first runs GetGpuInfo. GetGpuInfo initializes NVML, fills in the version strings
 * and device count, builds one GpuEntry per device index through an NvGpu wrapper, and shuts NVML
 * down in a finally block. SaveToXml then serializes the whole object graph with XmlSerializer.
 * LoadFromXml reverses this and returns null for a missing or unreadable file. The static
 * HasNvidiaGPU and IsSupportNvml checks use WMI and a trial NVML init, and they touch no instance
 * state.
 */
namespace NvmlGpuLib
{
    using DbgLib;
    using System;
    using System.IO;
    using System.ComponentModel;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Management;
    using System.Text;
   
    #region class NvidiaGPUInfoPackage
    /// <summary>
    /// This is the root XML element, and the nested classes below hold the per-GPU data. Any
    /// property that GetGpuInfo does not assign keeps its field initializer or its type default,
    /// and is written to the XML with that value.
    /// </summary>
    [Serializable]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class NvidiaGPUInfoPackage
    {
        /// <summary>
        /// Number of seconds the WMI video-controller query in HasNvidiaGPU may run before it times
        /// out.
        /// </summary>
        private const int WMI_QUERY_TIMEOUT_IN_SEC = 10;
        /// <summary>
        /// The version strings start as "Unknown" and are overwritten only when the matching NVML
        /// call succeeds. A version that could not be read therefore appears as "Unknown" in the
        /// saved XML.
        /// </summary>
        private string driverVersionField = "Unknown";
        private string cUDAVersionField = "Unknown";
        private string cUDNNVersionField = "Unknown";
        /// <summary>
        /// A value of -1 means no device count was read. GetGpuInfo replaces it only after
        /// nvmlInit_v2 succeeds.
        /// </summary>
        private sbyte deviceCountField = -1;
        /// <summary>
        /// Stays null until GetGpuInfo runs with NVML available. After that it has one slot per
        /// device index, in index order.
        /// </summary>
        private NvidiaGPUInfoPackageGpuEntry[] gpuListField;
        private sbyte avgGpuUtilField;
        private sbyte avgGpuTempField;
        private sbyte avgMemUtilField;
        private sbyte avgFanSpeedField;
        private sbyte avgPowerUsageField;
        
        public NvidiaGPUInfoPackage()
        {
        }

        public string DriverVersion
        {
            get
            {
                return this.driverVersionField;
            }
            set
            {
                this.driverVersionField = value;
            }
        }
       
        public string CUDAVersion
        {
            get
            {
                return this.cUDAVersionField;
            }
            set
            {
                this.cUDAVersionField = value;
            }
        }
        
        public string CUDNNVersion
        {
            get
            {
                return this.cUDNNVersionField;
            }
            set
            {
                this.cUDNNVersionField = value;
            }
        }

        public sbyte DeviceCount
        {
            get
            {
                return this.deviceCountField;
            }
            set
            {
                this.deviceCountField = value;
            }
        }

        /// <summary>
        /// Serialized as a GpuList wrapper element whose children are named GpuEntry instead of the
        /// class name.
        /// </summary>
        [XmlArrayItemAttribute("GpuEntry", IsNullable = false)]
        public NvidiaGPUInfoPackageGpuEntry[] GpuList
        {
            get
            {
                return this.gpuListField;
            }
            set
            {
                this.gpuListField = value;
            }
        }

        /// <summary>
        /// The average fields are sbyte, so each can hold only -128 through 127.
        /// </summary>
        public sbyte AvgGpuUtil
        {
            get
            {
                return this.avgGpuUtilField;
            }
            set
            {
                this.avgGpuUtilField = value;
            }
        }

        public sbyte AvgGpuTemp
        {
            get
            {
                return this.avgGpuTempField;
            }
            set
            {
                this.avgGpuTempField = value;
            }
        }

        public sbyte AvgMemUtil
        {
            get
            {
                return this.avgMemUtilField;
            }
            set
            {
                this.avgMemUtilField = value;
            }
        }

        public sbyte AvgFanSpeed
        {
            get
            {
                return this.avgFanSpeedField;
            }
            set
            {
                this.avgFanSpeedField = value;
            }
        }

        public sbyte AvgPowerUsage
        {
            get
            {
                return this.avgPowerUsageField;
            }
            set
            {
                this.avgPowerUsageField = value;
            }
        }

        /// <summary>
        /// Fills this instance from NVML and is called by SaveToXml before serialization. If
        /// nvmlInit_v2 fails, nothing changes: DeviceCount stays -1 and GpuList stays null. Each
        /// successful call replaces GpuList with a new array, so a repeated save reflects the
        /// devices present at that time.
        /// </summary>
        private void GetGpuInfo()
        {
            if (Nvml.nvmlInit_v2() == nvmlReturn_t.NVML_SUCCESS)
            {
                uint gpuCount;
                Nvml.nvmlDeviceGetCount_v2(out gpuCount);
                // The count is narrowed to sbyte. In an unchecked context a count above 127 wraps
                // around; for example, 200 becomes -56.
                this.DeviceCount = (sbyte)gpuCount;

                // The buffer holds 100 characters, and the same number is passed as the length
                // argument, so NVML never writes more than the builder can hold.
                StringBuilder version = new StringBuilder(100);
                if ( Nvml.nvmlSystemGetDriverVersion(version, 100) == nvmlReturn_t.NVML_SUCCESS)
                {
                    this.DriverVersion = version.ToString();
                }

                int cudaVersion;
                if (Nvml.nvmlSystemGetCudaDriverVersion_v2(out cudaVersion) == nvmlReturn_t.NVML_SUCCESS)
                {
                    // Stored as the decimal text of the integer NVML returns, which encodes 1000 ×
                    // major + 10 × minor. For example, 12020 is written rather than 12.2.
                    this.CUDAVersion = cudaVersion.ToString();
                }

                // The array is sized from the raw uint count, not from DeviceCount, so its length
                // matches the value NVML reported even when the sbyte cast wraps.
                this.GpuList = new NvidiaGPUInfoPackageGpuEntry[gpuCount];
                try
                {
                    for (uint i =0; i< gpuCount;i++ )
                    {
                        NvidiaGPUInfoPackageGpuEntry gpuInfo = new NvidiaGPUInfoPackageGpuEntry();

                        // A one-element array whose only slot stays null, because this method
                        // reads no process data.
                        gpuInfo.Processes = new NvidiaGPUInfoPackageGpuEntryProcesses[1];

                        // An empty EccErrors object is attached so that every entry built here
                        // serializes an EccErrors element with both counters at 0.
                        gpuInfo.EccErrors = new NvidiaGPUInfoPackageGpuEntryEccErrors();

                        // The ID follows the loop index; for example, the third device becomes
                        // "GPU2".
                        gpuInfo.GpuID = "GPU" + i;

                        // The NvGpu constructor throws if the handle or name cannot be read. This call
                        // is outside the catch blocks, so that exception leaves GetGpuInfo, and
                        // SaveToXml calls GetGpuInfo before its own try.
                        NvGpu nvGpu = new NvGpu(i);

                        gpuInfo.BrandName = nvGpu.Name;

                        // The temperature read sits outside the inner try blocks. A failure here,
                        // like one in the NvGpu constructor, ends the loop: the remaining slots
                        // stay null, the finally block still shuts NVML down, and the exception
                        // propagates.
                        gpuInfo.GpuTemperaturend = nvGpu.GetTemperature();


                        // A utilization failure is tolerated. It is logged, both rate fields keep
                        // 0, and the loop goes on to the PCI query.
                        try
                        {
                            nvmlUtilization_t rates = nvGpu.GetUtilization();
                            gpuInfo.GpuUtilizationRates = rates.gpu;
                            gpuInfo.MemoryUtilizationRates = rates.memory;
                        }
                        catch (Exception ex)
                        {
                            AswmEntDebug.WriteLine(ex.Message, DebugSource.General);
                            Console.WriteLine(ex.Message);
                        }

                        // A PCI read failure is written only to the console and leaves BusID null,
                        // and a null BusID is left out of the serialized element.
                        try
                        {
                            nvmlPciInfo_t pci = nvGpu.GetPciInfo();
                            // Built from the fixed 16-character legacy buffer, without the NUL
                            // characters that pad it after the address.
                            gpuInfo.BusID = new string(pci.busIdLegacy).TrimEnd('\0');
                        }
                        catch (Exception ex)
                        {                       
                            Console.WriteLine(ex.Message);
                        }

                        // The entry is stored only after all of its queries run. If any query
                        // throws, the slot for that device stays null.
                        GpuList[i] = gpuInfo;
                    }
                }
                finally
                {
                    // Also reached when a device query above throws, so NVML is shut down either way.
                    Nvml.nvmlShutdown();
                }
            }
        }

        ~NvidiaGPUInfoPackage()
        {

        }

        /// <summary>
        /// Returns true only when WMI reports an NVIDIA adapter and nvmlInit_v2 succeeds. NVML is
        /// shut down again right after the check. Any exception, such as nvml.dll failing to load
        /// on the first P/Invoke call, is logged and makes the result false.
        /// </summary>
        public static bool IsSupportNvml()
        {
            bool result = false;
            
            try
            {
                if (HasNvidiaGPU())
                {
                    if (Nvml.nvmlInit_v2() == nvmlReturn_t.NVML_SUCCESS)
                    {
                        result = true;
                    }
                    Nvml.nvmlShutdown();
                }     
            }
            catch (Exception e)
            {
                AswmEntDebug.WriteLine("NVML Init Fail: " + e.Message, DebugSource.General);
            }

            return result;
        }

        /// <summary>
        /// Walks the Win32_VideoController instances through WMI and returns true at the first
        /// adapter whose AdapterCompatibility contains "nvidia" in any letter case. It returns
        /// false when no adapter matches. Any exception, including a query timeout, is logged with
        /// its full text and also gives false.
        /// </summary>
        public static bool HasNvidiaGPU()
        {
            bool result = false;

            try
            {
                ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT AdapterCompatibility FROM Win32_VideoController");
                mgmtObjSearcher.Options.Timeout = new TimeSpan(0, 0, WMI_QUERY_TIMEOUT_IN_SEC);
                foreach (ManagementObject mo in mgmtObjSearcher.Get())
                {
                    // The match is a substring test, so "NVIDIA" and a longer vendor string that
                    // contains it both count.
                    if (mo["AdapterCompatibility"].ToString().IndexOf("nvidia", StringComparison.OrdinalIgnoreCase) >= 0 )
                    {                        
                        result = true;
                        return result;
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                AswmEntDebug.WriteLine("WMI Get Win32_VideoController Fail: " + e.ToString(), DebugSource.General);
                return result;
            }
        }

        /// <summary>
        /// Refreshes the data through GetGpuInfo, then writes it to fileName; StreamWriter creates
        /// the file or overwrites it. Returns false when serialization or the file write throws.
        /// </summary>
        public bool SaveToXml(string fileName)
        {
            GetGpuInfo();
            try
            {
                XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding
                // the default xsi and xsd namespace declarations to the root element.
                xsn.Add("", "");
                XmlSerializer xs = new XmlSerializer(typeof(NvidiaGPUInfoPackage));
                using (TextWriter tw = new StreamWriter(fileName))
                {
                    // Every public read-write property is written, including those that still hold
                    // their initial values.
                    xs.Serialize(tw, this, xsn);
                }

                AswmEntDebug.WriteLine("NvmlGpuInfo: SaveToXML OK");
                return true;
            }
            catch (Exception e)
            {
                AswmEntDebug.WriteLine(e.ToString(), DebugSource.General);
                return false;
            }
        }

        /// <summary>
        /// Returns null both when the file does not exist and when opening or deserializing it
        /// throws, so a caller cannot tell a missing file from a malformed one.
        /// </summary>
        public static NvidiaGPUInfoPackage LoadFromXml(string fileName)
        {
            if (File.Exists(fileName) == false)
            {
                return null;
            }

            XmlSerializer xs = new XmlSerializer(typeof(NvidiaGPUInfoPackage));
            try
            {
                
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    XmlTextReader reader = new XmlTextReader(fs);

                    // With Normalization on, the reader normalizes attribute values and line
                    // endings as the XML specification requires.
                    reader.Normalization = true;
                    // With DTDs prohibited and no resolver, a document that declares a DTD throws
                    // and ends up in the catch block, and no external resources are fetched while
                    // reading.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;

                    NvidiaGPUInfoPackage retObj = (NvidiaGPUInfoPackage)xs.Deserialize(reader);

                    AswmEntDebug.WriteLine("NvmlGpuInfo: Load from XML OK");
                    return retObj;
                }
            }           
            catch (Exception e)
            {
                AswmEntDebug.WriteLine(e.ToString(), DebugSource.FileOperation);
                return null;
            }
        }
    }
    #endregion

    #region class NvidiaGPUInfoPackageGpuEntry
    /// <summary>
    /// Holds one GPU's data and is serialized as a GpuEntry item under GpuList. The string fields
    /// with "N/A" initializers keep that text unless they are set, and the numeric fields default
    /// to 0.
    /// </summary>
    [Serializable]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    public class NvidiaGPUInfoPackageGpuEntry
    {

        private string gpuIDField;

        private string busIDField;

        private string brandNameField;

        private ushort clockGraphicsField;

        private ushort clockSMField;

        private ushort clockMemoryField;

        private ushort clockVideoField;

        private ushort macClockGraphicsField;

        private ushort maxClockSMField;

        private ushort maxClockMemoryField;

        private ushort maxClockVideoField;

        private string tempThresholdField = "N/A";

        private uint gpuTemperaturendField;

        private sbyte fanSpeedField;

        private NvidiaGPUInfoPackageGpuEntryProcesses[] processesField;

        private uint powerUsageField;

        private uint powerLimitField;

        private byte powerUsedUtilizationRatesField;

        private uint gpuUtilizationRatesField;

        private ulong totalMemoryField;

        private ulong usedMemoryField;

        private uint memoryUtilizationRatesField;

        private string cudaComputeCapabilityField = "N/A";

        private ulong serialNumberField;

        private string uUIDField = "N/A";

        [XmlElementAttribute(IsNullable = false)]
        private NvidiaGPUInfoPackageGpuEntryEccErrors eccErrorsField;

        public NvidiaGPUInfoPackageGpuEntry()
        {
        }

        public string GpuID
        {
            get
            {
                return this.gpuIDField;
            }
            set
            {
                this.gpuIDField = value;
            }
        }

        public string BusID
        {
            get
            {
                return this.busIDField;
            }
            set
            {
                this.busIDField = value;
            }
        }

        public string BrandName
        {
            get
            {
                return this.brandNameField;
            }
            set
            {
                this.brandNameField = value;
            }
        }

        public ushort ClockGraphics
        {
            get
            {
                return this.clockGraphicsField;
            }
            set
            {
                this.clockGraphicsField = value;
            }
        }

        public ushort ClockSM
        {
            get
            {
                return this.clockSMField;
            }
            set
            {
                this.clockSMField = value;
            }
        }

        public ushort ClockMemory
        {
            get
            {
                return this.clockMemoryField;
            }
            set
            {
                this.clockMemoryField = value;
            }
        }

        public ushort ClockVideo
        {
            get
            {
                return this.clockVideoField;
            }
            set
            {
                this.clockVideoField = value;
            }
        }

        public ushort MacClockGraphics
        {
            get
            {
                return this.macClockGraphicsField;
            }
            set
            {
                this.macClockGraphicsField = value;
            }
        }

        public ushort MaxClockSM
        {
            get
            {
                return this.maxClockSMField;
            }
            set
            {
                this.maxClockSMField = value;
            }
        }

        public ushort MaxClockMemory
        {
            get
            {
                return this.maxClockMemoryField;
            }
            set
            {
                this.maxClockMemoryField = value;
            }
        }

        public ushort MaxClockVideo
        {
            get
            {
                return this.maxClockVideoField;
            }
            set
            {
                this.maxClockVideoField = value;
            }
        }

        public string TempThreshold
        {
            get
            {
                return this.tempThresholdField;
            }
            set
            {
                this.tempThresholdField = value;
            }
        }
        

        /// <summary>
        /// Holds the temperature NVML returns for its GPU sensor, in degrees Celsius, as an
        /// unsigned value.
        /// </summary>
        public uint GpuTemperaturend
        {
            get
            {
                return this.gpuTemperaturendField;
            }
            set
            {
                this.gpuTemperaturendField = value;
            }
        }

        /// <summary>
        /// An sbyte, so a fan speed is limited to -128 through 127.
        /// </summary>
        public sbyte FanSpeed
        {
            get
            {
                return this.fanSpeedField;
            }
            set
            {
                this.fanSpeedField = value;
            }
        }

        /// <summary>
        /// Serialized as a Processes wrapper element whose items are named ProcessInfo.
        /// </summary>
        [XmlArrayItemAttribute("ProcessInfo", IsNullable = false)]
        public NvidiaGPUInfoPackageGpuEntryProcesses[] Processes
        {
            get
            {
                return this.processesField;
            }
            set
            {
                this.processesField = value;
            }
        }

        public uint PowerUsage
        {
            get
            {
                return this.powerUsageField;
            }
            set
            {
                this.powerUsageField = value;
            }
        }

        public uint PowerLimit
        {
            get
            {
                return this.powerLimitField;
            }
            set
            {
                this.powerLimitField = value;
            }
        }

        public byte PowerUsedUtilizationRates
        {
            get
            {
                return this.powerUsedUtilizationRatesField;
            }
            set
            {
                this.powerUsedUtilizationRatesField = value;
            }
        }

        public uint GpuUtilizationRates
        {
            get
            {
                return this.gpuUtilizationRatesField;
            }
            set
            {
                this.gpuUtilizationRatesField = value;
            }
        }

        public ulong TotalMemory
        {
            get
            {
                return this.totalMemoryField;
            }
            set
            {
                this.totalMemoryField = value;
            }
        }

        public ulong UsedMemory
        {
            get
            {
                return this.usedMemoryField;
            }
            set
            {
                this.usedMemoryField = value;
            }
        }

        public uint MemoryUtilizationRates
        {
            get
            {
                return this.memoryUtilizationRatesField;
            }
            set
            {
                this.memoryUtilizationRatesField = value;
            }
        }

        public string CudaComputeCapability
        {
            get
            {
                return this.cudaComputeCapabilityField;
            }
            set
            {
                this.cudaComputeCapabilityField = value;
            }
        }

        public ulong SerialNumber
        {
            get
            {
                return this.serialNumberField;
            }
            set
            {
                this.serialNumberField = value;
            }
        }

        public string UUID
        {
            get
            {
                return this.uUIDField;
            }
            set
            {
                this.uUIDField = value;
            }
        }

        public NvidiaGPUInfoPackageGpuEntryEccErrors EccErrors
        {
            get
            {
                return this.eccErrorsField;
            }
            set
            {
                this.eccErrorsField = value;
            }
        }
    }
    #endregion

    #region class NvidiaGPUInfoPackageGpuEntryProcesses
    /// <summary>
    /// A wrapper around a single ProcessInfo. An array of these forms the Processes list of a
    /// GpuEntry.
    /// </summary>
    [Serializable]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    public class NvidiaGPUInfoPackageGpuEntryProcesses
    {
        private NvidiaGPUInfoPackageGpuEntryProcessesProcessInfo processInfoField;

        public NvidiaGPUInfoPackageGpuEntryProcessesProcessInfo ProcessInfo
        {
            get
            {
                return this.processInfoField;
            }
            set
            {
                this.processInfoField = value;
            }
        }
    }
    #endregion

    #region class NvidiaGPUInfoPackageGpuEntryProcessesProcessInfo
    [Serializable]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    public class NvidiaGPUInfoPackageGpuEntryProcessesProcessInfo
    {
        private ushort pIDField;

        private string processNameField;

        private ulong usedMemoryField;

        public ushort PID
        {
            get
            {
                return this.pIDField;
            }
            set
            {
                this.pIDField = value;
            }
        }

        public string ProcessName
        {
            get
            {
                return this.processNameField;
            }
            set
            {
                this.processNameField = value;
            }
        }

        public ulong UsedMemory
        {
            get
            {
                return this.usedMemoryField;
            }
            set
            {
                this.usedMemoryField = value;
            }
        }
    }
    #endregion

    #region class NvidiaGPUInfoPackageGpuEntryEccErrors
    /// <summary>
    /// The ECC counters are single bytes, so each one holds only 0 through 255.
    /// </summary>
    [Serializable]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    public class NvidiaGPUInfoPackageGpuEntryEccErrors
    {

        private byte singleBitField;

        private byte doubleBitField;

        public byte SingleBit
        {
            get
            {
                return this.singleBitField;
            }
            set
            {
                this.singleBitField = value;
            }
        }

        public byte DoubleBit
        {
            get
            {
                return this.doubleBitField;
            }
            set
            {
                this.doubleBitField = value;
            }
        }
    }
    #endregion

}
