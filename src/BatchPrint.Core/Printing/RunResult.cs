/*
 * Collects the outcome of one print run as run-level fields plus one ItemResult per document. The
 * success, failure and cancel counts are recomputed from item statuses on every read, and ExitCode
 * is derived from those counts and FatalError.
 */
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Printing;

public sealed class RunResult
{
    public DateTime Started { get; init; }
    public TimeSpan Elapsed { get; set; }
    public string Printer { get; init; } = "";
    public bool Cancelled { get; set; }
    public string? FatalError { get; set; }

    public List<ItemResult> Items { get; init; } = new();
    /// <summary>
    /// Get-only, so the list is filled by adding to it and is never replaced.
    /// </summary>
    public List<string> Outputs { get; } = new();

    /// <summary>
    /// Items that are Processing or in any other state fall into none of the three counts.
    /// </summary>
    public int Succeeded => Items.Count(i => i.Status == ItemStatus.Succeeded);
    public int Failed => Items.Count(i => i.Status == ItemStatus.Failed);
    /// <summary>
    /// Feeds ExitCode, where FatalError wins over everything: 5 succeeded and 1 cancelled gives 1,
    /// but any FatalError gives 2.
    /// </summary>
    public int CancelledCount => Items.Count(i => i.Status == ItemStatus.Cancelled);

    /// <summary>命令行退出码：0 成功 / 1 有失败或取消项 / 2 致命错误。</summary>
    public int ExitCode => FatalError != null ? 2 : (Failed > 0 || CancelledCount > 0) ? 1 : 0;
}

public sealed class ItemResult
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string TypeName { get; init; } = "";
    public ItemStatus Status { get; set; }
    public int SourcePages { get; set; }
    public int PrintedSides { get; set; }
    public List<string> Outputs { get; } = new();
    public string? Error { get; set; }
    public TimeSpan Elapsed { get; set; }

    /// <summary>
    /// Any status outside the four named ones shows the waiting text.
    /// </summary>
    public string StatusText => Status switch
    {
        ItemStatus.Succeeded => L.T("成功"),
        ItemStatus.Failed => L.T("失败"),
        ItemStatus.Cancelled => L.T("已取消"),
        ItemStatus.Processing => L.T("处理中"),
        _ => L.T("等待")
    };
}
