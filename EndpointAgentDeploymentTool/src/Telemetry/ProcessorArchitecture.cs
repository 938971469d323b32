/*
 * Processor architecture codes, plus a managed copy of the Win32 SYSTEM_INFO structure laid out
 * for native interop.
 */
using System.Runtime.InteropServices;

namespace EndpointAgentDeploymentTool.Telemetry
{
    public enum ProcessorArchitecture
    {
        /// <summary>
        /// x86 gets the implicit value 0.
        /// </summary>
        x86,
        ARM = 5,
        IA64 = 6,
        x64 = 9,
        ARM64 = 12,
        Unknown = 0xffff
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_INFO
    {
        public short wProcessorArchitecture;
        public short wReserved;
        public int dwPageSize;
        /// <summary>
        /// These pointer-sized fields make the structure's size differ between 32-bit and 64-bit
        /// processes.
        /// </summary>
        public System.IntPtr lpMinimumApplicationAddress;
        public System.IntPtr lpMaximumApplicationAddress;
        public System.IntPtr dwActiveProcessorMask;
        public int dwNumberOfProcessors;
        public int dwProcessorType;
        public int dwAllocationGranularity;
        public short wProcessorLevel;
        public short wProcessorRevision;
    }
}
