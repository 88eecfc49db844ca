/*
 * Declares the PDFium entry points that PdfPageSource uses to open a document from memory, read
 * page sizes and render pages into bitmaps, along with the flag, format and error values those
 * calls take. All native access goes through the one static Gate lock. EnsureInit must run under
 * that lock before the first document is loaded, and PdfPageSource does both in its constructor.
 */
using System.Runtime.InteropServices;

namespace BatchPrint.Core.Formats;

/// <summary>PDFium 原生接口。所有调用须在 Gate 锁内进行。</summary>
internal static class Pdfium
{
    private const string Dll = "pdfium";

    public const int FPDF_ANNOT = 1;
    public const int FPDF_PRINTING = 2048;
    public const int FPDFBitmap_BGRx = 3;
    public const uint FPDF_ERR_FORMAT = 3u;
    public const uint FPDF_ERR_PASSWORD = 4u;

    /// <summary>
    /// One lock shared by every PdfPageSource, so native calls from different documents or threads
    /// never overlap.
    /// </summary>
    public static readonly object Gate = new();

    /// <summary>
    /// Read and written only inside EnsureInit, which relies on the caller holding Gate rather than
    /// on any synchronization of its own.
    /// </summary>
    private static bool _initialized;

    [DllImport(Dll)]
    private static extern void FPDF_InitLibrary();

    [DllImport(Dll)]
    public static extern nint FPDF_LoadMemDocument(nint data, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Dll)]
    public static extern void FPDF_CloseDocument(nint doc);

    [DllImport(Dll)]
    public static extern uint FPDF_GetLastError();

    [DllImport(Dll)]
    public static extern int FPDF_GetPageCount(nint doc);

    [DllImport(Dll)]
    public static extern int FPDF_GetPageSizeByIndex(nint doc, int index, out double width, out double height);

    [DllImport(Dll)]
    public static extern nint FPDF_LoadPage(nint doc, int index);

    [DllImport(Dll)]
    public static extern void FPDF_ClosePage(nint page);

    [DllImport(Dll)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    [DllImport(Dll)]
    public static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Dll)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Dll)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    public static void EnsureInit()
    {
        // Initialises the library once; every later call returns at once.
        if (_initialized) return;
        FPDF_InitLibrary();
        _initialized = true;
    }
}
