/*
 * Holds the global print configuration and the sparse per-file exceptions layered over it.
 * ItemOverrides.ApplyTo clones the global settings, copies in every override field that has a
 * value, then runs Normalize so the merged result is pulled back into valid ranges. Clone copies
 * fields shallowly except the watermark, which gets its own copy so a derived settings object can
 * change it without touching the global one.
 */
using System.Text.Json.Serialization;

namespace BatchPrint.Core.Model;

/// <summary>
/// 全局打印配置。按文件的例外在 <see cref="ItemOverrides"/>。
/// </summary>
public sealed class PrintSettings
{
    public int Version { get; set; } = 2;

    public int Copies { get; set; } = 1;
    /// <summary>列表整体打印几轮（区别于 <see cref="Copies"/>——那个是同一份文档自己多印几份）。</summary>
    public int ListRepeat { get; set; } = 1;
    public bool Reverse { get; set; }
    public Collation Collation { get; set; } = Collation.ByDocument;
    /// <summary>整个列表合成一个打印作业。</summary>
    public bool SingleJob { get; set; }
    public string JobNameTemplate { get; set; } = "{FileName}";

    /// <summary>纸盘，"" = 打印机默认。</summary>
    public string PaperSource { get; set; } = "";
    public PaperSizeKind PaperSize { get; set; } = PaperSizeKind.AsDocument;
    public ScaleMode Scale { get; set; } = ScaleMode.Shrink;
    /// <summary>对齐。</summary>
    public PageAlign Align { get; set; } = PageAlign.Center;
    public bool AutoRotate { get; set; } = true;

    public ColorMode ColorMode { get; set; } = ColorMode.Color;
    public OrientationMode Orientation { get; set; } = OrientationMode.AsDocument;
    public DuplexMode Duplex { get; set; } = DuplexMode.Simplex;

    /// <summary>1 / 2 / 4 / 6 / 9 / 16。</summary>
    public int PagesPerSheet { get; set; } = 1;
    /// <summary>N 合 1 的格子画边框。</summary>
    public bool NUpBorder { get; set; }
    /// <summary>先自上而下再自左而右。</summary>
    public bool NUpColumnFirst { get; set; }
    public double NUpGapMm { get; set; } = 4;
    /// <summary>"" = 全部。"1-5,8,10" 这种。</summary>
    public string PageRange { get; set; } = "";

    /// <summary>点阵走的分辨率。</summary>
    public int Dpi { get; set; } = 300;

    public bool IncludeSubfolders { get; set; } = true;
    /// <summary>同一路径出现两回，真要都印就开这个。</summary>
    public bool AllowDuplicates { get; set; }

    /// <summary>
    /// The initializer reads DefaultOutputFolder when the object is constructed, so the folder name
    /// is in whichever language is active at that moment.
    /// </summary>
    public string OutputFolder { get; set; } = DefaultOutputFolder;
    public CoverTemplate CoverTemplate { get; set; } = CoverTemplate.FileNameWithMark;
    public bool CoverPage { get; set; }
    public bool ReportPage { get; set; }
    public string OutputNameTemplate { get; set; } = "{Index:000}_{FileNameNoExt}";

    public WatermarkSettings Watermark { get; set; } = new();

    /// <summary>印完把成功的那项从列表去掉。默认不打开。</summary>
    public bool RemoveSuccessfulDefault { get; set; }
    public PostAction PostAction { get; set; } = PostAction.None;
    public string PostFolder { get; set; } = "";

