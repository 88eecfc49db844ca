/*
 * Declares the enumerations behind the print settings, plus the paper-source name constants. When
 * --set assigns one of these through CommandLine.Apply, the value is matched to a member by name
 * ignoring case. Renaming a member therefore breaks scripts and settings that use the old name.
 */
namespace BatchPrint.Core.Model;

public enum ColorMode { AsPrinter, Color, Grayscale }
public enum DuplexMode { AsPrinter, Simplex, LongEdge, ShortEdge }
public enum Collation { ByDocument, ByPage, AsPrinter }
public enum OrientationMode { AsDocument, Portrait, Landscape }
public enum PaperSizeKind { AsDocument, A3, A4, A5, B5, Letter, Legal }
public enum ScaleMode { Fit, Shrink, Fill, ActualSize }
public enum PageAlign { Center, TopLeft }
public enum WatermarkPosition { Center, TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

/// <summary>封面模板。</summary>
public enum CoverTemplate { FileNameWithMark, FileName, FileNameNoExt, FolderName, FolderPath, Blank, Details }
public enum PostAction { None, Delete, Move, Copy }

/// <summary>
/// 纸盒名常量。
/// </summary>
public static class PaperSources
{
    /// <summary>空串，表示使用打印机默认纸盒。</summary>
    public const string PrinterDefault = "";

    /// <summary>哨兵，表示自动选择纸盒。</summary>
    public const string Auto = "@auto";
}
