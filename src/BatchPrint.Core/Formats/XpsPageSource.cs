/*
 * Opens an XPS document (.xps or .oxps: a ZIP package of FixedPage markup) as a paged document.
 * The pages are those the package's FixedDocumentSequence lists, in order. A page is drawn with
 * GDI+ from its markup: Canvas and element transforms, Path geometries (the abbreviated geometry
 * syntax) filled or stroked with solid colours or an ImageBrush, and Glyphs text runs in the print
 * font at the run's size. Gradients, visual brushes and the document's embedded fonts are not drawn.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Formats;

/// <summary>
/// Reads the whole package into memory, then walks sequence, document references and page contents,
/// storing each page's entry name and point size. Render parses that page's markup again and hands
/// it to Draw, which recurses down the element tree. Each element's transform is pushed onto the
/// Graphics state and popped after its children. Path geometries, brushes, colours and transforms
/// are parsed on demand from attributes or property elements. All reads from the archive, including
/// image entries fetched while drawing, go through the one shared ZipArchive under a lock.
/// </summary>
public sealed class XpsPageSource : IPageSource
{
    /// <summary>
    /// Built over a MemoryStream of the file's bytes, so the file itself is closed once the
    /// constructor has read it.
    /// </summary>
    private readonly ZipArchive _zip;
    /// <summary>
    /// Part is an entry name without a leading slash (Resolve trims it), and Size is in points.
    /// </summary>
    private readonly List<(string Part, SizeF Size)> _pages = [];

    public XpsPageSource(string path)
    {
        try
        {
            _zip = new ZipArchive(new MemoryStream(File.ReadAllBytes(path)));
            // Only the first entry ending in .fdseq is used; without one the InvalidDataException
            // is rewrapped below.
            var seq = _zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidDataException();
            foreach (var docRef in Load(seq.FullName).Descendants().Where(e => e.Name.LocalName == "DocumentReference"))
            {
                // Sources resolve against the referring part's folder, so documents and pages may
                // use relative paths.
                string doc = Resolve(seq.FullName, (string)docRef.Attribute("Source")!);
                foreach (var page in Load(doc).Descendants().Where(e => e.Name.LocalName == "PageContent"))
                {
                    string part = Resolve(doc, (string)page.Attribute("Source")!);
                    // Each page is parsed here only to read its size; for example, Width 816 gives
                    // 816 * 72 / 96 = 612 points.
                    var root = Load(part);
                    // FixedPage sizes are in 1/96 inch; page sizes here are in points.
                    _pages.Add((part, new SizeF(Num(root, "Width") * 72 / 96, Num(root, "Height") * 72 / 96)));
                }
            }
        }
        catch (Exception e) when (e is not PrintException)
        {
            // Any failure while opening becomes one PrintException with the cause kept as inner
            // exception, including a missing entry, bad XML, a missing Source or an unparsable
            // size.
            throw new PrintException(L.T("无法打开 XPS 文档（文件可能已损坏）"), e);
        }
        // This check sits outside the try, so its own message is not replaced by the generic one.
        if (_pages.Count == 0) throw new PrintException(L.T("XPS 文档中没有页面"));
    }

    public int PageCount => _pages.Count;

    public SizeF GetPageSize(int index) => _pages[index].Size;

    public Bitmap Render(int index, int dpi)
    {
        var (part, size) = _pages[index];
        // At 150 dpi a 612-point page is 1275 pixels wide; Math.Max keeps zero-sized pages at
        // least one pixel.
        var bmp = new Bitmap(Math.Max(1, (int)(size.Width * dpi / 72)), Math.Max(1, (int)(size.Height * dpi / 72)), PixelFormat.Format32bppRgb);
        bmp.SetResolution(dpi, dpi);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Drawing coordinates stay in the markup's 1/96-inch units: at 300 dpi one unit becomes
        // 3.125 pixels.
        g.ScaleTransform(dpi / 96f, dpi / 96f);
        lock (_zip) Draw(g, part, Load(part));
        return bmp;
    }

    private void Draw(Graphics g, string part, XElement e)
    {
        // Saving first means this element's transform affects it and its children; Restore at the
        // end undoes it before the next sibling.
        var state = g.Save();
        if (Transform(e) is { } m) g.MultiplyTransform(m);
        switch (e.Name.LocalName)
        {
            case "Path":
                // Takes either the Data attribute or the Figures of a PathGeometry inside a
                // Path.Data element; with neither, nothing is filled but children are still drawn.
                string? data = (string?)e.Attribute("Data") ?? (string?)Child(e, "Data")?.Descendants().FirstOrDefault(d => d.Name.LocalName == "PathGeometry")?.Attribute("Figures");
                if (data is null) break;
                using (var path = Geometry(data))
                {
                    // The path's bounds let an ImageBrush without a Viewport stretch over the
                    // shape.
                    if (Brush(part, e, "Fill", path.GetBounds()) is { } fill) using (fill) g.FillPath(fill, path);
                    // Only a solid-colour stroke is drawn, using StrokeThickness or 1 when absent.
                    if (Brush(part, e, "Stroke", path.GetBounds()) is SolidBrush stroke)
                        using (stroke) using (var pen = new Pen(stroke.Color, Num(e, "StrokeThickness", 1))) g.DrawPath(pen, path);
                }
                break;
            case "Glyphs":
                string text = (string?)e.Attribute("UnicodeString") ?? "";
                // A leading "{}" is the markup escape for text that starts with a brace.
                if (text.StartsWith("{}")) text = text[2..];
                float em = Num(e, "FontRenderingEmSize", 12);
                using (var font = new Font(Loc.PrintFont, em, GraphicsUnit.Pixel))
                using (var brush = Brush(part, e, "Fill", RectangleF.Empty) ?? new SolidBrush(Color.Black))
                {
                    // OriginY is the baseline; DrawString places the top of the line box.
                    float ascent = em * font.FontFamily.GetCellAscent(FontStyle.Regular) / font.FontFamily.GetEmHeight(FontStyle.Regular);
                    // For a family whose ascent is 0.9 em, a 12-unit run with OriginY 100 is drawn
                    // from y = 89.2.
                    g.DrawString(text, font, brush, Num(e, "OriginX"), Num(e, "OriginY") - ascent, StringFormat.GenericTypographic);
                }
                break;
        }
        // Children are drawn after their parent, in document order, inside the parent's transform.
        foreach (var child in e.Elements().Where(c => c.Name.LocalName is "Canvas" or "Path" or "Glyphs"))
            Draw(g, part, child);
        g.Restore(state);
    }

    /// <summary>RenderTransform as "m11,m12,m21,m22,dx,dy", in the attribute or a MatrixTransform child.</summary>
    private static Matrix? Transform(XElement e)
    {
        string? s = (string?)e.Attribute("RenderTransform")
                    ?? (string?)Child(e, "RenderTransform")?.Elements().FirstOrDefault()?.Attribute("Matrix");
        if (s is null) return null;
        float[] v = Numbers(s);
        // A value that is not exactly six numbers yields no transform.
        return v.Length == 6 ? new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]) : null;
    }

    private Brush? Brush(string part, XElement e, string name, RectangleF bounds)
    {
        // The attribute form is a colour; otherwise the first child of the property element
        // decides the brush.
        if ((string?)e.Attribute(name) is { } color) return new SolidBrush(Colour(color));
        var b = Child(e, name)?.Elements().FirstOrDefault();
        switch (b?.Name.LocalName)
        {
            case "SolidColorBrush":
                return new SolidBrush(Colour((string?)b.Attribute("Color") ?? "#FF000000"));
            // Glyphs pass empty bounds, so their image brushes fall to the default and the text is
            // drawn in black.
            case "ImageBrush" when bounds.Width > 0 && bounds.Height > 0:
                // The entry stream is copied into a seekable MemoryStream before Image.FromStream
                // reads it.
                using (var s = _zip.GetEntry(Resolve(part, (string)b.Attribute("ImageSource")!))!.Open())
                using (var image = Image.FromStream(CopyOf(s)))
                {
                    // The brush keeps its own copy of the picture.
                    var brush = new TextureBrush(image, WrapMode.Clamp);
                    // The viewport gives where the picture goes, in the path's coordinates.
                    float[] vp = Numbers((string?)b.Attribute("Viewport") ?? "");
                    var target = vp.Length == 4 ? new RectangleF(vp[0], vp[1], vp[2], vp[3]) : bounds;
                    brush.TranslateTransform(target.X, target.Y);
                    // The scale is applied before the translation: a 200-pixel-wide image in a
                    // 100-unit viewport at x = 10 is halved, then shifted right by 10.
                    brush.ScaleTransform(target.Width / image.Width, target.Height / image.Height);
                    return brush;
                }
            default:
                return null;
        }
    }

    private static MemoryStream CopyOf(Stream s)
    {
        var m = new MemoryStream();
        s.CopyTo(m);
        m.Position = 0;
        return m;
    }

    /// <summary>Colours are #RRGGBB or #AARRGGBB.</summary>
    private static Color Colour(string s)
    {
        s = s.Trim().TrimStart('#');
        uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Six digits get an opaque alpha, so "#336699" becomes 0xFF336699; eight digits are read
        // as ARGB.
        return s.Length == 6 ? Color.FromArgb((int)(0xFF000000 | v)) : Color.FromArgb((int)v);
    }

    /// <summary>
    /// A token is one command letter or one number with optional sign, fraction and exponent;
    /// commas and spaces fall between matches.
    /// </summary>
    private static readonly Regex Token = new(@"[A-Za-z]|[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// The abbreviated geometry syntax: F0/F1 fill rule, M L H V C Q Z, upper case absolute and lower
    /// case relative. Arcs (A) are drawn as straight lines to their end point.
    /// </summary>
    private static GraphicsPath Geometry(string data)
    {
        var path = new GraphicsPath(FillMode.Alternate);
        var tokens = Token.Matches(data).Select(m => m.Value).ToList();
        int i = 0;
        // Starting as M makes leading numbers act as a move.
        char cmd = 'M';
        PointF cur = default, start = default;
        float N() => float.Parse(tokens[i++], CultureInfo.InvariantCulture);
        PointF P(bool rel) { var p = new PointF(N(), N()); return rel ? new PointF(cur.X + p.X, cur.Y + p.Y) : p; }
        while (i < tokens.Count)
        {
            // Without a new letter, the previous command repeats with the next numbers.
            if (char.IsLetter(tokens[i][0])) cmd = tokens[i++][0];
            bool rel = char.IsLower(cmd);
            switch (char.ToUpperInvariant(cmd))
            {
                case 'F': path.FillMode = N() == 1 ? FillMode.Winding : FillMode.Alternate; break;
                // Further pairs after a move are lines, keeping the move's relative or absolute
                // case.
                case 'M': path.StartFigure(); cur = start = P(rel); cmd = rel ? 'l' : 'L'; break;
                case 'L': { var p = P(rel); path.AddLine(cur, p); cur = p; break; }
                case 'H': { var p = new PointF(N() + (rel ? cur.X : 0), cur.Y); path.AddLine(cur, p); cur = p; break; }
                case 'V': { var p = new PointF(cur.X, N() + (rel ? cur.Y : 0)); path.AddLine(cur, p); cur = p; break; }
                case 'C': { var a = P(rel); var b = P(rel); var p = P(rel); path.AddBezier(cur, a, b, p); cur = p; break; }
                case 'Q':
                {
                    var c = P(rel); var p = P(rel);
                    // The quadratic becomes a cubic with controls two thirds toward c: from (0,0)
                    // through c (3,3) to (6,0) gives (2,2) and (4,2).
                    path.AddBezier(cur, new PointF(cur.X + 2 * (c.X - cur.X) / 3, cur.Y + 2 * (c.Y - cur.Y) / 3),
                        new PointF(p.X + 2 * (c.X - p.X) / 3, p.Y + 2 * (c.Y - p.Y) / 3), p);
                    cur = p;
                    break;
                }
                // Skips the arc's size, rotation and two flags (five numbers) and reads only the
                // end point.
                case 'A': { i += 5; var p = P(rel); path.AddLine(cur, p); cur = p; break; }
                // Closing returns the current point to the figure's start for following relative
                // commands.
                case 'Z': path.CloseFigure(); cur = start; break;
                // An unknown letter consumes one more token.
                default: i++; break;
            }
        }
        return path;
    }

    private XElement Load(string part)
    {
        // A missing entry throws KeyNotFoundException; the constructor rewraps it as
        // PrintException.
        using var s = (_zip.GetEntry(part.TrimStart('/')) ?? throw new KeyNotFoundException(part)).Open();
        return XElement.Load(s);
    }

    /// <summary>
    /// From "/Documents/1/FixedDocument.fdoc", "Pages/1.fpage" becomes "Documents/1/Pages/1.fpage",
    /// with backslashes from Path.Combine turned into slashes.
    /// </summary>
    private static string Resolve(string from, string source) =>
        source.StartsWith('/') ? source.TrimStart('/')
            : Path.Combine(Path.GetDirectoryName(from.TrimStart('/')) ?? "", source).Replace('\\', '/');

    /// <summary>
    /// Matches property elements such as "Path.Fill" for property Fill on a Path.
    /// </summary>
    private static XElement? Child(XElement e, string property) =>
        e.Elements().FirstOrDefault(c => c.Name.LocalName == e.Name.LocalName + "." + property);

    /// <summary>
    /// Invariant culture keeps "1.5" readable in every locale; an absent attribute gives the
    /// fallback.
    /// </summary>
    private static float Num(XElement e, string name, float fallback = 0) =>
        (string?)e.Attribute(name) is { } s ? float.Parse(s, CultureInfo.InvariantCulture) : fallback;

    /// <summary>
    /// "1,0,0,1,10,20" and "1 0 0 1 10 20" both give six values.
    /// </summary>
    private static float[] Numbers(string s) =>
        s.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();

    public void Dispose() => _zip.Dispose();
}
