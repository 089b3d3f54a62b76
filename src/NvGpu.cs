/*
 * Wraps one NVML device handle, which the constructor looks up by index. Each per-device read
 * turns a non-success NVML status into an Exception that carries that status. NVML handles are
 * valid only between nvmlInit_v2 and nvmlShutdown, so an instance must be created and used inside
 * that window, as GetGpuInfo does.
 */
using System;
using System.Text;


namespace NvmlGpuLib
{
    public class NvGpu
    {
        private nint _handle;

        private const uint MAX_NAME_LENGTH = 100;

        public string Name { get; }
        public string DriverVersion { get; }
        public string CudaDriverVersion { get; }

        /// <summary>
        /// Valid indexes run from 0 to one less than the count reported by nvmlDeviceGetCount_v2.
        /// Any other index makes the handle lookup fail and the constructor throw.
        /// </summary>
        public NvGpu(uint deviceIdx)
        {
            nvmlReturn_t result = Nvml.nvmlDeviceGetHandleByIndex(deviceIdx, out _handle);

            if (result != nvmlReturn_t.NVML_SUCCESS)
            {
                throw new Exception("Unable to get device by handle: " + result);
            }

            // The builder capacity and the length argument both use MAX_NAME_LENGTH, so NVML
            // cannot write past the end of the builder.
            StringBuilder name = new StringBuilder((int)MAX_NAME_LENGTH);
            result = Nvml.nvmlDeviceGetName(_handle, name, MAX_NAME_LENGTH);
            Name = name.ToString();

            if (result != nvmlReturn_t.NVML_SUCCESS)
            {
                throw new Exception("Unable to get device name: " + result);
            }
        }

        public nvmlUtilization_t GetUtilization()
        {
            nvmlReturn_t result = nvmlReturn_t.NVML_ERROR_UNKNOWN;
            nvmlUtilization_t rates;
            result = Nvml.nvmlDeviceGetUtilizationRates(_handle, out rates);
            if (result != nvmlReturn_t.NVML_SUCCESS)
            {
                throw new Exception("Unable to get device by handle: " + result);
            }
            return rates;
        }

        public uint GetTemperature()
        {
            nvmlReturn_t result = nvmlReturn_t.NVML_ERROR_UNKNOWN;
            uint temp;
            result = Nvml.nvmlDeviceGetTemperature(_handle, nvmlTemperatureSensors_t.NVML_TEMPERATURE_GPU, out temp); 
            if (result != nvmlReturn_t.NVML_SUCCESS)
            {
                throw new Exception("Unable to get device by handle: " + result);
            }
            return temp;
        }

        public nvmlPciInfo_t GetPciInfo()
        {
            nvmlReturn_t result = nvmlReturn_t.NVML_ERROR_UNKNOWN;
            nvmlPciInfo_t pci;
            result = Nvml.nvmlDeviceGetPciInfo_v3(_handle, out pci);
            if (result != nvmlReturn_t.NVML_SUCCESS)
            {
                throw new Exception("Unable to get device by handle: " + result);
            }
            return pci;
        }

    }
}
