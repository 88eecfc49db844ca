/*
 * Static helpers that build styled controls in code for any window: primary and secondary buttons,
 * a right-aligned button row, a list grid and its text columns. Styles are looked up by key in the
 * application resources, so those keys must exist before any helper is called. An optional id
 * becomes the control's AutomationId so UI automation can locate it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BatchPrint.App.Views;

/// <summary>
/// 可被所有窗口复用的共享界面构建工具。
/// </summary>
internal static class Ui
{
    public static Button Primary(string text, RoutedEventHandler click, string? id = null, bool isDefault = false)
    {
        // isDefault lets the Enter key trigger this button.
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("PrimaryButton"),
                             IsDefault = isDefault };
        if (id != null) AutomationProperties.SetAutomationId(b, id);
        b.Click += click;
        return b;
    }
    public static Button Secondary(string text, RoutedEventHandler click, string? id = null, bool isCancel = false)
    {
        // isCancel lets the Escape key trigger this button, and in a dialog WPF then closes it
        // with DialogResult false.
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("SecondaryButton"),
                             IsCancel = isCancel };
        if (id != null) AutomationProperties.SetAutomationId(b, id);
        b.Click += click;
        return b;
    }

    public static StackPanel ButtonRow(params Button[] buttons)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The first button keeps its own margin, and every later one gets a 10-pixel left gap,
        // which replaces any margin set on it earlier. For example, three buttons end up with gaps
        // of 10 and 10 between them.
        for (var i = 0; i < buttons.Length; i++)
        {
            if (i > 0) buttons[i].Margin = new Thickness(10, 0, 0, 0);
            p.Children.Add(buttons[i]);
        }
        return p;
    }

    public static DataGrid Grid(string id)
    {
        // Rows have a fixed 30-pixel height and both horizontal and vertical grid lines are drawn.
        var g = new DataGrid
        {
            Style = (Style)Application.Current.FindResource("ListGrid"),
            RowStyle = (Style)Application.Current.FindResource("ListRow"),
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0xDD, 0xE6)),
            VerticalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0xDD, 0xE6)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xB9, 0xCF, 0xE6)),
            BorderThickness = new Thickness(1),
            RowHeight = 30,
        };
        AutomationProperties.SetAutomationId(g, id);
        return g;
    }

    /// <summary>
    /// width is a pixel count unless star is set, in which case it is a proportional weight. For
    /// example, star columns of 2 and 1 share the leftover width as two-thirds and one-third.
    /// </summary>
    public static DataGridTextColumn Col(string header, string path, double width, bool right = false, bool star = false)
    {
        var c = new DataGridTextColumn
        {
            Header = header, Binding = new Binding(path),
            Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width),
        };
        // Right alignment is applied only to the displayed TextBlock, not to the editing box.
        if (right) c.ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right) } };
        return c;
    }
}
