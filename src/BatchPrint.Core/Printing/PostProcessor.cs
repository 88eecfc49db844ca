/*
 * After a run, deletes, moves or copies each successfully printed source file as PostAction says;
 * Move and Copy go into PostFolder. Files taken out of an archive are temporary and left alone.
 * A failure is logged and noted on the item; it does not change the item's status.
 */
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Printing;

public static class PostProcessor
{
    public static void Apply(IReadOnlyList<DocumentItem> items, RunResult result, PrintSettings global)
    {
        if (global.PostAction == PostAction.None) return;
        for (int i = 0; i < items.Count && i < result.Items.Count; i++)
        {
            var it = items[i];
            if (result.Items[i].Status != ItemStatus.Succeeded || it.ArchiveSource is not null || !File.Exists(it.Path)) continue;
            try
            {
                if (global.PostAction == PostAction.Delete)
                {
                    File.Delete(it.Path);
                    continue;
                }
                if (string.IsNullOrWhiteSpace(global.PostFolder)) throw new IOException(L.T("未设置目标文件夹"));
                Directory.CreateDirectory(global.PostFolder);
                string target = Path.Combine(global.PostFolder, Path.GetFileName(it.Path));
                if (global.PostAction == PostAction.Move) File.Move(it.Path, target, true);
                else File.Copy(it.Path, target, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                result.Items[i].Error = L.T("打印后处理失败：") + e.Message;
                Log.Write($"打印后处理失败：{it.Path} —— {e.Message}");
            }
        }
    }
}
