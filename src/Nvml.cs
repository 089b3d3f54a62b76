/*
 * Declares the P/Invoke entry points into nvml.dll and the managed mirrors of the NVML types they
 * pass. Each function returns an nvmlReturn_t status instead of throwing, and callers compare that
 * status with NVML_SUCCESS.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace NvmlGpuLib
{
    
    public static class Nvml
    {
        /// <summary>
        /// The DLL is found by the normal search at the first call. A missing library therefore
        /// shows up as a DllNotFoundException on that call, not when this class loads.
        /// </summary>
        public const string NVML_DLL = "nvml.dll";

        [DllImport(NVML_DLL, EntryPoint = "nvmlInit_v2")]
        public static extern nvmlReturn_t nvmlInit_v2();

        [DllImport(NVML_DLL, EntryPoint = "nvmlShutdown")]
        public static extern nvmlReturn_t nvmlShutdown();

        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetCount_v2")]
        public static extern nvmlReturn_t nvmlDeviceGetCount_v2(out uint deviceCount);        

        /// <summary>
        /// The StringBuilder is marshaled as a single-byte character buffer, so length must not
        /// exceed its capacity.
        /// </summary>
        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetName")]
        public static extern nvmlReturn_t nvmlDeviceGetName(nint device, [MarshalAs(UnmanagedType.LPStr)] StringBuilder name, uint length);

        [DllImport(NVML_DLL, EntryPoint = "nvmlSystemGetDriverVersion")]
        public static extern nvmlReturn_t nvmlSystemGetDriverVersion([MarshalAs(UnmanagedType.LPStr)] StringBuilder version, uint length);

        [DllImport(NVML_DLL, EntryPoint = "nvmlSystemGetCudaDriverVersion_v2")]
        public static extern nvmlReturn_t nvmlSystemGetCudaDriverVersion_v2(out int cudaDriverVersion);

        /// <summary>
        /// Device handles are opaque pointer-sized values, which is why they are declared as nint.
        /// </summary>
        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetHandleByIndex")]
        public static extern nvmlReturn_t nvmlDeviceGetHandleByIndex(uint index, out nint device);

        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetTemperature")]
        public static extern nvmlReturn_t nvmlDeviceGetTemperature(nint device, nvmlTemperatureSensors_t sensorType, out uint temp);

        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetUtilizationRates")]
        public static extern nvmlReturn_t nvmlDeviceGetUtilizationRates(nint device, out nvmlUtilization_t utilization);

        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetPciInfo_v3")]
        public static extern nvmlReturn_t nvmlDeviceGetPciInfo_v3(nint device, out nvmlPciInfo_t pci);

        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetClockInfo")]
        public static extern nvmlReturn_t nvmlDeviceGetClockInfo(nint device, nvmlClockType_t type, out uint clock);

        [DllImport(NVML_DLL, EntryPoint = "nvmlDeviceGetMaxClockInfo")]
        public static extern nvmlReturn_t nvmlDeviceGetMaxClockInfo(nint device, nvmlClockType_t type, out uint clock);
        
    }

    /// <summary>
    /// Marshaled sequentially, so the field order must match the native struct. Both values are
    /// percentages.
    /// </summary>
    public struct nvmlUtilization_t
    {
        public uint gpu;
        public uint memory;
    }


    public enum nvmlTemperatureSensors_t
    {
        NVML_TEMPERATURE_GPU = 0,
    }

    /// <summary>
    /// NVML_CLOCK_COUNT is the number of clock types, not a clock that can be queried.
    /// </summary>
    public enum nvmlClockType_t
    {
        NVML_CLOCK_GRAPHICS = 0,
        NVML_CLOCK_SM = 1,
        NVML_CLOCK_MEM = 2,
        NVML_CLOCK_VIDEO = 3,
        NVML_CLOCK_COUNT = 4,
    }

    /// <summary>
    /// Marshaled with the default sequential layout and ANSI character set, so each char in the
    /// fixed arrays maps to one native byte. The layout is a 16-byte legacy bus ID, then five
    /// 32-bit fields, then a 32-byte bus ID, which is the buffer nvmlDeviceGetPciInfo_v3 fills.
    /// </summary>
    public struct nvmlPciInfo_t
    {   
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]  
        public char[] busIdLegacy; 
        public uint domain;
        public uint bus;
        public uint device; 
        public uint pciDeviceId;
        public uint pciSubSystemId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]  
        public char[] busId; 
    };

    /// <summary>
    /// These numeric values must stay identical to NVML's codes, because they are read directly
    /// from the native return value.
    /// </summary>
    public enum nvmlReturn_t
    {      
        NVML_SUCCESS = 0,                          
        NVML_ERROR_UNINITIALIZED = 1,              
        NVML_ERROR_INVALID_ARGUMENT = 2,           
        NVML_ERROR_NOT_SUPPORTED = 3,              
        NVML_ERROR_NO_PERMISSION = 4,              
        NVML_ERROR_ALREADY_INITIALIZED = 5,        
        NVML_ERROR_NOT_FOUND = 6,                  
        NVML_ERROR_INSUFFICIENT_SIZE = 7,          
        NVML_ERROR_INSUFFICIENT_POWER = 8,         
        NVML_ERROR_DRIVER_NOT_LOADED = 9,          
        NVML_ERROR_TIMEOUT = 10,                   
        NVML_ERROR_IRQ_ISSUE = 11,                 
        NVML_ERROR_LIBRARY_NOT_FOUND = 12,         
        NVML_ERROR_FUNCTION_NOT_FOUND = 13,        
        NVML_ERROR_CORRUPTED_INFOROM = 14,         
        NVML_ERROR_GPU_IS_LOST = 15,              
        NVML_ERROR_UNKNOWN = 999                  
    }
}
