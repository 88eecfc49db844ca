/*
 * Maps file extensions to the document kinds of FormatKind and opens a file as an IPageSource. PDF
 * opens directly; Word, Excel and PowerPoint go through OfficeConverter and web pages through
 * Microsoft Edge to a temporary PDF, which PdfPageSource reads whole before the file is deleted.
 * Images, plain text and XPS have page sources of their own. Archives are expanded before they are
 * opened (see ArchiveExpander).
 */
using System.Diagnostics;
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Formats;

/// <summary>一种文档格式：类型名、列表里的徽标文字和颜色、扩展名。</summary>
public sealed record FormatInfo(FormatKind Kind, string TypeName, string Badge, string BadgeColor, string[] Extensions);

/// <summary>
/// Every lookup (Get, IsSupported, ExtensionsOf) reads the single All table.
/// </summary>
public static class FormatRegistry
{
    /// <summary>
    /// Each kind appears once and each extension belongs to one kind. TypeName here is the key
    /// passed to L.T, not the text that is shown.
    /// </summary>
    static readonly FormatInfo[] All =
    [
        new(FormatKind.Pdf, "PDF", "PDF", "#D32F2F", [".pdf"]),
        new(FormatKind.Image, "图像", "IMG", "#7B1FA2", [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"]),
        new(FormatKind.Text, "文本", "TXT", "#546E7A", [".txt", ".log"]),
        new(FormatKind.Word, "Word", "W", "#1E5AA8", [".doc", ".docx", ".rtf"]),
        new(FormatKind.Excel, "Excel", "X", "#1D7044", [".xls", ".xlsx", ".xlsm"]),
        new(FormatKind.PowerPoint, "PowerPoint", "P", "#C43E1C", [".ppt", ".pptx"]),
        new(FormatKind.Html, "网页", "WEB", "#0078D4", [".htm", ".html", ".mht", ".mhtml"]),
        new(FormatKind.Xps, "XPS", "XPS", "#00838F", [".xps", ".oxps"]),
        new(FormatKind.Archive, "压缩包", "ZIP", "#8D6E63", [".zip", ".7z", ".rar"]),
    ];

    /// <summary>按扩展名查格式；类型名按当前语言给出。不认识的返回 null。</summary>
    public static FormatInfo? Get(string path)
    {
        // GetExtension keeps the dot and the case, so "Report.PDF" gives ".PDF", which matches
        // ".pdf" here. A path with no extension gives "", which matches nothing.
        string ext = Path.GetExtension(path);
        var f = All.FirstOrDefault(f => f.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase));
        // A copy made with `with` carries the translated name, so the table keeps its keys and a
        // language change takes effect on the next call.
        return f is null ? null : f with { TypeName = L.T(f.TypeName) };
    }

    public static bool IsSupported(string path) => Get(path) is not null;

    /// <summary>
    /// Returns an empty list for a kind that has no entry in the table.
    /// </summary>
    public static IReadOnlyList<string> ExtensionsOf(FormatKind kind) =>
        All.FirstOrDefault(f => f.Kind == kind)?.Extensions ?? [];

    public static IPageSource Open(string path, string? password, CancellationToken ct = default)
    {
        // Existence is checked before the extension, so a missing file with an unknown extension
        // is reported as missing.
        if (!File.Exists(path)) throw new PrintException(L.T("文件不存在：") + path);
        var kind = Get(path)?.Kind ?? throw new PrintException(L.T("不支持的文件：") + path);
        switch (kind)
        {
            case FormatKind.Pdf: return new PdfPageSource(path, password);
            case FormatKind.Image: return new ImagePageSource(path);
            case FormatKind.Text: return new TextPageSource(path);
            // The password goes to the converter; the temporary PDF it produces is then opened
            // without one.
            case FormatKind.Word or FormatKind.Excel or FormatKind.PowerPoint:
                return ViaTempPdf(tmp => OfficeConverter.Convert(path, kind, password, tmp, ct));
            case FormatKind.Html: return ViaTempPdf(tmp => EdgeToPdf(path, tmp, ct));
            case FormatKind.Xps: return new XpsPageSource(path);
            // Reached for Archive, the only kind without a case above.
            default: throw new PrintException(L.T("压缩包需要先展开：") + path);
        }
    }

    /// <summary>转换成临时 PDF 再读入；PdfPageSource 构造时整份读进内存，临时文件随即删除。</summary>
    static IPageSource ViaTempPdf(Action<string> convert)
    {
        // A new Guid in each name keeps concurrent conversions from writing to the same temporary
        // file.
        string tmp = Path.Combine(Path.GetTempPath(), "BatchPrint-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            convert(tmp);
            return new PdfPageSource(tmp, null);
        }
        finally
        {
            // Deletion runs even when the conversion throws, and a failed delete is ignored. The
            // file may not exist at all if the converter never wrote it.
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>用 Microsoft Edge 无头模式把网页打印成 PDF。</summary>
    static void EdgeToPdf(string path, string outPdf, CancellationToken ct)
    {
        // Looks in the 32-bit Program Files folder first, then in Program Files.
        string? edge = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "Microsoft", "Edge", "Application", "msedge.exe"))
            .FirstOrDefault(File.Exists)
            ?? throw new PrintException(L.T("未检测到 Microsoft Edge，无法打印网页"));
        var psi = new ProcessStartInfo(edge) { UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList quotes each argument separately. The page is passed as a file URI built
        // from the full path.
        foreach (var a in new[] { "--headless", "--disable-gpu", "--no-pdf-header-footer",
                     "--print-to-pdf=" + outPdf, new Uri(Path.GetFullPath(path)).AbsoluteUri })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var sw = Stopwatch.StartNew();
        // Polls every 200 ms so that cancellation and the timeout, which it shares with
        // OfficeConverter, are noticed while Edge runs.
        while (!p.WaitForExit(200))
        {
            if (ct.IsCancellationRequested || sw.Elapsed > OfficeConverter.Timeout)
            {
                try { p.Kill(true); } catch { }
                // On cancellation this throws OperationCanceledException; the timeout message is
                // reached only when the time limit ran out.
                ct.ThrowIfCancellationRequested();
                throw new PrintException(L.F("{0} 转换超时（{1:0} 秒）", "Microsoft Edge", OfficeConverter.Timeout.TotalSeconds));
            }
        }
        // Success is judged by the PDF existing; the exit code appears only in the error message.
        if (!File.Exists(outPdf)) throw new PrintException(L.F("{0} 转换失败：{1}", "Microsoft Edge", p.ExitCode));
    }
}
