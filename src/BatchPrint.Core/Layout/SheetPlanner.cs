/*
 * Plans what goes on each sheet of paper. Order gives the print order as (pass, document) pairs:
 * every pass of ListRepeat walks the documents forward, or backward when Reverse is set. A
 * document's plan holds its cover (when CoverPage is on), then its selected pages grouped
 * PagesPerSheet to a sheet. With two-sided printing a blank back follows the cover and ends an
 * odd sheet count, so the next document or copy starts on a new sheet. Copies go to the driver;
 * ByPage asks it for uncollated copies.
 */
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Layout;

/// <summary>一张纸上放的一页：文档序号 + 页序号（从 0 开始）。</summary>
public sealed record PlacedPage(int Doc, int Page);

public sealed class Sheet
{
    public SheetKind Kind { get; init; }
    public int Doc { get; init; } = -1;
    public List<PlacedPage> Pages { get; init; } = [];
    public int PagesPerSheet { get; init; } = 1;
}

public sealed class PlanInput
{
    public int Doc { get; init; }
    public int PageCount { get; init; }
    public PrintSettings Settings { get; init; } = new();
}

public sealed class DocPlan
{
    /// <summary>一份的所有面（含封面和双面补的空白面）。</summary>
    public List<Sheet> Sheets { get; } = [];
    /// <summary>印出内容的面数，乘过份数。</summary>
    public int Sides { get; set; }
    public int DriverCopies { get; set; } = 1;
    public bool DriverCollate { get; set; }
}

public static class SheetPlanner
{
    public static IEnumerable<(int Rep, int Doc)> Order(int count, PrintSettings s)
    {
        for (int rep = 0; rep < Math.Max(1, s.ListRepeat); rep++)
            for (int i = 0; i < count; i++)
                yield return (rep, s.Reverse ? count - 1 - i : i);
    }

    public static bool IsDuplex(PrintSettings s) => s.Duplex is DuplexMode.LongEdge or DuplexMode.ShortEdge;

    public static DocPlan PlanDocument(PlanInput input, PrintSettings global)
    {
        var s = input.Settings;
        bool duplex = IsDuplex(s);
        var plan = new DocPlan { DriverCopies = s.Copies, DriverCollate = s.Collation != Collation.ByPage };
        var pages = PageRangeParser.Parse(s.PageRange, input.PageCount);
        if (pages.Count == 0) throw new PrintException(L.T("页码范围内没有页面"));
        if (global.CoverPage)
        {
            plan.Sheets.Add(new Sheet { Kind = SheetKind.Cover, Doc = input.Doc });
            if (duplex) plan.Sheets.Add(new Sheet { Kind = SheetKind.Blank, Doc = input.Doc });
        }
        int n = s.PagesPerSheet;
        for (int i = 0; i < pages.Count; i += n)
            plan.Sheets.Add(new Sheet
            {
                Kind = SheetKind.Content,
                Doc = input.Doc,
                PagesPerSheet = n,
                Pages = pages.Skip(i).Take(n).Select(p => new PlacedPage(input.Doc, p)).ToList(),
            });
        if (duplex && plan.Sheets.Count % 2 == 1) plan.Sheets.Add(new Sheet { Kind = SheetKind.Blank, Doc = input.Doc });
        plan.Sides = plan.Sheets.Count(x => x.Kind != SheetKind.Blank) * s.Copies;
        return plan;
    }

    /// <summary>
    /// N 合 1 的网格：列数、行数，以及纸张是否横放（按纵向页面）。2 和 6 格横放。
    /// </summary>
    public static (int Cols, int Rows, bool Landscape) Grid(int n) => n switch
    {
        2 => (2, 1, true),
        4 => (2, 2, false),
        6 => (3, 2, true),
        9 => (3, 3, false),
        16 => (4, 4, false),
        _ => (1, 1, false),
    };
}
