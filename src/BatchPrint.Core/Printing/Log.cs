/*
 * Appends one timestamped line per call to a file named by the current date under a logs folder in
 * the app data directory, and swallows every failure.
 */
namespace BatchPrint.Core.Printing;

/// <summary>
/// 追加式文本日志。每天一个文件、极小的实现，是为了现场有问题时能看到——批处理
/// 机器上经常没有调试器。写日志绝不能影响打印本身，所以整体吞异常。
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string line)
    {
        try
        {
            string dir = Path.Combine(Formats.AppPaths.DataDir, "logs");
            Directory.CreateDirectory(dir);
            // Only the append is serialized. Directory creation runs outside the lock, and
            // CreateDirectory accepts a folder that already exists.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { /* 日志失败不能拦住打印 */ }
    }
}
