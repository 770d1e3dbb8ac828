/*
 * Sequential-layout mirrors of the Win32 POINT, RECT and WINDOWPOS structures, so they can be
 * marshalled to and from native window calls, plus the SWP_ flag set that WINDOWPOS.flags carries.
 * RECT adds Location, Width and Height views computed from its four edges, and WINDOWPOS prints
 * its flags by name.
 */
using System;
using System.Runtime.InteropServices;

namespace CustomControls.OS
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;

        public POINT(int x, int y) { this.x = x; this.y = y; }

        public POINT(System.Drawing.Point point) { x = point.X; y = point.Y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public uint left;
        public uint top;
        public uint right;
        public uint bottom;

        public POINT Location
        {
            get { return new POINT((int)left, (int)top); }
            // Shifts right and bottom by the same amount as left and top, so the width and height
            // stay the same; moving to a larger x relies on unsigned wraparound, e.g. left=10,
            // right=50, x=30: 10-30 wraps, and 50 minus that wrapped value gives 70, so the width
            // is still 40.
            set { right -= (left - (uint)value.x); bottom -= (top - (uint)value.y); left = (uint)value.x; top = (uint)value.y; }
        }

        public uint Width
        {
            get { return right - left; }
            // Only the right or bottom edge moves; the origin stays put.
            set { right = left + value; }
        }

        public uint Height
        {
            get { return bottom - top; }
            set { bottom = top + value; }
        }

        public override string ToString()
        {
            return left + ":" + top + ":" + right + ":" + bottom;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPOS
    {
        public IntPtr hwnd;
        public IntPtr hwndAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;

        public override string ToString()
        {
            // Casting to the [Flags] enum makes the text list the set flag names joined by commas
            // instead of a bare number.
            return x + ":" + y + ":" + cx + ":" + cy + ":" + (SWP_Flags)flags;
        }
    }

    /// <summary>
    /// The SWP_ flags of the Win32 SetWindowPos call, as carried in WINDOWPOS.flags.
    /// </summary>
    [Flags]
    public enum SWP_Flags : uint
    {
        SWP_NOSIZE = 0x0001,
        SWP_NOMOVE = 0x0002,
        SWP_NOZORDER = 0x0004,
        SWP_NOREDRAW = 0x0008,
        SWP_NOACTIVATE = 0x0010,
        SWP_FRAMECHANGED = 0x0020,
        SWP_SHOWWINDOW = 0x0040,
        SWP_HIDEWINDOW = 0x0080,
        SWP_NOCOPYBITS = 0x0100,
        SWP_NOOWNERZORDER = 0x0200,
        SWP_NOSENDCHANGING = 0x0400,
        SWP_DEFERERASE = 0x2000,
        SWP_ASYNCWINDOWPOS = 0x4000
    }
}
