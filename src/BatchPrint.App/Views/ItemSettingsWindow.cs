/*
 * Edits the per-item override settings of one or more selected documents through a shared working
 * copy, _work. The constructor fills _work only with values that every selected item agrees on.
 * Each property-grid row reads and writes _work by property name through reflection, and each
 * write records its key in _touched. On OK, only touched properties are copied into every item's
 * overrides, so fields the user left alone keep each item's own value. A null value means the item
 * inherits the global preset.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BatchPrint.App.Controls;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.App.Views;

/// <summary>
/// 编辑当前批次中所选项目的单独打印设置（覆盖全局预设）。
/// 已覆盖的单元格以粗体表示；“使用全局设置”按钮会清除这些覆盖，
/// 使其重新继承全局预设。
/// </summary>
public sealed class ItemSettingsWindow : DialogWindow
{
    /// <summary>
    /// Set only on OK; it is true when the password row was written during this dialog, even if it
    /// was written with the same value or cleared.
    /// </summary>
    public bool PasswordChanged { get; private set; }
    private readonly List<DocumentItem> _items;
    private readonly PrintSettings _global;
    private readonly ItemOverrides _work;   // 所选项目共用的暂存副本
    /// <summary>
    /// Names of ItemOverrides properties written during this dialog; only these are copied to the
    /// items in Apply.
    /// </summary>
    private readonly HashSet<string> _touched = new();
    private readonly PropertyGrid _grid = new(false);

    public ItemSettingsWindow(List<DocumentItem> items, PrintSettings global, string printer)
    {
        _items = items; _global = global;
        Title = items.Count == 1 ? L.T("所选项目的设置") : L.F("所选 {0} 个项目的设置", items.Count);
        IconGlyph = "\uE8A5"; Width = 540; Height = 560;
        AutomationProperties.SetAutomationId(this, "ItemSettingsWindow");

        _work = new ItemOverrides();
        // An item without overrides counts as null for every property. If the items' values are
        // not all equal, _work stays null for that property. For example, Copies values of 2 and 3
        // give two distinct values, so the field starts blank.
        foreach (var p in typeof(ItemOverrides).GetProperties().Where(p => p.CanWrite))
        {
            var common = items.Select(i => i.Overrides is null ? null : p.GetValue(i.Overrides)).Distinct().ToList();
            if (common.Count == 1) p.SetValue(_work, common[0]); // 批量编辑时空白 = 不更改
        }

        PropertyGrid pg = _grid;
        // Each Key must exactly match an ItemOverrides property name, because Prop and SetProp
        // dereference GetProperty(key) without a null check. Bold marks a non-null, overridden
        // value.
        var rows = new List<PropRow>
        {
            new() { Group = L.T("常规设置"), Key = "Copies", Label = L.T("份数"), Kind = PropKind.Int, Nullable = true, Min = 1, Max = 999,
                    Hint = L.F("留空表示使用全局设置（{0}）", _global.Copies), Get = () => Prop("Copies"), Set = v => SetProp("Copies", v), IsBold = () => Prop("Copies") is not null },
            ChoiceRow<DuplexMode>(L.T("常规设置"), "Duplex", L.T("双面打印"), SettingsWindow.DuplexOpts, _global.Duplex),
            ChoiceRow<OrientationMode>(L.T("常规设置"), "Orientation", L.T("页面方向"), SettingsWindow.OrientationOpts, _global.Orientation),
            TextRow(L.T("常规设置"), "PageRange", L.T("页码范围"), L.F("示例：1-3,5,last；留空表示使用全局设置（{0}）", string.IsNullOrEmpty(_global.PageRange) ? L.T("全部") : _global.PageRange), PageRangeParser.Validate),
            ChoiceRow<string>(L.T("常规设置"), "PaperSource", L.T("纸张来源"), SettingsWindow.SourceOpts(printer), _global.PaperSource),
            ChoiceRow<PaperSizeKind>(L.T("常规设置"), "PaperSize", L.T("纸张大小"), SettingsWindow.PaperOpts, _global.PaperSize),
            ChoiceRow<ScaleMode>(L.T("常规设置"), "Scale", L.T("缩放模式"), SettingsWindow.ScaleOpts, _global.Scale),
            ChoiceRow<ColorMode>(L.T("常规设置"), "ColorMode", L.T("颜色模式"), SettingsWindow.ColorOpts, _global.ColorMode),
            ChoiceRow<int>(L.T("多页合一"), "PagesPerSheet", L.T("多页合一"), SettingsWindow.NUpOpts, _global.PagesPerSheet),
            TextRow(L.T("安全"), "Password", L.T("文档打开密码"), L.T("受密码保护的 PDF / Word / Excel / PowerPoint"), null),
        };
        pg.SetRows(rows);

        {
            // 表格上方的“使用全局设置”按钮 —— 清除项目级设置。
            var top = new DockPanel { Margin = new Thickness(10, 8, 10, 10) };
            var btn = new Button { Style = (Style)FindResource("ToolbarButton") };
            btn.Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
                {
                    new TextBlock { Text = "\uE7A7", FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 16, Foreground = (System.Windows.Media.Brush)FindResource("NavyBrush") },
                    new TextBlock { Text = L.T("使用全局设置"), Margin = new Thickness(6, 0, 0, 0) },
                } };
            AutomationProperties.SetAutomationId(btn, "UseGlobal");
            // Nulls every writable property through SetProp, which also marks each one as touched,
            // so Apply clears them on all selected items. RefreshAll then redraws every row.
            btn.Click += (_, _) => { foreach (var pr in typeof(ItemOverrides).GetProperties().Where(pr => pr.CanWrite)) SetProp(pr.Name, null); pg.RefreshAll(); };
            var resetPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            resetPanel.Children.Add(btn);
            DockPanel.SetDock(resetPanel, Dock.Top);
            top.Children.Add(resetPanel);
            // Cancel only sets DialogResult; the items are unchanged because every edit so far
            // went into _work.
            var confirm = Ui.ButtonRow(Ui.Primary(L.T("确定"), (_, _) => Apply(), "ItemOk", true), Ui.Secondary(L.T("取消"), (_, _) => DialogResult = false, "ItemCancel", isCancel: true));
            confirm.Margin = new Thickness(0, 10, 0, 0);
            DockPanel.SetDock(confirm, Dock.Bottom);
            top.Children.Add(confirm);
            var hint = new TextBlock { Text = L.T("粗体表示该项已单独设置；选择“使用全局设置”或清空数值即可恢复继承。"),
                Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontSize = 12 };
            DockPanel.SetDock(hint, Dock.Bottom);
            top.Children.Add(hint);
            // Added last so the grid fills the space that the docked panels leave in the
            // DockPanel.
            top.Children.Add(pg);
            Content = top;
        }
    }

    private object? Prop(string key) => typeof(ItemOverrides).GetProperty(key)!.GetValue(_work);
    /// <summary>
    /// An empty string is stored as null, so clearing a text box means inherit. The key is marked
    /// touched even when the value does not change.
    /// </summary>
    private void SetProp(string key, object? v) { if (v is string s && s.Length == 0) v = null; typeof(ItemOverrides).GetProperty(key)!.SetValue(_work, v); _touched.Add(key); }

    private void Apply()
    {
        // Commits the focused text box first so that typed but unconfirmed input reaches _work
        // before it is copied.
        Keyboard_CommitFocus();
        foreach (var i in _items)
        {
            // For example, if an item has Copies=2 and PageRange "1-3" and only Copies was changed
            // to 5, the item ends with Copies 5 and keeps PageRange "1-3".
            var o = i.Overrides?.Clone() ?? new ItemOverrides();
            foreach (var k in _touched) { var p = typeof(ItemOverrides).GetProperty(k)!; p.SetValue(o, p.GetValue(_work)); }
            // When all overrides end up empty, Overrides is set to null so the item fully inherits
            // the global preset.
            i.Overrides = o.IsEmpty ? null : o;
        }
        PasswordChanged = _touched.Contains("Password");
        DialogResult = true;
    }

    /// <summary>将当前聚焦的 TextBox 的输入提交到绑定的属性上
    /// （例如未离开输入框就直接按回车确认时）。</summary>
    private void Keyboard_CommitFocus()
    {
        // Raising LostFocus on the box runs whatever commit logic the grid attaches to leaving the
        // field.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox tb)
            tb.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent, tb));
    }

    // 将某字段的全局预设值前置为参照行（该值单独设置后仍可恢复预设）。
    internal static List<Opt> WithGlobalOption(List<Opt> opts, object? globalValue)
    {
        // The head option's label shows the text of the option whose value equals the global
        // value, or the raw global value if none matches. Its value is null, so choosing it clears
        // the override.
        var head = new List<Opt> { new(L.F("（使用全局设置：{0}）", opts.FirstOrDefault(o => Equals(o.Value, globalValue))?.Text ?? globalValue), null) };
        return head.Concat(opts).ToList();
    }

    /// <summary>
    /// T only types the global value passed in. The row itself stores and returns plain objects
    /// through Prop and SetProp.
    /// </summary>
    private PropRow ChoiceRow<T>(string g, string key, string label, List<Opt> opts, T globalVal) => new()
    {
        Group = g, Key = key, Label = label, Kind = PropKind.Choice, Options = WithGlobalOption(opts, globalVal),
        Get = () => Prop(key), Set = v => SetProp(key, v), IsBold = () => Prop(key) is not null,
    };
    /// <summary>
    /// validate is optional; the page-range row passes PageRangeParser.Validate, while the password
    /// row has none.
    /// </summary>
    private PropRow TextRow(string g, string key, string label, string hint, Func<string, string>? validate = null) => new()
    {
        Group = g, Key = key, Label = label, Kind = PropKind.Text, Nullable = true, Hint = hint, Validate = validate,
        Get = () => Prop(key), Set = v => SetProp(key, v), IsBold = () => Prop(key) is not null,
    };
}
