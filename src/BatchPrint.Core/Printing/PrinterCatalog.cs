/*
 * Lists installed printers and classifies each one from the port and driver values stored under
 * the machine's printer registry key. Describe is the single registry reader, and IsFileOutput,
 * IsVirtual and OutputExtension each call it again, so every check reads fresh values. IsVirtual
 * builds on IsFileOutput. Validate checks name, existence and an optional virtual-only guard in
 * that order, returning a localized message on the first failure or null when the printer is
 * usable.
 */
using System.Drawing.Printing;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;
using Microsoft.Win32;

namespace BatchPrint.Core.Printing;

public static class PrinterCatalog
{
    public static List<string> List() => PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    public static string? Default()
    {
        try
        {
            var p = new PrinterSettings().PrinterName;
            // An empty name or any exception from the settings lookup both give null, so callers
            // treat "no default" the same either way.
            return string.IsNullOrEmpty(p) ? null : p;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Enumerates the installed printers again on every call, and the match ignores case.
    /// </summary>
    public static bool Exists(string name) => List().Contains(name, StringComparer.OrdinalIgnoreCase);

    public static (string Port, string Driver) Describe(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Control\Print\Printers\{name}");
        // A missing key or a non-string value becomes an empty string, so an unknown printer
        // counts as physical and gets ".prn" unless its name contains PDF.
        return (key?.GetValue("Port") as string ?? "", key?.GetValue("Printer Driver") as string ?? "");
    }

    public static bool IsFileOutput(string name)
    {
        // PORTPROMPT 也是“打印到文件”的打印机：系统打印对话框会弹出要求输入输出文件名
        var port = Describe(name).Port;
        return port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase)
            || port.Equals("FILE:", StringComparison.OrdinalIgnoreCase)
            || port.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            || port.EndsWith(".xps", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsVirtual(string name)
    {
        if (IsFileOutput(name))
            return true;
        var (port, driver) = Describe(name);
        var d = driver.ToLowerInvariant();
        // The driver is lowercased so the substring tests ignore case, and any port starting with
        // "nul" also counts as virtual.
        return d.Contains("pdf") || d.Contains("xps") || d.Contains("onenote")
            || d.Contains("virtual") || port.StartsWith("nul", StringComparison.OrdinalIgnoreCase);
    }

    public static string OutputExtension(string name)
    {
        var driver = Describe(name).Driver;
        // XPS is tested before PDF, so a driver such as "XPS v4" gives ".oxps" even if PDF also
        // appears.
        if (driver.Contains("XPS", StringComparison.OrdinalIgnoreCase))
            return driver.Contains("v4", StringComparison.OrdinalIgnoreCase) ? ".oxps" : ".xps";
        // Only this PDF test falls back on the printer name when the driver does not match.
        if (driver.Contains("PDF", StringComparison.OrdinalIgnoreCase) || name.Contains("PDF", StringComparison.OrdinalIgnoreCase))
            return ".pdf";
        return ".prn";
    }

    /// <summary>打印机实际可用的纸盘。</summary>
    public static List<string> PaperSources(string name)
    {
        try
        {
            var ps = new PrinterSettings { PrinterName = name };
            // Blank and duplicate tray names are dropped, and any failure gives an empty list
            // instead of an exception.
            return ps.PaperSources.Cast<PaperSource>()
                .Select(s => s.SourceName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    public static string? Validate(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return L.T("未选择打印机");
        if (!Exists(name))
            return L.F("打印机不存在：{0}", name);
        // 测试根本不能碰实体纸盒：环境变量打开后拒绝任何非虚拟打印机作为目标
        if (Environment.GetEnvironmentVariable("BATCHPRINT_TEST_PRINTER_GUARD") == "1" && !IsVirtual(name))
            return L.F("测试模式下禁止使用实体打印机：{0}", name);
        return null;
    }
}
