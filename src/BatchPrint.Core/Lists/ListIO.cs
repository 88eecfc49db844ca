/*
 * Reads a saved document list. A .bplist (or .json) file is a ListFile in JSON; a .txt file names
 * one path a line; a .csv file names the path in its first column, and a first row that names no
 * file is taken as a header. Relative paths resolve against the list's own folder, folders are
 * scanned, and paths that are missing or not printable are reported instead of listed.
 */
using System.Text.Json;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Lists;

public static class ListIO
{
    public static ImportResult Load(string path)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full)) throw new FormatException(L.T("文件不存在：") + full);
        string baseDir = Path.GetDirectoryName(full)!;
        List<DocumentItem> read;
        switch (Path.GetExtension(full).ToLowerInvariant())
        {
            case ".bplist" or ".json":
                try { read = JsonSerializer.Deserialize<ListFile>(File.ReadAllText(full), Json.Options)?.Items ?? []; }
                catch (JsonException e) { throw new FormatException(L.F("列表文件无效：{0}", e.Message)); }
                break;
            case ".csv":
                var rows = File.ReadAllLines(full).Where(l => l.Trim().Length > 0).Select(FirstCsvField).ToList();
                if (rows.Count > 0 && !File.Exists(Resolve(baseDir, rows[0])) && !Directory.Exists(Resolve(baseDir, rows[0]))
                    && !Path.HasExtension(rows[0])) rows.RemoveAt(0);
                read = rows.Select(p => new DocumentItem { Path = p }).ToList();
                break;
            default:
                read = File.ReadAllLines(full).Select(l => l.Trim().Trim('"')).Where(l => l.Length > 0)
                    .Select(p => new DocumentItem { Path = p }).ToList();
                break;
        }

        var items = new List<DocumentItem>();
        var missing = new List<string>();
        int unsupported = 0;
        foreach (var it in read)
        {
            it.Path = Resolve(baseDir, it.Path);
            if (Directory.Exists(it.Path))
                items.AddRange(FolderScanner.Scan(it.Path).Select(f => new DocumentItem { Path = f, Overrides = it.Overrides?.Clone() }));
            else if (!File.Exists(it.Path)) missing.Add(it.Path);
            else if (!FormatRegistry.IsSupported(it.Path)) unsupported++;
            else items.Add(it);
        }
        return new ImportResult(items, missing, unsupported);
    }

    static string Resolve(string baseDir, string p) => Path.GetFullPath(Path.Combine(baseDir, p));

    /// <summary>CSV 第一列，支持引号和引号内的逗号、双引号。</summary>
    static string FirstCsvField(string line)
    {
        line = line.Trim();
        if (!line.StartsWith('"')) { int c = line.IndexOf(','); return (c < 0 ? line : line[..c]).Trim(); }
        var sb = new System.Text.StringBuilder();
        for (int i = 1; i < line.Length; i++)
        {
            if (line[i] != '"') sb.Append(line[i]);
            else if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
            else break;
        }
        return sb.ToString();
    }
}
