/*
 * Mirrors the Win32 printer DEVMODE layout field by field so device settings can be marshalled to
 * and from native calls. The sequential layout keeps the native field order, and the Unicode char
 * set makes each string field a block of UTF-16 characters.
 */
using System.Runtime.InteropServices;

namespace Helper.Common
{
    /// <summary>
    /// Windows 的打印机 DEVMODE 结构（Unicode 版，与 winspool 的 DocumentProperties 一致）。
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVMODE
    {
        /// <summary>
        /// ByValTStr with SizeConst 32 stores the name inline as a fixed 32-character buffer, not a
        /// pointer, so every offset after it stays fixed; dmFormName is stored the same way.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        /// <summary>
        /// In Win32 this is a bit mask telling which of the following members hold valid values.
        /// </summary>
        public int dmFields;
        public short dmOrientation;
        public short dmPaperSize;
        public short dmPaperLength;
        public short dmPaperWidth;
        public short dmScale;
        public short dmCopies;
        public short dmDefaultSource;
        public short dmPrintQuality;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
