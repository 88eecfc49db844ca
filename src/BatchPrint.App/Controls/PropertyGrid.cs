/*
 * Builds a settings editor entirely in code. SetRows takes PropRow items, groups them under
 * collapsible headers keyed by their Group text, and gives each row a label plus a checkbox,
 * dropdown or text box chosen by its Kind. Editors are filled from row.Get through LoadValue. User
 * edits go back through row.Set and then Done, which refreshes the bolding and raises Changed. The
 * _lines list is the shared record that RefreshAll, UpdateBold and ApplyFilter walk, so it must
 * stay in step with what SetRows put on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Controls;

public sealed class PropertyGrid : UserControl
{
    private readonly StackPanel _panel = new();
    /// <summary>
    /// One entry per built row, in SetRows order. It keeps the row's outer element, label and
    /// editor so later passes can restyle, reload or hide them without walking the visual tree.
    /// </summary>
    private readonly List<(PropRow row, FrameworkElement el, TextBlock label, Control editor, string group)> _lines = new();
    /// <summary>
    /// Maps a group name to its header and body panel. A group is created the first time a row
    /// names it, so groups appear in the order their first row arrives.
    /// </summary>
    private readonly Dictionary<string, (Border header, StackPanel body)> _groups = new();
    private readonly TextBox _search;
    /// <summary>
    /// Set while LoadValue writes into an editor, so the checkbox and combo handlers can tell
    /// programmatic changes from user edits and skip row.Set and Changed.
    /// </summary>
    private bool _loadingValue;

    /// <summary>
    /// Raised only after a user edit was stored through row.Set, never on SetRows or RefreshAll.
    /// </summary>
    public event Action<PropRow>? Changed;

    /// <summary>
    /// The search box is created even when searchable is false, because ApplyFilter always reads
    /// its Text; it is only put on screen when searchable is true.
    /// </summary>
    public PropertyGrid(bool searchable = true)
    {
        var host = new DockPanel();

        _search = new TextBox { Width = 240, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) };
        AutomationProperties.SetAutomationId(_search, "PropertySearch");
        _search.TextChanged += (_, _) => ApplyFilter();

        if (searchable)
        {
            var bar = new Border { Background = new SolidColorBrush(Color.FromRgb(0xE4, 0xE7, 0xEB)), Padding = new Thickness(8) };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var grid = new Grid();
            grid.Children.Add(_search);
            // Placeholder text sits over the search box with hit testing off so clicks reach the
            // box, and the next handler hides it once any text is typed.
            var ph = new TextBlock { Text = L.T("搜索…"), Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            _search.TextChanged += (_, _) => ph.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            grid.Children.Add(ph);
            sp.Children.Add(grid);
            // The negative left margin pulls the glyph back over the right end of the search box;
            // FindResource throws if no IconFont resource exists.
            sp.Children.Add(new TextBlock { Text = "\uE721", FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("IconFont"), Margin = new Thickness(-24, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            bar.Child = sp;
            DockPanel.SetDock(bar, Dock.Top);
            host.Children.Add(bar);
        }

        var sv = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        host.Children.Add(sv);

        var outer = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0xA9, 0xB6, 0xC4)), BorderThickness = new Thickness(1) };
        outer.Child = host;
        Content = outer;
    }

    public void SetRows(IEnumerable<PropRow> rows)
    {
        // Rebuilding starts from empty, so calling SetRows again replaces every row and group
        // shown.
        _panel.Children.Clear();
        _lines.Clear();
        _groups.Clear();
        foreach (var row in rows)
        {
            if (!_groups.TryGetValue(row.Group, out var g))
            {
                var body = new StackPanel();
                var arrow = new TextBlock { Text = "◢", FontSize = 9, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                var header = new Border { Background = new SolidColorBrush(Color.FromRgb(0xE9, 0xEE, 0xF3)), Padding = new Thickness(6, 3, 6, 3), Cursor = System.Windows.Input.Cursors.Hand };
                var sh = new StackPanel { Orientation = Orientation.Horizontal };
                sh.Children.Add(arrow);
                sh.Children.Add(new TextBlock { Text = row.Group, FontWeight = FontWeights.Bold });
                header.Child = sh;
                // Clicking a header toggles its body and swaps the arrow glyph to match; an active
                // search can force the body open again.
                header.MouseLeftButtonUp += (_, _) => { body.Visibility = body.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; arrow.Text = body.Visibility == Visibility.Visible ? "◢" : "▷"; };
                _panel.Children.Add(header);
                _panel.Children.Add(body);
                g = (header, body);
                _groups[row.Group] = g;
            }
            var (el, label, editor) = BuildLine(row);
            g.body.Children.Add(el);
            _lines.Add((row, el, label, editor, row.Group));
            // Runs after the row is added to _lines, since UpdateBold finds its targets there and
            // would do nothing earlier.
            UpdateBold(row);
        }
        // Applies any search text already typed to the freshly built rows.
        ApplyFilter();
    }

    public void RefreshAll()
    {
        // Re-reads every value from its row; the loading flag keeps checkbox and combo updates
        // from raising Changed, and text boxes only commit on focus loss or Enter.
        foreach (var l in _lines) { LoadValue(l.row, l.editor); UpdateBold(l.row); }
    }

    private (FrameworkElement, TextBlock, Control) BuildLine(PropRow row)
    {
        var grid = new Grid { MinHeight = 26 };
        // The label and editor columns split the width in proportion: a 500-pixel grid gives the
        // label 240 and the editor 260.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.48, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.52, GridUnitType.Star) });
        var label = new TextBlock { Text = row.Label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), ToolTip = row.Hint, TextTrimming = TextTrimming.CharacterEllipsis };
        var labelBorder = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xE8, 0xEE)), BorderThickness = new Thickness(0, 0, 1, 1) };
        labelBorder.Child = label;
        grid.Children.Add(labelBorder);

        // Bool gets a checkbox and Choice a combo over row.Options; Int, Text and any other kind
        // fall back to a text box that Commit checks.
        Control editor = row.Kind switch
        {
            PropKind.Bool => new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) },
            PropKind.Choice => new ComboBox { ItemsSource = row.Options, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center },
            _ => new TextBox { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) },
        };
        editor.Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0x2E, 0x6E));
        AutomationProperties.SetName(editor, row.Label);
        // Uses Key when present and the label otherwise. For example, a row with a null Key and
        // label Copies gets prop_Copies.
        AutomationProperties.SetAutomationId(editor, "prop_" + (row.Key ?? row.Label));
        // The value is loaded before the handlers below are attached, so the first fill cannot
        // reach row.Set.
        LoadValue(row, editor);

        switch (editor)
        {
            case CheckBox cb:
                // Both check events store the new state and refresh the caption, unless the change
                // came from LoadValue.
                cb.Checked += (_, _) => { if (_loadingValue) return; row.Set(cb.IsChecked == true); cb.Content = cb.IsChecked == true ? L.T("是") : L.T("否"); Done(row); };
                cb.Unchecked += (_, _) => { if (_loadingValue) return; row.Set(cb.IsChecked == true); cb.Content = cb.IsChecked == true ? L.T("是") : L.T("否"); Done(row); };
                break;
            case ComboBox combo:
                // Only an Opt selection is stored, using its Value; a null selection is ignored.
                combo.SelectionChanged += (_, _) => { if (_loadingValue) return; if (combo.SelectedItem is Opt o) { row.Set(o.Value); Done(row); } };
                break;
            case TextBox tb:
                // Text boxes commit on losing focus or on Enter, not per keystroke, so a
                // half-typed number is not checked until the user is done.
                tb.LostFocus += (_, _) => Commit(row, tb);
                tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(row, tb); };
                break;
        }

        var editorBorder = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xE8, 0xEE)), BorderThickness = new Thickness(0, 0, 0, 1) };
        editorBorder.Child = editor;
        Grid.SetColumn(editorBorder, 1);
        grid.Children.Add(editorBorder);
        return (grid, label, editor);
    }

    private void LoadValue(PropRow row, Control editor)
    {
        // The flag is cleared in finally so an exception from row.Get or an editor setter cannot
        // leave the grid ignoring user edits.
        _loadingValue = true;
        try
        {
            LoadValueCore(row, editor);
        }
        finally
        {
            _loadingValue = false;
        }
    }

    private static void LoadValueCore(PropRow row, Control editor)
    {
        var v = row.Get();
        switch (editor)
        {
            case CheckBox cb:
                // Only a boxed true checks the box; false, null or any non-bool value leaves it
                // unchecked.
                cb.IsChecked = v is true;
                cb.Content = v is true ? L.T("是") : L.T("否");
                break;
            case ComboBox combo:
                // Selects the option whose Value equals the current value. If none matches, the
                // first option is shown without being written back, and with no options the
                // selection becomes null.
                combo.SelectedItem = row.Options.FirstOrDefault(o => Equals(o.Value, v)) ?? row.Options.FirstOrDefault();
                break;
            case TextBox tb:
                // A null value shows as an empty box.
                tb.Text = v?.ToString() ?? "";
                break;
        }
    }

    private void Commit(PropRow row, TextBox tb)
    {
        // Trimmed text becomes either a value to store or an error message; on error the box is
        // tinted, the message becomes its tooltip and nothing is stored.
        var text = tb.Text.Trim();
        string? err = null;
        object? val = null;
        if (text.Length == 0)
        {
            // Empty input is an error only for a non-nullable Int. A non-nullable Text row stores
            // an empty string, and every other case stores null.
            if (!row.Nullable && row.Kind == PropKind.Int) err = L.T("不能为空");
            val = row.Kind == PropKind.Text && !row.Nullable ? "" : null;
        }
        else if (row.Kind == PropKind.Int)
        {
            // Both bounds are inclusive. With Min 1 and Max 99, input 99 is stored as int 99,
            // while 0, 100 or 1.5 give the range message.
            if (!int.TryParse(text, out var iv) || iv < row.Min || iv > row.Max) err = L.F("请输入 {0}–{1} 之间的整数", row.Min, row.Max);
            else val = iv;
        }
        else val = text;

        // Custom validation only sees strings, so it runs for non-empty text and for the empty
        // string of a non-nullable Text row, never for ints or null.
        if (err == null && val is string s0) err = row.Validate?.Invoke(s0);
        if (err != null)
        {
            tb.Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xE7, 0xE9));
            tb.ToolTip = err;
            return;
        }
        // On success the error tint is cleared and the row hint returns as the tooltip.
        tb.Background = System.Windows.Media.Brushes.Transparent;
        tb.ToolTip = row.Hint;
        // A value equal to the stored one means nothing was edited (focus only passed through, or
        // Enter already stored it), so row.Set and Changed do not run again.
        if (Equals(val, row.Get())) return;
        row.Set(val);
        Done(row);
    }

    private void Done(PropRow row)
    {
        UpdateBold(row);
        Changed?.Invoke(row);
    }

    private void UpdateBold(PropRow row)
    {
        foreach (var l in _lines.Where(l => l.row == row))
        {
            // A row without an IsBold callback always shows at normal weight.
            var b = row.IsBold?.Invoke() == true ? FontWeights.Bold : FontWeights.Normal;
            l.label.FontWeight = b;
            l.editor.FontWeight = b;
        }
    }

    private void ApplyFilter()
    {
        var q = _search.Text.Trim();
        foreach (var l in _lines)
            l.el.Visibility = q.Length == 0 || l.row.Label.Contains(q, StringComparison.OrdinalIgnoreCase) || l.group.Contains(q, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (name, g) in _groups)
        {
            // A header hides when none of its rows pass the filter. While searching, a matching
            // group's body is forced open even if the user collapsed it, and it stays open after
            // the search is cleared.
            var any = _lines.Any(l => l.group == name && l.el.Visibility == Visibility.Visible);
            g.header.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            if (q.Length > 0 && any)
            {
                g.body.Visibility = Visibility.Visible;
                // The header's first child is its arrow, which shows the open glyph as a click does.
                ((TextBlock)((StackPanel)g.header.Child).Children[0]).Text = "◢";
            }
        }
    }
}

/// <summary>
/// Chooses the editor BuildLine creates and how Commit treats typed text; only Int gets number
/// parsing and range checks.
/// </summary>
public enum PropKind
{
    Bool = 0,
    Choice = 1,
    Int = 2,
    Text = 3,
}
