using System.IO;
using Xunit;

// Every test writes stub-machine.txt in the shared working folder, so none may run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NvmlGpuLib.Tests
{
    public class WmiTests
    {
        [Theory]
        [InlineData("adapter Intel Corporation\nadapter NVIDIA\n", true)]
        [InlineData("adapter Intel Corporation\nadapter Advanced Micro Devices, Inc.\n", false)]
        [InlineData("adapter\nadapter NVIDIA\n", false)]
        public void HasNvidiaGPU_ReadsAdapterCompatibility(string machine, bool expected)
        {
            File.WriteAllText("stub-machine.txt", machine);
            Assert.Equal(expected, NvidiaGPUInfoPackage.HasNvidiaGPU());
        }
    }
}
