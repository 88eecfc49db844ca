/*
 * Writes two UTF-8 CSV reports: a per-document run result and a page and paper estimate with a
 * totals row. Both build the whole text in memory with CRLF line ends before writing once.
 */
using System.Globalization;
using System.Text;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Printing;

namespace BatchPrint.Core.Reports;

/// <summary>处理结果报告 CSV。</summary>
public static class ReportCsv
{
    /// <summary>
    /// Quotes a text field and doubles inner quotes, so commas and line breaks stay in one cell.
    /// For example, a"b becomes "a""b", and null becomes "".
    /// </summary>
    static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    public static void Write(string path, RunResult r)
    {
        var sb = new StringBuilder(L.T("序号,文档,路径,类型,状态,原始页数,打印面数,耗时(秒),说明") + "\r\n");
        foreach (var it in r.Items)
            sb.Append($"{it.Index + 1},{Q(it.Name)},{Q(it.Path)},{Q(it.TypeName)},{it.StatusText},{it.SourcePages},{it.PrintedSides},{it.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)},{Q(it.Error)}\r\n");
        // UTF8Encoding(true) writes a byte order mark ahead of the text.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    public static void WriteEstimate(string path, IEnumerable<Layout.EstimateRow> rows, int sides, int sheets)
    {
        var sb = new StringBuilder(L.T("文档,路径,原始页数,预估打印面数,预估纸张数,说明") + "\r\n");
        foreach (var r in rows)
            sb.Append($"{Q(r.Name)},{Q(r.Path)},{r.SourcePages},{r.Sides},{r.Sheets},{Q(r.Error)}\r\n");
        // The totals row leaves the path and source-page columns empty and uses the caller's
        // totals, not sums of the rows.
        sb.Append($"{L.T("合计")},,,{sides},{sheets},\r\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}
