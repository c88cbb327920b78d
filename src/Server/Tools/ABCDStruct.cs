/*
 * Holds four unsigned 32-bit words laid out in declared sequential order.
 */
using System.Runtime.InteropServices;

namespace Server.Tools
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct ABCDStruct
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;
    }
}
