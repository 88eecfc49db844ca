/*
 * Represents one listed document with optional archive origin and per-file overrides. It produces
 * its effective settings by merging those overrides onto the global settings.
 */
using System.Text.Json.Serialization;

namespace BatchPrint.Core.Model;

/// <summary>列表里的一项文档。</summary>
public sealed class DocumentItem
{
    public string Path { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? ArchiveSource { get; set; }
    public string? ArchiveMember { get; set; }
    public ItemOverrides? Overrides { get; set; }

    [JsonIgnore]
    public string Name => DisplayName ?? System.IO.Path.GetFileName(Path);

    /// <summary>这一项实际生效的配置：有例外就叠上，没有就是规整过的全局副本。</summary>
    public PrintSettings Effective(PrintSettings global)
    {
        // Both branches return a normalized copy, so callers may change the result without
        // touching the global settings.
        if (Overrides is not null && !Overrides.IsEmpty)
            return Overrides.ApplyTo(global);
        return NormalizedClone(global);
    }

    static PrintSettings NormalizedClone(PrintSettings g)
    {
        var s = g.Clone();
        s.Normalize();
        return s;
    }

    /// <summary>
    /// Overrides gets its own copy, so editing the clone's exceptions leaves the original item
    /// unchanged.
    /// </summary>
    public DocumentItem Clone() => new()
    {
        Path = Path,
        DisplayName = DisplayName,
        ArchiveSource = ArchiveSource,
        ArchiveMember = ArchiveMember,
        Overrides = Overrides?.Clone(),
    };
}
