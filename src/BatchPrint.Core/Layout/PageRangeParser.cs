/*
 * Reads page ranges such as "1-3,5,last": comma-separated numbers, "last", and ranges between two
 * of them (a range may run backwards, "5-3"). Pages are 1-based in the text and 0-based in the
 * result; pages past the end of the document are left out.
 */
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Layout;

public static class PageRangeParser
{
    /// <summary>null = 有效；否则返回错误说明。空串表示全部页面，也有效。</summary>
    public static string? Validate(string? text)
    {
        try { Parse(text, int.MaxValue); return null; }
        catch (FormatException e) { return e.Message; }
    }

    /// <summary>按书写顺序返回页序号（从 0 开始）。</summary>
    public static List<int> Parse(string? text, int pageCount)
    {
        var pages = new List<int>();
        if (string.IsNullOrWhiteSpace(text))
        {
            for (int i = 0; i < pageCount; i++) pages.Add(i);
            return pages;
        }
        foreach (string part in text.Split(',', StringSplitOptions.TrimEntries))
        {
            string[] ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (part.Length == 0 || ends.Length > 2)
                throw new FormatException(L.F("页码范围无效：{0}", part));
            int a = Page(ends[0], pageCount, part), b = ends.Length == 2 ? Page(ends[1], pageCount, part) : a;
            for (int p = a; ; p += Math.Sign(b - a))
            {
                if (p < pageCount) pages.Add(p);
                if (p == b) break;
            }
        }
        return pages;
    }

    static int Page(string s, int pageCount, string part)
    {
        if (s.Equals("last", StringComparison.OrdinalIgnoreCase)) return pageCount == int.MaxValue ? 0 : pageCount - 1;
        if (int.TryParse(s, out int n) && n >= 1) return n - 1;
        throw new FormatException(L.F("页码范围无效：{0}", part));
    }
}
