using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalvaTo
{
    internal sealed partial class V7BridgeTest
    {
        private delegate bool EnumProc(IntPtr h, IntPtr l);
        /// <summary>
        /// type sits at offset 0 and the keyboard data at 8, where pointer alignment puts the union
        /// in a 64-bit process. The pad fields fix the size at 32 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct INPUT { [FieldOffset(0)] public uint type; [FieldOffset(8)] public KEYBDINPUT ki; [FieldOffset(8)] private long pad0; [FieldOffset(16)] private long pad1; [FieldOffset(24)] private long pad2; }
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr extra; }
    }
}
