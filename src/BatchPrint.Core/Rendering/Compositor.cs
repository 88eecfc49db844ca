/*
 * Draws one sheet into the printable area given in hundredths of an inch. A content sheet splits
 * the area into the n-up grid (turned to match the sheet's orientation), renders each placed page
 * at the settings' DPI and fits it into its cell by the scale mode, turning it a quarter when
 * AutoRotate is on and the page and cell orientations differ; the watermark goes on top. Cover and
 * report sheets are plain text pages.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Rendering;

public static class Compositor
{
    /// <summary>报告页的一行。</summary>
    public sealed record ReportLine(string Name, string TypeName, string Status, int PrintedSides);

    public static void DrawContentSheet(Graphics g, RectangleF area, Sheet sheet, Func<int, IPageSource> source,
        PrintSettings s, Func<PlacedPage, MacroContext> context)
    {
        var (cols, rows, landscape) = SheetPlanner.Grid(sheet.PagesPerSheet);
        if (landscape != area.Width > area.Height) (cols, rows) = (rows, cols);
        float gap = sheet.PagesPerSheet > 1 ? (float)(s.NUpGapMm / 25.4 * 100) : 0;
        float cw = (area.Width - gap * (cols - 1)) / cols, ch = (area.Height - gap * (rows - 1)) / rows;
        for (int i = 0; i < sheet.Pages.Count; i++)
        {
            int c = s.NUpColumnFirst ? i / rows : i % cols, r = s.NUpColumnFirst ? i % rows : i / cols;
            var cell = new RectangleF(area.X + c * (cw + gap), area.Y + r * (ch + gap), cw, ch);
            var p = sheet.Pages[i];
            var src = source(p.Doc);
            var size = src.GetPageSize(p.Page);
            using var bmp = src.Render(p.Page, s.Dpi);
            bool turn = s.AutoRotate && size.Width != size.Height && (size.Width > size.Height) != (cw > ch);
            if (turn) size = new SizeF(size.Height, size.Width);
            // Page size in points becomes hundredths of an inch.
            float w = size.Width * 100f / 72f, h = size.Height * 100f / 72f;
            float k = s.Scale switch
            {
                ScaleMode.Fit => Math.Min(cw / w, ch / h),
                ScaleMode.Fill => Math.Max(cw / w, ch / h),
                ScaleMode.ActualSize => 1f,
                _ => Math.Min(1f, Math.Min(cw / w, ch / h)),
            };
            w *= k;
            h *= k;
            float x = s.Align == PageAlign.Center ? cell.X + (cw - w) / 2 : cell.X;
            float y = s.Align == PageAlign.Center ? cell.Y + (ch - h) / 2 : cell.Y;
            var state = g.Save();
            g.SetClip(cell);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // A turned page is drawn a quarter turn clockwise about the centre of its place.
            g.TranslateTransform(x + w / 2, y + h / 2);
            if (turn) g.RotateTransform(90);
            g.DrawImage(bmp, turn ? new RectangleF(-h / 2, -w / 2, h, w) : new RectangleF(-w / 2, -h / 2, w, h));
            g.Restore(state);
            if (s.NUpBorder && sheet.PagesPerSheet > 1)
            {
                using var pen = new Pen(Color.Gray, 1);
                g.DrawRectangle(pen, cell.X, cell.Y, cell.Width, cell.Height);
            }
        }
        if (s.Watermark.Enabled && sheet.Pages.Count > 0)
            DrawWatermark(g, area, s.Watermark, Macros.Expand(s.Watermark.Text, context(sheet.Pages[0])));
    }

    static void DrawWatermark(Graphics g, RectangleF area, WatermarkSettings w, string text)
    {
        Color color;
        try { color = ColorTranslator.FromHtml(w.Color); }
        catch { color = Color.Red; }
        using var brush = new SolidBrush(Color.FromArgb(w.Opacity * 255 / 100, color));
        using var font = PrintFont((float)w.FontSize, FontStyle.Bold);
        var ts = Measure(text, font);
        float m = area.Width / 20;
        float cx = w.Position switch
        {
            WatermarkPosition.TopLeft or WatermarkPosition.BottomLeft => area.Left + m + ts.Width / 2,
            WatermarkPosition.TopRight or WatermarkPosition.BottomRight => area.Right - m - ts.Width / 2,
            _ => area.Left + area.Width / 2,
        };
        float cy = w.Position switch
        {
            WatermarkPosition.TopLeft or WatermarkPosition.TopCenter or WatermarkPosition.TopRight => area.Top + m + ts.Height / 2,
            WatermarkPosition.BottomLeft or WatermarkPosition.BottomCenter or WatermarkPosition.BottomRight => area.Bottom - m - ts.Height / 2,
            _ => area.Top + area.Height / 2,
        };
        TurnedText(g, text, font, brush, new PointF(cx, cy), (float)w.Angle, ts);
    }

    /// <summary>Draws text of the given measured size centred on a point, turned by angle degrees.</summary>
    internal static void TurnedText(Graphics g, string s, Font font, Brush brush, PointF centre, float angle, SizeF size)
    {
        var state = g.Save();
        g.TranslateTransform(centre.X, centre.Y);
        g.RotateTransform(angle);
        Text(g, s, font, -size.Width / 2, -size.Height / 2, brush: brush);
        g.Restore(state);
    }

    /// <summary>Font sizes are in points; sheets are drawn in hundredths of an inch.</summary>
    static Font PrintFont(float points, FontStyle style = FontStyle.Regular) =>
        new(Loc.PrintFont, points * 100f / 72f, style, GraphicsUnit.World);

    public static void DrawCover(Graphics g, RectangleF area, CoverTemplate template, MacroContext mc, string typeName, int pages)
    {
        string? title = template switch
        {
            CoverTemplate.FileNameWithMark or CoverTemplate.FileName or CoverTemplate.Details => Macros.Expand("{FileName}", mc),
            CoverTemplate.FileNameNoExt => Macros.Expand("{FileNameNoExt}", mc),
            CoverTemplate.FolderName => Macros.Expand("{Folder}", mc),
            CoverTemplate.FolderPath => Macros.Expand("{FolderPath}", mc),
            _ => null,
        };
        if (title is null) return;
        using var font = PrintFont(28, FontStyle.Bold);
        using var small = PrintFont(12);
        var box = new RectangleF(area.X + area.Width / 10, area.Y + area.Height / 3, area.Width * 0.8f, area.Height / 3);
        var center = new StringFormat { Alignment = StringAlignment.Center };
        float below = Text(g, title, font, box.X, box.Y, box.Width, height: box.Height, format: center).Bottom;
        if (template == CoverTemplate.FileNameWithMark)
        {
            float y = below + 20;
            g.FillRectangle(Brushes.Black, box.X + box.Width / 4, y, box.Width / 2, 8);
        }
        else if (template == CoverTemplate.Details)
        {
            string details = string.Join("\n",
                L.T("类型：") + typeName,
                L.F("页数：{0}", pages),
                L.T("位置：") + Macros.Expand("{FolderPath}", mc),
                L.T("打印时间：") + Macros.Expand("{Date} {Time}", mc));
            float y = below + 30;
            Text(g, details, small, box.X, y, box.Width, height: area.Bottom - y, format: center);
        }
    }

    public static void DrawReport(Graphics g, RectangleF area, string printer, DateTime started, IReadOnlyList<ReportLine> lines)
    {
        using var title = PrintFont(18, FontStyle.Bold);
        using var font = PrintFont(9);
        float x = area.X + 50, y = area.Y + 50, right = area.Right - 50, lh = font.Size * 1.6f;
        Text(g, L.T("打印报告"), title, x, y);
        y += title.Size * 2;
        Text(g, L.F("打印机：{0}　　开始：{1:yyyy-MM-dd HH:mm:ss}", printer, started), font, x, y);
        y += lh * 2;
        float[] col = [x, x + (right - x) * 0.55f, x + (right - x) * 0.75f, x + (right - x) * 0.9f];
        string[] head = [L.T("文档"), L.T("类型"), L.T("状态"), L.T("打印页数")];
        for (int i = 0; i < head.Length; i++) Text(g, head[i], font, col[i], y);
        y += lh;
        g.DrawLine(Pens.Black, x, y, right, y);
        y += lh / 4;
        // One line a cell: long names are cut with an ellipsis.
        using var cell = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter };
        for (int n = 0; n < lines.Count; n++)
        {
            if (y + 2 * lh > area.Bottom - 50)
            {
                Text(g, L.F("…… 另有 {0} 个文档", lines.Count - n), font, x, y);
                break;
            }
            var l = lines[n];
            string[] cells = [l.Name, l.TypeName, l.Status, l.PrintedSides.ToString()];
            for (int i = 0; i < cells.Length; i++)
                Text(g, cells[i], font, col[i], y, (i + 1 < col.Length ? col[i + 1] : right) - col[i] - 6, format: cell);
            y += lh;
        }
    }

    /// <summary>The size of the text's outlines, in the font's units.</summary>
    internal static SizeF Measure(string s, Font font)
    {
        using var path = new GraphicsPath();
        path.AddString(s, font.FontFamily, (int)font.Style, font.Size, PointF.Empty, StringFormat.GenericDefault);
        return path.GetBounds().Size;
    }

    /// <summary>
    /// Draws text as outlines, with its top left corner at (x, y), or inside (and cut to) the box of
    /// the given width and height when one is given. Outlines go through the transform like lines and images
    /// do, so text stays in step with them on every printer. Returns the bounds of what was drawn.
    /// </summary>
    internal static RectangleF Text(Graphics g, string s, Font font, float x, float y, float width = 0, Brush? brush = null,
        float height = 0, StringFormat? format = null)
    {
        using var path = new GraphicsPath();
        var box = new RectangleF(x, y, width > 0 ? width : 1e6f, height > 0 ? height : font.Size * 1.6f);
        path.AddString(s, font.FontFamily, (int)font.Style, font.Size, box, format ?? StringFormat.GenericDefault);
        var state = g.Save();
        g.SetClip(box, CombineMode.Intersect);
        g.FillPath(brush ?? Brushes.Black, path);
        g.Restore(state);
        return path.GetBounds();
    }
}
