/*
 * Turns an archive item into one item per printable file inside it. ZIP is read by .NET itself;
 * 7Z and RAR are extracted with 7-Zip. Files are extracted to a temporary folder and listed as
 * "archive › member", with ArchiveSource and ArchiveMember set and the archive's overrides copied.
 * An archive that cannot be expanded stays a single item, so the run reports it as failed.
 */
using System.Diagnostics;
using System.IO.Compression;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;
using BatchPrint.Core.Printing;

namespace BatchPrint.Core.Lists;

public static class ArchiveExpander
{
    public static IEnumerable<DocumentItem> ExpandItem(DocumentItem item)
    {
        if (FormatRegistry.Get(item.Path)?.Kind != FormatKind.Archive) return [item];
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrint", "archives", Guid.NewGuid().ToString("N"));
        try
        {
            Extract(item.Path, dir);
        }
        catch (Exception e)
        {
            Log.Write($"无法展开压缩包：{item.Path} —— {e.Message}");
            return [item];
        }
        return FolderScanner.Scan(dir).SelectMany(f =>
        {
            string member = Path.GetRelativePath(dir, f);
            return ExpandItem(new DocumentItem
            {
                Path = f,
                DisplayName = item.Name + " › " + member,
                ArchiveSource = item.ArchiveSource ?? item.Path,
                ArchiveMember = item.ArchiveMember is null ? member : Path.Combine(item.ArchiveMember, member),
                Overrides = item.Overrides?.Clone(),
            });
        }).ToList();
    }

    static void Extract(string archive, string dir)
    {
        Directory.CreateDirectory(dir);
        if (Path.GetExtension(archive).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(archive, dir);
            return;
        }
        string sevenZip = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "7-Zip", "7z.exe"))
            .FirstOrDefault(File.Exists) ?? "7z";
        var psi = new ProcessStartInfo(sevenZip) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "x", "-y", "-o" + dir, archive }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new PrintException(L.T("需要 7-Zip 才能展开 7Z/RAR 压缩包"));
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new PrintException(L.F("7-Zip 展开失败（返回码 {0}）", p.ExitCode));
    }
}
