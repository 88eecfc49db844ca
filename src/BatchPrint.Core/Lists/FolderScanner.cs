/*
 * Collects the printable files of a folder in Explorer order (NaturalComparer on the path), with
 * or without subfolders, optionally only the given extensions.
 */
using BatchPrint.Core.Formats;

namespace BatchPrint.Core.Lists;

public static class FolderScanner
{
    /// <summary>extensions 为 null 表示所有支持的类型；否则只收这些扩展名（带点）。</summary>
    public static List<string> Scan(string folder, bool includeSubfolders = true, ICollection<string>? extensions = null) =>
        Directory.EnumerateFiles(folder, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(FormatRegistry.IsSupported)
            .Where(f => extensions is null || extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f, NaturalComparer.Instance)
            .ToList();
}
