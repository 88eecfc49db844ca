/*
 * Expands {name} or {name:format} placeholders in header and footer templates from one document's
 * MacroContext, and turns text into usable file names. Page and Pages are settable, so a caller
 * can update them before each Expand while the other values stay fixed. Unknown names are kept as
 * written.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BatchPrint.Core.Rendering;

/// <summary>页眉页脚宏上下文（单文档级）。</summary>
public sealed class MacroContext
{
    public int Index { get; init; }
    public int Page { get; set; }
    public int Pages { get; set; }
    public string FilePath { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public int Rep { get; init; } = 1;
    public DateTime Now { get; init; } = DateTime.Now;
}

/// <summary>
/// 页眉/页脚宏展开（支持 {name:format}）：filename / filenamenoext / fileext /
/// folder / folderpath / page / pages / date / time / rep / index。
/// </summary>
public static class Macros
{
    /// <summary>
    /// The format part runs to the first closing brace, so a format cannot itself contain '}'.
    /// </summary>
    static readonly Regex Rx = new(@"\{(?<n>\w+)(?::(?<f>[^}]+))?\}", RegexOptions.Compiled);

    public static string Expand(string template, MacroContext c)
    {
        return Rx.Replace(template ?? "", m =>
        {
            string? f = m.Groups["f"].Success ? m.Groups["f"].Value : null;
            // Numbers use the invariant culture. For example, Page 3 with {page:000} gives 003,
            // and no format gives plain digits.
            static string N(int v, string? f) => v.ToString(f ?? "", CultureInfo.InvariantCulture);
            // With a DisplayName, the text after its last '›' is used, so "a.zip › b.pdf" gives
            // b.pdf. Fileext and folder still come from FilePath.
            string name = c.DisplayName.Length > 0
                ? Path.GetFileName(c.DisplayName.Split('›').Last().Trim())
                : Path.GetFileName(c.FilePath);
            return (m.Groups["n"].Value.ToLowerInvariant()) switch
            {
                "filename" => name,
                "filenamenoext" => Path.GetFileNameWithoutExtension(c.DisplayName.Length > 0
                    ? c.DisplayName.Split('›').Last().Trim() : c.FilePath),
                "fileext" => Path.GetExtension(c.FilePath),
                "folder" => Path.GetFileName(Path.GetDirectoryName(c.FilePath) ?? ""),
                "folderpath" => Path.GetDirectoryName(c.FilePath) ?? "",
                "index" => N(c.Index, f),
                "rep" => N(c.Rep, f),
                "page" => N(c.Page, f),
                "pages" => N(c.Pages, f),
                "date" => c.Now.ToString(f ?? "yyyy-MM-dd", CultureInfo.InvariantCulture),
                "time" => c.Now.ToString(f ?? "HH:mm:ss", CultureInfo.InvariantCulture),
                _ => m.Value,
            };
        });
    }

    public static string SafeFileName(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        // Trailing dots are removed only after surrounding spaces are trimmed.
        return s.Trim().TrimEnd('.');
    }
}
