/*
 * Opens an image file as a paged document: one page per frame (multi-page TIFF), sized from the
 * pixel count and the image's own resolution, or 96 dpi when the file names none.
 */
using System.Drawing;
using System.Drawing.Imaging;
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Formats;

public sealed class ImagePageSource : IPageSource
{
    private readonly Image _image;
    /// <summary>GDI+ reads from the stream for as long as the image lives.</summary>
    private readonly MemoryStream _stream;
    private readonly object _gate = new();

    public ImagePageSource(string path)
    {
        try
        {
            // Read into memory so the file is not held open while printing.
            _stream = new MemoryStream(File.ReadAllBytes(path));
            _image = Image.FromStream(_stream);
        }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException)
        {
            throw new PrintException(L.T("无法打开图像（文件可能已损坏）"), e);
        }
        PageCount = _image.FrameDimensionsList.Contains(FrameDimension.Page.Guid)
            ? Math.Max(1, _image.GetFrameCount(FrameDimension.Page)) : 1;
    }

    public int PageCount { get; }

    public SizeF GetPageSize(int index)
    {
        lock (_gate)
        {
            Select(index);
            float dx = _image.HorizontalResolution > 1 ? _image.HorizontalResolution : 96;
            float dy = _image.VerticalResolution > 1 ? _image.VerticalResolution : 96;
            return new SizeF(_image.Width * 72f / dx, _image.Height * 72f / dy);
        }
    }

    public Bitmap Render(int index, int dpi)
    {
        var ps = GetPageSize(index);
        // The picture is never scaled up past its own pixels; a small image keeps its pixel size.
        int pw = Math.Max(1, Math.Min(_image.Width, (int)Math.Round(ps.Width * dpi / 72.0)));
        int ph = Math.Max(1, Math.Min(_image.Height, (int)Math.Round(ps.Height * dpi / 72.0)));
        var bmp = new Bitmap(pw, ph, PixelFormat.Format32bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        lock (_gate)
        {
            Select(index);
            g.DrawImage(_image, 0, 0, pw, ph);
        }
        return bmp;
    }

    private void Select(int index)
    {
        if (PageCount > 1) _image.SelectActiveFrame(FrameDimension.Page, index);
    }

    public void Dispose()
    {
        _image.Dispose();
        _stream.Dispose();
    }
}