    /// <summary>
    /// Recomputed on every read from the Documents folder and the translated folder name.
    /// </summary>
    [JsonIgnore]
    public static string DefaultOutputFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Localization.L.T("批印通输出"));

    public PrintSettings Clone()
    {
        // MemberwiseClone copies every field shallowly; strings and enums need no copy, so only
        // the watermark reference is replaced with its own copy.
        var c = (PrintSettings)MemberwiseClone();
        c.Watermark = Watermark.Clone();
        return c;
    }

    /// <summary>把数值掰回有效范围。JSON 手改过是常态。</summary>
    public void Normalize()
    {
        // Example: Copies 0 becomes 1, and 5000 becomes 999.
        Copies = Math.Clamp(Copies, 1, 999);
        ListRepeat = Math.Clamp(ListRepeat, 1, 99);
        // Any count outside the allowed set, such as 3 or 0, falls back to 1, not to the nearest
        // allowed value.
        if (Array.IndexOf([1, 2, 4, 6, 9, 16], PagesPerSheet) < 0)
            PagesPerSheet = 1;
        Dpi = Math.Clamp(Dpi, 72, 1200);
        NUpGapMm = Math.Clamp(NUpGapMm, 0, 50);
        // An explicit null read from JSON becomes empty, which means all pages or the printer
        // default.
        PageRange ??= "";
        PaperSource ??= "";
        // Blank or whitespace templates return to their defaults; any nonblank template is kept as
        // written, without checking its placeholders.
        JobNameTemplate = string.IsNullOrWhiteSpace(JobNameTemplate) ? "{FileName}" : JobNameTemplate;
        OutputNameTemplate = string.IsNullOrWhiteSpace(OutputNameTemplate)
            ? "{Index:000}_{FileNameNoExt}" : OutputNameTemplate;
        // Watermark must be non-null before its fields are clamped below. Example: Opacity 150
        // becomes 100, and Angle -120 becomes -90.
        Watermark ??= new();
        Watermark.Opacity = Math.Clamp(Watermark.Opacity, 0, 100);
        Watermark.FontSize = Math.Clamp(Watermark.FontSize, 4, 400);
        Watermark.Angle = Math.Clamp(Watermark.Angle, -90, 90);
    }
}

/// <summary>
/// 单个文件相对全局默认的例外。只存"不一样的那几项"，其余自动取默认。
/// </summary>
public sealed class ItemOverrides
{
    public int? Copies { get; set; }
    public DuplexMode? Duplex { get; set; }
    public OrientationMode? Orientation { get; set; }
    public string? PageRange { get; set; }
    public string? PaperSource { get; set; }
    public PaperSizeKind? PaperSize { get; set; }
    public ScaleMode? Scale { get; set; }
    public ColorMode? ColorMode { get; set; }
    public int? PagesPerSheet { get; set; }
    public string? Password { get; set; }

    /// <summary>
    /// True only when every field is null. JsonIgnore keeps this computed value out of saved files.
    /// </summary>
    [JsonIgnore] public bool IsEmpty =>
        Copies is null && Duplex is null && Orientation is null && PageRange is null
        && PaperSource is null && PaperSize is null && Scale is null
        && ColorMode is null && PagesPerSheet is null && Password is null;

    /// <summary>
    /// A shallow copy is enough because every field is a nullable value or a string.
    /// </summary>
    public ItemOverrides Clone() => (ItemOverrides)MemberwiseClone();

    /// <summary>
    /// Password is the one override not copied onto the result, because PrintSettings has no such
    /// field; it only makes IsEmpty false.
    /// </summary>
    public PrintSettings ApplyTo(PrintSettings global)
    {
        // Works on a clone, so a per-file override never changes the global object.
        var s = global.Clone();
        if (Copies is { } c) s.Copies = c;
        if (Duplex is { } d) s.Duplex = d;
        if (Orientation is { } o) s.Orientation = o;
        if (PageRange is { } r) s.PageRange = r;
        if (PaperSource is { } ps) s.PaperSource = ps;
        if (PaperSize is { } ps2) s.PaperSize = ps2;
        if (Scale is { } sc) s.Scale = sc;
        if (ColorMode is { } cm) s.ColorMode = cm;
        if (PagesPerSheet is { } pps) s.PagesPerSheet = pps;
        // Runs after the merge. An override such as Copies 0 or PagesPerSheet 5 therefore ends up
        // as 1 in the effective settings, while the stored override keeps its raw value.
        s.Normalize();
        return s;
    }
}
