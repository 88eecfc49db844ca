/*
 * Builds the About dialog entirely in code when it is constructed. It shows the assembly version,
 * the current licence description, a list of supported formats built from the format enum and
 * registry, and the helper software that some formats need. A bottom row opens the log folder,
 * opens the licence dialog or closes the window. All text is read once here and is not refreshed
 * while the window stays open.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BatchPrint.App.Controls;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Licensing;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Views;

/// <summary>「关于」窗。</summary>
public sealed class AboutWindow : DialogWindow
{
    public AboutWindow()
    {
        Title = L.T("关于 批印通");
        AutomationProperties.SetAutomationId(this, "AboutWindow");
        IconGlyph = "\uE946";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        // Produces one bullet line per enum value, in declaration order, followed by that kind's
        // registered extensions joined by spaces. The final switch arm labels every kind not named
        // above.
        var formats = string.Join("\n", Enum.GetValues<FormatKind>().Select(k =>
            $"• {(k switch { FormatKind.Pdf => "PDF", FormatKind.Image => L.T("图像"), FormatKind.Text => L.T("文本"), FormatKind.Word => "Word", FormatKind.Excel => "Excel", FormatKind.PowerPoint => "PowerPoint", FormatKind.Html => L.T("网页"), FormatKind.Xps => "XPS", _ => L.T("压缩包") })}{L.T("：")}{string.Join(" ", FormatRegistry.ExtensionsOf(k))}"));

        var openLogs = Ui.Secondary(L.T("打开日志文件夹"), (_, _) =>
        {
            var d = Path.Combine(AppPaths.DataDir, "logs");
            // CreateDirectory does nothing if the folder already exists. It makes sure Explorer is
            // handed a real folder, even on a first run with no logs yet.
            Directory.CreateDirectory(d);
            Process.Start(new ProcessStartInfo("explorer.exe", d) { UseShellExecute = true });
        }, null, false);
        var license = Ui.Secondary(L.T("许可证…"), (_, _) =>
        {
            // This runs modally with this window as owner. The About window then closes whatever
            // the licence dialog returned, so its licence line, built once, is not left on screen.
            new LicenseWindow { Owner = this }.ShowDialog();
            Close();
        }, "AboutLicenseButton", false);
        license.Margin = new Thickness(10, 0, 0, 0);
        // The first two children dock left by default, and the last child fills the remaining
        // width.
        var linkRow = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        linkRow.Children.Add(openLogs);
        linkRow.Children.Add(license);
        linkRow.Children.Add(Ui.ButtonRow(Ui.Primary(L.T("确定"), (_, _) => Close())));

        Content = new StackPanel
        {
            Margin = new Thickness(20, 16, 20, 16),
            Children =
            {
                new TextBlock { Text = L.T("批印通 BatchPrint"), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = (System.Windows.Media.Brush)FindResource("NavyBrush") },
                new TextBlock { Text = L.F("版本 {0}　·　Windows 批量打印工具", typeof(AboutWindow).Assembly.GetName().Version!), Margin = new Thickness(0, 4, 0, 12), Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush") },
                new TextBlock { Text = LicenseManager.Describe(LicenseManager.Current), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Foreground = LicenseManager.IsTrial ? (System.Windows.Media.Brush)FindResource("ErrorBrush") : (System.Windows.Media.Brush)FindResource("MutedTextBrush") },
                new TextBlock { Text = L.T("三步完成批量打印：添加文档 → 选择打印机 → 开始打印。") , Margin = new Thickness(0, 0, 0, 10) },
                new TextBlock { Text = L.T("支持的格式："), FontWeight = FontWeights.Bold },
                new TextBlock { Text = formats, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 4, 0, 0) },
                new TextBlock { Text = L.T("Word/Excel/PowerPoint 需要本机安装 Microsoft Office；网页需要 Microsoft Edge；7Z/RAR 需要 7-Zip。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush") },
                linkRow,
            },
        };
    }
}
