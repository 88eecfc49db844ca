/*
 * Builds three modal dialogs entirely in code, each on top of the shared DialogWindow base and the
 * Ui helpers. The estimate dialog shows per-document rows and caller-supplied totals, and can
 * export them as CSV. The job-done dialog summarises a RunResult and reports the user's choices
 * back through two properties that the caller reads after the dialog closes. The report dialog
 * lists every item of the same RunResult with coloured status, and offers CSV export and a way to
 * open the folder of the first output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using BatchPrint.App.Controls;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Printing;
using BatchPrint.Core.Reports;

using Microsoft.Win32;

namespace BatchPrint.App.Views;

public sealed class EstimateWindow : DialogWindow
{
    /// <summary>
    /// The sides and sheets totals are taken as given, not summed from rows, so the footer and the
    /// CSV show exactly what the caller computed.
    /// </summary>
    public EstimateWindow(List<EstimateRow> rows, int sides, int sheets)
    {
        Title = L.T("打印预估");
        IconGlyph = "\uE749";
        Width = 760;
        Height = 560;
        AutomationProperties.SetAutomationId(this, "EstimateWindow");

        // A row with an Error shows "-" in every number column and puts the error text in Note, so
        // unreadable documents never show zero counts.
        var data = rows.Select(r => new
        {
            Path = r.Path,
            Pages = r.Error == null ? r.SourcePages.ToString() : "-",
            Sides = r.Error == null ? r.Sides.ToString() : "-",
            Sheets = r.Error == null ? r.Sheets.ToString() : "-",
            Note = r.Error ?? ""
        }).ToList();

        var grid = Ui.Grid("EstimateGrid");
        grid.Columns.Add(Ui.Col(L.T("文档名称"), "Path", 1, false, true));
        grid.Columns.Add(Ui.Col(L.T("原始页数"), "Pages", 80, right: true));
        grid.Columns.Add(Ui.Col(L.T("预估打印页数"), "Sides", 100, right: true));
        grid.Columns.Add(Ui.Col(L.T("预估用纸"), "Sheets", 80, right: true));
        grid.Columns.Add(Ui.Col(L.T("说明"), "Note", 110));
        grid.ItemsSource = data;

        // The top border is 0, so this footer visually closes the grid's bottom edge.
        var total = new Border
        {
            BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(185, 207, 230)),
            BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(8),
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(244, 248, 252)),
            Child = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                Text = L.F("预估打印总页数：{0}　　预估用纸：{1} 张", sides, sheets)
                       + (rows.Any(r => r.Error != null)
                          ? L.F("　　（{0} 个文档无法读取）", rows.Count(r => r.Error != null)) : "")
            }
        };
        AutomationProperties.SetAutomationId(total.Child, "EstimateTotal");

        var export = Ui.Secondary(L.T("导出 CSV"), (_, _) =>
        {
            var d = new SaveFileDialog
            {
                Filter = L.T("CSV 文件 (*.csv)|*.csv"),
                FileName = L.T("打印预估.csv")
            };
            // ShowDialog returns true only when the user confirms a file, so cancelling writes
            // nothing.
            if (d.ShowDialog(this) == true)
                ReportCsv.WriteEstimate(d.FileName, rows, sides, sheets);
        }, "EstimateExport");

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        bottom.Children.Add(export);
        bottom.Children.Add(Ui.ButtonRow(
            Ui.Primary(L.T("确定"), (_, _) => Close(), "EstimateOk", true),
            Ui.Secondary(L.T("取消"), (_, _) => Close(), null, true)));
        DockPanel.SetDock(bottom, Dock.Bottom);

        // Children dock in the order they are added: bottom takes the lowest slot and total sits
        // above it. The grid, added last, fills the remaining space because the last child fills.
        var root = new DockPanel { Margin = new Thickness(14) };
        root.Children.Add(bottom);
        DockPanel.SetDock(total, Dock.Bottom);
        root.Children.Add(total);
        root.Children.Add(grid);
        Content = root;
    }
}

// 信息窗口：正文 + 移除成功项目复选框 + 显示详细报告 / 确定。
public sealed class JobDoneWindow : DialogWindow
{
    /// <summary>
    /// Both flags are set only by the two buttons, so if the window closes any other way they stay
    /// false and the caller should do nothing.
    /// </summary>
    public bool RemoveSucceeded { get; private set; }
    public bool ShowReport { get; private set; }

    public JobDoneWindow(RunResult r, bool removeDefault)
    {
        Title = L.T("信息");
        IconGlyph = "\uE749";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        AutomationProperties.SetAutomationId(this, "JobDoneWindow");

        // The succeeded line is always shown; the failed and cancelled lines below are added only
        // when their counts are above zero.
        var lines = new List<string>
        {
            r.Cancelled ? L.T("作业已停止。") : L.T("作业已完成。"),
            "",
            L.F("{0} 个文档打印成功。", r.Succeeded)
        };
        if (r.Failed > 0) lines.Add(L.F("{0} 个文档打印失败。", r.Failed));
        if (r.CancelledCount > 0) lines.Add(L.F("{0} 个文档已取消。", r.CancelledCount));
        // The hh format shows only the hours component of the TimeSpan, so days are dropped: 1 day
        // 2 hours shows as 02:00:00.
        lines.Add(L.F("用时：{0}", r.Elapsed.ToString(@"hh\:mm\:ss")));

        var text = new TextBlock { Text = string.Join("\n", lines), LineHeight = 20 };
        AutomationProperties.SetAutomationId(text, "JobDoneText");

        var remove = new CheckBox { Content = L.T("从列表中移除已成功打印的项目"), IsChecked = removeDefault,
            Margin = new Thickness(0, 22, 0, 18) };
        AutomationProperties.SetAutomationId(remove, "RemoveSucceeded");

        var detail = Ui.Secondary(L.T("显示详细报告"), (_, _) =>
        {
            ShowReport = true;
            // The checkbox is read before Close so the caller gets the choice even when it asks
            // for the report.
            RemoveSucceeded = remove.IsChecked == true;
            Close();
        }, "ShowReport");
        var ok = Ui.Primary(L.T("确定"), (_, _) =>
        {
            RemoveSucceeded = remove.IsChecked == true;
            Close();
        }, "JobDoneOk", isDefault: true);

        var bar = new DockPanel();
        bar.Children.Add(detail);
        bar.Children.Add(Ui.ButtonRow(ok));

        var stack = new StackPanel { Margin = new Thickness(22, 20, 20, 16) };
        stack.Children.Add(text);
        stack.Children.Add(remove);
        stack.Children.Add(bar);
        Content = stack;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(234, 243, 252));
    }
}

// 打印结束后可以打开详细报告，里面导出 CSV。
public sealed class ReportWindow : DialogWindow
{
    public ReportWindow(RunResult r)
    {
        Title = L.T("详细报告");
        IconGlyph = "\uE9F9";
        Width = 860;
        Height = 560;
        ResizeMode = ResizeMode.CanResize;
        AutomationProperties.SetAutomationId(this, "ReportWindow");

        // No is the zero-based Index plus one. Time keeps one decimal, so 12.34 seconds becomes
        // 12.3 followed by the seconds suffix.
        var rows = r.Items.Select(i => new
        {
            No = i.Index + 1,
            Name = i.Name,
            TypeName = i.TypeName,
            Status = i.StatusText,
            SourcePages = i.SourcePages,
            PrintedSides = i.PrintedSides,
            Time = i.Elapsed.TotalSeconds.ToString("0.0") + L.T(" 秒"),
            Note = i.Error ?? string.Join("; ", i.Outputs.Select(Path.GetFileName))
        }).ToList();

        var grid = Ui.Grid("ReportGrid");
        grid.Columns.Add(Ui.Col("#", "No", 40));
        grid.Columns.Add(Ui.Col(L.T("文档"), "Name", 200));
        grid.Columns.Add(Ui.Col(L.T("类型"), "TypeName", 130));
        // 状态文字配色：成功绿色、失败红色。
        var statusText = new FrameworkElementFactory(typeof(TextBlock));
        statusText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Status"));
        statusText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        statusText.SetBinding(TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding("Status") { Converter = new StatusBrush() });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = L.T("状态"),
            Width = new DataGridLength(60),
            CellTemplate = new DataTemplate { VisualTree = statusText }
        });
        grid.Columns.Add(Ui.Col(L.T("页数"), "SourcePages", 50, right: true));
        grid.Columns.Add(Ui.Col(L.T("打印页数"), "PrintedSides", 70, right: true));
        grid.Columns.Add(Ui.Col(L.T("耗时"), "Time", 70, right: true));
        grid.Columns.Add(Ui.Col(L.T("说明 / 输出文件"), "Note", 1, false, true));
        grid.ItemsSource = rows;

        var title = new TextBlock
        {
            Text = L.F("打印机：{0}　　开始：{1:yyyy-MM-dd HH:mm:ss}　　用时：{2}　　成功 {3} / 失败 {4}",
                   r.Printer, r.Started, r.Elapsed.ToString(@"hh\:mm\:ss"), r.Succeeded, r.Failed)
                + (r.CancelledCount > 0 ? L.F(" / 取消 {0}", r.CancelledCount) : ""),
            Margin = new Thickness(0, 0, 0, 10)
        };
        // The title is added first and docked to the top, the bottom bar is docked to the bottom,
        // and the grid, added last, fills the space between.
        DockPanel.SetDock(title, Dock.Top);

        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        bottom.Children.Add(Ui.Secondary(L.T("导出 CSV"), (_, _) =>
        {
            var d = new SaveFileDialog
            {
                Filter = L.T("CSV 文件 (*.csv)|*.csv"),
                FileName = $"{L.T("打印报告")}_{r.Started:yyyyMMdd_HHmmss}.csv"
            };
            if (d.ShowDialog(this) == true) ReportCsv.Write(d.FileName, r);
        }, "ReportExport"));

        // The button is added only when there is at least one output, because it uses Outputs[0].
        if (r.Outputs.Count > 0)
        {
            var open = Ui.Secondary(L.T("打开输出文件夹"), (_, _) =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + r.Outputs[0] + "\"") { UseShellExecute = true }));
            open.Margin = new Thickness(10, 0, 0, 0);
            bottom.Children.Add(open);
        }

        bottom.Children.Add(Ui.ButtonRow(Ui.Primary(L.T("关闭"), (_, _) => Close(), "ReportClose", true)));
        DockPanel.SetDock(bottom, Dock.Bottom);

        var root = new DockPanel { Margin = new Thickness(14) };
        root.Children.Add(title);
        root.Children.Add(bottom);
        root.Children.Add(grid);
        Content = root;
    }

    private sealed class StatusBrush : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Status is compared with the translated success and failure texts, so it matches only
        /// when the row holds exactly the same text. Any other value, including null, is shown in
        /// gray.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => (value as string) == L.T("成功") ? System.Windows.Media.Brushes.Green
               : (value as string) == L.T("失败") ? System.Windows.Media.Brushes.Red
               : System.Windows.Media.Brushes.Gray;

        /// <summary>
        /// The binding only flows from data to screen, so converting back is never supported.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }
}
