using System.Runtime.InteropServices;

namespace LordaRio.Protection
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct SystemInfo
    {
        public uint oem;
        public uint dwPageSize;
        public System.IntPtr lpMinimumApplicationAddress;
		public System.IntPtr lpMaximumApplicationAddress;
        public System.IntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    }
}
