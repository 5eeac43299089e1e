/*
 * Declares the native window, device-context and pixel-format entry points, with the structs they
 * take by value or reference. Each import is resolved only when first called, so an entry point
 * that the running system lacks fails at that call and not when the program loads.
 */
using System;
using System.Runtime.InteropServices;

namespace JollySaver
{
    // user32 and gdi32 calls
    internal static class Win
    {
        /// <summary>
        /// Sequential layout keeps the four ints in declared order, matching the native rectangle
        /// that GetClientRect fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int L, T, R, B; }

        // PIXELFORMATDESCRIPTOR
        [StructLayout(LayoutKind.Sequential)]
        public struct PFD
        {
            /// <summary>
            /// Field order and widths must match the native descriptor exactly, and nSize is for
            /// the caller to set to the struct's size.
            /// </summary>
            public ushort nSize, nVersion;
            public uint dwFlags;
            public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift,
                cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits,
                cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
            public uint dwLayerMask, dwVisibleMask, dwDamageMask;
        }

        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr hwnd, out RECT rc);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(IntPtr dc, ref PFD pfd);
        [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(IntPtr dc, int format, ref PFD pfd);
        [DllImport("gdi32.dll")] public static extern bool SwapBuffers(IntPtr dc);
    }
}
