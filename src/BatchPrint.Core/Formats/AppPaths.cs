/*
 * Where the program keeps its own files for the current user.
 */
namespace BatchPrint.Core.Formats;

public static class AppPaths
{
    /// <summary>当前用户的数据目录（日志、许可证、窗口设置）。</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchPrint");
}
