// Replacement for DbgLib, the debug log that NvmlGpuLib writes to: only the members the library
// calls. Each line goes through System.Diagnostics.Trace, tagged with its source (set
// DOTNET_DebugWriteToStdErr=1 to see it on stderr).
using System.Diagnostics;

namespace DbgLib
{
    public enum DebugSource
    {
        General,
        FileOperation,
    }

    public static class AswmEntDebug
    {
        public static void WriteLine(string message)
        {
            WriteLine(message, DebugSource.General);
        }

        public static void WriteLine(string message, DebugSource source)
        {
            Trace.WriteLine(message, source.ToString());
        }
    }
}
