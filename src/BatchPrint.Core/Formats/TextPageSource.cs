/*
 * Lays a plain text file out on A4 pages: long lines wrap at a fixed character count, tabs become
 * four spaces and a form feed starts a new page. Pages render as black text on white in the print
 * font of the current language.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace BatchPrint.Core.Formats;

public sealed class TextPageSource : IPageSource
{
    const float PageW = 595, PageH = 842, Margin = 54, FontPt = 10, LinePt = 14;
    const int CharsPerLine = 90;
    static readonly int LinesPerPage = (int)((PageH - 2 * Margin) / LinePt);

    private readonly List<List<string>> _pages = [];

    public TextPageSource(string path)
    {
        var page = new List<string>();
        foreach (string raw in File.ReadAllText(path).Replace("\r\n", "\n").Split('\n'))
        {
            string[] parts = raw.Replace("\t", "    ").Split('\f');
            for (int p = 0; p < parts.Length; p++)
            {
                if (p > 0) { _pages.Add(page); page = []; }
                string line = parts[p];
                do
                {
                    if (page.Count == LinesPerPage) { _pages.Add(page); page = []; }
                    page.Add(line.Length > CharsPerLine ? line[..CharsPerLine] : line);
                    line = line.Length > CharsPerLine ? line[CharsPerLine..] : "";
                } while (line.Length > 0);
            }
        }
        _pages.Add(page);
    }

    public int PageCount => _pages.Count;

    public SizeF GetPageSize(int index) => new(PageW, PageH);

    public Bitmap Render(int index, int dpi)
    {
        float k = dpi / 72f;
        var bmp = new Bitmap((int)(PageW * k), (int)(PageH * k), PixelFormat.Format32bppRgb);
        bmp.SetResolution(dpi, dpi);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // Drawn in points: the transform scales them to pixels.
        g.ScaleTransform(k, k);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var font = new Font(Localization.Loc.PrintFont, FontPt, GraphicsUnit.World);
        var lines = _pages[index];
        for (int i = 0; i < lines.Count; i++)
            g.DrawString(lines[i], font, Brushes.Black, Margin, Margin + i * LinePt);
        return bmp;
    }

    public void Dispose() { }
}
