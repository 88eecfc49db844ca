/*
 * Shows a modal dialog that asks whether to include subfolders and which file types to collect
 * from the listed folders. A free-text, semicolon-separated extension box is filled either by
 * typing or by preset buttons that append a format's registered extensions. Focusing the box or
 * pressing a preset selects the "only these types" radio button, so what is shown is what gets
 * applied. Pressing Add turns the dialog's state into two public properties and then closes it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BatchPrint.App.Controls;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Views;

/// <summary>添加文件夹时的选项：是否包含子文件夹、收集哪些文件类型。</summary>
public sealed class FolderOptionsWindow : DialogWindow
{
    /// <summary>
    /// These are only set when Add is pressed; on cancel both keep their defaults, false and null,
    /// whatever includeSub was.
    /// </summary>
    public bool IncludeSubfolders { get; private set; }
    /// <summary>
    /// Null means every supported type. Otherwise it holds a case-insensitive set of dot-prefixed
    /// extensions, which is empty when the box held only separators.
    /// </summary>
    public ICollection<string>? Extensions { get; private set; }

    public FolderOptionsWindow(bool includeSub, IReadOnlyList<string> folders)
    {
        Title = L.T("添加文件夹");
        IconGlyph = "\uE838";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        AutomationProperties.SetAutomationId(this, "FolderOptionsWindow");

        var sub = new CheckBox { Content = L.T("包含子文件夹"), IsChecked = includeSub, Margin = new Thickness(0, 12, 0, 12) };
        // Both radio buttons share the group name, so selecting one clears the other.
        var all = new RadioButton { Content = L.T("所有支持的文件类型"), IsChecked = true, GroupName = "t" };
        var some = new RadioButton { Content = L.T("仅以下类型（以分号分隔）："), GroupName = "t", Margin = new Thickness(0, 8, 0, 4) };
        var exts = new TextBox
        {
            Text = ".pdf;.docx;.doc;.xlsx;.jpg;.png",
            Height = 26,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
        };
        exts.GotFocus += (_, _) => some.IsChecked = true;   // 在本行输入时自动选中"仅以下类型"，所见即所选
        var presetRow = new WrapPanel { Margin = new Thickness(20, 6, 0, 0) };
        foreach (var (label, kind) in new[]
        {
            ("PDF", FormatKind.Pdf), ("Word", FormatKind.Word), ("Excel", FormatKind.Excel), ("PPT", FormatKind.PowerPoint),
            (L.T("图像"), FormatKind.Image), (L.T("文本"), FormatKind.Text),
        })
        {
            var btn = new Button { Content = "+" + label, Style = (Style)FindResource("ToolbarButton"), Foreground = (System.Windows.Media.Brush)FindResource("BlueBrush") };
            btn.Click += (_, _) =>
            {
                some.IsChecked = true;   // 点预设类型即表示只保留这些类型，同步选中单选
                // Empty and blank entries are dropped and the rest are trimmed, so " .pdf; ;doc"
                // becomes [".pdf", "doc"].
                var set = exts.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                // Existing entries keep their order, and only registry extensions not already
                // listed (ignoring case) are appended. An entry typed without its dot is not
                // matched here; the Add handler merges that duplicate later.
                set.AddRange(FormatRegistry.ExtensionsOf(kind).Where(x => !set.Contains(x, StringComparer.OrdinalIgnoreCase)));
                exts.Text = string.Join(";", set);
            };
            presetRow.Children.Add(btn);
        }

        var ok = Ui.Primary(L.T("添加"), (_, _) =>
        {
            IncludeSubfolders = sub.IsChecked == true;
            // Example: "PDF; docx ;.pdf" gives ".PDF" and ".docx". The trailing ".pdf" is dropped
            // as a case-insensitive duplicate, and the set keeps the first spelling it met.
            Extensions = (some.IsChecked == true)
                ? exts.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(x => x.StartsWith('.') ? x : "." + x).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : null;
            // Both properties are assigned first, so they are ready when the modal call returns
            // true. Setting DialogResult also closes the window.
            DialogResult = true;
        }, id: "FolderAdd");
        var row = Ui.ButtonRow(ok, Ui.Secondary(L.T("取消"), (_, _) => DialogResult = false));
        row.Margin = new Thickness(0, 18, 0, 0);

        Content = new StackPanel
        {
            Margin = new Thickness(20, 16, 20, 16),
            Children =
            {
                new TextBlock { Text = L.T("文件夹：") + string.Join("；", folders), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold },
                sub, all, some, exts, presetRow, row,
            },
        };
    }
}
