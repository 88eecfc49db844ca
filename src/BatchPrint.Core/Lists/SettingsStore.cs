/*
 * Saves and loads print settings as .bpsettings files (JSON through the shared Json options).
 * Loading normalises the values; a file that cannot be read is reported as a FormatException.
 */
using System.Text.Json;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Lists;

public static class SettingsStore
{
    public static string Filter => L.T("打印设置 (*.bpsettings)|*.bpsettings");

    public static PrintSettings Load(string path)
    {
        try
        {
            var s = JsonSerializer.Deserialize<PrintSettings>(File.ReadAllText(path), Json.Options)
                    ?? throw new FormatException(L.F("设置文件无效：{0}", path));
            s.Normalize();
            return s;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new FormatException(L.F("设置文件无效：{0}", e.Message), e);
        }
    }

    public static void Save(string path, PrintSettings s) =>
        File.WriteAllText(path, JsonSerializer.Serialize(s, Json.Options));
}
