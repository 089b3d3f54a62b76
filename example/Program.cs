/*
 * Saves a fresh GPU report to the first argument's file, or to report.xml, reads it back and
 * prints its driver, CUDA and per-GPU readings.
 */
using System;

namespace NvmlGpuLib.Example
{
    /// <summary>
    /// Saves a fresh report to the file given, loads it back and prints it.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string fileName = args.Length > 0 ? args[0] : "report.xml";

            Console.WriteLine("NVML supported: " + NvidiaGPUInfoPackage.IsSupportNvml());
            // The save result is only printed; loading runs either way, so an older report file
            // may be read.
            Console.WriteLine("Saved " + fileName + ": " + new NvidiaGPUInfoPackage().SaveToXml(fileName));

            NvidiaGPUInfoPackage report = NvidiaGPUInfoPackage.LoadFromXml(fileName);
            // Null means the file was missing or could not be parsed.
            if (report == null)
            {
                Console.WriteLine("No report could be loaded from " + fileName);
                return;
            }
            Console.WriteLine("DriverVersion: " + report.DriverVersion);
            Console.WriteLine("CUDAVersion: " + report.CUDAVersion);
            Console.WriteLine("DeviceCount: " + report.DeviceCount);
            // A report saved without a driver has no GpuList, so null falls back to an empty
            // array.
            foreach (NvidiaGPUInfoPackageGpuEntry gpu in report.GpuList ?? Array.Empty<NvidiaGPUInfoPackageGpuEntry>())
            {
                Console.WriteLine(gpu.GpuID + ": " + gpu.BrandName + ", " + gpu.GpuTemperaturend + " C, GPU " + gpu.GpuUtilizationRates
                    + "%, memory " + gpu.MemoryUtilizationRates + "%, bus " + gpu.BusID);
            }
        }
    }
}
