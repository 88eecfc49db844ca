/*
 * Opens one PDF with PDFium and renders its pages as GDI+ bitmaps at a requested DPI. The
 * constructor reads the whole file and copies it into unmanaged memory that lives as long as the
 * document. It also caches every page size, so GetPageSize needs no native call or lock. Render
 * and Dispose take Pdfium.Gate, and Free closes the document before releasing the buffer it was
 * loaded from.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Formats;

/// <summary>
/// PDF 解析与渲染，直接用 PDFium 按目标 DPI 逐页渲染。
/// </summary>
public sealed class PdfPageSource : IPageSource
{
    private nint _buffer;
    private nint _doc;

    /// <summary>
    /// Page sizes in points, one per page, filled once in the constructor and never changed.
    /// </summary>
    private readonly SizeF[] _sizes;

    public PdfPageSource(string path, string? password)
    {
        var bytes = File.ReadAllBytes(path);
        // An empty password is passed as null, so a protected file gets the "password needed"
        // message instead of "wrong password".
        if (string.IsNullOrEmpty(password)) password = null;
        lock (Pdfium.Gate)
        {
            Pdfium.EnsureInit();
            // Max keeps the allocation at least one byte for an empty file; loading then fails and
            // takes the error path below.
            _buffer = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, _buffer, bytes.Length);
            _doc = Pdfium.FPDF_LoadMemDocument(_buffer, bytes.Length, password);
            if (_doc == IntPtr.Zero)
            {
                // The error code is read before Free, so it still describes the failed load. Only
                // the password code gets the password messages; every other code is reported with
                // its number.
                uint err = Pdfium.FPDF_GetLastError();
                Free();
                throw err == Pdfium.FPDF_ERR_PASSWORD
                    ? new PrintException(password == null ? L.T("PDF 需要密码，请在“单独设置”中填写密码") : L.T("PDF 密码错误"))
                    : new PrintException(L.F("无法打开 PDF（文件可能已损坏，错误码 {0}）", err));
            }
            PageCount = Pdfium.FPDF_GetPageCount(_doc);
            // A document with no pages is rejected here, so any index later used with _sizes can
            // refer to a real page.
            if (PageCount <= 0) { Free(); throw new PrintException(L.T("PDF 中没有页面")); }

            _sizes = new SizeF[PageCount];
            for (int i = 0; i < PageCount; i++)
            {
                Pdfium.FPDF_GetPageSizeByIndex(_doc, i, out double w, out double h);
                _sizes[i] = new SizeF((float)w, (float)h);
            }
        }
    }

    public int PageCount { get; }

    public SizeF GetPageSize(int index) => _sizes[index];

    /// <summary>
    /// 把指定页渲染成位图：先铺白底，连注释一起画。
    /// </summary>
    public Bitmap Render(int index, int dpi)
    {
        var ps = _sizes[index];
        // Points are 1/72 inch, so pixels = points × dpi / 72. An A4 page of 595 × 842 points at
        // 300 dpi becomes 2479 × 3508 pixels. Max keeps each side at least one pixel.
        int pw = Math.Max(1, (int)Math.Round(ps.Width * dpi / 72.0));
        int ph = Math.Max(1, (int)Math.Round(ps.Height * dpi / 72.0));

        var bmp = new Bitmap(pw, ph, PixelFormat.Format32bppRgb);
        bmp.SetResolution(dpi, dpi);
        // The locked GDI+ pixel memory is handed to PDFium through Scan0 and Stride, so PDFium
        // draws straight into the bitmap with no copy. Format32bppRgb matches the BGRx layout.
        var data = bmp.LockBits(new Rectangle(0, 0, pw, ph), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            lock (Pdfium.Gate)
            {
                // Checked inside the lock, so a concurrent Dispose cannot free the document
                // between this check and its use.
                if (_doc == IntPtr.Zero) throw new ObjectDisposedException(nameof(PdfPageSource));
                nint page = Pdfium.FPDF_LoadPage(_doc, index);
                if (page == IntPtr.Zero) throw new PrintException(L.F("无法读取 PDF 第 {0} 页", index + 1));
                nint fb = Pdfium.FPDFBitmap_CreateEx(pw, ph, Pdfium.FPDFBitmap_BGRx, data.Scan0, data.Stride);
                try
                {
                    // Paints white first, so parts of the page the content does not cover come out
                    // white rather than holding whatever the buffer contained.
                    Pdfium.FPDFBitmap_FillRect(fb, 0, 0, pw, ph, 0xFFFFFFFF);
                    Pdfium.FPDF_RenderPageBitmap(fb, page, 0, 0, pw, ph, 0,
                        Pdfium.FPDF_ANNOT | Pdfium.FPDF_PRINTING);
                }
                finally
                {
                    // Destroys only the PDFium wrapper, since the pixels belong to bmp. The page
                    // is closed whether rendering succeeded or threw.
                    Pdfium.FPDFBitmap_Destroy(fb);
                    Pdfium.FPDF_ClosePage(page);
                }
            }
        }
        catch
        {
            // On any failure the bits are unlocked and the bitmap disposed before rethrowing, so
            // the caller never receives a half-rendered bitmap.
            bmp.UnlockBits(data);
            bmp.Dispose();
            throw;
        }
        // Unlocked only after PDFium has finished writing; the caller owns the returned bitmap and
        // must dispose it.
        bmp.UnlockBits(data);
        return bmp;
    }

    private void Free()
    {
        // Each handle is zeroed after release, so repeated calls do nothing instead of freeing
        // twice.
        if (_doc != IntPtr.Zero) { Pdfium.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
        if (_buffer != IntPtr.Zero) { Marshal.FreeHGlobal(_buffer); _buffer = IntPtr.Zero; }
    }

    public void Dispose()
    {
        // Takes Gate so disposal cannot overlap a Render running on another thread.
        lock (Pdfium.Gate) Free();
    }
}
