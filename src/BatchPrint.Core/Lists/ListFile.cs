/*
 * The saved list format is a versioned item list. An import result also reports the paths that
 * were not found and a count of skipped unsupported files.
 */
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Lists;

/// <summary>批印清单（.json）。</summary>
public sealed class ListFile
{
    public int Version { get; set; } = 2;
    public List<DocumentItem> Items { get; set; } = [];
}

/// <summary>
/// 打开一份列表的结果：条目 + 没找到的 + 打开过程中跳过的不支持格式份数。
/// 未支持格式不是失败，但要告诉用户。
/// </summary>
public sealed record ImportResult(List<DocumentItem> Items, List<string> Missing, int Unsupported);
