/*
 * Tests the GPU report library: each test writes stub-machine.txt to describe a machine, then
 * checks IsSupportNvml, the XML round trip, the defaults without a driver, or one device read
 * through NvGpu.
 */
using System;
using System.IO;
using Xunit;

namespace NvmlGpuLib.Tests
{
    public class NvmlTests
    {
        /// <summary>
        /// An NVIDIA adapter with driver and CUDA lines; tests append gpu lines to it.
        /// </summary>
        private const string Driver = "adapter NVIDIA\ndriver 550.54.14\ncuda 12040\n";

        /// <summary>
        /// The second case has the adapter but no driver line, and that alone makes IsSupportNvml
        /// false.
        /// </summary>
        [Theory]
        [InlineData(Driver, true)]
        [InlineData("adapter NVIDIA\n", false)]
        public void IsSupportNvml_NeedsNvidiaAdapterAndDriver(string machine, bool expected)
        {
            File.WriteAllText("stub-machine.txt", machine);
            Assert.Equal(expected, NvidiaGPUInfoPackage.IsSupportNvml());
        }

        [Fact]
        public void SaveToXml_ThenLoadFromXml_GivesTheReadings()
        {
            // Each gpu line is name|bus ID|temperature|GPU utilization|memory utilization, and -
            // marks a reading the device does not give.
            File.WriteAllText("stub-machine.txt", Driver
                + "gpu NVIDIA GeForce RTX 4090|0000:01:00.0|64|35|20\n"
                + "gpu NVIDIA RTX A2000|0000:02:00.0|51|-|-\n");
            Assert.True(new NvidiaGPUInfoPackage().SaveToXml("report.xml"));

            NvidiaGPUInfoPackage report = NvidiaGPUInfoPackage.LoadFromXml("report.xml");
            Assert.Equal("550.54.14", report.DriverVersion);
            Assert.Equal("12040", report.CUDAVersion);
            Assert.Equal(2, report.DeviceCount);
            NvidiaGPUInfoPackageGpuEntry first = report.GpuList[0], second = report.GpuList[1];
            // GpuID follows line order, so the first gpu line becomes GPU0.
            Assert.Equal(("GPU0", "NVIDIA GeForce RTX 4090", 64u, 35u, 20u, "0000:01:00.0"),
                (first.GpuID, first.BrandName, first.GpuTemperaturend, first.GpuUtilizationRates, first.MemoryUtilizationRates, first.BusID));
            // The second GPU's utilization is not supported: it keeps 0, and the entry stays.
            Assert.Equal(("GPU1", "NVIDIA RTX A2000", 51u, 0u, 0u, "0000:02:00.0"),
                (second.GpuID, second.BrandName, second.GpuTemperaturend, second.GpuUtilizationRates, second.MemoryUtilizationRates, second.BusID));
        }

        [Fact]
        public void SaveToXml_Throws_WhenTemperatureFails()
        {
            File.WriteAllText("stub-machine.txt", Driver + "gpu NVIDIA RTX A2000|0000:02:00.0|-|1|2\n");
            // A missing temperature makes SaveToXml throw rather than return false; Assert.Throws
            // wants exactly Exception, not a subtype.
            Assert.Throws<Exception>(() => new NvidiaGPUInfoPackage().SaveToXml("report.xml"));
        }

        [Fact]
        public void SaveToXml_WithoutDriver_WritesDefaults()
        {
            // Without a driver line the gpu line never reaches the report, which keeps Unknown, -1
            // and no GpuList.
            File.WriteAllText("stub-machine.txt", "adapter NVIDIA\ngpu NVIDIA RTX A2000|0000:02:00.0|51|1|2\n");
            Assert.True(new NvidiaGPUInfoPackage().SaveToXml("report.xml"));

            string xml = File.ReadAllText("report.xml");
            Assert.Contains("<DriverVersion>Unknown</DriverVersion>", xml);
            Assert.Contains("<DeviceCount>-1</DeviceCount>", xml);
            Assert.DoesNotContain("GpuList", xml);
        }

        [Fact]
        public void LoadFromXml_GivesNull_ForMissingOrUnparsableFile()
        {
            File.Delete("report.xml");
            Assert.Null(NvidiaGPUInfoPackage.LoadFromXml("report.xml"));
            // A cut-off document must also give null rather than throw.
            File.WriteAllText("report.xml", "<NvidiaGPUInfoPackage><DeviceCount>");
            Assert.Null(NvidiaGPUInfoPackage.LoadFromXml("report.xml"));
        }

        [Fact]
        public void NvGpu_ReadsOneDevice_AndThrowsPastTheLast()
        {
            File.WriteAllText("stub-machine.txt", Driver
                + "gpu NVIDIA GeForce RTX 4090|0000:01:00.0|64|35|20\n"
                + "gpu NVIDIA RTX A2000|0000:02:00.0|51|7|3\n");
            // NvGpu needs NVML started; the finally block shuts it down even when an assertion
            // fails.
            Assert.Equal(nvmlReturn_t.NVML_SUCCESS, Nvml.nvmlInit_v2());
            try
            {
                // The index is zero-based, so 1 reads the second gpu line.
                NvGpu gpu = new NvGpu(1);
                nvmlUtilization_t rates = gpu.GetUtilization();
                // busIdLegacy is a char array padded with NULs, so it is trimmed before comparing.
                Assert.Equal(("NVIDIA RTX A2000", 51u, 7u, 3u, "0000:02:00.0"),
                    (gpu.Name, gpu.GetTemperature(), rates.gpu, rates.memory, new string(gpu.GetPciInfo().busIdLegacy).TrimEnd('\0')));
                // With two gpu lines, index 2 is past the last device and throws.
                Assert.Throws<Exception>(() => new NvGpu(2));
            }
            finally
            {
                Nvml.nvmlShutdown();
            }
        }
    }
}
