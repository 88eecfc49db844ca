/*
 * Works out, before printing, how many sides and sheets of paper a list takes with the given
 * settings, from the same plans that PrintRunner prints. A page count of -1 marks a file that
 * could not be opened: its row carries an error and adds nothing. The report sheet, when asked
 * for, adds one sheet and one side.
 */
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Layout;

public sealed class EstimateRow
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public int SourcePages { get; init; }
    public int Sides { get; init; }
    public int Sheets { get; init; }
    public string? Error { get; init; }
}

public static class Estimator
{
    /// <summary>
    /// sheets：总用纸张数；mixed：纸张尺寸与全局设置不同的文档数（需要换纸）。
    /// </summary>
    public static List<EstimateRow> Estimate(IReadOnlyList<DocumentItem> items, IReadOnlyList<int> counts,
        PrintSettings settings, out int sheets, out int mixed)
    {
        var g = settings.Clone();
        g.Normalize();
        var rows = new List<EstimateRow>();
        sheets = 0;
        mixed = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (counts[i] < 0)
            {
                rows.Add(new EstimateRow { Name = it.Name, Path = it.Path, SourcePages = 0, Error = L.T("无法读取该文件") });
                continue;
            }
            var s = it.Effective(g);
            DocPlan plan;
            try { plan = SheetPlanner.PlanDocument(new PlanInput { Doc = i, PageCount = counts[i], Settings = s }, g); }
            catch (Exception e) when (e is PrintException or FormatException)
            {
                rows.Add(new EstimateRow { Name = it.Name, Path = it.Path, SourcePages = counts[i], Error = e.Message });
                continue;
            }
            int faces = plan.Sheets.Count;
            int paper = (SheetPlanner.IsDuplex(s) ? (faces + 1) / 2 : faces) * s.Copies * g.ListRepeat;
            rows.Add(new EstimateRow
            {
                Name = it.Name, Path = it.Path, SourcePages = counts[i],
                Sides = plan.Sides * g.ListRepeat, Sheets = paper,
            });
            sheets += paper;
            if (s.PaperSize != g.PaperSize) mixed++;
        }
        if (g.ReportPage) sheets++;
        return rows;
    }
}
